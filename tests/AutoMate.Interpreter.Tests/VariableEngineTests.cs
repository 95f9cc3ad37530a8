/*
 * Exercises the variable engine behind an interpreter that runs one small task. It covers operator
 * precedence and text-to-number coercion, percent-delimited expansion, boolean conversion,
 * assignment, and how local, trigger and constant variables are scoped. It also covers task
 * function calls, syntax checks and string escaping. xUnit builds a new instance for each test, so
 * every test gets a freshly written settings file, a fresh task and untouched variable values.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using AutoMate.Interpreter.API;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;
using Xunit;
using Engine = AutoMate.VariableEngine.VariableEngine;

namespace AutoMate.Interpreter.Tests
{
    public class VariableEngineTests : TaskTestBase
    {
        private readonly AutoMateInterpreter _Interpreter;

        public VariableEngineTests()
        {
            // The settings file defines the constant Region as North, which
            // ConstantsFromTheSettingsAreReadOnly reads back and then fails to overwrite.
            File.WriteAllText(InfoManager.GetTaskServiceConfigFilePathAndName(),
                "<TaskServicePreferencesConstruct><Constants><ConstantConstruct><Name>Region</Name><Value>North</Value></ConstantConstruct></Constants></TaskServicePreferencesConstruct>");
            _Interpreter = new AutoMateInterpreter(null, false) { License = CoreKey };
            // The task declares x as 5 and count as "task", the values the expression and scope
            // tests depend on.
            _Interpreter.InitializeWithFile(WriteTask("Expressions", Main(""), "<VARIABLE NAME=\"x\" VALUE=\"5\" /><VARIABLE NAME=\"count\" VALUE=\"task\" />"));
            _Interpreter.StartTask();
        }

        /// <summary>
        /// Gives direct access to the running task's variable engine, for calls the tests make
        /// outside the interpreter's own methods.
        /// </summary>
        private Engine Engine => _Interpreter._theRuntime._VariableEngine;

        /// <summary>
        /// Worked cases: 1 + 2 * 3 ^ 2 is 1 + 2 * 9 = 19, and -2 ^ 2 gives -4, so the power is
        /// taken before negation. 7 \ 2 + 7 Mod 4 is 3 + 3 = 6. "a" &amp; 1 + 2 gives a3 because +
        /// is applied before &amp;. Numeric text is added as a number ("1" + 2 is 3), while other
        /// text is joined ("a" + 1 is a1). Equality of text is case-sensitive.
        /// </summary>
        [Theory]
        [InlineData("1 + 2 * 3 ^ 2", "19")]
        [InlineData("-2 ^ 2", "-4")]
        [InlineData("(1 + 2) * 3", "9")]
        [InlineData("7 \\ 2 + 7 Mod 4", "6")]
        [InlineData("10 / 4", "2.5")]
        [InlineData("\"1\" + 2", "3")]
        [InlineData("\"a\" + 1", "a1")]
        [InlineData("\"a\" & 1 + 2", "a3")]
        [InlineData("1 & 2", "12")]
        [InlineData("\"10\" > \"9\"", "True")]
        [InlineData("\"b\" > \"a\"", "True")]
        [InlineData("\"B\" = \"b\"", "False")]
        [InlineData("x * 2 = 10 And Not 2 > 3", "True")]
        [InlineData("True Xor 1 = 1 Or False", "False")]
        [InlineData("\"say \"\"hi\"\"\"", "say \"hi\"")]
        public void ExpressionsFollowPrecedenceAndCoercion(string expression, string value)
        {
            Assert.Equal(value, _Interpreter.EvaluateExpression(expression));
        }

        [Fact]
        public void AutoMateExpressionsExpandPercentPartsAndDoublePercent()
        {
            // %1 + 1% is evaluated to 2, %x% expands to 5, and %% stays as a single literal
            // percent sign.
            Assert.Equal("2 is 100% of 5", Engine.EvaluateAutoMateExpression("%1 + 1% is 100%% of %x%"));
        }

        [Fact]
        public void BooleanEvaluationConvertsAsCBoolAndRejectsText()
        {
            Assert.True(Engine.EvaluateBooleanExpression("x = 5"));
            // The text "true" converts to True. x - 5 is 0, which gives False, while text that is
            // not boolean throws TypeMismatch.
            Assert.True(Engine.EvaluateBooleanExpression("\"true\""));
            Assert.False(Engine.EvaluateBooleanExpression("x - 5"));
            var error = Assert.Throws<VariableEngineGeneralException>(() => Engine.EvaluateBooleanExpression("\"text\""));
            Assert.Equal(VariableEngineGeneralException.TypeMismatch, error.Code);
        }

        [Fact]
        public void UpdateExpressionAssigns()
        {
            // The right side is evaluated with the current x of 5 and stored back, leaving 10.
            Engine.EvaluateUpdateExpression("x = (x * 2)");
            Assert.Equal("10", _Interpreter.VariableValueByName("x"));
        }

        [Fact]
        public void MissingVariableThrowsButItsStringIsEmpty()
        {
            // An unknown name fails inside an expression, yet its string lookup quietly yields an
            // empty string and it is not reported as existing.
            Assert.Throws<VariableEngineVarDoesNotExistException>(() => _Interpreter.EvaluateExpression("nothing + 1"));
            Assert.Equal(string.Empty, Engine.GetVariableValueString("nothing", AutoMateVariableScopeType.Global));
            Assert.False(_Interpreter.DoesVariableExist("nothing"));
        }

        [Fact]
        public void LocalVariableHidesTaskVariableUntilItsScopeIsRevoked()
        {
            // A local count in the new scope hides the task's count until the scope is revoked.
            Engine.InvokeNewLocalVariableScope("Inner");
            Engine.AddVariable("count", "local", new VariableCatalogEntryParameters());
            Assert.Equal("local", Engine.EvaluateExpression("count"));
            Engine.RevokeNewLocalVariableScope();
            Assert.Equal("task", Engine.EvaluateExpression("count"));
        }

        [Fact]
        public void TriggerVariablesLandInTheTriggerScope()
        {
            // The name is stored with an AMTrigger. prefix in the Trigger scope only, not in the
            // Task scope.
            _Interpreter.SetTriggerVariableValue("FileName", "a.txt");
            Assert.True(Engine.VariableExists("AMTrigger.FileName", AutoMateVariableScopeType.Trigger));
            Assert.False(Engine.VariableExists("AMTrigger.FileName", AutoMateVariableScopeType.Task));
            Assert.Equal("a.txt!", _Interpreter.EvaluateExpression("AMTrigger.FileName & \"!\""));
        }

        [Fact]
        public void ConstantsFromTheSettingsAreReadOnly()
        {
            Assert.Equal("North", _Interpreter.EvaluateExpression("Region"));
            var error = Assert.Throws<VariableEngineGeneralException>(() => Engine.EvaluateUpdateExpression("Region = \"South\""));
            Assert.Equal(VariableEngineGeneralException.ReadOnlyVariable, error.Code);
        }

        [Fact]
        public void PropertyLookupWithoutAScopeFindsTaskVariablesAndConstants()
        {
            Assert.Equal("x", _Interpreter.GetVariablePropertiesForVariableName("x").Name);
            Assert.True(_Interpreter.GetVariablePropertiesForVariableName("Region").ReadOnly);
        }

        [Fact]
        public void TaskFunctionCallRaisesTheEventAndYieldsTheStoredResult()
        {
            // A standalone engine with no interpreter. The handler's SetFunctionResultValue
            // supplies the call's value, so Twice(21) yields 42 and adding 1 gives 43.
            var engine = new Engine(null, null, null, new StepErrorData(), false, 0);
            engine.Initialize();
            engine.AddFunctionReference("Twice", AutoMateVariableVisibility.Public);
            var calls = new List<List<object>>();
            engine.OnExecuteAMLFunction += (name, args) =>
            {
                calls.Add(args);
                engine.SetFunctionResultValue(((double)args[0] * 2).ToString());
            };
            Assert.Equal("43", engine.EvaluateExpression("Twice(21, , \"x\") + 1"));
            // Numbers reach the handler as doubles, and the skipped middle argument arrives as
            // Missing.Value.
            Assert.Equal(new object[] { 21.0, Missing.Value, "x" }, calls[0]);
        }

        [Fact]
        public void SyntaxCheckRejectsABrokenExpressionWithoutEvaluating()
        {
            Assert.False(_Interpreter.CheckExpressionSyntax("(1 + "));
            // Only the syntax is checked, so an unknown function passes while an unbalanced
            // parenthesis fails.
            Assert.True(_Interpreter.CheckExpressionSyntax("undefined(1) + 2"));
        }

        [Fact]
        public void EscapeStringCutsDoublesQuotesAndQuotes()
        {
            // The text is cut to its first 8 characters, say "hi", its quotes are doubled, and
            // true wraps the result in quotes.
            Assert.Equal("\"say \"\"hi\"\"\"", Engine.EscapeString("say \"hi\" there", true, 8));
            // With false there is no wrapping, and a limit of 10 is longer than the text, so only
            // the quote is doubled.
            Assert.Equal("a\"\"b", Engine.EscapeString("a\"b", false, 10));
        }
    }
}
