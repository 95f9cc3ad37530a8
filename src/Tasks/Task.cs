/*
 * Holds the in-memory model of a loaded task: the task itself with its variables, attachments and
 * functions, and the tree of steps inside each function. Functions and executable blocks are
 * IStepBlocks that keep their steps in order, and each step points back to its Parent.
 * GetParentFunction walks that chain upward until it reaches the Function, which returns itself.
 * The same Variable type serves task variables and function parameters; a parameter whose
 * DefaultValue is null counts as required, and Function checks that required parameters come
 * before optional ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMate.Plugins;

namespace AutoMate.Tasks
{
    public enum AccessLevel
    {
        Private = 0,
        Public
    }

    /// <summary>
    /// The reader parses these names case-insensitively from TYPE and RETURNTYPE attributes, so
    /// renaming a member changes which attribute text is accepted.
    /// </summary>
    public enum AMVariableType
    {
        Variable = 0,
        Void,
        Dataset,
        Array,
        AssemblyObject,
        COMObject,
        Session,
        Structure
    }

    /// <summary>
    /// Parsed case-insensitively from the TEXTTYPE attribute and falls back to NotSpecified when
    /// that attribute is missing.
    /// </summary>
    public enum VariableTextType
    {
        NotSpecified = 0,
        Base64Text,
        MultilineText
    }

    /// <summary>The plug-in catalogue used by the reader and the runtime.</summary>
    public interface IPluginCoordinator
    {
        ActivityInfo GetActivityInfo(AmlParam aml, ref bool isActionDefined);
        IEnumerable<string> GetLibraries();
        string GetRuntimeLibraryPath(string library);
        ActionInfo GetActionInstance(Type actionType);
        ActivityInfo GetActivityInstance(Type activityType);
        IEnumerable<ActionInfo> GetActionInstances();
    }

    public interface IStep
    {
        int StepIndex { get; }
        string StepInstanceId { get; }
        IStepBlock Parent { get; }
        bool IsDisabled { get; }
    }

    public interface IStepBlock : IStep
    {
        List<IStep> Steps { get; }
        /// <summary>
        /// Null when the block has no steps, because LastOrDefault is used.
        /// </summary>
        IStep LastStep { get; }
        Function GetParentFunction();
    }

    /// <summary>A loaded task: its variables, attachments and functions.</summary>
    public class Task
    {
        public string Name { get; set; }
        public Uri Uri { get; internal set; }
        public string MetaGuid { get; internal set; }
        public bool AMLIsEncrypted { get; internal set; }
        internal string EncryptedBody { get; set; }
        public List<Function> Functions { get; } = new List<Function>();
        public List<Variable> Variables { get; } = new List<Variable>();
        /// <summary>
        /// Unlike the other lists it has no initializer, so it stays null until something assigns
        /// it.
        /// </summary>
        public List<Variable> ExternalVariables { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        /// <summary>
        /// The match ignores case, so "Main" finds "MAIN"; if several functions differ only in
        /// case, the first in list order wins, and null comes back when none matches.
        /// </summary>
        public Function GetFunction(string name) => Functions.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Names come out in Functions order, duplicates included.
        /// </summary>
        public List<string> FunctionNames() => Functions.Select(f => f.Name).ToList();
    }

    /// <summary>A task variable, a function parameter or a variable handed in by the host.</summary>
    public class Variable
    {
        public string Name { get; set; }
        public AccessLevel Accessibility { get; set; }
        public AMVariableType Type { get; set; }
        public VariableTextType TextType { get; set; }
        /// <summary>The value expression; null for a parameter without default (a required one).</summary>
        public string DefaultValue { get; set; }
        /// <summary>
        /// Array dimension sizes; the reader stores 0 when the attribute is missing or empty.
        /// </summary>
        public int XSize { get; set; }
        public int YSize { get; set; }
        public int ZSize { get; set; }
    }

    public class Attachment
    {
        public string Name { get; internal set; }
        public Uri SourceUri { get; internal set; }
        public byte[] Content { get; internal set; }
    }

    /// <summary>An action step.</summary>
    public class ExecutableStep : IStep
    {
        public string Aml { get; internal set; }
        public AmlParam AmlParameters { get; internal set; }
        public int StepIndex { get; internal set; }
        public string StepInstanceId { get; set; }
        public IStepBlock Parent { get; internal set; }
        public bool IsDisabled { get; internal set; }
    }

    /// <summary>An action step that opens a block; its Steps end with the closing step.</summary>
    public class ExecutableBlock : ExecutableStep, IStepBlock
    {
        public string ElementName { get; internal set; }
        public List<IStep> Steps { get; } = new List<IStep>();
        public IStep LastStep => Steps.LastOrDefault();
        /// <summary>
        /// Asks the parent, which recurses until a Function answers; the reader sets Parent on
        /// every step it builds.
        /// </summary>
        public Function GetParentFunction() => Parent.GetParentFunction();
    }

    public class Label : IStep
    {
        public string Name { get; internal set; }
        public int StepIndex { get; internal set; }
        public string StepInstanceId { get; internal set; }
        public IStepBlock Parent { get; internal set; }
        public bool IsDisabled { get; internal set; }
    }

    public class Comment : IStep
    {
        public int StepIndex { get; internal set; }
        public string StepInstanceId { get; internal set; }
        public IStepBlock Parent { get; internal set; }
        public bool IsDisabled { get; internal set; }
    }

    /// <summary>A task function.</summary>
    public class Function : IStepBlock
    {
        public string Name { get; internal set; }
        public AccessLevel Accessibility { get; internal set; }
        public AMVariableType ReturnType { get; internal set; }
        public List<Variable> Parameters { get; } = new List<Variable>();
        public List<IStep> Steps { get; } = new List<IStep>();
        public IStep LastStep => Steps.LastOrDefault();
        public Function GetParentFunction() => this;
        /// <summary>
        /// -1 marks the function root, because the reader numbers real steps from 0.
        /// </summary>
        public int StepIndex => -1;
        public string StepInstanceId => null;
        public IStepBlock Parent => null;
        public bool IsDisabled => false;

        /// <summary>The parameters before the first optional one (one with a default value).</summary>
        public int RequiredParameterCount => Parameters.TakeWhile(p => p.DefaultValue == null).Count();

        /// <summary>False when a required parameter follows an optional one.</summary>
        public bool ParameterOrderIsValid => Parameters.Skip(RequiredParameterCount).All(p => p.DefaultValue != null);
    }
}
