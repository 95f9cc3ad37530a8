/*
 * Defines the interpreter's runtime-state exceptions. Most subclasses format a resource string
 * with their arguments and pass the same text to ExecutionException as both message and
 * description. They then write a fixed numeric code into the shared protected field. Because
 * RuntimeStateException sets 60000 first and each subclass assigns afterwards, the subclass value
 * is the one reported. The block-construction errors pick their description from the action name
 * instead, and the end-task exception carries stop and error flags.
 */
using System;

namespace AutoMate.Interpreter.Runtime
{
	public class RuntimeStateException : ExecutionException
	{
		/// <summary>
		/// Backs ErrorCode for the whole hierarchy; the last constructor body to assign it wins.
		/// </summary>
		protected int _ErrorCode;
		public int ErrorCode { get { return _ErrorCode; } }

		public RuntimeStateException(string message, string description)
			: base(message, description)
		{
			// Default code, kept by any subclass that does not overwrite it, such as
			// EndTaskFromActionRuntimeStateException built with only the stop flag.
			_ErrorCode = 60000;
		}

		public RuntimeStateException(string message, string description, Exception innerException)
			: base(message, description, innerException)
		{
			_ErrorCode = 60000;
		}
	}

	public class UnknownRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// The caller's text is inserted into the UnknownRuntimeException resource template.
		/// </summary>
		public UnknownRuntimeStateException(string message)
			: base(string.Format(AutoMate.Resources.Interpreter.R.UnknownRuntimeException, message),
						 string.Format(AutoMate.Resources.Interpreter.R.UnknownRuntimeException, message))
		{
			_ErrorCode = 60001;
		}

		public UnknownRuntimeStateException(string message, Exception innerException)
			: base(string.Format(AutoMate.Resources.Interpreter.R.UnknownRuntimeException, message),
						 string.Format(AutoMate.Resources.Interpreter.R.UnknownRuntimeException, message), innerException)
		{
			_ErrorCode = 60001;
		}
	}

	public class UnhandledErrorInAMLEventException : RuntimeStateException
	{
		/// <summary>
		/// e must be non-null, because its Message is formatted into the text alongside the event
		/// name.
		/// </summary>
		public UnhandledErrorInAMLEventException(string EventName, Exception e)
			: base(string.Format(AutoMate.Resources.Interpreter.R.UnhandledErrorInAMLEventException, EventName, e.Message),
						 string.Format(AutoMate.Resources.Interpreter.R.UnhandledErrorInAMLEventException, EventName, e.Message))
		{
			_ErrorCode = 60009;
		}
	}

	public class StackOverflowRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// Takes no arguments, so the text comes only from the resource string.
		/// </summary>
		public StackOverflowRuntimeStateException()
			: base(string.Format(AutoMate.Resources.Interpreter.R.StackOverflowRuntimeStateException),
						 string.Format(AutoMate.Resources.Interpreter.R.StackOverflowRuntimeStateException))
		{
			_ErrorCode = 60010;
		}
	}

	public class ActionIsNotLicensedRuntimeStateException : RuntimeStateException
	{
		public ActionIsNotLicensedRuntimeStateException(string ActionName)
			: base(string.Format(AutoMate.Resources.Interpreter.R.ActionIsNotLicensedRuntimeStateException, ActionName),
				string.Format(AutoMate.Resources.Interpreter.R.ActionIsNotLicensedRuntimeStateException, ActionName))
		{
			_ErrorCode = 60012;
		}
	}

	public class ActionIsNotSupportedRuntimeStateException : RuntimeStateException
	{
		public ActionIsNotSupportedRuntimeStateException(string ActionName)
			: base(string.Format(AutoMate.Resources.Interpreter.R.ActionIsNotSupportedRuntimeStateException, ActionName),
				string.Format(AutoMate.Resources.Interpreter.R.ActionIsNotSupportedRuntimeStateException, ActionName))
		{
			_ErrorCode = 60011;
		}
	}

	// Step Identification Errors
	#region Action Jump Errors
	public class NoSuchLabelOrStepNumberRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// Code 60002 marks a jump target that cannot be found; 60003 below marks one that exists
		/// but is disabled.
		/// </summary>
		public NoSuchLabelOrStepNumberRuntimeStateException(string LabelOrStepNumber)
			: base(string.Format(AutoMate.Resources.Interpreter.R.NoSuchLabelOrStepNumberRuntimeStateException, LabelOrStepNumber),
						 string.Format(AutoMate.Resources.Interpreter.R.NoSuchLabelOrStepNumberRuntimeStateException, LabelOrStepNumber))
		{
			_ErrorCode = 60002;
		}
	}

	public class DisableLabelOrStepNumberRuntimeStateException : RuntimeStateException
	{
		public DisableLabelOrStepNumberRuntimeStateException(string LabelOrStepNumber)
			: base(string.Format(AutoMate.Resources.Interpreter.R.DisableLabelOrStepNumberRuntimeStateException, LabelOrStepNumber),
						 string.Format(AutoMate.Resources.Interpreter.R.DisableLabelOrStepNumberRuntimeStateException, LabelOrStepNumber))
		{
			_ErrorCode = 60003;
		}
	}
	#endregion


	// Block Construction Errors
	#region Block Construction Exceptions
	public class CorruptedBlockStackRuntimeStateException : RuntimeStateException
	{
		public CorruptedBlockStackRuntimeStateException()
			: base(AutoMate.Resources.Interpreter.R.CorruptedBlockStackRuntimeStateException,
						 AutoMate.Resources.Interpreter.R.CorruptedBlockStackRuntimeStateException)
		{
			_ErrorCode = 60004;
		}
	}

	public class ExpectingBlockStarterRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// The base receives empty strings, so Message stays empty and only Description is filled
		/// in below.
		/// </summary>
		public ExpectingBlockStarterRuntimeStateException(string ActionName)
			: base("", "")
		{
			_ErrorCode = 60005;
			var Description = string.Empty;
			// Matching ignores case, so "AMIf" lowers to "amif" and selects ExpectingIfStep. A
			// name outside the four cases leaves Description empty, and a null ActionName throws
			// here.
			switch (ActionName.ToLower())
			{
				case "amselectcase": Description = AutoMate.Resources.Interpreter.R.ExpectingSelectStep; break;
				case "amcase": Description = AutoMate.Resources.Interpreter.R.ExpectingCaseStep; break;
				case "amif": Description = AutoMate.Resources.Interpreter.R.ExpectingIfStep; break;
				case "amloop": Description = AutoMate.Resources.Interpreter.R.ExpectingLoopStep; break;
			}

			// The description can only be set after the base constructor runs, because it depends
			// on the switch above.
			this.Description = Description;
		}
	}

	public class NoSuchActivityRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// The activity name fills the first placeholder and the action name the second, the
		/// reverse of the parameter order.
		/// </summary>
		public NoSuchActivityRuntimeStateException(string ActionName, string ActivityName)
			: base(string.Format(AutoMate.Resources.Interpreter.R.NoSuchActivityRuntimeStateException, ActivityName, ActionName),
						 string.Format(AutoMate.Resources.Interpreter.R.NoSuchActivityRuntimeStateException, ActivityName, ActionName))
		{
			_ErrorCode = 60008;
		}
	}

	public class NoSuchActionRuntimeStateException : RuntimeStateException
	{
		public NoSuchActionRuntimeStateException(string ActionName)
			: base(string.Format(AutoMate.Resources.Interpreter.R.NoSuchActionRuntimeStateException, ActionName),
						 string.Format(AutoMate.Resources.Interpreter.R.NoSuchActionRuntimeStateException, ActionName))
		{
			_ErrorCode = 60007;
		}
	}

	public class ExpectingBlockCloserRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// Mirrors the block-starter exception but selects the matching End* resource for the same
		/// four action names.
		/// </summary>
		public ExpectingBlockCloserRuntimeStateException(string ActionName)
			: base("", "")
		{
			_ErrorCode = 60006;
			var Description = string.Empty;
			switch (ActionName.ToLower())
			{
				case "amselectcase": Description = AutoMate.Resources.Interpreter.R.ExpectingEndSelectStep; break;
				case "amcase": Description = AutoMate.Resources.Interpreter.R.ExpectingEndCaseStep; break;
				case "amif": Description = AutoMate.Resources.Interpreter.R.ExpectingEndIfStep; break;
				case "amloop": Description = AutoMate.Resources.Interpreter.R.ExpectingEndLoopStep; break;
			}

			this.Description = Description;
		}
	}
	#endregion

	// AMEndTask Exceptions
	#region AMEndTask
	public class EndTaskFromActionRuntimeStateException : RuntimeStateException
	{
		/// <summary>
		/// Tells a stop from a plain end; it is set only by the non-error constructor and stays
		/// false otherwise.
		/// </summary>
		public bool IsStop { get; private set; }
		public bool IsError { get; private set; }

		/// <summary>
		/// A normal end of task: no text, IsError false, and the code stays at the base default of
		/// 60000.
		/// </summary>
		public EndTaskFromActionRuntimeStateException(bool AsStop)
			: base(string.Empty, string.Empty)
		{
			IsStop = AsStop;
			IsError = false;
		}

		/// <summary>
		/// An error end: the caller's code replaces 60000, the caller's text serves as both message
		/// and description, and IsStop stays false.
		/// </summary>
		public EndTaskFromActionRuntimeStateException(string ErrorText, int ErrorCode)
			: base(ErrorText, ErrorText)
		{
			IsError = true;
			_ErrorCode = ErrorCode;
		}
	}
	#endregion
}
