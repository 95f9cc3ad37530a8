/*
 * Thrown by the task-file lookups for load, XPath and missing-task failures.
 */
using System;

namespace AutoMate.Interpreter
{
    public class NoSuchTaskPathException : Exception
    {
        public NoSuchTaskPathException(string Message, Exception e) : base(Message, e) { }
    }
}
