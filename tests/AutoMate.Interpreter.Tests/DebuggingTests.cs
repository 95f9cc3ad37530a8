/*
 * Checks breakpoints, pausing, stopping and the task timeout on a threaded interpreter running a
 * five-iteration loop that appends each iteration number to seen. Load wires the pause and
 * breakpoint-error events before loading the task. StartAndWaitForPause starts or resumes the task
 * and blocks until OnTaskPaused fires. Reading seen at each pause shows how far the loop got.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AutoMate.Interpreter.API;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class DebuggingTests : TaskTestBase
    {
        // Step 3 runs once per iteration, with i the iteration number.
        private const string Loop = "<AMVARIABLE NAME=\"i\" VALUE=\"0\" /><AMLOOP TOTALLOOPS=\"5\" RESULTVARIABLE=\"i\">" +
            "<AMVARIABLE ACTIVITY=\"set\" NAME=\"seen\" VALUE=\"%seen%%i%\" /><AMLOOP ACTIVITY=\"end\" /></AMLOOP>";

        /// <summary>
        /// Auto-reset, so each pause signal satisfies exactly one wait.
        /// </summary>
        private readonly AutoResetEvent _Paused = new AutoResetEvent(false);
        private readonly List<string> _BreakpointErrors = new List<string>();

        private AutoMateInterpreterThreaded Load()
        {
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            interpreter.OnTaskPaused += (s, e) => _Paused.Set();
            interpreter.OnBreakpointError += (s, e) => _BreakpointErrors.Add(e.ErrorText);
            interpreter.InitializeWithFile(WriteTask("Debug", Main(Loop), "<VARIABLE NAME=\"seen\" VALUE=\"\" />"));
            return interpreter;
        }

        private void StartAndWaitForPause(AutoMateInterpreterThreaded interpreter)
        {
            interpreter.StartTask();
            // StartTask also resumes a paused task; if no pause arrives within 5 seconds the test
            // fails here rather than hanging.
            Assert.True(_Paused.WaitOne(5000), "the task did not pause");
        }

        private static string Seen(AutoMateInterpreterThreaded interpreter) => interpreter.EvaluateExpression("seen");

        /// <summary>
        /// A hit count of 2 on step 3 pauses before its second run, with seen at 1. The replacement
        /// with the flag true does not count the resumed step, so iterations 3 and 4 are hits 1 and
        /// 2, pausing at 123. It pauses again on the next hit, at 1234. Step 1 runs once, so its
        /// count of 5 is never reached.
        /// </summary>
        [Fact]
        public void HitCountBreakpointsStopTheRunAtTheirHits()
        {
            var interpreter = Load();
            interpreter.SetBreakpoint("Main", 3, new RuntimeBreakpoint(2));
            interpreter.SetBreakpoint("main", 1, new RuntimeBreakpoint(5, true));
            StartAndWaitForPause(interpreter);
            Assert.Equal(TaskInterpreterState.Breakpoint, interpreter.State);
            Assert.Equal("1", Seen(interpreter));
            interpreter.RemoveBreakpoint("Main", 3);
            interpreter.SetBreakpoint("Main", 3, new RuntimeBreakpoint(2, true));
            StartAndWaitForPause(interpreter);
            Assert.Equal("123", Seen(interpreter));
            StartAndWaitForPause(interpreter);
            Assert.Equal("1234", Seen(interpreter));
            Assert.Null(interpreter.GetBreakpoint("Main", 1));
            Assert.NotNull(interpreter.GetBreakpoint("Main", 3));
            interpreter.RemoveAllBreakpoints("Main");
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal("12345", interpreter.VariableValueByName("seen"));
        }

        /// <summary>
        /// i = 2 pauses when true, before iteration 2. i &lt; 4 with false pauses when the
        /// expression is false, first at i = 4, giving 123. An expression that cannot be evaluated
        /// does not pause: the task runs to the end and the error is reported once.
        /// </summary>
        [Fact]
        public void ExpressionBreakpointsStopWhenTrueOrFalseAndAFailingOneIsReported()
        {
            var interpreter = Load();
            interpreter.SetBreakpoint("Main", 3, new RuntimeBreakpoint("i = 2"));
            StartAndWaitForPause(interpreter);
            Assert.Equal("1", Seen(interpreter));
            interpreter.SetBreakpoint("Main", 3, new RuntimeBreakpoint("i < 4", false));
            StartAndWaitForPause(interpreter);
            Assert.Equal("123", Seen(interpreter));
            interpreter.SetBreakpoint("Main", 3, new RuntimeBreakpoint("nothing + 1"));
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal("12345", interpreter.VariableValueByName("seen"));
            Assert.Single(_BreakpointErrors);
        }

        [Fact]
        public void PausedTaskResumesAndStopTaskEndsItStopped()
        {
            var interpreter = Load();
            // PauseTask from the step-start handler at step 2 leaves the state Paused, unlike
            // Breakpoint above, and StopTask from there ends the run as Stopped.
            interpreter.OnStepStarted += (s, e) => { if (e.StepIndex == 2) interpreter.PauseTask(); };
            StartAndWaitForPause(interpreter);
            Assert.Equal(TaskInterpreterState.Paused, interpreter.State);
            interpreter.StopTask();
            WaitForDone(interpreter);
            Assert.Equal(TaskResult.Stopped, interpreter.Result);

            var resumed = Load();
            bool once = false;
            // The flag pauses only once, so the single resume lets the loop run to the end.
            resumed.OnStepStarted += (s, e) => { if (e.StepIndex == 2 && !once) { once = true; resumed.PauseTask(); } };
            StartAndWaitForPause(resumed);
            resumed.StartTask();
            WaitForDone(resumed);
            Assert.Equal(TaskResult.Success, resumed.Result);
        }

        /// <summary>
        /// 100 iterations of a 50 ms step would take about 5 seconds. The 200 ms timeout is set
        /// before StartTask and stops the run, which ends Stopped with HasTimedOut set.
        /// </summary>
        [Fact]
        public void TaskTimeoutStopsALongTask()
        {
            Handle("slow", (cb, aml, aborting) => Thread.Sleep(50));
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            interpreter.InitializeWithFile(WriteTask("Slow", Main("<AMLOOP TOTALLOOPS=\"100\"><AMTEST HANDLER=\"slow\" /><AMLOOP ACTIVITY=\"end\" /></AMLOOP>")));
            interpreter.TaskTimeout = TimeSpan.FromMilliseconds(200);
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.True(interpreter.HasTimedOut);
            Assert.Equal(TaskResult.Stopped, interpreter.Result);
        }
    }
}
