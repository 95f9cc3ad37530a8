/*
 * Reads a UTF-8 XML file into a TaskServicePreferencesConstruct, deserializing through a blank
 * instance and casting the result. The result is then passed to
 * TransportHelper.SecureAgentPropertiesContructForRuntime with true before it is returned.
 */
using AutoMate.Constructs.v11;

using System.Text;

namespace AutoMate.Interpreter
{
    using AutoMate.Utilities.v11;

    public class RuntimeSettingsUtilities
    {
        public static TaskServicePreferencesConstruct RuntimeSettingsFromFile(string FileName)
        {
            // This blank instance only supplies DeserializeFromXml; the cast result is what gets
            // returned.
            TaskServicePreferencesConstruct constructInstance = new TaskServicePreferencesConstruct();
            TaskServicePreferencesConstruct serviceContract = null;

            string fileContents = FileUtilities.ReadAllText(FileName, Encoding.UTF8);
            serviceContract = (TaskServicePreferencesConstruct)constructInstance.DeserializeFromXml(fileContents);

            StringManager sm = new StringManager();
            TransportHelper.SecureAgentPropertiesContructForRuntime(serviceContract, true);

            return serviceContract;
        }
    }
}
