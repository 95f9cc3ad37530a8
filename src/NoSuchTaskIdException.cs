/*
 * Exception type carrying a message and an inner exception.
 */
using System;

namespace AutoMate.Interpreter
{
    public class NoSuchTaskIdException : Exception
    {
        public NoSuchTaskIdException(string Message, Exception e) : base(Message, e) { }
    }
}
