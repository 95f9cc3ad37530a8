using System.Net;
using System.Net.Mail;
using AutoMate.Constructs.v11;

namespace AutoMate.Notifications
{
    /// <summary>Sends e-mail over SMTP with the mail server of the settings.</summary>
    public class NotificationDispatcher
    {
        private EmailServerConstruct _Server;
        private SmtpClient _Client;

        public void SetupDispatcher(ConfigurationConstruct configuration)
        {
            _Server = configuration.EmailServer;
        }

        public void Connect()
        {
            _Client = new SmtpClient(_Server.Server, _Server.Port == 0 ? 25 : _Server.Port);
            if (_Server.Timeout > 0)
                _Client.Timeout = _Server.Timeout * 1000;
            if (!string.IsNullOrEmpty(_Server.UserName))
                _Client.Credentials = new NetworkCredential(_Server.UserName, _Server.Password);
        }

        /// <summary>Sends the message; without a sender the server's e-mail address is used.</summary>
        public void Send(MessageConstruct message)
        {
            string from = string.IsNullOrEmpty(message.From) ? _Server.EmailAddress : message.From;
            using (var mail = new MailMessage(from, message.To, message.Subject, message.Body))
                _Client.Send(mail);
        }
    }
}
