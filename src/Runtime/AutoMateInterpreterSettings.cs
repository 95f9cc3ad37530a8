/*
 * Reads the interpreter's culture setting from an XML file in an application data folder when the
 * object is built. Without the file or the node, it stays culture aware and uses the current
 * culture's LCID. An IsCultureAware node whose text is "false" in any letter case switches to a
 * fixed culture: en-US, or the node's LCID attribute if it has one. Any failure while reading is
 * written to debug output, and the values set before the failure are kept.
 */
using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Globalization;
using AutoMate.VariableEngine;

namespace AutoMate.Interpreter.Runtime
{
    public class AutoMateInterpreterSettings
    {
        public bool IsCultureAware { get; private set; }
        public int WorkingCultureLCID { get; private set; }

        private readonly string VARIABLE_ENGINE_SETTINGS_FILENAME = "AutoMate_InterpreterSettings.xml";

        /// <summary>
        /// Constructor
        /// </summary>
        public AutoMateInterpreterSettings()
        {
            this.IsCultureAware = true; // this is consistent with initial setting in the v10 xsd that was released
            this.WorkingCultureLCID = CultureInfo.CurrentCulture.LCID; // be explicit

            InitializeSettings();
        }


        private void InitializeSettings()
        {
            try
            {
                string settingsFile = GetSettingsFileName();
                if (System.IO.File.Exists(settingsFile))
                {
                    XmlDocument theDocument = new XmlDocument();
                    // With no resolver, external DTDs and entities named in the file are not
                    // fetched while loading.
                    theDocument.XmlResolver = null;
                    theDocument.Load(settingsFile);

                    XmlNode theNode = theDocument.SelectSingleNode("InterpreterSettings/IsCultureAware");
                    if (theNode != null)
                    {
                        string cultureSetting = theNode.InnerText;
                        // Only the text "false" in any letter case turns culture awareness off.
                        // Any other text, including "0" or "no", keeps the defaults.
                        if (cultureSetting != null && cultureSetting.ToLower().Equals("false"))
                        {
                            this.IsCultureAware = false;
                            this.WorkingCultureLCID = CultureInfo.GetCultureInfo("en-US").LCID; // set a default

                            XmlAttribute LCIDAttr = theNode.Attributes["LCID"];
                            if (LCIDAttr != null && LCIDAttr.Value != null)
                            {
                                // A non-numeric attribute makes Convert.ToInt32 throw, and the
                                // catch below handles it. IsCultureAware is already false by then,
                                // so the LCID stays at en-US.
                                this.WorkingCultureLCID = Convert.ToInt32(LCIDAttr.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Variable Engine settings file could not be loaded: " + ex.Message);
            }
        }

        private string GetSettingsFileName()
        {
            // For IsBPA, it uses the BPA app data folder when IsBPAServerInstalled, and otherwise
            // the agent folder. Every other case uses the AutoMate app data folder.
            if (Utilities.v11.InfoManager.IsBPA)
            {
                if (Utilities.v11.InfoManager.IsBPAServerInstalled)
                    return Utilities.v11.InfoManager.GetBPAAppDataPath() + @"\" + VARIABLE_ENGINE_SETTINGS_FILENAME;
                else
                    return Utilities.v11.InfoManager.GetAgentPath() + @"\" + VARIABLE_ENGINE_SETTINGS_FILENAME;
            }
            else
            {
                return Utilities.v11.InfoManager.GetAutoMateAppDataPath() + @"\" + VARIABLE_ENGINE_SETTINGS_FILENAME;
            }
        }
    }
}
