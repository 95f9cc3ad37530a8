/*
 * Checks how the interpreter reads its service settings and where it sends log lines. Each test
 * writes a settings XML through WriteSettings, points the task and system text logs into the
 * test's data folder with LogSettings, runs a small task and reads the logs back with Lines. Tests
 * that check the Windows event log read it through Mono's local event log folder, so they need
 * MONO_EVENTLOG_TYPE set to a local: path. One test lowers the static LoggingEngine.CacheInterval
 * and puts it back in a finally block, because every interpreter in the process shares that value.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AutoMate.Interpreter.Runtime;
using AutoMate.Logging;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class SettingsAndLoggingTests : TaskTestBase
    {
        /// <summary>
        /// Wrapper for the settings file: {0} takes the preference elements, so callers pass only
        /// the inner XML.
        /// </summary>
        private const string Settings = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TaskServicePreferencesConstruct>{0}</TaskServicePreferencesConstruct>";

        private void WriteSettings(string elements)
        {
            // Overwrites the whole file on each call, so a test's settings replace any written
            // earlier instead of adding to them.
            File.WriteAllText(InfoManager.GetTaskServiceConfigFilePathAndName(), string.Format(Settings, elements));
        }

        private string LogSettings(string more = "")
        {
            // Points both text logs into the data folder and appends any extra elements. For
            // example, LogSettings("<TextLogMaxSize>500</TextLogMaxSize>") gives the two path
            // elements followed by the size element.
            return "<TaskTextLogFile>" + Path.Combine(Data, "task.txt") + "</TaskTextLogFile><SystemTextLogFile>" + Path.Combine(Data, "system.txt") + "</SystemTextLogFile>" + more;
        }

        /// <summary>
        /// Returns an empty array when the log was never created, so an assertion on a missing log
        /// fails as "not found" instead of throwing.
        /// </summary>
        private string[] Lines(string file) => File.Exists(Path.Combine(Data, file)) ? File.ReadAllLines(Path.Combine(Data, file)) : new string[0];

        [Fact]
        public void SettingsFileLoadsWithItsSecretsInClear()
        {
            // Reads a fixture shipped next to the test binaries, not a file in the per-test data
            // folder.
            var settings = RuntimeSettingsUtilities.RuntimeSettingsFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "TaskServiceConfig.xml"));
            // Constants keep their file order, and the second one, Retired, is loaded but
            // disabled.
            Assert.Equal(new[] { "Region", "Retired" }, settings.Constants.Select(c => c.Name));
            Assert.False(settings.Constants[1].Enabled);
            // The stored SQL connection, e-mail, proxy and credential secrets all come back
            // readable after loading.
            Assert.Equal("Server=db1;Database=Sales", settings.SqlConnectionConstants[0].ClearTextValue);
            Assert.Equal("mail-pass", settings.ConfigurationConstruct.EmailServer.Password);
            Assert.Equal("proxy-pass", settings.ProxyPassword);
            Assert.Equal("s3cret", settings.Credentials[0].GetValue());
            Assert.Equal(600, settings.TextLogMaxSize);
        }

        [Fact]
        public void WithoutCultureAwarenessTheWorkerTakesTheSettingsLcidAndTheHostKeepsItsCulture()
        {
            // Sets LCID 1031 with culture awareness switched off: the worker is expected to run
            // under that culture while the calling thread keeps its own.
            File.WriteAllText(Path.Combine(Data, "AutoMate_InterpreterSettings.xml"), "<InterpreterSettings><IsCultureAware LCID=\"1031\">false</IsCultureAware></InterpreterSettings>");
            string host = Thread.CurrentThread.CurrentCulture.Name, worker = null;
            // Captures the culture name on the thread that runs the step, which is the
            // interpreter's worker.
            Handle("culture", (cb, aml, aborting) => worker = Thread.CurrentThread.CurrentCulture.Name);
            Run(WriteTask("Culture", Main("<AMTEST HANDLER=\"culture\" />")));
            Assert.Equal("de-DE", worker);
            Assert.Equal(host, Thread.CurrentThread.CurrentCulture.Name);
        }

        [Fact]
        public void TaskLogKeepsTheEnabledEventsAndInstanceAndAdditionalLogsKeepAll()
        {
            // Only TaskStart is switched on for the shared task log. TaskEnd is off, which is why
            // no TaskSuccess line is expected there.
            WriteSettings(LogSettings("<TextLogTaskStart>true</TextLogTaskStart><TextLogTaskEnd>false</TextLogTaskEnd>"));
            // Logs through the plug-in callback at Warning level, so the system log line can be
            // matched on both its text and its type.
            Handle("system", (cb, aml, aborting) => cb.LogSystemMessage("system note", AutoMate.Utilities.v11.AutoMateLogMsgType.Warning));
            var path = WriteTask("Logged", Main("<AMTEST HANDLER=\"system\" />"));
            Run(path);
            Assert.Contains(Lines("task.txt"), l => l.Contains("TaskStart"));
            Assert.DoesNotContain(Lines("task.txt"), l => l.Contains("TaskSuccess"));
            Assert.Contains(Lines("system.txt"), l => l.Contains("system note") && l.Contains("Warning"));

            // The "more" subfolder is not created here, so the additional log file found after the
            // run comes from the interpreter.
            string instance = Path.Combine(Data, "instance.txt"), additional = Path.Combine(Data, "more", "additional.txt");
            // The fourth constructor argument names an instance log file. Unlike the shared task
            // log, it is expected to hold both TaskStart and TaskSuccess even though
            // TextLogTaskEnd is false.
            var interpreter = new AutoMateInterpreterThreaded(null, false, true, instance) { License = CoreKey };
            Shutdowns.Add(interpreter);
            interpreter.InitializeWithFile(path);
            interpreter.AddTaskEventLogFile(additional);
            interpreter.StartTask();
            WaitForDone(interpreter);
            foreach (string log in new[] { instance, additional })
            {
                Assert.Contains(File.ReadAllLines(log), l => l.Contains("TaskStart"));
                Assert.Contains(File.ReadAllLines(log), l => l.Contains("TaskSuccess"));
            }

            // Counts the existing lines so the next assertion looks only at what the bare
            // interpreter adds.
            int before = Lines("task.txt").Length;
            // Built without an instance log, and given only a relative extra log name; the shared
            // task log must still get a TaskStart line from this run.
            var bare = new AutoMateInterpreterThreaded(null, false) { License = CoreKey };
            Shutdowns.Add(bare);
            bare.InitializeWithFile(path);
            bare.AddTaskEventLogFile("bare.txt");
            bare.StartTask();
            WaitForDone(bare);
            Assert.Contains(Lines("task.txt").Skip(before), l => l.Contains("TaskStart"));
        }

        [Fact]
        public void AHostWithoutHandlersGetsTheStepAndTaskEndLines()
        {
            WriteSettings(LogSettings("<TextLogStepStart>true</TextLogStepStart><TextLogStepEnd>true</TextLogStepEnd>"));
            // The non-threaded interpreter with no event handlers attached. The log is read
            // straight after StartTask without waiting, so the run is expected to finish before
            // StartTask returns.
            var interpreter = new AutoMateInterpreter(null, false) { License = CoreKey };
            interpreter.InitializeWithFile(WriteTask("Quiet", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />")));
            interpreter.StartTask();
            string[] lines = Lines("task.txt");
            foreach (string type in new[] { "StepStart", "StepEndSuccess", "TaskSuccess" })
                Assert.Contains(lines, l => l.Contains(type));
        }

        [Fact]
        public void TextLogPastItsSizeIsTrimmedByPercentage()
        {
            // Sets a size limit of 500 and a trim of 50 percent; the log filled below is far past
            // that limit.
            WriteSettings(LogSettings("<TextLogMaxSize>500</TextLogMaxSize><TextLogTrimPercentage>50</TextLogTrimPercentage>"));
            // Writes 6000 lines of about 95 characters each, each starting with a quoted counter
            // so the first line can be recognised after trimming.
            File.WriteAllLines(Path.Combine(Data, "task.txt"), Enumerable.Range(0, 6000).Select(i => "\"old line " + i + "\"," + new string('x', 80)));
            Run(WriteTask("Trimmed", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />")));
            string[] lines = Lines("task.txt");
            // Trimming by half leaves roughly 3000 of the 6000 lines; the 3100 bound leaves room
            // for the run's own entries.
            Assert.True(lines.Length < 3100, lines.Length.ToString());
            // Trimming removes lines from the start, so the oldest line must be gone.
            Assert.DoesNotContain(lines, l => l.StartsWith("\"old line 0\""));
            Assert.Contains(lines, l => l.Contains("TaskStart"));
        }

        private static string EventLogText()
        {
            // Mono routes System.Diagnostics.EventLog by this variable, and a local: value names a
            // folder of plain files.
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? string.Empty;
            // Fails the test outright if the run is not set up for a local event log.
            Assert.StartsWith("local:", type);
            string folder = type.Substring("local:".Length);
            // Joins every file under the folder, so a match in any event log entry counts.
            return string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void WindowsEventLogMessageIsWrittenToMonosLocalEventLog()
        {
            // A fresh GUID keeps the message from matching entries left in the same folder by
            // other tests.
            string message = "event " + Guid.NewGuid();
            Handle("event", (cb, aml, aborting) => cb.WriteToWindowsEventLog(message, AutoMateLogMsgType.Error));
            Run(WriteTask("EventLog", Main("<AMTEST HANDLER=\"event\" />")));
            Assert.Contains(message, EventLogText());
        }

        [Fact]
        public void UnreachableDatabaseFailsIntoTheDefaultLogAndTheOtherLogsGoOn()
        {
            // Points the database target at port 1 on loopback with a one-second timeout, so the
            // connection fails quickly.
            WriteSettings(LogSettings("<DbLogEnabled>true</DbLogEnabled><DbLogDataSource>Server=127.0.0.1,1;Database=Logs;User ID=sa;Password=x;Connect Timeout=1</DbLogDataSource>"));
            TimeSpan interval = LoggingEngine.CacheInterval;
            // The interval is static, so it is restored in finally even if the run throws, keeping
            // later tests on the usual value.
            LoggingEngine.CacheInterval = TimeSpan.Zero;
            try
            {
                Run(WriteTask("DbLogged", Main("<AMVARIABLE NAME=\"x\" VALUE=\"1\" />")));
            }
            finally
            {
                LoggingEngine.CacheInterval = interval;
            }
            // The database failure is reported to the event log under the target's name, while the
            // text task log still records the run.
            Assert.Contains("to log type TaskEventsDatabaseLoggingTarget", EventLogText());
            Assert.Contains(Lines("task.txt"), l => l.Contains("TaskStart"));
        }
    }
}
