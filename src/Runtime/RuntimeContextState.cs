using AutoMate.Constructs;
using AutoMate.Interpreter.API;
using AutoMate.Interpreter.API.Errors;
using AutoMate.Interpreter.Functions;
using AutoMate.Interpreter.Functions.Error;
using AutoMate.Interpreter.Runtime.StateEngine;
using AutoMate.Interpreter.Runtime.StateEngine.Functions;
using AutoMate.Interpreter.Runtime.StateEngine.Errors;
using AutoMate.Utilities.v11;
using AutoMate.VariableEngine.Code;

namespace AutoMate.Interpreter.Runtime
{
    /// <summary>
    /// Encapsulates the possible states of execution for a runtime context.
    /// </summary>
    public enum RuntimeContextState : int
    {
        /// <summary>Context is ready to be executed.</summary>
        Ready = 0,
        /// <summary>Context execution is completed, and execution is done for this execution.</summary>
        Completed = 1,
        /// <summary>Context execution is completed in the scope of a function being executed as a task.</summary>
        FunctionCompleted = 2
    }
}
