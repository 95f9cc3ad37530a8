using System;

namespace AutoMate.Interpreter.API
{
    /// <summary>Lifecycle state of an interpreter.</summary>
    public enum TaskInterpreterState
    {
        None = 0,
        Initializing,
        Loaded,
        Initialized = Loaded,
        Ready,
        Executing,
        Paused,
        Breakpoint,
        SubComplete,
        Done,
        Completed = Done,
        Error,
        Stopped
    }

    /// <summary>Outcome of a task or subtask run; None means not finished yet.</summary>
    public enum TaskResult
    {
        None = 0,
        Unknown,
        Success,
        Failed,
        Failure,
        Critical,
        Aborted,
        Abort,
        Stopped,
        StoppedByAction,
        Error,
        Destroyed,
        SubtaskError
    }

    /// <summary>Result of executing one step.</summary>
    public enum StepResult
    {
        None = 0,
        Success,
        Error,
        FailureOutOfTryCatch,
        ReturnFromTask,
        EndTaskAborted,
        EndTaskStopped,
        EndTaskStoppedByAction,
        EndTaskErrorOutOfTryCatch
    }

    /// <summary>Kind of an output-log message.</summary>
    public enum OutputLogEventType
    {
        Information = 0,
        Warning,
        Error,
        Success,
        Verbose,
        Timing
    }

    /// <summary>Target of an output-log message.</summary>
    public enum OutputLogEventTargetType
    {
        Current = 0,
        Local
    }

    /// <summary>Event classes a log target records.</summary>
    [Flags]
    public enum LoggingEvents
    {
        None = 0,
        TaskStart = 1,
        TaskEnd = 2,
        StepStart = 4,
        StepEnd = 8,
        StepProcessing = 16,
        SystemInformational = 32,
        SystemWarning = 64,
        SystemErrors = 128,
        All = 255,
        AllEvents = All
    }

    /// <summary>Why a task started.</summary>
    public enum TaskStartReason
    {
        Unset = 0,
        Manual,
        FileSystemEvent,
        Scheduled
    }
}
