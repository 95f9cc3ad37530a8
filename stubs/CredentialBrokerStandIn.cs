// Stand-in for the credential broker (its server cannot be had here): an HTTP server on
// 127.0.0.1 that answers GET /credentials/{name} with the password of that name, encrypted with
// the transport passphrase as the broker sends it, and 404 for a name it does not know.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AutoMate.Utilities.v11;

namespace AutoMate.Interpreter.Tests
{
    public class CredentialBrokerStandIn : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly Dictionary<string, string> _Passwords;

        public CredentialBrokerStandIn(Dictionary<string, string> passwords)
        {
            _Passwords = new Dictionary<string, string>(passwords, StringComparer.OrdinalIgnoreCase);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        private void Serve()
        {
            try
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext context = _Listener.GetContext();
                    string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                    string password;
                    if (path.Length == 2 && path[0] == "credentials" && _Passwords.TryGetValue(Uri.UnescapeDataString(path[1]), out password))
                    {
                        byte[] body = Encoding.UTF8.GetBytes(StringManager.EncryptAutoMateString(password, StringManager.TransportPassphrase));
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            _Listener.Close();
        }
    }
}
