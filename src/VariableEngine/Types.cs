using System;
using System.Collections.Generic;
using System.Data;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Variable scopes. Global/global and find/local (and 0) search every scope visible from the
    /// current step, innermost first.
    /// </summary>
    [Flags]
    public enum AutoMateVariableScopeType
    {
        Local = 1,
        Task = 2,
        Trigger = 4,
        Static = 8,
        application = 16,
        Global = 32,
        global = Global,
        find = 64,
        local = find
    }

    public enum AutoMateVariableType
    {
        Variable = 0,
        Array,
        Structure,
        Dataset,
        AssemblyObject,
        COMObject,
        Function
    }

    public enum AutoMateVariableExplicitTextType
    {
        NotSpecified = 0,
        Text,
        Number,
        Boolean,
        Base64Text,
        MultilineText
    }

    public enum AutoMateVariableVisibility
    {
        Internal = 0,
        Public
    }

    /// <summary>Options for creating a variable.</summary>
    public class VariableCatalogEntryParameters
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The scope to create the variable in; Local when unset.</summary>
        public AutoMateVariableScopeType Scope { get; set; }
        public AutoMateVariableExplicitTextType TextType { get; set; }
        public bool ReadOnly { get; set; }
        public bool PublicToSubtasks { get; set; }
        public bool IsParameter { get; set; }
        public bool IsFunctionParameter { get; set; }
    }

    /// <summary>Options for creating a dataset variable.</summary>
    public class DatasetVariableCatalogEntryParameters
    {
        public string Description { get; set; }
        public bool ReadOnly { get; set; }
        public bool IsForInternalUse { get; set; }
        public bool PublicToSubtasks { get; set; }
    }

    /// <summary>Describes a variable.</summary>
    public class VariableProperties
    {
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public AutoMateVariableType VariableType { get; internal set; }
        public AutoMateVariableScopeType Scope { get; internal set; }
        public AutoMateVariableExplicitTextType TextType { get; internal set; }
        public bool ReadOnly { get; internal set; }
        public bool PublicToSubtasks { get; internal set; }
        public bool IsFunctionParameter { get; internal set; }

        /// <summary>True for Public task variables, which are copied into subtasks.</summary>
        public bool IsInjectableToOtherScopes => Scope == AutoMateVariableScopeType.Task && PublicToSubtasks && VariableType != AutoMateVariableType.Function;

        internal VariableProperties Copy() => (VariableProperties)MemberwiseClone();
    }

    /// <summary>The variables of one kind in a scope.</summary>
    public class VariablePropertiesOfType
    {
        public AutoMateVariableType VariableType { get; internal set; }
        public List<VariableProperties> Properties { get; } = new List<VariableProperties>();
    }

    /// <summary>A variable of a scope: its properties and its value.</summary>
    public class VariableCatalogEntry
    {
        internal VariableCatalogEntry(VariableProperties properties, object value)
        {
            Properties = properties;
            Value = value;
        }

        public VariableProperties Properties { get; private set; }
        internal object Value { get; set; }
    }

    /// <summary>The value of a structure: its members by name.</summary>
    public class VariableCatalog
    {
        internal readonly Dictionary<string, object> Members = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Names = new List<string>();

        internal void Set(string name, object value)
        {
            if (!Members.ContainsKey(name))
                Names.Add(name);
            Members[name] = value;
        }
    }

    /// <summary>The value of a dataset variable.</summary>
    public class DatasetVariableCatalog
    {
        internal DatasetVariableCatalog(DataSet dataset)
        {
            HostedDataset = dataset;
        }

        public DataSet HostedDataset { get; private set; }
    }

    /// <summary>An array as an expression's result.</summary>
    public class AutoMateArrayDynamicObject
    {
        private readonly Array _Array;

        internal AutoMateArrayDynamicObject(Array array)
        {
            _Array = array;
        }

        public object ToType(Type conversionType, IFormatProvider provider)
        {
            if (conversionType.IsInstanceOfType(_Array))
                return _Array;
            throw new InvalidCastException("An array cannot be converted to " + conversionType.Name + ".");
        }
    }

    /// <summary>A dataset as an expression's result.</summary>
    public class AutoMateDatasetDynamicObject
    {
        private readonly DataSet _Dataset;

        internal AutoMateDatasetDynamicObject(DataSet dataset)
        {
            _Dataset = dataset;
        }

        public DataSet GetHostedDataset() => _Dataset;
    }

    /// <summary>Every error of the engine; Code is the error code a step's filters match.</summary>
    public class VariableEngineGeneralException : Exception
    {
        public const int SyntaxError = 10001;
        public const int VariableDoesNotExist = 10002;
        public const int TypeMismatch = 10003;
        public const int ReadOnlyVariable = 10004;
        public const int DivisionByZero = 10005;
        public const int InvalidCall = 10006;
        public const int IndexOutOfRange = 10007;

        public VariableEngineGeneralException(string message, int code) : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    /// <summary>A variable that does not exist; flag: it was named by a task variable's default value.</summary>
    public class VariableEngineVarDoesNotExistException : VariableEngineGeneralException
    {
        public VariableEngineVarDoesNotExistException(string variableName, bool flag)
            : base(flag ? "The default value of the task variable '" + variableName + "' names a variable that does not exist." : "The variable '" + variableName + "' does not exist.", VariableDoesNotExist)
        {
        }
    }

    public delegate void ExecuteAMLFunctionHandler(string FunctionName, List<object> Arguments);

    public delegate void WriteInternalVariableEngineDebugOutputToFileHandler(object sender, WriteInternalVariableEngineDebugOutputToFileArgs args);

    public class WriteInternalVariableEngineDebugOutputToFileArgs : EventArgs
    {
        public string Text { get; internal set; }
    }
}
