/*
 * Shared base for the interpreter tests. The constructor gives each test a fresh temp folder and
 * points AUTOMATE_DATA at it. Dispose shuts down every interpreter listed in Shutdowns, clears
 * agent mode and deletes the folder. WriteTask and Main build task files, and Run loads one and
 * runs it to its end with the core licence. Handle stores a delegate in the AppDomain for an
 * AMTEST step with a matching HANDLER. Parallel runs are off because the environment variable, the
 * AppDomain data and the static flags are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.ActionPlugin;
using AutoMate.Actions.Core;
using AutoMate.Plugins;
using AutoMate.Constructs.v11.Licensing;
using AutoMate.Interpreter.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoMate.Interpreter.Tests
{
    /// <summary>A data folder of its own (AUTOMATE_DATA) for each test, and task files written into it.</summary>
    public abstract class TaskTestBase : IDisposable
    {
        /// <summary>
        /// Unique to each test, because xUnit builds a new class instance for every test.
        /// </summary>
        protected readonly string Data;
        /// <summary>
        /// Filled by Run's output log handler; Output and OutputTypes stay aligned index by index.
        /// </summary>
        protected readonly List<string> Output = new List<string>();
        protected readonly List<OutputLogEventType> OutputTypes = new List<OutputLogEventType>();

        protected TaskTestBase()
        {
            Data = Path.Combine(Path.GetTempPath(), "amtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("AUTOMATE_DATA", Data);
        }

        public virtual void Dispose()
        {
            // Shuts down the worker threads so none of them outlive the test.
            foreach (var interpreter in Shutdowns)
                interpreter.Shutdown();
            Utilities.v11.InfoManager.IsBPA = false;
            // Failures to delete files still held open are ignored so they don't fail the test.
            try { Directory.Delete(Data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>A key with the core actions' licence, as a host hands it in.</summary>
        protected static LicenseKeyInfo CoreKey => new LicenseKeyInfo(CoreLicense.Id, TestActions.LicenseId);

        protected string WriteTask(string name, string functions, string declarations = "")
        {
            string path = Path.Combine(Data, name + ".aml");
            // Declarations are written before the functions inside the TASK element.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><TASK NAME=\"" + name + "\">" + declarations + functions + "</TASK>");
            return path;
        }

        protected static string Main(string steps) => "<FUNCTION NAME=\"Main\">" + steps + "</FUNCTION>";

        /// <summary>Loads the task on the threaded interpreter, hands in the licence and runs it to its end.</summary>
        protected AutoMateInterpreterThreaded Run(string path, LicenseKeyInfo license = null, Action<AutoMateInterpreterThreaded> beforeStart = null)
        {
            // The output handler is attached before loading.
            var interpreter = new AutoMateInterpreterThreaded(null, false) { License = license ?? CoreKey };
            interpreter.OnWriteToOutputLog += (s, e) => { Output.Add(e.Text); OutputTypes.Add(e.Type); };
            interpreter.InitializeWithFile(path);
            // beforeStart runs after loading and before the worker starts, which is where tests
            // attach events or set breakpoints.
            beforeStart?.Invoke(interpreter);
            // Registered before StartTask, so Dispose shuts the interpreter down even if the wait
            // below throws.
            Shutdowns.Add(interpreter);
            interpreter.StartTask();
            WaitForDone(interpreter);
            return interpreter;
        }

        /// <summary>WaitForHasCompleted, bounded.</summary>
        protected static void WaitForDone(AutoMateInterpreter interpreter)
        {
            // Waits at most 20 seconds, and a timeout reports the interpreter's current state.
            if (!interpreter.HasCompletedEvent.WaitOne(20000))
                throw new TimeoutException("The task did not complete; state " + interpreter.State);
            // A worker failure becomes the inner exception, so the test fails showing its cause.
            if (interpreter.ProcessorException != null)
                throw new Exception("The interpreter's worker failed.", interpreter.ProcessorException);
        }

        /// <summary>
        /// Dispose shuts down every interpreter a test adds here.
        /// </summary>
        protected readonly List<AutoMateInterpreterThreaded> Shutdowns = new List<AutoMateInterpreterThreaded>();

        /// <summary>What an AMTEST step with HANDLER="name" does: the test plays the plug-in.</summary>
        protected static void Handle(string name, Action<IActionRuntimeCallback, AmlParam, Func<bool>> handler)
        {
            // The key is "AMTEST." plus the name; registering the same name again replaces the
            // earlier handler.
            AppDomain.CurrentDomain.SetData("AMTEST." + name, handler);
        }
    }
}
