/*
 * Models the task service settings as plain XmlSerializer classes: logging, constants, execution
 * speed, proxy, SQL connection constants, credentials, the credential broker endpoint and a
 * default mail server. Clear values of stored secrets are read through StringManager.ClearText in
 * members that the serializer skips, so the XML holds only the stored form. DeserializeFromXml
 * builds a new settings object from XML text.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using AutoMate.Utilities.v11;

namespace AutoMate.Constructs.v11
{
    /// <summary>
    /// Task service settings, serialised with XmlSerializer (element names are the property names).
    /// Secrets may be stored encrypted with the transport passphrase.
    /// </summary>
    public class TaskServicePreferencesConstruct
    {
        public string TaskTextLogFile { get; set; }
        public string SystemTextLogFile { get; set; }
        /// <summary>
        /// Initialisers are the defaults. XmlSerializer creates the object with its constructor and
        /// sets only the elements present, so a missing UseTextFileLogging stays true and missing
        /// lists stay empty rather than null.
        /// </summary>
        public bool UseTextFileLogging { get; set; } = true;
        public int TextLogMaxSize { get; set; }
        public int TextLogTrimPercentage { get; set; }
        public bool InstanceLogging { get; set; }
        public string InstanceTextLogFile { get; set; }
        public bool DbLogEnabled { get; set; }
        public string DbLogDataSource { get; set; }
        /// <summary>
        /// XmlIgnore keeps this derived value out of the XML, and it is recomputed from
        /// DbLogDataSource on every read.
        /// </summary>
        [XmlIgnore]
        public string DbLogDataSourceClearValue => StringManager.ClearText(DbLogDataSource);
        public bool LogExtendedStepInformation { get; set; }
        public bool TextLogTaskStart { get; set; } = true;
        public bool TextLogTaskEnd { get; set; } = true;
        public bool TextLogStepDetails { get; set; }
        public bool TextLogStepStart { get; set; }
        public bool TextLogStepEnd { get; set; }
        public bool LogTextSystemBrief { get; set; } = true;
        public bool LogTextSystemVerbose { get; set; }
        public bool LogTextSystemWarnings { get; set; } = true;
        public bool LogTextSystemErrors { get; set; } = true;
        public bool AllowSingleQuoteExpressions { get; set; }
        public string ManagedTaskFolder { get; set; }
        public List<ConstantConstruct> Constants { get; set; } = new List<ConstantConstruct>();
        public int TaskExecutionSpeed { get; set; }
        public ConfigurationConstruct ConfigurationConstruct { get; set; } = new ConfigurationConstruct();
        public string ProxyHost { get; set; }
        public string ProxyPassword { get; set; }
        public int ProxyPort { get; set; }
        public int SocksType { get; set; }
        public string ProxyUserID { get; set; }
        public List<ConstantConstruct> SqlConnectionConstants { get; set; } = new List<ConstantConstruct>();
        public List<CredentialConstruct> Credentials { get; set; } = new List<CredentialConstruct>();
        public string CredentialBrokerAddress { get; set; }
        public int CredentialBrokerPort { get; set; }
        public int CredentialBrokerClientTimeout { get; set; }

        /// <summary>
        /// Does not fill this instance: it returns a new object, typed as object, which callers
        /// cast to TaskServicePreferencesConstruct. Malformed XML makes XmlSerializer throw
        /// InvalidOperationException.
        /// </summary>
        public object DeserializeFromXml(string xml)
        {
            // Encrypted values start with \u0001, which XML carries as a character reference.
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { CheckCharacters = false }))
                return new XmlSerializer(typeof(TaskServicePreferencesConstruct)).Deserialize(reader);
        }
    }

    public class ConfigurationConstruct
    {
        /// <summary>
        /// Initialised so that ConfigurationConstruct.EmailServer can be read even when the XML has
        /// no EmailServer element.
        /// </summary>
        public EmailServerConstruct EmailServer { get; set; } = new EmailServerConstruct();
    }

    /// <summary>The default mail server of the settings.</summary>
    public class EmailServerConstruct
    {
        public string AuthenticationType { get; set; }
        public string Certificate { get; set; }
        public int Timeout { get; set; }
        public bool DisableChunkingandPipelining { get; set; }
        public string DomainName { get; set; }
        public string EmailAddress { get; set; }
        public int Protocol { get; set; }
        public bool IgnoreServerCertificate { get; set; }
        public bool Impersonate { get; set; }
        public string Passphrase { get; set; }
        public string Url { get; set; }
        public bool UseAutoDiscovery { get; set; }
        public string UserAgent { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public int EmailProtocol { get; set; }
        public int Security { get; set; }
        public string Server { get; set; }
        public string UserName { get; set; }
        public int Version { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyPassword { get; set; }
        public int ProxyPort { get; set; }
        public int ProxyType { get; set; }
        public string ProxyUsername { get; set; }
        public string TenantID { get; set; }
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
    }

    public class ConstantConstruct
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// An entry whose XML lacks an Enabled element counts as enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
        [XmlIgnore]
        public string ClearTextValue => StringManager.ClearText(Value);
    }

    public enum VaultType
    {
        /// <summary>
        /// Native is the only vault type, and it is also the value left when a VaultType element is
        /// absent.
        /// </summary>
        Native = 0
    }

    public class CredentialConstruct
    {
        public string Name { get; set; }
        public VaultType VaultType { get; set; }
        public bool Enabled { get; set; } = true;
        public string Value { get; set; }

        /// <summary>
        /// A method rather than a property, so XmlSerializer, which writes public properties and
        /// fields, never writes the clear value; only Value is stored.
        /// </summary>
        public string GetValue() => StringManager.ClearText(Value);
    }

    /// <summary>An e-mail message.</summary>
    public class MessageConstruct
    {
        public string To { get; set; }
        public string From { get; set; }
        public string Body { get; set; }
        public string Subject { get; set; }
    }
}
