/*
 * Signals a validation failure, passing the message, description and optional inner exception
 * straight to ExecutionException without an error code.
 */
using System;

namespace AutoMate.Interpreter.Runtime
{
	public class ValidationException : ExecutionException
	{
		public ValidationException(string message, string description)
			: base(message, description)
		{
		}

		public ValidationException(string message, string description, Exception innerException)
			: base(message, description, innerException)
		{
		}
	}
}
