/*
 * Holds logging settings: a base with an event flag mask and an enabled switch, a text variant
 * with trim limits and log file paths, and a database variant with a connection string.
 */
namespace AutoMate.Interpreter
{
    using AutoMate.Interpreter.API;

    public class LoggingOptions
    {
        public LoggingEvents EventsToLog { get; set; }

        public bool Enabled { get; set; }

        public LoggingOptions()
        {
            EventsToLog = LoggingEvents.AllEvents;
            Enabled = true;
        }

        public bool IsEventActive(LoggingEvents theEvent)
        {
            // Every bit of theEvent must be set in EventsToLog. A combined flag of two events
            // counts as active only when both are enabled.
            return (EventsToLog & theEvent) == theEvent;
        }
    }

    public class TextLoggingOptions : LoggingOptions
    {
        private int m_TrimAtKb;
        private int m_TrimPercentage;

        public int TrimAtKb
        {
            get
            {
                return m_TrimAtKb;
            }
            set
            {
                // Values below 500 are ignored without error and keep the previous value. Setting
                // 200 on a new instance leaves 500.
                if (value >= 500)
                {
                    m_TrimAtKb = value;
                }
            }
        }

        public int TrimPercentage
        {
            get
            {
                return m_TrimPercentage;
            }
            set
            {
                // Values below 10 are ignored the same way. Setting 5 on a new instance leaves 25.
                if (value >= 10)
                {
                    m_TrimPercentage = value;
                }
            }
        }

        public string Logfile { get; set; }

        public string InstanceLogfile { get; set; }


        public TextLoggingOptions()
        {
            m_TrimAtKb = 500;
            m_TrimPercentage = 25;
        }
    }

    public class DatabaseLoggingOptions : LoggingOptions
    {
        public string ConnectionString { get; set; }


        public DatabaseLoggingOptions()
            : base()
        {
        }
    }
}
