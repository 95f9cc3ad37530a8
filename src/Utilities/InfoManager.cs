using System;
using System.IO;

namespace AutoMate.Utilities.v11
{
    /// <summary>
    /// Product mode and the well-known paths under the data folder: the environment variable
    /// AUTOMATE_DATA, else CommonApplicationData/AutoMate.
    /// </summary>
    public static class InfoManager
    {
        /// <summary>Set by the hosting program when it runs as the agent.</summary>
        public static bool IsBPA { get; set; }

        /// <summary>Set by the hosting program when the server is installed on this machine.</summary>
        public static bool IsBPAServerInstalled { get; set; }

        public static string GetAutoMateAppDataPath()
        {
            string data = Environment.GetEnvironmentVariable("AUTOMATE_DATA");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AutoMate");
            return data;
        }

        public static string GetBPAAppDataPath() => Path.Combine(GetAutoMateAppDataPath(), "BPA");

        public static string GetAgentPath() => Path.Combine(GetAutoMateAppDataPath(), "Agent");

        public static string GetDefaultLogFilePath() => Path.Combine(GetAutoMateAppDataPath(), "Logs");

        public static string GetTaskServiceConfigFilePathAndName() => Path.Combine(GetAutoMateAppDataPath(), "TaskServiceConfig.xml");

        public static string GetDefaultATLFilePathAndName() => Path.Combine(GetAutoMateAppDataPath(), "Tasks.atl");
    }
}
