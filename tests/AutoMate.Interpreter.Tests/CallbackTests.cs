/*
 * Runs tasks whose AMTEST steps call the interpreter's action callback, and checks what each call
 * does to the run: jumps, stopping the task, error codes, host logging and progress, task ids,
 * sessions and product types. Each test registers handlers by name with Handle, builds a Main from
 * AMTEST steps and Mark steps, and runs it. It then compares the task result, the marks variable
 * or the _Seen list that the handlers filled in call order. marks starts empty and each Mark step
 * appends one letter, so its final value shows which steps ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.ActionPlugin;
using AutoMate.Constructs.v11.Licensing;
using AutoMate.Interpreter.API;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class CallbackTests : TaskTestBase
    {
        private readonly List<string> _Seen = new List<string>();

        /// <summary>
        /// Attributes are pasted into the tag as they are, so they must already be valid XML
        /// attribute text.
        /// </summary>
        private static string Step(string handler, string attributes = "") => "<AMTEST HANDLER=\"" + handler + "\" " + attributes + " />";

        /// <summary>
        /// The {0} is the letter to append; %marks% expands to the value so far, so "a" then "b"
        /// gives "ab".
        /// </summary>
        private const string Mark = "<AMVARIABLE ACTIVITY=\"set\" NAME=\"marks\" VALUE=\"%marks%{0}\" />";

        private AutoMateInterpreterThreaded RunMain(string steps, LicenseKeyInfo key = null) =>
            Run(WriteTask("Callback", Main(steps), "<VARIABLE NAME=\"marks\" VALUE=\"\" />"), key);

        [Fact]
        public void GotoLabelAndGotoStepMoveTheRun()
        {
            // The label argument is an expression that joins to "later". The trace runs: label
            // jump skips mark a; the step jump to 6 skips mark b; only "c" is marked.
            Handle("label", (cb, aml, aborting) => cb.GotoLabel("%\"la\" & \"ter\"%"));
            Handle("step", (cb, aml, aborting) => cb.GotoStep(6));
            var interpreter = RunMain(Step("label") + string.Format(Mark, "a") + "<LABEL NAME=\"later\" />" + Step("step") + string.Format(Mark, "b") + string.Format(Mark, "c"));
            Assert.Equal(TaskResult.Success, interpreter.Result);
            Assert.Equal("c", interpreter.VariableValueByName("marks"));

            // The handler runs the Mark function (marking "f") and then jumps to a label outside
            // the AMIF block. Mark a is skipped and b runs, giving "fb".
            Handle("call", (cb, aml, aborting) => { cb.EvaluateExpression("Mark()"); cb.GotoLabel("out"); });
            var outOfBlock = Run(WriteTask("OutOfBlock", Main("<AMIF EXPRESSION=\"1 = 1\">" + Step("call") + string.Format(Mark, "a") + "<AMIF ACTIVITY=\"end\" /></AMIF><LABEL NAME=\"out\" />" + string.Format(Mark, "b")) +
                "<FUNCTION NAME=\"Mark\">" + string.Format(Mark, "f") + "</FUNCTION>", "<VARIABLE NAME=\"marks\" VALUE=\"\" />"));
            Assert.Equal(TaskResult.Success, outOfBlock.Result);
            Assert.Equal("fb", outOfBlock.VariableValueByName("marks"));
        }

        [Fact]
        public void StopTaskExecutionEndsTheTaskAsAsked()
        {
            // TYPE names a StopExecutionType member, so one handler covers all three stop kinds.
            Handle("stop", (cb, aml, aborting) => cb.StopTaskExecution((StopExecutionType)Enum.Parse(typeof(StopExecutionType), aml.GetString("TYPE")), "stopped here", 42));
            string after = string.Format(Mark, "after");
            // Each stop leaves marks empty, so the step after it never runs. CompletedWithError
            // gives Failure with the given text and code, and CompletedWithNoError gives Abort.
            var success = RunMain(Step("stop", "TYPE=\"CompletedSuccessfully\"") + after);
            Assert.Equal(TaskResult.Success, success.Result);
            Assert.Equal("", success.VariableValueByName("marks"));

            var error = RunMain(Step("stop", "TYPE=\"CompletedWithError\"") + after);
            Assert.Equal(TaskResult.Failure, error.Result);
            Assert.Equal("stopped here", error.ErrorStack.ErrorText);
            Assert.Equal(42, error.ErrorStack.ErrorCode);

            Assert.Equal(TaskResult.Abort, RunMain(Step("stop", "TYPE=\"CompletedWithNoError\"") + after).Result);

            var ended = new List<string>();
            // The stop is called from inside a function during a two-pass loop. Halt and Main each
            // end once, so the whole task stops on the first pass, not just the function.
            var inLoop = Run(WriteTask("InLoop", Main("<AMLOOP TOTALLOOPS=\"2\"><AMVARIABLE NAME=\"r\" VALUE=\"%Halt()%\" /><AMLOOP ACTIVITY=\"end\" /></AMLOOP>") +
                "<FUNCTION NAME=\"Halt\">" + Step("stop", "TYPE=\"CompletedSuccessfully\"") + "</FUNCTION>"), null, i => i.OnTaskFunctionEnded += (s, e) => ended.Add(e.FunctionName));
            Assert.Equal(TaskResult.Success, inLoop.Result);
            Assert.Equal(new[] { "Halt", "Main" }, ended);
        }

        [Fact]
        public void ThrowErrorAnswersWhetherTheCodeIsAStepError()
        {
            // With AM_ERRORCODES="5", code 5 answers Error and code 6 answers Success; with no
            // list, 6 answers Error. The run still ends in Success.
            Handle("throw", (cb, aml, aborting) => _Seen.Add(cb.ThrowError(int.Parse(aml.GetString("CODE")), "x").ToString()));
            var interpreter = RunMain(Step("throw", "CODE=\"5\" AM_ERRORCODES=\"5\"") + Step("throw", "CODE=\"6\" AM_ERRORCODES=\"5\"") + Step("throw", "CODE=\"6\""));
            Assert.Equal(new[] { "Error", "Success", "Error" }, _Seen);
            Assert.Equal(TaskResult.Success, interpreter.Result);
        }

        [Fact]
        public void LogMessageAndProgressReachTheHost()
        {
            Handle("log", (cb, aml, aborting) =>
            {
                cb.LogMessage("to the host", AutoMateLogMsgType.Warning);
                cb.UpdateProgress(40);
            });
            var progress = new List<int>();
            // The interpreter is built by hand so the output and progress handlers are attached
            // before StartTask.
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            var output = new List<string>();
            interpreter.OnWriteToOutputLog += (s, e) => output.Add(e.Type + " " + e.Text);
            interpreter.OnProgressChanged += (s, e) => progress.Add(e.CurrentProgress);
            interpreter.InitializeWithFile(WriteTask("Log", Main(Step("log"))));
            interpreter.StartTask();
            WaitForDone(interpreter);
            // The host gets the type and text joined, one progress value of 40, and the text also
            // lands in the step execution log under Data.
            Assert.Contains("Warning to the host", output);
            Assert.Equal(new[] { 40 }, progress);
            Assert.Contains("to the host", File.ReadAllText(Path.Combine(Data, "Logs", "StepExecutionOutput.log")));
        }

        [Fact]
        public void ManagedTaskIdComesFromTheAtlFile()
        {
            File.WriteAllText(InfoManager.GetDefaultATLFilePathAndName(), "<AMTASKFILE><TASKFOLDER NAME=\"Jobs\"><TASK NAME=\"Nightly\" ID=\"{9}\" FILENAME=\"n.aml\" /></TASKFOLDER></AMTASKFILE>");
            Handle("id", (cb, aml, aborting) =>
            {
                // The lookup uses lower case against folder Jobs and task Nightly, yet still
                // yields "{9}".
                _Seen.Add(cb.GetManagedTaskIdByName("jobs\\nightly"));
                try { cb.GetManagedTaskIdByName("jobs\\daily"); } catch (NoSuchTaskPathException) { _Seen.Add("missing"); }
            });
            RunMain(Step("id"));
            Assert.Equal(new[] { "{9}", "missing" }, _Seen);
        }

        /// <summary>
        /// Disposed records whether the interpreter disposed the stored session.
        /// </summary>
        private class Session : IDisposable
        {
            public bool Disposed;
            public void Dispose() => Disposed = true;
        }

        [Fact]
        public void SessionsAreKeptByTagAndStepBasedName()
        {
            var session = new Session();
            Handle("open", (cb, aml, aborting) =>
            {
                string name = cb.GetStepBasedSessionName("conn");
                _Seen.Add(name);
                cb.CreateActionSession("amtest", name, session);
                _Seen.Add(cb.ContainsSession("amtest", name) + " " + (cb.GetSession("amtest", name) == session) + " " + cb.GetSessions("amtest").Count + " " + cb.GetSessions("other").Count);
                cb.RemoveSession("amtest", name);
                _Seen.Add(cb.ContainsSession("amtest", name).ToString());
            });
            // Each open step adds three entries: the name, the check line and the check after
            // removal. So _Seen[3] is the second step's name, whose number changes from 0 to 1.
            RunMain(Step("open") + Step("open"));
            Assert.Equal("True True 1 0", _Seen[1]);
            Assert.Equal("False", _Seen[2]);
            Assert.True(session.Disposed);
            Assert.StartsWith("S_conn_{", _Seen[0]);
            Assert.EndsWith("_Main_0_0", _Seen[0]);
            Assert.EndsWith("_Main_1_0", _Seen[3]);
        }

        [Fact]
        public void ProductTypesComeFromTheLicence()
        {
            Handle("product", (cb, aml, aborting) => _Seen.Add(cb.GetAutoMateProductType() + " " + cb.GetBPAProductType()));
            // Every key carries the AMTEST action's licence id. Only the product flags differ, and
            // an empty key gives Unknown for both.
            RunMain(Step("product"), new LicenseKeyInfo(TestActions.LicenseId) { AM_Professional = 1, BPA_Agent = 1 });
            RunMain(Step("product"), new LicenseKeyInfo(TestActions.LicenseId) { AM_RunTime = 1, BPA_Standard_Execution = 1 });
            RunMain(Step("product"), new LicenseKeyInfo(TestActions.LicenseId));
            Assert.Equal(new[] { "AM_Professional R2M_Enterprise", "AM_Premium R2M_Standard", "Unknown Unknown" }, _Seen);
        }
    }
}
