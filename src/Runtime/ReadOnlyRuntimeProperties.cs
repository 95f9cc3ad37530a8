using AutoMate.Constructs.v11.Json;
using AutoMate.Interpreter.API;
using System;

namespace AutoMate.Interpreter.Runtime
{
	/// <summary>
	/// A class which allows read only access to the runtime properties used within the context
	/// of an execution.
	/// </summary>
	public class ReadOnlyRuntimeProperties : IAutoMateRuntimeProperties
	{
		/// <summary>
		/// Never null after construction, so the properties below dereference it without checks.
		/// </summary>
		private RuntimeContext _theRuntime;

		/// <summary>
		/// Construct a new RuntimeProperties wrapper around a RuntimeContext.
		/// </summary>
		/// <param name="theRuntime">The RuntimeContext</param>
		public ReadOnlyRuntimeProperties(RuntimeContext theRuntime)
		{
			// Rejects a null runtime up front so that every property read can rely on it.
			if (theRuntime != null)
				_theRuntime = theRuntime;
			else
				throw new Exception("theRuntime cannot be null");
		}

		/// <inheritdoc/>
		public string TasksDefaultFolder => _theRuntime.TasksDefaultFolder;

		/// <inheritdoc/>
		public string AgentId => _theRuntime.AgentId;

        /// <inheritdoc/>
		public string AgentName => _theRuntime.AgentName;

		/// <inheritdoc/>
		public string AutoMateLogfile => _theRuntime.AutoMateLogfile;

		/// <inheritdoc/>
		public string AutoMateVersionString => _theRuntime.AutoMateVersionString;

		/// <inheritdoc/>
		public int CurrentStepNumber => _theRuntime.CurrentStepNumber;

		/// <inheritdoc/>
		public string CurrentStepInstanceId => _theRuntime.StepInstanceId;

		/// <inheritdoc/>
		public int CurrentStepIndex => _theRuntime.CurrentStepIndex;

        /// <inheritdoc/>
        public string CurrentAML => _theRuntime.CurrentAML;

		/// <inheritdoc/>
		public string CurrentFunctionName => _theRuntime.CurrentFunctionName;

		/// <inheritdoc/>
		public string CurrentTaskName => _theRuntime.CurrentTaskName;

		/// <inheritdoc/>
		public int LastErrorCode => _theRuntime.LastStepError != null ? _theRuntime.LastStepError.ErrorCode : 0;

		/// <inheritdoc/>
		public string LastErrorText => _theRuntime.LastStepError != null ? _theRuntime.LastStepError.ErrorText : string.Empty;

		/// <inheritdoc/>
		public string ManagedTaskId => _theRuntime.ManagedTaskId;

		/// <inheritdoc/>
		public string InstanceId => _theRuntime.InstanceId;

		/// <inheritdoc/>
		public string ParentTaskName => _theRuntime.ParentTaskName;

        /// <inheritdoc/>
        public string CurrentWorkflowId => _theRuntime.CurrentWorkflowId;

        /// <inheritdoc/>
        public string CurrentWorkflowInstanceId => _theRuntime.CurrentWorkflowInstanceId;

        /// <inheritdoc/>
        public string CurrentTransactionId => _theRuntime.CurrentTransactionId;

        /// <inheritdoc/>
        public string CurrentWorkflowName => _theRuntime.CurrentWorkflowName;

        /// <inheritdoc/>
        public IJsonClient GetJsonObject(string name)
        {
            // Looks the object up in the "amjson" session store by name; the cast throws if the
            // stored object is not an IJsonClient.
            return (IJsonClient)_theRuntime.GetSession("amjson", name);
        }
    }
}
