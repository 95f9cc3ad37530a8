/*
 * Delivers log entries to a log target, keeps a process-wide debug log, appends step output to a
 * shared CSV file, and defines the entry types that carry message, severity and task details.
 * LoggingEngine decides per entry whether to write straight through or to buffer. Buffered entries
 * leave only when a later Write finds the oldest one old enough, or when Flush or Shutdown is
 * called, since no timer drains the buffer. One lock guards the buffer and every call into the
 * target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AutoMate.Logging.Entry;
using AutoMate.Logging.Targets;
using AutoMate.Utilities.v11;

namespace AutoMate.Logging
{
    public enum EntrySeverity
    {
        Normal = 0,
        Verbose,
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Forwards entries to one target. A target with CacheMetric = Time gets its entries in
    /// batches: on Flush, on Shutdown, or when the oldest buffered entry is CacheInterval old;
    /// Write throws when the target fails.
    /// </summary>
    public class LoggingEngine
    {
        /// <summary>
        /// Static, so one interval applies to every engine in the process.
        /// </summary>
        internal static TimeSpan CacheInterval = TimeSpan.FromSeconds(1);

        private readonly LoggingTarget _Target;
        private readonly List<EventEntry> _Buffer = new List<EventEntry>();
        private DateTime _OldestBuffered;
        private readonly object _Lock = new object();

        public LoggingEngine(LoggingTarget target)
        {
            _Target = target;
        }

        public object LogTargetType => _Target.GetType().Name;

        public void Write(EventEntry entry)
        {
            lock (_Lock)
            {
                // A target without time caching gets each entry at once as a one-element array,
                // still under the lock, so writes to one target do not overlap.
                if (_Target.CacheMetric != CacheMetricType.Time)
                {
                    _Target.Write(new[] { entry });
                    return;
                }
                // The clock starts with the first entry into an empty buffer. Example with a 1 s
                // interval: entries at 0.0 s and 0.4 s stay buffered; one arriving at 1.1 s is
                // past the interval, so all three are written together.
                if (_Buffer.Count == 0)
                    _OldestBuffered = DateTime.UtcNow;
                _Buffer.Add(entry);
                if (DateTime.UtcNow - _OldestBuffered >= CacheInterval)
                    WriteBuffer();
            }
        }

        /// <summary>Writes the buffered entries; a target that fails here is reported to Trace.</summary>
        public void Flush()
        {
            try
            {
                WriteBuffer();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(LogTargetType + " could not write its entries: " + ex.Message);
            }
        }

        public void Shutdown()
        {
            Flush();
        }

        /// <summary>
        /// Also called from Write while _Lock is held; the lock is re-entrant for the same thread,
        /// so taking it again does not block.
        /// </summary>
        private void WriteBuffer()
        {
            lock (_Lock)
            {
                if (_Buffer.Count == 0)
                    return;
                EventEntry[] entries = _Buffer.ToArray();
                // The buffer is cleared before the target writes, so if the target throws, that
                // batch is lost rather than retried on the next write.
                _Buffer.Clear();
                _Target.Write(entries);
            }
        }
    }

    /// <summary>Process-wide debug log: named logs go to their registered files, the rest to Trace.</summary>
    public static class ApplicationDebugLog
    {
        private static readonly Dictionary<string, string> Logs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Write(string message)
        {
            Write(message, EntrySeverity.Information, null);
        }

        public static void Write(string message, EntrySeverity severity, string logName)
        {
            string line = string.Format("{0:u} {1}: {2}", DateTime.UtcNow, severity, message);
            string file;
            // Names match case-insensitively, and a null or unregistered name falls through to
            // Trace. Registered files are appended inside the lock, so lines from different
            // threads do not interleave.
            lock (Logs)
            {
                if (logName != null && Logs.TryGetValue(logName, out file))
                {
                    File.AppendAllText(file, line + Environment.NewLine);
                    return;
                }
            }
            Trace.WriteLine(line);
        }

        public static void RegisterDebugLog(string logName, string fileName)
        {
            // Registering a name again replaces its file.
            lock (Logs)
                Logs[logName] = fileName;
        }
    }

    /// <summary>Appends step errors and action messages to Logs/StepExecutionOutput.log.</summary>
    public static class GlobalStepExecutionOutputLog
    {
        private static readonly object Lock = new object();

        public static void Write(string managedTaskId, string instanceId, string taskName, string taskUriOrPath, string functionName, int stepNumber, string message)
        {
            string folder = InfoManager.GetDefaultLogFilePath();
            lock (Lock)
            {
                // The folder is created on each write if it is missing, and the "o" timestamp is
                // UTC in round-trip ISO 8601 form.
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "StepExecutionOutput.log"),
                    CSVFileLoggingTarget.CsvLine(DateTime.UtcNow.ToString("o"), managedTaskId, instanceId, taskName, taskUriOrPath, functionName, stepNumber.ToString(), message));
            }
        }
    }
}

namespace AutoMate.Logging.Entry
{
    /// <summary>A log entry: message and severity.</summary>
    public class EventEntry
    {
        protected EventEntry()
        {
            // Every entry is stamped in UTC at construction; the property stays settable
            // afterwards.
            EntryDateTime = DateTime.UtcNow;
        }

        public EventEntry(string message, EntrySeverity severity) : this()
        {
            Message = message;
            Severity = severity;
        }

        public EntrySeverity Severity { get; set; }
        public DateTime EntryDateTime { get; set; }
        public string ComputerName { get; set; }
        public string Message { get; set; }
    }

    public class TaskEventEntry : EventEntry
    {
        public string TaskName { get; set; }
        public string FunctionName { get; set; }
        public string TaskId { get; set; }
        public string InstanceId { get; set; }
        public string StepInstanceId { get; set; }
        public int StepNumber { get; set; }
        /// <summary>The runtime's own event type (an enum of the runtime).</summary>
        public Enum EventType { get; set; }
    }

    public class SystemEventEntry : EventEntry
    {
        public AutoMateLogMsgType EventType { get; set; }
    }
}
