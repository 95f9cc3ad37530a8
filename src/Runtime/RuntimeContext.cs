/*
 * Runs one loaded task step by step. ResetExecution binds the task and loads action and activity
 * runtimes from the plugin coordinator. Each Step() call then either stages the next step through
 * StageStep's phase machine, which also calls the OnTaskStart, OnStepStart, OnStepError,
 * OnStepEnd, OnTaskFailure and OnTaskEnd task functions, or completes the staged step through
 * CompleteStep and ExecuteStep. Control-flow actions call back into the If, Switch, Loop and Goto
 * methods, which move execution by editing _BlockStack, _BlockStatementStack and _NextStepIndex,
 * mostly through SetExecutionStep. Subtasks run in new contexts that share the runtime and error
 * stacks, while the logger, license, recursion counters and session list are static.
 */
namespace AutoMate.Interpreter.Runtime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.IO;
    using System.Globalization;
    using System.Diagnostics;
    using System.Threading;
    using System.Data;
    using System.Media;

    using Plugins;
    using Plugins.Runtime;
    using Constructs.v11;
    using Constructs.v11.Licensing;
    using VariableEngine;
    using Utilities.v11;
    using AutoMate.Tasks;
    using AutoMate.Notifications;
    using AutoMate.Notifications.Core;
    using AutoMate.Licensing;
    using AutoMate.Logging;
    using AutoMate.Interpreter.API;
    using AutoMate.Interpreter.EventArguments;
    using AutoMate.Interpreter.Logging;
    using AutoMate.Resources.Interpreter;

    /// <summary>
    /// Serves as the callback target of activity runtimes and the variable engine for flow control,
    /// expression evaluation, logging and function calls, and is driven through Step(). An instance
    /// belongs to one task run. A task function called from a step runs inside the same instance,
    /// while a subtask gets a new instance with this one as its parent.
    /// </summary>
    public class RuntimeContext : AmRuntime, IExecutionContext, IAutoMateOperations, IRunningTaskMetrics
    {
        /// <summary>
        /// Both limits apply to static counters, so they bound nesting across every context in the
        /// process, subtasks included. Each counter is incremented before the test with &gt;=, so
        /// with a limit of 50 the 50th nested entry throws StackOverflowRuntimeStateException and
        /// at most 49 levels actually run.
        /// </summary>
        private const int STEP_RECURSION_LIMIT = 50;
        private const int AML_FUNCTION_RECURSION_LIMIT = 50;

        /// <summary>
        /// Shared by every context. The first constructor that finds it null creates it from its
        /// own settings, and ShutDownLogger sets it back to null, so the next constructor builds a
        /// new one.
        /// </summary>
        internal static RuntimeLogging RuntimeLogger = null;

        /// <summary>
        /// Current nesting depths of ExecuteStep and ExecuteAMLFunction across all contexts. The
        /// step counter only changes under StepRecursionLock. The function counter is also copied
        /// into each _BlockStatementStack entry, so Step() can tell which entries belong to the
        /// function being left by a return.
        /// </summary>
        private static int StepRecursionCounter = 0;
        private static int AMLFunctionRecursionCounter = 0;
        private static object StepRecursionLock = new object();

        /// <summary>
        /// When true, step errors and action log messages are not written to
        /// GlobalStepExecutionOutputLog, and variable engine debug output is not written to
        /// ApplicationDebugLog. It is also handed to the RuntimeLogging constructor.
        /// </summary>
        public static bool RunningFromIDE = false;

        /// <summary>
        /// Captures the text between a pair of percent signs as the group expr. For "a %x% b" the
        /// match is %x% and expr is x. An adjacent pair %% matches with an empty expr.
        /// </summary>
        internal static readonly Regex _ExpExtractor = new Regex("%(?<expr>[^%]*)%", RegexOptions.Compiled);

        /// <summary>
        /// Process-wide license state. The constructor sets LicenseKey either from the
        /// interpreter's license or through ApplyLicensing. IsActivityLicensed and
        /// IsActionSupported query it for each step and action.
        /// </summary>
        internal static LicenseKeyInfo LicenseKey = null;
        internal static LicensingManagerCOMWrapper LicenseManager = null;

        /// <summary>
        /// Holds one two-level string-keyed dictionary of disposable sessions per live context. The
        /// constructor inserts a new dictionary at index 0 and Shutdown removes index 0, so the
        /// list works as a stack whose front belongs to the most recently created context. Contexts
        /// must therefore be shut down in reverse order of creation.
        /// </summary>
        internal static List<Dictionary<string, Dictionary<string, IDisposable>>> m_ActionSessionsList = new List<Dictionary<string, Dictionary<string, IDisposable>>>();

        /// <summary>
        /// Every expression, variable and function result of this task goes through this engine.
        /// Subtask setup reaches into another instance's engine through this field to inject
        /// variables.
        /// </summary>
        public AutoMate.VariableEngine.VariableEngine _VariableEngine;
        private Task _ExecutingTask;
        private Function _CurrentFunction;
        private IStep _CurrentStep;
        /// <summary>
        /// Index of the staged step inside its parent block, copied from _NextStepIndex in
        /// StageStep. PushBlockStatementPushItem records it, and ExecuteStartLoop compares against
        /// it to recognise a loop step that runs again.
        /// </summary>
        private int _CurrentStepIndex;
        /// <summary>
        /// Preview of the step expected to be staged next. It is set when an ordinary block is
        /// entered and after CompleteStep, and only GetNextStep reads it.
        /// </summary>
        private IStep _NextStep;
        /// <summary>
        /// Block whose steps are being walked. It is null before the main function is entered and
        /// again once the bottom entry of _BlockStack has been popped.
        /// </summary>
        private IStepBlock _CurrentBlock;
        /// <summary>
        /// Ready while staging may go on, FunctionCompleted right after a task function has been
        /// left, and Completed after EndTaskExecution.
        /// </summary>
        private RuntimeContextState _CurrentState;
        private IPluginCoordinator _Pc;
        /// <summary>
        /// Index within _CurrentBlock of the next step StageStep will look at. A value at or beyond
        /// Steps.Count means the block is finished, and StageStep then unwinds _BlockStack.
        /// </summary>
        private int _NextStepIndex;
        /// <summary>
        /// Each action has one runtime instance, shared by all steps of that action. Activities are
        /// kept as runtime types, and ExecuteStep creates a new instance of that type for every
        /// step.
        /// </summary>
        private Dictionary<ActionInfo, ActionRuntime> _ActionRuntimes;
        private Dictionary<ActivityInfo, Type> _ActivityRuntimes;
        private AutoMateInterpreter _Interpreter;
        /// <summary>
        /// Receives every event this context raises. It starts as the constructing interpreter.
        /// Subtasks are registered with, and run by, the parent's root interpreter.
        /// </summary>
        internal AutoMateInterpreter _RootInterpreter;
        private ReadOnlyRuntimeProperties _ReadOnlyRuntimeProperties;
        public TaskServicePreferencesConstruct _RuntimeSettings;
        /// <summary>
        /// Each entry records the block that was current when a nested block was entered, plus an
        /// index. Leaving the nested block restores that block with _NextStepIndex = Item2 + 1. On
        /// a fresh context the main function is entered while _CurrentBlock is still null, so the
        /// bottom entry holds a null block. That null block is how StageStep and EndTaskExecution
        /// detect that every block has been left.
        /// </summary>
        private Stack<Tuple<IStepBlock, int>> _BlockStack;
        /// <summary>
        /// Each entry is one open If, Select Case or Loop statement: the block holding the
        /// statement step, that step's index in the block, and AMLFunctionRecursionCounter at the
        /// time of the push. The step at Item1.Steps[Item2] is looked up to tell which kind of
        /// statement an entry is.
        /// </summary>
        private Stack<Tuple<IStepBlock, int, int>> _BlockStatementStack;
        /// <summary>
        /// Stack of function call frames, used to build error stacks and to restore the caller's
        /// state. A subtask is given this same object.
        /// </summary>
        internal InternalRuntimeStack _RuntimeStack;
        /// <summary>
        /// Created once in the constructor and also handed to the variable engine, so both read and
        /// write the same last step error.
        /// </summary>
        private readonly StepErrorData _LastStepErrorData;

        /// <summary>
        /// Set only by the constructor that takes a parent context. A null value means this is a
        /// top-level task.
        /// </summary>
        private RuntimeContext _ParentContext = null;

        /// <summary>
        /// The entry function. FunctionBlockEntered and FunctionBlockExited exempt it from their
        /// local scope handling, and reaching its end moves the task into its ending phases.
        /// </summary>
        private Function _MainFunction = null;

        //This field controls what phase of Task execution we're currently attempting.  Tasks execute in a sort of state machine controlled by this variable.
        private TaskPhase _CurrentTaskPhase = TaskPhase.ExecuteTaskStart;

        //The result of the Task as it is being executed
        private TaskResult theTaskResult = TaskResult.None;


        //The TaskStartReason variable determines why the Task is starting; this is applied to the names of the AMLEvents, e.g. OnTaskStart("0") vs. OnTaskStart("1")
        private TaskStartReason theTaskStartReason = TaskStartReason.Manual;

        //This is for storing runtime information for use in functions and events, when the steps might not exist yet
        private IStep _FunctionStepBeingExecuted = null;

        //This is set to true once we are in the process of exiting the task.  It prevents destroying the final scope.
        private bool TaskIsEnding = false;

        /// <summary>
        /// Retry state of the step in progress. FunctionBlockEntered saves it on the runtime stack
        /// and resets it, and FunctionBlockExited restores it, so a step that calls a task function
        /// keeps its own retry count.
        /// </summary>
        private bool RetryTheStep = false;
        private int RetryCount = 0;
        private int RetryLimit = 0;
        /// <summary>
        /// Set by CompleteStep after a failed step. The next pass through the ExecutingStep phase
        /// clears it and runs the OnStepError task function.
        /// </summary>
        private bool ExecuteOnStepError = false;
        /// <summary>
        /// The task event function now running, or None. ExecuteAMLEvent uses it to refuse nested
        /// events, and CompleteStep uses it to destroy the task when a step inside OnStepError
        /// fails.
        /// </summary>
        private AMLEventType CurrentlyExecutingAMLEvent = AMLEventType.None;
        /// <summary>
        /// Starts as a random folder name. StartTaskExecution replaces it with a folder named after
        /// InstanceId before attachments are written there, and EndTaskExecution deletes that
        /// folder.
        /// </summary>
        private string TempInstanceDataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Set by BreakLoop before it jumps back to the loop step, and cleared by
        /// ExecuteFinishLoop. InBreakLoopState exposes it to the loop action.
        /// </summary>
        private bool InBreakState = false;
        /// <summary>
        /// Set by SetExecutionStep whenever flow is redirected. CompleteStep checks it to skip its
        /// normal _NextStepIndex increment, so a jump is not followed by an extra advance.
        /// StageStep clears it when a step is staged.
        /// </summary>
        private bool ExecutionStepWasChanged = false;
        /// <summary>
        /// The activity runtime executing right now, or null between steps. Stop and
        /// StepTimer_Elapsed act on it.
        /// </summary>
        private ActivityRuntime ar = null;
        private AmlParam _CurrentAmlParam = null;
        /// <summary>
        /// Raw and expanded AML markup of the current step. SetStepError copies both into every
        /// StepError it builds.
        /// </summary>
        private string _CurrentAmlUnresolvedString = string.Empty;
        private string _CurrentAmlResolvedString = string.Empty;
        /// <summary>
        /// Stays at TimeSpan.MinValue until CompleteStep has timed its first step.
        /// </summary>
        private TimeSpan _LastStepExecutionTimeSpan = TimeSpan.MinValue;
        protected bool IsCultureAware = true;
        /// <summary>
        /// Culture settings handed to the variable engine and copied into child contexts by the
        /// parent-context constructor.
        /// </summary>
        protected int LCID = CultureInfo.CurrentCulture.LCID;

        /// <summary>
        /// When non-null, ExecuteStep runs each activity through Dispatcher.Invoke instead of
        /// calling it directly. Child contexts inherit the parent's dispatcher.
        /// </summary>
        public IDispatcher Dispatcher { get; private set; }

        //This indicates if the task was stopped by an Action (stopped by the task, for example)
        public bool IsActionStopCalled { get; private set; }

        //This value indicates if there is a Step on which we're working (this is non-null after we stage a Step for execution)
        public bool StepIsStaged
        {
            get
            {
                return _CurrentStep != null;
            }
        }

        //This attempts to hold a detailed historical record of what the runtime thinks went wrong
        /// <summary>
        /// Holds a list of nested errors that may have been raised by running a task as a subtask
        /// </summary>
        public AutoMate.Interpreter.API.RuntimeErrorStack TaskErrorStack { get; private set; }

		/// <summary>
		/// The error stack of the most recent step error. Null if the last step succeeded.
		/// </summary>
        public AutoMate.Interpreter.API.RuntimeErrorStack ErrorStack
        {
			get
			{
				return _LastStepErrorData.TaskRuntimeErrorStack;
            }
        }

        /// <summary>
        /// Copies the last step's error stack into the task error stack only while the latter has
        /// no items. The first fatal error of a run is therefore the one kept, and because subtasks
        /// share this object, that includes an error raised inside a subtask.
        /// </summary>
        private void ApplyErrorToTaskErrorStack()
        {
            if (_LastStepErrorData.TaskRuntimeErrorStack != null && TaskErrorStack.StackItems.Count == 0)
                TaskErrorStack.Add(_LastStepErrorData.TaskRuntimeErrorStack);
        }

        /// <summary>
        /// Returns the flattened runtime stack.
        /// </summary>
        public System.Collections.Generic.List<AutoMate.Interpreter.API.RuntimeStackItem> TaskStackAsList
        {
			get
			{
				return _RuntimeStack.FlattenedCopy();
			}
		}

        public string ContextId => _ContextId;

        /// <summary>
        /// Generated once per instance, so two contexts running the same task still have different
        /// ids.
        /// </summary>
        private readonly string _ContextId = Guid.NewGuid().ToString();

        /// <summary>
        /// Registers the file on the static logger, so it applies to every context that shares that
        /// logger.
        /// </summary>
        public void AddTaskEventLogFile(string Logfile)
        {
            RuntimeLogger.AddTaskEventsTextLog(Logfile);
        }

        public bool LogExtendedStepInformation
        {
            // Reads and writes a property of the static logger, which is shared by all contexts.
            get { return RuntimeLogger.LogExtendedStepInformation; }
            set { RuntimeLogger.LogExtendedStepInformation = value; }
        }

        public TaskServicePreferencesConstruct RuntimeSettings
        {
            get { return _RuntimeSettings; }
            // A null assignment is replaced by a default preferences object, so this setter never
            // stores null.
            set
            {
                if (value != null)
                    _RuntimeSettings = value;
                else
                    _RuntimeSettings = new TaskServicePreferencesConstruct();
            }
        }

        public RuntimeContextState State
        {
            get { return _CurrentState; }
        }

        public TaskResult FinalTaskResult { get; private set; }

        public StepError LastStepError
        {
            get { return _LastStepErrorData.LastStepError; }
        }

        public bool CanBeStopped { get; set; }

        public TimeSpan PerStepDelay { get; set; }

        public TimeSpan TaskTimeout { get; set; }

        public string ParentTaskName
        {
            // Empty for a top-level task. For a subtask it returns the parent context's task name.
            get { return _ParentContext == null ? string.Empty : _ParentContext.CurrentTaskName; }
        }

        public string ManagedTaskId { get; set; }

        public string InstanceId { get; set; }

        public string CurrentWorkflowName { get; set; }

        public string CurrentWorkflowId { get; set; }

        public string CurrentWorkflowInstanceId { get; set; }

        public string CurrentTransactionId { get; set; }

        public string CurrentAML
        {
            get
            {
                // Only executable steps carry AML. Labels, comments and the state between steps
                // give an empty string.
                if (_CurrentStep != null)
                {
                    var executableStep = _CurrentStep as ExecutableStep;
                    if (executableStep != null)
                        return executableStep.Aml;
                }
                return string.Empty;
            }
        }

        public string EntrypointFunctionName { get; set; }

        public string CurrentFunctionName
        {
            get
            {
                if (_CurrentFunction != null)
                    return _CurrentFunction.Name;
                else
                    return string.Empty;
            }
        }

        public int CurrentStepIndex
        {
            get
            {
                // Zero-based index of the staged step, or -1 between steps, which makes
                // CurrentStepNumber 0 there. A staged step with StepIndex 4 reports step number 5.
                if (_CurrentStep != null)
                    return _CurrentStep.StepIndex;
                else
                    return -1;
            }
        }

        public int CurrentStepNumber
        {
            get { return CurrentStepIndex + 1; }
        }

        public string StepInstanceId
        {
            get
            {
                if (_CurrentStep != null)
                    return _CurrentStep.StepInstanceId;
                else
                    return string.Empty;
            }
        }

        public string CurrentTaskName
        {
            get
            {
                if (_ExecutingTask != null)
                    return _ExecutingTask.Name;
                else
                    return string.Empty;
            }
            // The setter dereferences _ExecutingTask without a check, so ResetExecution must have
            // supplied a task first. The getter returns an empty string when there is no task.
            set
            {
                _ExecutingTask.Name = value;
            }
        }

        public Uri CurrentTaskUri
        {
            // Needs a loaded task. SetStepError reads it for every nonzero error code.
            get { return _ExecutingTask.Uri; }
        }

        public DateTimeOffset TaskExecutionStartTime { get; private set; }

        public DateTimeOffset TaskExecutionEndTime { get; private set; }

        public TimeSpan TaskExecutionTimeSpan
        {
            get
            {
                // Handles three cases. With both times set, it returns the run length; for example
                // 10:00:00 to 10:00:05 gives 5 seconds. With only the start set, it returns the
                // time elapsed so far. With no start, it returns TimeSpan.MinValue, which the
                // constructor and ResetExecution restore.
                if (TaskExecutionStartTime != DateTimeOffset.MinValue && TaskExecutionEndTime != DateTimeOffset.MinValue)
                    return TaskExecutionEndTime - TaskExecutionStartTime;
                else if (TaskExecutionStartTime != DateTimeOffset.MinValue && TaskExecutionEndTime == DateTimeOffset.MinValue)
                    return (DateTimeOffset)DateTime.Now - TaskExecutionStartTime;
                else
                    return TimeSpan.MinValue;
            }
        }

        public TimeSpan LastStepExecutionTimeSpan
        {
            get { return _LastStepExecutionTimeSpan; }
        }

        public string TasksDefaultFolder
        {
            get { return _RuntimeSettings.ManagedTaskFolder; }
        }

        public string AgentId { get; set; }

        public string AgentName { get; set; }

        public string AutoMateLogfile
        {
            get { return _RuntimeSettings.TaskTextLogFile; }
        }

        public string AutoMateVersionString
        {
            get { return "22.1.0.64"; }
        }

        public int FunctionRecursionCounter
        {
            // Reads the static counter, so it counts nested task function calls across all
            // contexts, not just this one.
            get { return AMLFunctionRecursionCounter; }
        }

        /// <summary>
        /// Child-context constructor. It takes the parent's dispatcher and culture, and passes null
        /// settings so preferences are read from the configuration file. It records the parent for
        /// ParentTaskName and for function lookup fallback.
        /// </summary>
        public RuntimeContext(AutoMateInterpreter Interpreter, RuntimeContext ParentContext)
            : this(Interpreter, ParentContext.Dispatcher, null, null, ParentContext.IsCultureAware, ParentContext.LCID)
        {
            _ParentContext = ParentContext;
        }

        public RuntimeContext(AutoMateInterpreter Interpreter, IDispatcher dispatcher, bool isCultureAware, int lcid)
            : this(Interpreter, dispatcher, null, null, isCultureAware, lcid)
        {
        }

        /// <summary>
        /// Builds the context before any task is known: licensing, settings, logger, stacks and the
        /// variable engine. The order matters. A settings file error is only remembered until the
        /// logger exists, and the logger needs _ReadOnlyRuntimeProperties, which wraps this object.
        /// ResetExecution must still be called to supply the task and the plugin runtimes.
        /// </summary>
        public RuntimeContext(
            AutoMateInterpreter Interpreter,
            IDispatcher dispatcher,
            TaskServicePreferencesConstruct theSettings,
            LicenseKeyInfo LicenseToUse,
            bool isCultureAware,
            int lcid,
            bool instanceLogging = false,
            string instanceLoggingFilePath = null
        )
        {
            // The license argument is replaced by the interpreter's license. When that is null,
            // ApplyLicensing fills the static LicenseKey. Otherwise the static is overwritten with
            // it, which changes the key seen by every context.
            LicenseToUse = Interpreter.License;
            if (LicenseToUse == null)
                ApplyLicensing();
            else
                LicenseKey = LicenseToUse;

            IsCultureAware = isCultureAware;
            LCID = lcid;

            // Initialize ErrorInfo
            _LastStepErrorData = new StepErrorData();

            _Interpreter = Interpreter;
            _RootInterpreter = Interpreter;
            _ActionRuntimes = new Dictionary<ActionInfo, ActionRuntime>();
            _ActivityRuntimes = new Dictionary<ActivityInfo, Type>();
            Dispatcher = dispatcher;

            _Pc = null; _CurrentFunction = null;

            string tempFallbackErrorForLogging = string.Empty;
            _RuntimeSettings = new TaskServicePreferencesConstruct();

            // Explicit settings win. Otherwise the configuration file is parsed. A missing or
            // unparsable file leaves the default preferences in place, with a message that is
            // logged once the logger exists.
            if (theSettings != null)
                _RuntimeSettings = theSettings;
            else
            {
                if (System.IO.File.Exists(InfoManager.GetTaskServiceConfigFilePathAndName()))
                    try { _RuntimeSettings = RuntimeSettingsUtilities.RuntimeSettingsFromFile(InfoManager.GetTaskServiceConfigFilePathAndName()); }
                    catch (Exception ex) { tempFallbackErrorForLogging = "Settings XML file at " + InfoManager.GetTaskServiceConfigFilePathAndName() + " exists but could not be loaded or parsed: " + ex.Message; }
                else
                    tempFallbackErrorForLogging = "No settings XML file at " + InfoManager.GetTaskServiceConfigFilePathAndName();
            }

            // Defaults the caller may override before the task starts. StartTaskExecution looks up
            // the function named by EntrypointFunctionName, and the braced GUID in InstanceId also
            // names the temporary attachment folder.
            EntrypointFunctionName = "Main";
            InstanceId = System.Guid.NewGuid().ToString("B");
            // This flag is static on the variable engine type, so the most recently constructed
            // context decides it for all contexts.
            AutoMate.VariableEngine.VariableEngine.AllowSingleQuoteExpressions = _RuntimeSettings.AllowSingleQuoteExpressions;

            _ReadOnlyRuntimeProperties = new ReadOnlyRuntimeProperties(this);

            // The instance logging options are written into the settings before the logger is
            // built. When a logger already exists it is kept, so these options do not reach it.
            _RuntimeSettings.InstanceLogging = instanceLogging;
            _RuntimeSettings.InstanceTextLogFile = instanceLoggingFilePath;
            if (RuntimeLogger == null)
                RuntimeLogger = new RuntimeLogging(_RuntimeSettings, _ReadOnlyRuntimeProperties, RunningFromIDE);

            if (!string.IsNullOrEmpty(tempFallbackErrorForLogging))
                RuntimeLogger.WriteDebugMessage(tempFallbackErrorForLogging);

            TaskExecutionStartTime = DateTimeOffset.MinValue;
            TaskExecutionEndTime = DateTimeOffset.MinValue;

            // Each context gets fresh stacks. StartSubtaskUsingTaskFile later replaces a subtask's
            // runtime and error stacks with the parent's.
            _BlockStack = new Stack<Tuple<IStepBlock, int>>();
            _BlockStatementStack = new Stack<Tuple<IStepBlock, int, int>>();
            _RuntimeStack = new InternalRuntimeStack();
            TaskErrorStack = new RuntimeErrorStack();

            mCallback = new AmActionPluginRuntimeCallback(this);

            // The engine receives this object as both of its callback interfaces, plus the shared
            // step error data and the culture settings. Every handler attached below only forwards
            // to the root interpreter or to ExecuteAMLFunction. They are attached before
            // Initialize, so anything raised during initialisation is already routed.
            _VariableEngine = new AutoMate.VariableEngine.VariableEngine(this, this, _ReadOnlyRuntimeProperties, _LastStepErrorData, IsCultureAware, LCID);

            _VariableEngine.OnVariableCreated += new VariableCreatedHandler(_VariableEngine_OnVariableCreated);
            _VariableEngine.OnStructureCreated += new StructureCreatedHandler(_VariableEngine_OnStructureCreated);
            _VariableEngine.OnSessionCreated += new SessionCreatedHandler(_VariableEngine_OnSessionCreated);
            _VariableEngine.OnDatasetCreated += new DatasetCreatedHandler(_VariableEngine_OnDatasetCreated);
            _VariableEngine.OnCOMObjectCreated += new COMObjectCreatedHandler(_VariableEngine_OnCOMObjectCreated);
            _VariableEngine.OnAssemblyObjectCreated += new AssemblyObjectCreatedHandler(_VariableEngine_OnAssemblyObjectCreated);
            _VariableEngine.OnArrayCreated += new ArrayCreatedHandler(_VariableEngine_OnArrayCreated);
            _VariableEngine.OnClearDebugOutput += new ClearDebugOutputHandler(_VariableEngine_OnClearDebugOutput);
            _VariableEngine.OnWriteToDebugOutput += new WriteToDebugOutputHandler(_VariableEngine_OnWriteToDebugOutput);
            // A task function call inside an expression reaches ExecuteAMLFunction through this
            // event.
            _VariableEngine.OnExecuteAMLFunction += _VariableEngine_OnExecuteAMLFunction;
            _VariableEngine.OnWriteInternalVariableEngineDebugOutputToFile += _VariableEngine_OnWriteInternalVariableEngineDebugOutputToFile;
            _VariableEngine.Initialize();

            // Pushes this context's session dictionary to the front of the shared list; Shutdown
            // pops it again.
            m_ActionSessionsList.Insert(0, new Dictionary<string, Dictionary<string, IDisposable>>());

            // Starts in a no-error state with code 0. LastStepError is therefore never null, and
            // no task Uri is needed yet.
            ResetStepError();
        }

        /// <summary>
        /// Fills the static LicenseKey, creating the shared COM wrapper on first use. In agent
        /// (BPA) mode the key is restored from a file, and any failure is rethrown as a plain
        /// Exception with a fixed message. Otherwise the key info is read directly. The elapsed
        /// time is written to debug output.
        /// </summary>
        private void ApplyLicensing()
        {
            // License
            Stopwatch watch = Stopwatch.StartNew();
            Debug.WriteLine("RuntimeContext is validating license...");

            if (LicenseManager == null)
                LicenseManager = new LicensingManagerCOMWrapper();

            if (InfoManager.IsBPA)
            {
                try
                {
                    LicenseManager.RestoreAgentKeyFromFile(ref LicenseKey);
                }
                catch
                {
                    throw new Exception("Application of agent license has failed.");
                }
            }
            else
            {
                LicenseManager.GetLicenseKeyInfo(ref LicenseKey);
            }

            Debug.WriteLine("RuntimeContext has finished validating license ( " + watch.Elapsed.TotalSeconds.ToString() + "s)");
        }

        /// <summary>
        /// Error code 0 marks success. SetStepError then clears TaskRuntimeErrorStack, which is why
        /// ErrorStack is null after a good step.
        /// </summary>
        private void ResetStepError()
        {
            SetStepError(Resources.Interpreter.R.LastStepWasOkayErrorText, 0);
        }

        /// <summary>
        /// Stores the error first, then raises StepError on the root interpreter with the stored
        /// text and code, so listeners see exactly what LastStepError holds.
        /// </summary>
        private void SetAndRaiseStepError(string ErrorText, int ErrorCode)
        {
            SetStepError(ErrorText, ErrorCode);
            _RootInterpreter.RaiseStepError(LastStepError.ErrorText, LastStepError.ErrorCode);
        }

        private void SetAndRaiseStepError(string ErrorText)
        {
            SetStepError(ErrorText);
            _RootInterpreter.RaiseStepError(LastStepError.ErrorText, LastStepError.ErrorCode);
        }

        /// <summary>
        /// 59999 is the code for errors that arrive with only a message. CompleteStep uses the same
        /// code for unhandled critical errors.
        /// </summary>
        private void SetStepError(string ErrorText)
        {
            SetStepError(ErrorText, 59999);
        }

        /// <summary>
        /// Builds a StepError snapshot of the parent task, task, function, raw and expanded AML,
        /// and one-based step number at the moment of the call. A zero code clears the error stack.
        /// Any other code builds a RuntimeErrorStack from _RuntimeStack.FlattenedCopy() and,
        /// outside the IDE, writes the text to GlobalStepExecutionOutputLog. The nonzero path reads
        /// CurrentTaskUri and so needs a loaded task.
        /// </summary>
        private void SetStepError(string ErrorText, int ErrorCode)
        {
            string tmpUnresolvedAMLString = string.Empty;
            string tmpResolvedAMLString = string.Empty;

            if (!string.IsNullOrEmpty(_CurrentAmlUnresolvedString))
                tmpUnresolvedAMLString = _CurrentAmlUnresolvedString;

            if (!string.IsNullOrEmpty(_CurrentAmlResolvedString))
                tmpResolvedAMLString = _CurrentAmlResolvedString;

            StepError lastStepErrorInfo =
                new StepError(
                    ErrorText,
                    ErrorCode,
                    ParentTaskName,
                    CurrentTaskName,
                    CurrentFunctionName,
                    tmpUnresolvedAMLString,
                    tmpResolvedAMLString,
                    CurrentStepNumber
                );

            _LastStepErrorData.UpdateStepError(lastStepErrorInfo);

            if (ErrorCode == 0)
                _LastStepErrorData.TaskRuntimeErrorStack = null;
            else
            {
                _LastStepErrorData.TaskRuntimeErrorStack =
                        new RuntimeErrorStack(_LastStepErrorData.LastStepError.ErrorText, _LastStepErrorData.LastStepError.ErrorCode, _RuntimeStack.FlattenedCopy());

                if (!RunningFromIDE)
                    GlobalStepExecutionOutputLog.Write(
                        ManagedTaskId,
                        InstanceId,
                        CurrentTaskName,
                        CurrentTaskUri.ToString(),
                        CurrentFunctionName,
                        CurrentStepNumber,
                        ErrorText
                        );
            }
        }

        /// <summary>
        /// Publishes trigger data as variables named AMTrigger.&lt;key&gt;; for example, the key
        /// File becomes AMTrigger.File. Each assignment is tried on its own, and a failing one is
        /// skipped silently so the remaining keys are still set.
        /// </summary>
        internal void SetTriggerVariableValues(Dictionary<string, string> TriggerParameters)
        {
            foreach (KeyValuePair<string, string> var in TriggerParameters)
            {
                try
                {
                    _VariableEngine.SetVariableValue("AMTrigger." + var.Key, var.Value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Calls a task function by name with already evaluated arguments. It looks the function up
        /// in this task and, if it is absent, in the parent context chain with allowPrivate false.
        /// At the top of the chain an unknown name throws NotImplementedException. The call is
        /// synchronous: the function block is entered, parameters are created as variables, and the
        /// interpreter's StartSubExecution runs the body until FunctionBlockExited marks the
        /// context FunctionCompleted.
        /// </summary>
        public void ExecuteAMLFunction(string functionName, List<object> arguments, bool allowPrivate)
        {
            var function = _ExecutingTask.GetFunction(functionName);

            if (function != null)
            {
                bool didEnterBlock = false;
                bool didEnterFunction = false;
                try
                {
                    // Incremented before the limit test and decremented in finally, so the counter
                    // stays balanced even when the call throws.
                    ++AMLFunctionRecursionCounter;

                    if (AMLFunctionRecursionCounter >= AML_FUNCTION_RECURSION_LIMIT)
                    {
                        throw new StackOverflowRuntimeStateException();
                    }

                    // A definition with a required parameter after an optional one is rejected
                    // before any argument is bound.
                    if (!function.ParameterOrderIsValid)
                        throw new Exception("Invalid function definition (required argument found after optional argument");

                    // The argument count must lie between the required count and the declared
                    // count. With 2 required of 3 declared, 2 or 3 arguments are accepted, and 1
                    // or 4 throw.
                    if (arguments.Count >= function.RequiredParameterCount && arguments.Count <= function.Parameters.Count)
                    {
                        // Entering the block pushes a runtime stack frame and, for any function
                        // other than main, a new local scope, so the parameters created below land
                        // in the function's scope.
                        EnterFunctionExecutionBlock(function);
                        didEnterFunction = true;
                        for (var i = 0; i < function.Parameters.Count; ++i)
                        {
                            var fparams = new VariableCatalogEntryParameters { IsFunctionParameter = true, };
                            var prop = function.Parameters[i];

                            // Reads as (i past both the required count and the argument count) or
                            // (the argument is Missing). Short-circuiting means arguments[i] is
                            // never read past the end. Example: 1 required of 3 declared with
                            // arguments [5] binds 5 at i = 0, and i = 1 and 2 take their defaults.
                            // Defaults are only created for plain Variable parameters, so omitted
                            // parameters of other kinds stay undefined.
                            if (i >= function.RequiredParameterCount && i >= arguments.Count || arguments[i] is Missing)
                            {
                                if (prop.Type == AMVariableType.Variable)
                                    _VariableEngine.CreateVariable(prop.Name, prop.DefaultValue);
                            }
                            else
                            {
                                var argument = arguments[i];
                                if (prop.Type == AMVariableType.Variable)
                                    _VariableEngine.CreateVariable(prop.Name, argument, fparams);
                                else if (prop.Type == AMVariableType.Dataset)
                                {
                                    // A dataset argument may be a raw DataSet or the engine's
                                    // dynamic dataset wrapper, in which case its hosted DataSet is
                                    // used. Anything else is rejected.
                                    switch (argument)
                                    {
                                        case DataSet set:
                                            _VariableEngine.CreateDataset(prop.Name, set);
                                            break;

                                        case AutoMateDatasetDynamicObject dataset:
                                            _VariableEngine.CreateDataset(prop.Name, dataset.GetHostedDataset());
                                            break;

                                        default:
                                            throw new Exception("Invalid parameter");
                                    }
                                }
                                else if (prop.Type == AMVariableType.Array)
                                {
                                    // An array argument may be a CLR array or the dynamic array
                                    // wrapper converted to Array. Either way, the result of
                                    // CopyGeneralArray is stored under the parameter name, not the
                                    // argument itself.
                                    if (argument is Array || argument is AutoMateArrayDynamicObject)
                                    {
                                        Array array;
                                        if (argument is AutoMateArrayDynamicObject autoMateArray)
                                        {
                                            array = (Array)autoMateArray.ToType(typeof(Array), null);
                                        } else
                                            array = (Array)argument;
                                        var copy = AutoMate.VariableEngine.VariableEngine.CopyGeneralArray(array);
                                        _VariableEngine.CreateArray(prop.Name, copy);
                                    }
                                    else
                                        throw new Exception("Invalid parameter");
                                }
                                // Should this really be an allowable option??
                                else if (prop.Type == AMVariableType.AssemblyObject)
                                {
                                    _VariableEngine.CreateAssemblyReferenceVariable(prop.Name, argument, fparams);
                                }
                                else if (prop.Type == AMVariableType.COMObject)
                                {
                                    // A null COM argument is accepted. A non-null one must have
                                    // System.__ComObject, the runtime's COM wrapper type, as its
                                    // base type.
                                    if (argument != null && argument.GetType().BaseType?.FullName != "System.__ComObject")
                                        throw new Exception("Invalid parameter");

                                    _VariableEngine.CreateCOMObjectVariable(prop.Name, argument, fparams);
                                }
                            }
                        }
                        // Clearing the current step makes the next Step() call stage the
                        // function's first step instead of completing the caller's step.
                        _CurrentStep = null;
                        // The flag is true only while StartSubExecution runs. It tells the catch
                        // block whether UnregisterRuntimeContext has to be called.
                        didEnterBlock = true;
                        _Interpreter.StartSubExecution(this);
                        didEnterBlock = false;
                    }
                    else
                        throw new Exception(
                            $"Invalid number of parameters ({function.RequiredParameterCount} arguments required, actual {arguments.Count})");

                    // FunctionBlockExited leaves the state at FunctionCompleted. Returning to
                    // Ready lets StageStep's loop, which runs only while Ready, carry on with the
                    // caller.
                    if (State == RuntimeContextState.FunctionCompleted)
                        _CurrentState = RuntimeContextState.Ready;
                }
                catch (Exception)
                {
                    // A failure while the body ran unregisters from the interpreter. A failure
                    // while binding arguments pops the block pushed by EnterFunctionExecutionBlock
                    // and calls FunctionBlockExited, which removes the frame and the local scope
                    // before the exception is rethrown.
                    if (didEnterBlock)
                    {
                        _Interpreter.UnregisterRuntimeContext();
                    }
                    // If binding an argument threw, the function block is left again, so the
                    // caller goes on in its own block and scope.
                    else if (didEnterFunction)
                    {
                        var itm = _BlockStack.Pop();
                        _CurrentBlock = itm.Item1;
                        _NextStepIndex = itm.Item2 + 1;
                        FunctionBlockExited(function);
                        _CurrentState = RuntimeContextState.Ready;
                    }
                    throw;
                }
                finally
                {
                    --AMLFunctionRecursionCounter;
                }
            }
            else if (_ParentContext != null)
                _ParentContext.ExecuteAMLFunction(functionName, arguments, false);
            else
                throw new NotImplementedException();
        }

        private void _VariableEngine_OnWriteInternalVariableEngineDebugOutputToFile(object sender, WriteInternalVariableEngineDebugOutputToFileArgs args)
        {
            if (!RunningFromIDE)
                ApplicationDebugLog.Write(args.Text, EntrySeverity.Normal, "VariableEngine");
        }

        private void _VariableEngine_OnExecuteAMLFunction(string FunctionName, List<object> Arguments)
        {
            ExecuteAMLFunction(FunctionName, Arguments, true);
        }

        /// <summary>
        /// Every variable engine event is passed on to the root interpreter, so a subtask's
        /// variables and debug output reach the same listeners as the parent's.
        /// </summary>
        private void _VariableEngine_OnWriteToDebugOutput(object sender, WriteToDebugOutputArgs args)
        {
            _RootInterpreter.RaiseWriteToDebugOutput(args.Text);
        }

        private void _VariableEngine_OnClearDebugOutput(object sender, ClearDebugOutputArgs args)
        {
            _RootInterpreter.RaiseClearDebugOutput();
        }

        private void _VariableEngine_OnArrayCreated(object sender, ArrayCreatedArgs args)
        {
            _RootInterpreter.RaiseArrayCreated(args.VariableProperties, args.Bounds);
        }

        private void _VariableEngine_OnAssemblyObjectCreated(object sender, AssemblyObjectCreatedArgs args)
        {
            _RootInterpreter.RaiseAssemblyObjectCreated(args.VariableProperties);
        }

        private void _VariableEngine_OnCOMObjectCreated(object sender, COMObjectCreatedArgs args)
        {
            _RootInterpreter.RaiseCOMObjectCreated(args.VariableProperties);
        }

        private void _VariableEngine_OnDatasetCreated(object sender, DatasetCreatedArgs args)
        {
            _RootInterpreter.RaiseDatasetCreated(args.VariableProperties, args.ColumnNames);
        }

        private void _VariableEngine_OnSessionCreated(object sender, SessionCreatedArgs args)
        {
            _RootInterpreter.RaiseSessionCreated(args.VariableProperties);
        }

        private void _VariableEngine_OnStructureCreated(object sender, StructureCreatedArgs args)
        {
            _RootInterpreter.RaiseStructureCreated(args.VariableProperties, args.FieldNames);
        }

        private void _VariableEngine_OnVariableCreated(object sender, VariableCreatedArgs args)
        {
            _RootInterpreter.RaiseVariableCreated(args.VariableProperties);
        }

        internal void UpdateProgress(int iPercentage)
        {
            _RootInterpreter.RaiseProgressChanged(iPercentage);
        }

        internal void WriteToWindowsEventLogFromAction(string Message, AutoMateLogMsgType MessageType)
        {
            RuntimeLogger.LogMessage(Message, MessageType, RuntimeLogging.TargetLog.WindowsEventLog);
        }

        /// <summary>
        /// Maps the action's message type onto the output log type, with Outline and unknown values
        /// becoming Verbose. The message is raised on the root interpreter and, outside the IDE,
        /// also written to the global step log. Messages that arrive after an abort, a stop by
        /// action or an error end are dropped, because EndTaskExecution sets IsActionStopCalled.
        /// </summary>
        internal void LogMessageFromAction(string Message, AutoMateLogMsgType MessageType)
        {
            if (!IsActionStopCalled)
            {
                OutputLogEventType theMessageType;

                switch (MessageType)
                {
                    case AutoMateLogMsgType.Information:
                        theMessageType = OutputLogEventType.Information;
                        break;
                    case AutoMateLogMsgType.Warning:
                        theMessageType = OutputLogEventType.Warning;
                        break;
                    case AutoMateLogMsgType.Error:
                        theMessageType = OutputLogEventType.Error;
                        break;
                    case AutoMateLogMsgType.Success:
                        theMessageType = OutputLogEventType.Success;
                        break;
                    case AutoMateLogMsgType.Outline:
                        theMessageType = OutputLogEventType.Verbose;
                        break;
                    default:
                        theMessageType = OutputLogEventType.Verbose;
                        break;
                }

                _RootInterpreter.RaiseWriteToOutputLog(Message, theMessageType);

                if (!RunningFromIDE)
                    GlobalStepExecutionOutputLog.Write(
                        ManagedTaskId,
                        InstanceId,
                        CurrentTaskName,
                        CurrentTaskUri.LocalPath,
                        CurrentFunctionName,
                        CurrentStepNumber,
                        Message
                        );
            }
        }

        /// <summary>
        /// Uses the same gating as LogMessageFromAction, but the message goes to the logger's
        /// system event channel instead of the output log.
        /// </summary>
        internal void LogSystemMessageFromAction(string Message, AutoMateLogMsgType MessageType)
        {
            if (!IsActionStopCalled)
            {
                RuntimeLogger.SystemEvent(MessageType, Message);

                if (!RunningFromIDE)
                    GlobalStepExecutionOutputLog.Write(
                        ManagedTaskId,
                        InstanceId,
                        CurrentTaskName,
                        CurrentTaskUri.LocalPath,
                        CurrentFunctionName,
                        CurrentStepNumber,
                        Message
                        );
            }
        }

        /// <summary>
        /// A step counts as an Else when its action tag, or its activity id if one is present, is
        /// amelse in any letter case.
        /// </summary>
        private bool IsElseStep(ExecutableStep step)
        {
            return step.AmlParameters.ActionTag.ToLower() == "amelse" ||
                    (step.AmlParameters.ActivityId != null && step.AmlParameters.ActivityId.ToLower() == "amelse");
        }

        /// <summary>
        /// Records the position of the statement now starting. With a staged step, that is the
        /// step's parent block and index. With no staged step, the current block itself is treated
        /// as the statement: its index in its parent is stored, and _NextStepIndex is reset to 0 to
        /// start the block. The current function nesting depth is stored as the third item.
        /// </summary>
        private void PushBlockStatementPushItem()
        {
            if (_CurrentStep == null)
            {
                _BlockStatementStack.Push(new Tuple<IStepBlock, int, int>(_CurrentBlock.Parent, _CurrentBlock.Parent.Steps.IndexOf(_CurrentBlock), AMLFunctionRecursionCounter));
                _NextStepIndex = 0;
            }
            else
            {
                _BlockStatementStack.Push(new Tuple<IStepBlock, int, int>(_CurrentStep.Parent, _CurrentStepIndex, AMLFunctionRecursionCounter));
            }
        }

        /// <summary>
        /// The If step is a block that StageStep has already entered, so _CurrentBlock is the If
        /// body and its last step is the closer. When the condition holds, _NextStepIndex stays 0
        /// and the body runs. Otherwise the body is scanned for the first enabled Else, stopping
        /// before the last step.
        /// </summary>
        public void ExecuteIfStatement(bool AsTrue)
        {
            ValidateCurrentBlockIsClosed();
            
            // Put the If action on the block statement stack.
            PushBlockStatementPushItem();

            // If not AsTrue, find next Else statement and set execution step to it if found.
            if (!AsTrue)
            {
                // Example with body [a, b, Else, c, EndIf]: a false test finds Else at 2,
                // SetExecutionStep sets _NextStepIndex to 2, and the loop's increment makes it 3.
                // So c runs next and the Else action itself is skipped. With body [a, b, EndIf]
                // nothing is found, and the scan leaves the index at 2, the EndIf.
                bool found = false;

                // Find the next Else action for execution.
                while (_NextStepIndex < _CurrentBlock.Steps.Count - 1 && !found)
                {
                    IStep step = _CurrentBlock.Steps[_NextStepIndex];
                    if (step is ExecutableStep && !((ExecutableStep)step).IsDisabled)
                    {
                        if (IsElseStep((ExecutableStep)step))
                        {
                            SetExecutionStep(_CurrentBlock, _NextStepIndex);
                            found = true;
                        }
                    }
                    ++_NextStepIndex;
                }
            }
        }

        /// <summary>
        /// An Else is only reached by running the true branch to its end, so execution jumps to the
        /// block's last step, the EndIf. The open If must be the innermost statement.
        /// </summary>
        public void ExecuteElseStatement()
        {
            if (!IsStatementOnTopOfStack("amif"))
                throw new ExpectingBlockStarterRuntimeStateException("amif");

            SetExecutionStepBlockEnd();
        }

        /// <summary>
        /// Closes the innermost statement, which must be an If.
        /// </summary>
        public void ExecuteEndIfStatement()
        {
            if (!PopBlockStatementFromStack("amif"))
                throw new ExpectingBlockStarterRuntimeStateException("amif");
        }

        /// <summary>
        /// Like If, this runs inside the Select Case block that has already been entered. It scans
        /// enabled amcase steps, expands each CONSTANT and compares it with Value exactly. The
        /// first match wins and stops the scan, and a case without CONSTANT is remembered as the
        /// default. Example: Value B with cases A at 0, default at 1 and B at 2 goes to 2, and Z
        /// goes to 1. With neither a match nor a default, execution jumps to the block's last step.
        /// Value itself is not expanded here.
        /// </summary>
        public void ExecuteSwitchStatement(string Value)
        {
            int CaseIndex = -1;
            int DefaultIndex = -1;

            // Need to add the select case action to the block statement stack.
            ValidateCurrentBlockIsClosed();
            
            PushBlockStatementPushItem();

            // Index of the next step to begin searching for case statements from.
            var CaseSearchIndex = _NextStepIndex++;

            // Find step index of first case block that matches
            // or an index to a default case block.
            while (CaseSearchIndex < _CurrentBlock.Steps.Count && CaseIndex == -1)
            {
                IStep step = _CurrentBlock.Steps[CaseSearchIndex];

                if (step is ExecutableStep &&
                    !((ExecutableStep)step).IsDisabled &&
                    (
                    (((ExecutableStep)step).AmlParameters.ActivityId != null && ((ExecutableStep)step).AmlParameters.ActivityId.ToLower() == "amcase")
                    || ((ExecutableStep)step).AmlParameters.ActionTag.ToLower() == "amcase"
                    )
                   )
                {
                    var param = ((ExecutableStep)step).AmlParameters;
                    if (param.Has("CONSTANT".ToLower()))
                    {
                        string CaseValue = Expand(param.GetString("CONSTANT".ToLower()));

                        if (CaseValue == Value)
                        {
                            CaseIndex = CaseSearchIndex;
                        }
                    }
                    else // Default case.
                    {
                        DefaultIndex = CaseSearchIndex;
                    }
                }
                ++CaseSearchIndex;
            }

            if (CaseIndex > -1)
            {
                SetExecutionStep(_CurrentBlock, CaseIndex);
            }
            else if (DefaultIndex > -1)
            {
                SetExecutionStep(_CurrentBlock, DefaultIndex);
            }
            else
            {
                SetExecutionStepBlockEnd();
            }
        }

        /// <summary>
        /// True when any open statement, not only the innermost one, is a Select Case.
        /// </summary>
        public bool IsInSwitchStatement()
        {
            return FindBlockStatementStackContainingActionName("amselectcase") != null;
        }

        /// <summary>
        /// Jumps to the last step of the innermost statement's block, which must be a Select Case.
        /// With an empty statement stack nothing happens.
        /// </summary>
        public void ExecuteEndCaseStatement()
        {
            if (_BlockStatementStack.Count > 0)
            {
                var itm = _BlockStatementStack.Peek();

                var selectCaseBlock = itm.Item1.Steps[itm.Item2] as ExecutableBlock;
                if (selectCaseBlock != null && selectCaseBlock.ElementName.ToLower() == "amselectcase")
                    SetExecutionStep(selectCaseBlock, selectCaseBlock.Steps.Count - 1);
                else
                    throw new ExpectingBlockStarterRuntimeStateException("amselectcase");
            }
        }

        public void ExecuteEndSwitchStatement()
        {
            if (!PopBlockStatementFromStack("amselectcase"))
                throw new ExpectingBlockStarterRuntimeStateException("amselectcase");
        }

        /// <summary>
        /// The loop step runs again on every iteration, because EndLoop jumps back to it. The first
        /// run pushes a statement entry. Later runs find that the innermost entry points at this
        /// same step and return AlreadyStarted without pushing again. Only the innermost entry is
        /// compared.
        /// </summary>
        public StartLoopResult ExecuteStartLoop()
        {
            ValidateCurrentBlockIsClosed();
            StartLoopResult startLoopResult = StartLoopResult.Success;

            // Check for first call.
            if (_BlockStatementStack.Count > 0)
            {
                var itm = _BlockStatementStack.Peek();

                // Is this the first call of the loop?
                if (_CurrentStep.Parent == itm.Item1 && _CurrentStepIndex == itm.Item2)
                    startLoopResult = StartLoopResult.AlreadyStarted;
            }

            // Add item to the stack if first.
            if (startLoopResult == StartLoopResult.Success)
            {
                PushBlockStatementPushItem();
            }
            return startLoopResult;
        }

        public bool InBreakLoopState()
        {
            return InBreakState;
        }

        public void ExecuteEndLoop()
        {
            EndLoop();
        }

        public void ExecuteBreakLoop()
        {
            BreakLoop();
        }

        /// <summary>
        /// Pops the innermost Loop and sets the next index to Steps.Count, past the current block's
        /// last step, so StageStep leaves the block next. It also clears the break flag.
        /// </summary>
        public void ExecuteFinishLoop()
        {
            if (PopBlockStatementFromStack("amloop"))
            {
                SetExecutionStep(_CurrentBlock, _CurrentBlock.Steps.Count); // Move execution past loop end action.
                InBreakState = false;
            }
            else
                throw new ExpectingBlockStarterRuntimeStateException("amloop");
        }

        public void ReturnFromTaskFunctionViaAMAction()
        {
            _VariableEngine.SetFunctionResultValue(null);
        }

        /// <summary>
        /// Both value-returning forms store the result first, then check it against the current
        /// function's declared return type and throw if it does not fit.
        /// </summary>
        public void ReturnFromTaskFunctionWithExpressionViaAMAction(string Value)
        {
            _VariableEngine.SetFunctionResultValue(Value);
            ValidateTaskFunctionReturnType(_CurrentFunction.ReturnType);
        }

        public void ReturnFromTaskFunctionWithVariableViaAMAction(string VariableName)
        {
            _VariableEngine.SetFunctionResultUsingVariable(VariableName);
            ValidateTaskFunctionReturnType(_CurrentFunction.ReturnType);
        }

        /// <summary>
        /// Void requires a null result, and for any other type a null result passes. Otherwise:
        /// Variable needs a value type or a string, so 5 passes and a DataSet fails; Array needs a
        /// CLR array or the dynamic array wrapper; Dataset needs the engine's dataset catalog or
        /// wrapper; Structure needs a VariableCatalog; COMObject needs a COM type; AssemblyObject
        /// needs a reference type. Session always fails.
        /// </summary>
        private void ValidateTaskFunctionReturnType(AMVariableType ExpectedReturnType)
        {
            var obj = _VariableEngine.GetFunctionResultVariableObj();
            var validated = true;

            if (ExpectedReturnType == AMVariableType.Void && obj != null)
                validated = false;
            else if (obj != null)
            {
                var type = obj.GetType();

                switch (ExpectedReturnType)
                {
                    case AMVariableType.Void:
                        break;
                    case AMVariableType.Variable:
                        if (!type.IsValueType && !string.Equals(type.Name, "String", StringComparison.InvariantCultureIgnoreCase))
                                validated = false;
                        break;
                    case AMVariableType.Array:
                        if (!type.IsArray && !(obj is AutoMateArrayDynamicObject))
                            validated = false;
                        break;
                    case AMVariableType.Dataset:
                        if (!(obj is DatasetVariableCatalog) && !(obj is AutoMateDatasetDynamicObject))
                            validated = false;
                        break;
                    case AMVariableType.Session:
                        validated = false;
                        break;
                    case AMVariableType.Structure:
                        if (!(obj is VariableCatalog))
                            validated = false;
                        break;
                    case AMVariableType.COMObject:
                        if (!type.IsCOMObject)
                            validated = false;
                        break;
                    case AMVariableType.AssemblyObject:
                        if (type.IsValueType)
                            validated = false;
                        break;
                }
            }

            if (!validated)
                throw new Exception($"Invalid type returned from function (expected type {ExpectedReturnType.ToString()})");
        }

        /// <summary>
        /// Finds the task file for a managed task id in the default ATL file, then runs it as a
        /// subtask through StartSubtaskUsingTaskFile.
        /// </summary>
        public TaskResult StartSubtaskUsingId(string ManagedTaskId, string Password, out string SubtaskErrorText, out int SubtaskErrorCode, out int SubtaskErrorLine)
        {
            string theTaskFile = AtlFileInterrogator.GetTaskFilePathFromTaskId(InfoManager.GetDefaultATLFilePathAndName(), ManagedTaskId);
            return StartSubtaskUsingTaskFile(theTaskFile, Password, out SubtaskErrorText, out SubtaskErrorCode, out SubtaskErrorLine);
        }

        /// <summary>
        /// Same lookup, but by managed task path. It is not supported in agent (BPA) mode, where it
        /// throws before any lookup.
        /// </summary>
        public TaskResult StartSubtaskUsingManagedTaskName(string ManagedTaskName, string Password, out string SubtaskErrorText, out int SubtaskErrorCode, out int SubtaskErrorLine)
        {
            if (InfoManager.IsBPA)
                throw new ActionIsNotSupportedRuntimeStateException("");

            string theTaskFile = AtlFileInterrogator.GetTaskFilePathFromTaskPath(InfoManager.GetDefaultATLFilePathAndName(), ManagedTaskName);
            return StartSubtaskUsingTaskFile(theTaskFile, Password, out SubtaskErrorText, out SubtaskErrorCode, out SubtaskErrorLine);
        }

        /// <summary>
        /// Runs another task to completion inside this one and returns its result. A new context is
        /// created with this one as parent, entries are injected, the runtime and error stacks are
        /// shared, and the root interpreter runs the subtask. The finally block shuts the subtask
        /// down, unregisters it and announces that this task has resumed. On a failed subtask, the
        /// out values carry its error with a zero-based line.
        /// </summary>
        public TaskResult StartSubtaskUsingTaskFile(string AMLFile, string Password, out string SubtaskErrorText, out int SubtaskErrorCode, out int SubtaskErrorLine)
        {
            TaskResult theResult = TaskResult.Success;
            SubtaskErrorText = string.Empty;
            SubtaskErrorLine = -1;
            SubtaskErrorCode = 0;
            RuntimeContext subtaskRuntime = null;

            try
            {
                // The factory builds the subtask context with this context as parent. Task-scope
                // entries are filtered below, while trigger-scope entries are injected without any
                // filter.
                subtaskRuntime = RuntimeContextFactory.CreateRuntimeContext(AMLFile, Password, _Interpreter._theRuntime._RootInterpreter, _Pc, this);

                // Inject variables into subtask.
                foreach (VariableCatalogEntry entry in _VariableEngine.GetVariablesInScope(AutoMateVariableScopeType.Task))
                {
                    // Add the variable to the subtask variable engine.
                    if (entry.Properties.IsInjectableToOtherScopes || (entry.Properties.VariableType == AutoMateVariableType.Function && entry.Properties.PublicToSubtasks))
                    {
                        // Only injectable entries and functions public to subtasks get here. A
                        // variable or function that the subtask declares itself under the same
                        // name, compared case-insensitively, is not overwritten.
                        if (entry.Properties.VariableType != AutoMateVariableType.Function)
                        {
                            if (!subtaskRuntime._ExecutingTask.Variables.Any(v => string.Compare(v.Name, entry.Properties.Name, true) == 0))
                                subtaskRuntime._VariableEngine.InjectCatalogEntryIntoScope(entry, AutoMateVariableScopeType.Task, true);

                        }
                        else
                        {
                            if (!subtaskRuntime._ExecutingTask.Functions.Any(v => string.Compare(v.Name, entry.Properties.Name, true) == 0))
                                subtaskRuntime._VariableEngine.InjectCatalogEntryIntoScope(entry, AutoMateVariableScopeType.Task, false);
                        }
                    }
                }

                // Inject Trigger info variable.
                foreach (VariableCatalogEntry entry in _VariableEngine.GetVariablesInScope(AutoMateVariableScopeType.Trigger))
                {
                    // Add the variable to the subtask variable engine.
                    subtaskRuntime._VariableEngine.InjectCatalogEntryIntoScope(entry, AutoMateVariableScopeType.Trigger, false);
                }

                // Send the stack and error info to the subtask
                subtaskRuntime._RuntimeStack = _RuntimeStack;
                // Together with the runtime stack assigned just above, this shares the error stack
                // too. A failure inside the subtask is therefore recorded on the parent's stacks,
                // with the subtask's frames on top of the parent's.
                subtaskRuntime.TaskErrorStack = TaskErrorStack;

                // Set the root interpreters so that step events, and write output events are handled in
                // this tasks root interpreter.
                _Interpreter._theRuntime._RootInterpreter.RegisterRuntimeContext(subtaskRuntime);

                // Let the logger use the subtask runtime's properties.
                // (We do this before and after since data might be lost otherwise)
                RuntimeLogger.UpdateRuntimeProperties(new ReadOnlyRuntimeProperties(subtaskRuntime));

                // Raises the subtask start, then runs the subtask through StartSubExecution(null).
                // The result is read right after that call returns.
                _Interpreter._theRuntime._RootInterpreter.RaiseSubtaskStarted(TaskInterpreterState.Executing);
                _Interpreter._theRuntime._RootInterpreter.StartSubExecution(null);

                // Reset the logger back to our values.
                RuntimeLogger.UpdateRuntimeProperties(new ReadOnlyRuntimeProperties(this));

                theResult = subtaskRuntime.FinalTaskResult;
                if (theResult != TaskResult.Success)
                {
                    if (subtaskRuntime.ErrorStack != null)
                    {
                        SubtaskErrorText = subtaskRuntime.ErrorStack.ErrorText;
                        SubtaskErrorCode = subtaskRuntime.ErrorStack.ErrorCode;
                        if (subtaskRuntime.ErrorStack.StackItems.Count > 0)
                            SubtaskErrorLine = subtaskRuntime.ErrorStack.StackItems[0].StepNumber - 1;
                    }
                    else if (theResult == TaskResult.Failure && subtaskRuntime.TaskErrorStack != null)
                    {
                        SubtaskErrorText = subtaskRuntime.TaskErrorStack.ErrorText;
                        SubtaskErrorCode = subtaskRuntime.TaskErrorStack.ErrorCode;
                        if (subtaskRuntime.TaskErrorStack.StackItems.Count > 0)
                            SubtaskErrorLine = subtaskRuntime.TaskErrorStack.StackItems[0].StepNumber - 1;
                    }
                }
            }
            catch (Exception ex)
            {
                //Detect if the Task file is a legacy AML file, and modify exception message accordingly.
                string exceptionMessage = ex.Message;
                // If the file exists, its first 15 bytes are read into a 25-byte zeroed buffer and
                // decoded as UTF-8. When the upper-cased text contains <AM, the error is replaced
                // with the legacy-subtask message. Any read failure keeps the original error.
                if (File.Exists(AMLFile))
                {
                    try
                    {
                        using (FileStream fs = FileUtilities.Open(AMLFile, FileMode.Open))
                        {
                            byte[] b = new byte[25];
                            fs.Read(b, 0, 15);
                            string valueToAnalyze = Encoding.UTF8.GetString(b);
                            if (valueToAnalyze.ToUpper().Contains("<AM"))
                            {
                                exceptionMessage = Resources.Interpreter.R.LegacySubtask;
                                ex = new Exception(exceptionMessage);
                            }
                        }
                    }
                    catch
                    {
                        // Just in case file is encrypted.
                    }
                }

                // The out values are set for the failure, but the exception is rethrown
                // afterwards, so callers get the exception rather than a return value.
                theResult = TaskResult.Destroyed;
                SubtaskErrorText = exceptionMessage;
                SubtaskErrorCode = 0;
                SubtaskErrorLine = -1;
                throw ex;
            }
            finally
            {
                // Shutdown comes before unregistering, and all three calls only happen if the
                // subtask was created; a failure inside CreateRuntimeContext skips them.
                if (subtaskRuntime != null)
                {
                    // IMPORTANT TO CALL SHUTDOWN AFTER THE FINISHING ABOVE. (IMPORTANT)
                    subtaskRuntime.Shutdown();

                    _Interpreter._theRuntime._RootInterpreter.UnregisterRuntimeContext();

                    // Tell the part of the runtime that *called* this runtime that execution
                    // is being resumed (notifying them of any intermittent changes...working folder for example)
                    _RootInterpreter.RaiseTaskResumedFromSubtask();
                }
            }

            return theResult;
        }

        /// <summary>
        /// Releases the variable engine and drops the front session dictionary. That dictionary is
        /// this context's only if contexts end in reverse order of creation.
        /// </summary>
        public void Shutdown()
        {
            _VariableEngine.Shutdown();
            m_ActionSessionsList.RemoveAt(0);
        }

        /// <summary>
        /// Each SubTaskInterpreter handler passes its sender and arguments unchanged to the root
        /// interpreter's Raise method of the same event.
        /// </summary>
        private void SubTaskInterpreter_OnTaskResumedFromSubtask(object sender, EventArguments.TaskResumedFromSubtaskArgs args)
        {
            _RootInterpreter.RaiseTaskResumedFromSubtask(sender, args);
        }

        private void SubTaskInterpreter_OnSubtaskEnded(object sender, EventArguments.SubtaskEndedArgs args)
        {
            _RootInterpreter.RaiseSubtaskEnded(sender, args);
        }

        private void SubTaskInterpreter_OnSubtaskStarted(object sender, EventArguments.SubtaskStartedArgs args)
        {
            _RootInterpreter.RaiseSubtaskStarted(sender, args);
        }

        private void SubTaskInterpreter_OnWriteToDebugOutput(object sender, EventArguments.WriteToDebugOutputArgs args)
        {
            _RootInterpreter.RaiseWriteToDebugOutput(sender, args);
        }

        private void SubTaskInterpreter_OnClearDebugOutput(object sender, EventArguments.ClearDebugOutputArgs args)
        {
            _RootInterpreter.RaiseClearDebugOutput(sender, args);
        }

        private void SubTaskInterpreter_OnSessionCreated(object sender, EventArguments.SessionCreatedArgs args)
        {
            _RootInterpreter.RaiseSessionCreated(sender, args);
        }

        private void SubTaskInterpreter_OnCOMObjectCreated(object sender, EventArguments.COMObjectCreatedArgs args)
        {
            _RootInterpreter.RaiseCOMObjectCreated(sender, args);
        }

        private void SubTaskInterpreter_OnAssemblyObjectCreated(object sender, EventArguments.AssemblyObjectCreatedArgs args)
        {
            _RootInterpreter.RaiseAssemblyObjectCreated(sender, args);
        }

        private void SubTaskInterpreter_OnStructureCreated(object sender, EventArguments.StructureCreatedArgs args)
        {
            _RootInterpreter.RaiseStructureCreated(sender, args);
        }

        private void SubTaskInterpreter_OnArrayCreated(object sender, EventArguments.ArrayCreatedArgs args)
        {
            _RootInterpreter.RaiseArrayCreated(sender, args);
        }

        private void SubTaskInterpreter_OnDatasetCreated(object sender, EventArguments.DatasetCreatedArgs args)
        {
            _RootInterpreter.RaiseDatasetCreated(sender, args);
        }

        private void SubTaskInterpreter_OnVariableCreated(object sender, EventArguments.VariableCreatedArgs args)
        {
            _RootInterpreter.RaiseVariableCreated(sender, args);
        }

        private void SubTaskInterpreter_OnTaskStateChanged(object sender, EventArguments.TaskStateChangedArgs args)
        {
            _RootInterpreter.RaiseTaskStateChanged(sender, args);
        }

        private void SubTaskInterpreter_OnStepError(object sender, EventArguments.StepErrorArgs args)
        {
            _RootInterpreter.RaiseStepError(sender, args);
        }

        private void SubTaskInterpreter_OnProgressChanged(object sender, EventArguments.ProgressChangedArgs args)
        {
            _RootInterpreter.RaiseProgressChanged(sender, args);
        }

        private void SubTaskInterpreter_OnWriteToOutputLog(object sender, EventArguments.WriteToOutputLogArgs args)
        {
            _RootInterpreter.RaiseWriteToOutputLog(sender, args);
        }

        private void SubTaskInterpreter_OnTaskFunctionResumed(object sender, EventArguments.TaskFunctionResumedArgs args)
        {
            _RootInterpreter.RaiseTaskFunctionResumed(sender, args);
        }

        private void SubTaskInterpreter_OnTaskFunctionEnded(object sender, EventArguments.TaskFunctionEndedArgs args)
        {
            _RootInterpreter.RaiseTaskFunctionEnded(sender, args);
        }

        private void SubTaskInterpreter_OnTaskFunctionStarted(object sender, EventArguments.TaskFunctionStartedArgs args)
        {
            _RootInterpreter.RaiseTaskFunctionStarted(sender, args);
        }

        private void SubTaskInterpreter_OnTaskEnded(object sender, EventArguments.TaskEndedArgs args)
        {
            _RootInterpreter.RaiseTaskEnded(sender, args);
        }

        private void SubTaskInterpreter_OnTaskStarted(object sender, EventArguments.TaskStartedArgs args)
        {
            _RootInterpreter.RaiseTaskStarted(sender, args);
        }

        private void SubTaskInterpreter_OnStepEnded(object sender, EventArguments.StepEndedArgs args)
        {
            _RootInterpreter.RaiseStepEnded(sender, args);
        }

        private void SubTaskInterpreter_OnStepStarted(object sender, EventArguments.StepStartedArgs args)
        {
            _RootInterpreter.RaiseStepStarted(sender, args);
        }

        /// <summary>
        /// Stack.ToList lists entries from top to bottom, so this returns the innermost open
        /// statement whose step is a block with the given element name in any letter case, or null.
        /// Example: with an outer Loop holding an inner If, a search for amloop passes the If and
        /// returns the Loop.
        /// </summary>
        private Tuple<IStepBlock, int, int> FindBlockStatementStackContainingActionName(string ActionName)
        {
            Tuple<IStepBlock, int, int> foundItem = null;

            if (_BlockStatementStack.Count > 0)
            {
                // Need to cloen the stack to prevent exceptions being thrown from the interpreter.
                var stkClone = _BlockStatementStack.ToList();

                foreach (Tuple<IStepBlock, int, int> itm in stkClone)
                {
                    var againstStep = itm.Item1.Steps[itm.Item2] as ExecutableBlock;

                    if (againstStep != null && againstStep.ElementName.ToLower() == ActionName.ToLower())
                    {
                        foundItem = itm;
                        break;
                    }
                }
            }
            return foundItem;
        }

        /// <summary>
        /// Checks that the block whose start step is now running ends with its own closer. If the
        /// current step is not a block element, nothing is checked. A last step that is an enabled
        /// nested block with no activity id is accepted. Otherwise the last step must have the same
        /// action tag as the running block element, activity id end, and be enabled; an amif block,
        /// for example, needs amif with activity end. A current block whose last step is not
        /// executable also throws.
        /// </summary>
        private void ValidateCurrentBlockIsClosed()
        {
            var stepsInCurrentBlock = _CurrentBlock.LastStep as ExecutableStep;
            var currentExecutableStep = _CurrentStep as ExecutableBlock;

            // Check that the current block has a last executable step and the current executable step is an block element.
            if (stepsInCurrentBlock != null && currentExecutableStep != null)
            {
                // If the last item isn't a block closer, then throw an error.
                var currentAmlParam = AmPluginComponent.CreateParam(stepsInCurrentBlock.Aml);

                // check to see if it's an ExecutableBlock, if it is, check to see if it has an activityId to determine if it's a block closer.
                if (stepsInCurrentBlock is ExecutableBlock && currentAmlParam.ActivityId == null && !stepsInCurrentBlock.IsDisabled)
                    return;

                if (!(currentAmlParam.ActionTag.ToLower() == currentExecutableStep.ElementName.ToLower() && currentAmlParam.ActivityId.ToLower() == "end") || stepsInCurrentBlock.IsDisabled)
                    throw new ExpectingBlockCloserRuntimeStateException(currentExecutableStep.ElementName);
            }
            else if (stepsInCurrentBlock == null)
            {
                AmlParam currentAmlParam = AmPluginComponent.CreateParam(currentExecutableStep.Aml);
                throw new ExpectingBlockCloserRuntimeStateException(currentExecutableStep.ElementName);
            }
        }

        /// <summary>
        /// Looks only at the innermost statement and compares its block element name in any letter
        /// case. An empty stack gives false.
        /// </summary>
        private bool IsStatementOnTopOfStack(string ActionName)
        {
            var found = false;

            if (_BlockStatementStack.Count > 0)
            {
                var itm = _BlockStatementStack.Peek();
                var againstStep = itm.Item1.Steps[itm.Item2] as ExecutableBlock;

                if (againstStep != null)
                {
                    if (againstStep.ElementName.ToLower() == ActionName.ToLower())
                        found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Pops the innermost statement only when it has the given name, and reports whether it
        /// did. Callers turn false into ExpectingBlockStarterRuntimeStateException.
        /// </summary>
        private bool PopBlockStatementFromStack(string ActionName)
        {
            bool poppedOne = false;

            if (IsStatementOnTopOfStack(ActionName))
            {
                _BlockStatementStack.Pop();
                poppedOne = true;
            }

            return poppedOne;
        }

        // Syntax isn't checked...be careful!
        private Label FindLabel(IStepBlock WithinBlock, string labelName, out int withinBlockIndex)
        {
            // Depth-first search through nested blocks, matching label names case-insensitively.
            // withinBlockIndex ends up as the label's index inside its own parent block, not
            // inside WithinBlock, which is why GotoLabel pairs it with l.Parent. A nested block
            // that lacks the label resets the index to -1, and the scan continues.
            Label found = null;

            withinBlockIndex = -1;

            for (int scanner = 0; scanner < WithinBlock.Steps.Count && found == null; ++scanner)
            {
                var step = WithinBlock.Steps[scanner];
                if (step is Label && String.Equals(((Label)step).Name, labelName, StringComparison.InvariantCultureIgnoreCase))
                {
                    found = (Label)step;
                    withinBlockIndex = scanner;
                }
                else if (step is IStepBlock)
                    found = FindLabel((IStepBlock)step, labelName, out withinBlockIndex);
            }

            return found;
        } //FindLabel

        /// <summary>
        /// Same depth-first search, but by one-based step number against the zero-based StepIndex,
        /// so step 7 matches StepIndex 6. A block step is tested before its children.
        /// </summary>
        private IStep FindStepByStepNumber(IStepBlock WithinBlock, int StepNumber, out int withinBlockIndex)
        {
            IStep found = null;

            withinBlockIndex = -1;

            for (int scanner = 0; scanner < WithinBlock.Steps.Count && found == null; ++scanner)
            {
                var step = WithinBlock.Steps[scanner];
                if (step.StepIndex == StepNumber - 1)
                {
                    found = (IStep)step;
                    withinBlockIndex = scanner;
                }
                else if (step is IStepBlock)
                    found = FindStepByStepNumber((IStepBlock)step, StepNumber, out withinBlockIndex);
            }

            return found;
        }

        //This makes the task go to a label
        public void GotoLabel(string labelName)
        {
            // The label name is expanded first, so it may come from a variable. The search covers
            // only the current function, so labels in other functions are not found. A disabled
            // label throws its own error type.
            var withinBlockIndex = -1;
            labelName = Expand(labelName);
            Label l = FindLabel(_CurrentFunction, labelName, out withinBlockIndex);

            if (l != null)
            {
                if (!l.IsDisabled)
                {
                    SetExecutionStep(l.Parent, withinBlockIndex);
                }
                else
                {
                    throw new DisableLabelOrStepNumberRuntimeStateException(labelName);
                }
            }
            else
                throw new NoSuchLabelOrStepNumberRuntimeStateException(labelName);
        } //GotoLabel

        /// <summary>
        /// Despite its name, the argument is a one-based step number, passed on to
        /// FindStepByStepNumber as is.
        /// </summary>
        public void GotoStepIndex(int stepIndex)
        {
            var withinBlockIndex = -1;
            var step = FindStepByStepNumber(_CurrentFunction, stepIndex, out withinBlockIndex);

            if (step != null)
                SetExecutionStep(step.Parent, withinBlockIndex);
            else
                throw new NoSuchLabelOrStepNumberRuntimeStateException(stepIndex.ToString());
        }

        /// <summary>
        /// Once a loop is known to be open, the break flag is set and execution returns to the loop
        /// step, whose action can read InBreakLoopState.
        /// </summary>
        public void BreakLoop()
        {
            // The reason this is here is to ensure that the "Loop" is present and this
            // isn't the last action in a block without the preceding Loop action.
            // If the block stack is empty, and the flow isn't valid, we'll throw here.
            if (FindBlockStatementStackContainingActionName("amloop") != null)
            {
                InBreakState = true;
                EndLoop();
            }
            else
                throw new ExpectingBlockStarterRuntimeStateException("amloop");
        }

        /// <summary>
        /// Jumps back to the innermost open loop's step, unwinding any blocks entered since, so the
        /// loop action runs again.
        /// </summary>
        public void EndLoop()
        {
            var itm = FindBlockStatementStackContainingActionName("amloop");
            if (itm != null)
                SetExecutionStep(itm.Item1, itm.Item2);
            else
                throw new ExpectingBlockStarterRuntimeStateException("amloop");
        }

        /// <summary>
        /// Function calls pass ForCurrentStepIndex true. The calling step has not advanced yet, so
        /// one is subtracted, and leaving the function resumes at the calling step, which
        /// CompleteStep then moves past.
        /// </summary>
        private void EnterFunctionExecutionBlock(IStepBlock block)
        {
            EnterExecutionBlock(block, true);
        }

        private void EnterBlock(IStepBlock block)
        {
            EnterExecutionBlock(block, false);
        }

        /// <summary>
        /// Saves the return position and makes the given block current. If the top of _BlockStack
        /// already records the current block at _NextStepIndex, nothing is pushed and no function
        /// start is announced. Ordinary blocks store the index of their own step, so leaving them
        /// resumes at the next step. Functions store one less: a call from step index 4 stores 3,
        /// returns to 4, and CompleteStep advances to 5. Only ordinary blocks get _NextStep set to
        /// their first step.
        /// </summary>
        private bool EnterExecutionBlock(IStepBlock block, bool ForCurrentStepIndex)
        {
            bool goOn = true;
            if (_BlockStack.Count > 0)
            {
                Tuple<IStepBlock, int> peek = _BlockStack.Peek();
                if (_CurrentBlock == peek.Item1 && _NextStepIndex == peek.Item2)
                    goOn = false;
            }

            // Maintain step stack
            if (goOn)
            {
                var stepCounter = _NextStepIndex;

                if (ForCurrentStepIndex)
                    --stepCounter;

                _BlockStack.Push(new Tuple<IStepBlock, int>(_CurrentBlock, stepCounter));
            }

            _CurrentBlock = block;
            _NextStepIndex = 0;
            _NextStep = null;

            if (goOn && block is Function)
            {
                Function theFunction = _CurrentBlock as Function;
                FunctionBlockEntered(theFunction);

                // Raise the task function started event.
                _RootInterpreter.RaiseTaskFunctionStarted(CurrentTaskName, CurrentTaskUri, theFunction.Name);
            }

            if (!ForCurrentStepIndex)
            {
                if (block.Steps.Count > 0)
                    _NextStep = block.Steps[0];
            }

            return goOn;
        }

        /// <summary>
        /// Makes the function current and pushes a frame holding the caller's task, function, step
        /// number, retry state, phase and executing step; FunctionBlockExited restores that frame.
        /// The function then starts in MainExecutionBlock with its retries reset.
        /// </summary>
        private void FunctionBlockEntered(Function theFunction)
        {
            _CurrentFunction = theFunction;

            _RuntimeStack.Items.Push
            (
                new InternalRuntimeStackItem(
                    CurrentTaskName,
                    CurrentTaskUri,
                    CurrentFunctionName,
                    CurrentStepNumber,
                    RetryTheStep,
                    RetryCount,
                    RetryLimit,
                    (int)_CurrentTaskPhase,
                    _FunctionStepBeingExecuted
                )
            );

            _CurrentTaskPhase = TaskPhase.MainExecutionBlock;
            RetryTheStep = false;
            RetryCount = 0;

            // Only invoke a new variable scope if we aren't the main function.  If we are the main function,
            // then the runtime handles this.
            // The reason is because if we called InvokeNewLocalVariableScope for the function, then it would override STEP scope after
            // calling amSetVariable and we needed to keep it for FUNCTION scope so the user could return from the function with amReturn.
            // To fix, we call the Local after amSetVariable, and we don't invoke a new Local scope here if this is the MainFunction.
            if (theFunction != _MainFunction)
                _VariableEngine.InvokeNewLocalVariableScope(theFunction.Name);
        }

        /// <summary>
        /// Undoes FunctionBlockEntered. It announces the end with the index of the last executed
        /// step, drops the local scope unless the main function is ending with the task, and pops
        /// the caller's frame to restore retry state, executing step and phase. It then finds the
        /// current function by walking up from _CurrentBlock to the nearest Function. If frames
        /// remain, the caller is announced as resumed. The state becomes FunctionCompleted, which
        /// ends StageStep's loop.
        /// </summary>
        private void FunctionBlockExited(Function theFunction)
        {
            int functionStepBeingExecuted = -1;

            if (_FunctionStepBeingExecuted != null)
            {
                functionStepBeingExecuted = _FunctionStepBeingExecuted.StepIndex;
            }

            // Raise the task function ended event.
            _RootInterpreter.RaiseTaskFunctionEnded(theFunction, functionStepBeingExecuted);

            // Only destroy the scope here IF we're not ending the main task function.  If we're ending it, the runtime destroys the scope when it's done ending the task.
            // (please refer to the comment in FunctionBlockEntered)
            if (!TaskIsEnding || theFunction != _MainFunction)
                _VariableEngine.RevokeNewLocalVariableScope();

            InternalRuntimeStackItem retrievedTrace = null;
            _RuntimeStack.Items.TryPop(out retrievedTrace);
            if (retrievedTrace != null)
            {
                RetryTheStep = retrievedTrace.Retrying;
                RetryCount = retrievedTrace.RetryCount;
                RetryLimit = retrievedTrace.RetryLimit;
                if (retrievedTrace.StepBeingExecuted != null)
                    _FunctionStepBeingExecuted = retrievedTrace.StepBeingExecuted;

                if (_FunctionStepBeingExecuted != null)
                {
                    functionStepBeingExecuted = _FunctionStepBeingExecuted.StepIndex;
                }

                _CurrentTaskPhase = (TaskPhase)retrievedTrace.phase;
            }

            if (_CurrentBlock is Function)
            {
                _CurrentFunction = _CurrentBlock as Function;
            }
            else
            {
                var b = _CurrentBlock;
                while (b != null && !(b is Function))
                {
                    b = b.Parent;
                }

                _CurrentFunction = b as Function;
            }

            if (_RuntimeStack.Items.Count > 0)
            {
                InternalRuntimeStackItem item = null;
                _RuntimeStack.Items.TryPeek(out item);

                if (item != null)
                    _RootInterpreter.RaiseTaskFunctionResumed(item.TaskName, item.TaskFile, item.TaskFunctionName, functionStepBeingExecuted);
            }

            _CurrentState = RuntimeContextState.FunctionCompleted;
        }

        /// <summary>
        /// Targets the current block's last step, which is its closer.
        /// </summary>
        private void SetExecutionStepBlockEnd()
        {
            SetExecutionStep(_CurrentBlock, _CurrentBlock.Steps.Count - 1);
        }

        //theBlock = the one in which we'll end up executing
        //stepIndexInBlock = the index of the step within theBlock that we'll execute
        private void SetExecutionStep(IStepBlock theBlock, int stepIndexInBlock)
        {
            // Moves execution to stepIndexInBlock of theBlock and marks the flow as redirected.
            // Within the current block, only the index changes. A block already on _BlockStack is
            // reached by popping outward, and the statement entries of the blocks left behind are
            // dropped. A block not on the stack is treated as lying inside the current block and
            // is entered level by level.
            ExecutionStepWasChanged = true;

		    if (theBlock == _CurrentBlock)
		    {
			    _CurrentBlock = theBlock;
			    _NextStepIndex = stepIndexInBlock;
		    }
		    else
		    {
			    int currentStepNumber = _CurrentStep?.StepIndex ?? -1;
			    IStep nextStepQuery = theBlock.Steps[stepIndexInBlock];
			    int destinationStepNumber = nextStepQuery.StepIndex;

			    bool foundOnStack = false;

			    var clone = _BlockStack.ToList();

			    foreach (var item in clone)
				    if (item.Item1 == theBlock)
				    {
					    foundOnStack = true;
					    break;
				    }

			    if (foundOnStack)
			    {
				    // Each pop restores the enclosing block at the position after the step that
				    // had opened the block being left. The loop stops at theBlock.
				    while (_BlockStack.Count > 0 && _CurrentBlock != null && _CurrentBlock != theBlock)
				    {
					    var itm = _BlockStack.Pop();
					    _CurrentBlock = itm.Item1;
					    _NextStepIndex = itm.Item2 + 1;
				    }

				    // Adjust the loop/if statement block stacks. Need to clone for enumeration changes.
				    if (_BlockStatementStack.ToList().Any(t => t.Item1 == theBlock))
				    {
					    // Statement entries that belong to the left inner blocks are popped until
					    // the innermost remaining entry belongs to theBlock. Statements opened in
					    // blocks further out stay on the stack.
					    var item = _BlockStatementStack.Peek();
					    //if we find anything on the way, pop it
					    while (item.Item1 != theBlock)
					    {
						    _BlockStatementStack.Pop();
						    item = _BlockStatementStack.Peek();
					    }
				    }

					// A jump may not empty the block stack or leave no current block. Where
					// Debug.Assert is compiled out, the explicit check still throws.
					Debug.Assert(_BlockStack.Count > 0 && _CurrentBlock != null);
					if (_BlockStack.Count == 0 || _CurrentBlock == null)
						throw new CorruptedBlockStackRuntimeStateException();

				    _NextStepIndex = stepIndexInBlock;
			    }
			    else
			    {
				    // If Step is not on our stack, we have to go through the whole blocks above and add them to the stack.
				    Stack<IStepBlock> myStack = new Stack<IStepBlock>();
				    // Collects the chain from theBlock up to the current block, pushing innermost
				    // first so the outermost ends up on top. If the walk never meets the current
				    // block, b reaches null and the chain holds every ancestor of theBlock.
				    var b = theBlock;

				    while (b != null && _CurrentBlock != b)
				    {
					    var s = _BlockStack.Peek();
					    myStack.Push(b);
					    b = b.Parent;
				    }

				    if (myStack.Count > 0)
				    {
					    try
					    {
						    //In this case, _CurrentBlock is on the stack, so we need to find it's index
						    var x = myStack.Peek();
						    // The outermost block of the chain is a step of the current block, and
						    // its index there is the position that block is entered from.
						    _NextStepIndex = _CurrentBlock.Steps.IndexOf(x);
					    }
					    catch
					    {
						    // This exception may occur when we're trying to go to label out of a subblock of a subtask
						    // or label in the main task, while we are in a subblock of this task.

						    // We have two options: resume the code after the label, or the main function code after the subblock.

						    // We are going to resume after the subblock (we don't really have another option).
						    //Move subtask stack items to the end
						    while (!(_BlockStack.Peek().Item1 is Function))
						    {
							    _BlockStack.Pop();
						    }

						    if (myStack.Peek() is Function)
						    {
							    myStack.Pop();
						    }

						    try
						    {
							    _NextStepIndex = _BlockStack.Peek().Item1.Steps.IndexOf(myStack.Peek());
						    }
						    catch (Exception)
						    {
							    _NextStepIndex = 0;
						    }
					    }

					    //Move stack items down to where they should be
					    while (myStack.Count > 0)
					    {
						    // Enters the chain from the outside in. Each EnterBlock resets
						    // _NextStepIndex to 0, and the assignment below then sets the target
						    // index.
						    _CurrentBlock = myStack.Pop(); EnterBlock(_CurrentBlock);
					    }
				    }

				    _NextStepIndex = stepIndexInBlock;
			    }
		    }

        }

        /// <summary>
        /// Throws when the action's license component is inactive, so a false return only means the
        /// activity is not available in this product suite. Outside agent (BPA) mode it needs the
        /// Console flag; inside it, the Agent flag. Example: an activity flagged Agent only returns
        /// false in console mode, and ExecuteStep then reports it as not supported.
        /// </summary>
        private bool IsActivityLicensed(ActivityInfo activity)
        {
            if (LicenseKey.IsComponentActive(activity.Action.GetMetadata().LicenseId) == false)
                throw new ActionIsNotLicensedRuntimeStateException(activity.Action.Name);

            // Need to check if environment agent/console is supported
            ActivityMetadataAttribute attribute = activity.GetMetadata();
            bool isSupported = ((attribute.SupportedSuite & ExecutionSuite.Console) == ExecutionSuite.Console && !InfoManager.IsBPA) ||
                ((attribute.SupportedSuite & ExecutionSuite.Agent) == ExecutionSuite.Agent && InfoManager.IsBPA);

            return isSupported;
        }

        /// <summary>
        /// Runs one executable step. Failures during execution become StepResults, and failures of
        /// the lookups before that throw, which CompleteStep turns into a critical task error. The
        /// activity is resolved through the plugin coordinator and checked for a loaded runtime
        /// type and a license. Its parameters are expanded when the activity asks for it, and a new
        /// activity runtime is created and executed. A successful step clears the step error, while
        /// failures have already set it.
        /// </summary>
        private StepResult ExecuteStep(ExecutableStep step)
        {
            bool isActionDefined = false;

            //This is the default result
            StepResult theStepResult = StepResult.FailureOutOfTryCatch;
            AmlParam aml = null;

            aml = step.AmlParameters;

            _CurrentAmlUnresolvedString = aml.Markup;
            _CurrentAmlResolvedString = string.Empty;

            //Find the Activity Info for the acitvity Id that is specified and put it in the ActivityInfo property
            var activityInfo = _Pc.GetActivityInfo(aml, ref isActionDefined);
            // A null lookup with isActionDefined true means the action exists but this activity
            // does not. Otherwise the action itself is unknown.
            if (activityInfo == null)
            {
                if (isActionDefined)
                    throw new NoSuchActivityRuntimeStateException(aml.ActionTag, aml.ActivityId);
                else
                    throw new NoSuchActionRuntimeStateException(aml.ActionTag);
            }

            aml.Activity = activityInfo;
            aml.ApplyActivityConstraints(null);

            //Make sure that we could actually create an activity...
            if (!_ActivityRuntimes.ContainsKey(activityInfo))
                throw new NoSuchActivityRuntimeStateException(activityInfo.Action.Name, activityInfo.Title);

            if (!IsActivityLicensed(activityInfo))
                throw new ActionIsNotSupportedRuntimeStateException(activityInfo.Action.Name);

            // Look at the attribute of the activity to see if we have to expand the runtime variables.
            var activityAttr = (ActivityAttribute) aml.Activity.GetType().GetCustomAttributes(typeof (ActivityAttribute), false).FirstOrDefault();

            _CurrentAmlParam = aml;

            // An amvariable step with activity return makes this method report ReturnFromTask once
            // it has executed successfully.
            bool isReturnAction = _CurrentAmlParam.ActionTag.ToLower() == "amvariable" && _CurrentAmlParam.ActivityId.ToLower() == "return";

            //Special case for amComputer log_off...we need to shutdown the logger first in case we log anything after the fact
            //could also happen if a script returns immediately after logging off...
            bool isLogOff = _CurrentAmlParam.ActionTag.ToLower() == "amcomputer" && _CurrentAmlParam.ActivityId.ToLower() == "log_off";

            try
            {
                // The shared counter only changes under the lock, and the finally block undoes the
                // increment whatever the outcome. The limit is tested again after expansion,
                // because expressions can call task functions whose steps nest further.
                lock (StepRecursionLock)
                    StepRecursionCounter++;

                if (StepRecursionCounter >= STEP_RECURSION_LIMIT)
                {
                    throw new StackOverflowRuntimeStateException();
                }

                // Only activities whose attribute asks for it receive an expanded copy of their
                // parameters. The others receive the raw AML.
                if (activityAttr.ExpandRuntimeAttributes)
                    _CurrentAmlParam = Expand(aml);

                //Instantiate the runtime we need to use to execute this Step, fill in the blanks as it were
                ar = (ActivityRuntime) Activator.CreateInstance(_ActivityRuntimes[activityInfo]);
                // A new activity runtime is created for each step and wired to the shared runtime
                // of its action.
                ar.Action = _ActionRuntimes[activityInfo.Action];
                ar.Info = activityInfo;

                // In case we are executing another task we need to resolve the new variables now since the
                // context will be different to develop a copy of aml with the fully resolved names.
                // Variable Engine will throw an exception if it can't find the variable until the context is set.
                _CurrentAmlResolvedString = _CurrentAmlParam.MarkupNoCDATA;

                if (StepRecursionCounter >= STEP_RECURSION_LIMIT)
                {
                    throw new StackOverflowRuntimeStateException();
                }

                if (isLogOff)
                {
                    RuntimeLogger.Shutdown();
                }

                //tell the runtime we're executing our ActivityInfo...
                if (Dispatcher != null)
                {
                    // With a dispatcher present, the Execute call goes through Dispatcher.Invoke.
                    Dispatcher.Invoke(() => ar.Execute(_CurrentAmlParam));
                }
                else
                {
                    ar.Execute(_CurrentAmlParam);
                }

                if (isReturnAction)
                {
                    theStepResult = StepResult.ReturnFromTask;
                }
                else
                {
                    theStepResult = StepResult.Success;
                }
            }
            catch (AmAbortException)
            {
                // An abort becomes a timeout failure when the interpreter has timed out, and a
                // plain abort otherwise.
                if (_Interpreter.HasTimedOut)
                {
                    theStepResult = StepResult.FailureOutOfTryCatch;
                    SetStepError(Resources.Interpreter.R.TimeoutTaskErrorAfterTooLong);
                }
                else
                {
                    theStepResult = StepResult.EndTaskAborted;
                }
            }
            catch (AmStopException)
            {
                theStepResult = StepResult.EndTaskStopped;
            }
            catch (EndTaskFromActionRuntimeStateException ex)
            {
                // An action that ends the task chooses an error (with its own text and code), a
                // stop by action, or an abort.
                if (ex.IsError)
                {
                    SetStepError(ex.Description, ex.ErrorCode);
                    theStepResult = StepResult.EndTaskErrorOutOfTryCatch;
                }
                else if (ex.IsStop)
                {
                    theStepResult = StepResult.EndTaskStoppedByAction;
                }
                else
                {
                    theStepResult = StepResult.EndTaskAborted;
                }
            }
            catch (RuntimeStateException ex)
            {
                // Coded errors are filtered through the step's error code list, so a code the step
                // ignores counts as success.
                theStepResult = SetStepResultFromErrorCode(aml, ex.Description, ex.ErrorCode);
            }
            catch (AutoMateException ex)
            {
                theStepResult = SetStepResultFromErrorCode(aml, ex.Message, ex.Code);
            }
            catch (VariableEngineGeneralException ex)
            {
                theStepResult = SetStepResultFromErrorCode(aml, ex.Message, ex.Code);
            }
            catch (Exception ex)
            {
                theStepResult = StepResult.FailureOutOfTryCatch;
                // This is the English message of an aborted thread, which is how the timeout
                // worker in CompleteStep surfaces here. It is reported as a step timeout.
                if (ex.Message.Equals("Thread was being aborted."))
                {
                    SetStepError(Resources.Interpreter.R.TimeoutStepErrorAfterTooLong);
                }
                else
                {
                    SetStepError(ex.Message);
                }
            }
            finally
            {
                ar = null;
                lock (StepRecursionLock)
                    StepRecursionCounter--;
            }

            // Reset the error values if step was successful.  Logging on or logging off cauases the error to be lost when
            // it is saved into a local variable.  Here were just loose the non-user created error variables and return;
            if ((theStepResult == StepResult.Success || theStepResult == StepResult.ReturnFromTask) && State != RuntimeContextState.Completed)
                ResetStepError();

            return theStepResult;
        }

        /// <summary>
        /// Returns FailureOutOfTryCatch, with the error stored, when IsStepError accepts the code.
        /// Returns Success when the step's list filters the code out.
        /// </summary>
        private StepResult SetStepResultFromErrorCode(AmlParam aml, string Message, int Code)
        {
            var theResult = StepResult.None;

            if (IsStepError(aml, Code))
            {
                SetStepError(Message, Code);
                theResult = StepResult.FailureOutOfTryCatch;
            }
            else
                theResult = StepResult.Success;

            return theResult;
        }

        //Code is the error code for the error...it evaluates the specific step against the proposed error code and determines
        //if the error is valid or not.
        public bool IsStepError(int Code)
        {
            // Uses the parameters of the most recently executed step, so before the first step it
            // throws.
            if (_CurrentAmlParam != null)
                return IsStepError(_CurrentAmlParam, Code);
            else
                throw new Exception("No current AmlParam");
        }

        /// <summary>
        /// Decides from the step's error code list. With no list and no exclusions, every code is
        /// an error. With an inclusive list {5, 7}, 5 is an error and 9 is ignored. With an
        /// exclusive list {5, 7}, 5 is ignored and 9 is an error. An empty list marked as
        /// exclusions matches no branch, so no code is an error.
        /// </summary>
        private bool IsStepError(AmlParam aml, int Code)
        {
            if (aml.ErrorCodes.Count == 0 && aml.ErrorCodesAreExclusions == false)
                // default...no list is defined
                return true;
            else if (aml.ErrorCodes.Count > 0 && aml.ErrorCodesAreExclusions == false && aml.ErrorCodes.Contains(Code) == true)
                //list defined, it's inclusive, we can error
                return true;
            else if (aml.ErrorCodes.Count > 0 && aml.ErrorCodesAreExclusions == true && aml.ErrorCodes.Contains(Code) == false)
                //list defined, it's exclusive, but we can't error
                return true;
            // no? let's not error...
            else return false;
        }

        /// <summary>
        /// Rebuilds both runtime tables from every library the coordinator lists. ResetExecution
        /// calls it only when the coordinator changes.
        /// </summary>
        private void LoadRuntimes(IPluginCoordinator pc)
        {
            _ActivityRuntimes.Clear();
            _ActionRuntimes.Clear();

            foreach (var file in pc.GetLibraries())
                LoadRuntimeLibrary(pc.GetRuntimeLibraryPath(file), pc);
        }

        /// <summary>
        /// Loads one runtime assembly; a load failure is written to debug output and the library is
        /// skipped. Action runtimes are collected first so activity runtimes can reuse them, and an
        /// activity whose action has no runtime gets a GenericActionRuntime. When two types serve
        /// the same action or activity, the first one loaded stays.
        /// </summary>
        private void LoadRuntimeLibrary(string path, IPluginCoordinator pc)
        {
            Assembly rtAssembly = null;
            Type[] types = null;

            try
            {
                rtAssembly = Assembly.LoadFile(path);
                types = rtAssembly.GetExportedTypes();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Cannot load \"" + path + "\": " + ex.Message);
                return;
            }

            var rtActivityCandidates = new List<Type>();

            foreach (var type in types)
            {
                if (type.IsSubclassOf(typeof(ActionRuntime)))
                {
                    var attr = (ActionRuntimeAttribute)type.GetCustomAttributes(typeof(ActionRuntimeAttribute), false).FirstOrDefault();

                    if (attr != null && attr.Executes != null)
                    {
                        var actIn = pc.GetActionInstance(attr.Executes);
                        if (actIn != null)
                        {
                            // A new action runtime instance receives the ActionInfo and this
                            // context as its Runtime before it is stored.
                            if (_ActionRuntimes.ContainsKey(actIn) == false)
                            {
                                ActionRuntime inst = (ActionRuntime)Activator.CreateInstance(type);
                                inst.Info = actIn;
                                inst.Runtime = this;

                                _ActionRuntimes.Add(actIn, inst);
                                Debug.WriteLine("Found runtime: " + type.Name);
                            }
                            else
                                Debug.WriteLine("Runtime \"" + type + "\" already loaded");
                        }
                    }
                }
                else if (type.IsSubclassOf(typeof(ActivityRuntime)))
                    rtActivityCandidates.Add(type);
            } //foreach type

            foreach (var type in rtActivityCandidates)
            {
                var attr = (ActivityRuntimeAttribute)type.GetCustomAttributes(typeof(ActivityRuntimeAttribute), false).FirstOrDefault();

                if (attr == null)
                    continue;   // not a valid type

                var activityType = attr.Executes;
                var attrOfExecutedActivity =
                    (ActivityAttribute)activityType.GetCustomAttributes(typeof(ActivityAttribute), false).FirstOrDefault();

                var actIn = pc.GetActivityInstance(activityType);
                if (actIn == null || _ActivityRuntimes.ContainsKey(actIn))
                    continue;           // already loaded

                if (_ActionRuntimes.ContainsKey(actIn.Action) == false)
                {
                    var runtime = new GenericActionRuntime();
                    runtime.Info = actIn.Action;
                    runtime.Runtime = this;
                    _ActionRuntimes.Add(actIn.Action, runtime);
                }

                _ActivityRuntimes.Add(actIn, type);
            } // foreach type
        } // LoadActionRuntime

        /// <summary>
        /// Evaluates the value as an AutoMate expression through the variable engine.
        /// </summary>
        public string Expand(string value)
        {
            return _VariableEngine.EvaluateAutoMateExpression(value);
        }

        /// <summary>
        /// Returns an expanded clone and leaves p unchanged. Parameters whose names start with AM_
        /// in any case are copied raw, so settings such as AM_RETRY and AM_TIMEOUT are only
        /// expanded later by StageStep and CompleteStep. Every other value is evaluated.
        /// </summary>
        private AmlParam Expand(AmlParam p)
        {
           var n = (AmlParam) p.Clone();
            
            foreach (var parm in p.GetParameters())
            {
                var v = p.GetString(parm);
                
                if (parm.ToUpper().StartsWith("AM_"))  //don't expand the attributes
                {
                    n.Set(parm, v);
                }
                else
                {
                    n.Set(parm, Expand(v));
                }
            }
            return n;
        } //Expand

        /// <summary>
        /// Decrypts an encrypted string with a passphrase.  If MustBeEncrypted then it must be processed, if Evaluate is true, evaluation is applied before encrypting.
        /// </summary>
        /// <param name="EncryptedString">String in Base64 with possible embeded AML expressions</param>
        /// <param name="DecryptedString">Passed by reference, contains possible embdedd AML expressions that need processing</param>
        /// <param name="Passphrase">Encryption string for caller.  Currently this is an internal phrase generated on the fly.</param>
        /// <param name="MustBeEncrypted">if encryption fails, there is an error, but only if this is required to be true</param>
        /// <param name="Evaluate">Evaluate the AM expressions if apllicable.  Doesn's mean it has been done already.</param>
        /// <returns>Ture if object was properly decrypted if required.</returns>
        public bool DecryptParameter(string EncryptedString, out string DecryptedString, string Passphrase, bool MustBeEncrypted, bool Evaluate)
        {
            // There are three outcomes. A plain string that need not be encrypted returns true and
            // passes through unchanged. A plain string that must be encrypted returns false. An
            // encrypted string returns whatever StringManager's decryption reports. Expansion runs
            // only on a true result when Evaluate is set.
            bool decrypted = false;

            DecryptedString = EncryptedString;

            // The security class is used for checking if a string is encrypted.
            StringManager sec = new StringManager();

            // An encrypted AutoMate value must begin with a control character...this means that
            // it is an encrypted AutoMate string.
            bool isEncryptedString = sec.IsEncryptedAutoMateString(EncryptedString);

            // This is used if we want to also return False if an the decryption failed
            if (!isEncryptedString && MustBeEncrypted == false)
                decrypted = true;
            else if (isEncryptedString)
                decrypted = sec.DecryptAutoMateString(EncryptedString, Passphrase, MustBeEncrypted, ref DecryptedString);

            if (decrypted && Evaluate)
                DecryptedString = Expand(DecryptedString);

            return decrypted;
        }

        // Calls DecryptParameter with default arguments.
        public bool DecryptParameter(string EncryptedString, out string DecryptedString, string Passphrase)
        {
            // Requires encryption and expands the decrypted result.
            return DecryptParameter(EncryptedString, out DecryptedString, Passphrase, true, true);
        }

        // Calls DecryptParameter with default arguments.
        public bool DecryptParameter(string EncryptedString, out string DecryptedString)
        {
            // Uses the fixed passphrase literal with the strict, expanding defaults of the
            // overload above.
            return DecryptParameter(EncryptedString, out DecryptedString, "DEFAULT_PASSPHRASE_PLACEHOLDER");
        }

        /// <summary>
        /// Encrypts an encrypted string with a passphrase.
        /// </summary>
        /// <param name="StringToEncrypt">String to encrypt in Base64.</param>
        /// <param name="Passphrase">Encryption string for caller.  Currently this is an internal phrase generated on the fly.</param>
        /// <param name="EncryptedString">Encrypted string.</param>
        /// <returns>Ture if object was properly encrypted.</returns>
        public bool EncryptParameter(string StringToEncrypt, string Passphrase, out string EncryptedString)
        {
            StringManager sec = new StringManager();
            return sec.EncryptAutoMateString(StringToEncrypt, Passphrase, out EncryptedString);
        }

        // Calls EncryptParameter with default arguments.
        public bool EncryptParameter(string StringToEncrypt, out string EncryptedString)
        {
            return EncryptParameter(StringToEncrypt, "DEFAULT_PASSPHRASE_PLACEHOLDER", out EncryptedString);
        }


        /// <summary>
        /// The task's MetaGuid serves as the passphrase, and the value must be encrypted and is not
        /// expanded. With no task or an empty MetaGuid it returns false and an empty string.
        /// </summary>
        public bool DecryptParameterByMetaGuid(string EncryptedString, out string DecryptedString)
        {
            // TASK NOT LOADED!
            if (_ExecutingTask == null || string.IsNullOrEmpty(_ExecutingTask.MetaGuid))
            {
                DecryptedString = string.Empty;
                return false;
            }
            else
                return DecryptParameter(EncryptedString, out DecryptedString, _ExecutingTask.MetaGuid, true, false);
        }

        /// <summary>
        /// Prepares a run. It binds the task, sets the state to Ready, clears the error, result and
        /// times, and reloads runtimes only when a different coordinator object is passed. Clearing
        /// TaskExecutionStartTime makes the next StageStep start the task afresh.
        /// </summary>
        public void ResetExecution(Task task, IPluginCoordinator pc)
        {
            _ExecutingTask = task;
            _CurrentState = RuntimeContextState.Ready;
            ResetStepError();
            FinalTaskResult = TaskResult.None;
            TaskExecutionStartTime = DateTimeOffset.MinValue;
            TaskExecutionEndTime = DateTimeOffset.MinValue;

            if (_Pc != pc)
            {
                _Pc = pc;
                LoadRuntimes(pc);
            }
        }

        /// <summary>
        /// Only signals the activity runtime that is running now. With no step running, nothing
        /// happens.
        /// </summary>
        public void Stop()
        {
            if (ar != null)
                ar.RaiseTaskAborting();
        }

        /// <summary>
        /// Alternates between staging and completing. With no staged step it stages one. Otherwise
        /// it completes that step and, after a retry or any result that does not leave the context
        /// Completed, calls itself once more, which stages the next step. It returns the completed
        /// step's result, or None after a call that only staged.
        /// </summary>
        public StepResult Step()
        {
            StepResult theStepResult = StepResult.None;

            if (_CurrentStep == null)
            {
                //StageStep() returns true if we are at a step we can stage (to execute)
                StageStep();
            }
            else
            {
                theStepResult = CompleteStep();

                if (_CurrentBlock != null)
                {
                    //this is a rare scenario where the function ends with a loop action (i.e. last action of the function is a loop action)
                    // anyway, this causes the function to still save the recursion stack, otherwise the loop iteration could be corrupted
                    if (theStepResult == StepResult.ReturnFromTask)
                    {
                        // A return inside nested blocks unwinds _BlockStack up to the function, or
                        // until a single entry is left. It then drops statement entries pushed at
                        // the current function depth, always keeping the bottom one. Setting the
                        // index to Steps.Count lets StageStep leave the function, and the return
                        // is then reported as Success.
                        theStepResult = StepResult.Success;
                        while (!(_CurrentBlock is Function))
                        {
                            var item = _BlockStack.Pop();
                            _CurrentBlock = item.Item1;
                           
                            if (_BlockStack.Count == 1)
                            {
                                break;
                            }
                        }

                        while (_BlockStatementStack.Count > 1)
                        {
                            var top = _BlockStatementStack.Peek();
                            if (top.Item3 != AMLFunctionRecursionCounter)
                                break;

                            _BlockStatementStack.Pop();
                        }

                        _NextStepIndex = _CurrentBlock.Steps.Count;
                    }

                    // Staging continues after a retry or any non-final completion. Once
                    // EndTaskExecution has marked the context Completed, the call returns.
                    if (RetryTheStep || CurrentState != RuntimeContextState.Completed)
                        Step();
                }
            }

            return theStepResult;
        }

        /// <summary>
        /// Runs once per run, from the first StageStep. The order matters: the temp folder must
        /// exist before attachments are written into it, task variables come before external
        /// variables that may overwrite them, and all functions are registered before
        /// LockRuntimeObjects. Workflow, agent and transaction values are then read back from
        /// task-scope variables, and the error state is reset.
        /// </summary>
        private void StartTaskExecution()
        {
            TaskExecutionStartTime = (DateTimeOffset)DateTime.Now;

            TempInstanceDataPath = Path.Combine(Path.GetTempPath(), InstanceId);
            Directory.CreateDirectory(TempInstanceDataPath);

            // Raise the task started event.
            _RootInterpreter.RaiseTaskStarted();

            CreateConstants();
            CreateTaskVariables(_ExecutingTask.Variables);
            CreateTaskVariables(_ExecutingTask.ExternalVariables, true);
            RestoreAttachments();
            _MainFunction = _ExecutingTask.GetFunction(EntrypointFunctionName);
            _CurrentFunction = _MainFunction;
            EnterBlock(_CurrentFunction);
            _CurrentTaskPhase = TaskPhase.ExecuteTaskStart;

            // add function names to variable engine
            _VariableEngine.TaskFunctionNames = _ExecutingTask.FunctionNames();

            foreach (var function in _ExecutingTask.Functions)
                _VariableEngine.AddFunctionReference(function.Name, function.Accessibility == AccessLevel.Public ? AutoMateVariableVisibility.Public : AutoMateVariableVisibility.Internal);

            // lock the variable engine for external objects creation
            _VariableEngine.LockRuntimeObjects();

            CurrentWorkflowName = _VariableEngine.GetVariableValueString("AMCurrentWorkflow.Name", AutoMateVariableScopeType.Task);
            CurrentWorkflowId = _VariableEngine.GetVariableValueString("AMCurrentWorkflow.ID", AutoMateVariableScopeType.Task);
            CurrentWorkflowInstanceId = _VariableEngine.GetVariableValueString("AMCurrentWorkflow.InstanceID", AutoMateVariableScopeType.Task);

            AgentId = _VariableEngine.GetVariableValueString("AMCurrentTask.AgentId", AutoMateVariableScopeType.Task);
            AgentName = _VariableEngine.GetVariableValueString("AMCurrentTask.AgentName", AutoMateVariableScopeType.Task);
            CurrentTransactionId = _VariableEngine.GetVariableValueString("AMCurrentTask.TransactionID", AutoMateVariableScopeType.Task);

            ResetStepError();
        }

        /// <summary>
        /// Writes each attachment into the temp folder under its source file name, creating an
        /// empty file when there is no content. A write failure produces a warning instead of an
        /// exception. It then creates the read-only AMAttachment dataset with one row per
        /// attachment, holding the name and the path in the temp folder. An attachment whose write
        /// failed still gets its row.
        /// </summary>
        private void RestoreAttachments()
        {
            string[] attachmentNames = new string[_ExecutingTask.Attachments.Count];
            string[,] data = new string[_ExecutingTask.Attachments.Count, 1];

            // write all the attachments somewhere...
            int i = 0;
            foreach (Attachment a in _ExecutingTask.Attachments)
            {
                try
                {
                    attachmentNames[i] = a.Name;

                    data[i, 0] = Path.Combine(TempInstanceDataPath, Path.GetFileName(a.SourceUri.LocalPath));

                    if (a.Content == null)
                    {
                        var f = FileUtilities.Create(data[i, 0]);
                        f.Dispose();
                    }
                    else
                        FileUtilities.WriteAllBytes(data[i, 0], a.Content);
                }
                catch (Exception ex)
                {
                    _RootInterpreter.RaiseWriteToOutputLog(string.Format(R.AttachmentCouldNotBeCreated, a.Name, data[i, 0], ex.Message), OutputLogEventType.Warning);
                }

                ++i;
            }

            // create "amAttachment" global dataset containing path to all restored attachments
            DatasetVariableCatalogEntryParameters parameters = new DatasetVariableCatalogEntryParameters { ReadOnly = true, IsForInternalUse = true };
            _VariableEngine.CreateTaskDataset("AMAttachment", attachmentNames, data, parameters);
        }

        /// <summary>
        /// Only enabled constants from the settings are created. One that fails is reported as a
        /// warning and skipped.
        /// </summary>
        private void CreateConstants()
        {
            // add all constants
            foreach (ConstantConstruct c in _RuntimeSettings.Constants)
            {
                if (c.Enabled)
                {
                    try
                    {
                        _VariableEngine.CreateConstantVariable(c.Name, c.Value, new VariableCatalogEntryParameters());
                    }
                    catch (Exception ex)
                    {
                        _RootInterpreter.RaiseWriteToOutputLog(string.Format(R.ConstantCouldNotBeCreated, c.Name, ex.Message), OutputLogEventType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Adds task variables, arrays and datasets; a null list does nothing. A plain variable's
        /// default value is evaluated as an expression, and a reference to an unknown variable is
        /// rethrown naming the variable being defined. With checkExistence, used for external
        /// variables, an existing task variable is updated instead of added again.
        /// </summary>
        private void CreateTaskVariables(List<AutoMate.Tasks.Variable> variables, bool checkExistence = false)
        {
            if (variables == null)
                return;

            // add all variables/datasets to variable engine...
            foreach (AutoMate.Tasks.Variable var in variables)
            {
                VariableCatalogEntryParameters param = new VariableCatalogEntryParameters { PublicToSubtasks = var.Accessibility == AccessLevel.Public };

                switch (var.Type)
                {
                    //This can't happen:
                    case AMVariableType.Void:
                        break; //do not process

                    case AMVariableType.Variable:

                        switch (var.TextType)
                        {
                            case VariableTextType.Base64Text:
                                param.TextType = AutoMateVariableExplicitTextType.Base64Text;
                                break;
                            case VariableTextType.MultilineText:
                                param.TextType = AutoMateVariableExplicitTextType.MultilineText;
                                break;
                            case VariableTextType.NotSpecified:
                            default:
                                param.TextType = AutoMateVariableExplicitTextType.NotSpecified;
                                break;
                        }

                        string value;

                        try
                        {
                            value = _VariableEngine.EvaluateAutoMateExpression(var.DefaultValue);
                        }
                        catch (Exception exc)
                        {
                            if (exc is VariableEngineVarDoesNotExistException)
                                throw new VariableEngineVarDoesNotExistException(var.Name, true);
                            else
                                throw;
                        }

                        if (checkExistence == true)
                        {
                            // rather than throw an error, just clobber
                            if (_VariableEngine.VariableExists(var.Name, AutoMateVariableScopeType.Task))
                                _VariableEngine.UpdateVariableValue(var.Name, value, AutoMateVariableScopeType.Task);
                            else
                            {
                                //Add the task variable to VariableEngine
                                param.Scope = AutoMateVariableScopeType.Task;
                                _VariableEngine.AddVariable(var.Name, value, param);
                            }
                        }
                        else
                        {
                            //Add the task variable to VariableEngine
                            param.Scope = AutoMateVariableScopeType.Task;
                            _VariableEngine.AddVariable(var.Name, value, param);
                        }

                        break;
                    // Sizes of zero stay zero, and other sizes grow by one so indices can start at
                    // 1. XSize 3 becomes 4, which allows indices 1 to 3.
                    case AMVariableType.Array:
                        // convert to 1 based index
                        int x = var.XSize;
                        int y = var.YSize;
                        int z = var.ZSize;

                        if (x > 0) x++;
                        if (y > 0) y++;
                        if (z > 0) z++;

                        _VariableEngine.CreateTaskArray(var.Name, AutoMate.VariableEngine.VariableEngine.ArrayDimsToIntArray(x, y, z), param);
                        break;
                    case AMVariableType.Dataset:
                        DatasetVariableCatalogEntryParameters dsparam = new DatasetVariableCatalogEntryParameters { PublicToSubtasks = var.Accessibility == AccessLevel.Public };

                        _VariableEngine.CreateTaskDataset(var.Name, new DataSet(), dsparam);
                        break;
                    case AMVariableType.Session:
                        break;    // not allowed in this context
                }
            }
        }

        /// <summary>
        /// Records and raises the error, keeps it on the task error stack if it is the first, and
        /// ends the task as Failure.
        /// </summary>
        public void EndTaskExecutionWithError(string ErrorText, int ErrorCode)
        {
            SetAndRaiseStepError(ErrorText, ErrorCode);
            ApplyErrorToTaskErrorStack();
            EndTaskExecution(TaskResult.Failure);
        }

        internal IDisposable GetSession(string actiontag, string name)
        {
            return mCallback.GetSession(actiontag, name);
        }

        /// <summary>
        /// Disposes every amterminal session and ignores failures, so one broken session does not
        /// stop the rest from being disposed.
        /// </summary>
        private void CleanupSessions()
        {
            // Cleanup the terminal sessions
            var terminals = mCallback.GetSessions("amterminal").ToList();
            foreach (var term in terminals)
            {
                try
                {
                    term.Value?.Dispose();
                }
                catch
                {
                }
            }
        }

        //This cleans up when a task is done
        //IMPORTANT:  This is an internal function...external code uses StageStep()...
        public void EndTaskExecution(TaskResult theTaskResult)
        {
            // Raise on task execution ended event.
            RaiseOnTaskExecutionEnded();

            // The execution-ended event above is raised on every call, but this cleanup runs only
            // while FinalTaskResult is still None. It pops every block, sets the times and the
            // final result, deletes the temp folder while ignoring errors, and raises TaskEnded. A
            // root runtime also shuts the static logger down. The state is Completed afterwards
            // either way.
            if (FinalTaskResult == TaskResult.None)
            {
                TaskIsEnding = true;

                Function func = null;
                // Popping continues down to the bottom entry, whose block is null. Each function
                // left on the way gets FunctionBlockExited, and TaskIsEnding keeps the main
                // function's scope alive.
                while (_CurrentBlock != null)
                {
                    if (_CurrentBlock is Function)
                        func = _CurrentBlock as Function;
                    else
                        func = null;

                    var itm = _BlockStack.Pop();
                    _CurrentBlock = itm.Item1;
                    _NextStepIndex = itm.Item2 + 1;

                    // We have to fire the function stack ends as well
                    if (func != null)
                        FunctionBlockExited(func);
                }

                TaskExecutionEndTime = (DateTimeOffset)DateTime.Now;
                IsActionStopCalled = (theTaskResult == TaskResult.Abort || theTaskResult == TaskResult.StoppedByAction || theTaskResult == TaskResult.Error);

                // None and StoppedByAction count as Success and Error as Failure, while other
                // results pass through unchanged. Example: an action that stops the task gives
                // Success with IsActionStopCalled true.
                if (theTaskResult == TaskResult.None) FinalTaskResult = TaskResult.Success;
                else if (theTaskResult == TaskResult.StoppedByAction) FinalTaskResult = TaskResult.Success;
                else if (theTaskResult == TaskResult.Error) FinalTaskResult = TaskResult.Failure;
                else FinalTaskResult = theTaskResult;

                try
                {
                    Directory.Delete(TempInstanceDataPath, true);
                } catch { }

                _RootInterpreter.RaiseTaskEnded(FinalTaskResult, TaskExecutionTimeSpan);

                if (_RootInterpreter.ExecutingRootRuntime)
                {
                    ShutDownLogger();
                }
            }

            _CurrentState = RuntimeContextState.Completed;
        }

        internal void ShutDownLogger()
        {
            if (RuntimeLogger != null)
            {
                RuntimeLogger.Shutdown();
                RuntimeLogger = null;
            }
        }

        /// <summary>
        /// Advances the phase once the main function has run out of steps. MainExecutionBlock goes
        /// to ExecuteTaskFailure after a failure and to ExecuteTaskEnding otherwise. ExecutingStep
        /// runs OnStepError if it is due, ends the task with a fatal error if already inside
        /// OnStepError, and moves to ExecuteStepEnd. TaskCompleted ends the task. It returns false
        /// in every case.
        /// </summary>
        private bool MoveToNextTaskPhase()
        {
            bool didMove = false;

            // As we move to a certain phase, we may optionally execute user defined/special AML steps which
            // may change our execution flow, e.g ExecuteTaskStart to ExecutingTaskStart.
            // This will be controlled by the state as Success from the executed user controlled step.
            if (_CurrentTaskPhase == TaskPhase.MainExecutionBlock)
            {
                if (theTaskResult == TaskResult.Failure)
                    _CurrentTaskPhase = TaskPhase.ExecuteTaskFailure;
                else
                    _CurrentTaskPhase = TaskPhase.ExecuteTaskEnding;
            }
            else if (_CurrentTaskPhase == TaskPhase.ExecutingStep)
            {
                if (ExecuteOnStepError)
                {
                    if (CurrentlyExecutingAMLEvent != AMLEventType.OnStepError)
                    {
                        ExecuteOnStepError = false;
                        _CurrentTaskPhase = TaskPhase.ExecutingStepError;
                        ExecuteAMLEvent(AMLEventType.OnStepError);
                    }
                    else
                        EndTaskExecutionWithError("FATAL ERROR", 1);
                }
                _CurrentTaskPhase = TaskPhase.ExecuteStepEnd;
            }
            else if (_CurrentTaskPhase == TaskPhase.ExecuteTaskEnding)
            {
                _CurrentTaskPhase = TaskPhase.ExecuteTaskEnding;
            }
            else if (_CurrentTaskPhase == TaskPhase.TaskCompleted)
            {
                EndTaskExecution(theTaskResult);
            }

            return didMove;  // did a phase move, let caller know
        }

        //This will get our next Step ready to Execute() on (could be null)
        public bool StageStep()
        {
            // Finds and prepares the next executable step, looping while the state is Ready. Each
            // pass may end the task, unwind finished blocks, skip disabled steps and comments, or
            // advance the phase machine and run a task event, and only the default phase stages a
            // step. It returns true when a step was staged, or when leaving a task function ended
            // the loop.
            bool wasStaged = false;

            _CurrentStep = null;
            _NextStep = null;

            // The first staging of a run starts the task. ResetExecution sets the start time back
            // to MinValue for the next run.
            if (TaskExecutionStartTime == DateTimeOffset.MinValue)
            {
                StartTaskExecution();
            }

            while (wasStaged == false && _CurrentState == RuntimeContextState.Ready)
            {
                if (_CurrentState != RuntimeContextState.Ready)
                {
                    throw new RuntimeStateException(Resources.Interpreter.R.TaskExecutionCompleted, Resources.Interpreter.R.TaskExecutionCompleted);
                }

                //in the case that theCurrentTask errored, if we're the last one off the stack and we haven't reached the end of the code of the step,
                //we must wrap up here...
                if (theTaskResult != TaskResult.None && theTaskResult != TaskResult.Success &&
                    theTaskResult != TaskResult.Failure &&
                    theTaskResult != TaskResult.Error)
                {
                    EndTaskExecution(theTaskResult);
                }

                //SERIOUS: I want to be very careful of our termination cases, this whole thing seems very flaky
                if (_CurrentTaskPhase == TaskPhase.TaskCompleted)
                {
                    EndTaskExecution(theTaskResult);
                }
                else if (RetryTheStep == false && _CurrentBlock != null && _NextStepIndex >= _CurrentBlock.Steps.Count)
                {
                    bool onMain = false;

                    // Finished blocks are left one per pass, but not while a step's own phases are
                    // still running, so OnStepError and OnStepEnd of a block's last step fire
                    // before the block is left. Reaching the end of the main function hands over
                    // to MoveToNextTaskPhase instead of popping.
                    while (
                        _BlockStack.Count > 0 &&
                        _NextStepIndex >= _CurrentBlock.Steps.Count &&
                        onMain == false && 
                        _CurrentTaskPhase != TaskPhase.ExecutingStep &&
                        _CurrentTaskPhase != TaskPhase.ExecuteStep &&
                        _CurrentTaskPhase != TaskPhase.ExecutingStepEnd &&
                        _CurrentTaskPhase != TaskPhase.ExecuteStepEnd
                    )
                    {
                        Function func = null;

                        //if the current block is a Function, lets try to cast it as Task...
                        if (_CurrentBlock is Function)
                        {
                            func = _CurrentBlock as Function;

                            //if we are on the main function, we're done because we ran out of code: close teh task
                            //Also, we're done when we are at the outermost function task with an EndTaskExecution(TaskResult.EndTask);
                            if (func == _MainFunction)
                            {
                                onMain = true;

                                wasStaged = MoveToNextTaskPhase();
                            }
                        }

                        if (!onMain)
                        {
                            var itm = _BlockStack.Pop();
                            _CurrentBlock = itm.Item1;
                            _NextStepIndex = itm.Item2 + 1;

                            // If a function ended, step out a block
                            if (func != null)
                            {
                                // Leaving a function ends this staging call through wasStaged,
                                // with the state already set to FunctionCompleted.
                                FunctionBlockExited(func);
                                wasStaged = true;
                            }
                        }
                    }
                }

                // An empty current block means the bottom entry of _BlockStack was popped, so the
                // task ends successfully.
                if (_CurrentBlock == null)
                {
                    //we're done!
                    EndTaskExecution(TaskResult.Success);
                }

                //wasStaged == true -> CurrentBlock = the last block before we dropped all the way to main on loop
                //If we get here, we're going to populate our Step however...
                if (_CurrentState != RuntimeContextState.Completed && _CurrentState != RuntimeContextState.FunctionCompleted)
                {
                    //order of operations matter
                    IStep _CurrentStepQuery = null;
                    ExecutableStep executableStep = null;
                    // Past the end of the block, no step is looked at, but the phase switch below
                    // still runs. That is how the ending events execute after the main function's
                    // last step.
                    if (_NextStepIndex < _CurrentBlock.Steps.Count)
                    {
                        _CurrentStepQuery = _CurrentBlock.Steps[_NextStepIndex];
                        _CurrentStep = _CurrentStepQuery;

                        // The topmost runtime stack frame gets the one-based number of the step
                        // under consideration, so errors and events report it.
                        _RuntimeStack.UpdateTopmostStepNumber(CurrentStepNumber);
                        _CurrentStepIndex = _NextStepIndex;

                        executableStep = _CurrentStepQuery as ExecutableStep;

                        // Comments are never staged. A non-executable step such as a label sends
                        // the phase machine to ExecuteStep instead of the step events, once the
                        // events still due (task start, the last step's error and end) have run.
                        if (!(_CurrentStepQuery is Comment))
                        {
                            if (executableStep == null && !(_CurrentStepQuery is Comment))
                            {
                                if (_CurrentTaskPhase == TaskPhase.MainExecutionBlock)
                                    _CurrentTaskPhase = TaskPhase.ExecuteStep;
                            }
                            else
                            {
                                // Each staging of an executable step gets a new braced GUID, so
                                // retries of the same step have different instance ids.
                                executableStep.StepInstanceId = System.Guid.NewGuid().ToString("B");
                            }
                        }
                    }

                    // Comments and disabled steps, disabled blocks included, are passed over by
                    // one index, so a disabled block is never entered.
                    if ((executableStep != null && executableStep.IsDisabled) || _CurrentStepQuery is Comment)
                    {
                        if (!(_CurrentStepQuery is IStepBlock) || ((_CurrentStepQuery is IStepBlock) && _CurrentStepQuery.IsDisabled == true))
                        {
                            //if the step is disabled, then just move onto the next step
                            _NextStepIndex++;
                        }
                    }
                    else
                    {
                        // A normal step takes several passes. MainExecutionBlock moves to
                        // ExecuteStepStart, which runs OnStepStart and moves to ExecuteStep.
                        // ExecuteStep falls into default, which stages the step as ExecutingStep.
                        // After completion, the next call sees ExecutingStep, runs OnStepError if
                        // flagged, and goes to ExecuteStepEnd. That runs OnStepEnd and returns to
                        // MainExecutionBlock, or goes to ExecuteTaskFailure after a failure.
                        switch (_CurrentTaskPhase)
                        {
                            // OnTaskStart runs once before the first step, then the main block
                            // begins.
                            case TaskPhase.ExecuteTaskStart:
                                _CurrentTaskPhase = TaskPhase.ExecutingTaskStart;
                                ExecuteAMLEvent(AMLEventType.OnTaskStart);

                                // Go to main execution block.
                                _CurrentTaskPhase = TaskPhase.MainExecutionBlock;
                                break;
                            case TaskPhase.MainExecutionBlock:
                                _CurrentTaskPhase = TaskPhase.ExecuteStepStart;
                                break;
                            case TaskPhase.ExecutingStep:
                                if (ExecuteOnStepError)
                                {
                                    ExecuteOnStepError = false;
                                    _CurrentTaskPhase = TaskPhase.ExecutingStepError;
                                    ExecuteAMLEvent(AMLEventType.OnStepError);
                                }

                                _CurrentTaskPhase = TaskPhase.ExecuteStepEnd;
                                break;
                            case TaskPhase.ExecuteStepStart:
                                _CurrentTaskPhase = TaskPhase.ExecutingStepStart;
                                ExecuteAMLEvent(AMLEventType.OnStepStart);
                                _CurrentTaskPhase = TaskPhase.ExecuteStep;
                                break;
                            // The failure event always leads to the ending phase. Ending runs
                            // OnTaskEnd and marks TaskCompleted, which the top of the loop turns
                            // into EndTaskExecution.
                            case TaskPhase.ExecuteTaskFailure:
                                _CurrentTaskPhase = TaskPhase.ExecutingTaskFailure;
                                ExecuteAMLEvent(AMLEventType.OnTaskFailure);

                                // Move to ending state regardless of steps results to end the task.
                                _CurrentTaskPhase = TaskPhase.ExecuteTaskEnding;
                                break;
                            case TaskPhase.ExecuteTaskEnding:
                                _CurrentTaskPhase = TaskPhase.ExecutingTaskEnding;
                                ExecuteAMLEvent(AMLEventType.OnTaskEnd);
                                _CurrentTaskPhase = TaskPhase.TaskCompleted;
                                break;
                            case TaskPhase.TaskCompleted:
                                break;  // This gets called in StageStep()
                            case TaskPhase.ExecuteStepEnd:
                                _CurrentTaskPhase = TaskPhase.ExecutingStepEnd;
                                ExecuteAMLEvent(AMLEventType.OnStepEnd);

                                // Check for a task failure and we're not already in an OnStepError or OnTaskFailure or OnTaskEnd event and execute
                                // the on task failure events...
                                if ((theTaskResult == TaskResult.Error || theTaskResult == TaskResult.Failure)
                                    && CurrentlyExecutingAMLEvent != AMLEventType.OnStepError
                                    && CurrentlyExecutingAMLEvent != AMLEventType.OnTaskFailure
                                    && CurrentlyExecutingAMLEvent != AMLEventType.OnTaskEnd)
                                {
                                    _CurrentTaskPhase = TaskPhase.ExecuteTaskFailure;
                                }
                                else
                                    _CurrentTaskPhase = TaskPhase.MainExecutionBlock;
                                break;
                            // Phases without a case of their own, mainly ExecuteStep, stage the
                            // step. An enabled block is entered first unless it is being retried.
                            // An executable step then reads its retry settings and becomes
                            // _CurrentStep.
                            default:
                                _CurrentTaskPhase = TaskPhase.ExecutingStep;

                                //if the current step is a step block (it might be an executableBlock, go into the block
                                if (RetryTheStep == false && _CurrentStepQuery is IStepBlock && !_CurrentStepQuery.IsDisabled)
                                {
                                    EnterBlock((IStepBlock)_CurrentStepQuery);
                                }

                                executableStep = _CurrentStepQuery as ExecutableStep;
                                if (executableStep != null && !executableStep.IsDisabled)
                                {
                                    // AM_RETRY and AM_RETRYDELAY are expanded and parsed as whole
                                    // numbers, and any failure leaves 0. With AM_RETRY 3, a
                                    // failing step runs up to four times: CompleteStep retries
                                    // while RetryCount is below RetryLimit, and each rerun staged
                                    // here raises RetryCount to 1, 2 and then 3. The delay, in
                                    // milliseconds, is waited before each rerun.
                                    int retryDelay = 0;

                                    RetryLimit = 0;

                                    try
                                    {
                                        string retryExp = executableStep.AmlParameters.GetString("AM_RETRY");
                                        if (!String.IsNullOrWhiteSpace(retryExp))
                                        {
                                            string retry = Expand(retryExp);
                                            RetryLimit = GetInt("AM_RETRY", retry);
                                        }
                                    }
                                    catch
                                    { 
                                        //Silence the error, but default to 0 (Initialized as such above)
                                    }

                                    try
                                    {
                                        string retryDelayExp = executableStep.AmlParameters.GetString("AM_RETRYDELAY");
                                        if (!String.IsNullOrWhiteSpace(retryDelayExp))
                                        {
                                            string retryDelayStr = Expand(retryDelayExp);
                                            retryDelay = GetInt("AM_RETRYDELAY", retryDelayStr);
                                        }
                                    }
                                    catch 
                                    {
                                        //Silence the error, but default to 0 (Initialized as such above)
                                    }

                                    if (RetryTheStep)
                                    {
                                        RetryCount++;

                                        _RootInterpreter.RaiseWriteToOutputLog(string.Format(R.WaitingBeforeRetry, retryDelay), OutputLogEventType.Information);

                                        InterpreterUtilities.WaitForMilliseconds(retryDelay);
                                    }
                                    else 
                                    { 
                                        RetryCount = 0; 
                                    }

                                    //populate state info for the Step we want to Execute()
                                    _CurrentStep = _CurrentStepQuery;

                                    // update the runtime stack
                                    _RuntimeStack.UpdateTopmostStepNumber(_CurrentStep.StepIndex + 1);

                                    // Raise the step started event.
                                    _RootInterpreter.RaiseStepStarted();

                                    // Once the step is staged, the retry flag is cleared.
                                    // CompleteStep sets it again if the step fails with retries
                                    // left.
                                    wasStaged = true; RetryTheStep = false;
                                }
                                else
                                {
                                    //Our current step is not executable, so move on to the end
                                    _CurrentTaskPhase = TaskPhase.MainExecutionBlock;
                                }

                                // A step that was not staged and is not an entered block is passed
                                // over. An entered block already starts at index 0.
                                if (wasStaged == false)
                                {
                                    if (!(_CurrentStepQuery is IStepBlock) || ((_CurrentStepQuery is IStepBlock) && _CurrentStepQuery.IsDisabled == true))
                                    {
                                        //go to the next element, the current element is not good to stage
                                        // At this point, possibly retrying or the step isn't executable, e.g a label or goto
                                        _NextStepIndex++;
                                    }
                                }
                                else
                                {
                                    // Reset the ExecutionStepChanged flag since the code wants to execute the incoming step...
                                    ExecutionStepWasChanged = false;
                                }

                                break;  // This gets called in case of AML step
                        }
                    }
                }
            }

            return wasStaged;
        }

        //must be a terminal error
        private void CriticalTaskError(string Message, int Code)
        {
            // Records the error, keeps it on the task error stack if it is the first, and marks
            // the task Destroyed, which StageStep turns into an immediate end.
            SetStepError(Message, Code);
            ApplyErrorToTaskErrorStack();
            theTaskResult = TaskResult.Destroyed;
        }

        /// <summary>
        /// Parses with decimal.TryParse under the current culture and requires a whole value. In a
        /// culture with a period separator, 5 and 5.0 give 5, while 2.5 throws FormatException. An
        /// empty value throws MissingRequiredParameterException. A whole value outside the int
        /// range makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        protected static int GetInt(string paramName, string value)
        {
            if (string.IsNullOrEmpty(value)) throw new MissingRequiredParameterException(paramName);
            
            int result;

            decimal decResult;

            if (decimal.TryParse(value, out decResult) && ((decResult % 1) == 0))
            {
                result = Convert.ToInt32(decResult);
            }
            else
            {
                throw new AutoMate.Plugins.FormatException(paramName);
            }

            return result;
        }

        //this function returns a StepResult that describes the result of trying to execute a step
        //and makes a determination based on it's flow control information that might conclude that
        //State = completed; and we return to the client, else we call us back for the next step
        public StepResult CompleteStep()
        {
            // Executes the staged step and applies its consequences: timeout, error events,
            // retries, flow changes after a failure, result mapping and error actions. It leaves
            // _NextStepIndex on the next step to stage unless a retry keeps the position, and it
            // always clears _CurrentStep so the next Step() stages. With no staged step and a
            // completed state, it only repeats EndTaskExecution for the known result.
            var theStepResult = StepResult.FailureOutOfTryCatch;

            //It would be weird if we weren't ready to work on a step...
            if (_CurrentStep == null && _CurrentState == RuntimeContextState.Completed)
            {
                if (FinalTaskResult != TaskResult.None)
                {
                    EndTaskExecution(FinalTaskResult);
                }
            }
            else
            {
                try
                {
                    //We'll need the step to figure out timeouts
                    var step = _CurrentStep as ExecutableStep;
                    
                    // AM_TIMEOUT and AM_TIMEOUTSCALE are expanded, and a missing scale means
                    // milliseconds, so 30 with Seconds gives 30000 ms. An unrecognised scale
                    // leaves TimeSpan.MinValue, whose negative millisecond count means no timeout.
                    // A non-numeric timeout throws out of CompleteStep, because only the inner try
                    // has catch clauses.
                    double timeout = 0;

                    // Check AML to see if timeout is defined.
                    string iTimeOutExpression = Expand(step.AmlParameters.GetString("AM_TIMEOUT"));

                    string scaleExpression = Expand(step.AmlParameters.GetString("AM_TIMEOUTSCALE"));
                    
                    if (string.IsNullOrEmpty(iTimeOutExpression) == false)
                    {
                        // If the scale isn't specified as milliseconds, evaluate the expression.
                        TimeSpan ts = TimeSpan.MinValue;

                        if (string.IsNullOrEmpty(scaleExpression) || scaleExpression.Equals(TimeoutTimeUnit.Milliseconds.ToString(), StringComparison.OrdinalIgnoreCase))
                            ts = TimeSpan.FromMilliseconds(Convert.ToDouble(iTimeOutExpression));
                        else if (scaleExpression.Equals(TimeoutTimeUnit.Seconds.ToString(), StringComparison.OrdinalIgnoreCase))
                            ts = TimeSpan.FromSeconds(Convert.ToDouble(iTimeOutExpression));
                        else if (scaleExpression.Equals(TimeoutTimeUnit.Minutes.ToString(), StringComparison.OrdinalIgnoreCase))
                            ts = TimeSpan.FromMinutes(Convert.ToDouble(iTimeOutExpression));
                        else if (scaleExpression.Equals(TimeoutTimeUnit.Hours.ToString(), StringComparison.OrdinalIgnoreCase))
                            ts = TimeSpan.FromHours(Convert.ToDouble(iTimeOutExpression));

                        timeout = ts.TotalMilliseconds;
                    }

                    // The start time is taken before the configured per-step delay, so
                    // _LastStepExecutionTimeSpan includes that delay. TaskExecutionSpeed adds that
                    // many milliseconds before every step.
                    DateTime startTime = DateTime.Now;

                    // This may not happen very often...
                    if (_RuntimeSettings.TaskExecutionSpeed > 0)
                        InterpreterUtilities.WaitForMilliseconds(_RuntimeSettings.TaskExecutionSpeed);

                    // At this point _RuntimeStack.StepNumber is pointing to the current step we are completing
                    // save the step for future reference
                    var currentStepQuery = _CurrentStep;

                    // Saved for OnStepEnd and for the function frames, since _CurrentStep is
                    // cleared at the end of this method.
                    _FunctionStepBeingExecuted = _CurrentStep;

                    try
                    {
                        //If the step has a timeout, we need to set up a thread to monitor it and execute the step.
                        if (timeout > 0)
                        {
                            // With a timeout, the step runs on a background STA thread while this
                            // thread waits in Join. A one-shot timer aborts the worker when the
                            // time is up and sets the result to failure. The abort surfaces inside
                            // ExecuteStep as the aborted-thread message, which it reports as a
                            // step timeout. The timer is disposed once the worker has ended.
                            Stopwatch watch = new Stopwatch();

                            Thread workerThread = new Thread(() =>
                            {
                                try
                                {
                                    watch.Start();
                                    theStepResult = ExecuteStep(step);
                                    watch.Stop();
                                }
                                catch (Exception)
                                {
                                    watch.Stop();
                                }
                            });

                            System.Threading.Timer stepTimer = new System.Threading.Timer((s) =>
                            {
                                workerThread.Abort();
                                theStepResult = StepResult.FailureOutOfTryCatch;
                            }, null, TimeSpan.FromMilliseconds(timeout), TimeSpan.FromMilliseconds(-1));

                            workerThread.SetApartmentState(ApartmentState.STA);
                            workerThread.IsBackground = true;
                            workerThread.Start();
                            workerThread.Join();
                            stepTimer.Dispose();
                        }
                        else
                        {
                            theStepResult = ExecuteStep(step);
                        }
                    }
                    catch (RuntimeStateException ex)
                    {
                        // Exceptions that escape ExecuteStep, such as unknown actions or missing
                        // licenses, are critical and mark the task Destroyed. Non-runtime ones get
                        // code 59999.
                        CriticalTaskError(ex.Message, ex.ErrorCode);
                    }
                    catch (Exception ex)
                    {
                        var message =
                            string.Format(Resources.Interpreter.R.UnhandledCriticalErrorExecutingStep, ex.Message);

                        CriticalTaskError(message, 59999);
                    }

                    // Calculate the execution time.
                    _LastStepExecutionTimeSpan = DateTime.Now - startTime;

                    //Check for errors, and tell the client
                    if (theStepResult == StepResult.FailureOutOfTryCatch ||
                        theStepResult == StepResult.EndTaskErrorOutOfTryCatch)
                    {
                        // A failure is raised as a step error, and a retry is due while RetryCount
                        // is below RetryLimit. A block being retried moves back to its own step in
                        // its parent.
                        if (LastStepError != null)
                        {
                            _RootInterpreter.RaiseStepError(LastStepError.ErrorText, LastStepError.ErrorCode);
                        }
                        else if (theStepResult == StepResult.EndTaskErrorOutOfTryCatch)
                        {
                            throw new Exception(Resources.Interpreter.R.InvalidStepError);   // should never happen
                        }

                        RetryTheStep = (RetryCount < RetryLimit);

                        if (RetryTheStep && currentStepQuery is IStepBlock)
                        {
                            //if this is a block, retry by stepping back to the block action
                            _CurrentBlock = currentStepQuery.Parent;
                            _NextStepIndex = _CurrentBlock.Steps.IndexOf(currentStepQuery);
                        }

                        //This special case scenario was supposed to get hit in this situation:  abort on error, but don't kill the whole thing???
                        if (theStepResult == StepResult.FailureOutOfTryCatch &&
                            CurrentlyExecutingAMLEvent == AMLEventType.OnStepError)
                        {
                            // A failure inside the OnStepError handler destroys the task instead
                            // of triggering OnStepError again.
                            theTaskResult = TaskResult.Destroyed;
                        }
                    }

                    _RootInterpreter.RaiseStepEnded(currentStepQuery.StepIndex);

                    // OnStepError is flagged for a plain failure, and for an end-with-error only
                    // when not already inside OnStepError.
                    if (theStepResult == StepResult.FailureOutOfTryCatch ||
                        (theStepResult == StepResult.EndTaskErrorOutOfTryCatch
                         && CurrentlyExecutingAMLEvent != AMLEventType.OnStepError))
                    {
                        ExecuteOnStepError = true;
                    }

                    // Skipped for a destroyed task and during retries. Otherwise the step result
                    // decides the flow and the task result.
                    if (theTaskResult != TaskResult.Destroyed)
                    {
                        if (!RetryTheStep)
                        {
                            //now that we're done, evaulate the give Step's flow control information, and effect changes as necessary
                            switch (theStepResult)
                            {
                                //similar to success, EXCEPT the currently exectuting AML will be finishing out even though a return was called
                                case StepResult.ReturnFromTask:
                                    // A return moves past the block end so the function finishes,
                                    // and the flag prevents the normal increment.
                                    _NextStepIndex = _CurrentBlock.Steps.Count;
                                    ExecutionStepWasChanged = true;
                                    break;

                                case StepResult.Success:
                                    break; // switch...don't flow on, we have no further change to execution

                                case StepResult.FailureOutOfTryCatch:
                                case StepResult.EndTaskErrorOutOfTryCatch:

                                    // On an end-task choice, the task result becomes Error for an
                                    // end-with-error and Failure otherwise, and the block is
                                    // finished so StageStep unwinds toward the ending phases.
                                    // Other choices go to AlterFlowAfterStepFailure, where a
                                    // failing jump aborts the task with its own error.
                                    if (step.AmlParameters.OnErrorAlterFlow == AmlParam.OnErrorAlterFlowType.EndTask)
                                    {
                                        if (theStepResult == StepResult.EndTaskErrorOutOfTryCatch)
                                        {
                                            theTaskResult = TaskResult.Error;
                                        }
                                        else
                                    {
                                            theTaskResult = TaskResult.Failure;
                                        }

                                        _NextStepIndex = _CurrentBlock.Steps.Count;
                                        ExecutionStepWasChanged = true;
                                    }
                                    else
                                        try
                                        {
                                            AlterFlowAfterStepFailure(step);
                                        }
                                        catch (RuntimeStateException ex)
                                        {
                                            SetStepError(ex.Description, ex.ErrorCode);
                                            _RootInterpreter.RaiseStepError(LastStepError.ErrorText, LastStepError.ErrorCode);
                                            theTaskResult = TaskResult.Abort;
                                        }
                                        catch (Exception ex)
                                        {
                                            var state = new UnknownRuntimeStateException(Resources.Interpreter.R.UnknownErrorSwitchingFlowControlAfterStepFailure, ex);
                                            SetStepError(state.Description, state.ErrorCode);
                                            _RootInterpreter.RaiseStepError(LastStepError.ErrorText, LastStepError.ErrorCode);
                                            theTaskResult = TaskResult.Abort;
                                        }

                                    break;

                                case StepResult.EndTaskStopped:
                                    theTaskResult = TaskResult.Stopped;
                                    break;

                                case StepResult.EndTaskStoppedByAction:
                                    theTaskResult = TaskResult.StoppedByAction;
                                    break;

                                case StepResult.EndTaskAborted:
                                    theTaskResult = TaskResult.Abort;
                                    break;

                                // An unexpected result, None included, fails the task.
                                case StepResult.None:
                                    theTaskResult = TaskResult.Failure;
                                    break;

                                default:
                                    theTaskResult = TaskResult.Failure;
                                    break;
                            }
                        }

                        //There are things to evaluate here:
                        //if the Step has an error:
                        //case A: Onerror stop: return false
                        //case B: Onerror resume: go on
                        //case C: amBreak: amEnd
                        //case D: amGoto

                        // _NextStepIndex has nothingto do with the error controls yet...we've just happened to *this* step; we proceed
                        // with AlterFlowAfterStepFailure
                        if (!RetryTheStep)
                        {
                            // apply this at the end of the task execution
                            if (
                                theStepResult != StepResult.Success &&
                                theStepResult != StepResult.ReturnFromTask &&
                                (step.AmlParameters.OnErrorAlterFlow == AmlParam.OnErrorAlterFlowType.EndTask)
                                )
                            {
                                // Only end-task failures go onto the task error stack, which
                                // OnTaskFailure and subtask callers read.
                                ApplyErrorToTaskErrorStack();
                            }

                            if (
                                theStepResult == StepResult.FailureOutOfTryCatch ||
                                theStepResult == StepResult.EndTaskErrorOutOfTryCatch
                                )
                            {
                                // Apply the error actions to the step.  According to the format, there will never be more than 2
                                // parameters and the types are well defined ahead of time.  This also matches Plugin Master in the3 IDE side.
                                foreach (var ea in step.AmlParameters.ErrorActions)
                                {
                                    // Each error action takes up to two parameters, with ;;
                                    // unescaped to ; before expansion. The speak action plays the
                                    // file named by the first parameter and waits for it to
                                    // finish. Set writes the global scope, Run starts a subtask
                                    // with an empty password, and the user and system log actions
                                    // write through the static logger. The AWS log, attachment
                                    // import and clear actions do nothing here.
                                    string theParam1, theParam2;

                                    theParam1 = string.Empty;
                                    theParam2 = string.Empty;

                                    if (ea.Parameters != null)
                                    {
                                        if (ea.Parameters.Count > 0)
                                            theParam1 = Expand(ea.Parameters[0].Replace(";;", ";"));

                                        if (ea.Parameters.Count > 1)
                                            theParam2 = Expand(ea.Parameters[1].Replace(";;", ";"));
                                    }

                                    switch (ea.Type)
                                    {
                                        case ErrorActionType.ErrorActionSpeakText:
                                            _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.ExecutingOnErrorPlaySound, theParam1), OutputLogEventType.Information);
                                            SoundPlayer sndPlayer = new SoundPlayer(theParam1);
                                            sndPlayer.PlaySync();
                                            break;

                                        case ErrorActionType.ErrorActionSendEmail:
                                            _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.ExecutingOnErrorSendEmail, theParam1), OutputLogEventType.Information);
                                            EmailOnStepError(theParam1, theParam2);
                                            break;

                                        case ErrorActionType.ErrorActionWriteToAWSLog:
                                            break;

                                        case ErrorActionType.ErrorActionImportEmailAttachments:
                                            break;

                                        case ErrorActionType.ErrorActionSet:
                                            _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.ExecutingOnErrorSetVariable, theParam1), OutputLogEventType.Information);
                                            _VariableEngine.UpdateVariableValue(theParam1, theParam2, AutoMateVariableScopeType.Global);
                                            break;

                                        case ErrorActionType.ErrorActionRun:
                                            theParam2 = string.Empty;  // not used - just in case there were more than 2 parameters
                                            _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.ExecutingOnErrorStartTask, theParam1), OutputLogEventType.Information);
                                            StartErrorSubtask(theParam1, theParam2);
                                            break;

                                        case ErrorActionType.ErrorActionClear:
                                            break;  // not relevent for console

                                        case ErrorActionType.ErrorActionWriteToUserLog:
                                            _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.ExecutingOnErrorWriteToAutoMateLog, theParam1), OutputLogEventType.Information);
                                            RuntimeLogger.LogMessage(theParam1, AutoMateLogMsgType.Error, RuntimeLogging.TargetLog.AutoMateLog);
                                            break;

                                        case ErrorActionType.ErrorActionWriteToSystemLog:
                                            _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.ExecutingOnErrorWriteToEventLog, theParam1), OutputLogEventType.Information);
                                            RuntimeLogger.LogMessage(theParam1, AutoMateLogMsgType.Error, RuntimeLogging.TargetLog.WindowsEventLog);
                                            break;
                                    }
                                }
                            }

                            // If the step was executed...otherwise ignore this
                            if (ExecutionStepWasChanged)
                                ExecutionStepWasChanged = false;
                            else if (!(currentStepQuery is IStepBlock) || ((currentStepQuery is IStepBlock) && currentStepQuery.IsDisabled == true))
                            {
                                // Reached only when no jump happened. The index moves past the
                                // step, except for an entered block, whose own steps run next.
                                _NextStepIndex++;
                            }
                        }
                    } //TaskResult.Destroyed != theTaskResult
                }
                finally
                {
                    //populate CurrentStep for the next iteration...we're not really done until we execute the parent.
                    if (!RetryTheStep)
                    {
                        // The preview of the next step is refreshed unless a retry keeps the same
                        // step.
                        if (_CurrentBlock != null)
                        {
                            if (_NextStepIndex < _CurrentBlock.Steps.Count)
                                _NextStep = _CurrentBlock.Steps[_NextStepIndex]; //will be IExecutable
                        }
                    }
                }
            }

            // Cleared in every case, so the next Step() call stages instead of completing.
            _CurrentStep = null;
            return theStepResult;
        }

        /// <summary>
        /// Stops the firing timer and, while an activity and a step are both present, applies the
        /// step's on-error flow at once.
        /// </summary>
        private void StepTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //This is confusing...
            //We have a timer to give a Step a chance to error if it's been executing for too long
            //OR...we have a timer that is put in place to fail a step if we try to control the timeout a different way
            //like:  if mAmlParams.OnTimeOutAlterFlow == GoTo, we want to forcibly quit the step (even if it's a wait for app!)
            System.Timers.Timer t = (System.Timers.Timer)sender;
            t.Stop();

            //This will cause an error...she is still running, but we want to abandon the step
            //this ISN'T like an ABORT where we somehow clean up...we want this Task to be otherwise free to run on.
            if (ar != null && _CurrentStep != null)
            {
                ExecutableStep es = _CurrentStep as ExecutableStep;
                AlterFlowAfterStepFailure(es);
            }
        } //StepTimer_Elapsed

        /// <summary>
        /// Sends the step error notification. Both addresses are evaluated as expressions, and the
        /// body holds the task name, step number, AML, error text, error time and machine name. The
        /// mail setup comes from the settings' configuration, and any send failure is only written
        /// to the output log.
        /// </summary>
        private void EmailOnStepError(string EmailTo, string EmailFrom)
        {
            ConfigurationConstruct configuration = new ConfigurationConstruct();
            MessageConstruct message = new MessageConstruct();
            message.To = EvaluateAutoMateExpression(EmailTo);
            message.From = EvaluateAutoMateExpression(EmailFrom);
            message.Body = string.Format(R.StepErrorNotificationEmailBody,
                new object[] {
                    CurrentTaskName,
                    CurrentStepNumber,
                    CurrentAML,
                    LastStepError.ErrorText,
                    LastStepError.TimeStamp.ToShortDateString() + " " + LastStepError.TimeStamp.ToLongTimeString(),
                    Environment.MachineName
                });

            message.Subject = string.Format(R.StepErrorNotificationEmailSubject);

            try
            {
                NotificationDispatcher notificationDispatcher = new NotificationDispatcher();
                notificationDispatcher.SetupDispatcher(_RuntimeSettings.ConfigurationConstruct);
                notificationDispatcher.Connect();
                notificationDispatcher.Send(message);
            }
            catch (Exception e)
            {
                _RootInterpreter.RaiseWriteToOutputLog(e.Message, OutputLogEventType.Error);
            }
        }

        // TastNameOrLocationToRun could either be a file path to an aml file or the managed task name/path
        // Password can be set to null if it doesn't matter
        private void StartErrorSubtask(string ManagedTaskNameOrFileName, string Password)
        {
            // Tries the name as a managed task first and falls back to a file path when no such
            // task exists. A successful subtask changes nothing, a failed one ends this task with
            // its error, and any other result ends this task with that result. In agent (BPA) mode
            // the managed lookup throws a different exception, so no file fallback happens.
            TaskResult subtaskResult = TaskResult.None;
            string subtaskErrorResult;
            int subtaskErrorCode, subtaskErrorLoc;

            try
            {
                subtaskResult = StartSubtaskUsingManagedTaskName(ManagedTaskNameOrFileName, Password, out subtaskErrorResult, out subtaskErrorCode, out subtaskErrorLoc);
            }
            // If the managed task name is not found, then try to find it is a file.
            catch (NoSuchTaskPathException)
            {
                // Try again using file name.
                subtaskResult = StartSubtaskUsingTaskFile(ManagedTaskNameOrFileName, Password, out subtaskErrorResult, out subtaskErrorCode, out subtaskErrorLoc);
            }

            if (subtaskResult == TaskResult.Success)
            {
                //Here we don't actually need to do anything other than continue
            }
            else if (subtaskResult == TaskResult.Failure)
            {
                string errorText = string.Format("On Error Run Task ({0}) failed: {1}", ManagedTaskNameOrFileName, subtaskErrorResult);
                EndTaskExecutionWithError(errorText, subtaskErrorCode);
            }
            else //...stop, abort, etc...must end the task
            {
                EndTaskExecution(subtaskResult);
            }
        }

        /// <summary>
        /// Applies the step's on-error choice: break the innermost loop, go to a label, go to the
        /// one-based step number in AM_GOTOSTEP, or continue. Continuing after a failed block
        /// leaves the block if execution is inside it and resumes after it, so a block at index 3
        /// of its parent continues at 4. EndTask needs nothing here.
        /// </summary>
        private void AlterFlowAfterStepFailure(ExecutableStep theStep)
        {
            switch (theStep.AmlParameters.OnErrorAlterFlow)
            {
                case AmlParam.OnErrorAlterFlowType.BreakLoop:
                    _RootInterpreter.RaiseWriteToOutputLog(R.BreakingLoopOnError, OutputLogEventType.Information);
                    BreakLoop();
                    break;

                case AmlParam.OnErrorAlterFlowType.GoToLable:
                    _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.GoingToLabelOnError, theStep.AmlParameters.GotoLabel), OutputLogEventType.Information);
                    GotoLabel(theStep.AmlParameters.GotoLabel);
                    break;

                case AmlParam.OnErrorAlterFlowType.GoToStepNumber:
                    int stepNum = 0;
                    string stepNumExp = Expand(theStep.AmlParameters.GetString("AM_GOTOSTEP"));
                    stepNum = GetInt("AM_GOTOSTEP", stepNumExp);
                    _RootInterpreter.RaiseWriteToOutputLog(String.Format(R.GoingToStepOnError, stepNumExp), OutputLogEventType.Information);
                    GotoStepIndex(stepNum);
                    break;

                case AmlParam.OnErrorAlterFlowType.ContinueNextStep:
                    //If the step isn't completed, move to the next one...otherwise, ignore it
                    if (theStep is IStepBlock)
                    {
                        if (_CurrentBlock == theStep)
                        {
                            _CurrentBlock = theStep.Parent;
                        }
                     _NextStepIndex = _CurrentBlock.Steps.IndexOf(theStep) + 1;
                    }
                    _RootInterpreter.RaiseWriteToOutputLog(R.ContinuingOnError, OutputLogEventType.Information);
                    break;

                case AmlParam.OnErrorAlterFlowType.EndTask:
                    break;   // default case handled in CompleteStep
            }
        } //AlterFlowAfterStepFailure

        /// <summary>
        /// Returns the same value as State.
        /// </summary>
        public RuntimeContextState CurrentState { get { return _CurrentState; } }

        public IStep GetLastStep()
        {
            return _CurrentStep;
        }

        public IStep GetNextStep()
        {
            return _NextStep;
        }

        #region IRuntime Members

        object IAutoMateOperations.EvaluateAsObject(string ToEvaluate)
        {
            return _VariableEngine.EvaluateExpressionObjectResult(ToEvaluate);
        }

        public string GetErrorTextFromErrorCode(int ErrorCode)
        {
            // Let this call happen...but we won't know about the error text until we run something...this is just
            // here for compatability reasons...
            return string.Empty;
        }

        public string GetVarValueByVarName(string VarName)
        {
            return _VariableEngine.EvaluateExpression(VarName);
        }

        public string EvaluateAutoMateExpression(string value)
        {
            return _VariableEngine.EvaluateAutoMateExpression(value);
        }

        /// <summary>
        /// Looks the name up in global scope only.
        /// </summary>
        public bool IsDefined(string VariableName)
        {
            return _VariableEngine.VariableExists(VariableName, AutoMateVariableScopeType.Global);
        }

        public void ExecuteExpression(string Expression)
        {
            _VariableEngine.ExecuteExpression(Expression);
        }
        #endregion

        /// <summary>
        /// Runs the task function for an event if the task defines it with at least one step. An
        /// event runs only when none is active, except that OnStepError may interrupt any event but
        /// itself. The call is built as an expression, for example OnTaskStart("1") for a manual
        /// start or OnStepStart("Main", 5). Handler errors are wrapped with the event name, and the
        /// previous event is restored in every case. The result is true whenever the event was
        /// allowed to run.
        /// </summary>
        private bool ExecuteAMLEvent(AMLEventType AMLEvent)
        {
            bool continueExecution = false;

            if (CurrentlyExecutingAMLEvent == AMLEventType.None || (AMLEvent == AMLEventType.OnStepError && CurrentlyExecutingAMLEvent != AMLEventType.OnStepError))
            {
                AMLEventType previousAMLEvent = CurrentlyExecutingAMLEvent;

                var eventFunctionName = AMLEvent.ToString();
                try
                {
                    Function theFunction = null;
                    string functionCallExpression = string.Empty;
                    string errorExpandedString = string.Empty;
                    string functionParameter1 = string.Empty;
                    string functionParameter2 = string.Empty;

                    switch (AMLEvent)
                    {
                        case AMLEventType.OnTaskStart:
                            eventFunctionName = "OnTaskStart";

                            // Start reasons map to 1 for manual, 2 for a file system event, 3 for
                            // scheduled, and 0 for unset or anything else.
                            switch (theTaskStartReason)
                            {
                                case TaskStartReason.Manual:
                                    functionParameter1 = "1";
                                    break;
                                case TaskStartReason.FileSystemEvent:
                                    functionParameter1 = "2";
                                    break;
                                case TaskStartReason.Scheduled:
                                    functionParameter1 = "3";
                                    break;
                                case TaskStartReason.Unset:
                                default:
                                    functionParameter1 = "0";
                                    break;
                            }

                            functionParameter2 = theTaskStartReason.ToString();
                            functionCallExpression = string.Format("{0}(\"{1}\")", eventFunctionName, functionParameter1);
                        break;

                        case AMLEventType.OnTaskEnd:
                            eventFunctionName = "OnTaskEnd";

                            // End results map to 1 for Success or None, 2 for Failure, 3 for
                            // Abort, 4 for Stopped, and 0 for others such as StoppedByAction or
                            // Destroyed.
                            switch (theTaskResult)
                            {
                                case TaskResult.Success:
                                case TaskResult.None:
                                    functionParameter1 = "1";
                                    break;
                                case TaskResult.Failure:
                                    functionParameter1 = "2";
                                    break;
                                case TaskResult.Abort:
                                    functionParameter1 = "3";
                                    break;
                                case TaskResult.Stopped:
                                    functionParameter1 = "4";
                                    break;
                                default:
                                    functionParameter1 = "0";
                                    break;
                            }

                            functionParameter2 = theTaskResult.ToString();
                            functionCallExpression = string.Format("{0}(\"{1}\")", eventFunctionName, functionParameter1);
                        

                            break;

                        case AMLEventType.OnTaskFailure:
                            eventFunctionName = "OnTaskFailure";
                            // The failure and error events pass the first stack item's function
                            // and step number, the error text escaped by EscapeString, and the
                            // code. Because they read StackItems[0], they need a non-empty error
                            // stack.
                            errorExpandedString = AutoMate.VariableEngine.VariableEngine.EscapeString(TaskErrorStack.ErrorText, true, 1024);
                            functionCallExpression =
                                string.Format("{0}(\"{1}\", {2}, {3}, {4})",
                                eventFunctionName,
                                TaskErrorStack.StackItems[0].TaskFunctionName,
                                TaskErrorStack.StackItems[0].StepNumber,
                                errorExpandedString,
                                TaskErrorStack.ErrorCode);
                            break;

                        case AMLEventType.OnStepStart:
                            eventFunctionName = "OnStepStart";
                            functionCallExpression =
                                string.Format("{0}(\"{1}\", {2})",
                                eventFunctionName,
                                CurrentFunctionName,
                                CurrentStepNumber);
                            break;

                        case AMLEventType.OnStepEnd:
                            eventFunctionName = "OnStepEnd";
                            // OnStepEnd names the function that owns the step just executed and
                            // that step's one-based number, not the current staging position.
                            functionCallExpression =
                                string.Format("{0}(\"{1}\", {2})",
                                eventFunctionName,
                                _FunctionStepBeingExecuted.Parent.GetParentFunction().Name,
                                _FunctionStepBeingExecuted.StepIndex + 1);
                            break;

                        case AMLEventType.OnStepError:
                            eventFunctionName = "OnStepError";
                            errorExpandedString = AutoMate.VariableEngine.VariableEngine.EscapeString(ErrorStack.ErrorText, true, 1024);
                            functionCallExpression =
                                string.Format("{0}(\"{1}\", {2}, {3}, {4})",
                                eventFunctionName,
                                ErrorStack.StackItems[0].TaskFunctionName,
                                ErrorStack.StackItems[0].StepNumber,
                                errorExpandedString,
                                ErrorStack.ErrorCode);
                        break;
                    }

                    // Nothing runs once the interpreter has timed out, or when the task lacks the
                    // event function.
                    if (!String.IsNullOrEmpty(eventFunctionName) && !String.IsNullOrEmpty(functionCallExpression) && (_Interpreter.HasTimedOut == false))
                    {
                        theFunction = _ExecutingTask.GetFunction(eventFunctionName);
                        if (theFunction != null)
                        {
                            if (theFunction.Steps.Count > 0)
                            {
                                CurrentlyExecutingAMLEvent = AMLEvent; //turn this on before because we could end our biggest Try...Catch up ahead and call->ExecuteAMLEvent
                                _VariableEngine.ExecuteExpression(functionCallExpression);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    throw new UnhandledErrorInAMLEventException(eventFunctionName, exp);
                }
                finally
                {
                    // Restored on success and failure alike, so a failed handler does not block
                    // later events.
                    CurrentlyExecutingAMLEvent = previousAMLEvent;
                    continueExecution = true;
                }
            }

            return continueExecution;
        } //ExecuteAMLEvent


        /// <summary>
        /// Compares tags case-insensitively. If several actions match, the license state of the
        /// last one decides, and an unknown tag gives false.
        /// </summary>
        public bool IsActionSupported(string ActionName)
        {
            bool isSupported = false;
            var actInstances = _Pc.GetActionInstances();

            foreach (ActionInfo actInstance in actInstances)
            {
                if (string.Compare(actInstance.Tag, ActionName, true) == 0)
                {
                    isSupported = LicenseKey.IsComponentActive(actInstance.GetMetadata().LicenseId);
                }
            }

            return isSupported;
        }

        /// <summary>
        /// The member names match the event function names that ExecuteAMLEvent calls.
        /// </summary>
        private enum AMLEventType
        {
            None = 0,
            OnTaskStart = 1,
            OnTaskEnd = 2,
            OnTaskFailure = 3,
            OnStepStart = 4,
            OnStepEnd = 5,
            OnStepError = 6,
        }

        /// <summary>
        /// The phase is stored as an int in each runtime stack frame and cast back when a function
        /// is left, so a value identifies the same phase across a call.
        /// </summary>
        private enum TaskPhase
        {
            None = 0,
            ExecuteTaskStart = 1,
            ExecutingTaskStart = 2,
            MainExecutionBlock = 3,
            ExecuteStep = 4,
            ExecutingStep = 5,
            ExecuteStepStart = 6,
            ExecutingStepStart = 7,
            ExecuteStepError = 8,
            ExecutingStepError = 9,
            ExecuteStepEnd = 10,
            ExecutingStepEnd = 11,
            ExecuteFunctionStepEnd = 12,
            ExecuteTaskFailure = 13,
            ExecutingTaskFailure = 14,
            ExecuteTaskEnding = 15,
            ExecutingTaskEnding = 16,
            ExecuteTaskCompleted = 17,
            ExecutingTaskCompleted = 18,
            TaskCompleted = 19,
        }
    }
}
