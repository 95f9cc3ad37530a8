/*
 * Defines the argument types passed with interpreter runtime events. RuntimeEventBaseEventArgs
 * carries the task name, task URI, step index and function name, and each derived type adds only
 * the fields its event needs. Many derived types add nothing, so a handler tells those events
 * apart by argument type alone. Variable creation arguments share one base that holds
 * VariableProperties.
 */
using System;
using AutoMate.Interpreter.API;
using AutoMate.Tasks;
using AutoMate.VariableEngine;
using AutoMate.Interpreter.Runtime;

namespace AutoMate.Interpreter.EventArguments
{
    public class RuntimeEventBaseEventArgs : System.EventArgs
    {
        public string TaskName { get; set; }  // Human Readable version such as Main
        public Uri TaskUri { get; set; }    // id for calling tasks such as AML://Main.AML
        public Int32 StepIndex { get; set; } 
        /// <summary>
        /// The task URI, not this name, identifies which called task a step belongs to.
        /// </summary>
        public String FunctionName { get; set; } // if null, we are the main function, otherwise we are within a called tasks
        public RuntimeEventBaseEventArgs() { }
    }

    public class TaskStateChangedArgs : RuntimeEventBaseEventArgs
    {
        /// <summary>
        /// Unlike the base class properties, this and the TaskEndedArgs members below are public
        /// fields. They are set the same way in object initializers.
        /// </summary>
        public TaskInterpreterState NewState;
    }

    public class TaskStartedArgs : RuntimeEventBaseEventArgs
    {

    }

    public class TaskEndedArgs : RuntimeEventBaseEventArgs
    {
        public TaskResult Result;
        public TimeSpan ExecutionTime;
    }

    public class StepEndedArgs : RuntimeEventBaseEventArgs
    {

    }

    public class StepStartedArgs : RuntimeEventBaseEventArgs
    {

    }

    public class ClearDebugOutputArgs : RuntimeEventBaseEventArgs
    {

    }

    public class WriteToDebugOutputArgs : RuntimeEventBaseEventArgs
    {
        public string Text { get; set; }
    }

    public class WriteToOutputLogArgs : RuntimeEventBaseEventArgs
    {
        public OutputLogEventType Type { get; set; }
        public string Text { get; set; }
        public OutputLogEventTargetType Target { get; set; }
        /// <summary>
        /// Target defaults to Current, so a caller that sets only Type and Text writes to the
        /// current target.
        /// </summary>
        public WriteToOutputLogArgs() { Target = OutputLogEventTargetType.Current; }

    }

    public class StepErrorArgs : RuntimeEventBaseEventArgs
    {
        public string ErrorMessage { get; set; }
        public Int32 ErrorCode { get; set; }
    }

    public class ProgressChangedArgs : RuntimeEventBaseEventArgs
    {
        public int CurrentProgress { get; set; }
    }


    public class VariableCreatedBaseArgs : RuntimeEventBaseEventArgs
    {
        /// <summary>
        /// Every variable creation argument inherits this field. Derived types add only the shape
        /// of the variable, such as columns, bounds or fields.
        /// </summary>
        public VariableProperties VariableProperties;
    }
    public class VariableCreatedArgs : VariableCreatedBaseArgs
    {

    }
    /// <summary>
    /// DatasetCreatedArgs, ArrayCreatedArgs and StructureCreatedArgs derive from
    /// VariableCreatedArgs, so a type test for VariableCreatedArgs also matches them. The assembly,
    /// COM and session argument types derive from VariableCreatedBaseArgs directly and do not match
    /// that test.
    /// </summary>
    public class DatasetCreatedArgs : VariableCreatedArgs
    {
        public String[] ColumnNames;
    }
    public class ArrayCreatedArgs : VariableCreatedArgs
    {
        public Int32[] Bounds;
    }
    public class StructureCreatedArgs : VariableCreatedArgs
    {
        public String[] FieldNames;
    }
    public class AssemblyObjectCreatedArgs : VariableCreatedBaseArgs
    {

    }
    public class COMObjectCreatedArgs : VariableCreatedBaseArgs
    {

    }
    public class SessionCreatedArgs : VariableCreatedBaseArgs
    {

    }

    public class SubtaskStartedArgs : RuntimeEventBaseEventArgs
    {

    }
    public class SubtaskEndedArgs : RuntimeEventBaseEventArgs
    {

    }
    public class TaskResumedFromSubtaskArgs : RuntimeEventBaseEventArgs
    {

    }
    public class TaskPausedArgs : RuntimeEventBaseEventArgs
    {
        public RuntimeBreakpoint Breakpoint { get; set; }
    }
    public class TaskFunctionStartedArgs : RuntimeEventBaseEventArgs
    {

    }
    public class TaskFunctionEndedArgs : RuntimeEventBaseEventArgs
    {

    }
    public class TaskFunctionResumedArgs : RuntimeEventBaseEventArgs
    {

    }

    /// <summary>
    /// Pairs the breakpoint with the error text raised while handling it, kept apart from
    /// StepErrorArgs, which carries a step's message and code.
    /// </summary>
    public class BreakpointErrorArgs : RuntimeEventBaseEventArgs
    {
        public RuntimeBreakpoint Breakpoint { get; set; }
        public string ErrorText { get; set; }
    }

}
