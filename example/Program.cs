/*
 * Runs one task file to completion with the threaded interpreter and echoes its lifecycle, step
 * and log events to the console. It then prints the result, any error text and the requested
 * variables. All handlers are attached before InitializeWithFile and StartTask, so they are in
 * place for the first events.
 */
using System;
using System.IO;
using AutoMate.Interpreter;
using AutoMate.Interpreter.API;

namespace Example
{
    /// <summary>
    /// Runs a task file and prints its events, its result and the values of the named variables:
    /// Example.exe &lt;task file&gt; [variable names...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe <task file> [variable names...]");
                // Exit codes: 2 for a usage error, 0 when the task result is Success, and 1 for
                // any other result.
                return 2;
            }

            var interpreter = new AutoMateInterpreterThreaded(null, false);
            interpreter.OnTaskStarted += (s, e) => Console.WriteLine("task started: " + e.TaskName);
            interpreter.OnTaskEnded += (s, e) => Console.WriteLine("task ended: " + e.Result);
            // StepIndex is zero-based, so index 0 prints as step 1.
            interpreter.OnStepStarted += (s, e) => Console.WriteLine("step " + (e.StepIndex + 1) + " of " + e.FunctionName + " started");
            interpreter.OnStepEnded += (s, e) => Console.WriteLine("step " + (e.StepIndex + 1) + " of " + e.FunctionName + " ended");
            interpreter.OnStepError += (s, e) => Console.WriteLine("step error " + e.ErrorCode + ": " + e.ErrorMessage);
            interpreter.OnWriteToOutputLog += (s, e) => Console.WriteLine("[" + e.Type + "] " + e.Text);

            interpreter.InitializeWithFile(Path.GetFullPath(args[0]));
            interpreter.StartTask();
            interpreter.WaitForHasCompleted();

            Console.WriteLine("result: " + interpreter.Result);
            if (interpreter.ErrorStack != null && !string.IsNullOrEmpty(interpreter.ErrorStack.ErrorText))
                Console.WriteLine("error: " + interpreter.ErrorStack.ErrorText);
            // Arguments after the task file are variable names. Each lookup is caught on its own,
            // so an unknown name prints its exception message and the remaining names are still
            // printed.
            for (int i = 1; i < args.Length; i++)
            {
                try
                {
                    Console.WriteLine(args[i] + " = " + interpreter.VariableValueByName(args[i]));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(args[i] + ": " + ex.Message);
                }
            }

            interpreter.Shutdown();
            return interpreter.Result == TaskResult.Success ? 0 : 1;
        }
    }
}
