using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Tests
{
    /// <summary>
    /// An HTTP(S) endpoint on 127.0.0.1, on a free port, that stands in for a remote SOAP service: each
    /// request goes to the handler, which answers from what it received.
    /// </summary>
    public sealed class LocalEndpoint : IDisposable
    {
        public delegate (int status, string contentType, byte[] body) Handler(HttpListenerRequest request, byte[] body);

        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        public LocalEndpoint(Handler handler, X509Certificate2 tlsCertificate = null)
        {
            Url = (tlsCertificate == null ? "http" : "https") + "://127.0.0.1:" + LocalHttpServer.FreePort() + "/";
            // Mono's HttpListener reads its TLS certificate from this field (else from files under ~/.config/.mono).
            if (tlsCertificate != null)
                typeof(HttpListener).GetField("certificate", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_listener, tlsCertificate);
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    var (status, contentType, reply) = handler(context.Request, body.ToArray());
                    context.Response.StatusCode = status;
                    context.Response.ContentType = contentType;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();

        public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>The text of the first element with that local name (and attribute Name, if given), or null.</summary>
        public static string Text(XmlDocument doc, string localName, string nameAttribute = null) =>
            doc.SelectSingleNode("//*[local-name()='" + localName + "']" + (nameAttribute == null ? "" : "[@Name='" + nameAttribute + "']"))?.InnerText;

        /// <summary>The parts of a MIME multipart body, split at the boundary of its Content-Type.</summary>
        public static List<string> MimeParts(string contentType, byte[] body)
        {
            string boundary = contentType.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("boundary=")).Substring(9).Trim('"');
            string text = Encoding.UTF8.GetString(body);
            return text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1).Where(p => !p.StartsWith("--")).ToList();
        }
    }

    /// <summary>An SNTP server on 127.0.0.1 (on the given UDP port, else a free one) that answers every query with the given time.</summary>
    public sealed class SntpResponder : IDisposable
    {
        private readonly UdpClient _udp;

        public string Server => "127.0.0.1:" + ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        public SntpResponder(DateTime utc, int port = 0)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            ulong seconds = (ulong)(utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = new IPEndPoint(IPAddress.Any, 0);
                        byte[] query = _udp.Receive(ref client);
                        var reply = new byte[48];
                        reply[0] = (byte)((query[0] & 0x38) | 4); // the client's version, mode 4 (server)
                        reply[1] = 1;
                        Array.Copy(query, 40, reply, 24, 8); // originate = the client's transmit time
                        for (int i = 0; i < 4; i++) reply[40 + i] = (byte)(seconds >> (24 - 8 * i));
                        _udp.Send(reply, reply.Length, client);
                    }
                }
                catch { }
            });
        }

        public void Dispose() => _udp.Close();
    }

    public static class TestCertificates
    {
        /// <summary>A self-signed RSA certificate for CN=name, with its private key.</summary>
        public static X509Certificate2 Create(string name)
        {
            var rsa = new RSACryptoServiceProvider(1024);
            var keys = DotNetUtilities.GetRsaKeyPair(rsa);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(new X509Name("CN=" + name));
            generator.SetSubjectDN(new X509Name("CN=" + name));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keys.Public);
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));
            // Mono cannot set X509Certificate2.PrivateKey: the key comes in through a PKCS#12 file.
            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry(name, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            var pfx = new MemoryStream();
            pkcs12.Save(pfx, "test".ToCharArray(), new SecureRandom());
            return new X509Certificate2(pfx.ToArray(), "test", X509KeyStorageFlags.Exportable);
        }
    }
}
