using AutoMate.Tasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using AutoMate.Interpreter.API;

namespace AutoMate.Interpreter.Runtime
{
	//Exception thrown during Execution
	public class ExecutionException : Exception
	{
		/// <summary>
		/// Carries a user-facing description alongside the exception message; the description is
		/// not passed to the base exception.
		/// </summary>
		public ExecutionException(string message, string description) : base(message)
		{
			Description = description;
		}

		public ExecutionException(string message, string description, Exception innerException) : base(message, innerException)
		{
			Description = description;
		}

		public string Description { get; set; }
	}

	

	//This is kept internal to the runtime so as to limit changes 
	class InternalRuntimeStack
	{
		/// <summary>
		/// ConcurrentStack enumerates from the most recently pushed item, so the top of the stack
		/// is always first.
		/// </summary>
		public ConcurrentStack<InternalRuntimeStackItem> Items { get; private set; }
		public InternalRuntimeStack()
		{
			Items = new ConcurrentStack<InternalRuntimeStackItem>();
		}

		/// <summary>
		/// Does nothing when the stack is empty, since TryPeek fails and no item is updated.
		/// </summary>
		public void UpdateTopmostStepNumber(int StepNumber)
		{
			InternalRuntimeStackItem TopItem = null;
			if(Items.TryPeek(out TopItem))
				TopItem.UpdateStepNumber(StepNumber);
		}

		/// <summary>
		/// Returns a copy of each item, topmost first, as plain RuntimeStackItem values, so callers
		/// never see the internal retry or phase fields.
		/// </summary>
		public List<RuntimeStackItem> FlattenedCopy()
		{
			var TempList = new List<RuntimeStackItem>();
			foreach(RuntimeStackItem Item in Items)
			{
				TempList.Add(new RuntimeStackItem(Item));
			}
			return TempList;
		}
    }

	//This is kept internal to the runtime so as to limit changes 
	class InternalRuntimeStackItem: RuntimeStackItem
	{
		//Properties that are internal only to the runtime.
		internal int phase; //Normal-0 or Finally-1
		/// <summary>
		/// Counts retries of the current step; kept with RetryLimit and Retrying for this stack
		/// level only.
		/// </summary>
		internal int RetryCount = 0;
		internal int RetryLimit = 0;
		internal bool Retrying = false;

		//That step that is currently being executed may not be in the CurrentTaskFile if it was an executeTask,
		//and so the contextual information in the InternalRuntimeStackItem is wrong.
		internal IStep StepBeingExecuted = null;
		/// <summary>
		/// Takes every field explicitly because a level may run a step from a different task file
		/// than the one it names.
		/// </summary>
		public InternalRuntimeStackItem(string theTaskName, Uri theTaskFile, string theFunctionName, int theStepNumber, bool Retrying, int RetryCount, int RetryLimit, int phase, IStep StepBeingExecuted)
			:base(theTaskName, theTaskFile, theFunctionName, theStepNumber)
		{
			this.RetryCount = RetryCount;
			this.RetryLimit = RetryLimit;
			this.Retrying = Retrying;
			this.phase = phase;
			this.StepBeingExecuted = StepBeingExecuted;
		}

		/// <summary>
		/// Copies only the base fields here; the internal fields are left to CopyFrom, which sets
		/// none of them.
		/// </summary>
		public InternalRuntimeStackItem(InternalRuntimeStackItem Source) : base((RuntimeStackItem)Source)
		{
			CopyFrom(Source);
		}

		private void CopyFrom(InternalRuntimeStackItem Source)
		{

		}
	}
}
