/*
 * Covers what the interpreter does when a step fails: the error stack, the AM_ONERROR choices,
 * error-code filters, retries, step timeouts, error actions and event functions. The constructor
 * registers a fail handler that counts its calls and throws an AutoMateException, so tests can see
 * how often a failing step ran. Most tests declare after as no and set it to yes after the failing
 * step, which shows whether execution went past the failure.
 */
using System;
using System.IO;
using System.Threading;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using AutoMate.Resources.Interpreter;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class ErrorHandlingTests : TaskTestBase
    {
        /// <summary>
        /// Counts calls to the fail handler and numbers its messages, so the first failure reads
        /// boom 1.
        /// </summary>
        private int _Failures;

        public ErrorHandlingTests()
        {
            Handle("fail", (cb, aml, aborting) =>
            {
                _Failures++;
                // CODE is parsed as an integer and defaults to 7 when absent.
                throw new AutoMateException("boom " + _Failures, int.Parse(aml.GetString("CODE") ?? "7"));
            });
        }

        private static string Fail(string attributes = "") => "<AMTEST HANDLER=\"fail\" " + attributes + " />";

        private static string Var(string name, string value) => "<AMVARIABLE NAME=\"" + name + "\" VALUE=\"" + value + "\" />";

        private const string Declare = "<VARIABLE NAME=\"after\" VALUE=\"no\" />";

        /// <summary>
        /// Builds a task named Errors with after declared; more is placed after Main, for
        /// functions.
        /// </summary>
        private AutoMateInterpreterThreaded RunSteps(string steps, string more = "") => Run(WriteTask("Errors", Main(steps) + more, Declare));

        [Fact]
        public void FailingStepStopsTheTaskWithItsErrorOnTheStack()
        {
            // The failing step is step 2, after the x step, and that number is on the top stack
            // item; after is never set.
            var interpreter = RunSteps(Var("x", "1") + Fail("CODE=\"12\"") + Var("after", "yes"));
            Assert.Equal(TaskResult.Failure, interpreter.Result);
            Assert.Equal("boom 1", interpreter.ErrorStack.ErrorText);
            Assert.Equal(12, interpreter.ErrorStack.ErrorCode);
            Assert.Equal(2, interpreter.ErrorStack.StackItems[0].StepNumber);
            Assert.Equal("no", interpreter.VariableValueByName("after"));
        }

        [Fact]
        public void ContinueRunsTheNextStep()
        {
            var interpreter = RunSteps(Fail("AM_ONERROR=\"CONTINUE\"") + Var("after", "yes"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("yes", interpreter.VariableValueByName("after"));
            Assert.Contains(R.ContinuingOnError, Output);
        }

        [Fact]
        public void GoToLabelAndGoToStepSkipTheStepsBetween()
        {
            // AM_GOTOLABEL done matches the label DONE, so the label lookup ignores case;
            // execution resumes at the label and skips the after step.
            var label = RunSteps(Fail("AM_ONERROR=\"GOTOLABEL\" AM_GOTOLABEL=\"done\"") + Var("after", "skipped") + "<LABEL NAME=\"DONE\" />" + Var("x", "1"));
            Assert.Equal(TaskResult.Success, label.Result);
            Assert.Equal("no", label.VariableValueByName("after"));
            Assert.Equal("1", label.VariableValueByName("x"));

            // AM_GOTOSTEP is an expression: %1 + 2% gives 3, the Var x step, so step 2 is skipped.
            var step = RunSteps(Fail("AM_ONERROR=\"GOTOSTEP\" AM_GOTOSTEP=\"%1 + 2%\"") + Var("after", "skipped") + Var("x", "3"));
            Assert.Equal("no", step.VariableValueByName("after"));
            Assert.Equal("3", step.VariableValueByName("x"));
        }

        [Fact]
        public void BreakLoopLeavesTheLoop()
        {
            // With BREAKLOOP the handler runs once out of the five iterations, and the step after
            // the loop still runs.
            var interpreter = RunSteps(Var("i", "0") +
                "<AMLOOP TOTALLOOPS=\"5\" RESULTVARIABLE=\"i\">" + Fail("AM_ONERROR=\"BREAKLOOP\"") + "<AMLOOP ACTIVITY=\"end\" /></AMLOOP>" + Var("after", "yes"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal(1, _Failures);
            Assert.Equal("yes", interpreter.VariableValueByName("after"));
        }

        [Fact]
        public void ErrorCodeFiltersTurnAnErrorIntoSuccess()
        {
            // AM_ERRORCODES lists the codes that count as errors: code 8 is not among 7,9, so the
            // first step passes. With AM_ERRORCODESEXCLUDE the listed codes are ignored instead,
            // so code 7 passes the second. Code 9 in the last run is listed and fails the task.
            var interpreter = RunSteps(Fail("CODE=\"8\" AM_ERRORCODES=\"7,9\"") + Fail("CODE=\"7\" AM_ERRORCODES=\"7\" AM_ERRORCODESEXCLUDE=\"True\"") + Var("after", "yes"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("yes", interpreter.VariableValueByName("after"));

            Assert.Equal(TaskResult.Failure, RunSteps(Fail("CODE=\"9\" AM_ERRORCODES=\"7,9\"")).Result);
        }

        [Fact]
        public void RetryRunsAFailingStepAtMostRetryPlusOneTimes()
        {
            // AM_RETRY of 2 gives one run plus two retries, 3 calls, with a 20 ms wait before a
            // retry; the task still fails after the last attempt.
            var interpreter = RunSteps(Fail("AM_RETRY=\"2\" AM_RETRYDELAY=\"20\""));
            Assert.Equal(TaskResult.Failure, interpreter.Result);
            Assert.Equal(3, _Failures);
            Assert.Contains(string.Format(R.WaitingBeforeRetry, 20), Output);
        }

        [Fact]
        public void StepRunningTooLongTimesOut()
        {
            // Busy-waits for 5 seconds and never checks aborting, so the run can end early only if
            // the interpreter gives up on the step itself.
            Handle("spin", (cb, aml, aborting) =>
            {
                var until = DateTime.Now.AddSeconds(5);
                while (DateTime.Now < until) { }
            });
            var started = DateTime.Now;
            // AM_TIMEOUT is an expression, here 100, read as milliseconds. The 4-second bound
            // shows the timeout fired long before the handler would have returned.
            var interpreter = RunSteps("<AMTEST HANDLER=\"spin\" AM_TIMEOUT=\"%1 * 100%\" AM_TIMEOUTSCALE=\"milliseconds\" />");
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(4));
            Assert.Equal(TaskResult.Failure, interpreter.Result);
            Assert.Equal(R.TimeoutStepErrorAfterTooLong, interpreter.ErrorStack.ErrorText);
        }

        [Fact]
        public void ErrorActionsSetVariablesAndWriteTheLogs()
        {
            // Points the system text log at a file under Data, so the USERLOG text can be checked
            // there.
            File.WriteAllText(InfoManager.GetTaskServiceConfigFilePathAndName(), "<TaskServicePreferencesConstruct><SystemTextLogFile>" + Path.Combine(Data, "system.txt") + "</SystemTextLogFile></TaskServicePreferencesConstruct>");
            string note = "system " + Guid.NewGuid();
            // The three error actions run in turn: SET stores 2 into after, USERLOG writes
            // user;note to the text log, and SYSTEMLOG writes the unique note to the event log.
            // CONTINUE lets the task succeed.
            var interpreter = RunSteps(Fail("AM_ONERROR=\"CONTINUE\" AM_ERRORACTION1=\"SET;after;%1 + 1%\" AM_ERRORACTION2=\"USERLOG;user;;note\" AM_ERRORACTION3=\"SYSTEMLOG;" + note + "\""));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("2", interpreter.VariableValueByName("after"));
            Assert.Contains("user;note", File.ReadAllText(Path.Combine(Data, "system.txt")));
            // Under Mono a local event log is kept as files in the directory after the local:
            // prefix; the test searches them for the note, which the GUID makes unique.
            string events = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
            Assert.Contains(Directory.GetFiles(events, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(note));
        }

        [Fact]
        public void RunErrorActionStartsTheErrorTaskByManagedNameElseByFile()
        {
            // The error task appends the trigger variable Source to the public variable after. The
            // task list maps Handlers\Recover to that file, so the first RUN finds it by managed
            // name and the second by path. Each run appends +t, giving no+t+t, so the error task
            // sees the caller's trigger value.
            string errorTask = WriteTask("OnError", Main("<AMVARIABLE ACTIVITY=\"set\" NAME=\"after\" VALUE=\"%after%+%AMTrigger.Source%\" />"));
            File.WriteAllText(InfoManager.GetDefaultATLFilePathAndName(), "<AMTASKFILE><TASKFOLDER NAME=\"Handlers\"><TASK NAME=\"Recover\" ID=\"{5}\" FILENAME=\"" + errorTask + "\" /></TASKFOLDER></AMTASKFILE>");
            string steps = Fail("AM_ONERROR=\"CONTINUE\" AM_ERRORACTION1=\"RUN;Handlers\\Recover\"") + Fail("AM_ONERROR=\"CONTINUE\" AM_ERRORACTION1=\"RUN;" + errorTask + "\"");
            var interpreter = Run(WriteTask("Errors", Main(steps), "<VARIABLE NAME=\"after\" VALUE=\"no\" ACCESS=\"Public\" />"), null, i => i.SetTriggerVariableValue("Source", "t"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("no+t+t", interpreter.VariableValueByName("after"));
        }

        [Fact]
        public void EventFunctionsReceiveTheirArguments()
        {
            // Each event function appends its arguments to log: function name, step number and,
            // for an error or failure, the message and code. The checks use Contains, so the order
            // of the entries is not tested.
            string functions =
                "<FUNCTION NAME=\"OnStepStart\"><PARAMETER NAME=\"f\" /><PARAMETER NAME=\"n\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"log\" VALUE=\"%log%|start %f% %n%\" /></FUNCTION>" +
                "<FUNCTION NAME=\"OnStepEnd\"><PARAMETER NAME=\"f\" /><PARAMETER NAME=\"n\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"log\" VALUE=\"%log%|end %f% %n%\" /></FUNCTION>" +
                "<FUNCTION NAME=\"OnStepError\"><PARAMETER NAME=\"f\" /><PARAMETER NAME=\"n\" /><PARAMETER NAME=\"t\" /><PARAMETER NAME=\"c\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"log\" VALUE=\"%log%|error %f% %n% %t% %c%\" /></FUNCTION>" +
                "<FUNCTION NAME=\"OnTaskFailure\"><PARAMETER NAME=\"f\" /><PARAMETER NAME=\"n\" /><PARAMETER NAME=\"t\" /><PARAMETER NAME=\"c\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"log\" VALUE=\"%log%|failure %f% %n% %t% %c%\" /></FUNCTION>";
            var interpreter = Run(WriteTask("Events", Main(Fail("CODE=\"5\"")) + functions, "<VARIABLE NAME=\"log\" VALUE=\"\" />"));
            Assert.Equal(TaskResult.Failure, interpreter.Result);
            string log = interpreter.VariableValueByName("log");
            Assert.Contains("|start Main 1", log);
            Assert.Contains("|error Main 1 boom 1 5", log);
            Assert.Contains("|failure Main 1 boom 1 5", log);
            Assert.Contains("|end Main 1", log);
        }
    }
}
