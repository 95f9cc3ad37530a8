// Stand-in for a mail server (an SMTP server cannot be had here): a minimal SMTP server on
// 127.0.0.1 that accepts every message and keeps its sender, recipients and data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AutoMate.Interpreter.Tests
{
    public class SmtpStandIn : IDisposable
    {
        public class Message
        {
            public string From;
            public List<string> Recipients = new List<string>();
            public string Data;
        }

        private readonly TcpListener _Listener;
        private readonly Thread _Thread;

        public SmtpStandIn()
        {
            _Listener = new TcpListener(IPAddress.Loopback, 0);
            _Listener.Start();
            _Thread = new Thread(Serve) { IsBackground = true };
            _Thread.Start();
        }

        public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

        public List<Message> Messages { get; } = new List<Message>();

        private void Serve()
        {
            try
            {
                while (true)
                    using (TcpClient client = _Listener.AcceptTcpClient())
                    {
                        try { Converse(client.GetStream()); }
                        catch (IOException) { }
                    }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Converse(Stream stream)
        {
            var reader = new StreamReader(stream);
            var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            var message = new Message();
            writer.WriteLine("220 localhost SMTP stand-in");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string command = line.Length < 4 ? line.ToUpperInvariant() : line.Substring(0, 4).ToUpperInvariant();
                if (command == "MAIL")
                    message.From = Address(line);
                else if (command == "RCPT")
                    message.Recipients.Add(Address(line));
                else if (command == "DATA")
                {
                    writer.WriteLine("354 end with <CRLF>.<CRLF>");
                    var data = new List<string>();
                    while ((line = reader.ReadLine()) != null && line != ".")
                        data.Add(line.StartsWith("..") ? line.Substring(1) : line);
                    message.Data = string.Join("\r\n", data);
                    lock (Messages)
                        Messages.Add(message);
                    message = new Message();
                }
                else if (command == "QUIT")
                {
                    writer.WriteLine("221 bye");
                    return;
                }
                // Every command but QUIT ends here with 250, whatever its name or order. A real
                // SMTP server answers 500 or 502 to an unknown command and 503 to RCPT before
                // MAIL. RSET here also keeps the sender and recipients gathered so far.
                writer.WriteLine("250 ok");
            }
        }

        private static string Address(string line)
        {
            int open = line.IndexOf('<'), close = line.IndexOf('>');
            return open >= 0 && close > open ? line.Substring(open + 1, close - open - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }

        public void Dispose()
        {
            _Listener.Stop();
        }
    }
}
