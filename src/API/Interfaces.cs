/*
 * Declares the contracts between the interpreter and its host or plug-in code. These are a
 * dispatcher that runs work on the host's thread, expression evaluation for the variable engine,
 * and a read-only view of the current task, step, error and workflow context. The view also hands
 * out named JSON objects as IJsonClient.
 */
using System;
using AutoMate.Constructs.v11.Json;

namespace AutoMate.Interpreter.API
{
    /// <summary>Runs a delegate synchronously on the host's thread (a UI dispatcher).</summary>
    public interface IDispatcher
    {
        void Invoke(Action action);
    }

    /// <summary>Operations the runtime offers to the variable engine.</summary>
    public interface IAutoMateOperations
    {
        /// <summary>
        /// The result comes back as object, so callers must check or cast its type themselves.
        /// </summary>
        object EvaluateAsObject(string ToEvaluate);
    }

    /// <summary>Metrics of a running task.</summary>
    public interface IRunningTaskMetrics
    {
    }

    /// <summary>Read-only view of the running context.</summary>
    public interface IAutoMateRuntimeProperties
    {
        string TasksDefaultFolder { get; }
        string AgentId { get; }
        string AgentName { get; }
        string AutoMateLogfile { get; }
        string AutoMateVersionString { get; }
        int CurrentStepNumber { get; }
        string CurrentStepInstanceId { get; }
        int CurrentStepIndex { get; }
        string CurrentAML { get; }
        string CurrentFunctionName { get; }
        string CurrentTaskName { get; }
        int LastErrorCode { get; }
        string LastErrorText { get; }
        string ManagedTaskId { get; }
        string InstanceId { get; }
        string ParentTaskName { get; }
        string CurrentWorkflowId { get; }
        string CurrentWorkflowInstanceId { get; }
        string CurrentTransactionId { get; }
        string CurrentWorkflowName { get; }
        IJsonClient GetJsonObject(string name);
    }
}

namespace AutoMate.Interpreter.API.Errors { }
namespace AutoMate.Interpreter.Functions { }
namespace AutoMate.Interpreter.Functions.Error { }
namespace AutoMate.Interpreter.Runtime.StateEngine { }
namespace AutoMate.Interpreter.Runtime.StateEngine.Errors { }
namespace AutoMate.Interpreter.Runtime.StateEngine.Functions { }
namespace AutoMate.Constructs { }
namespace AutoMate.Constructs.Variable { }
namespace AutoMate.ActionPlugin.Input { }
namespace AutoMate.ActionPlugin.Output { }
namespace AutoMate.Notifications.Core { }
namespace AutoMate.VariableEngine.Code { }
namespace AutoMate.VariableEngine.Information { }

namespace AutoMate.Constructs.v11.Json
{
    /// <summary>A JSON object kept as an action session under the tag "amjson".</summary>
    public interface IJsonClient : IDisposable
    {
    }
}
