/*
 * Fetches a credential's password from a credential broker over HTTP. Configuration gives the
 * host, port, scheme and timeout, and CredentialBrokerClient turns a credential name into one GET
 * request whose response body it returns as text. An unknown credential comes back as null, and
 * any other failure status comes back as an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace AutoMate.Communications.CredentialBroker.Client
{
    public enum HttpProtocol
    {
        Http = 0
    }

    /// <summary>Where the credential broker listens; Timeout in milliseconds (0: the client's default).</summary>
    public class Configuration
    {
        public Configuration(string address, int port, HttpProtocol protocol)
        {
            Address = address;
            Port = port;
            Protocol = protocol;
        }

        public string Address { get; private set; }
        public int Port { get; private set; }
        public HttpProtocol Protocol { get; private set; }
        public int Timeout { get; set; }
    }

    public interface ICredentialBrokerClient
    {
        /// <summary>The encrypted password of the named credential, or null when the broker has none.</summary>
        Task<string> GetPasswordAsync(string name);
    }

    /// <summary>Asks the broker over HTTP: GET /credentials/{name} answers the encrypted password, 404 when unknown.</summary>
    public class CredentialBrokerClient : ICredentialBrokerClient
    {
        private readonly Configuration _Configuration;

        public CredentialBrokerClient(Configuration configuration)
        {
            _Configuration = configuration;
        }

        public async Task<string> GetPasswordAsync(string name)
        {
            using (var client = new HttpClient())
            {
                // Zero or a negative timeout leaves HttpClient's default in place.
                if (_Configuration.Timeout > 0)
                    client.Timeout = TimeSpan.FromMilliseconds(_Configuration.Timeout);
                var uri = new UriBuilder(_Configuration.Protocol.ToString().ToLowerInvariant(), _Configuration.Address, _Configuration.Port, "credentials/" + Uri.EscapeDataString(name)).Uri;
                // ConfigureAwait(false) lets the continuations run without returning to the
                // caller's synchronisation context.
                using (HttpResponseMessage response = await client.GetAsync(uri).ConfigureAwait(false))
                {
                    // 404 is checked before EnsureSuccessStatusCode, so an unknown name yields
                    // null, while any other non-success status throws HttpRequestException.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return null;
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }

    public class CredentialBrokerException : Exception
    {
        public CredentialBrokerException(string message) : base(message)
        {
        }
    }
}
