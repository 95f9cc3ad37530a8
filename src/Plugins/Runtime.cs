using System;
using AutoMate.ActionPlugin;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>The interpreter as its plug-ins see it.</summary>
    public abstract class AmRuntime
    {
        protected IActionRuntimeCallback mCallback;

        /// <summary>What the plug-ins call on the interpreter.</summary>
        public IActionRuntimeCallback Callback => mCallback;

        /// <summary>Raised whenever the task execution ends.</summary>
        public event EventHandler TaskExecutionEnded;

        protected void RaiseOnTaskExecutionEnded()
        {
            TaskExecutionEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The runtime object of an action, one per action and context.</summary>
    public abstract class ActionRuntime
    {
        public ActionInfo Info { get; set; }
        public AmRuntime Runtime { get; set; }
    }

    /// <summary>Used for actions whose plug-in has activity runtimes only.</summary>
    public class GenericActionRuntime : ActionRuntime
    {
    }

    /// <summary>Runs one step of an activity; a new instance runs each step.</summary>
    public abstract class ActivityRuntime
    {
        public ActionRuntime Action { get; set; }
        public ActivityInfo Info { get; set; }

        /// <summary>True once the task is aborting; a running activity then ends with AmAbortException.</summary>
        protected volatile bool IsAborting;

        public abstract void Execute(AmlParam aml);

        public void RaiseTaskAborting()
        {
            IsAborting = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionRuntimeAttribute : Attribute
    {
        public ActionRuntimeAttribute(Type executes)
        {
            Executes = executes;
        }

        public Type Executes { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public ActivityRuntimeAttribute(Type executes)
        {
            Executes = executes;
        }

        public Type Executes { get; private set; }
    }

    /// <summary>Thrown by an activity when the task is aborted.</summary>
    public class AmAbortException : Exception
    {
        public AmAbortException() : base("The task was aborted.")
        {
        }
    }

    /// <summary>Thrown by an activity to stop the task.</summary>
    public class AmStopException : Exception
    {
        public AmStopException() : base("The task was stopped.")
        {
        }
    }
}
