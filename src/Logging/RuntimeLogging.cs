using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using AutoMate.Constructs;
using AutoMate.Constructs.v11;
using AutoMate.Logging.Targets;
using AutoMate.Logging;
using AutoMate.Logging.Entry;
using AutoMate.Interpreter.API;
using AutoMate.Utilities.v11;
using AutoMate.Interpreter.Runtime;

namespace AutoMate.Interpreter.Logging
{
    /// <summary>
    /// Uses the State Engine logging framework to structure logging.
    /// </summary>
    internal class RuntimeLogging
    {

        #region Local stuff...

        #region Local variables

        /// <summary>
        /// The runtime properties used to fill in task event entries.
        /// </summary>
        private ReadOnlyRuntimeProperties _CurrentRuntimeProperties;

        /// <summary>
        /// The logging engine to write messages whose destiny is not known to the default log.
        /// </summary>
        private LoggingEngine DefaultLogger = null;

        /// <summary>
        /// The logging engine to write debug messages to for attached consoles.
        /// </summary>
        private LoggingEngine DebugConsoleLoggingEngine = null;

        /// <summary>
        /// The logging engine to write error messages to the Windows event log.
        /// </summary>
        private LoggingEngine WindowsEventLog = null;

        /// <summary>
        /// The logging engine to write task events out to plain text for.
        /// </summary>
        private LoggingEngine TaskEventsTextLog = null;

        /// <summary>
        /// A special case for task-level logging: when we're doing instance-level logging,
        /// the TaskEvents logging target is configured to log everything to the instance logfile.
        /// </summary>
        private LoggingEngine InstanceEventTextLog = null;

        /// <summary>
        /// The logging engine to write system events out to plain text for.
        /// </summary>
        private LoggingEngine SystemEventsTextLog = null;

        /// <summary>
        /// The logging engine to write task events to the database for.
        /// </summary>
        private LoggingEngine TaskEventDatabaseLog = null;

        /// <summary>
        /// The way the internal task-level text logging engine works, there's no
        /// give to be able to change its logfile.  This provides for the support
        /// of writing task-level events to a *different* location, too.
        /// </summary>
        private LoggingEngine AdditionalTaskEventsTextLog = null;

        /// <summary>
        /// The set of logging engines that will be invoked on events in the Execution Engine
        /// </summary>
        private List<LoggingEngine> Engines = new List<LoggingEngine>();

        /// <summary>
        /// Text-file logging options for TaskEvents type logging
        /// </summary>
        private TextLoggingOptions TaskEventsTextFileLoggingOptions = new TextLoggingOptions();

        /// <summary>
        /// Text-file logging options for SystemEvents type logging
        /// </summary>
        private TextLoggingOptions SystemEventsTextFileLoggingOptions = new TextLoggingOptions();

        /// <summary>
        /// Database logging options for TaskEvents type logging
        /// </summary>
        private DatabaseLoggingOptions DatabaseLoggingOptions = new DatabaseLoggingOptions();

        /// <summary>
        /// Boolean indicator whether or not to include step input and output information
        /// as part of the logging process.  It is set once from the task service preferences
        /// when the logging is constructed.
        /// </summary>
        public bool LogExtendedStepInformation = false;

        #endregion

        public RuntimeLogging(TaskServicePreferencesConstruct theConstruct, ReadOnlyRuntimeProperties RuntimeProperties)
            : this(theConstruct, RuntimeProperties, false)
        {
        }

        public RuntimeLogging(TaskServicePreferencesConstruct theConstruct, ReadOnlyRuntimeProperties RuntimeProperties, bool IgnoreExecutionLogging)
        {
            MapLoggingPreferencesToLocal(theConstruct);

            DebugConsoleLoggingEngine = new LoggingEngine(new DebugConsoleLoggingTarget());

            string eventSource = string.Empty;
            if (InfoManager.IsBPA)
                eventSource = "Automate Enterprise 2022";
            else
                eventSource = "Automate 2022";

            // WindowsEventLog and DefaultLogger are separate engines with the same event source.
            // Both are added to Engines so Shutdown and FlushAll reach them; the debug console
            // engine is not added.
            WindowsEventLog = new LoggingEngine(new WindowsEventLogLoggingTarget(eventSource));
            Engines.Add(WindowsEventLog);

            // DefaultLogger must exist before the file and database engines are built, because
            // their catch blocks report through LogMessageToDefault.
            DefaultLogger = new LoggingEngine(new WindowsEventLogLoggingTarget(eventSource));
            Engines.Add(DefaultLogger);

            // With IgnoreExecutionLogging set, only the debug console, the Windows event log and
            // the default logger are created, and every file and database engine stays null.
            if (!IgnoreExecutionLogging)
            {
                if (TaskEventsTextFileLoggingOptions.Enabled)
                {
                    try
                    {
                        // The instance log only exists when instance logging is on and a non-blank
                        // path was mapped; otherwise InstanceEventTextLog stays null and LogEvent
                        // skips it.
                        if (theConstruct.InstanceLogging && !string.IsNullOrWhiteSpace(TaskEventsTextFileLoggingOptions.InstanceLogfile))
                        {
                            // An existing instance logfile is emptied instead of deleted, so every
                            // run starts that instance log from zero entries.
                            if (File.Exists(TaskEventsTextFileLoggingOptions.InstanceLogfile))
                                File.WriteAllText(TaskEventsTextFileLoggingOptions.InstanceLogfile, string.Empty);

                            TaskEventsCSVFileLoggingTarget instanceLog =
                                new TaskEventsCSVFileLoggingTarget(TaskEventsTextFileLoggingOptions.InstanceLogfile);

                            instanceLog.TrimmingThreshold = TaskEventsTextFileLoggingOptions.TrimPercentage;
                            instanceLog.TrimSetting = CSVFileLoggingTarget.TrimType.PERCENTAGE;
                            instanceLog.CacheMetric = CacheMetricType.Time;
                            instanceLog.MaxFileSize = TaskEventsTextFileLoggingOptions.TrimAtKb;

                            InstanceEventTextLog = new LoggingEngine(instanceLog);
                            Engines.Add(InstanceEventTextLog);
                        }

                        TaskEventsCSVFileLoggingTarget taskLog =
                            new TaskEventsCSVFileLoggingTarget(TaskEventsTextFileLoggingOptions.Logfile);

                        taskLog.TrimmingThreshold = TaskEventsTextFileLoggingOptions.TrimPercentage;
                        taskLog.TrimSetting = CSVFileLoggingTarget.TrimType.PERCENTAGE;
                        taskLog.CacheMetric = CacheMetricType.Time;
                        taskLog.MaxFileSize = TaskEventsTextFileLoggingOptions.TrimAtKb;

                        TaskEventsTextLog = new LoggingEngine(taskLog);
                        Engines.Add(TaskEventsTextLog);
                    }
                    catch (Exception ex)
                    {
                        this.TaskEventsTextLog = null;

                        LogMessageToDefault("Task-level text logging could not be initialized: " + ex.Message,
                            AutoMateLogMsgType.Error);
                    }

                    // The system-event text log is tried separately, so if the task log fails the
                    // system log can still be set up, and the other way round.
                    try
                    {
                        TaskEventsCSVFileLoggingTarget systemLog =
                            new TaskEventsCSVFileLoggingTarget(SystemEventsTextFileLoggingOptions.Logfile);

                        systemLog.TrimmingThreshold = SystemEventsTextFileLoggingOptions.TrimPercentage;
                        systemLog.TrimSetting = CSVFileLoggingTarget.TrimType.PERCENTAGE;
                        systemLog.CacheMetric = CacheMetricType.Time;
                        systemLog.MaxFileSize = SystemEventsTextFileLoggingOptions.TrimAtKb;

                        SystemEventsTextLog = new LoggingEngine(systemLog);
                        Engines.Add(SystemEventsTextLog);
                    }
                    catch (Exception ex)
                    {
                        this.SystemEventsTextLog = null;

                        LogMessageToDefault("System-level text logging could not be initialized: " + ex.Message,
                            AutoMateLogMsgType.Error);
                    }
                }

                if (this.DatabaseLoggingOptions.Enabled)
                {
                    try
                    {
                        TaskEventsDatabaseLoggingTarget dbLog =
                            new TaskEventsDatabaseLoggingTarget(DatabaseLoggingTarget.DatabaseServerType.SqlServer,
                                this.DatabaseLoggingOptions.ConnectionString);

                        dbLog.CacheMetric = CacheMetricType.Time;

                        TaskEventDatabaseLog = new LoggingEngine(dbLog);
                        Engines.Add(TaskEventDatabaseLog);
                    }
                    catch (Exception ex)
                    {
                        this.TaskEventDatabaseLog = null;

                        LogMessageToDefault("Database logging could not be initialized: " + ex.Message,
                            AutoMateLogMsgType.Error);
                    }
                }
            }

            // This must run before any task event is created, because CreateTaskEventEntry reads
            // _CurrentRuntimeProperties without a null check.
            UpdateRuntimeProperties(RuntimeProperties);
        }

        public void AddTaskEventsTextLog(string Logfile)
        {
            try
            {
                TaskEventsCSVFileLoggingTarget csvLog =
                    new TaskEventsCSVFileLoggingTarget(Logfile);

                // This extra log uses FIXED trimming with a threshold of 0, unlike the percentage
                // trimming set by the preferences for the other text logs.
                csvLog.TrimmingThreshold = 0;
                csvLog.TrimSetting = CSVFileLoggingTarget.TrimType.FIXED;
                csvLog.CacheMetric = CacheMetricType.Time;

                // The target directory is created up front, so a logfile path in a folder that
                // does not exist yet still works. A path without a directory part throws here and
                // is reported through the catch.
                Directory.CreateDirectory(Path.GetDirectoryName(Logfile));

                AdditionalTaskEventsTextLog = new LoggingEngine(csvLog);
                Engines.Add(AdditionalTaskEventsTextLog);

                // Once the additional log is set up, setting EventsToLog to None turns off the
                // filtered task-events text log from now on. Task events then reach only the
                // additional log, the instance log and the database.
                TaskEventsTextFileLoggingOptions.EventsToLog = LoggingEvents.None;
            }
            catch (Exception ex)
            {
                this.AdditionalTaskEventsTextLog = null;

                LogMessageToDefault("Extended Task-level text logging could not be initialized: " + ex.Message,
                    AutoMateLogMsgType.Error);
            }
        }

        /// <summary>
        /// Shuts down all of the logging engines and forgets them.
        /// </summary>
        public void Shutdown()
        {
            foreach (LoggingEngine le in Engines)
                le.Shutdown();

            // The list is cleared, but the engine fields still point at engines that have been
            // shut down, so later LogEvent calls still write to them.
            Engines.Clear();
        }

        /// <summary>
        /// Flushes all of the logging engines.
        /// </summary>
        public void FlushAll()
        {
            foreach (LoggingEngine le in Engines)
                le.Flush();
        }

        private void MapLoggingPreferencesToLocal(TaskServicePreferencesConstruct theConstruct)
        {
            // These defaults under the default log folder are used whenever the preferences leave
            // a logfile path null or empty.
            string taskLogfile = Path.Combine(InfoManager.GetDefaultLogFilePath(), "AutoMate11TaskEvents.txt");
            string systemLogfile = Path.Combine(InfoManager.GetDefaultLogFilePath(), "AutoMate11SystemEvents.txt");

            if (!string.IsNullOrEmpty(theConstruct.TaskTextLogFile))
                taskLogfile = theConstruct.TaskTextLogFile;

            if (!string.IsNullOrEmpty(theConstruct.SystemTextLogFile))
                systemLogfile = theConstruct.SystemTextLogFile;

            TaskEventsTextFileLoggingOptions.Enabled = theConstruct.UseTextFileLogging;
            TaskEventsTextFileLoggingOptions.TrimAtKb = theConstruct.TextLogMaxSize;
            TaskEventsTextFileLoggingOptions.TrimPercentage = theConstruct.TextLogTrimPercentage;
            TaskEventsTextFileLoggingOptions.Logfile = taskLogfile;
            // EventsToLog is cleared here because the mapping below only ORs flags into it, so a
            // leftover value would otherwise add to the new selection.
            TaskEventsTextFileLoggingOptions.EventsToLog = LoggingEvents.None;

            if (theConstruct.InstanceLogging && !string.IsNullOrEmpty(theConstruct.InstanceTextLogFile))
                TaskEventsTextFileLoggingOptions.InstanceLogfile = theConstruct.InstanceTextLogFile;

            MapConstructToTaskEventsToLog(TaskEventsTextFileLoggingOptions, theConstruct);

            SystemEventsTextFileLoggingOptions.Enabled = theConstruct.UseTextFileLogging;
            SystemEventsTextFileLoggingOptions.TrimAtKb = theConstruct.TextLogMaxSize;
            SystemEventsTextFileLoggingOptions.TrimPercentage = theConstruct.TextLogTrimPercentage;
            // The system options are cleared for the same reason: MapConstructToSystemEventsToLog
            // only ORs flags in.
            SystemEventsTextFileLoggingOptions.EventsToLog = LoggingEvents.None;
            MapConstructToSystemEventsToLog(SystemEventsTextFileLoggingOptions, theConstruct);
            SystemEventsTextFileLoggingOptions.Logfile = systemLogfile;

            this.DatabaseLoggingOptions.Enabled = theConstruct.DbLogEnabled;
            // The connection string is taken from the clear-value property and handed directly to
            // the database target.
            this.DatabaseLoggingOptions.ConnectionString = theConstruct.DbLogDataSourceClearValue;
            this.DatabaseLoggingOptions.EventsToLog = LoggingEvents.None;
            MapConstructToTaskEventsToLog(this.DatabaseLoggingOptions, theConstruct);

            LogExtendedStepInformation = theConstruct.LogExtendedStepInformation;
        }

        private void MapConstructToTaskEventsToLog(LoggingOptions options, TaskServicePreferencesConstruct theConstruct)
        {
            // Instance logging overrides the individual task and step checkboxes with
            // LoggingEvents.All; the individual flags only count when it is off.
            if (theConstruct.InstanceLogging)
            {
                options.EventsToLog = LoggingEvents.All;
            }
            else
            {
                if (theConstruct.TextLogTaskStart)
                    options.EventsToLog |= LoggingEvents.TaskStart;
                if (theConstruct.TextLogTaskEnd)
                    options.EventsToLog |= LoggingEvents.TaskEnd;
                if (theConstruct.TextLogStepDetails)
                    options.EventsToLog |= LoggingEvents.StepProcessing;
                if (theConstruct.TextLogStepStart)
                    options.EventsToLog |= LoggingEvents.StepStart;
                if (theConstruct.TextLogStepEnd)
                    options.EventsToLog |= LoggingEvents.StepEnd;
            }
        }

        private void MapConstructToSystemEventsToLog(LoggingOptions Options, TaskServicePreferencesConstruct theConstruct)
        {
            // Brief and verbose both map to the single SystemInformational flag; the logging here
            // does not tell the two levels apart.
            if (theConstruct.LogTextSystemBrief || theConstruct.LogTextSystemVerbose)
                Options.EventsToLog |= LoggingEvents.SystemInformational;
            if (theConstruct.LogTextSystemWarnings)
                Options.EventsToLog |= LoggingEvents.SystemWarning;
            if (theConstruct.LogTextSystemErrors)
                Options.EventsToLog |= LoggingEvents.SystemErrors;
        }

        #endregion

        public void UpdateRuntimeProperties(ReadOnlyRuntimeProperties RuntimeProperties)
        {
            this._CurrentRuntimeProperties = RuntimeProperties;
        }

        #region ExecutionLogging Types and Events and functions

        /// <summary>
        /// Various types of events that are to be logged.
        /// </summary>
        internal enum LogEventType
        {
            /// <summary>Unknown log event type</summary>
            Unknown = 0x0,
            /// <summary>Start of task</summary>
            TaskStart = 0x1,
            /// <summary>Task end with Success</summary>
            TaskSuccess = 0x2,
            /// <summary>Task end with Failure</summary>
            TaskFailure = 0x3,
            /// <summary>Task end with Stopped</summary>
            TaskStopped = 0x4,
            /// <summary>Task end with Abort</summary>
            TaskAborted = 0x5,
            /// <summary>Task end with Critical Failure</summary>
            TaskCritical = 0x6,
            /// <summary>Task end with Unknown</summary>
            TaskEndedUnknown = 0x7,

            /// <summary>Step start</summary>
            StepStart = 0x8,
            /// <summary>Step end with Success</summary>
            StepEndSuccess = 0x9,
            /// <summary>Step end with Failure</summary>
            StepEndFail = 0xA,
            /// <summary>Step end with Stopped</summary>
            StepEndStop = 0xB,
            /// <summary>Step end with Abort</summary>
            StepEndAbort = 0xC,
            /// <summary>Step end with detailed execution information</summary>
            StepDetail = 0xD,
            /// <summary>Step start with information text.</summary>
            StepInfo = 0xE,

            /// <summary>Informational log message.</summary>
            Info = 0xF,
            /// <summary>Warning log message.</summary>
            Warning = 0x10,
            /// <summary>Error log message.</summary>
            Error = 0x11,
            /// <summary>Extended step information, including a Step's input and output variables in the form of expressions being evaluated.</summary>
            StepDetailExtended = 0x12
        }

        /// <summary>
        /// Identifies the log(s) that a logging method should target.
        /// 
        /// Basically necessary as a rough equivalent for the target log parameter on CCISLogMessage for source compatibility.
        /// </summary>
        [Flags]
        internal enum TargetLog
        {
            /// <summary>
            /// These values are bit flags so they can be combined; All sets every bit, so it
            /// includes any log added later.
            /// </summary>
            None = 0,
            AutoMateLog = 1,
            WindowsEventLog = 2,
            All = int.MaxValue
        }


        #endregion

        #region Runtime logging; ByState rather than ByEventType

        /// <summary>
        /// This fills the task, function, instance and step identifiers from the runtime properties
        /// at the time of the call, so entries follow the latest UpdateRuntimeProperties.
        /// </summary>
        private TaskEventEntry CreateTaskEventEntry(LogEventType EventType, string Message)
        {
            TaskEventEntry ns = GetNewTaskEventEntry(
                                            _CurrentRuntimeProperties.CurrentTaskName,
                                            _CurrentRuntimeProperties.CurrentFunctionName,
                                            _CurrentRuntimeProperties.ManagedTaskId,
                                            _CurrentRuntimeProperties.InstanceId,
                                            _CurrentRuntimeProperties.CurrentStepInstanceId,
                                            _CurrentRuntimeProperties.CurrentStepNumber);

            // Entry times are in UTC, not local time.
            ns.EntryDateTime = DateTime.UtcNow;
            ns.ComputerName = Environment.MachineName;
            ns.Message = Message;
            ns.EventType = EventType;
            return ns;
        }

        private SystemEventEntry CreateSystemEventEntry(AutoMateLogMsgType EventType, string Message)
        {
            SystemEventEntry ns = new SystemEventEntry();
            ns.EntryDateTime = DateTime.UtcNow;
            ns.ComputerName = Environment.MachineName;
            ns.EventType = EventType;
            ns.Message = Message;
            return ns;
        }

        private TaskEventEntry GetNewTaskEventEntry(string taskname, string functionName, string taskID, string instanceID, string stepInstanceID, int stepNumber)
        {
            TaskEventEntry ns = new TaskEventEntry();
            ns.TaskName = taskname;
            ns.FunctionName = functionName;
            ns.TaskId = taskID;
            ns.InstanceId = instanceID;
            ns.StepInstanceId = stepInstanceID;
            ns.StepNumber = stepNumber;
            return ns;
        }

        /// <summary>
        /// This maps a fine-grained runtime event type to the coarser LoggingEvents flag that the
        /// options store. For example, every task end outcome (success, failure, stop, abort,
        /// critical, unknown) checks the single TaskEnd flag.
        /// </summary>
        protected bool OptionsHasEventType(LoggingOptions theOptions, LogEventType EventType)
        {
            bool retval = false;

            switch (EventType)
            {
                case LogEventType.TaskStart:
                    retval = theOptions.IsEventActive(LoggingEvents.TaskStart);
                    break;
                case LogEventType.TaskSuccess:
                case LogEventType.TaskFailure:
                case LogEventType.TaskStopped:
                case LogEventType.TaskAborted:
                case LogEventType.TaskCritical:
                case LogEventType.TaskEndedUnknown:
                    retval = theOptions.IsEventActive(LoggingEvents.TaskEnd);
                    break;

                case LogEventType.StepStart:
                    retval = theOptions.IsEventActive(LoggingEvents.StepStart);
                    break;

                case LogEventType.StepEndSuccess:
                case LogEventType.StepEndFail:
                case LogEventType.StepEndStop:
                case LogEventType.StepEndAbort:
                    retval = theOptions.IsEventActive(LoggingEvents.StepEnd);
                    break;

                case LogEventType.StepDetail:
                case LogEventType.StepInfo:
                    retval = theOptions.IsEventActive(LoggingEvents.StepProcessing);
                    break;

                case LogEventType.Error:
                    retval = theOptions.IsEventActive(LoggingEvents.SystemErrors);
                    break;
                case LogEventType.Warning:
                    retval = theOptions.IsEventActive(LoggingEvents.SystemWarning);
                    break;
                case LogEventType.Info:
                    retval = theOptions.IsEventActive(LoggingEvents.SystemInformational);
                    break;

                // StepDetailExtended is gated only by LogExtendedStepInformation, not by the
                // option flags, so it goes to every engine that checks options whenever that
                // preference is on.
                case LogEventType.StepDetailExtended:
                    retval = LogExtendedStepInformation;
                    break;
                // Unknown and any unlisted value fall through with false, so only the additional
                // and instance logs, which are not filtered, would record them.
                default:
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Logs an event by EventType logging event to those engines that expect it.
        /// </summary>
        public void LogEvent(LogEventType EventType)
        {
            this.LogEvent(EventType, String.Empty);
        }

        /// <summary>
        /// Logs an event by EventType logging event to those engines that expect it.
        /// </summary>
        /// <param name="EventType">A runtime type to identify the sort of message.</param>
        /// <param name="Entry">The entry to log.</param>
        public void LogEvent(LogEventType EventType, TaskEventEntry Entry)
        {
            List<LoggingEngine> EngsForEventType = new List<LoggingEngine>();
            // The additional and instance logs are added without any event-type check, so they
            // receive every task event, including Info, Warning and Error entries.
            if (AdditionalTaskEventsTextLog != null)
                EngsForEventType.Add(AdditionalTaskEventsTextLog);

            if (TaskEventsTextLog != null && OptionsHasEventType(this.TaskEventsTextFileLoggingOptions, EventType))
                EngsForEventType.Add(TaskEventsTextLog);

            if (InstanceEventTextLog != null)
                EngsForEventType.Add(InstanceEventTextLog);


            if (SystemEventsTextLog != null && OptionsHasEventType(this.SystemEventsTextFileLoggingOptions, EventType))
                EngsForEventType.Add(SystemEventsTextLog);

            if (TaskEventDatabaseLog != null && OptionsHasEventType(this.DatabaseLoggingOptions, EventType))
                EngsForEventType.Add(TaskEventDatabaseLog);

            foreach (LoggingEngine le in EngsForEventType)
            {
                // Every failed write is reported to the default logger and the loop goes on, so
                // one broken engine never keeps the entry from the engines after it.
                try
                {
                    le.Write(Entry);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("There was an issue logging event of type {0} to log type {1}.  The message text to log was: \"{2}\".  The reason why it could not be written was: \"{3}\"",
                        EventType.ToString(),
                        le.LogTargetType.ToString(),
                        Entry.Message,
                        ex.Message);
                    this.LogMessageToDefault(msg, AutoMateLogMsgType.Error);
                }
            }

        }

        /// <summary>
        /// Logs an event by EventType logging event to those engines that expect it.
        /// </summary>
        /// <param name="EventType">A runtime type to identify the sort of message.</param>
        /// <param name="MessageText">A free text information message</param>
        public void LogEvent(LogEventType EventType, string MessageText)
        {
            TaskEventEntry ns = CreateTaskEventEntry(EventType, MessageText);
            LogEvent(EventType, ns);

            // With extended information on, a StepDetail event is written twice: first as
            // StepDetail and then as a separate StepDetailExtended entry with the same message
            // text.
            if (EventType == LogEventType.StepDetail && this.LogExtendedStepInformation)
            {
                TaskEventEntry nsExtended = CreateTaskEventEntry(LogEventType.StepDetailExtended, MessageText);
                LogEvent(LogEventType.StepDetailExtended, nsExtended);
            }
        }

        public void SystemEvent(AutoMateLogMsgType EventType, string MessageText)
        {
            SystemEventEntry ns = CreateSystemEventEntry(EventType, MessageText);

            List<LoggingEngine> EngsForEventType = new List<LoggingEngine>();

            // System events go only to the system text log. Its options are not checked here, so
            // the system checkboxes do not filter these entries.
            if (SystemEventsTextLog != null)
                EngsForEventType.Add(SystemEventsTextLog);

            foreach (LoggingEngine le in EngsForEventType)
            {
                try
                {
                    le.Write(ns);

                }
                catch (Exception ex)
                {
                    string msg = string.Format("There was an issue logging event of type {0} to log type {1}.  The message text to log was: \"{2}\".  The reason why it could not be written was: \"{3}\"",
                        EventType.ToString(),
                        le.LogTargetType.ToString(),
                        ns.Message,
                        ex.Message);
                    this.LogMessageToDefault(msg, AutoMateLogMsgType.Error);
                }
            }
        }

        /* --------------------------------------- EQUIVALENT TO OLD {LOG} (+Logger, through CCISLogMessage) --------------------------------------*/
        public void LogMessage(string MessageText, AutoMateLogMsgType MessageType, TargetLog LogTarget)
        {
            EventEntry eeToLog = AutoMateLogMsgToEventEntry(MessageText, MessageType);

            // Messages sent to the AutoMate log are always recorded as LogEventType.Error,
            // whatever MessageType says, so they pass only where SystemErrors is enabled or the
            // log is unfiltered.
            if ((LogTarget & TargetLog.AutoMateLog) == TargetLog.AutoMateLog)
            {
                LogEventType letToLog = LogEventType.Error;

                TaskEventEntry theEntry =
                    this.CreateTaskEventEntry(letToLog, MessageText);

                this.LogEvent(letToLog, theEntry);
            }

            // Only this branch uses MessageType, through its severity mapping; TargetLog.All has
            // every bit set, so it matches both branches.
            if ((LogTarget & TargetLog.WindowsEventLog) == TargetLog.WindowsEventLog)
            {
                if (WindowsEventLog != null)
                    WindowsEventLog.Write(eeToLog);
            }
        }

        /// <summary>
        /// Logs a message to the AutoMate log using the specified <see cref="AutoMateLogMsgType" />.
        /// </summary>
        /// <param name="MessageText"></param>
        /// <param name="MessageType"></param>
        public void LogMessage(string MessageText, AutoMateLogMsgType MessageType)
        {
            LogMessage(MessageText, MessageType, TargetLog.All);
        }

        /* --------------------------------------- EQUIVALENT TO OLD {ECHO} (through CCISLogMessage) --------------------------------------*/
        public void WriteDebugMessage(string MessageText, string TargetLogTag)
        {
            // TargetLogTag is not used; every debug message goes to the console engine at Verbose
            // severity.
            DebugConsoleLoggingEngine.Write(new EventEntry(MessageText, EntrySeverity.Verbose));
        }

        public void WriteDebugMessage(string MessageText)
        {
            WriteDebugMessage(MessageText, String.Empty);
        }
        /* ------------------------- NON-COMPATABILITY function(s) -------------------------------------*/

        /// <summary>
        /// Allows a logging target to spew forth information about it's current state.
        /// </summary>
        public void LogMessageToDefault(string MessageText, AutoMateLogMsgType MessageType)
        {
            // DefaultLogger is never null after construction, so this can be called from the
            // constructor's own error handlers.
            DefaultLogger.Write(this.AutoMateLogMsgToEventEntry(MessageText, MessageType));
        }

        protected EventEntry AutoMateLogMsgToEventEntry(string MessageText, AutoMateLogMsgType MessageType)
        {
            EntrySeverity es;
            switch (MessageType)
            {
                case AutoMateLogMsgType.Information:
                    es = EntrySeverity.Information;
                    break;
                case AutoMateLogMsgType.Error:
                    es = EntrySeverity.Error;
                    break;
                case AutoMateLogMsgType.Warning:
                    es = EntrySeverity.Warning;
                    break;
                // Critical is written at Warning severity, and any unlisted type also falls back
                // to Warning.
                case AutoMateLogMsgType.Critical:
                    es = EntrySeverity.Warning;
                    break;
                case AutoMateLogMsgType.Start:
                    es = EntrySeverity.Verbose;
                    break;
                default:
                    es = EntrySeverity.Warning;
                    break;
            }

            EventEntry eeToLog = new EventEntry(MessageText, es);
            return eeToLog;
        }

        #endregion
    }
}
