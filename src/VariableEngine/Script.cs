/*
 * Runs line-based scripts and script-defined Function and Sub methods on top of the expression
 * parser. ExecuteScript and method bodies both go through RunStatements, which sends each trimmed
 * line to a debug output event, to ExecuteExpression or to RunStatement. RegisterScriptMethod
 * stores parsed blocks in _ScriptMethods. RunScriptMethod runs one of them by pushing a fresh
 * Scope onto _LocalScopes to hold its parameters and result, and removes that Scope when done.
 * InvokeExtendedFunction is the entry point by name and converts the arguments and result with
 * ToInternal and ToExternal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AutoMate.Interpreter.EventArguments;

namespace AutoMate.VariableEngine
{
    /// <summary>
    /// Scripts: one statement a line (name = expr, Call f(args), f(args), Debug.Print expr,
    /// Debug.Clear) and Function/Sub blocks of such statements, callable from expressions.
    /// </summary>
    public partial class VariableEngine
    {
        private class ScriptMethod
        {
            public string Name;
            public List<string> Parameters;
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Accepts an optional Public or Private, then Function or Sub, a name and an optional
        /// parameter list without nested parentheses; trailing text such as "As Integer" is left
        /// unmatched and ignored.
        /// </summary>
        private static readonly Regex MethodStart = new Regex(@"^(?:Public\s+|Private\s+)?(?<kind>Function|Sub)\s+(?<name>\w+)\s*(?:\((?<params>[^)]*)\))?", RegexOptions.IgnoreCase);
        /// <summary>
        /// Does not check that the End kind matches the kind that opened the block.
        /// </summary>
        private static readonly Regex MethodEnd = new Regex(@"^End\s+(Function|Sub)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Keyed without regard to case, so registering a method again under any casing replaces
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, ScriptMethod> _ScriptMethods = new Dictionary<string, ScriptMethod>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _References = new List<string>();

        /// <summary>
        /// Splits on CRLF or LF and trims every line, so indentation never affects the matching
        /// below.
        /// </summary>
        private static IEnumerable<string> Lines(string script) => (script ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.Trim());

        public void ExecuteScript(string script)
        {
            RunStatements(Lines(script));
        }

        public void RegisterScriptMethod(string methodScript)
        {
            ScriptMethod method = null;
            foreach (string line in Lines(methodScript))
            {
                Match start = MethodStart.Match(line);
                // Lines before a method start or between methods are dropped, and a start line
                // inside an open block is taken as an ordinary body line.
                if (method == null && start.Success)
                {
                    // The parameter cleanup turns "ByVal count As Integer" into "count"; the
                    // leading modifier and the trailing type are both stripped because Replace
                    // removes every match.
                    method = new ScriptMethod
                    {
                        Name = start.Groups["name"].Value,
                        Parameters = start.Groups["params"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => Regex.Replace(p.Trim(), @"^(ByVal|ByRef|Optional)\s+|\s+As\s+\w+$", string.Empty, RegexOptions.IgnoreCase).Trim()).ToList()
                    };
                }
                else if (method != null && MethodEnd.IsMatch(line))
                {
                    _ScriptMethods[method.Name] = method;
                    method = null;
                }
                else if (method != null)
                    method.Lines.Add(line);
            }
            // Methods completed earlier in the same text stay registered even when this error is
            // raised for an unclosed block.
            if (method != null)
                throw Lexer.Error("End of '" + method.Name + "' expected");
        }

        public void IncludeExternalScript(string path)
        {
            // Only method blocks in the file take effect; other lines are ignored, as in
            // RegisterScriptMethod.
            RegisterScriptMethod(File.ReadAllText(path));
        }

        /// <summary>
        /// Stand-in: COM type libraries cannot be had here, so the reference is kept by name and
        /// nothing is loaded from it.
        /// </summary>
        public void RegisterVBAReference(string reference)
        {
            _References.Add(reference);
        }

        public object InvokeExtendedFunction(string methodName, object[] args)
        {
            ScriptMethod method;
            // An unknown name throws VarDoesNotExist, and null args is treated as no arguments.
            if (!_ScriptMethods.TryGetValue(methodName, out method))
                throw new VariableEngineVarDoesNotExistException(methodName, false);
            return ToExternal(RunScriptMethod(method, args ?? new object[0]));
        }

        /// <summary>Runs a method in a scope of its own; assigning to its name sets the result.</summary>
        private object RunScriptMethod(ScriptMethod method, object[] args)
        {
            // Fewer arguments than parameters are allowed; the remaining parameters, and any
            // passed as Missing.Value, start as an empty string.
            if (args.Length > method.Parameters.Count)
                throw new VariableEngineGeneralException("Too many arguments for '" + method.Name + "'.", VariableEngineGeneralException.InvalidCall);
            var scope = new Scope();
            for (int i = 0; i < method.Parameters.Count; i++)
                scope[method.Parameters[i]] = new VariableCatalogEntry(new VariableProperties { Name = method.Parameters[i], Scope = AutoMateVariableScopeType.Local, IsFunctionParameter = true },
                    i < args.Length && args[i] != System.Reflection.Missing.Value ? ToInternal(args[i]) : string.Empty);
            var result = new VariableCatalogEntry(new VariableProperties { Name = method.Name, Scope = AutoMateVariableScopeType.Local }, null);
            // Added after the parameters, so a parameter with the method's own name is replaced,
            // and a method that never assigns its name returns null.
            scope[method.Name] = result;
            _LocalScopes.Add(scope);
            try
            {
                RunStatements(method.Lines);
                return result.Value;
            }
            finally
            {
                // Done in finally, so the scope leaves _LocalScopes even when a statement throws.
                _LocalScopes.Remove(scope);
            }
        }

        private void RunStatements(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                // Blank lines, lines starting with an apostrophe and "Rem " lines are treated as
                // comments.
                if (line.Length == 0 || line.StartsWith("'") || line.StartsWith("Rem ", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Everything after "Debug.Print" is evaluated as one expression and sent through
                // the event; with no handler attached, nothing happens.
                if (line.StartsWith("Debug.Print", StringComparison.OrdinalIgnoreCase))
                    OnWriteToDebugOutput?.Invoke(this, new WriteToDebugOutputArgs { Text = EvaluateExpression(line.Substring("Debug.Print".Length)) });
                else if (line.Equals("Debug.Clear", StringComparison.OrdinalIgnoreCase))
                    OnClearDebugOutput?.Invoke(this, new ClearDebugOutputArgs());
                else if (line.StartsWith("Call ", StringComparison.OrdinalIgnoreCase))
                    ExecuteExpression(line.Substring(5));
                else
                    RunStatement(line);
            }
        }

        /// <summary>An assignment (to a new Local variable when the name is unknown), else a call.</summary>
        private void RunStatement(string line)
        {
            Tuple<Reference, Node> assignment;
            try
            {
                // A line that parses as "reference = expression" is always an assignment, never a
                // comparison. Any parse failure, lexer errors included, sends the line to
                // ExecuteExpression instead, so "f(1)" runs as a call.
                assignment = Parser.ParseAssignment(line, AllowSingleQuoteExpressions);
            }
            catch (VariableEngineGeneralException)
            {
                ExecuteExpression(line);
                return;
            }
            // The value is computed before the target is looked up.
            object value = ToInternal(assignment.Item2.Eval(this));
            Reference target = assignment.Item1;
            // Only a plain, undotted name with no arguments or members that Find does not know is
            // declared as a new Local variable typed from its value; every other target goes to
            // Assign.
            if (target.Args == null && target.Members.Count == 0 && !target.Name.Contains(".") && Find(target.Name) == null)
                Declare(target.Name, value, TypeOf(value), AutoMateVariableScopeType.Local, null);
            else
                Assign(target, value);
        }
    }
}
