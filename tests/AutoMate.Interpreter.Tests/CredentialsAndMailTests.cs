/*
 * Checks how the action callback gets credentials, SQL connection strings and mail and proxy
 * defaults from the task service settings, and how an EMAIL error action sends mail. Each test
 * writes the settings from the Data\TaskServiceConfig.xml template beside the test binaries. It
 * may point the mail port or the credential broker at a local server. It then runs one AMTEST step
 * whose handler records each call's result or exception in _Seen. InfoManager.IsBPA is set around
 * the broker calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AutoMate.Communications.CredentialBroker.Client;
using AutoMate.Interpreter.API;
using AutoMate.Plugins;
using AutoMate.Resources.Interpreter;
using AutoMate.Utilities.v11;
using Xunit;

namespace AutoMate.Interpreter.Tests
{
    public class CredentialsAndMailTests : TaskTestBase
    {
        private readonly List<string> _Seen = new List<string>();

        /// <summary>
        /// The mail port replaces the template's 2525. The extra text goes just before the closing
        /// root tag, so it becomes child elements of the preferences.
        /// </summary>
        private void WriteSettings(int mailPort = 2525, string more = "")
        {
            string settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "TaskServiceConfig.xml"))
                .Replace("<Port>2525</Port>", "<Port>" + mailPort + "</Port>")
                .Replace("</TaskServicePreferencesConstruct>", more + "</TaskServicePreferencesConstruct>");
            File.WriteAllText(InfoManager.GetTaskServiceConfigFilePathAndName(), settings);
        }

        /// <summary>
        /// Results and exceptions land in one list, in call order, as "Type: message" for failures,
        /// so a single assertion covers both.
        /// </summary>
        private void Try(Func<string> call)
        {
            try { _Seen.Add(call()); }
            catch (Exception ex) { _Seen.Add(ex.GetType().Name + ": " + ex.Message); }
        }

        private void RunHandler(Action<AutoMate.ActionPlugin.IActionRuntimeCallback> handler)
        {
            Handle("call", (cb, aml, aborting) => handler(cb));
            Run(WriteTask("Calls", Main("<AMTEST HANDLER=\"call\" />")));
        }

        [Fact]
        public void NativeVaultCredentialIsReturnedAndDisabledOrMissingOnesRaise()
        {
            WriteSettings();
            RunHandler(cb =>
            {
                Try(() => cb.GetCredentialValue("mailbox"));
                Try(() => cb.GetCredentialValue("Locked"));
                Try(() => cb.GetCredentialValue("Nobody"));
            });
            // One name returns its value. The other two raise InvalidOperationException, one for a
            // disabled credential and one for a name not found.
            Assert.Equal(new[] { "s3cret", "InvalidOperationException: " + R.ErrorCredentialDisabled, "InvalidOperationException: " + R.ErrorCredentialNotFound }, _Seen);
        }

        private void InAgentMode(Action action)
        {
            // The flag is static, so finally resets it even when the action throws; later tests
            // then don't run in agent mode.
            InfoManager.IsBPA = true;
            try { action(); }
            finally { InfoManager.IsBPA = false; }
        }

        [Fact]
        public void AgentAsksTheBrokerForACredentialMissingFromTheVault()
        {
            // The lookup "database" matches "Database". "unknown" gets a 404, which the callback
            // turns into the not-found error.
            using (var broker = new CredentialBrokerStandIn(new Dictionary<string, string> { { "Database", "db-pass" } }))
            {
                WriteSettings(more: "<CredentialBrokerAddress>127.0.0.1</CredentialBrokerAddress><CredentialBrokerPort>" + broker.Port + "</CredentialBrokerPort><CredentialBrokerClientTimeout>2000</CredentialBrokerClientTimeout>");
                RunHandler(cb => InAgentMode(() =>
                {
                    Try(() => cb.GetCredentialValue("database"));
                    Try(() => cb.GetCredentialValue("unknown"));
                }));
            }
            Assert.Equal(new[] { "db-pass", "InvalidOperationException: " + R.ErrorCredentialNotFound }, _Seen);
        }

        [Fact]
        public void BrokerThatDoesNotAnswerRaisesCredentialBrokerException()
        {
            // The listener is started but never accepts or answers. The client's 200 ms timeout
            // then runs out and raises CredentialBrokerException.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                WriteSettings(more: "<CredentialBrokerAddress>127.0.0.1</CredentialBrokerAddress><CredentialBrokerPort>" + ((IPEndPoint)silent.LocalEndpoint).Port + "</CredentialBrokerPort><CredentialBrokerClientTimeout>200</CredentialBrokerClientTimeout>");
                RunHandler(cb => InAgentMode(() => Try(() => cb.GetCredentialValue("database"))));
            }
            finally
            {
                silent.Stop();
            }
            Assert.StartsWith(typeof(CredentialBrokerException).Name, _Seen[0]);
        }

        [Fact]
        public void SqlConnectionStringIsTheClearValueOfTheLastMatchingConstant()
        {
            // Two constants match "sales" regardless of case. The second, encrypted one comes back
            // decrypted, and a name with no constant gives the default InvalidOperationException
            // message.
            WriteSettings(more: "<SqlConnectionConstants><ConstantConstruct><Name>Sales</Name><Value>first</Value></ConstantConstruct><ConstantConstruct><Name>SALES</Name><Value>" +
                StringManager.EncryptAutoMateString("Server=db2", StringManager.TransportPassphrase).Replace("\u0001", "&#x1;") + "</Value></ConstantConstruct></SqlConnectionConstants>");
            RunHandler(cb =>
            {
                Try(() => cb.GetSqlConnectionString("sales"));
                Try(() => cb.GetSqlConnectionString("hr"));
            });
            Assert.Equal(new[] { "Server=db2", "InvalidOperationException: Operation is not valid due to the current state of the object." }, _Seen);
        }

        [Fact]
        public void MailAndProxyDefaultsComeFromTheSettings()
        {
            WriteSettings();
            RunHandler(cb => _Seen.Add(string.Join(" ", cb.DefaultMailServer, cb.DefaultMailPort, cb.DefaultMailUsername, cb.DefaultMailPassword, cb.DefaultMailProxyHost, cb.DefaultMailProxyPort, cb.DefaultMailProxyType,
                cb.DefaultProxyHost, cb.DefaultProxyPort, cb.DefaultProxyType, cb.DefaultProxyUser, cb.DefaultProxyPassword)));
            // Both proxy types read as 2. All values are taken from the template.
            Assert.Equal("127.0.0.1 2525 mailer mail-pass proxy.local 3128 2 gateway.local 8080 2 proxyuser proxy-pass", _Seen[0]);
        }

        private const string Failing = "<AMTEST HANDLER=\"fail\" AM_ONERROR=\"CONTINUE\" AM_ERRORACTION1=\"EMAIL;ops@example.org;%&quot;robot&quot; &amp; &quot;@example.org&quot;%\" />";

        [Fact]
        public void EmailErrorActionSendsTheErrorToTheMailServer()
        {
            Handle("fail", (cb, aml, aborting) => { throw new AutoMateException("disk full", 3); });
            using (var smtp = new SmtpStandIn())
            {
                WriteSettings(smtp.Port);
                // AM_ONERROR CONTINUE keeps the task at Success. The one mail carries the task
                // name and the thrown error text.
                var interpreter = Run(WriteTask("Mailing", Main(Failing)));
                Assert.Equal(TaskResult.Success, interpreter.Result);
                var message = Assert.Single(smtp.Messages);
                Assert.Equal("robot@example.org", message.From);
                Assert.Equal(new[] { "ops@example.org" }, message.Recipients);
                Assert.Contains("Mailing", message.Data);
                Assert.Contains("disk full", message.Data);
            }

            // A port just freed by a disposed server has no listener, so sending fails. The task
            // still continues and logs an Error entry.
            int closed;
            using (var probe = new SmtpStandIn())
                closed = probe.Port;
            WriteSettings(closed);
            // Clearing the entries from the first run makes the Error check apply to the second
            // run only.
            OutputTypes.Clear();
            var unreachable = Run(WriteTask("Mailing", Main(Failing)));
            Assert.Equal(TaskResult.Success, unreachable.Result);
            Assert.Contains(string.Format(R.ExecutingOnErrorSendEmail, "ops@example.org"), Output);
            Assert.Contains(R.ContinuingOnError, Output);
            Assert.Contains(OutputLogEventType.Error, OutputTypes);
        }
    }
}
