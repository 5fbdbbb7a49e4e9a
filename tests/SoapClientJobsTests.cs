/*
 * Runs the SOAP client classes against in-process HTTP endpoints and a local SNTP responder. Each
 * LocalEndpoint takes a handler that receives the HttpListenerRequest and the body bytes and
 * returns a status, a content type and a body, so a test can both inspect what the client sent and
 * script the reply. The constructor writes the user certificate's serial number to SerialFile and
 * adds that certificate to the current user's personal store, and Dispose undoes both. Envelope,
 * Load and ReportService build the SOAP envelopes and the multipart/related XOP replies.
 * IdentityProvider keeps a password across calls, so a password change followed by an
 * authentication shows whether the new password was sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Eu.Teltaza.MilleCommons.Utility;
using Utility.SoapClient;
using Xunit;
using static Tests.LocalEndpoint;

namespace Tests
{
    public partial class SoapClientJobsTests : RegistryTestBase, IDisposable
    {
        private const string Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string User = "RSSMRA80A01H501U";

        /// <summary>
        /// Static, so every test of the class shares the two certificates. The user's goes into the
        /// store and SerialFile. The identity provider's private key decrypts passwords, and its
        /// public part is written to files for UpdatePassword.
        /// </summary>
        private static readonly X509Certificate2 UserCertificate = TestCertificates.Create("Mario Rossi");
        private static readonly X509Certificate2 IdpCertificate = TestCertificates.Create("Identity provider");

        // The host keeps the serial number of the user's certificate in PDS\DOGE\_aut.tmp (on Mono one
        // file of that name in the working folder) and the certificate in the current user's store.
        private const string SerialFile = "PDS\\DOGE\\_aut.tmp";

        public SoapClientJobsTests()
        {
            // xUnit runs the constructor before each test and Dispose after it, so the file and
            // the store entry exist for one test at a time.
            File.WriteAllText(SerialFile, UserCertificate.SerialNumber);
            UseStore(store => store.Add(UserCertificate));
        }

        public void Dispose()
        {
            File.Delete(SerialFile);
            UseStore(store => store.Remove(UserCertificate));
        }

        /// <summary>
        /// Opens the current user's personal store for writing, runs the action and closes the
        /// store.
        /// </summary>
        private static void UseStore(Action<X509Store> action)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            action(store);
            store.Close();
        }

        /// <summary>
        /// Builds an envelope with only a Body. For example, Envelope(Soap12, "&lt;x/&gt;", "soap")
        /// gives &lt;soap:Envelope
        /// xmlns:soap=...&gt;&lt;soap:Body&gt;&lt;x/&gt;&lt;/soap:Body&gt;&lt;/soap:Envelope&gt;,
        /// with Soap12 as the namespace.
        /// </summary>
        private static string Envelope(string ns, string body, string prefix = "soapenv") =>
            "<" + prefix + ":Envelope xmlns:" + prefix + "=\"" + ns + "\"><" + prefix + ":Body>" + body + "</" + prefix + ":Body></" + prefix + ":Envelope>";

        private static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        private static XmlDocument Load(byte[] xml) => Load(Encoding.UTF8.GetString(xml));

        [Fact]
        public void TimeSync2TakesTheTimeOfTheGivenSntpServer()
        {
            // Whole seconds fit an NTP timestamp without rounding, so the value time_sync2 returns
            // can be compared for exact equality.
            var serverTime = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var sntp = new SntpResponder(serverTime))
                Assert.Equal(serverTime, SoapBaseClient.time_sync2(sntp.Server));
        }

        [Fact]
        public void GetX509CertificatePicksTheStoreCertificateWhoseSerialIsInTheFile()
        {
            // Thumbprints are compared because the store returns its own instance of the
            // certificate.
            Assert.Equal(UserCertificate.Thumbprint, new SoapClient().get_x509_certificate().Thumbprint);
        }

        /// <summary>
        /// SOAP10 sends the action quoted in a SOAPAction header with text/xml. SOAP11 sends no
        /// action value. SOAP12 carries the action as a parameter of an application/soap+xml
        /// content type.
        /// </summary>
        [Theory]
        [InlineData(SoapVersion.SOAP10, "\"urn:test:Ping\"", "text/xml; charset=utf-8")]
        [InlineData(SoapVersion.SOAP11, "", "text/xml; charset=utf-8")]
        [InlineData(SoapVersion.SOAP12, "", "application/soap+xml; charset=utf-8;action=\"urn:test:Ping\"")]
        public void BaseGatewayClientSendsEachSoapVersionAndReturnsTheReply(SoapVersion version, string soapAction, string contentType)
        {
            // The handler echoes the SOAPAction header and the Content-Type, escaped as element
            // text. It also copies the inner XML of the request's first child, the Header, so the
            // test can read back what the client put there.
            using (var service = new LocalEndpoint((request, body) => (200, "text/xml", Utf8(Envelope(Soap12,
                "<r:Eco xmlns:r=\"urn:test\"><r:SOAPAction>" + SecurityElement.Escape(request.Headers["SOAPAction"]) + "</r:SOAPAction><r:Type>" +
                SecurityElement.Escape(request.ContentType) + "</r:Type>" + Load(body).DocumentElement.FirstChild.InnerXml + "</r:Eco>")))))
            {
                // The assertions below expect the client to put the endpoint URL where
                // PLACEHOLDER_HEADER_TO is, and the token's assertion, whose NameID is User, where
                // PLACEHOLDER_SAMLASSERTION is.
                string message = "<soap:Envelope xmlns:soap=\"" + Soap12 + "\"><soap:Header><a:To xmlns:a=\"urn:test\">PLACEHOLDER_HEADER_TO</a:To>" +
                    "<wsse:Security xmlns:wsse=\"" + Wsse + "\">PLACEHOLDER_SAMLASSERTION</wsse:Security></soap:Header><soap:Body/></soap:Envelope>";
                var token = new SoapSecurityToken { Assertion = "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\"><saml:NameID>" + User + "</saml:NameID></saml:Assertion>" };

                var reply = Load(new BaseGatewayClient().SendSoapMessage(message, "urn:test:Ping", service.Url, version, 5000, token, null, null, out string sent));

                Assert.Equal(soapAction, Text(reply, "SOAPAction"));
                Assert.Equal(contentType, Text(reply, "Type"));
                Assert.Equal(service.Url, Text(reply, "To"));
                Assert.Equal(User, Text(reply, "NameID"));
            }
        }

        [Fact]
        public void BaseGatewayClientInlinesTheXopAttachmentOfAReplyWithAnUnquotedBoundary()
        {
            // The boundary parameter is unquoted. The include's href cid:ricevuta%401 must match
            // Content-ID <ricevuta@1>, since %40 is the URL encoding of @.
            using (var service = new LocalEndpoint((request, body) => (200, "multipart/related; boundary=MIMEBoundary_r5; type=\"application/xop+xml\"", Utf8(
                "--MIMEBoundary_r5\r\nContent-Type: application/xop+xml\r\n\r\n<?xml version=\"1.0\"?>" + Envelope(Soap12, "<r:Ricevuta xmlns:r=\"urn:test\" xmlns:xop=\"http://www.w3.org/2004/08/xop/include\">" +
                "<xop:Include href=\"cid:ricevuta%401\"/></r:Ricevuta>") + "\r\n--MIMEBoundary_r5\r\nContent-ID: <ricevuta@1>\r\n\r\ncmljZXZ1dG8=\r\n--MIMEBoundary_r5--\r\n"))))
            {
                string reply = new BaseGatewayClient().SendSoapMessage(ReportRequest, "urn:test:Referto", service.Url, SoapVersion.SOAP12, 5000, null, null, null, out _);

                // The part's body is expected as the text of Ricevuta, in place of the
                // xop:Include.
                Assert.Equal("cmljZXZ1dG8=", Text(Load(reply), "Ricevuta"));
            }
        }

        [Fact]
        public void SoapClientGivesNoPdfForAReplyWithoutOne()
        {
            using (var service = new LocalEndpoint((request, body) => (200, "application/soap+xml", Utf8(Envelope(Soap12, "<r:Esito xmlns:r=\"urn:test\">nessun referto</r:Esito>")))))
            {
                // A plain SOAP reply with no MIME parts must give back its XML and a null pdf.
                string reply = new SoapClient().SendSoapMessage(service.Url, "urn:test:Referto", ReportRequest, 5000, out byte[] pdf);

                Assert.Equal("nessun referto", Text(Load(reply), "Esito"));
                Assert.Null(pdf);
            }
        }

        [Fact]
        public void SoapBaseClientInsertAuthenticationAddsOneTimedWsSecurityHeaderAndTheToken()
        {
            string message = "<soap:Envelope xmlns:soap=\"" + Soap12 + "\"><soap:Header><t:Hmac xmlns:t=\"urn:test\">SECURITY_TOKEN_HMAC</t:Hmac></soap:Header><soap:Body/></soap:Envelope>";
            var client = new SoapBaseClient();

            // The first call fills SECURITY_TOKEN_HMAC with hmac-123. The second call, with an
            // empty token, must neither clear that value nor add another wsse:Security element.
            var doc = Load(client.InsertAuthentication(client.InsertAuthentication(message, "hmac-123"), ""));

            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("wsse", Wsse);
            Assert.Equal("hmac-123", Text(doc, "Hmac"));
            Assert.Equal(1, doc.SelectNodes("//wsse:Security", ns).Count);
            // AdjustToUniversal turns the Created timestamp to UTC whatever offset it carries, so
            // it can be compared with UtcNow within one minute either way.
            DateTime created = DateTime.Parse(Text(doc, "Created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            Assert.InRange(created, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        /// <summary>A report service: multipart reply with the envelope and the PDF asked for, for the user of the assertion.</summary>
        private static (int, string, byte[]) ReportService(HttpListenerRequest request, byte[] body)
        {
            var doc = Load(body);
            // Worked case: for Id 42 and a NameID of User the PDF reads "%PDF-1.4\nreferto 42 per
            // " + User + "\n%%EOF". Without an assertion the NameID concatenates as nothing, so
            // "per " is followed directly by the line break.
            string pdf = "%PDF-1.4\nreferto " + Text(doc, "Id") + " per " + Text(doc, "NameID") + "\n%%EOF";
            // The quoted boundary uuid:r1 separates the root XOP part from the PDF part, which
            // href cid:pdf1 reaches through Content-ID <pdf1>.
            return (200, "multipart/related; type=\"application/xop+xml\"; boundary=\"uuid:r1\"", Utf8(
                "--uuid:r1\r\nContent-Type: application/xop+xml\r\n\r\n<?xml version=\"1.0\"?>" +
                Envelope(Soap12, "<r:Referto xmlns:r=\"urn:test\"><xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:pdf1\"/></r:Referto>") +
                "\r\n--uuid:r1\r\nContent-ID: <pdf1>\r\n\r\n" + pdf + "\r\n--uuid:r1--\r\n"));
        }

        /// <summary>
        /// A request with no Header element, so a client that inserts an assertion has to add one.
        /// </summary>
        private static readonly string ReportRequest = Envelope(Soap12, "<m:GetReferto xmlns:m=\"urn:test\"><m:Id>42</m:Id></m:GetReferto>", "soap");

        [Fact]
        public void SoapClientSendsWithTheAssertionInsertedAndReturnsThePdfOfTheReply()
        {
            var token = new SoapSecurityToken { Assertion = "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\"><saml:NameID>" + User + "</saml:NameID></saml:Assertion>" };
            string firstChild = null;
            using (var service = new LocalEndpoint((request, body) =>
            {
                // Records the local name of the envelope's first child, so the test can see
                // whether a Header was placed before the Body.
                firstChild = Load(body).DocumentElement.FirstChild.LocalName;
                return ReportService(request, body);
            }))
            {
                string reply = new SoapClient().SendSoapMessage(service.Url, "urn:test:Referto", ReportRequest, token, 5000, out byte[] pdf);

                Assert.Equal("Header", firstChild);
                Assert.NotNull(Load(reply).SelectSingleNode("//*[local-name()='Referto']"));
                // The PDF names Id 42 and User, and User reached the service only through the
                // inserted assertion. StartsWith allows for line-break bytes kept before the
                // closing boundary.
                Assert.StartsWith("%PDF-1.4\nreferto 42 per " + User + "\n%%EOF", Encoding.UTF8.GetString(pdf));
            }
        }

        [Fact]
        public void SoapClientReturnsTheMimePartsOfTheReply()
        {
            using (var service = new LocalEndpoint(ReportService))
            {
                // Without a token the NameID is missing, so the second part ends with "per
                // \n%%EOF". The first part holds the root XML that is returned as reply.
                string reply = new SoapClient().SendSoapMessage(service.Url, "urn:test:Referto", ReportRequest, 5000, out List<string> parts);

                Assert.StartsWith("<?xml", reply);
                Assert.Equal(2, parts.Count);
                Assert.Contains(reply, parts[0]);
                Assert.Contains("Content-ID: <pdf1>\r\n\r\n%PDF-1.4\nreferto 42 per \n%%EOF", parts[1]);
            }
        }

        [Fact]
        public void SoapBaseClientSendsAnMtomAttachmentAndGetsTheReferencedPartOfTheReply()
        {
            using (var service = new LocalEndpoint((request, body) =>
            {
                // The request's second MIME part is the attachment. Its body starts after the
                // first blank line, and the line breaks before the next boundary are trimmed.
                string part = MimeParts(request.ContentType, body)[1];
                string received = part.Substring(part.IndexOf("\r\n\r\n") + 4).TrimEnd('\r', '\n');
                // The reply uses a mixed-case Multipart/Related type and a start parameter naming
                // the root part, whose body references the text part ricevuta@1.
                return (200, "Multipart/Related; type=\"application/xop+xml\"; boundary=\"uuid:r2\"; start=\"<root>\"", Utf8(
                    "--uuid:r2\r\nContent-Type: application/xop+xml; type=\"application/soap+xml\"\r\nContent-ID: <root>\r\n\r\n" +
                    Envelope(Soap12, "<xop:Include xmlns:xop=\"http://www.w3.org/2004/08/xop/include\" href=\"cid:ricevuta%401\"/>") +
                    "\r\n--uuid:r2\r\nContent-Type: text/plain\r\nContent-Transfer-Encoding: 8bit\r\nContent-ID: <ricevuta@1>\r\n\r\nricevuto " + received + "\r\n--uuid:r2--\r\n"));
            }))
            {
                var client = new SoapBaseClient();
                string message = Envelope(Soap12, "<m:Invia xmlns:m=\"urn:test\"/>", "soap");
                byte[] attachment = Utf8("<fattura>1</fattura>");

                // referenced holds the whole referenced part, headers included, while reply keeps
                // its xop:Include. The Embed method instead returns XML holding the Content-ID and
                // the part's text under the element named by
                // MilleUtils.MTOMXMLMimeMessageBase64ToBinaryAttachment.
                string reply = client.SendSoapMessageAndGetReferencedBinaryAttachment(message, "urn:test:Invia", service.Url, SoapVersion.SOAP12, 5000, true, attachment, "test", null, null, out byte[] referenced);
                string embedded = client.SendSoapMessageAndEmbedReferencedResponseAttachment(message, "urn:test:Invia", service.Url, SoapVersion.SOAP12, 5000, true, new List<byte[]> { attachment }, "test", null, null);

                Assert.NotNull(Load(reply).SelectSingleNode("//*[local-name()='Include']"));
                Assert.Contains("Content-ID: <ricevuta@1>\r\n\r\nricevuto <fattura>1</fattura>", Encoding.UTF8.GetString(referenced));
                var doc = Load(embedded);
                Assert.Equal("<ricevuta@1>", Text(doc, "Content-ID"));
                Assert.Contains("ricevuto <fattura>1</fattura>", Text(doc, MilleUtils.MTOMXMLMimeMessageBase64ToBinaryAttachment));
            }
        }

        [Fact]
        public void SoapBaseClientSendsEachInvoiceAttachmentWhereItsReferencePoints()
        {
            using (var service = new LocalEndpoint((request, body) =>
            {
                // The prefix check is case-sensitive, so the handler treats the request as MTOM
                // only when the client sends exactly this casing.
                bool mtom = request.ContentType.StartsWith("Multipart/Related");
                List<string> parts = mtom ? MimeParts(request.ContentType, body) : null;
                var received = new List<string>();
                // Reads each DocumentoAllegato from the root part's XML in MTOM mode, or from the
                // whole body otherwise.
                foreach (XmlNode document in Load(mtom ? parts[0].Substring(parts[0].IndexOf("\r\n\r\n") + 4) : Encoding.UTF8.GetString(body)).SelectNodes("//*[local-name()='DocumentoAllegato']"))
                {
                    // Substring(4) drops the "cid:" prefix. The header must be followed directly
                    // by the blank line, so Content-ID has to be the last header of each part.
                    string id = mtom ? "Content-ID: <" + document.FirstChild.Attributes["href"].Value.Substring(4) + ">\r\n\r\n" : null;
                    string part = mtom ? parts.Find(p => p.Contains(id)) : null;
                    // Inline mode decodes the base64 text. MTOM mode takes the part body, or "?"
                    // when no part has that Content-ID.
                    received.Add(!mtom ? Encoding.UTF8.GetString(Convert.FromBase64String(document.InnerText)) : part == null ? "?" : part.Substring(part.IndexOf(id) + id.Length).TrimEnd('\r', '\n'));
                }
                return (200, "text/xml", Utf8(Envelope(Soap12, "<r:Ricevuti xmlns:r=\"urn:test\">" + string.Join(",", received) + "</r:Ricevuti>")));
            }))
            {
                // Both references share one href. "fattura 1,fattura 2" comes back in MTOM mode
                // only if the client gives each reference its own Content-ID and fills them in
                // list order. In inline mode the client must put each attachment's base64 into its
                // own element.
                string allegato = "<v1:DocumentoAllegato><xop:Include href=\"cid:my_soap_base64_content_to_binary_attachment\"/></v1:DocumentoAllegato>";
                string message = "<soap:Envelope xmlns:soap=\"" + Soap12 + "\" xmlns:v1=\"urn:test:fatture\" xmlns:xop=\"http://www.w3.org/2004/08/xop/include\"><soap:Body>" +
                    "<v1:Fatture>" + allegato + allegato + "</v1:Fatture></soap:Body></soap:Envelope>";
                var attachments = new List<byte[]> { Utf8("fattura 1"), Utf8("fattura 2") };

                foreach (bool mtom in new[] { true, false })
                    Assert.Equal("fattura 1,fattura 2", Text(Load(new SoapBaseClient().SendSoapMessageAndEmbedReferencedResponseAttachment(message, "urn:test:CaricaFattura", service.Url,
                        SoapVersion.SOAP12, 5000, mtom, attachments, "test", null, null)), "Ricevuti"));
            }
        }

        [Fact]
        public void SoapBaseClientReadsAMultipartReplyWhoseBodyReferencesNoPart()
        {
            using (var service = new LocalEndpoint((request, body) => (200, "multipart/related; type=\"application/xop+xml\"; boundary=\"uuid:r4\"", Utf8(
                "--uuid:r4\r\nContent-Type: application/xop+xml; type=\"application/soap+xml\"\r\n\r\n" + Envelope(Soap12, "<r:Esito xmlns:r=\"urn:test\">accolto</r:Esito>") + "\r\n--uuid:r4--\r\n"))))
            {
                // The reply has only the root part and no include, so referenced must be null
                // while the XML is still read from the multipart body.
                string reply = new SoapBaseClient().SendSoapMessageAndGetReferencedBinaryAttachment(Envelope(Soap12, "<m:Stato xmlns:m=\"urn:test\"/>", "soap"), "urn:test:Stato",
                    service.Url, SoapVersion.SOAP12, 5000, true, null, "test", null, null, out byte[] referenced);

                Assert.Equal("accolto", Text(Load(reply), "Esito"));
                Assert.Null(referenced);
            }
        }

        [Fact]
        public void SoapBaseClientSendsHttpBasicCredentials()
        {
            using (var service = new LocalEndpoint((request, body) =>
            {
                // Decodes the Basic header as the base64 after the six characters of "Basic ",
                // read as ISO-8859-1. Any other header, or none, gives 401.
                string credentials = request.Headers["Authorization"]?.StartsWith("Basic ") == true
                    ? Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(request.Headers["Authorization"].Substring(6))) : "";
                return credentials == "medico:segreta"
                    ? (200, "text/xml", Utf8(Envelope(Soap11, "<r:Benvenuto xmlns:r=\"urn:test\">medico</r:Benvenuto>")))
                    : (401, "text/plain", Utf8("Unauthorized"));
            }))
            {
                var client = new SoapBaseClient();
                string message = Envelope(Soap11, "<m:Accesso xmlns:m=\"urn:test\"/>", "soap");

                string reply = client.SendSoapMessageWithBasicAuthAndGetReferencedBinaryAttachment(message, "urn:test:Accesso", service.Url, SoapVersion.SOAP11, 5000, true, null, "test", "medico", "segreta", out _);
                Assert.Equal("medico", Text(Load(reply), "Benvenuto"));

                // This method takes the credentials first. For a reply with no attachment, its pdf
                // output is null.
                reply = client.SendSoapMessageWithBasicAuth("medico", "segreta", message, "urn:test:Accesso", service.Url, SoapVersion.SOAP11, 5000, null, out _, out byte[] pdf);
                Assert.Equal("medico", Text(Load(reply), "Benvenuto"));
                Assert.Null(pdf);
            }
        }

        [Fact]
        public void SoapBaseClientBasicAuthFailsOnAMultipartReplyWithoutSoap12Part()
        {
            // The only part is text/xml with a SOAP 1.1 envelope, so SendSoapMessageWithBasicAuth
            // is expected to fail with the message "Contenuto non trovato".
            using (var service = new LocalEndpoint((request, body) => (200, "multipart/related; boundary=\"uuid:r5\"; type=\"text/xml\"", Utf8(
                "--uuid:r5\r\nContent-Type: text/xml\r\n\r\n" + Envelope(Soap11, "<r:Benvenuto xmlns:r=\"urn:test\">medico</r:Benvenuto>") + "\r\n--uuid:r5--\r\n"))))
            {
                Assert.Equal("Contenuto non trovato", Assert.ThrowsAny<Exception>(() => new SoapBaseClient().SendSoapMessageWithBasicAuth("medico", "segreta",
                    Envelope(Soap11, "<m:Accesso xmlns:m=\"urn:test\"/>", "soap"), "urn:test:Accesso", service.Url, SoapVersion.SOAP11, 5000, null, out _, out _)).Message);
            }
        }

        [Fact]
        public void SoapBaseClientTrustsOnlyThePinnedServerCertificateAndReadsItsMultipartReply()
        {
            // This certificate is handed to the endpoint as its server certificate, and to the
            // client below as the one certificate to accept.
            var serverCertificate = TestCertificates.Create("127.0.0.1");
            using (var service = new LocalEndpoint((request, body) => (200, "multipart/related; boundary=\"uuid:r3\"; type=\"text/xml\"", Utf8(
                "--uuid:r3\r\nContent-Type: text/xml\r\n\r\n<?xml version=\"1.0\"?>" + Envelope(Soap11, "<r:Esito xmlns:r=\"urn:test\">" + Text(Load(body), "Id") + "</r:Esito>") + "\r\n--uuid:r3--\r\n")),
                serverCertificate))
            {
                var client = new SoapBaseClient();
                string message = Envelope(Soap11, "<m:Stato xmlns:m=\"urn:test\"><m:Id>7</m:Id></m:Stato>", "soap");

                string reply = client.SendSoapMessage(message, "urn:test:Stato", service.Url, SoapVersion.SOAP11, 5000, null, null, null, serverCertificate, "test");

                Assert.Equal("7", Text(Load(reply), "Esito"));
                // A WebClient with default validation and a client pinned to UserCertificate must
                // both fail with WebException, so acceptance comes only from the pinned
                // certificate.
                Assert.ThrowsAny<WebException>(() => new WebClient().UploadString(service.Url, message));
                Assert.ThrowsAny<WebException>(() => client.SendSoapMessage(message, "urn:test:Stato", service.Url, SoapVersion.SOAP11, 5000, null, null, null, UserCertificate, "test"));
            }
        }

        /// <summary>
        /// ValidMinutes 30 is why the tokens below expire 30 minutes after their creation time.
        /// </summary>
        private static AuthenticationData AuthData() => new AuthenticationData
        {
            Issuer = User, UserClientAuthentication = "A.1", ApplicationId = "2.16.840.1.113883.2.9.2.50.4.5.0010", RequestContext = "C.1.1",
            Subject = User, SPNameQualifier = "Ambulatorio MMG", SPProvidedID = "mmg-1", ValidMinutes = 30, AudienceRestriction = "http://X-ServiceProvider"
        };

        [Fact]
        public void SamlGatewayClientChangesThePasswordAndGetsAnAssertionWithTheNewOne()
        {
            // One IdentityProvider serves both calls, so the password changed by the first call is
            // the one the second call must send.
            var idp = new IdentityProvider();
            string certificateFile = Path.GetTempFileName();
            // Only the public part is exported, and UpdatePassword takes it as a file path.
            File.WriteAllBytes(certificateFile, IdpCertificate.Export(X509ContentType.Cert));
            // A fixed creation time makes Expires exactly created plus 30 minutes.
            var created = new DateTime(2030, 1, 2, 10, 0, 0, DateTimeKind.Utc);
            using (var endpoint = new LocalEndpoint(idp.Gateway))
            {
                var client = new SamlGatewayClient(new WebServiceConfig { SecurityUrl = endpoint.Url, SecurityVersion = SoapVersion.SOAP12 });

                client.UpdatePassword(certificateFile, User, null, "vecchia", "nuova", created, out _, out _);
                SoapSecurityToken token = client.AuthenticateAndGetAssertion(IdpCertificate, User, "nuova", AuthData(), SAMLVersion.SAML20, created, out _, out _);

                Assert.Equal(User, token.Username);
                Assert.Equal("C.1.1", token.RequestContext);
                Assert.Equal(created.AddMinutes(30), token.Expires);
                Assert.Equal(User, Text(Load(token.Assertion), "NameID"));
            }
            File.Delete(certificateFile);
        }

        [Fact]
        public void SamlGatewayClientThrowsTheSoap11FaultWithoutActorAndDetail()
        {
            // A SOAP 1.1 fault with only faultcode and faultstring; the exception message must be
            // the faultstring.
            using (var endpoint = new LocalEndpoint((request, body) => (500, "text/xml", Utf8(Envelope(Soap11,
                "<soapenv:Fault><soapenv:faultcode>soapenv:Server</soapenv:faultcode><soapenv:faultstring>Servizio sospeso</soapenv:faultstring></soapenv:Fault>")))))
            {
                var client = new SamlGatewayClient(new WebServiceConfig { SecurityUrl = endpoint.Url, SecurityVersion = SoapVersion.SOAP11 });

                Assert.Equal("Servizio sospeso", Assert.ThrowsAny<Exception>(() =>
                    client.AuthenticateAndGetAssertion(IdpCertificate, User, "vecchia", AuthData(), SAMLVersion.SAML20, DateTime.UtcNow, out _, out _)).Message);
            }
        }

        [Fact]
        public void SamlClientGetsAnAssertionTimedByTheSntpServer()
        {
            var serverTime = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var sntp = new SntpResponder(serverTime))
            using (var endpoint = new LocalEndpoint(new IdentityProvider().Mdf))
            {
                var client = new SamlClient(new WebServiceConfig { SecurityUrl = endpoint.Url, SecurityVersion = SoapVersion.SOAP11 }, null, null);

                // Passing sntp.Server makes the token's Created the SNTP time rather than the
                // local clock, and Expires that time plus 30 minutes.
                SoapSecurityToken token = client.GetSamlAssertion(User, "vecchia", AuthData(), IdpCertificate, null, sntp.Server, "test");

                Assert.Equal(User, token.Username);
                Assert.Equal("C.1.1", token.RequestContext);
                Assert.Equal(serverTime, token.Created);
                Assert.Equal(serverTime.AddMinutes(30), token.Expires);
                Assert.Equal(User, Text(Load(token.Assertion), "NameID"));
            }
        }

        [Fact]
        public void IdentityProviderFaultsBecomeSoapClientExceptionsWithTheirCode()
        {
            var idp = new IdentityProvider();
            string certificateFile = Path.GetTempFileName();
            File.WriteAllBytes(certificateFile, IdpCertificate.Export(X509ContentType.Cert));
            using (var sntp = new SntpResponder(DateTime.UtcNow))
            using (var gatewayEndpoint = new LocalEndpoint(idp.Gateway))
            using (var mdfEndpoint = new LocalEndpoint(idp.Mdf))
            {
                var gateway = new SamlGatewayClient(new WebServiceConfig { SecurityUrl = gatewayEndpoint.Url, SecurityVersion = SoapVersion.SOAP12 });
                var saml = new SamlClient(new WebServiceConfig { SecurityUrl = mdfEndpoint.Url, SecurityVersion = SoapVersion.SOAP11 }, null, null);

                // The gateway's code comes from ErrorCode in the fault's Detail. Mdf puts MDF_AUTH
                // inside detail for assertion requests and directly in the Fault for password
                // updates. Every one of these must surface as SoapClientException.Code.
                Assert.Equal("RVE_AUTH", Assert.Throws<SoapClientException>(() =>
                    gateway.AuthenticateAndGetAssertion(IdpCertificate, User, "sbagliata", AuthData(), SAMLVersion.SAML20, DateTime.UtcNow, out _, out _)).Code);
                Assert.Equal("RVE_AUTH", Assert.Throws<SoapClientException>(() =>
                    gateway.UpdatePassword(certificateFile, User, null, "sbagliata", "nuova", DateTime.UtcNow, out _, out _)).Code);
                Assert.Equal("MDF_AUTH", Assert.Throws<SoapClientException>(() =>
                    saml.GetSamlAssertion(User, "sbagliata", AuthData(), IdpCertificate, null, sntp.Server, "test")).Code);
                Assert.Equal("MDF_AUTH", Assert.Throws<SoapClientException>(() =>
                    saml.UpdatePassword(IdpCertificate, null, User, null, "sbagliata", "nuova", DateTime.UtcNow, "test")).Code);
            }
            File.Delete(certificateFile);
        }

        [Fact]
        public void SoapBaseClientThrowsOnlyForTheFaultOrErrorOfASoap12Reply()
        {
            // A reply without a Fault or an ERROR element must pass without an exception.
            SoapBaseClient.ThrowSoapFaultException(Envelope(Soap12, "<r:Esito xmlns:r=\"urn:test\">ok</r:Esito>"), null);
            // The SOAP 1.2 fault is checked by type name, SoapException, while an ERROR element
            // must give SoapClientException.
            Assert.Equal("SoapException", Assert.ThrowsAny<Exception>(() => SoapBaseClient.ThrowSoapFaultException(Envelope(Soap12, "<soapenv:Fault><soapenv:Code>" +
                "<soapenv:Value>soapenv:Sender</soapenv:Value></soapenv:Code><soapenv:Reason><soapenv:Text>Richiesta errata</soapenv:Text></soapenv:Reason></soapenv:Fault>"), null)).GetType().Name);
            Assert.Throws<SoapClientException>(() => SoapBaseClient.ThrowSoapFaultException(Envelope(Soap12, "<ERROR>Server.SecurityViolation</ERROR>"), null));
        }

        /// <summary>
        /// Stands in for the identity provider: checks the RSA-encrypted digest nonce + created + password
        /// of the user, and answers with an assertion built from the request (user name, context,
        /// validity), a password change, or a fault.
        /// </summary>
        private sealed class IdentityProvider
        {
            /// <summary>
            /// Starts as vecchia and changes on each accepted password update, and later requests
            /// must then use the new value.
            /// </summary>
            private string _password = "vecchia";

            /// <summary>
            /// Worked case: with nonce N, created C and stored password p, a request passes only if
            /// Password decrypts to N + C + p and Username is User.
            /// </summary>
            private bool Authenticated(XmlDocument request) => Text(request, "Username") == User &&
                Decrypt(Text(request, "Password")) == Text(request, "Nonce") + Text(request, "Created") + _password;

            /// <summary>
            /// RSA decryption with the identity provider certificate's private key, using PKCS#1
            /// v1.5 padding because false turns off OAEP.
            /// </summary>
            private static string Decrypt(string base64) =>
                Encoding.UTF8.GetString(((RSACryptoServiceProvider)IdpCertificate.PrivateKey).Decrypt(Convert.FromBase64String(base64), false));

            /// <summary>
            /// Reads an attribute of the first element with that local name, and throws if the
            /// element or the attribute is missing.
            /// </summary>
            private static string Attribute(XmlDocument request, string element, string attribute) =>
                request.SelectSingleNode("//*[local-name()='" + element + "']").Attributes[attribute].Value;

            /// <summary>SamlGatewayClient's service (SOAP 1.2): AuthenticateAndGetAssertion and UpdatePassword.</summary>
            public (int, string, byte[]) Gateway(HttpListenerRequest http, byte[] body)
            {
                var request = Load(body);
                // Failed authentication gives HTTP 500 with a SOAP 1.2 fault whose Detail carries
                // ErrorCode RVE_AUTH.
                if (!Authenticated(request))
                    return (500, "application/soap+xml", Utf8(Envelope(Soap12, "<soapenv:Fault><soapenv:Code><soapenv:Value>soapenv:Sender</soapenv:Value></soapenv:Code>" +
                        "<soapenv:Reason><soapenv:Text>Autenticazione fallita</soapenv:Text></soapenv:Reason><soapenv:Detail><wsse:FailedAuthentication xmlns:wsse=\"" + Wsse +
                        "\" xmlns:wsrf-bf=\"http://docs.oasis-open.org/wsrf/bf-2\"><wsrf-bf:Description>Credenziali errate</wsrf-bf:Description>" +
                        "<wsrf-bf:ErrorCode>RVE_AUTH</wsrf-bf:ErrorCode></wsse:FailedAuthentication></soapenv:Detail></soapenv:Fault>")));
                // A NewPassword element marks a password change, and its decrypted value replaces
                // the stored password.
                if (Text(request, "NewPassword") != null)
                {
                    _password = Decrypt(Text(request, "NewPassword"));
                    return (200, "application/soap+xml", Utf8(Envelope(Soap12, "<rve-b:UpdatePasswordResponse xmlns:rve-b=\"urn:rve:2013:rve-body\">" +
                        "<rve-b:expirationDate>2030-12-31</rve-b:expirationDate></rve-b:UpdatePasswordResponse>")));
                }
                // Otherwise answers with a SAML response whose assertion copies the Username, the
                // NotBefore and NotOnOrAfter of the request's Conditions, and its RequestContext
                // attribute.
                return (200, "application/soap+xml", Utf8(Envelope(Soap12, "<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\"><samlp:Status>" +
                    "<samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status><saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\">" +
                    "<saml:Subject><saml:NameID>" + Text(request, "Username") + "</saml:NameID></saml:Subject><saml:Conditions NotBefore=\"" + Attribute(request, "Conditions", "NotBefore") +
                    "\" NotOnOrAfter=\"" + Attribute(request, "Conditions", "NotOnOrAfter") + "\"/><saml:AttributeStatement><saml:Attribute Name=\"RequestContext\"><saml:AttributeValue>" +
                    Text(request, "Attribute", "RequestContext") + "</saml:AttributeValue></saml:Attribute></saml:AttributeStatement></saml:Assertion></samlp:Response>")));
            }

            /// <summary>SamlClient's service (SOAP 1.1): the assertion request and updatePassword.</summary>
            public (int, string, byte[]) Mdf(HttpListenerRequest http, byte[] body)
            {
                var request = Load(body);
                // A RequestSecurityToken element tells an assertion request apart from a password
                // update, and decides where the fault puts its message and code.
                bool assertionRequest = Text(request, "RequestSecurityToken") != null;
                if (!Authenticated(request))
                {
                    string fault = "<message>Credenziali errate</message><code>MDF_AUTH</code>";
                    return (500, "text/xml", Utf8(Envelope(Soap11, "<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>Autenticazione fallita</faultstring>" +
                        (assertionRequest ? "<detail><mdf:fault xmlns:mdf=\"http://mdf.ws.refertobtg.teltaza.eu\">" + fault + "</mdf:fault></detail>" : fault) + "</soapenv:Fault>")));
                }
                if (!assertionRequest)
                {
                    // A password update without a password element fails with code MDF_PWD.
                    if (Text(request, "password") == null)
                        return (500, "text/xml", Utf8(Envelope(Soap11, "<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>Password nuova mancante</faultstring>" +
                            "<message>Password nuova mancante</message><code>MDF_PWD</code></soapenv:Fault>")));
                    _password = Decrypt(Text(request, "password"));
                    return (200, "text/xml", Utf8(Envelope(Soap11, "<mdf:updatePasswordResponse xmlns:mdf=\"http://mdf.ws.refertobtg.teltaza.eu\"/>")));
                }
                // XPath positions start at 1, so [2] takes the second AttributeValue of the
                // Attribute named context.
                XmlNode context = request.SelectSingleNode("//*[local-name()='Attribute'][@Name='context']/*[local-name()='AttributeValue'][2]");
                // The assertion reply reuses the updatePasswordResponse wrapper, and its Lifetime
                // Created and Expires come from the request's Conditions.
                return (200, "text/xml", Utf8(Envelope(Soap11, "<mdf:updatePasswordResponse xmlns:mdf=\"http://mdf.ws.refertobtg.teltaza.eu\" xmlns:ns6=\"http://rec.vaccinazioni.teltaza.eu\" " +
                    "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">" +
                    "<ns6:AssertionResp xsi:type=\"ns6:AssertionResp\"/><ns6:Lifetime wsu:Created=\"" + Attribute(request, "Conditions", "NotBefore") + "\" wsu:Expires=\"" +
                    Attribute(request, "Conditions", "NotOnOrAfter") + "\"/><ns6:SubjectName>" + Text(request, "Username") + "</ns6:SubjectName><ns6:RequestContext>" + context.InnerText +
                    "</ns6:RequestContext><Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"><Subject><NameID>" + Text(request, "Username") + "</NameID></Subject></Assertion>" +
                    "</mdf:updatePasswordResponse>")));
            }
        }
    }
}
