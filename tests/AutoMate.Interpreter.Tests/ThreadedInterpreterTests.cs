/*
 * Tests the threaded interpreter, which runs a task on its own worker thread while the host thread
 * calls into it. The constructor registers three AMTEST handlers. The where handler records the
 * worker thread, fail throws an AutoMateException, and spin counts up _Spins until _Release is set
 * or ten seconds pass. Tests use spin to keep the worker busy and poll _Spins from the test thread
 * to know the step has begun. They then check which host calls are refused, paused or resumed.
 * Load builds a one-function task and registers the interpreter for shutdown without starting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class ThreadedInterpreterTests : TaskTestBase
    {
        private Thread _Worker;
        /// <summary>
        /// Volatile, so the spinning worker sees the release set by the test thread.
        /// </summary>
        private volatile bool _Release;
        /// <summary>
        /// Incremented with Interlocked on the worker and read with Volatile.Read on the test
        /// thread.
        /// </summary>
        private int _Spins;

        public ThreadedInterpreterTests()
        {
            Handle("where", (cb, aml, aborting) => _Worker = Thread.CurrentThread);
            Handle("fail", (cb, aml, aborting) => { throw new AutoMateException("boom", 1); });
            Handle("spin", (cb, aml, aborting) =>
            {
                // The ten-second cap ends the spin even if a test never sets _Release.
                var until = DateTime.Now.AddSeconds(10);
                while (!_Release && DateTime.Now < until)
                    Interlocked.Increment(ref _Spins);
            });
        }

        private AutoMateInterpreterThreaded Load(string steps)
        {
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            interpreter.InitializeWithFile(WriteTask("Threaded", Main(steps)));
            return interpreter;
        }

        [Fact]
        public void TaskRunsToDoneOnTheWorkerThreadAndShutdownEndsIt()
        {
            var interpreter = Load("<AMTEST HANDLER=\"where\" />");
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal(TaskResult.Success, interpreter.Result);
            // The worker thread has this name and runs in a single-threaded apartment.
            Assert.Equal("AutoMate Interpreter Thread", _Worker.Name);
            Assert.Equal(ApartmentState.STA, _Worker.GetApartmentState());
            interpreter.Shutdown();
            // Shutdown ends the worker thread itself, not only the task.
            Assert.False(_Worker.IsAlive);
        }

        [Fact]
        public void CallsFromAnotherThreadAtABreakpointReachTheWorkerAndChangeTheRun()
        {
            var interpreter = Load("<AMVARIABLE NAME=\"x\" VALUE=\"1\" /><AMVARIABLE ACTIVITY=\"set\" NAME=\"x\" VALUE=\"%x * 2%\" />");
            var paused = new ManualResetEvent(false);
            interpreter.OnTaskPaused += (s, e) => paused.Set();
            // The breakpoint is on step 2 of Main, the set step, so the first step has already
            // made x equal to 1 when the task pauses.
            interpreter.SetBreakpoint("Main", 2, new RuntimeBreakpoint());
            interpreter.StartTask();
            Assert.True(paused.WaitOne(5000));
            Assert.Equal("1", interpreter.EvaluateExpression("x"));
            Assert.True(interpreter.CheckExpressionSyntax("x * 2"));
            // Sets x to 21 from the evaluated expression, and the set step then doubles it to 42.
            interpreter.SetVariableValue("x", "%20 + 1%", false);
            interpreter.RemoveBreakpoint("Main", 2);
            // Calling StartTask again resumes the run from the pause.
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal("42", interpreter.VariableValueByName("x"));
        }

        [Fact]
        public void CallFromAnotherThreadWhileTheTaskRunsIsRefused()
        {
            var interpreter = Load("<AMTEST HANDLER=\"spin\" />");
            interpreter.StartTask();
            // Waits until the spin step is running, so the next call lands while the worker is
            // busy.
            while (Volatile.Read(ref _Spins) == 0)
                Thread.Sleep(5);
            // A host call made while the task is running, rather than paused, throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => interpreter.EvaluateExpression("1"));
            _Release = true;
            WaitForDone(interpreter);
            Assert.Equal(TaskResult.Success, interpreter.Result);
        }

        [Fact]
        public void NamedEventsSuspendAndResumeTheWorker()
        {
            var interpreter = Load("<AMTEST HANDLER=\"spin\" />");
            string id = interpreter.InstanceId;
            // Named events with the instance id as a suffix; the worker is expected to suspend and
            // resume when they are set.
            using (var suspend = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\AM11SuspendTask" + id))
            using (var resume = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\AM11ResumeTask" + id))
            {
                // Waits on a thread of its own because the call blocks until the task ends; the id
                // is the one used in the event names above.
                var waiter = new Thread(() => interpreter.WaitForHasCompleted(true, id));
                interpreter.StartTask();
                waiter.Start();
                while (Volatile.Read(ref _Spins) == 0)
                    Thread.Sleep(5);

                suspend.Set();
                // After 200 ms the suspend has taken hold, so the count must stay the same over
                // the next 100 ms.
                Thread.Sleep(200);
                int frozen = Volatile.Read(ref _Spins);
                Thread.Sleep(100);
                Assert.Equal(frozen, Volatile.Read(ref _Spins));

                // Suspend is a manual-reset event, so it is cleared before resume is set.
                suspend.Reset();
                resume.Set();
                Thread.Sleep(200);
                Assert.True(Volatile.Read(ref _Spins) > frozen);
                _Release = true;
                Assert.True(waiter.Join(5000));
            }
            Assert.Equal(TaskResult.Success, interpreter.Result);
        }

        [Fact]
        public void ARestoreBeforeTheRunIsSeenAndTheHostReadsTheResultAfterIt()
        {
            var interpreter = Load("<AMVARIABLE ACTIVITY=\"set\" NAME=\"n\" VALUE=\"%n + 1%\" />");
            // Restores n to 41 before the run, and the set step adds one.
            interpreter.RestoreTaskVariables("<VARIABLES><VARIABLE NAME=\"n\" TYPE=\"Variable\">41</VARIABLE></VARIABLES>");
            interpreter.StartTask();
            WaitForDone(interpreter);
            // EvaluateExpression still works after the task is done.
            Assert.Equal("42", interpreter.EvaluateExpression("n"));
        }

        [Fact]
        public void AFailingWorkerEndsTheWaitWithItsException()
        {
            string missing = Path.Combine(Data, "missing.aml");
            // The fail step throws code 1, and its error action tries to run a file that does not
            // exist. The test expects the worker to fail and the wait to throw that failure.
            var interpreter = Load("<AMTEST HANDLER=\"fail\" AM_ONERROR=\"CONTINUE\" AM_ERRORACTION1=\"RUN;" + missing + "\" />");
            Exception thrown = null;
            var waiter = new Thread(() => { try { interpreter.WaitForHasCompleted(); } catch (Exception e) { thrown = e; } });
            interpreter.StartTask();
            waiter.Start();
            Assert.True(waiter.Join(5000));
            Assert.NotNull(thrown);
            // The wait throws the very same exception object, not a wrapper.
            Assert.Same(interpreter.ProcessorException, thrown);

            // Runs on a pool thread. After the worker has failed, the call throws
            // InvalidOperationException, which Task.Wait wraps in an AggregateException.
            var call = System.Threading.Tasks.Task.Run(() => interpreter.EvaluateExpression("1"));
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => call.Wait(500)).InnerException);
        }

        [Fact]
        public void StateEventsAttachedBeforeInitializingFollowTheRunToDone()
        {
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(interpreter);
            var states = new List<TaskInterpreterState>();
            // Attached before InitializeWithFile, so the Initializing and Loaded changes are
            // recorded too.
            interpreter.OnTaskStateChanged += (s, e) => states.Add(e.NewState);
            interpreter.InitializeWithFile(WriteTask("States", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />")));
            interpreter.StartTask();
            WaitForDone(interpreter);
            Assert.Equal(new List<TaskInterpreterState> { TaskInterpreterState.Initializing, TaskInterpreterState.Loaded, TaskInterpreterState.Executing, TaskInterpreterState.Done }, states);
        }
    }
}
