/*
 * Loads a task from a file path, a serialized text string or a ready Task object, runs it one step
 * at a time and reports progress through events. Execution state lives in a stack of
 * RuntimeContext objects, and nearly every member works on the top one, so an InitializeWith
 * method must run before anything else. InitializeWith pushes the root context and moves State to
 * Loaded, which is the only window for trigger and variable restores. StartTask then loops over
 * steps until a pause, a stop, a satisfied breakpoint or completion. Breakpoints sit in a
 * lock-guarded map keyed by task URI, function and step, and WaitForHasCompleted blocks on a
 * manual-reset event that is set when State becomes Done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Threading;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;
using AutoMate.Constructs.v11;
using AutoMate.Constructs.v11.Licensing;
using AutoMate.Interpreter;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter.Logging;
using AutoMate.Interpreter.Runtime;
using AutoMate.Logging;
using AutoMate.Notifications;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Interpreter;
using AutoMate.VariableEngine;
using AutoMate.Tasks;
using AutoMate.Tasks.Serializers;
using AutoMate.Utilities.v11;
using AutoMate.Interpreter.EventArguments;
using System.Security.Principal;

namespace AutoMate.Interpreter
{


	public partial class AutoMateInterpreter
	{
		/// <summary>
		/// The loaded task, assigned by the InitializeWith methods and handed to ResetExecution in
		/// InitializeExecution.
		/// </summary>
		protected Task task = null;
		/// <summary>
		/// Built once in CoreInitialization from the application directory and passed to every task
		/// reader and to ResetExecution.
		/// </summary>
		protected PluginCoordinator _Pc;
		/// <summary>
		/// Set only by InitializeWithFile; it stays null when the task came from a text string or a
		/// Task object.
		/// </summary>
		protected Uri FileUri = null;

		/// <summary>
		/// Stored by CoreInitialization and passed to each RuntimeContext created in Initialize.
		/// </summary>
		private IDispatcher theDispatcher;
		#region "Properties"
		/// <summary>
		/// Recreated unsignaled by each Initialize call and set by the State setter on Done; it is
		/// null until Initialize runs.
		/// </summary>
		public EventWaitHandle HasCompletedEvent { get; private set; }
		/// <summary>
		/// Rethrown on the waiting thread by WaitForHasCompleted once the wait ends.
		/// </summary>
		public Exception ProcessorException { get; protected set; }

    protected bool InstanceLogging { get; set; } = false;
    protected string InstanceLoggingFilePath { get; set; } = string.Empty;
    public LicenseKeyInfo License { get; set; }
		/// <summary>
		/// True only when exactly one context is on the stack, that is, while no nested context has
		/// been pushed on top of the root.
		/// </summary>
		internal bool ExecutingRootRuntime { get { return _RuntimeContextStack.Count == 1; } }
		/// <summary>
		/// Top of the context stack, or null when the stack is empty. Most members below
		/// dereference it without a check, so they need a prior InitializeWith call.
		/// </summary>
		internal RuntimeContext _theRuntime
		{
			get
			{
				if (_RuntimeContextStack != null && _RuntimeContextStack.Count > 0)
					return _RuntimeContextStack.Peek();

				return null;
			}
		}
		/// <summary>
		/// Reads and writes go straight to the current context, so a context must already be
		/// registered.
		/// </summary>
		public TaskServicePreferencesConstruct RuntimeSettings
		{
			get
			{
				return _theRuntime.RuntimeSettings;
			}
			set
			{
				_theRuntime.RuntimeSettings = value;
			}
		}
		public RuntimeErrorStack ErrorStack { get { return _theRuntime.TaskErrorStack; } }
		public List<RuntimeStackItem> TaskStack { get { return _theRuntime.TaskStackAsList; } }
		/// <summary>
		/// Paused and Breakpoint count as running because StartTask can resume from them.
		/// </summary>
		public bool IsRunning { get { return _State == TaskInterpreterState.Executing || _State == TaskInterpreterState.Paused || _State == TaskInterpreterState.Breakpoint; } }
		public bool IsStepping { get; private set; }
		public string EntrypointFunctionName
		{
			get { return _theRuntime.EntrypointFunctionName; }
			set { _theRuntime.EntrypointFunctionName = value; }
		}
		public TimeSpan PerStepDelay { get; set; }
    public string InstanceId
    {
      get { return _theRuntime.InstanceId; }
      set { _theRuntime.InstanceId = value; }
    }
    public TimeSpan TaskTimeout
    {
      get { return _theRuntime.TaskTimeout; }
      set { _theRuntime.TaskTimeout = value; }
    }
    /// <summary>
    /// Backing field for State. StartTask writes it directly in one case so that no state-changed
    /// event is raised.
    /// </summary>
    protected TaskInterpreterState _State = TaskInterpreterState.None;
		public string TaskId
		{
			get { return _theRuntime.ManagedTaskId; }
			set { _theRuntime.ManagedTaskId = value; }
		}
		public string TaskName
		{
			get { return _theRuntime.CurrentTaskName; }
			set { _theRuntime.CurrentTaskName = value; }
		}
		public bool LogExtendedStepInfo
		{
			get { return _theRuntime.LogExtendedStepInformation; }
			set { _theRuntime.LogExtendedStepInformation = value; }
		}
		protected string _TaskPassword = string.Empty;
		/// <summary>
		/// The setter does nothing when the value is unchanged. On Done it sets HasCompletedEvent
		/// before raising the state-changed event, so handlers already see the event signaled.
		/// </summary>
		public TaskInterpreterState State
		{
			get { return _State; }
			protected set
			{
				if (_State != value)
				{
					_State = value;
					if (_State == TaskInterpreterState.Done)
						HasCompletedEvent.Set();

					RaiseTaskStateChanged(_State);
				}
			}
		}
		/// <summary>
		/// Returns whether the task has completed (Done or Error)
		/// </summary>
		public bool HasCompleted
		{ 
			get 
			{
				// Every state not listed below counts as completed, including None and
				// SubComplete.
				switch (State)
				{
					case TaskInterpreterState.Breakpoint:
					case TaskInterpreterState.Executing:
					case TaskInterpreterState.Loaded:
					case TaskInterpreterState.Paused:
						return false;
					default:
						return true;
				}
			}
		}
		/// <summary>
		/// Set by the timeout timer handler before it stops the task.
		/// </summary>
		internal bool HasTimedOut { get; set; }

		public TaskResult Result { get; protected set; }

		/// <summary>
		/// Read only when Initialize builds the root context, so it must be assigned before an
		/// InitializeWith call.
		/// </summary>
		public TaskServicePreferencesConstruct TaskSettings = null;

		/// <summary>
		/// Guards every read and write of PerTaskBreakpoints, because breakpoints can be changed
		/// from another thread while StartTask looks them up.
		/// </summary>
		private object BreakpointLock = new object();
		/// <summary>
		/// Three levels: task URI string, then function name, then step number. For example, a
		/// breakpoint at step 4 of function "Main" in a given task sits at [uri]["Main"][4].
		/// </summary>
		private Dictionary<string, Dictionary<string, Dictionary<int, RuntimeBreakpoint>>> PerTaskBreakpoints = new Dictionary<string, Dictionary<string, Dictionary<int, RuntimeBreakpoint>>>();
		#endregion
		/// <summary>
		/// Set by PauseTask, checked by the StartTask loop before each step, and cleared when the
		/// pause is taken.
		/// </summary>
		private bool _PauseRequested = false;
    /// <summary>
    /// Set by StopTask, checked by the StartTask loop, and cleared after the runtime is ended with
    /// a Stopped result.
    /// </summary>
    private bool _StopRequested = false;
    /// <summary>
    /// Set when a step run leaves the current context in the FunctionCompleted state.
    /// </summary>
    protected bool _FunctionCompleted = false;
		/// <summary>
		/// Serializes the variable-engine calls made by the property, restore and save methods.
		/// </summary>
		protected object _ThreadLock = new object();
    /// <summary>
    /// One timer per interpreter. StartTask configures and starts it for the root context only.
    /// </summary>
    protected System.Timers.Timer _TaskTimeoutTimer = new System.Timers.Timer();

		/// <summary>
		/// The bottom entry is the root context pushed by Initialize, and the top entry is the one
		/// currently executing.
		/// </summary>
		protected Stack<RuntimeContext> _RuntimeContextStack = new Stack<RuntimeContext>();

		/// <summary>
		/// Supplies the culture flag and LCID passed to every context that Initialize creates.
		/// </summary>
		protected AutoMateInterpreterSettings InterpreterSettings = new AutoMateInterpreterSettings();
		/// <summary>
		/// Both effects here are process-wide: the protocol flags apply to every outgoing
		/// connection, and RunningFromIDE is a static on RuntimeContext shared by all interpreters.
		/// </summary>
		public AutoMateInterpreter(IDispatcher theDispatcher, bool RunningFromIDE)
		{
			// The OR adds TLS 1.0 through 1.3 to whatever protocols are already enabled instead of
			// replacing them.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.ServicePointManager.SecurityProtocol | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11
				| System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
			RuntimeContext.RunningFromIDE = RunningFromIDE;
			CoreInitialization(theDispatcher);
		}
		/// <summary>
		/// Resets State to None and Result to Unknown, then roots the plugin coordinator in a
		/// directory worked out from the process path.
		/// </summary>
		private void CoreInitialization(IDispatcher theDispatcher)
		{
			this.theDispatcher = theDispatcher;
			State = TaskInterpreterState.None;
			Result = TaskResult.Unknown;

			// Argument 0 is the executable path. Under a test host whose path contains "vstest",
			// or when no directory can be taken from it, the current directory is used instead.
			string baseAppPath = System.Environment.GetCommandLineArgs()[0];
			string appPath = Path.GetDirectoryName(baseAppPath);
			if (baseAppPath.ToLower().Contains("vstest"))
				appPath = Directory.GetCurrentDirectory();
			else if (string.IsNullOrEmpty(appPath))
				appPath = Directory.GetCurrentDirectory();
			_Pc = new PluginCoordinator(appPath);
		}
		/// <summary>
		/// Every call pushes a new root context. It is called only from InitializeExecution, so
		/// reinitializing an interpreter stacks another context on top.
		/// </summary>
		protected void Initialize()
		{
      ApplicationDebugLog.Write("Task interpreter initializing...");
      AutoMateDebugSettings settings = new AutoMateDebugSettings();
      if (settings.VariableEngine.Enabled && settings.VariableEngine.OutputToDebugFile)
      {
        ApplicationDebugLog.RegisterDebugLog("VariableEngine", settings.VariableEngine.OutputDebugFilename);
        ApplicationDebugLog.Write("Variable Engine debugging is enabled");
      }
      HasCompletedEvent = new ManualResetEvent(false);
			// TaskSettings, License and the instance logging values are read at this moment, so
			// they must be assigned before InitializeWith runs.
			RegisterRuntimeContext(new RuntimeContext(this, theDispatcher, TaskSettings, License, InterpreterSettings.IsCultureAware, InterpreterSettings.WorkingCultureLCID, InstanceLogging, InstanceLoggingFilePath));
      ApplicationDebugLog.Write("Task interpreter initialized.");
		}
		/// <summary>
		/// Pushes the context, which makes it the target of every member that reads _theRuntime.
		/// </summary>
		internal void RegisterRuntimeContext(RuntimeContext theContext)
		{
			_RuntimeContextStack.Push(theContext);
		}
		/// <summary>
		/// Pops the top context. On an empty stack, Stack.Pop throws InvalidOperationException.
		/// </summary>
		internal void UnregisterRuntimeContext()
		{
			_RuntimeContextStack.Pop();
		}
		/// <summary>
		/// The order is required: Initialize creates the context that ResetExecution runs on, and
		/// only then does State become Loaded, which opens the trigger and restore methods.
		/// </summary>
		protected virtual void InitializeExecution()
		{
			Initialize();
			_theRuntime.ResetExecution(task, this._Pc);

			State = TaskInterpreterState.Loaded;
		}
		internal virtual void StartSubExecution(RuntimeContext UsingContext) { }
		internal virtual void TaskExecutionProcessor() { }
		public void InitializeWithFile(string AMLFile)
		{
			InitializeWithFile(AMLFile, string.Empty, null);
		}
		/// <summary>
		/// Reads and, if needed, decrypts the task file. External variables replace the task's own
		/// only when a list is passed, and then execution is initialized.
		/// </summary>
		public void InitializeWithFile(string AMLFile, string EncryptionPassword, List<Variable> externalVariables = null)
		{
			// The Uri constructor needs an absolute path or URI; a relative path throws
			// UriFormatException.
			FileUri = new Uri(AMLFile);
			// Decryption has to happen inside the using block because the reader is disposed when
			// the block ends.
			using (ITaskReader reader = TaskSerializer.DefaultReader)
			{
				task = reader.ReadRuntime(FileUri, _Pc);
				Unencrypt(reader, EncryptionPassword);
			}

			if (externalVariables != null)
			{
				task.ExternalVariables = externalVariables;
			}

			InitializeExecution();
		}
		/// <summary>
		/// Same flow as InitializeWithFile, but the task is deserialized from text and FileUri is
		/// left as it was.
		/// </summary>
		public void InitializeWithAML(string AML, string EncryptionPassword)
		{
			using (ITaskReader reader = TaskSerializer.DefaultReader)
			{
				task = reader.Deserialize(AML, _Pc);
				Unencrypt(reader, EncryptionPassword);
			}
			InitializeExecution();
		}
		/// <summary>
		/// Does nothing for unencrypted tasks. An encrypted task with an empty password throws at
		/// once, and any failure inside DecryptAML is rethrown as InvalidOperationException without
		/// the original exception.
		/// </summary>
		private void Unencrypt(ITaskReader reader, string EncryptionPassword)
		{
			if (task.AMLIsEncrypted)
			{
				if (string.IsNullOrEmpty(EncryptionPassword))
					throw new InvalidOperationException(R.MissingAMLPassword);

				try
				{
					reader.DecryptAML(task, EncryptionPassword, _Pc);
				}
				catch (Exception)
				{
					throw new InvalidOperationException(R.InvalidAMLPassword);
				}

			}
		}
		/// <summary>
		/// Takes the Task object as given, with no reading or decryption step.
		/// </summary>
		public void InitializeWithTask(Task task)
		{
			this.task = task;
			InitializeExecution();
		}

		/// <summary>
		/// The hit count goes up on every evaluation, even when the breakpoint ends up not
		/// breaking. A reached hit count always breaks. Otherwise the expression decides. For
		/// example, OnExpressionFalse breaks when the expression evaluates to false. With no
		/// expression and the count not reached, the result is false. Evaluation exceptions
		/// propagate to StartTask.
		/// </summary>
		private bool BreakpointSatisfied(RuntimeBreakpoint theBreakpoint)
		{
			bool theSatisfiedFlag = false;

			theBreakpoint.IncrementHitCount();

			if (theBreakpoint.IsHitCountReached)
			{//Execute breakpoint regardless of break type if hit count reached
				theSatisfiedFlag = true;
			}
			else
			{
				if (!string.IsNullOrEmpty(theBreakpoint.Expression))
				{
					bool evalResult = _theRuntime._VariableEngine.EvaluateBooleanExpression(theBreakpoint.Expression);
					if ((theBreakpoint.BreakpointType == RuntimeBreakpoint.RuntimeBreakpointType.OnExpressionTrue && evalResult == true) ||
						(theBreakpoint.BreakpointType == RuntimeBreakpoint.RuntimeBreakpointType.OnExpressionFalse && evalResult == false))
					{
						theSatisfiedFlag = true;
					}
				}
			}

			return theSatisfiedFlag;
		}

		/// <summary>
		/// The Uri and string overloads only convert the key. Lookups match entries stored by
		/// SetBreakpoint when both sides produce the same Uri.ToString text.
		/// </summary>
		private RuntimeBreakpoint GetBreakpointReference(string FunctionName, int StepNumber)
		{
			return GetBreakpointReference(_theRuntime.CurrentTaskUri, FunctionName, StepNumber);
		}
		private RuntimeBreakpoint GetBreakpointReference(Uri TaskFileUri, string FunctionName, int StepNumber)
		{
			return GetBreakpointReference(TaskFileUri.ToString(), FunctionName, StepNumber);
		}
		/// <summary>
		/// Returns the stored instance, not a copy, so BreakpointSatisfied raises the hit count
		/// kept in the map. A missing task, function or step gives null.
		/// </summary>
		private RuntimeBreakpoint GetBreakpointReference(string TaskFileUriString, string FunctionName, int StepNumber)
		{
			RuntimeBreakpoint theBreakpoint = null;

			// C# lock is reentrant, so GetBreakpoint can call this while it already holds
			// BreakpointLock.
			lock (BreakpointLock)
			{
				try
				{
					Dictionary<string, Dictionary<int, RuntimeBreakpoint>> perTaskBreakpoints = null;
					if (this.PerTaskBreakpoints.TryGetValue(TaskFileUriString, out perTaskBreakpoints))
					{
						Dictionary<int, RuntimeBreakpoint> perFunctionBreakpoints = null;
						if (perTaskBreakpoints.TryGetValue(FunctionName, out perFunctionBreakpoints))
							perFunctionBreakpoints.TryGetValue(StepNumber, out theBreakpoint);
					}
				}
				catch 
				{
					//Should not get any exceptions since we are using this in thread
				}
			}

			return theBreakpoint;
		}
		
    /// <summary>
    /// Runs steps until the context leaves Ready, a pause or stop is requested, or a satisfied
    /// breakpoint is reached. A later call continues from where the previous one stopped, which is
    /// how a pause or breakpoint is resumed.
    /// </summary>
    public void StartTask()
    {
      IsStepping = false;
      State = TaskInterpreterState.Executing;

			RuntimeBreakpoint theBreakpoint = null;

			// The timeout applies only to the root context and only when it is positive. A zero
			// TimeSpan disables it.
			if (ExecutingRootRuntime && this.TaskTimeout.TotalMilliseconds > 0)
			{
        _TaskTimeoutTimer.Interval = this.TaskTimeout.TotalMilliseconds;
        // The handler is detached first, so a task started again after a pause or breakpoint
        // keeps a single subscription on the same timer.
        _TaskTimeoutTimer.Elapsed -= TaskTimeoutTimer_Elapsed;
        _TaskTimeoutTimer.Elapsed += TaskTimeoutTimer_Elapsed;
        // With AutoReset off, the timer fires at most once per Start.
        _TaskTimeoutTimer.AutoReset = false;
        _TaskTimeoutTimer.Start();
      }

			// Pause and stop are checked before each step. A pause requested while nothing is
			// running therefore makes the next StartTask return Paused without running any step.
			while (_theRuntime.State == RuntimeContextState.Ready && !_PauseRequested && !_StopRequested && theBreakpoint == null)
      {
        _theRuntime.Step();

				// Breakpoints and the per-step delay apply only when the step run has staged a
				// step. The lookup uses the function name and step number current after Step
				// returns.
				if (_theRuntime.StepIsStaged)
				{
					if (PerStepDelay > TimeSpan.Zero)
						Thread.Sleep(PerStepDelay);
					theBreakpoint = GetBreakpointReference(_theRuntime.CurrentFunctionName, _theRuntime.CurrentStepNumber);
					if (theBreakpoint != null)
					{
						try
						{
              if (!BreakpointSatisfied(theBreakpoint))
                theBreakpoint = null; //If break not satisfied continue
						}
						catch (Exception ex)
						{
							// An expression that fails to evaluate is reported to subscribers with
							// a copy of the breakpoint, and execution then continues as if no
							// breakpoint were set.
							RaiseBreakpointError(theBreakpoint.Copy(), ex.Message);
							theBreakpoint = null; //Clear our breakpoint and continue execution
						}
					}
				}
			}
			// A pause takes precedence over a breakpoint hit on the same step. State becomes
			// Paused, but the event still carries the breakpoint.
			if (_PauseRequested)
			{
				_PauseRequested = false;
				State = TaskInterpreterState.Paused;
				RaiseTaskPaused(theBreakpoint);
			}
			else if (theBreakpoint != null)
			{
				State = TaskInterpreterState.Breakpoint;
				RaiseTaskPaused(theBreakpoint);
			}
			else if (_StopRequested)
			{
				// The flag is cleared before the runtime is ended with Stopped, so a later run
				// does not inherit the request.
				_StopRequested = false;
				_theRuntime.EndTaskExecution(TaskResult.Stopped);
			}

			// On completion the root context publishes its result and moves to Done, which signals
			// HasCompletedEvent. A nested context moves to SubComplete instead.
			if (_theRuntime.State == RuntimeContextState.Completed)
			{
				if (ExecutingRootRuntime)
				{
					Result = _theRuntime.FinalTaskResult;
					State = TaskInterpreterState.Done;
          if(_theRuntime.IsActionStopCalled)
          {
            //Don't clean up - we are iterating the task stack to get a "clean" failure
            _theRuntime.ShutDownLogger();
          }
				}
				else
				{
          // When IsActionStopCalled is true, the backing field is written directly so that no
          // state-changed event fires. The subtask-ended event still fires below in both cases.
          if (_theRuntime.IsActionStopCalled)
          {
            _State = TaskInterpreterState.SubComplete;
          }
          else
            State = TaskInterpreterState.SubComplete;
          RaiseSubtaskEnded(_State);
          if (ExecutingRootRuntime && _theRuntime.FinalTaskResult == TaskResult.Failed || _theRuntime.FinalTaskResult == TaskResult.Critical)
						_theRuntime.ShutDownLogger();
				}
			}
			else if (_theRuntime.State == RuntimeContextState.FunctionCompleted)
			{
				// The function finished but the task did not, so State is left unchanged.
				_FunctionCompleted = true;
			}
		}

    /// <summary>
    /// System.Timers.Timer without a synchronizing object raises Elapsed on a thread-pool thread,
    /// so this stop runs at the same time as the StartTask loop, which sees the stop flag at its
    /// next check.
    /// </summary>
    private void TaskTimeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      _TaskTimeoutTimer.Stop();
      HasTimedOut = true;
      StopTask();
    }

    /// <summary>
    /// Runs a single step, and only when the context is Ready. It skips breakpoints, the per-step
    /// delay and the timeout timer, and it moves to Done without checking whether the root context
    /// is the one executing.
    /// </summary>
    public void StepInto()
		{
			if (_theRuntime.State == RuntimeContextState.Ready)
			{
				IsStepping = true;
				State = TaskInterpreterState.Executing;
				_theRuntime.Step();
			}

			if (_theRuntime.State == RuntimeContextState.Completed)
			{
				Result = _theRuntime.FinalTaskResult;
				State = TaskInterpreterState.Done;
			}
			else if(_theRuntime.State == RuntimeContextState.FunctionCompleted)
			{
				_FunctionCompleted = true;
			}
			else
				State = TaskInterpreterState.Paused;
		}
		/// <summary>
		/// Does nothing before initialization. Otherwise it both tells the runtime to stop and sets
		/// the flag that ends the StartTask loop.
		/// </summary>
		public void StopTask()
		{
			if (_theRuntime != null)
			{
				_StopRequested = true;
				this._theRuntime.Stop();
			}
		}
		/// <summary>
		/// Only sets a flag. The pause takes effect at the next loop check in StartTask.
		/// </summary>
		public void PauseTask()
		{
			_PauseRequested = true;
		}
		#region "Utility Methods"
		/// <summary>
		/// Evaluates the expression in the current context's variable engine and returns its text
		/// result.
		/// </summary>
		public string EvaluateExpression(string Expression)
		{
			return _theRuntime._VariableEngine.EvaluateExpression(Expression);
		}
		/// <summary>
		/// The expression result may be a dynamic dataset object, a dataset catalog or a plain
		/// DataSet. The method returns a copy of the first table, so the caller's edits do not
		/// reach the hosted data. It returns null for any other result, for a dataset with no
		/// tables, or when an exception occurs.
		/// </summary>
		public DataTable EvaluateDataset(string AutomateDatasetName)
		{
			DataSet theHostedDataset = null;
			try
			{
				object theResult = _theRuntime._VariableEngine.EvaluateExpressionObjectResult(AutomateDatasetName);
				AutoMateDatasetDynamicObject theDynamicObject = theResult as AutoMateDatasetDynamicObject;
				if (theDynamicObject != null)
				{
					theHostedDataset = theDynamicObject.GetHostedDataset();
				}
				else
				{
					DatasetVariableCatalog theCatalog = theResult as DatasetVariableCatalog;
					if (theCatalog != null)
					{
						theHostedDataset = theCatalog.HostedDataset;
					}
					else								
					{
						DataSet theDataSet = theResult as DataSet;
						if (theDataSet != null)
						{
							theHostedDataset = theDataSet;
						}
					}
				}
					
				
				if (theHostedDataset != null && theHostedDataset.Tables.Count > 0)
					return theHostedDataset.Tables[0].Copy();
			}
			catch
			{
				//Should already handle invalid passed reference cases but just in case return null dataset
			}
			return null;
		}
		public IDisposable GetSessionObject(string actiontag, string name)
		{
			return _theRuntime.GetSession(actiontag, name);
		}
		/// <summary>
		/// The incoming value is evaluated as an expression first. An existing global variable is
		/// updated. Otherwise, with createIfNecessary true, a new local variable is added; for
		/// example, "x" missing from the global scope becomes a local "x". Without that flag, the
		/// method throws.
		/// </summary>
		public void SetVariableValue(string variableName, string variableValue, bool createIfNecessary)
		{
			variableValue = _theRuntime._VariableEngine.EvaluateAutoMateExpression(variableValue);
			if (_theRuntime._VariableEngine.VariableExists(variableName, AutoMateVariableScopeType.Global))
			{
				_theRuntime._VariableEngine.UpdateVariableValue(variableName, variableValue, AutoMateVariableScopeType.Global);
			}
			else if (createIfNecessary)
				_theRuntime._VariableEngine.AddVariable(variableName, variableValue, new VariableCatalogEntryParameters() { Scope = AutoMateVariableScopeType.Local });
			else
				throw new VariableEngineVarDoesNotExistException(variableName, false);
		}
		/// <summary>
		/// With no scope given, the lookup uses the Static scope.
		/// </summary>
		public VariableProperties GetVariablePropertiesForVariableName(string VariableName)
		{
			lock (_ThreadLock)
			{
				return _theRuntime._VariableEngine.GetVariablePropertiesForVariableName(VariableName, AutoMateVariableScopeType.Static);
			}
		}
		public VariableProperties GetVariablePropertiesForVariableName(string VariableName, AutoMateVariableScopeType Scope)
		{
			lock (_ThreadLock)
			{
				return _theRuntime._VariableEngine.GetVariablePropertiesForVariableName(VariableName, Scope);
			}
		}
		public List<VariablePropertiesOfType> GetVariablePropertiesInScope(AutoMateVariableScopeType Scope)
		{
			lock (_ThreadLock)
			{
				return _theRuntime._VariableEngine.GetVariablePropertiesInScope(Scope);
			}
		}
		/// <summary>
		/// Wraps a single name and value in a dictionary so both overloads share one path.
		/// </summary>
		public void SetTriggerVariableValue(string TriggerParameterName, string Value)
		{
			Dictionary<string, string> TriggerParameters = new Dictionary<string, string>();
			TriggerParameters[TriggerParameterName] = Value;
			SetTriggerVariableValues(TriggerParameters);
		}

		/// <summary>
		/// Allowed only in the Loaded or Done state. Any other state throws.
		/// </summary>
		public void SetTriggerVariableValues(Dictionary<string, string> TriggerParameters)
		{
			if (_State == TaskInterpreterState.Loaded || _State == TaskInterpreterState.Done)
			{
				_theRuntime.SetTriggerVariableValues(TriggerParameters);
			}
			else
				throw new InvalidOperationException("Trigger variables can only be set after initialization but before the task has started execution.");
		}
		/// <summary>
		/// The first character decides the format: '&lt;' reads the file as XML text, and anything
		/// else reopens it as a binary stream. An empty file leaves the buffer at '\0' and takes
		/// the stream path.
		/// </summary>
		public void RestoreTaskVariables(string VariableFilePath, System.Text.Encoding FileEncoding)
		{			
			FileStream fs = FileUtilities.OpenRead(VariableFilePath);
			StreamReader reader = new StreamReader(fs, FileEncoding);
			char[] thePotentialXmlBeginningChars = new char[1];
			reader.Read(thePotentialXmlBeginningChars, 0, 1);
			reader.Dispose();
			fs.Close();
			if (thePotentialXmlBeginningChars[0] == '<')
			{
				string Xml = FileUtilities.ReadAllText(VariableFilePath);
				RestoreTaskVariables(Xml);
			}
			else//Restoring from a stream-based variable file
			{
				using (fs = FileUtilities.OpenRead(VariableFilePath))
					RestoreTaskVariables(fs);
			}
		}
		/// <summary>
		/// Loads into the Local scope, and only while Loaded. The variable engine is held under
		/// _ThreadLock for the whole load.
		/// </summary>
		public void RestoreTaskVariables(string VariableXML)
		{
			if (_State == TaskInterpreterState.Loaded)
			{
				lock(_ThreadLock)
				{
					_theRuntime._VariableEngine.LoadVariableScopeFromString(VariableXML, AutoMateVariableScopeType.Local);
				}
			}
			else
				throw new InvalidOperationException("Trigger variables can only be set after initialization but before the task has started execution.");
		}
		/// <summary>
		/// Binary counterpart of the XML restore, with the same Loaded-only rule and Local scope.
		/// </summary>
		public void RestoreTaskVariables(System.IO.Stream BinaryStream)
		{
			if (_State == TaskInterpreterState.Loaded)
			{
				lock (_ThreadLock)
				{
					_theRuntime._VariableEngine.LoadVariableScopeFromStream(BinaryStream, AutoMateVariableScopeType.Local);
				}
			}
			else
				throw new InvalidOperationException("Trigger variables can only be set after initialization but before the task has started execution.");
		}
		/// <summary>
		/// Writes the Local scope in binary form. The caller owns the stream and must close it.
		/// </summary>
		public void SaveTaskVariables(System.IO.Stream BinaryStream)
		{
			lock (_ThreadLock)
			{
				_theRuntime._VariableEngine.SaveVariableScopeToStream(AutoMateVariableScopeType.Local, BinaryStream);
			}
		}
		/// <summary>
		/// Returns the Local scope as XML text, the format the XML restore overload reads.
		/// </summary>
		public string SaveTaskVariables()
		{
			lock (_ThreadLock)
			{
				return _theRuntime._VariableEngine.SaveVariableScopeToXmlString(AutoMateVariableScopeType.Local);
			}
		}
		/// <summary>
		/// Create truncates an existing file, and CreateNew asks for a file that must not exist
		/// yet. The content is the binary form written by the stream overload.
		/// </summary>
		public void SaveTaskVariables(string Filename, bool OverwriteIfExists)
		{
			FileStream fs = null;
			if (OverwriteIfExists)
				fs = FileUtilities.Open(Filename, FileMode.Create);
			else
				fs = FileUtilities.Open(Filename, FileMode.CreateNew);

			if (fs != null)
			{
				SaveTaskVariables(fs);
			}
			fs.Close();
		}
		/// <summary>
		/// The stream is closed without disposing the writer, so the Flush call is what pushes the
		/// text out.
		/// </summary>
		public void SaveTaskVariables(string Filename, System.Text.Encoding theEncoding, bool OverwriteIfExists)
		{
			FileStream fs = null;
			if (OverwriteIfExists)
				fs = FileUtilities.Open(Filename, FileMode.Create);
			else
				fs = FileUtilities.Open(Filename, FileMode.CreateNew);

			if (fs != null)
			{
				// The XML text is written in the encoding the caller passes in.
				string Str = SaveTaskVariables();
				StreamWriter SW = new StreamWriter(fs, theEncoding);
				SW.Write(Str);
				SW.Flush();
				fs.Close();
			}
		}
		/// <summary>
		/// Files of 3 bytes or less are always treated as the stream format. A leading '&lt;', the
		/// '\u0001' of encrypted text, or a UTF-16 little-endian (255, 254) or UTF-8 (239, 187, 191)
		/// byte order mark marks the file as XML text.
		/// </summary>
		public void RestoreSharedVariablesFromFile(string VariableFilePath, System.Text.Encoding FileEncoding, string Passphrase)
		{
			FileStream fs = FileUtilities.OpenRead(VariableFilePath);
			bool isXmlFile = false;
			if (fs.Length > 3)
			{
				byte[] bytes = new byte[3];
				fs.Read(bytes, 0, 3);
				//'<' char's character point on unicode - 60 && PS: UTF-16 "BOM" Else can be corrupted by files like 12-22-2011-Enterprise-publish-test_variables.amvar
				//&&-> https://en.wikipedia.org/wiki/Unicode_character_property#General_Category UTF-16 BOMs -> 255 & 254
				if (bytes[0] == '<' || bytes[0] == 1 || bytes[0] == 255 && bytes[1] == 254 || bytes[0] == 239 && bytes[1] == 187 && bytes[2] == 191)
					isXmlFile = true;
			}
			fs.Close();
			if (isXmlFile)
			{
				string Xml = FileUtilities.ReadAllText(VariableFilePath);
				// The decrypted text is trimmed again, so padding around the plain XML does not
				// reach the loader.
				if (!string.IsNullOrEmpty(Passphrase))
					Xml = StringManager.DecryptAutoMateString(Xml.Trim(), Passphrase).Trim();
				
				RestoreSharedVariables(Xml.Trim());
			}
			else//Restoring from a stream-based variable file
			{
				// The handle opened for the format check is already closed, so the file is opened
				// again for the binary load.
				using (fs = FileUtilities.OpenRead(VariableFilePath))
					RestoreSharedVariables(fs);
			}
		}
		/// <summary>
		/// Shared variables load only while Loaded, like the task-variable restores.
		/// </summary>
		public void RestoreSharedVariables(string VariableXML)
		{
			if (_State == TaskInterpreterState.Loaded)
			{
				lock(_ThreadLock)
				{
					_theRuntime._VariableEngine.LoadSharedVariablesFromString(VariableXML);
				}
			}
			else
				throw new InvalidOperationException("Trigger variables can only be set after initialization but before the task has started execution.");
		}
		public void RestoreSharedVariables(System.IO.Stream BinaryStream)
		{
			if (_State == TaskInterpreterState.Loaded)
			{
				lock (_ThreadLock)
				{
					_theRuntime._VariableEngine.LoadSharedVariablesFromStream(BinaryStream);
				}
			}
			else
				throw new InvalidOperationException("Trigger variables can only be set after initialization but before the task has started execution.");
		}
		/// <summary>
		/// Writes the shared variables in binary form to the caller's stream.
		/// </summary>
		public void SaveSharedVariables(System.IO.Stream BinaryStream)
		{
			lock (_ThreadLock)
			{
				_theRuntime._VariableEngine.SaveSharedVariablesToStream(BinaryStream);
			}
		}
		public string SaveSharedVariables()
		{
			lock (_ThreadLock)
			{
				return _theRuntime._VariableEngine.SaveSharedVariablesToXmlString();
			}
		}
		public void SaveSharedVariables(string Filename, bool OverwriteIfExists)
		{
			FileStream fs = null;
			if (OverwriteIfExists)
				fs = FileUtilities.Open(Filename, FileMode.Create);
			else
				fs = FileUtilities.Open(Filename, FileMode.CreateNew);

			if (fs != null)
			{
				SaveSharedVariables(fs);
			}
			fs.Close();
		}
		/// <summary>
		/// Unlike the other save overloads, this one skips quietly when the file exists and
		/// overwrite is off.
		/// </summary>
		public void SaveSharedVariables(string Filename, System.Text.Encoding theEncoding, bool OverwriteIfExists, string Passphrase)
		{
			if (File.Exists(Filename) && OverwriteIfExists == false)
				return;

			// Past the existence check, FileMode.Create is always used, so an existing file is
			// truncated when overwrite is on.
			FileStream theStream = FileUtilities.Open(Filename, FileMode.Create);
			if (theStream != null)
			{
				
				string Str = this.SaveSharedVariables() ;
				// With a non-empty passphrase, the file holds encrypted text, which
				// RestoreSharedVariablesFromFile decrypts with the same passphrase.
				if (!string.IsNullOrEmpty(Passphrase))
					Str = StringManager.EncryptAutoMateString(Str, Passphrase);
				StreamWriter SW = new StreamWriter(theStream, theEncoding);
				SW.Write(Str);
				SW.Flush();
				theStream.Close();
			}
		}
		/// <summary>
		/// Asks the current context whether the name is defined.
		/// </summary>
		public bool DoesVariableExist(string VariableName)
		{
			return _theRuntime.IsDefined(VariableName);
		}
		public string VariableValueByName(string VariableName)
		{
			return _theRuntime.GetVarValueByVarName(VariableName);
		}
		public string GetErrorTextFromErrorCode(int ErrorCode)
		{
			return _theRuntime.GetErrorTextFromErrorCode(ErrorCode);
		}
		/// <summary>
		/// The syntax error message is discarded, so callers get only the true or false result.
		/// </summary>
		public bool CheckExpressionSyntax(string Expression)
		{
			string errorMessage = string.Empty;
			return _theRuntime._VariableEngine.CheckExpressionSyntax(Expression, out errorMessage);
		}
		#endregion

		#region "Breakpoint Methods"
		/// <summary>
		/// The overloads without a task URI use the current context's task URI, so they need an
		/// initialized interpreter.
		/// </summary>
		public void SetBreakpoint(string FunctionName, int StepNumber, RuntimeBreakpoint theBreakpoint)
		{
			SetBreakpoint(_theRuntime.CurrentTaskUri, FunctionName, StepNumber, theBreakpoint);
		}
		public void SetBreakpoint(Uri TaskUri, string FunctionName, int StepNumber, RuntimeBreakpoint theBreakpoint)
		{
			SetBreakpoint(TaskUri.ToString(), FunctionName, StepNumber, theBreakpoint);
		}
		/// <summary>
		/// Missing task and function levels are created on demand. A copy is stored, so later
		/// changes to the caller's object have no effect, and any breakpoint already at that step
		/// is replaced along with its hit count.
		/// </summary>
		public void SetBreakpoint(string TaskUriString, string FunctionName, int StepNumber, RuntimeBreakpoint theBreakpoint)
		{
			lock (BreakpointLock)
			{
				try
				{
					Dictionary<string, Dictionary<int, RuntimeBreakpoint>> perTaskBreakpoints = null;
					if (!this.PerTaskBreakpoints.TryGetValue(TaskUriString, out perTaskBreakpoints))
					{
						perTaskBreakpoints = new Dictionary<string, Dictionary<int, RuntimeBreakpoint>>();
						this.PerTaskBreakpoints[TaskUriString] = perTaskBreakpoints;
					}
					Dictionary<int, RuntimeBreakpoint> perFunctionBreakpoints = null;
					if (!perTaskBreakpoints.TryGetValue(FunctionName, out perFunctionBreakpoints))
					{
						perFunctionBreakpoints = new Dictionary<int, RuntimeBreakpoint>();
						perTaskBreakpoints[FunctionName] = perFunctionBreakpoints;
					}
					RuntimeBreakpoint theNewBreakpoint = theBreakpoint.Copy();
					perFunctionBreakpoints[StepNumber] = theNewBreakpoint;
				}
				catch
				{
					//Should not get any exceptions since we are using this from the notify thread
				}
			}
		}
		/// <summary>
		/// Returns a copy, so changes to it take effect only when passed back through
		/// SetBreakpoint. It returns null when nothing is set.
		/// </summary>
		public RuntimeBreakpoint GetBreakpoint(string FunctionName, int StepNumber)
		{
			return GetBreakpoint(_theRuntime.CurrentTaskUri, FunctionName, StepNumber);
		}
		public RuntimeBreakpoint GetBreakpoint(Uri TaskUri, string FunctionName, int StepNumber)
		{
			return GetBreakpoint(TaskUri.ToString(), FunctionName, StepNumber);
		}
		public RuntimeBreakpoint GetBreakpoint(string TaskUriString, string FunctionName, int StepNumber)
		{
			RuntimeBreakpoint theBreakpoint = null;

			lock (BreakpointLock)
			{
				theBreakpoint = GetBreakpointReference(TaskUriString, FunctionName, StepNumber);
				if (theBreakpoint != null)
					theBreakpoint = theBreakpoint.Copy();
			}

			return theBreakpoint;
		}
		public bool RemoveBreakpoint(string FunctionName, int StepNumber)
		{
			return RemoveBreakpoint(_theRuntime.CurrentTaskUri, FunctionName, StepNumber);
		}
		public bool RemoveBreakpoint(Uri TaskUri, string FunctionName, int StepNumber)
		{
			return RemoveBreakpoint(TaskUri.ToString(), FunctionName, StepNumber);
		}
		/// <summary>
		/// Returns false when the task, function or step has no entry. Emptied function and task
		/// dictionaries stay in the map.
		/// </summary>
		public bool RemoveBreakpoint(string TaskUriString, string FunctionName, int StepNumber)
		{
			bool theRemoveSuccessFlag = false;

			lock(BreakpointLock)
			{
					Dictionary<string, Dictionary<int, RuntimeBreakpoint>> perTaskBreakpoints = null;
					if (this.PerTaskBreakpoints.TryGetValue(TaskUriString, out perTaskBreakpoints))
					{
						Dictionary<int, RuntimeBreakpoint> perFunctionBreakpoints = null;
						if (perTaskBreakpoints.TryGetValue(FunctionName, out perFunctionBreakpoints))
							theRemoveSuccessFlag = perFunctionBreakpoints.Remove(StepNumber);
					}

					
			}
			return theRemoveSuccessFlag;
		}
		/// <summary>
		/// This clears the breakpoints at every step in the task/subtask
		/// </summary>
		/// <param name="FunctionName"></param>
		public void RemoveAllBreakpoints(string FunctionName)
		{
			lock(BreakpointLock)
			{
				this.PerTaskBreakpoints.Clear();
			}
		}
		#endregion




		#region "Task Event Handlers"
		/// <summary>
		/// Most Raise helpers below build their argument objects only when the matching event has
		/// subscribers.
		/// </summary>
		public event TaskStartedHandler OnTaskStarted;
		public event TaskEndedHandler OnTaskEnded;
		public event TaskPausedHandler OnTaskPaused;
		public event TaskStateChangedHandler OnTaskStateChanged;
    public event SubtaskStartedHandler OnSubtaskStarted;
    public event SubtaskEndedHandler OnSubtaskEnded;
    public event TaskResumedFromSubtaskHandler OnTaskResumedFromSubtask;
    public event StepStartedHandler OnStepStarted;
		public event StepEndedHandler OnStepEnded;
    public event StepErrorHandler OnStepError;
		public event WriteToOutputLogHandler OnWriteToOutputLog;
		public event ProgressChangedHandler OnProgressChanged;
		public event VariableCreatedHandler OnVariableCreated;
		public event DatasetCreatedHandler OnDatasetCreated;
		public event ArrayCreatedHandler OnArrayCreated;
		public event StructureCreatedHandler OnStructureCreated;
		public event AssemblyObjectCreatedHandler OnAssemblyObjectCreated;
    public event COMObjectCreatedHandler OnCOMObjectCreated;
    public event SessionCreatedHandler OnSessionCreated;
    public event ClearDebugOutputHandler OnClearDebugOutput;
    public event WriteToDebugOutputHandler OnWriteToDebugOutput;
    public event TaskFunctionStartedHandler OnTaskFunctionStarted;
    public event TaskFunctionEndedHandler OnTaskFunctionEnded;
    public event TaskFunctionResumedHandler OnTaskFunctionResumed;
    public event BreakpointErrorHandler OnBreakpointError;
    #region "Application Event Firing"
    /// <summary>
    /// Copies the function, step index, task name and task URI from the current context. With no
    /// context, the arguments keep their defaults.
    /// </summary>
    private void ApplyRuntimeEventBaseEventArgs(RuntimeEventBaseEventArgs theArgs)
    {
      if (_theRuntime == null)
        return;
      theArgs.FunctionName = _theRuntime.CurrentFunctionName;
      theArgs.StepIndex = _theRuntime.CurrentStepIndex;
      theArgs.TaskName = _theRuntime.CurrentTaskName;
      theArgs.TaskUri = _theRuntime.CurrentTaskUri;
    }

    /// <summary>
    /// The task-start log entry is written whether or not anyone subscribes.
    /// </summary>
    internal void RaiseTaskStarted(object Sender, TaskStartedArgs args)
		{
      RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskStart);
			if (OnTaskStarted != null)
			{
					OnTaskStarted(Sender, args);
			}
		}




		internal void RaiseTaskStarted()
		{
			TaskStartedArgs Args = new TaskStartedArgs();
      ApplyRuntimeEventBaseEventArgs(Args);
			RaiseTaskStarted(this, Args);
		}
		internal void RaiseTaskPaused(object Sender, TaskPausedArgs args)
		{
			if (OnTaskPaused != null) 
				OnTaskPaused(Sender, args);
		}
		internal void RaiseTaskPaused(RuntimeBreakpoint theBreakpoint)
		{
			if (OnTaskPaused != null)
			{
				TaskPausedArgs Args = new TaskPausedArgs() { Breakpoint = theBreakpoint  };
        ApplyRuntimeEventBaseEventArgs(Args);
				RaiseTaskPaused(this, Args);
			}
		}
		/// <summary>
		/// Each result maps to its own log entry. Failed, Critical and unknown results include the
		/// error text from ErrorStack, which needs a current context.
		/// </summary>
		internal void RaiseTaskEnded(object Sender, TaskEndedArgs args)
		{
			switch (args.Result)
			{
				case TaskResult.Success:
					RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskSuccess);
					break;
				case TaskResult.Failed:
          RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskFailure, ErrorStack.ErrorText);
					break;
				case TaskResult.Aborted:
					RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskAborted);
					break;
				case TaskResult.Stopped:
					RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskStopped);
					break;
				case TaskResult.Critical:
					RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskCritical, ErrorStack.ErrorText);
          break;
				default:
					RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.TaskEndedUnknown, ErrorStack.ErrorText);
					break;
					
					
			}
      if (OnTaskEnded != null)
      {
        OnTaskEnded(Sender, args);
      }
    }
		internal void RaiseTaskEnded(TaskResult theTaskResult, TimeSpan ExecutionTime)
		{
				TaskEndedArgs Args = new TaskEndedArgs() { Result = theTaskResult, ExecutionTime = ExecutionTime };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseTaskEnded(this, Args);
		}
		internal void RaiseStepStarted(object Sender, StepStartedArgs args)
		{
      RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.StepStart);
			if (OnStepStarted != null)
			{
					OnStepStarted(Sender, args);
			}
		}
		internal void RaiseStepStarted()
		{
        StepStartedArgs Args = new StepStartedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseStepStarted(this, Args);
		}
    internal void RaiseTaskFunctionStarted(object Sender, TaskFunctionStartedArgs args)
    {
      if (OnTaskFunctionStarted != null)
      {
        OnTaskFunctionStarted(Sender, args);
      }
    }
    internal void RaiseTaskFunctionStarted(string TaskName, Uri TaskUri, string FunctionName)
    {
      if (OnTaskFunctionStarted != null)
      {
        // The names come from the caller instead of the context. The step index -1 marks a
        // function that has not reached any step yet.
        TaskFunctionStartedArgs Args = new TaskFunctionStartedArgs() { TaskName = TaskName, FunctionName = FunctionName, TaskUri = TaskUri, StepIndex = -1 };
        RaiseTaskFunctionStarted(this, Args);
      }
    }
    internal void RaiseTaskFunctionStarted()
    {
      if (OnTaskFunctionStarted != null)
      {
        TaskFunctionStartedArgs Args = new TaskFunctionStartedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseTaskFunctionStarted(this, Args);
      }
    }

    internal void RaiseTaskFunctionResumed(object Sender, TaskFunctionResumedArgs args)
    {
      if (OnTaskFunctionResumed != null)
      {
        OnTaskFunctionResumed(Sender, args);
      }
    }

    /// <summary>
    /// All fields come from the caller, with none taken from the current context.
    /// </summary>
    internal void RaiseTaskFunctionResumed(string TaskName, Uri TaskUri, string FunctionName, int StepIndex)
    {
      if (OnTaskFunctionResumed != null)
      {
        TaskFunctionResumedArgs Args = new TaskFunctionResumedArgs() { TaskName = TaskName, FunctionName = FunctionName, TaskUri = TaskUri, StepIndex = StepIndex };
        RaiseTaskFunctionResumed(this, Args);
      }
    }
    /// <summary>
    /// The context fills the other fields, and the explicit step index then replaces the context's
    /// own.
    /// </summary>
    internal void RaiseTaskFunctionResumed(int StepIndex)
    {
      if (OnTaskFunctionResumed != null)
      {
        TaskFunctionResumedArgs Args = new TaskFunctionResumedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        Args.StepIndex = StepIndex;
        RaiseTaskFunctionResumed(this, Args);
      }
    }

    internal void RaiseTaskFunctionEnded(object Sender, TaskFunctionEndedArgs args)
    {
      if (OnTaskFunctionEnded != null)
      {
        OnTaskFunctionEnded(Sender, args);
      }
    }
    /// <summary>
    /// A non-null function replaces both the context's function name and its step index. With null,
    /// the context values stay.
    /// </summary>
    internal void RaiseTaskFunctionEnded(Function specificFunction, int StepIndex)
    {
      if (OnTaskFunctionEnded != null)
      {
        TaskFunctionEndedArgs Args = new TaskFunctionEndedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        if (specificFunction != null)
        {
          Args.FunctionName = specificFunction.Name;
          Args.StepIndex = StepIndex;
        }
        RaiseTaskFunctionEnded(this, Args);
      }
    }

		/// <summary>
		/// Timing messages are kept out of the runtime log but still reach subscribers.
		/// </summary>
		internal void RaiseWriteToOutputLog(object Sender, WriteToOutputLogArgs args)
		{
			if(args.Type != OutputLogEventType.Timing)
			  RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.StepDetail, args.Text);
			if (OnWriteToOutputLog != null)
			{
				OnWriteToOutputLog(Sender, args);
			}
		}
    /// <summary>
    /// Messages sent without a target go to the Local target.
    /// </summary>
    internal void RaiseWriteToOutputLog(string text, OutputLogEventType type)
    {
      RaiseWriteToOutputLog(text, type, OutputLogEventTargetType.Local);
    }
		internal void RaiseWriteToOutputLog(string text, OutputLogEventType type, OutputLogEventTargetType target)
		{
				WriteToOutputLogArgs Args = new WriteToOutputLogArgs() { Text = text, Type = type, Target = target };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseWriteToOutputLog(this, Args);
		}
		internal void RaiseProgressChanged(object Sender, ProgressChangedArgs args)
		{
			if (OnProgressChanged != null)
			{
				OnProgressChanged(Sender, args);
			}
		}
    internal void RaiseProgressChanged(int progress)
    {
      if (OnProgressChanged != null)
      {
        ProgressChangedArgs Args = new ProgressChangedArgs() { CurrentProgress = progress };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseProgressChanged(this, Args);
      }
    }
    
    /// <summary>
    /// Step errors are logged as a failed step end before subscribers are notified.
    /// </summary>
    internal void RaiseStepError(object Sender, StepErrorArgs args)
    {
      RuntimeContext.RuntimeLogger.LogEvent(RuntimeLogging.LogEventType.StepEndFail, args.ErrorMessage);
      if (OnStepError != null)
      {
        OnStepError(Sender, args);
      }
    }

    internal void RaiseStepError(string errorMessage, int errorCode)
    {
        StepErrorArgs Args = new StepErrorArgs() { ErrorMessage = errorMessage, ErrorCode = errorCode };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseStepError(this, Args);
    }


    /// <summary>
    /// Every call logs a successful step end. Failures go through RaiseStepError instead.
    /// </summary>
    internal void RaiseStepEnded(object Sender, StepEndedArgs args)
		{
      var theLog = RuntimeLogging.LogEventType.StepEndSuccess;
		 	RuntimeContext.RuntimeLogger.LogEvent(theLog);
			if (OnStepEnded != null)
			{
				OnStepEnded(Sender, args);
			}
		}
    internal void RaiseStepEnded(int StepIndex)
    {
        StepEndedArgs Args = new StepEndedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        Args.StepIndex = StepIndex;
        RaiseStepEnded(this, Args);
    }

    internal void RaiseSubtaskStarted(object Sender, SubtaskStartedArgs args)
    {
      if (OnSubtaskStarted != null)
        OnSubtaskStarted(Sender, args);
    }

    /// <summary>
    /// The new arguments take all their fields from the current context.
    /// </summary>
    internal void RaiseSubtaskStarted(TaskInterpreterState State)
    {
      if (OnSubtaskStarted != null)
      {
        SubtaskStartedArgs Args = new SubtaskStartedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseSubtaskStarted(this, Args);
      }
    }
    internal void RaiseSubtaskEnded(object Sender, SubtaskEndedArgs args)
    {
      if (OnSubtaskEnded != null)
        OnSubtaskEnded(Sender, args);
    }
    internal void RaiseSubtaskEnded(TaskInterpreterState State)
    {
      if (OnSubtaskEnded != null)
      {
        SubtaskEndedArgs Args = new SubtaskEndedArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseSubtaskEnded(this, Args);
      }
    }

    internal void RaiseTaskResumedFromSubtask(object Sender, TaskResumedFromSubtaskArgs args)
    {
      if (OnTaskResumedFromSubtask != null)
        OnTaskResumedFromSubtask(Sender, args);
    }

    /// <summary>
    /// The arguments are filled from the current context, which at this point is the one execution
    /// resumed in.
    /// </summary>
    internal void RaiseTaskResumedFromSubtask()
    {
      if (OnTaskResumedFromSubtask != null)
      {
        TaskResumedFromSubtaskArgs Args = new TaskResumedFromSubtaskArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseTaskResumedFromSubtask(this, Args);
      }
    }

    internal void RaiseTaskStateChanged(object Sender, TaskStateChangedArgs args)
		{
			if (OnTaskStateChanged != null)
			{
				OnTaskStateChanged(Sender, args);
			}
		}
		/// <summary>
		/// Called from the State setter only when the state actually changes.
		/// </summary>
		internal void RaiseTaskStateChanged(TaskInterpreterState State)
		{
			if (OnTaskStateChanged != null)
			{
				TaskStateChangedArgs Args = new TaskStateChangedArgs() { NewState = State };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseTaskStateChanged(this, Args);
			}
		}

		internal void RaiseVariableCreated(object Sender, VariableCreatedArgs args)
		{
			if (OnVariableCreated != null)
			{
				OnVariableCreated(Sender, args);
			}
		}
		internal void RaiseVariableCreated(AutoMate.VariableEngine.VariableProperties theProperties)
		{
			if (OnVariableCreated != null)
			{
				VariableCreatedArgs Args = new VariableCreatedArgs() { VariableProperties = theProperties };
        ApplyRuntimeEventBaseEventArgs(Args);

        if (theProperties.IsFunctionParameter)
          Args.StepIndex = -1; //This is so the parameters show up even if the step breakpoint is hit 
                               //(i.e. it won't filter based on timestamp being less than the current step time)

        RaiseVariableCreated(this, Args);
			}
		}

    internal void RaiseDatasetCreated(object Sender, DatasetCreatedArgs args)
    {
      if (OnDatasetCreated != null)
      {
        OnDatasetCreated(Sender, args);
      }
    }
    internal void RaiseDatasetCreated(AutoMate.VariableEngine.VariableProperties theProperties, string[] ColumnNames)
    {
      if (OnDatasetCreated != null)
      {
				DatasetCreatedArgs Args = new DatasetCreatedArgs() { VariableProperties = theProperties, ColumnNames = ColumnNames };
				ApplyRuntimeEventBaseEventArgs(Args);
        RaiseDatasetCreated(this, Args);
      }
    }
		internal void RaiseArrayCreated(object Sender, ArrayCreatedArgs args)
		{
      if (OnArrayCreated != null)
      {
        OnArrayCreated(Sender, args);
      }
    }
    internal void RaiseArrayCreated(AutoMate.VariableEngine.VariableProperties theProperties, int[] Bounds)
    {
      if (OnArrayCreated != null)
      {
				ArrayCreatedArgs Args= new ArrayCreatedArgs() { VariableProperties = theProperties, Bounds = Bounds };
				ApplyRuntimeEventBaseEventArgs(Args);
        RaiseArrayCreated(this, Args);
      } 
    }
		/// <summary>
		/// Subscriber exceptions are caught here and written to debug output, so a failing handler
		/// does not interrupt the step that created the structure. The other raisers let handler
		/// exceptions reach their caller.
		/// </summary>
		internal void RaiseStructureCreated(object Sender, StructureCreatedArgs args)
		{
      try
      {
        if(OnStructureCreated != null)
        {
          OnStructureCreated(Sender, args);
        }
      }
      catch (Exception ex)
      {
        System.Diagnostics.Debug.WriteLine("Unhandled exception in RaiseStructureCreated handler: " + ex.StackTrace);
      }
    }
    internal void RaiseStructureCreated(AutoMate.VariableEngine.VariableProperties theProperties, string[] FieldNames)
    {
      if (OnStructureCreated != null)
      {
				StructureCreatedArgs Args = new StructureCreatedArgs() { VariableProperties = theProperties, FieldNames = FieldNames };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseStructureCreated(this, Args);
      }
    }
		internal void RaiseAssemblyObjectCreated(object Sender, AssemblyObjectCreatedArgs args)
		{
      if (OnAssemblyObjectCreated != null)
      {
        OnAssemblyObjectCreated(Sender, args);
      }
    }
    internal void RaiseAssemblyObjectCreated(AutoMate.VariableEngine.VariableProperties theProperties)
    {
      if (OnAssemblyObjectCreated != null)
      {
        AssemblyObjectCreatedArgs Args = new AssemblyObjectCreatedArgs() { VariableProperties = theProperties  };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseAssemblyObjectCreated(this, Args);
      }
    }
    internal void RaiseCOMObjectCreated(object Sender, COMObjectCreatedArgs args)
    {
      if (OnCOMObjectCreated != null)
      {
        OnCOMObjectCreated(Sender, args);
      }
    }
    internal void RaiseCOMObjectCreated(AutoMate.VariableEngine.VariableProperties theProperties)
    {
      if (OnCOMObjectCreated != null)
      {
        COMObjectCreatedArgs Args = new COMObjectCreatedArgs() { VariableProperties = theProperties };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseCOMObjectCreated(this, Args);
      }
    }

    internal void RaiseSessionCreated(object Sender, SessionCreatedArgs args)
    {
      if (OnSessionCreated != null)
      {
        OnSessionCreated(Sender, args);
      }
    }

    internal void RaiseSessionCreated(AutoMate.VariableEngine.VariableProperties theProperties)
    {
      if (OnSessionCreated != null)
      {
        SessionCreatedArgs Args = new SessionCreatedArgs() { VariableProperties = theProperties };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseSessionCreated(this, Args);
      }
    }

    internal void RaiseClearDebugOutput(object Sender, ClearDebugOutputArgs args)
    {
      if (OnClearDebugOutput != null)
      {
        OnClearDebugOutput(Sender, args);
      }
    }
    internal void RaiseClearDebugOutput()
    {
      if (OnClearDebugOutput != null)
      {
        ClearDebugOutputArgs Args = new ClearDebugOutputArgs();
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseClearDebugOutput(this, Args);
      }
    }

    internal void RaiseWriteToDebugOutput(object Sender, WriteToDebugOutputArgs args)
    {
      if (OnWriteToDebugOutput != null)
      {
        OnWriteToDebugOutput(Sender, args);
      }
    }
    internal void RaiseWriteToDebugOutput(string TextToOutput)
    {
      if (OnWriteToDebugOutput != null)
      {
        WriteToDebugOutputArgs Args = new WriteToDebugOutputArgs() { Text = TextToOutput };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseWriteToDebugOutput(this, Args);
      }
    }

    internal void RaiseBreakpointError(object Sender, BreakpointErrorArgs args)
    {
      if (OnBreakpointError != null)
      {
        OnBreakpointError(Sender, args);
      }
    }
    internal void RaiseBreakpointError(RuntimeBreakpoint theBreakpoint, string ErrorText)
    {
      if (OnBreakpointError != null)
      {
        BreakpointErrorArgs Args = new BreakpointErrorArgs() { Breakpoint = theBreakpoint, ErrorText = ErrorText  };
        ApplyRuntimeEventBaseEventArgs(Args);
        RaiseBreakpointError(this, Args);
      }
    }
    #endregion

    #endregion

    /// <summary>
    /// The no-argument wait blocks without polling the suspend and resume events.
    /// </summary>
    public void WaitForHasCompleted()
		{
			WaitForHasCompleted(false);
		}
		public void WaitForHasCompleted(bool AllowSuspendResumeEvents)
		{
			WaitForHasCompleted(AllowSuspendResumeEvents, string.Empty);
		}
		/// <summary>
		/// Named events live in the Global namespace and so are shared across sessions. Each one is
		/// only opened here: one created by this call has never been signalled, so it is closed again
		/// and left as a null slot, not waited on.
		/// </summary>
		public void ProcessSuspendResumeStates(string IncludeSpecificInstanceId)
		{
			bool createdNew = false;
			EventWaitHandle[] theHandles = new EventWaitHandle[4];
			string suspendAllName = "Global\\";
			string suspendTaskName = "Global\\";
			string resumeAllName = "Global\\";
			string resumeTaskName = "Global\\";
			// The four event names take one of two prefixes chosen by InfoManager.IsBPA. The
			// per-task names get the instance id appended; for example, id "42" in the second
			// branch gives "Global\\AM11SuspendTask42".
			if (InfoManager.IsBPA)
			{
				suspendAllName += "BPA11RTSuspendAll";
				suspendTaskName += "BPA11RTSuspendTask";
				resumeAllName += "BPA11RTResumeAll";
				resumeTaskName += "BPA11RTResumeTask";
			}
			else
			{
				suspendAllName += "AM11SuspendAllTasks";
				suspendTaskName += "AM11SuspendTask";
				resumeAllName += "AM11ResumeAllTasks";
				resumeTaskName += "AM11ResumeTask";
			}

			// The all-task events are opened with up to 10 attempts 50 ms apart, at most about
			// half a second each. If every attempt throws, the slot stays null and is skipped.
			int maxAttempts = 10;
			int attempt = 0;
			while (attempt < maxAttempts)
			{
				try
				{
					theHandles[0] = new EventWaitHandle(false, EventResetMode.ManualReset, suspendAllName, out createdNew);
					attempt = maxAttempts;
				}
				catch (Exception)
				{
					Thread.Sleep(50);
					attempt++;
				}
			}
			if (createdNew)
			{
				theHandles[0].Close();
				theHandles[0] = null;
			}

			createdNew = false;
			attempt = 0;
			while (attempt < maxAttempts)
			{
				try
				{
					theHandles[1] = new EventWaitHandle(false, EventResetMode.ManualReset, resumeAllName, out createdNew);
					attempt = maxAttempts;
				}
				catch (Exception)
				{
					Thread.Sleep(50);
					attempt++;
				}
			}
			if (createdNew)
			{
				theHandles[1].Close();
				theHandles[1] = null;
			}

			createdNew = false;
			// The per-instance events are opened only when an id is given, and with no retry, so
			// an exception here reaches the caller.
			if (!string.IsNullOrEmpty(IncludeSpecificInstanceId))
			{
				theHandles[2] = new EventWaitHandle(false, EventResetMode.ManualReset, suspendTaskName + IncludeSpecificInstanceId, out createdNew);
				if (createdNew)
				{
					theHandles[2].Close();
					theHandles[2] = null;
				}
				createdNew = false;
				theHandles[3] = new EventWaitHandle(false, EventResetMode.ManualReset, resumeTaskName + IncludeSpecificInstanceId, out createdNew);
				if (createdNew)
				{
					theHandles[3].Close();
					theHandles[3] = null;
				}
			}

			bool[] theSignaled = new bool[4];
			for (int i = 0; i < theHandles.Length; i++)
			{
				theSignaled[i] = false;
				if (theHandles[i] != null)
				{
					// Each open handle is polled for 5 ms and then released. With both kinds
					// signaled in one pass, Suspend runs before Resume.
					theSignaled[i] = theHandles[i].WaitOne(5);
					theHandles[i].Close();
					theHandles[i].Dispose();
				}
			}

			if (theSignaled[0] || theSignaled[2])
				Suspend();
			if (theSignaled[1] || theSignaled[3])
				Resume();
		}

		/// <summary>
		/// With polling on, each pass checks the suspend and resume events and then waits up to 25
		/// ms. The loop exits on any state HasCompleted treats as finished. Without polling, it
		/// blocks until State becomes Done. Either way, an exception recorded by the processor is
		/// then rethrown to the caller.
		/// </summary>
		public void WaitForHasCompleted(bool AllowSuspendResumeEvents, string IncludeSpecificInstanceId)
		{
			if (AllowSuspendResumeEvents)
			{
				while (!this.HasCompleted)
				{
					ProcessSuspendResumeStates(IncludeSpecificInstanceId);
					this.HasCompletedEvent.WaitOne(25);
				}
			}
			else
				HasCompletedEvent.WaitOne();

			if (ProcessorException != null)
			{
				throw ProcessorException;
			}
		}
		/// <summary>
		/// Passes the log file path to the current context, so it needs an initialized interpreter.
		/// </summary>
		public void AddTaskEventLogFile(string Filepath)
		{
			_theRuntime.AddTaskEventLogFile(Filepath);
		}

	}
}
