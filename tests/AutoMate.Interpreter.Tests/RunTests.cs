/*
 * Covers the basics of running a task: loading and finishing, the per-step delay, If, Select Case
 * and loops, task functions with parameters and defaults, and task start and end events. It also
 * covers external and trigger variables, stepping, the licence check, unknown actions, unclosed
 * blocks, and how the plugin coordinator resolves actions and activities. The plain
 * AutoMateInterpreter has finished the task when StartTask returns, while the threaded one is
 * awaited with WaitForDone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using AutoMate.Resources.Interpreter;
using AutoMate.Tasks;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class RunTests : TaskTestBase
    {
        /// <summary>
        /// The variable name goes in {0} and the value in {1}, both inserted into the XML
        /// unescaped.
        /// </summary>
        private const string Set = "<AMVARIABLE ACTIVITY=\"set\" NAME=\"{0}\" VALUE=\"{1}\" />";

        private static string SetStep(string name, string value) => string.Format(Set, name, value);

        [Fact]
        public void TaskFileLoadsAndRunsToDoneWithSuccess()
        {
            // The state is Loaded after InitializeWithFile and Done as soon as StartTask returns;
            // x goes from 1 to 1 + 41 = 42.
            var interpreter = new AutoMateInterpreter(null, false) { License = CoreKey };
            interpreter.InitializeWithFile(WriteTask("Simple", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />" + SetStep("x", "%x + 41%"))));
            Assert.Equal(TaskInterpreterState.Loaded, interpreter.State);
            interpreter.StartTask();
            Assert.Equal(TaskInterpreterState.Done, interpreter.State);
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("42", interpreter.VariableValueByName("x"));
        }

        [Fact]
        public void PerStepDelayWaitsBeforeEachStep()
        {
            string path = WriteTask("Slow", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />" + SetStep("x", "2") + SetStep("x", "3")));
            // Times one run with the given delay, using a fresh interpreter each time so the two
            // runs share no state.
            Func<int, long> run = delay =>
            {
                var interpreter = new AutoMateInterpreter(null, false) { License = CoreKey, PerStepDelay = TimeSpan.FromMilliseconds(delay) };
                interpreter.InitializeWithFile(path);
                var watch = Stopwatch.StartNew();
                interpreter.StartTask();
                return watch.ElapsedMilliseconds;
            };
            long delayed = run(60), plain = run(0);
            // Three steps at 60 ms each need at least 180 ms. The delayed run must also take more
            // than twice the plain one, so ordinary run time alone cannot pass the check.
            Assert.True(delayed >= 3 * 60 && delayed > 2 * plain, plain + " ms without the delay, " + delayed + " ms with it");
        }

        private static string If(string expression, string then, string otherwise) =>
            "<AMIF EXPRESSION=\"" + expression + "\">" + then + "<AMELSE />" + otherwise + "<AMIF ACTIVITY=\"end\" /></AMIF>";

        [Fact]
        public void IfWithElseTakesEitherBranch()
        {
            var interpreter = Run(WriteTask("Branches", Main(
                "<AMVARIABLE NAME=\"a\" VALUE=\"\" /><AMVARIABLE NAME=\"b\" VALUE=\"\" />" +
                If("1 = 1", SetStep("a", "then"), SetStep("a", "else")) +
                If("1 = 2", SetStep("b", "then"), SetStep("b", "else")))));
            Assert.Equal("then", interpreter.VariableValueByName("a"));
            Assert.Equal("else", interpreter.VariableValueByName("b"));
        }

        /// <summary>
        /// Cases are tried in order: constant 1, then %1 + 1% evaluated to 2, then the case with no
        /// CONSTANT as the default.
        /// </summary>
        private static string Select(string value, string target) =>
            "<AMSELECTCASE EXPRESSION=\"" + value + "\">" +
            "<AMCASE CONSTANT=\"1\">" + SetStep(target, "one") + "<AMCASE ACTIVITY=\"end\" /></AMCASE>" +
            "<AMCASE CONSTANT=\"%1 + 1%\">" + SetStep(target, "two") + "<AMCASE ACTIVITY=\"end\" /></AMCASE>" +
            "<AMCASE>" + SetStep(target, "other") + "<AMCASE ACTIVITY=\"end\" /></AMCASE>" +
            "<AMSELECTCASE ACTIVITY=\"end\" /></AMSELECTCASE>";

        [Fact]
        public void SelectCasePicksTheMatchingCaseTheDefaultOrNoCase()
        {
            // 3 matches no case and there is no default, so d keeps none.
            string noDefault = "<AMSELECTCASE EXPRESSION=\"3\"><AMCASE CONSTANT=\"1\">" + SetStep("d", "one") +
                "<AMCASE ACTIVITY=\"end\" /></AMCASE><AMSELECTCASE ACTIVITY=\"end\" /></AMSELECTCASE>";
            var interpreter = Run(WriteTask("Cases", Main(
                "<AMVARIABLE NAME=\"b\" VALUE=\"\" /><AMVARIABLE NAME=\"c\" VALUE=\"\" /><AMVARIABLE NAME=\"d\" VALUE=\"none\" />" +
                Select("1 + 1", "b") + Select("7", "c") + noDefault)));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("two", interpreter.VariableValueByName("b"));
            Assert.Equal("other", interpreter.VariableValueByName("c"));
            Assert.Equal("none", interpreter.VariableValueByName("d"));
        }

        /// <summary>
        /// The counter starts at 1: sum gets 1+2+3+4 = 10 and i ends at 4. The second loop breaks
        /// in its third iteration, leaving j at 3.
        /// </summary>
        [Fact]
        public void LoopRunsItsIterationsWithItsCounterAndBreakEndsIt()
        {
            var interpreter = Run(WriteTask("Loops", Main(
                "<AMVARIABLE NAME=\"i\" VALUE=\"0\" /><AMVARIABLE NAME=\"sum\" VALUE=\"0\" /><AMVARIABLE NAME=\"j\" VALUE=\"0\" />" +
                "<AMLOOP TOTALLOOPS=\"4\" RESULTVARIABLE=\"i\">" + SetStep("sum", "%sum + i%") + "<AMLOOP ACTIVITY=\"end\" /></AMLOOP>" +
                "<AMLOOP TOTALLOOPS=\"10\" RESULTVARIABLE=\"j\">" + If("j = 3", "<AMLOOP ACTIVITY=\"break\" />", "") + "<AMLOOP ACTIVITY=\"end\" /></AMLOOP>")));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("10", interpreter.VariableValueByName("sum"));
            Assert.Equal("4", interpreter.VariableValueByName("i"));
            Assert.Equal("3", interpreter.VariableValueByName("j"));
        }

        /// <summary>
        /// b defaults to 10, and the return VALUE is an expression without percent signs, evaluated
        /// with the parameters.
        /// </summary>
        private const string AddFunction =
            "<FUNCTION NAME=\"Add\" ACCESS=\"Public\" RETURNTYPE=\"Variable\"><PARAMETER NAME=\"a\" /><PARAMETER NAME=\"b\" VALUE=\"10\" />" +
            "<AMVARIABLE ACTIVITY=\"return\" VALUE=\"a + b\" /></FUNCTION>";

        [Fact]
        public void TaskFunctionTakesParametersDefaultsAndReturnsItsValue()
        {
            // Add(1, 2) is 3; Add(5) and Add(5, ) both give 5 + 10 = 15, so an empty trailing
            // argument takes the default.
            var interpreter = Run(WriteTask("Functions", Main(
                "<AMVARIABLE NAME=\"r\" VALUE=\"%Add(1, 2)% %Add(5)% %Add(5, )%\" />") + AddFunction));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("3 15 15", interpreter.VariableValueByName("r"));

            var failing = Run(WriteTask("TooMany", Main("<AMVARIABLE NAME=\"r\" VALUE=\"%Add(1, 2, 3)%\" />") + AddFunction));
            Assert.Equal(TaskResult.Failure, failing.Result);
            Assert.Contains("Invalid number of parameters", failing.ErrorStack.ErrorText);

            // Passing 1 to a Dataset parameter fails before the body runs, so inside never
            // appears. CONTINUE lets the next step add after, leaving ,after.
            var wrongType = Run(WriteTask("WrongType", Main("<AMVARIABLE ACTIVITY=\"set\" NAME=\"log\" VALUE=\"%Rows(1)%\" AM_ONERROR=\"CONTINUE\" />" + SetStep("log", "%log%,after")) +
                "<FUNCTION NAME=\"Rows\"><PARAMETER NAME=\"ds\" TYPE=\"Dataset\" />" + SetStep("log", "%log%,inside") + "</FUNCTION>", "<VARIABLE NAME=\"log\" VALUE=\"\" />"));
            Assert.Equal(TaskResult.Success, wrongType.Result);
            Assert.Equal(",after", wrongType.VariableValueByName("log"));
        }

        [Fact]
        public void TaskStartAndTaskEndFunctionsRunWhenDefined()
        {
            // The expected log shows OnTaskStart running before Main and OnTaskEnd after it, each
            // with its argument appended.
            var interpreter = Run(WriteTask("Events",
                Main(SetStep("log", "%log%,main")) +
                "<FUNCTION NAME=\"OnTaskStart\"><PARAMETER NAME=\"reason\" />" + SetStep("log", "%log%start%reason%") + "</FUNCTION>" +
                "<FUNCTION NAME=\"OnTaskEnd\"><PARAMETER NAME=\"result\" />" + SetStep("log", "%log%,end%result%") + "</FUNCTION>",
                "<VARIABLE NAME=\"log\" VALUE=\"\" />"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("start1,main,end1", interpreter.VariableValueByName("log"));
        }

        [Fact]
        public void ExternalAndTriggerVariablesReachTheTask()
        {
            string path = WriteTask("Inputs", Main("<AMVARIABLE NAME=\"r\" VALUE=\"%given% %AMTrigger.File%\" />"), "<VARIABLE NAME=\"given\" VALUE=\"declared\" />");
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            // The external variable list overrides the declared default, so given reads external.
            interpreter.InitializeWithFile(path, string.Empty, new List<Variable> { new Variable { Name = "given", DefaultValue = "external" } });
            // Set after loading and before starting; the task reads it as AMTrigger.File.
            interpreter.SetTriggerVariableValue("File", "in.csv");
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal("external in.csv", interpreter.VariableValueByName("r"));
        }

        [Fact]
        public void StepIntoRunsOneStepAtATime()
        {
            var interpreter = new AutoMateInterpreter(null, false) { License = CoreKey };
            interpreter.InitializeWithFile(WriteTask("Stepping", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />" + SetStep("x", "2"))));
            var values = new List<string>();
            // Each StepInto runs one step and returns, so x can be read between steps until the
            // state reaches Done.
            while (interpreter.State != TaskInterpreterState.Done)
            {
                interpreter.StepInto();
                values.Add(interpreter._theRuntime._VariableEngine.GetVariableValueString("x", 0));
            }
            Assert.Contains("1", values);
            Assert.Equal("2", values[values.Count - 1]);
            Assert.Equal(TaskResult.Success, interpreter.Result);
        }

        [Fact]
        public void WithoutTheLicenceTheFirstStepIsNotLicensed()
        {
            // No License is set, and the run fails on step 1 with error code 60012.
            var interpreter = new AutoMateInterpreterThreaded(null, false);
            Shutdowns.Add(interpreter);
            interpreter.InitializeWithFile(WriteTask("Unlicensed", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />")));
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.NotEqual(TaskResult.Success, interpreter.Result);
            Assert.Equal(60012, interpreter.ErrorStack.ErrorCode);
            Assert.Equal(1, interpreter.ErrorStack.StackItems[0].StepNumber);
        }

        [Fact]
        public void UnknownActionFailsWithNoSuchAction()
        {
            // An unknown action tag ends the run as Destroyed rather than Failure.
            var interpreter = Run(WriteTask("Unknown", Main("<AMNOSUCHTHING />")));
            Assert.Equal(TaskResult.Destroyed, interpreter.Result);
            Assert.Equal(60007, interpreter.ErrorStack.ErrorCode);
        }

        [Fact]
        public void IfBlockWithoutItsClosingStepFailsExpectingTheCloser()
        {
            // The If block has no end step, so the run fails with ExpectingEndIfStep.
            var interpreter = Run(WriteTask("Unclosed", Main("<AMIF EXPRESSION=\"True\">" + SetStep("x", "1") + "</AMIF>")));
            Assert.Equal(TaskResult.Failure, interpreter.Result);
            Assert.Equal(R.ExpectingEndIfStep, interpreter.ErrorStack.ErrorText);
        }

        [Fact]
        public void CoordinatorResolvesDefaultAndNamedActivities()
        {
            // Loads the plugin coordinator from the test's base directory.
            var coordinator = new PluginCoordinator(AppDomain.CurrentDomain.BaseDirectory);
            bool known = false;

            AmlParam plain = AmPluginComponent.CreateParam("<AMIF EXPRESSION=\"1\" />");
            // An AMIF without ACTIVITY is known, but its ActivityId stays null until
            // ApplyActivityConstraints fills in the default, if.
            plain.Activity = coordinator.GetActivityInfo(plain, ref known);
            Assert.True(known);
            Assert.Null(plain.ActivityId);
            plain.ApplyActivityConstraints(null);
            Assert.Equal("if", plain.ActivityId);

            // The tag is lowercase and the activity uppercase, yet it resolves to End If, so both
            // lookups ignore case.
            Assert.Equal("End If", coordinator.GetActivityInfo(AmPluginComponent.CreateParam("<amif ACTIVITY=\"END\" />"), ref known).Title);

            // An unknown activity on a known action returns null with known true, while an unknown
            // action returns null with known false.
            Assert.Null(coordinator.GetActivityInfo(AmPluginComponent.CreateParam("<AMIF ACTIVITY=\"nope\" />"), ref known));
            Assert.True(known);
            Assert.Null(coordinator.GetActivityInfo(AmPluginComponent.CreateParam("<AMNOPE />"), ref known));
            Assert.False(known);
        }
    }
}
