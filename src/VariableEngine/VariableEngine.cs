/*
 * Keeps the variables of a running task in layered scopes and evaluates expression text against
 * them. Each engine has a stack of Local scopes (one per running function), plus Task, Trigger and
 * Static scopes. A process-wide SharedScope holds the application variables. Lookups walk the
 * scopes in Search's order, innermost first, while declarations go to the single scope that
 * Declaring picks. Expression entry points parse text with Parser and evaluate it against this
 * engine, which calls back into Read, Apply and ToBoolean. Values cross the boundary through
 * ToExternal and ToInternal, so arrays and datasets are wrapped outside and raw inside. Initialize
 * must run first, because declarations into Local index the Local list without checking it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter.EventArguments;
using AutoMate.Interpreter.Runtime;
using AutoMate.Utilities.v11;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// The expression language and the variables of a running task: a Local scope per running
    /// function, the Task, Trigger and Static (constant) scopes, and the shared (application)
    /// variables of the process.
    /// </summary>
    public partial class VariableEngine
    {
        /// <summary>
        /// Names are compared case-insensitively, so "Total" and "total" are one variable; writing
        /// through the indexer replaces any entry already under that name.
        /// </summary>
        private class Scope : Dictionary<string, VariableCatalogEntry>
        {
            public Scope() : base(StringComparer.OrdinalIgnoreCase) { }
        }

        private class FunctionFrame
        {
            public object Result;
        }

        /// <summary>
        /// Static, so every engine in the process shares it. Neither Initialize nor Shutdown
        /// touches it, so its variables outlive any one task.
        /// </summary>
        private static readonly Scope SharedScope = new Scope();

        /// <summary>
        /// Formats numbers in ConvertResultObjectToString and parses text as numbers in ToNumber;
        /// it is fixed for the engine's lifetime.
        /// </summary>
        private readonly CultureInfo _Culture;
        /// <summary>
        /// Read once at construction; TraceEvaluation checks it before raising the debug-output
        /// event.
        /// </summary>
        private readonly bool _Trace;
        /// <summary>
        /// Used as a stack: the last element is the running function's scope, and lookups never see
        /// the Local scopes of outer functions.
        /// </summary>
        private readonly List<Scope> _LocalScopes = new List<Scope>();
        /// <summary>
        /// The task-function calls in progress on this thread, innermost on top. It is shared by
        /// the engines of a task and its subtasks, as a subtask's call may run its caller's function.
        /// </summary>
        [ThreadStatic]
        private static Stack<FunctionFrame> _CallFrames;

        /// <summary>
        /// Created lazily because a ThreadStatic field is null on every thread but the first. It is
        /// seeded with one bottom frame, so the result methods can Peek even when no
        /// CallTaskFunction is in progress.
        /// </summary>
        private static Stack<FunctionFrame> Frames => _CallFrames ?? (_CallFrames = new Stack<FunctionFrame>(new[] { new FunctionFrame() }));
        private Scope _TaskScope = new Scope();
        private Scope _TriggerScope = new Scope();
        private Scope _StaticScope = new Scope();
        /// <summary>
        /// Set by LockRuntimeObjects and cleared by Initialize; only Declaring's Task branch reads
        /// it.
        /// </summary>
        private bool _Locked;

        public VariableEngine(IAutoMateOperations operations, IRunningTaskMetrics metrics, IAutoMateRuntimeProperties runtimeProperties, StepErrorData stepErrorData, bool isCultureAware, int lcid)
        {
            // With isCultureAware false, lcid is not consulted and the invariant culture is used.
            _Culture = isCultureAware ? CultureInfo.GetCultureInfo(lcid) : CultureInfo.InvariantCulture;
            _Trace = new AutoMateDebugSettings().VariableEngine.Enabled;
        }

        /// <summary>
        /// Static, so one setting applies to every engine; it is passed to every Parser call.
        /// </summary>
        public static bool AllowSingleQuoteExpressions { get; set; }

        public event VariableCreatedHandler OnVariableCreated;
        public event StructureCreatedHandler OnStructureCreated;
        public event SessionCreatedHandler OnSessionCreated;
        public event DatasetCreatedHandler OnDatasetCreated;
        public event COMObjectCreatedHandler OnCOMObjectCreated;
        public event AssemblyObjectCreatedHandler OnAssemblyObjectCreated;
        public event ArrayCreatedHandler OnArrayCreated;
        public event ClearDebugOutputHandler OnClearDebugOutput;
        public event WriteToDebugOutputHandler OnWriteToDebugOutput;
        public event ExecuteAMLFunctionHandler OnExecuteAMLFunction;
        public event WriteInternalVariableEngineDebugOutputToFileHandler OnWriteInternalVariableEngineDebugOutputToFile;

        /// <summary>
        /// IsTaskFunction matches these names case-insensitively, alongside Function entries in the
        /// Task scope.
        /// </summary>
        public List<string> TaskFunctionNames { get; set; } = new List<string>();

        #region Scopes

        /// <summary>Opens the Task scope and the first Local scope (the main function's).</summary>
        public void Initialize()
        {
            // New instances replace the old scopes, so the engine starts empty and unlocked.
            _TaskScope = new Scope();
            _TriggerScope = new Scope();
            _StaticScope = new Scope();
            _LocalScopes.Clear();
            // This first Local scope belongs to the main function; RevokeNewLocalVariableScope
            // never removes it.
            _LocalScopes.Add(new Scope());
            _Locked = false;
        }

        public void Shutdown()
        {
            // Afterwards no Local scope exists: Search skips Local, and declaring into Local needs
            // Initialize first.
            _LocalScopes.Clear();
            _TaskScope.Clear();
            _TriggerScope.Clear();
            _StaticScope.Clear();
        }

        /// <summary>After this no variable can be declared in the Task scope.</summary>
        public void LockRuntimeObjects()
        {
            _Locked = true;
        }

        public void InvokeNewLocalVariableScope(string functionName)
        {
            // Callers pair this with RevokeNewLocalVariableScope. Until then, only the new empty
            // scope is visible as Local.
            _LocalScopes.Add(new Scope());
        }

        public void RevokeNewLocalVariableScope()
        {
            // Keeping at least one scope protects the main function's variables; extra revokes are
            // ignored.
            if (_LocalScopes.Count > 1)
                _LocalScopes.RemoveAt(_LocalScopes.Count - 1);
        }

        /// <summary>
        /// Indexes without a check, so it throws when the list is empty; Search guards its calls,
        /// while Declaring's default branch does not.
        /// </summary>
        private Scope CurrentLocal => _LocalScopes[_LocalScopes.Count - 1];

        /// <summary>The scopes a lookup in the given scope searches, innermost first.</summary>
        private IEnumerable<Scope> Search(AutoMateVariableScopeType scope)
        {
            // The value 0, or any value that includes Global or find (and so their aliases global
            // and local), searches the full chain. For example, Local|Global (33) searches
            // everything, and its Local bit adds nothing.
            if (scope == 0 || (scope & (AutoMateVariableScopeType.Global | AutoMateVariableScopeType.find)) != 0)
            {
                if (_LocalScopes.Count > 0)
                    yield return CurrentLocal;
                yield return _TaskScope;
                yield return _TriggerScope;
                yield return _StaticScope;
                yield return SharedScope;
                yield break;
            }
            // Otherwise each set bit adds its scope in a fixed order, whatever order the flags
            // were written in. For example, Static|Task yields Task, then Static.
            if ((scope & AutoMateVariableScopeType.Local) != 0 && _LocalScopes.Count > 0)
                yield return CurrentLocal;
            if ((scope & AutoMateVariableScopeType.Task) != 0)
                yield return _TaskScope;
            if ((scope & AutoMateVariableScopeType.Trigger) != 0)
                yield return _TriggerScope;
            if ((scope & AutoMateVariableScopeType.Static) != 0)
                yield return _StaticScope;
            if ((scope & AutoMateVariableScopeType.application) != 0)
                yield return SharedScope;
        }

        private Scope Declaring(AutoMateVariableScopeType scope)
        {
            // Matches exact values only, so 0, Global, find, Local and any combination such as
            // Task|Trigger all declare into the current Local scope.
            switch (scope)
            {
                case AutoMateVariableScopeType.Task:
                    // This is the only lock check, and InjectCatalogEntryIntoScope and
                    // AddFunctionReference reach _TaskScope without passing through it.
                    if (_Locked)
                        throw new VariableEngineGeneralException("No variable can be declared in the Task scope once the task runs.", VariableEngineGeneralException.InvalidCall);
                    return _TaskScope;
                case AutoMateVariableScopeType.Trigger: return _TriggerScope;
                case AutoMateVariableScopeType.Static: return _StaticScope;
                case AutoMateVariableScopeType.application: return SharedScope;
                default: return CurrentLocal;
            }
        }

        /// <summary>
        /// Gives the Scope recorded in a variable's properties: 0, Global and find (or any value
        /// containing them) become Local, and other values are kept as given.
        /// </summary>
        private static AutoMateVariableScopeType ScopeOf(AutoMateVariableScopeType scope) => scope == 0 || (scope & (AutoMateVariableScopeType.Global | AutoMateVariableScopeType.find)) != 0 ? AutoMateVariableScopeType.Local : scope;

        /// <summary>The variable of that name (functions excluded), or null.</summary>
        private VariableCatalogEntry Find(string name, AutoMateVariableScopeType scope = 0)
        {
            VariableCatalogEntry entry;
            // The first match wins, so a Local variable hides a Task variable of the same name.
            // Function entries are skipped, so a function name does not hide a variable further
            // out.
            foreach (Scope s in Search(scope))
                if (s.TryGetValue(name, out entry) && entry.Properties.VariableType != AutoMateVariableType.Function)
                    return entry;
            return null;
        }

        private VariableCatalogEntry Declare(string name, object value, AutoMateVariableType type, AutoMateVariableScopeType scope, VariableCatalogEntryParameters parameters)
        {
            // With no parameters, the variable gets default options: writable, not public, and not
            // a parameter.
            parameters = parameters ?? new VariableCatalogEntryParameters();
            var properties = new VariableProperties
            {
                Name = name,
                Description = parameters.Description,
                VariableType = type,
                Scope = ScopeOf(scope),
                TextType = parameters.TextType,
                ReadOnly = parameters.ReadOnly,
                PublicToSubtasks = parameters.PublicToSubtasks,
                IsFunctionParameter = parameters.IsFunctionParameter
            };
            var entry = new VariableCatalogEntry(properties, value);
            // Redeclaring a name in the same scope replaces the old entry, whatever its ReadOnly
            // flag.
            Declaring(scope)[name] = entry;
            return entry;
        }

        public void AddVariable(string name, string value, VariableCatalogEntryParameters parameters)
        {
            // The value is stored as plain text of type Variable, in the scope named by
            // parameters.Scope.
            Created(Declare(name, value, AutoMateVariableType.Variable, parameters.Scope, parameters));
        }

        /// <summary>Creates a parameter of the running function with its default value.</summary>
        public void CreateVariable(string name, string value)
        {
            // The default value is expanded as %...% text, not evaluated as an expression. With x
            // = "5", the default "%x%+1" stores "5+1".
            Created(Declare(name, EvaluateAutoMateExpression(value), AutoMateVariableType.Variable, AutoMateVariableScopeType.Local, new VariableCatalogEntryParameters { IsFunctionParameter = true }));
        }

        public void CreateVariable(string name, object value, VariableCatalogEntryParameters parameters)
        {
            // Wrapped arrays, datasets, DataSets and DBNull are converted to their stored forms
            // before TypeOf runs, so a DataSet is recorded as Dataset rather than AssemblyObject.
            object stored = ToInternal(value);
            Created(Declare(name, stored, TypeOf(stored), parameters.Scope, parameters));
        }

        public void CreateConstantVariable(string name, string value, VariableCatalogEntryParameters parameters)
        {
            // Sets ReadOnly on the caller's own parameters object; the scope is always Static,
            // whatever parameters.Scope holds.
            parameters.ReadOnly = true;
            Created(Declare(name, value, AutoMateVariableType.Variable, AutoMateVariableScopeType.Static, parameters));
        }

        /// <summary>Creates or updates a variable of the Trigger scope.</summary>
        public void SetVariableValue(string name, string value)
        {
            VariableCatalogEntry entry;
            // Only the Trigger scope is searched. An existing entry is overwritten directly,
            // without the ReadOnly check or the retyping that Store does.
            if (_TriggerScope.TryGetValue(name, out entry))
                entry.Value = value;
            else
                Created(Declare(name, value, AutoMateVariableType.Variable, AutoMateVariableScopeType.Trigger, null));
        }

        /// <summary>Stores a value in a variable, an array element or a member ("a(1)", "s.m").</summary>
        public void UpdateVariableValue(string name, object value, AutoMateVariableScopeType scope = 0)
        {
            // The scope limits only this direct lookup. A name such as "a(1)" or "s.m" is no
            // variable's name, so it is parsed as "a(1) = 0" only to get its target, the 0 is
            // dropped, and Assign then searches every scope.
            VariableCatalogEntry entry = Find(name, scope);
            if (entry != null)
                Store(entry, ToInternal(value));
            else
                Assign(Parser.ParseAssignment(name + " = 0", AllowSingleQuoteExpressions).Item1, ToInternal(value));
        }

        public bool VariableExists(string name, AutoMateVariableScopeType scope) => Find(name, scope) != null;

        public object GetVariableValueObject(string name, AutoMateVariableScopeType scope)
        {
            VariableCatalogEntry entry = Find(name, scope);
            if (entry == null)
                throw new VariableEngineVarDoesNotExistException(name, false);
            // Returns the raw stored value, so arrays and datasets are not wrapped here.
            return entry.Value;
        }

        /// <summary>The value as text; "" when there is no such variable.</summary>
        public string GetVariableValueString(string name, AutoMateVariableScopeType scope)
        {
            VariableCatalogEntry entry = Find(name, scope);
            // Callers cannot tell a missing variable from one that holds empty text.
            return entry == null ? string.Empty : ConvertResultObjectToString(entry.Value);
        }

        /// <summary>
        /// A snapshot list of entries; one name can appear several times when several scopes hold
        /// it.
        /// </summary>
        public IEnumerable<VariableCatalogEntry> GetVariablesInScope(AutoMateVariableScopeType scope) => Search(scope).SelectMany(s => s.Values).ToList();

        /// <summary>Puts a caller's entry into this engine: shared (true) or as a copy (false).</summary>
        public void InjectCatalogEntryIntoScope(VariableCatalogEntry entry, AutoMateVariableScopeType scope, bool flag)
        {
            // A Task target is used directly, so injection still works after LockRuntimeObjects.
            // With flag true, both engines share one entry object and see each other's writes;
            // with flag false, the properties and value are copied through Copy.
            Scope target = scope == AutoMateVariableScopeType.Task ? _TaskScope : Declaring(scope);
            target[entry.Properties.Name] = flag ? entry : new VariableCatalogEntry(entry.Properties.Copy(), Copy(entry.Value));
        }

        /// <summary>A lookup in Static (the host's lookup without a scope) searches every visible scope, as find does.</summary>
        public VariableProperties GetVariablePropertiesForVariableName(string name, AutoMateVariableScopeType scope) =>
            Find(name, scope == AutoMateVariableScopeType.Static ? AutoMateVariableScopeType.find : scope)?.Properties;

        public List<VariablePropertiesOfType> GetVariablePropertiesInScope(AutoMateVariableScopeType scope)
        {
            // Groups appear in the order of their first entry, and they contain the live property
            // objects, not copies.
            return GetVariablesInScope(scope).GroupBy(e => e.Properties.VariableType).Select(g =>
            {
                var ofType = new VariablePropertiesOfType { VariableType = g.Key };
                ofType.Properties.AddRange(g.Select(e => e.Properties));
                return ofType;
            }).ToList();
        }

        private void Store(VariableCatalogEntry entry, object value)
        {
            // Whole-variable writes are checked here; element and member writes are checked in
            // Assign instead.
            if (entry.Properties.ReadOnly)
                throw new VariableEngineGeneralException("The variable '" + entry.Properties.Name + "' is read-only.", VariableEngineGeneralException.ReadOnlyVariable);
            entry.Value = value;
            // The type is derived again from the new value, so a text variable assigned an array
            // becomes an Array variable.
            entry.Properties.VariableType = TypeOf(value);
        }

        private static AutoMateVariableType TypeOf(object value)
        {
            // The order matters: arrays are caught before the value-type test. null, strings and
            // value types count as Variable, and any other object as AssemblyObject.
            if (value is Array) return AutoMateVariableType.Array;
            if (value is VariableCatalog) return AutoMateVariableType.Structure;
            if (value is DatasetVariableCatalog) return AutoMateVariableType.Dataset;
            if (value == null || value is string || value.GetType().IsValueType) return AutoMateVariableType.Variable;
            return AutoMateVariableType.AssemblyObject;
        }

        private void Created(VariableCatalogEntry entry)
        {
            // Raised after the entry is already stored in its scope.
            OnVariableCreated?.Invoke(this, new VariableCreatedArgs { VariableProperties = entry.Properties });
        }

        #endregion

        #region Task functions

        public void AddFunctionReference(string name, AutoMateVariableVisibility visibility)
        {
            // Stored with a null value, it replaces any same-named Task variable and skips the
            // lock check. Public sets PublicToSubtasks, but IsInjectableToOtherScopes still
            // excludes Function entries.
            _TaskScope[name] = new VariableCatalogEntry(new VariableProperties
            {
                Name = name,
                VariableType = AutoMateVariableType.Function,
                Scope = AutoMateVariableScopeType.Task,
                PublicToSubtasks = visibility == AutoMateVariableVisibility.Public
            }, null);
        }

        private bool IsTaskFunction(string name)
        {
            VariableCatalogEntry entry;
            return TaskFunctionNames.Contains(name, StringComparer.OrdinalIgnoreCase)
                || (_TaskScope.TryGetValue(name, out entry) && entry.Properties.VariableType == AutoMateVariableType.Function);
        }

        /// <summary>Runs a task function through OnExecuteAMLFunction; its value is what it returned, null when nothing.</summary>
        private object CallTaskFunction(string name, List<object> args)
        {
            // The frame is pushed before the handler runs, so a SetFunctionResultValue made inside
            // the function writes to it. The finally pops it even when the handler throws, keeping
            // the per-thread stack balanced for nested calls.
            Frames.Push(new FunctionFrame());
            try
            {
                OnExecuteAMLFunction?.Invoke(name, args);
                // Null when no handler is attached or the function set no result.
                return Frames.Peek().Result;
            }
            finally
            {
                Frames.Pop();
            }
        }

        /// <summary>Stores the running function's result: the value of the expression, or nothing (null).</summary>
        public void SetFunctionResultValue(string value)
        {
            // A null value clears the result. Any other value is evaluated as an expression (not
            // as %...% text) and stored in its internal form.
            Frames.Peek().Result = value == null ? null : ToInternal(EvaluateExpressionObjectResult(value));
        }

        public void SetFunctionResultUsingVariable(string variableName)
        {
            // Searches every scope and throws VariableEngineVarDoesNotExistException when the name
            // is missing.
            Frames.Peek().Result = Copy(GetVariableValueObject(variableName, 0));
        }

        /// <summary>
        /// Reads whatever frame is on top of this thread's stack, with arrays and datasets wrapped.
        /// </summary>
        public object GetFunctionResultVariableObj() => ToExternal(Frames.Peek().Result);

        #endregion

        #region Evaluation

        /// <summary>
        /// Booleans come out as "True" and "False", and numbers are formatted in the engine's
        /// culture.
        /// </summary>
        public string EvaluateExpression(string expression) => ConvertResultObjectToString(EvaluateExpressionObjectResult(expression));

        public object EvaluateExpressionObjectResult(string expression)
        {
            // The raw result is wrapped, so arrays and datasets leave as dynamic objects.
            object result = ToExternal(Parser.ParseExpression(expression, AllowSingleQuoteExpressions).Eval(this));
            TraceEvaluation(expression, result);
            return result;
        }

        /// <summary>Converts as VB's CBool: numbers are true when not zero, text True/False.</summary>
        public bool EvaluateBooleanExpression(string expression)
        {
            // No wrapping is needed, because ToBoolean reads the raw value directly.
            bool result = ToBoolean(Parser.ParseExpression(expression, AllowSingleQuoteExpressions).Eval(this));
            TraceEvaluation(expression, result);
            return result;
        }

        /// <summary>Replaces every %expression% of the text by its value; %% gives %.</summary>
        public string EvaluateAutoMateExpression(string expression)
        {
            // Null gives "", and "" is returned as is.
            if (string.IsNullOrEmpty(expression))
                return expression ?? string.Empty;
            var result = new StringBuilder();
            int i = 0;
            while (i < expression.Length)
            {
                // Trace for "a%x%b%%c" with x = "5": open=1 and close=3 append "a" and then "5",
                // with i=4; open=5 and close=6 append "b" and then "%", with i=7; no % is left, so
                // "c" is appended, giving "a5b%c".
                int open = expression.IndexOf('%', i);
                int close = open < 0 ? -1 : expression.IndexOf('%', open + 1);
                // A % without a partner is copied literally, so "50%" stays "50%".
                if (close < 0)
                {
                    result.Append(expression, i, expression.Length - i);
                    break;
                }
                result.Append(expression, i, open - i);
                result.Append(close == open + 1 ? "%" : EvaluateExpression(expression.Substring(open + 1, close - open - 1)));
                i = close + 1;
            }
            return result.ToString();
        }

        /// <summary>Evaluates "target = expression" and stores the value in the target.</summary>
        public void EvaluateUpdateExpression(string expression)
        {
            var assignment = Parser.ParseAssignment(expression, AllowSingleQuoteExpressions);
            // The right-hand side is evaluated before any target lookup, and its value is stored
            // in internal form.
            Assign(assignment.Item1, ToInternal(assignment.Item2.Eval(this)));
        }

        public void ExecuteExpression(string expression)
        {
            // The result is discarded; the evaluation runs only for its effects, such as function
            // calls.
            Parser.ParseExpression(expression, AllowSingleQuoteExpressions).Eval(this);
        }

        /// <summary>Parses only.</summary>
        public bool CheckExpressionSyntax(string expression, out string errorMessage)
        {
            try
            {
                Parser.ParseExpression(expression, AllowSingleQuoteExpressions);
                errorMessage = string.Empty;
                return true;
            }
            catch (VariableEngineGeneralException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public string ConvertResultObjectToString(object resultObject)
        {
            // DBNull counts as empty, like null.
            if (resultObject == null || resultObject is DBNull)
                return string.Empty;
            if (resultObject is bool)
                return (bool)resultObject ? "True" : "False";
            if (resultObject is string)
                return (string)resultObject;
            IFormattable formattable = resultObject as IFormattable;
            // Under a culture such as de-DE, 1.5 becomes "1,5"; objects that are not IFormattable
            // use their ToString.
            return formattable != null ? formattable.ToString(null, _Culture) : resultObject.ToString();
        }

        /// <summary>Text cut to maxLength characters with quotes doubled, in quotes when quote is set.</summary>
        public static string EscapeString(string value, bool quote, int maxLength)
        {
            value = value ?? string.Empty;
            // Cutting happens before quotes are doubled, so the result can exceed maxLength. For
            // example, ab" with maxLength 3 becomes ab"", and with quote set, "ab""". A negative
            // maxLength makes Substring throw.
            if (value.Length > maxLength)
                value = value.Substring(0, maxLength);
            value = value.Replace("\"", "\"\"");
            return quote ? "\"" + value + "\"" : value;
        }

        private void TraceEvaluation(string expression, object result)
        {
            // Formats the result only when tracing is on, so evaluation pays nothing for tracing
            // otherwise.
            if (_Trace)
                OnWriteInternalVariableEngineDebugOutputToFile?.Invoke(this, new WriteInternalVariableEngineDebugOutputToFileArgs { Text = "Evaluate: " + expression + " = " + ConvertResultObjectToString(result) });
        }

        internal object Read(Reference reference)
        {
            string[] parts = reference.Name.Split('.');
            // The longest dotted prefix that names a variable wins. For "s.a.b", the lookups try
            // "s.a.b", then "s.a", then "s", and the remaining parts are applied as members in
            // order.
            for (int n = parts.Length; n >= 1; n--)
            {
                VariableCatalogEntry entry = Find(string.Join(".", parts, 0, n));
                if (entry == null)
                    continue;
                object value = entry.Value;
                for (int m = n; m < parts.Length; m++)
                    value = Member(value, parts[m]);
                // The indexes apply after the dotted members and before the trailing members, so
                // "a(1).m" takes element 1 of a, then its member m.
                if (reference.Args != null)
                    value = Index(value, EvaluateArguments(reference.Args));
                foreach (string member in reference.Members)
                    value = Member(value, member);
                return value;
            }
            // When no prefix is a variable, the full dotted name is called as a function. Trailing
            // members apply to its result after it is converted back to internal form.
            object result = Call(reference.Name, reference.Args ?? new List<Node>());
            foreach (string member in reference.Members)
                result = Member(ToInternal(result), member);
            return result;
        }

        /// <summary>
        /// A null argument node stands for an omitted argument and becomes Missing.Value; other
        /// arguments are evaluated and wrapped.
        /// </summary>
        private List<object> EvaluateArguments(List<Node> args) => args.Select(a => a == null ? Missing.Value : ToExternal(a.Eval(this))).ToList();

        private object Call(string name, List<Node> args)
        {
            // Task functions take precedence over script methods of the same name; a name that is
            // neither throws VariableEngineVarDoesNotExistException.
            if (IsTaskFunction(name))
                return CallTaskFunction(name, EvaluateArguments(args));
            ScriptMethod method;
            if (_ScriptMethods.TryGetValue(name, out method))
                return RunScriptMethod(method, EvaluateArguments(args).ToArray());
            throw new VariableEngineVarDoesNotExistException(name, false);
        }

        private void Assign(Reference target, object value)
        {
            string[] parts = target.Name.Split('.');
            // Uses the same longest-prefix search as Read; assignment never creates a variable.
            for (int n = parts.Length; n >= 1; n--)
            {
                VariableCatalogEntry entry = Find(string.Join(".", parts, 0, n));
                if (entry == null)
                    continue;
                var path = parts.Skip(n).ToList();
                // Only a write to the whole variable goes through Store, with its ReadOnly check
                // and retyping.
                if (path.Count == 0 && target.Args == null && target.Members.Count == 0)
                {
                    Store(entry, value);
                    return;
                }
                // Element and member writes skip Store, so they are checked here, and the
                // variable's VariableType is left unchanged.
                if (entry.Properties.ReadOnly)
                    throw new VariableEngineGeneralException("The variable '" + entry.Properties.Name + "' is read-only.", VariableEngineGeneralException.ReadOnlyVariable);
                object container = entry.Value;
                if (target.Args == null)
                {
                    // With no index, the dotted remainder and the trailing members form one path.
                    // For "s.a.b = 1", with s found, the path is [a, b]: container becomes s.a,
                    // and member b is set.
                    path.AddRange(target.Members);
                    for (int m = 0; m < path.Count - 1; m++)
                        container = Member(container, path[m]);
                    SetMember(container, path[path.Count - 1], value);
                    return;
                }
                foreach (string member in path)
                    container = Member(container, member);
                // For "a(2) = x", the index list holds 2 and the element of a is set.
                List<object> indexes = EvaluateArguments(target.Args);
                if (target.Members.Count == 0)
                {
                    SetIndex(container, indexes, value);
                    return;
                }
                // For "a(1).m = 1", element 1 is read first, and then its last member is set.
                container = Index(container, indexes);
                for (int m = 0; m < target.Members.Count - 1; m++)
                    container = Member(container, target.Members[m]);
                SetMember(container, target.Members[target.Members.Count - 1], value);
                return;
            }
            throw new VariableEngineVarDoesNotExistException(target.Name, false);
        }

        #endregion

        #region Values and operators

        /// <summary>Arrays and datasets as expression results.</summary>
        private static object ToExternal(object value)
        {
            // Expression results hide raw arrays and datasets behind these wrappers.
            if (value is Array) return new AutoMateArrayDynamicObject((Array)value);
            if (value is DatasetVariableCatalog) return new AutoMateDatasetDynamicObject(((DatasetVariableCatalog)value).HostedDataset);
            return value;
        }

        /// <summary>Values as variables keep them.</summary>
        private static object ToInternal(object value)
        {
            // Any array passes the Array check in ToType, so this returns the wrapped array
            // itself.
            if (value is AutoMateArrayDynamicObject) return ((AutoMateArrayDynamicObject)value).ToType(typeof(Array), null);
            if (value is AutoMateDatasetDynamicObject) return new DatasetVariableCatalog(((AutoMateDatasetDynamicObject)value).GetHostedDataset());
            if (value is DataSet) return new DatasetVariableCatalog((DataSet)value);
            // DBNull is stored as empty text.
            if (value is DBNull) return string.Empty;
            return value;
        }

        private bool ToNumber(object value, out double number)
        {
            number = 0;
            value = ToInternal(value);
            // Blank text is not a number. Other text parses in the engine's culture and accepts
            // thousands separators, so "1,000" is 1000 under the invariant culture.
            if (value is string)
                return ((string)value).Trim().Length > 0 && double.TryParse((string)value, NumberStyles.Float | NumberStyles.AllowThousands, _Culture, out number);
            // Booleans, null, and objects that are neither primitive nor decimal are never
            // numbers.
            if (value == null || value is bool || !(value is IConvertible) || !value.GetType().IsPrimitive && !(value is decimal))
                return false;
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return true;
        }

        private double Number(object value)
        {
            double number;
            if (!ToNumber(value, out number))
                throw new VariableEngineGeneralException("Type mismatch: '" + ConvertResultObjectToString(value) + "' is not a number.", VariableEngineGeneralException.TypeMismatch);
            return number;
        }

        /// <summary>
        /// Checks a bool first, then a number ("0" is false, "2" is true), then the text True or
        /// False, trimmed and in any case; anything else throws TypeMismatch.
        /// </summary>
        internal bool ToBoolean(object value)
        {
            if (value is bool)
                return (bool)value;
            double number;
            if (ToNumber(value, out number))
                return number != 0;
            string text = value as string;
            if (text != null && (text.Trim().Equals("True", StringComparison.OrdinalIgnoreCase) || text.Trim().Equals("False", StringComparison.OrdinalIgnoreCase)))
                return text.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
            throw new VariableEngineGeneralException("Type mismatch: '" + ConvertResultObjectToString(value) + "' is not a boolean.", VariableEngineGeneralException.TypeMismatch);
        }

        internal object Apply(string op, object operand)
        {
            // "-" negates a number; any other unary operator is treated as logical Not.
            return op == "-" ? (object)(-Number(operand)) : !ToBoolean(operand);
        }

        internal object Apply(string op, object left, object right)
        {
            double a, b;
            // The non-short-circuit & runs both calls, so both a and b are assigned before the
            // switch.
            bool numeric = ToNumber(left, out a) & ToNumber(right, out b);
            // Word operators such as Mod and And match in any case.
            switch (op.ToUpperInvariant())
            {
                case "+":
                    // "1" + "2" gives 3, while "a" + 1 gives "a1".
                    return numeric ? (object)(a + b) : ConvertResultObjectToString(left) + ConvertResultObjectToString(right);
                case "&":
                    return ConvertResultObjectToString(left) + ConvertResultObjectToString(right);
                case "-": return Number(left) - Number(right);
                case "*": return Number(left) * Number(right);
                case "^": return Math.Pow(Number(left), Number(right));
                case "/":
                    // A non-numeric divisor throws TypeMismatch before the zero test is reached.
                    if (Number(right) == 0) throw DivisionByZero();
                    return Number(left) / Number(right);
                case "\\":
                    // Both operands are rounded before the quotient is truncated: 7.6 \ 2.4
                    // becomes 8 \ 2, giving 4.
                    long divisor = (long)Math.Round(Number(right));
                    if (divisor == 0) throw DivisionByZero();
                    return (double)((long)Math.Round(Number(left)) / divisor);
                case "MOD":
                    if (Number(right) == 0) throw DivisionByZero();
                    // Uses the floating-point remainder, so 7.5 Mod 2 gives 1.5, and the sign
                    // follows the left operand.
                    return Number(left) % Number(right);
                case "AND": return ToBoolean(left) & ToBoolean(right);
                case "OR": return ToBoolean(left) | ToBoolean(right);
                case "XOR": return ToBoolean(left) ^ ToBoolean(right);
            }
            // Compares numbers when both sides parse as numbers, otherwise compares
            // case-sensitively by code point, so "a" is greater than "B".
            int c = numeric ? a.CompareTo(b) : string.CompareOrdinal(ConvertResultObjectToString(left), ConvertResultObjectToString(right));
            switch (op)
            {
                case "=": return c == 0;
                case "<>": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                // Any operator not listed above falls through to here and gives the result of
                // ">=".
                default: return c >= 0;
            }
        }

        private static VariableEngineGeneralException DivisionByZero() => new VariableEngineGeneralException("Division by zero.", VariableEngineGeneralException.DivisionByZero);

        #endregion
    }
}
