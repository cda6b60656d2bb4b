// Stand-in for the vendor's ONVIFCommunicationLayer: the connect parameters, the client builder and
// the SOAP 1.2 client (HTTP, XmlSerializer, WS-Security UsernameToken with password digest) that
// every service client uses. Faults become exceptions that carry their subcodes.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Microsoft.Ccr.Core;
using UnitDriverBase;

namespace ONVIFCommunicationLayer
{
    public enum AuthenticationMethod
    {
        None,
        UsernameToken,
    }

    public class OnvifConnectParams : ConnectParams
    {
        public AuthenticationMethod AuthMethod { get; set; }

        /// <summary>
        /// The camera clock less local UTC; added to the time of every UsernameToken.
        /// </summary>
        public TimeSpan TimeDiff { get; set; }

        public OnvifConnectParams(ConnectParams connectParams)
        {
            IPv4 = connectParams.IPv4;
            ControlPort = connectParams.ControlPort;
            Username = connectParams.Username;
            Password = connectParams.Password;
            ModelName = connectParams.ModelName;
            AuthMethod = string.IsNullOrEmpty(Username) ? AuthenticationMethod.None : AuthenticationMethod.UsernameToken;
        }
    }

    public static class ClientBuilder
    {
        /// <summary>
        /// The time-out of one request, in seconds.
        /// </summary>
        public static int OnvifWCFSendTimeout = 60;

        /// <summary>
        /// An HTTP client with the process's connection limit and idle time and the send time-out.
        /// </summary>
        public static HttpClient BuildHttpClient()
        {
            var handler = new SocketsHttpHandler()
            {
                MaxConnectionsPerServer = ServicePointManager.DefaultConnectionLimit,
                PooledConnectionIdleTimeout = TimeSpan.FromMilliseconds(ServicePointManager.MaxServicePointIdleTime),
            };
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(OnvifWCFSendTimeout) };
        }
    }

    /// <summary>
    /// A SOAP fault answered by the camera, with the values of its subcodes (e.g. ter:NoToken).
    /// </summary>
    public class SoapFaultException : Exception
    {
        public string[] Subcodes { get; }

        public SoapFaultException(string reason, string[] subcodes)
            : base(reason)
        {
            Subcodes = subcodes;
        }
    }

    /// <summary>
    /// Sends each request as a SOAP 1.2 message to one service address. Each call returns at once;
    /// its result or exception is posted to the port when the answer arrives.
    /// </summary>
    public abstract class OnvifClientCcr : IDisposable
    {
        private static readonly XNamespace s_soap = "http://www.w3.org/2003/05/soap-envelope";
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";

        private readonly HttpClient m_httpClient = ClientBuilder.BuildHttpClient();
        private readonly OnvifConnectParams m_connectParams;
        private readonly string m_address;
        private readonly string m_serviceNamespace;

        protected OnvifClientCcr(OnvifConnectParams connectParams, string address, string serviceNamespace)
        {
            m_connectParams = connectParams;
            m_address = address;
            m_serviceNamespace = serviceNamespace;
        }

        public void Dispose()
        {
            DebugTrace.Info(GetType().Name, Guid.Empty, "Dispose: ", m_address, ".");
            m_httpClient.Dispose();
        }

        protected PortSet<TResult, Exception> Call<TRequest, TResponse, TResult>(TRequest request, Func<TResponse, TResult> result)
        {
            var port = new PortSet<TResult, Exception>();
            Task.Run(async () =>
            {
                try
                {
                    port.Post(result(await SendAsync<TRequest, TResponse>(request)));
                }
                catch (Exception exception)
                {
                    port.Post(exception);
                }
            });
            return port;
        }

        private async Task<TResponse> SendAsync<TRequest, TResponse>(TRequest request)
        {
            using (var content = new StringContent(BuildEnvelope(request), Encoding.UTF8, "application/soap+xml"))
            using (HttpResponseMessage response = await m_httpClient.PostAsync(m_address, content))
            {
                string text = await response.Content.ReadAsStringAsync();
                XElement body = text.TrimStart().StartsWith("<") ? XDocument.Parse(text).Root?.Element(s_soap + "Body")?.Elements().FirstOrDefault() : null;
                if (body != null && body.Name == s_soap + "Fault")
                {
                    string[] subcodes = body.Descendants(s_soap + "Subcode").Select(subcode => (string)subcode.Element(s_soap + "Value")).ToArray();
                    throw new SoapFaultException((string)body.Descendants(s_soap + "Text").FirstOrDefault() ?? "SOAP fault", subcodes);
                }
                response.EnsureSuccessStatusCode();
                if (body == null)
                {
                    throw new InvalidOperationException("The answer from " + m_address + " holds no SOAP body.");
                }
                return (TResponse)new XmlSerializer(typeof(TResponse), m_serviceNamespace).Deserialize(body.CreateReader());
            }
        }

        private string BuildEnvelope<TRequest>(TRequest request)
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings() { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("s", "Envelope", s_soap.NamespaceName);
                if (m_connectParams.AuthMethod == AuthenticationMethod.UsernameToken)
                {
                    writer.WriteStartElement("s", "Header", s_soap.NamespaceName);
                    WriteUsernameToken(writer);
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("s", "Body", s_soap.NamespaceName);
                new XmlSerializer(typeof(TRequest), m_serviceNamespace).Serialize(writer, request);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// The digest is Base64(SHA-1(nonce + created + password)); created is local UTC plus the
        /// camera's clock offset.
        /// </summary>
        private void WriteUsernameToken(XmlWriter writer)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(16);
            string created = (DateTime.UtcNow + m_connectParams.TimeDiff).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            byte[] digest = SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + m_connectParams.Password)).ToArray());

            writer.WriteStartElement("wsse", "Security", Wsse);
            writer.WriteStartElement("wsse", "UsernameToken", Wsse);
            writer.WriteElementString("wsse", "Username", Wsse, m_connectParams.Username);
            writer.WriteStartElement("wsse", "Password", Wsse);
            writer.WriteAttributeString("Type", TokenProfile + "#PasswordDigest");
            writer.WriteString(Convert.ToBase64String(digest));
            writer.WriteEndElement();
            writer.WriteStartElement("wsse", "Nonce", Wsse);
            writer.WriteAttributeString("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary");
            writer.WriteString(Convert.ToBase64String(nonce));
            writer.WriteEndElement();
            writer.WriteElementString("wsu", "Created", Wsu, created);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
