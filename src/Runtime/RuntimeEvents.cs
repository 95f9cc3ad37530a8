using AutoMate.Tasks;
using AutoMate.Interpreter.API.Errors;
using AutoMate.Interpreter.Functions.Error;

namespace AutoMate.Interpreter.Runtime
{
    #region Non-state-changing events...

    #region Informational events

    /// <summary>
    /// Represents the method that will handle breakpoint-related errors.
    /// </summary>
    public delegate void BreakpointErrorHandler(object sender, EventArguments.BreakpointErrorArgs args);

    /// <summary>
    /// Represents the method that will handle variable creation events.
    /// </summary>
    public delegate void VariableCreatedHandler(object sender, EventArguments.VariableCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle session constructions.
    /// </summary>
    public delegate void SessionCreatedHandler(object sender, EventArguments.SessionCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle list/queue/array constructions.
    /// </summary>
    public delegate void ArrayCreatedHandler(object sender, EventArguments.ArrayCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle structure created events.
    /// </summary>
    public delegate void StructureCreatedHandler(object sender, EventArguments.StructureCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle dataset created events.
    /// </summary>
    public delegate void DatasetCreatedHandler(object sender, EventArguments.DatasetCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle assembly load/construction events.
    /// </summary>
    public delegate void AssemblyObjectCreatedHandler(object sender, EventArguments.AssemblyObjectCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle COM object load/construction events.
    /// </summary>
    public delegate void COMObjectCreatedHandler(object sender, EventArguments.COMObjectCreatedArgs args);

    /// <summary>
    /// Represents the method that will handle debug output messages.
    /// </summary>
    public delegate void WriteToDebugOutputHandler(object sender, EventArguments.WriteToDebugOutputArgs args);

    /// <summary>
    /// Represents the method that will handle clearing of the debug output console.
    /// </summary>
    public delegate void ClearDebugOutputHandler(object sender, EventArguments.ClearDebugOutputArgs args);

    /// <summary>
    /// Represents the method that will handle constructions of an output log.
    /// </summary>
    public delegate void WriteToOutputLogHandler(object sender, EventArguments.WriteToOutputLogArgs args);

    /// <summary>
    /// Represents the method that will handle the start of a step's runtime execution.
    /// </summary>
    public delegate void StepStartedHandler(object sender, EventArguments.StepStartedArgs args);

    /// <summary>
    /// Represents the method that will handle the notification of the progression of a task.
    /// </summary>
    public delegate void ProgressChangedHandler(object sender, EventArguments.ProgressChangedArgs args);

    #endregion

    #region Informational state-changing events

    /// <summary>
    /// Represents the method that will handle the notification of task state changing to or from running/paused.
    /// </summary>
    public delegate void TaskStateChangedHandler(object sender, EventArguments.TaskStateChangedArgs args);

    /// <summary>
    /// Represents the method that will handle the notification of a step being ended by the runtime.
    /// </summary>
    public delegate void StepEndedHandler(object sender, EventArguments.StepEndedArgs args);

    /// <summary>
    /// Represents the method that will handle subtask return events.
    /// </summary>
    public delegate void TaskResumedFromSubtaskHandler(object sender, EventArguments.TaskResumedFromSubtaskArgs args);

    /// <summary>
    /// Represents the method that will handle pausing of a task for the user interface.
    /// </summary>
    public delegate void TaskPausedHandler(object sender, EventArguments.TaskPausedArgs args);

    /// <summary>
    /// Represents the method that will handle beginning of task execution events.
    /// </summary>
    public delegate void TaskStartedHandler(object sender, EventArguments.TaskStartedArgs args);

    /// <summary>
    /// Represents the method that will handle end of task execution events.
    /// </summary>
    public delegate void TaskEndedHandler(object sender, EventArguments.TaskEndedArgs args);

    /// <summary>
    /// Represents the method that will handle beginning of subtask execution events.
    /// </summary>
    public delegate void SubtaskStartedHandler(object sender, EventArguments.SubtaskStartedArgs args);

    /// <summary>
    /// Represents the method that will handle end of subtask execution events.
    /// </summary>
    public delegate void SubtaskEndedHandler(object sender, EventArguments.SubtaskEndedArgs args);

    /// <summary>
    /// Represents the method that will handle step error handling events.
    /// </summary>
    public delegate void StepErrorHandler(object sender, EventArguments.StepErrorArgs args);

    /// <summary>
    /// Represents the method that will handle task function resume events.
    /// </summary>
    public delegate void TaskFunctionResumedHandler(object sender, EventArguments.TaskFunctionResumedArgs args);

    /// <summary>
    /// Represents the method that will handle task function end events.
    /// </summary>
    public delegate void TaskFunctionEndedHandler(object sender, EventArguments.TaskFunctionEndedArgs args);

    /// <summary>
    /// Represents the method that will handle task function start events.
    /// </summary>
    public delegate void TaskFunctionStartedHandler(object sender, EventArguments.TaskFunctionStartedArgs args);

    #endregion

    #endregion

}
