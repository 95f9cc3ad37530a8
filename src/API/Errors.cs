/*
 * Holds the error data of a run: stack frames that name task, file, function and step, error
 * stacks that gather such frames under one error text and code, and a record of the last step
 * error with its unresolved and resolved AML. StepErrorData pairs the latest StepError with the
 * current error stack.
 */
using System;
using System.Collections.Generic;

namespace AutoMate.Interpreter.API
{
    /// <summary>One frame of the task and function call stack.</summary>
    public class RuntimeStackItem
    {
        public RuntimeStackItem(string theTaskName, Uri theTaskFile, string theFunctionName, int theStepNumber)
        {
            TaskName = theTaskName;
            TaskFile = theTaskFile;
            TaskFunctionName = theFunctionName;
            StepNumber = theStepNumber;
        }

        /// <summary>
        /// Copies the four values into a new frame, so UpdateStepNumber on the copy leaves the
        /// source unchanged; the Uri object is shared.
        /// </summary>
        public RuntimeStackItem(RuntimeStackItem source)
            : this(source.TaskName, source.TaskFile, source.TaskFunctionName, source.StepNumber)
        {
        }

        public string TaskName { get; private set; }
        public Uri TaskFile { get; private set; }
        public string TaskFunctionName { get; private set; }
        public int StepNumber { get; private set; }

        /// <summary>
        /// Only the step number can change after construction, so a frame stays bound to one task
        /// and function.
        /// </summary>
        public void UpdateStepNumber(int StepNumber)
        {
            this.StepNumber = StepNumber;
        }
    }

    /// <summary>Error text, code and the stack frames at the time of a step error.</summary>
    public class RuntimeErrorStack
    {
        public RuntimeErrorStack()
        {
            StackItems = new List<RuntimeStackItem>();
        }

        public RuntimeErrorStack(string ErrorText, int ErrorCode, List<RuntimeStackItem> StackItems)
        {
            this.ErrorText = ErrorText;
            this.ErrorCode = ErrorCode;
            // A null list becomes an empty one, so StackItems is never null. A list that is given
            // is kept as the same instance, not copied, so later changes to it show here.
            this.StackItems = StackItems ?? new List<RuntimeStackItem>();
        }

        public string ErrorText { get; set; }
        public int ErrorCode { get; set; }
        public List<RuntimeStackItem> StackItems { get; private set; }

        /// <summary>Appends another stack's frames; the first error's text and code are kept.</summary>
        public void Add(RuntimeErrorStack other)
        {
            if (other == null)
                return;
            // Text and code are taken from other only while this stack has no error of its own
            // (empty text and code 0). Example: an empty stack adding ("a", 5) takes both; then
            // adding ("b", 7) keeps "a" and 5 and only appends the frames.
            if (string.IsNullOrEmpty(ErrorText) && ErrorCode == 0)
            {
                ErrorText = other.ErrorText;
                ErrorCode = other.ErrorCode;
            }
            // Frames are appended after this stack's own and are the same objects, so an
            // UpdateStepNumber on one frame is seen by both stacks.
            StackItems.AddRange(other.StackItems);
        }
    }

    /// <summary>Description of the last step error (code 0: the step was okay).</summary>
    public class StepError
    {
        public StepError(string ErrorText, int ErrorCode, string ParentTaskName, string TaskName, string FunctionName, string UnresolvedAml, string ResolvedAml, int StepNumber)
        {
            this.ErrorText = ErrorText;
            this.ErrorCode = ErrorCode;
            this.ParentTaskName = ParentTaskName;
            this.TaskName = TaskName;
            this.FunctionName = FunctionName;
            this.UnresolvedAml = UnresolvedAml;
            this.ResolvedAml = ResolvedAml;
            this.StepNumber = StepNumber;
            // Local time of construction.
            TimeStamp = DateTime.Now;
        }

        public string ErrorText { get; private set; }
        public int ErrorCode { get; private set; }
        public string ParentTaskName { get; private set; }
        public string TaskName { get; private set; }
        public string FunctionName { get; private set; }
        public string UnresolvedAml { get; private set; }
        public string ResolvedAml { get; private set; }
        public int StepNumber { get; private set; }
        public DateTime TimeStamp { get; private set; }
    }

    /// <summary>The last step error and the current error stack of a context.</summary>
    public class StepErrorData
    {
        public StepError LastStepError { get; private set; }
        public RuntimeErrorStack TaskRuntimeErrorStack { get; set; }

        /// <summary>
        /// Replaces any previous error, and null clears it; both properties of this class are null
        /// until they are set.
        /// </summary>
        public void UpdateStepError(StepError error)
        {
            LastStepError = error;
        }
    }
}
