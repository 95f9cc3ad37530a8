/*
 * Two settings helpers. TransportHelper turns the stored proxy and e-mail passwords of service
 * preferences into clear text when they are prepared for runtime use. AutoMateDebugSettings reads
 * the VariableEngine debug switches from an optional XML file in the data folder when it is
 * constructed.
 */
using System.IO;
using System.Xml.Linq;
using AutoMate.Constructs.v11;

namespace AutoMate.Utilities.v11
{
    public static class TransportHelper
    {
        /// <summary>Decrypts the e-mail and proxy passwords of the settings in place.</summary>
        public static void SecureAgentPropertiesContructForRuntime(TaskServicePreferencesConstruct construct, bool forRuntime)
        {
            // Nothing changes when the construct is not meant for runtime or is null.
            if (!forRuntime || construct == null)
                return;
            // ClearText passes values without the marker character through unchanged, so plain
            // passwords stay as they are.
            construct.ProxyPassword = StringManager.ClearText(construct.ProxyPassword);
            // When there is no configuration or e-mail server, only the proxy password is handled.
            EmailServerConstruct mail = construct.ConfigurationConstruct?.EmailServer;
            if (mail != null)
            {
                mail.Password = StringManager.ClearText(mail.Password);
                mail.ProxyPassword = StringManager.ClearText(mail.ProxyPassword);
            }
        }
    }

    /// <summary>Debug switches from AutoMate_DebugSettings.xml in the data folder; all off when it is missing.</summary>
    public class AutoMateDebugSettings
    {
        public AutoMateDebugSettings()
        {
            VariableEngine = new VariableEngineDebugSettings();
            string file = Path.Combine(InfoManager.GetAutoMateAppDataPath(), "AutoMate_DebugSettings.xml");
            // With no file, Enabled and OutputToDebugFile stay false and OutputDebugFilename stays
            // null.
            if (!File.Exists(file))
                return;
            XElement section = XDocument.Load(file).Root?.Element("VariableEngine");
            if (section == null)
                return;
            // A missing element casts to a null bool?, which falls back to false; text that is not
            // a boolean throws FormatException.
            VariableEngine.Enabled = (bool?)section.Element("Enabled") ?? false;
            VariableEngine.OutputToDebugFile = (bool?)section.Element("OutputToDebugFile") ?? false;
            // Null when the element is missing.
            VariableEngine.OutputDebugFilename = (string)section.Element("OutputDebugFilename");
        }

        public VariableEngineDebugSettings VariableEngine { get; private set; }
    }

    public class VariableEngineDebugSettings
    {
        public bool Enabled { get; internal set; }
        public bool OutputToDebugFile { get; internal set; }
        public string OutputDebugFilename { get; internal set; }
    }
}
