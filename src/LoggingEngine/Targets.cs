/*
 * Defines the destinations a logging engine writes batches of EventEntry objects to: trace output,
 * the Windows event log, a CSV file and a SQL Server table. Each target overrides
 * Write(IList<EventEntry>), which receives a whole batch and handles the entries in list order.
 * The CSV target turns each entry into quoted fields through Fields and CsvLine, appends the batch
 * in one call, then runs Trim to drop the oldest lines once the file passes MaxFileSize kilobytes.
 * The database target opens one connection per batch and inserts only the task entries in it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using AutoMate.Logging.Entry;

namespace AutoMate.Logging.Targets
{
    public enum CacheMetricType
    {
        None = 0,
        Time
    }

    /// <summary>Where a logging engine writes.</summary>
    public abstract class LoggingTarget
    {
        public CacheMetricType CacheMetric { get; set; }

        public abstract void Write(IList<EventEntry> entries);
    }

    /// <summary>Writes with System.Diagnostics.Trace.</summary>
    public class DebugConsoleLoggingTarget : LoggingTarget
    {
        public override void Write(IList<EventEntry> entries)
        {
            // The severity text is passed as the Trace category, so each line comes out as
            // "Severity: message".
            foreach (EventEntry e in entries)
                Trace.WriteLine(e.Message, e.Severity.ToString());
        }
    }

    /// <summary>Writes to the Windows event log under an event source (Mono: MONO_EVENTLOG_TYPE).</summary>
    public class WindowsEventLogLoggingTarget : LoggingTarget
    {
        private readonly string _Source;

        public WindowsEventLogLoggingTarget(string eventSource)
        {
            _Source = eventSource;
        }

        public override void Write(IList<EventEntry> entries)
        {
            foreach (EventEntry e in entries)
            {
                // Only Error and Warning get their own event types; every other severity is
                // written as Information.
                EventLogEntryType type = e.Severity == EntrySeverity.Error ? EventLogEntryType.Error
                    : e.Severity == EntrySeverity.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
                EventLog.WriteEntry(_Source, e.Message, type);
            }
        }
    }

    /// <summary>Appends one quoted CSV line per entry and trims the file past MaxFileSize KB.</summary>
    public class CSVFileLoggingTarget : LoggingTarget
    {
        public enum TrimType
        {
            PERCENTAGE = 0,
            FIXED
        }

        public CSVFileLoggingTarget(string logfile)
        {
            // Resolved against the current directory once, at construction, so a later change of
            // working directory does not move the log.
            Logfile = Path.GetFullPath(logfile);
        }

        public string Logfile { get; private set; }
        /// <summary>
        /// Its meaning depends on TrimSetting: a percentage of the lines for PERCENTAGE, or
        /// kilobytes to free below MaxFileSize for FIXED.
        /// </summary>
        public int TrimmingThreshold { get; set; }
        public TrimType TrimSetting { get; set; }
        /// <summary>
        /// In kilobytes; zero or a negative value turns trimming off.
        /// </summary>
        public int MaxFileSize { get; set; }

        internal static string CsvLine(params string[] fields)
        {
            // Each field is wrapped in quotes with embedded quotes doubled and null written as
            // empty, so the fields a"b and null give "a""b","" followed by a newline.
            return string.Join(",", fields.Select(f => "\"" + (f ?? string.Empty).Replace("\"", "\"\"") + "\"")) + Environment.NewLine;
        }

        protected virtual string[] Fields(EventEntry e)
        {
            // The first matching type wins: task entries get ten columns, system entries four and
            // any other entry three, so a file that mixes types has rows of different widths.
            var t = e as TaskEventEntry;
            if (t != null)
                return new[] { t.EntryDateTime.ToString("o"), t.ComputerName, t.TaskName, t.FunctionName, t.TaskId, t.InstanceId, t.StepInstanceId, t.StepNumber.ToString(), Convert.ToString(t.EventType), t.Message };
            var s = e as SystemEventEntry;
            if (s != null)
                return new[] { s.EntryDateTime.ToString("o"), s.ComputerName, s.EventType.ToString(), s.Message };
            return new[] { e.EntryDateTime.ToString("o"), e.Severity.ToString(), e.Message };
        }

        public override void Write(IList<EventEntry> entries)
        {
            // Creates the folder if it is absent, so the first write into a new directory
            // succeeds; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(Logfile));
            var text = new StringBuilder();
            foreach (EventEntry e in entries)
                text.Append(CsvLine(Fields(e)));
            // The whole batch goes to disk in one append; an empty batch appends nothing, but Trim
            // still runs.
            File.AppendAllText(Logfile, text.ToString());
            Trim();
        }

        private void Trim()
        {
            // Multiplying by a long keeps a large MaxFileSize from overflowing int.
            long limit = MaxFileSize * 1024L;
            // The size check short-circuits, so the file is not examined when trimming is off.
            if (MaxFileSize <= 0 || new FileInfo(Logfile).Length <= limit)
                return;
            List<string> lines = File.ReadAllLines(Logfile).ToList();
            if (TrimSetting == TrimType.PERCENTAGE)
                lines.RemoveRange(0, Math.Min(lines.Count, (int)Math.Ceiling(lines.Count * TrimmingThreshold / 100.0)));
            else
            {
                // With MaxFileSize 1024 and TrimmingThreshold 256, limit is 1048576 and target is
                // 786432 bytes, so the file is cut well below the limit and does not trim on every
                // write.
                long target = limit - TrimmingThreshold * 1024L;
                // Estimates the file size as UTF-8 bytes per line plus one newline each, the same
                // measure used while dropping lines below.
                long size = lines.Sum(l => (long)Encoding.UTF8.GetByteCount(l) + Environment.NewLine.Length);
                int drop = 0;
                // Drops lines from the start until the rest fit the target; a target of zero or
                // less drops every line.
                while (drop < lines.Count && size > target)
                    size -= Encoding.UTF8.GetByteCount(lines[drop++]) + Environment.NewLine.Length;
                lines.RemoveRange(0, drop);
            }
            File.WriteAllLines(Logfile, lines);
        }
    }

    /// <summary>
    /// Adds no overrides, so it writes the same CSV columns and trims the same way as its base.
    /// </summary>
    public class TaskEventsCSVFileLoggingTarget : CSVFileLoggingTarget
    {
        public TaskEventsCSVFileLoggingTarget(string logfile) : base(logfile)
        {
        }
    }

    public abstract class DatabaseLoggingTarget : LoggingTarget
    {
        public enum DatabaseServerType
        {
            SqlServer = 0
        }
    }

    /// <summary>Inserts task events into the TaskEvents table (src/LoggingEngine/TaskEvents.sql) of SQL Server.</summary>
    public class TaskEventsDatabaseLoggingTarget : DatabaseLoggingTarget
    {
        /// <summary>
        /// The ten parameters match the ten listed columns in order; the values are bound as
        /// parameters, not joined into the SQL text.
        /// </summary>
        private const string Insert = "INSERT INTO TaskEvents (EntryDateTime, ComputerName, TaskName, FunctionName, TaskId, InstanceId, StepInstanceId, StepNumber, EventType, Message) " +
            "VALUES (@EntryDateTime, @ComputerName, @TaskName, @FunctionName, @TaskId, @InstanceId, @StepInstanceId, @StepNumber, @EventType, @Message)";
        private readonly string _ConnectionString;

        public TaskEventsDatabaseLoggingTarget(DatabaseServerType serverType, string connectionString)
        {
            // The builder parses and re-serialises the string, so a malformed connection string
            // throws here at construction rather than on the first write.
            _ConnectionString = new SqlConnectionStringBuilder(connectionString).ConnectionString;
        }

        public override void Write(IList<EventEntry> entries)
        {
            using (var connection = new SqlConnection(_ConnectionString))
            {
                // One connection serves the whole batch and is closed by the using block, even
                // when an insert throws.
                connection.Open();
                // OfType skips every entry that is not a TaskEventEntry without any error.
                foreach (TaskEventEntry e in entries.OfType<TaskEventEntry>())
                {
                    // Each row runs as its own command with no transaction, so rows inserted
                    // before a failing one stay in the table.
                    using (var command = new SqlCommand(Insert, connection))
                    {
                        command.Parameters.AddWithValue("@EntryDateTime", e.EntryDateTime);
                        // SqlClient treats a null parameter value as not supplied, so null strings
                        // are sent as DBNull instead.
                        command.Parameters.AddWithValue("@ComputerName", (object)e.ComputerName ?? DBNull.Value);
                        command.Parameters.AddWithValue("@TaskName", (object)e.TaskName ?? DBNull.Value);
                        command.Parameters.AddWithValue("@FunctionName", (object)e.FunctionName ?? DBNull.Value);
                        command.Parameters.AddWithValue("@TaskId", (object)e.TaskId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@InstanceId", (object)e.InstanceId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@StepInstanceId", (object)e.StepInstanceId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@StepNumber", e.StepNumber);
                        // EventType is stored as its text form, the same text the CSV target
                        // writes.
                        command.Parameters.AddWithValue("@EventType", Convert.ToString(e.EventType));
                        command.Parameters.AddWithValue("@Message", (object)e.Message ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
