using AutoMate.Tasks;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine;
using AutoMate.VariableEngine.Information;
using AutoMate.VariableEngine.Code;
using AutoMate.ActionPlugin;
using AutoMate.ActionPlugin.Input;
using AutoMate.ActionPlugin.Output;

namespace AutoMate.Interpreter.Runtime
{
    /// <summary>
    /// Provides an interface for use by a plugin implementation that implements
    /// the ability to suspend execution or perform other out-of-band work
    /// as part of a task's execution.
    /// </summary>
    public interface IExecutionContext
    {
        /// <summary>
        /// Resets the runtime state to the beginning of the execution of the task passed as an argument
        /// whose prerun tasks have been executed already with the specified PluginCoordinator
        /// used to determine the set of plugins to load.
        /// </summary>
        void ResetExecution(Task task, IPluginCoordinator pc);

        /// <summary>
        /// Executes the Step at which the State Engine currently points.
        /// 
        /// Execution of a step must be preceded by initializing the state engine for resetting to the task.
        /// </summary>
        AutoMate.Interpreter.API.StepResult Step();

        /// <summary>
        /// Gets the state of the current runtime context.
        /// </summary>
        RuntimeContextState CurrentState { get; }

        /// <summary>
        /// Returns the last step that was executed; this is the physical Step being executed.
        /// </summary>
        /// <returns></returns>
        IStep GetLastStep();

        /// <summary>
        /// Returns the step to be executed during the next call to step.
        /// </summary>
        IStep GetNextStep();
    }
}
