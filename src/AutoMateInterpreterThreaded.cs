using System;
using System.Collections.Generic;
using System.Threading;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter.Runtime;
using AutoMate.Tasks;
using AutoMate.Tasks.Serializers;
using System.Globalization;

namespace AutoMate.Interpreter
{
    /// <summary>
    /// Runs the interpreter on one dedicated STA thread. Other threads only post a command into
    /// Command, which the worker polls every 10 ms. Calls that read or write variables are
    /// marshalled onto that thread.
    /// </summary>
    public class AutoMateInterpreterThreaded : AutoMateInterpreter
    {
        /// <summary>
        /// This is a single-slot mailbox. A new command written before the worker consumes the
        /// previous one overwrites it, so only the last command is seen.
        /// </summary>
        private TaskInterpreterCommand Command = TaskInterpreterCommand.None;
        // Writers and the worker's read-and-reset take this lock, so no command is lost between
        // the worker's read and its reset.
        private readonly object CommandLock = new object();
        private bool Terminate = false;
        /// <summary>
        /// Holds at most one pending action. SubmitActionToThread serialises callers under
        /// _ThreadLock, and the worker clears this slot to signal completion.
        /// </summary>
        private Action ActionToProcess = null;
        private Thread _TaskExecutionProcessorThread = null;


        /// <summary>
        /// AutoMate Interpreter Constructor 
        /// </summary>
        /// <param name="theDispatcher">Dispatcher used by the interpreter</param>
        /// <param name="RunningFromIDE">True if the interpreter is hosted by the development environment</param>
        /// <param name="instanceLogging">True if instance logging is enabled</param>
        /// <param name="instanceLogFilePath">The path to the instance log files</param>
        public AutoMateInterpreterThreaded(IDispatcher theDispatcher, bool RunningFromIDE, bool instanceLogging = false, string instanceLogFilePath = null) : base(theDispatcher, RunningFromIDE)
        {
            this.ProcessorException = null;
            this.InstanceLogging = instanceLogging;
            this.InstanceLoggingFilePath = instanceLogFilePath;

            // The thread starts here. It blocks in WaitForCommand until an Initialize or Terminate
            // command arrives, so no work runs before InitializeExecution.
            InstantiateTaskExecutionProcessor();
        }


        /// <summary>
        /// Stops a running AutoMate Task and terminates its task execution thread.
        /// </summary>
        public void Shutdown()
        {
            // StopTask runs first so a running task leaves its loop and returns to WaitForCommand,
            // where the Terminate command can be picked up.
            StopTask();
            lock (CommandLock) Command = TaskInterpreterCommand.Terminate;

            // Waits at most 15 seconds. If the worker has not finished by then, Shutdown returns
            // anyway and leaves the thread alive.
            _TaskExecutionProcessorThread.Join(15000);
        }


        /// <summary>
        /// Starts interpreter execution for a completely initialized AutoMate Task.
        /// </summary>
        public void StartTask()
        {
            lock (CommandLock) Command = TaskInterpreterCommand.Run;
        }


        /// <summary>
        /// Executes a step in an AutoMate task that is at the Paused state.
        /// </summary>
        public void StepInto()
        {
            lock (CommandLock) Command = TaskInterpreterCommand.Step;
        }

	 
		/// <summary>
		/// Stops task execution that has been started.
		/// </summary>
        public void StopTask()
        {
            // The base stop runs on the caller's thread. The Stop command then wakes the worker,
            // which calls base.StartTask so the stopped state is processed there.
            base.StopTask();
            
            lock (CommandLock) Command = TaskInterpreterCommand.Stop;
        }

		/// <summary>
		/// Instantiates a thread for processing an AutoMate Task.
		/// </summary>
        private void InstantiateTaskExecutionProcessor()
        {
            _TaskExecutionProcessorThread = new Thread(TaskExecutionProcessor);
            // The worker uses STA apartment state, so any COM objects created by task steps live
            // on this one thread.
            _TaskExecutionProcessorThread.SetApartmentState(ApartmentState.STA);
            
            // set thread name for identification
            _TaskExecutionProcessorThread.Name = "AutoMate Interpreter Thread";           

            _TaskExecutionProcessorThread.Start();
        }


        /// <summary>
        /// Waits until a command is set for processing an AutoMate Task thread.
        /// </summary>
        private TaskInterpreterCommand WaitForCommand()
        {
            // Polls by joining its own thread with a timeout, which acts as a 10 ms sleep. An idle
            // worker therefore wakes about 100 times a second.
            while (Command == TaskInterpreterCommand.None)
                _TaskExecutionProcessorThread.Join(10);

            TaskInterpreterCommand RetCommand;
            // Resets the slot so each command is consumed exactly once. The lock keeps a command
            // from being written between the read and this reset.
            lock (CommandLock)
            {
                RetCommand = Command;
                Command = TaskInterpreterCommand.None;
            }

            return RetCommand;
        }


        /// <summary>
        /// Processes commands for a sub execution until it has ended.
        /// </summary>
        /// <param name="UsingContext">Runtime context to execute, or null to use the current one</param>
        internal override void StartSubExecution(RuntimeContext UsingContext)
        {
            // Seeds the first command itself, so a sub execution continues in the parent's run or
            // step mode without an external call.
            Command = (IsStepping ? TaskInterpreterCommand.Step : TaskInterpreterCommand.Run);

            if (UsingContext != null)
                _RuntimeContextStack.Push(UsingContext);

            // Runs the same dispatch loop as TaskExecutionProcessor, nested on the worker thread,
            // until the function or sub task ends, fails or is terminated.
            // A subtask ends in SubComplete; the loop runs at least once, so a SubComplete left by an
            // earlier subtask does not end this one before its first command.
            do
            {
                TaskInterpreterCommand subCommand = WaitForCommand();

                if (subCommand == TaskInterpreterCommand.Run)
                    base.StartTask();
                else if (subCommand == TaskInterpreterCommand.Step)
                    base.StepInto();
                else if (subCommand == TaskInterpreterCommand.Stop)
                    base.StartTask();
                else if (subCommand == TaskInterpreterCommand.Terminate)
                    Terminate = true;
                else if (subCommand == TaskInterpreterCommand.ProcessAction && ActionToProcess != null)
                {
                    ActionToProcess();
                    ActionToProcess = null;
                }
            } while (!Terminate && State != TaskInterpreterState.Completed && State != TaskInterpreterState.SubComplete && State != TaskInterpreterState.Error && !_FunctionCompleted);
            // Cleared here so the next sub execution starts its loop instead of exiting at once.
            _FunctionCompleted = false;

            // Only contexts pushed by this call are popped. The root runtime's context is never
            // removed here.
            if (UsingContext != null && !ExecutingRootRuntime)
            {
                _RuntimeContextStack.Pop();

                // carry over the error stack if we are not the root runtime; 
                // this will prevent breakpoint information from being horked
                // the scenario here is that the previous context's error stack is empty
                // and tracking has been turned off; the parent does not get any breakpoint info
                if (UsingContext.ErrorStack != null && _theRuntime.ContextId != UsingContext.ContextId)
                {
                    try
                    {
                        _theRuntime.ErrorStack.Add(UsingContext.ErrorStack);
                        _theRuntime.ErrorStack.ErrorCode = UsingContext.ErrorStack.ErrorCode;
                        _theRuntime.ErrorStack.ErrorText = UsingContext.ErrorStack.ErrorText;
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                    
                }
            }
                
            // An Error state in a sub execution becomes Stopped. When an action stop was
            // requested, only the backing field is set, so the State setter's side effects are
            // skipped.
            if (State == TaskInterpreterState.Error)
            {
                if (_theRuntime.IsActionStopCalled)
                {
                    _State = TaskInterpreterState.Stopped;
                }
                else
                {
                    State = TaskInterpreterState.Stopped;
                }
            }
        }


        /// <summary>
        /// thread override
        /// </summary>
        internal override void TaskExecutionProcessor()
        {
            // set the culture if we are not culture aware (#7398) on the worker itself
            if (!InterpreterSettings.IsCultureAware)
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(InterpreterSettings.WorkingCultureLCID);

            try
            {
                // This local shadows the Command field. The field remains the shared mailbox,
                // while this variable holds the last command consumed.
                TaskInterpreterCommand Command = TaskInterpreterCommand.None;

                Command = WaitForCommand();

                if (Command == TaskInterpreterCommand.Initialize)
                {
                    State = TaskInterpreterState.Initializing;

                    Initialize();
                    _theRuntime.ResetExecution(task, _Pc);
                }
                else if (Command == TaskInterpreterCommand.Terminate)
                    Terminate = true;
                else
                    throw new Exception("Must be initialized");

                // Initialized is also set after Terminate, which lets InitializeExecution's wait
                // loop exit.
                State = TaskInterpreterState.Initialized;

                while (!Terminate && State != TaskInterpreterState.Completed)
                {
                    Command = WaitForCommand();

                    if (Command == TaskInterpreterCommand.Run)
                        base.StartTask();
                    else if (Command == TaskInterpreterCommand.Step)
                        base.StepInto();
                    else if (Command == TaskInterpreterCommand.Stop)
                        base.StartTask();
                    else if (Command == TaskInterpreterCommand.Terminate)
                        Terminate = true;
                    else if (Command == TaskInterpreterCommand.ProcessAction && ActionToProcess != null)
                    {
                        ActionToProcess();
                        ActionToProcess = null;
                    }
                }

                // do nothing until we are asked to exit so we
                // don't exit the thread
                while (!Terminate)
                {
                    Command = WaitForCommand();

                    if (Command == TaskInterpreterCommand.Terminate)
						Terminate = true;
					else if (Command == TaskInterpreterCommand.ProcessAction && ActionToProcess != null)
					{
						ActionToProcess();
						ActionToProcess = null;
					}
                }

                // Shuts down every context still stacked, innermost first, before the thread
                // exits.
                while (_RuntimeContextStack.Count > 0)
                {
                    RuntimeContext context = _RuntimeContextStack.Pop();
                    context.Shutdown();
                }
            }
            catch (Exception e)
            {
                // Stored instead of rethrown because an exception on this thread would be
                // unobserved. InitializeExecution rethrows it on the caller's thread.
                ProcessorException = e; // we want this to be thrown later

                Result = TaskResult.SubtaskError;
                // Setting Completed also releases callers blocked in InitializeExecution's wait
                // loop.
                State = TaskInterpreterState.Completed;

                // just shut down the logger.
                if (ExecutingRootRuntime)
                {
                    this._theRuntime.ShutDownLogger();
                }
            }
            finally
            {
                // call this before we kill the thread ... 
                // if we don't do this, VE's file watcher will leak
                _TaskTimeoutTimer.Stop();
                _TaskTimeoutTimer.Dispose();
            }
        }


        /// <summary>
        /// Asks the task execution thread to initialize and waits until it is done.
        /// </summary>
        protected override void InitializeExecution()
        {
            // Blocks the caller until the worker reports Initialized or Completed. If the worker
            // never reaches either state, this waits forever.
            lock (CommandLock) Command = TaskInterpreterCommand.Initialize;

            while (State != TaskInterpreterState.Initialized && State != TaskInterpreterState.Completed)
                _TaskExecutionProcessorThread.Join(10);

            if (ProcessorException != null)
                throw ProcessorException;
        }


        public void InitializeWithFile(string AMLFile)
        {
            base.InitializeWithFile(AMLFile);
        }


        /// <summary>
        /// Submits an action for AutoMate Interpreter to process via a synchronized waiting thread.
        /// </summary>
        /// <param name="ActionToSubmit">AutoMate Interpreter action to perform.</param>
        private void SubmitActionToThread(Action ActionToSubmit)
        {
            // Actions are accepted only while the worker is idle in WaitForCommand. In any other
            // state the slot would not be serviced, so the call throws.
            if (_State == TaskInterpreterState.Completed || _State == TaskInterpreterState.Initialized ||
                _State == TaskInterpreterState.Paused || _State == TaskInterpreterState.Breakpoint || _State == TaskInterpreterState.Ready)
            {
                // Captured by the wrapper so an exception thrown on the worker is rethrown on the
                // calling thread instead of ending the worker.
                Exception ActionException = null;

                // The lock allows one submitter at a time, because both ActionToProcess and
                // Command hold a single value.
                lock (_ThreadLock)
                {
                    Action WrapperAction = new Action(() =>
                    {
                        try
                        {
                            ActionToSubmit();
                        }
                        catch (Exception e)
                        {
                            ActionException = e;
                        }
                    });

                    ActionToProcess = WrapperAction;

                    lock (CommandLock) Command = TaskInterpreterCommand.ProcessAction;
                    // Busy-waits until the worker runs the action and clears the slot. This makes
                    // the call synchronous, so ExpressionResult is set when it returns. A command
                    // that another thread wrote over this one is followed by this one again once
                    // the slot is empty, and a worker that has ended fails the call.
                    while (ActionToProcess != null)
                    {
                        if (_TaskExecutionProcessorThread.Join(10) && ActionToProcess != null)
                            throw new InvalidOperationException("The task execution thread has ended.");
                        lock (CommandLock)
                            if (Command == TaskInterpreterCommand.None && ActionToProcess != null)
                                Command = TaskInterpreterCommand.ProcessAction;
                    }

                }

                if (ActionException != null)
                    throw ActionException;
            }
            else
                throw new InvalidOperationException("Task state must be Initialized, PausedAtStep or Completed when this method is called from a different thread.");
        }

        /// <summary>
        /// Evaluates a given variable expression using AutoMate VariableEngine and returning the value of that expression.
        /// </summary>
        /// <param name="Expression">Expression to evaluate.</param>
        public string EvaluateExpression(string Expression)
        {
            // On the worker thread the expression is evaluated directly, because submitting an
            // action from this thread would wait on itself forever.
            if (Thread.CurrentThread == _TaskExecutionProcessorThread)
                return _theRuntime._VariableEngine.EvaluateExpression(Expression);
            else
            {
                // Keeps an empty value if the action fails before assigning. In that case
                // SubmitActionToThread throws first, so this value is not returned.
                string ExpressionResult = String.Empty;

                Action TheAction = new Action(() => { ExpressionResult = base.EvaluateExpression(Expression); });

                SubmitActionToThread(TheAction);

                return ExpressionResult;
            }
        }


        /// <summary>
        /// Sets a running AutoMate Task's variable to a specific value.
        /// </summary>
        /// <param name="VariableName">Name of the variable that is expecting a value.</param>
        /// <param name="NewValue">Value of the variable.</param>
        /// <param name="CreateIfNecessary">If true, variables that don't exist will be created and populated.</param>
        public void SetVariableValue(string VariableName, string NewValue, bool CreateIfNecessary)
        {
            if (Thread.CurrentThread == _TaskExecutionProcessorThread)
                base.SetVariableValue(VariableName, NewValue, CreateIfNecessary);
            else
            {
                Action TheAction = new Action(() => { base.SetVariableValue(VariableName, NewValue, CreateIfNecessary); });

                SubmitActionToThread(TheAction);
            }
        }


        /// <summary>
        /// Sets a running AutoMate Task's trigger variables to a specific value.
        /// </summary>
        /// <param name="TriggerParameterName">Name of the trigger variable that is expecting a value e.g Trigger.TriggerAction.Text</param>
        /// <param name="Value">Value of the variable.</param>
        public void SetTriggerVariableValue(string TriggerParameterName, string Value)
        {
            // Wraps a single value so it follows the same marshalling path as
            // SetTriggerVariableValues.
            Dictionary<string, string> Parameters = new Dictionary<string, string>();

            Parameters[TriggerParameterName] = Value;

            SetTriggerVariableValues(Parameters);
        }

        /// <summary>
        /// Sets a running AutoMate Task's trigger variables to a specific values.
        /// </summary>
        /// <param name="TriggerParameters">Dictionary of Parameter Names and their Properties</param>
        public void SetTriggerVariableValues(Dictionary<string, string> TriggerParameters)
        {
            if (Thread.CurrentThread == _TaskExecutionProcessorThread)
                base.SetTriggerVariableValues(TriggerParameters);
            else
            {
                Action TheAction = new Action(() => { base.SetTriggerVariableValues(TriggerParameters); });

                SubmitActionToThread(TheAction);
            }
        }

        public bool CheckExpressionSyntax(string Expression)
        {
            bool ExpressionValid = false;

            if (Thread.CurrentThread == _TaskExecutionProcessorThread)
                ExpressionValid = base.CheckExpressionSyntax(Expression);
            else
            {
                Action TheAction = new Action(() => { ExpressionValid = base.CheckExpressionSyntax(Expression); });

                SubmitActionToThread(TheAction);
            }
            return ExpressionValid;
        }


        /// <summary>
        /// Suspends a started AutoMate Task.
        /// </summary>
        public override void Suspend()
        {
            // Thread.Suspend is only applied when the state is exactly Running. A thread that is
            // sleeping or joining, which includes one idle in WaitForCommand, is left as it is.
            if(_TaskExecutionProcessorThread.ThreadState == ThreadState.Running)
                _TaskExecutionProcessorThread.Suspend();
        }


        /// <summary>
        /// Resumes a suspended AutoMate Task.
        /// </summary>
        public override void Resume()
        {
            // Waits until a pending suspend has taken effect, because Resume throws unless the
            // thread is actually Suspended.
            while (_TaskExecutionProcessorThread.ThreadState == ThreadState.SuspendRequested)
                System.Threading.Thread.Sleep(15);

        	if (_TaskExecutionProcessorThread.ThreadState == ThreadState.Suspended)
                _TaskExecutionProcessorThread.Resume();
        }

        private enum TaskInterpreterCommand
        {
            /// <summary>
            /// None means the mailbox is empty. WaitForCommand treats it as "no work".
            /// </summary>
            None,
            Initialize,
            Run,
            Step,
            Stop,
            Terminate,
            ProcessAction,
        }
    }
}
