/*
 * Builds SOAP 1.1 and 1.2 HTTP POST requests from text templates and sends them with
 * HttpWebRequest, optionally as MTOM multipart bodies carrying binary attachments. It then turns
 * the replies, plain or multipart MIME, into a SOAP envelope string and attachment bytes. Before
 * sending, most paths rewrite the template with regular expressions: body placeholders, the
 * security token, the request identifier and the endpoint host. The newer public senders hand the
 * work to GetSoapHttpRequest, which writes the whole body, and then to
 * GetResponseSoapEnvelopeAndReferencedBinaryAttachment, which reads raw bytes and splits them by
 * boundary with the chunk helpers; the obsolete senders carry their own string-based splitting.
 * Proxy settings and the optional log helper are instance state read by every send, while the TLS
 * protocol list, and in most paths the certificate-validation callback, are written to the
 * process-wide ServicePointManager on each call.
 */
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;

namespace Utility.SoapClient
{
    /// <summary>
    /// Holds no state beyond the log helper and the three proxy settings. Boundaries, Content-IDs
    /// and request objects are created anew inside each call, so sequential sends on one instance
    /// only affect each other through the process-wide ServicePointManager settings.
    /// </summary>
    public class SoapBaseClient
    {
        /// <summary>
        /// MIME part headers are separated by CRLF, and a second CRLF marks the start of a part's
        /// content, so the multipart bodies below join every header line and delimiter with this
        /// constant.
        /// </summary>
        protected const string CRLF = "\r\n";

        #region Fields

        /// <summary>
        /// Null when the parameterless constructor is used; every log call in this class checks for
        /// null first, so logging is optional and a missing helper only silences output.
        /// </summary>
        protected DelegateLogHelper LogHelper { get { return _logHelper; } set { _logHelper = value; } }
        private DelegateLogHelper _logHelper;
        /// <summary>
        /// When non-empty, each send creates a WebProxy for this address with local addresses
        /// bypassed; when null or empty the request keeps its default proxy.
        /// </summary>
        public string ProxyServer { get { return _proxyServer; } set { _proxyServer = value; } }
        private string _proxyServer;
        /// <summary>
        /// Credentials are attached to the proxy only when this is non-empty; ProxyPassword is
        /// paired with it as given, even if null.
        /// </summary>
        public string ProxyUsername { get { return _proxyUsername; } set { _proxyUsername = value; } }
        private string _proxyUsername;
        public string ProxyPassword { get { return _proxyPassword; } set { _proxyPassword = value; } }
        private string _proxyPassword;

        #endregion Fields

        /// <summary>
        /// Leaves LogHelper null, so sends made through this instance write no request, response or
        /// error logs.
        /// </summary>
        public  SoapBaseClient()
        {
        }

        /// <summary>
        /// Wraps the two delegates in one DelegateLogHelper, which the request, response and error
        /// log calls below share.
        /// </summary>
        public SoapBaseClient(LogExFunction delegateLog, LogFileFunction delegateLogFile)
        {
            LogHelper = new DelegateLogHelper(delegateLog, delegateLogFile);
        }

        /// <summary>
        /// Walks a candidate list in order, builds an NTPClient for each and returns the
        /// TransmitTimestamp of the first one whose Connect call completes, converted to UTC. Any
        /// exception from construction or connect discards that server and moves on to the next.
        /// When every candidate fails, the local clock's DateTime.UtcNow is returned instead, so
        /// callers get a time value either way and can't tell which source produced it.
        /// </summary>
        public static DateTime time_sync2(string syncServer)
        {

            List<string> sntpServers = new List<string>();

            // A caller-supplied server is tried first; a null or empty value simply leaves the
            // fixed public servers below.
            if (!string.IsNullOrEmpty(syncServer))
                sntpServers.Add(syncServer);

            sntpServers.Add("time.windows.com");
            sntpServers.Add("time.nist.gov");
            sntpServers.Add("0.it.pool.ntp.org");
            sntpServers.Add("it.pool.ntp.org");

            NTPClient ntpclient = null;
            foreach (string sntpServer in sntpServers)
            {
                // A failure resets ntpclient to null, which is what the check after the try uses
                // to decide whether to keep looping.
                try
                {
                    ntpclient = new NTPClient(sntpServer);
                    ntpclient.Connect(false);
                }
                catch (Exception)
                {
                    ntpclient = null;
                }

                if (ntpclient != null)
                    break;
            }

            if (ntpclient != null)
            {
                // ToUniversalTime shifts the value only when its Kind is Local or Unspecified; a
                // timestamp already marked Utc is returned unchanged.
                return ntpclient.TransmitTimestamp.ToUniversalTime();
            }
            else
                return DateTime.UtcNow;
        }

        /// <summary>
        /// Same search loop as time_sync2, with the caller's server first and a different order for
        /// the fixed servers. The success branch returns TransmitTimestamp exactly as NTPClient
        /// gives it, with no UTC conversion, while the fallback returns DateTime.UtcNow, so callers
        /// that mix the two results should look at DateTime.Kind.
        /// </summary>
        public static DateTime time_sync2_RealTime(string syncServer)
        {

            List<string> sntpServers = new List<string>();

            if (!string.IsNullOrEmpty(syncServer))
                sntpServers.Add(syncServer);

            sntpServers.Add("time.nist.gov");
            sntpServers.Add("0.it.pool.ntp.org");
            sntpServers.Add("it.pool.ntp.org");
            sntpServers.Add("time.windows.com");

            NTPClient ntpclient = null;
            foreach (string sntpServer in sntpServers)
            {
                try
                {
                    ntpclient = new NTPClient(sntpServer);
                    ntpclient.Connect(false);
                }
                catch (Exception)
                {
                    ntpclient = null;
                }

                if (ntpclient != null)
                    break;
            }

            if (ntpclient != null)
            {
                return ntpclient.TransmitTimestamp;
            }
            else
                return DateTime.UtcNow;
        }

        /// <summary>
        /// Adds WS-Security header elements to a SOAP envelope and fills in a token. The envelope
        /// namespace is chosen by text search and the XML is loaded. A wsse:Security element is
        /// created under Header when missing, and wsu:Timestamp and wsu:Created elements are added
        /// when missing. Created is set to the current UTC time with milliseconds. Finally every
        /// SECURITY_TOKEN_HMAC placeholder in the serialized XML is replaced by authentication, or
        /// removed when that is null or empty.
        /// </summary>
        public string InsertAuthentication(string soapMessage, string authentication)
        {

            string NS = "";

            // SOAP 1.1 is tested first, so a message that mentions both envelope URIs is treated
            // as 1.1.
            if (soapMessage.Contains("http://schemas.xmlsoap.org/soap/envelope/"))
                NS = "http://schemas.xmlsoap.org/soap/envelope/";
            else if (soapMessage.Contains("http://www.w3.org/2003/05/soap-envelope"))
                NS = "http://www.w3.org/2003/05/soap-envelope";

            XmlDocument doc = new XmlDocument();
            // Malformed XML makes LoadXml throw XmlException, which is not caught here and reaches
            // the caller.
            doc.LoadXml(soapMessage);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("SO", NS);
            nsmgr.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            // The path starts at the document node, so it matches only when the root element is
            // the Envelope in the chosen namespace; a message without a Header element is rejected
            // with an exception rather than given one.
            XmlNode headerNode = doc.SelectSingleNode("SO:Envelope/SO:Header", nsmgr);
            if (headerNode == null)
                throw new Exception("Errore costruzione SOAP");

            XmlNode sec = headerNode.SelectSingleNode("wsse:Security", nsmgr);
            if (sec == null)
            {
                sec = doc.CreateElement("wsse:Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                // The new Security element goes before the first header child that carries a
                // mustUnderstand attribute, or at the end of Header when no child does.
                XmlNode toHeader = headerNode.SelectSingleNode("*[@mustUnderstand]", nsmgr);
                if (toHeader == null)
                    headerNode.AppendChild(sec);
                else
                    headerNode.InsertBefore(sec, toHeader);
            }
            // Timestamp is created only when absent, and its text becomes 'timestamp-' followed by
            // a new GUID.
            XmlNode timestamp = doc.SelectSingleNode("SO:Envelope/SO:Header/wsse:Security/wsu:Timestamp", nsmgr);
            if (timestamp == null)
            {
                string timestampId = System.Guid.NewGuid().ToString();
                // CreateElement with a namespace but no prefix yields an element in the wsu
                // namespace that serializes with its own default xmlns declaration instead of the
                // wsu prefix.
                timestamp = doc.CreateElement("Timestamp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                timestamp.InnerText = "timestamp-" + timestampId;
                sec.AppendChild(timestamp);
            }
            // Created is looked up and appended directly under Security, not under the Timestamp
            // element built above.
            XmlNode create = sec.SelectSingleNode("wsu:Created", nsmgr);
            if (create == null)
            {
                create = doc.CreateElement("Created", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
                sec.AppendChild(create);
            }
            // Re-stamped on every call, even when Created already existed, so passing an already
            // processed message through again leaves only the later time.
            create.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // The replacement runs on the serialized XML, so it hits every occurrence anywhere in
            // the document, is case-sensitive here, and inserts the authentication text without
            // XML escaping.
            return doc.InnerXml.Replace("SECURITY_TOKEN_HMAC", string.IsNullOrEmpty(authentication) ? string.Empty : authentication);
        }

        #region SendSoapMessage

        /// <summary>
        /// Posts a SOAP message and returns the response text read by GetResponse. The template is
        /// patched first. For SOAP 1.2 with an attachment, actions containing CaricaFattura get
        /// extra edits, and MTOM mode wraps the envelope and the raw attachment bytes in a
        /// multipart/related body whose Content-Type parameters name the boundary and the root
        /// part. A serverCertificate pins the accepted server certificate for this request; without
        /// one the global callback is replaced. The written body is logged with the token masked.
        /// </summary>
        [Obsolete("Fails in MIME management. Use SendSoapMessageAndEmbedReferencedResponseAttachment()", false)]
        public string SendSoapMessage(
            string message, string action, string uri, SoapVersion vers, int timeout,
            SoapSecurityToken secToken, byte[] soapAttachment,
            X509Certificate2 clientCertificate,
            X509Certificate2 serverCertificate,
            string idServiceForLog, bool mtomMode = true, bool thrownExceptionOnWebException = false)
        {
            string retVal = string.Empty;
            string sTratt = string.Empty;
            string sRq = string.Empty;
            try
            {
                // Three fresh GUID-based values per call: the MIME boundary, the Content-ID of the
                // root envelope part that the start parameter refers to, and the Content-ID of the
                // attachment part.
                string mimeBoundary = "MIME_boundary_" + System.Guid.NewGuid().ToString();
                string requestBoundary = "Request_boundary_" + System.Guid.NewGuid().ToString();
                string requestUID = System.Guid.NewGuid().ToString();

                // CreateDefault uses the built-in handler for the URI scheme; a URI that isn't
                // http or https yields a request type that fails this cast with
                // InvalidCastException.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                if (clientCertificate != null)
                {
                    webrequest.ClientCertificates.Add(clientCertificate);
                    if (LogHelper != null) LogHelper.LogInfo("Certificato: " + clientCertificate.GetNameInfo(X509NameType.SimpleName, true) + ".");
                }
                else
                {
                    if (LogHelper != null) LogHelper.LogInfo("Certificato: NO.");

                }

                // The same millisecond value bounds both obtaining the request stream and response
                // and each read or write on those streams.
                webrequest.Timeout = timeout;
                webrequest.ReadWriteTimeout = timeout;

                // SOAP 1.2 carries the action as a parameter of the Content-Type, while SOAP 1.1
                // sends it in a separate SOAPAction header below.
                if (vers == SoapVersion.SOAP12)
                {
                    string contentType = "application/soap+xml";

                    if (!string.IsNullOrEmpty(action))
                    {
                        contentType += "; action=\"" + action + "\"";
                    }

                    if (soapAttachment != null)
                    {
                        // With MTOM the type becomes multipart/related: boundary names the
                        // delimiter written into the body, start names the root part by its
                        // Content-ID in angle brackets, and start-info gives the root part's real
                        // type. Without MTOM the attachment is inlined as base64 and the type
                        // stays application/soap+xml.
                        if (mtomMode)
                        {
                            contentType = "Multipart/Related";
                            contentType += "; type=\"application/xop+xml\"";
                            contentType += "; boundary=\"" + mimeBoundary + "\"";
                            contentType += "; start=\"<" + requestBoundary + ">\"";
                            contentType += "; start-info=\"application/soap+xml\"; charset=\"utf-8\"";
                            if (!string.IsNullOrEmpty(action))
                            {
                                contentType += "; action=\"" + action + "\"";
                            }
                        }
                    }

                    webrequest.ContentType = contentType;
                }
                else
                {
                    // SOAP 1.1 goes out with a single text/xml content type; the multipart
                    // wrapping below is only built for SOAP 1.2.
                    webrequest.ContentType = "text/xml; charset=\"utf-8\"";
                }

                #region setting headers
                webrequest.Method = "POST";
                if (vers == SoapVersion.SOAP11 && !string.IsNullOrEmpty(action))
                {
                    // The action is sent in quotes, the form SOAP 1.1 uses for the SOAPAction
                    // header value.
                    WriteHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                }
                if (!string.IsNullOrEmpty(_proxyServer))
                {
                    // The second argument makes requests to local addresses bypass the proxy.
                    WebProxy proxyObject = new WebProxy(_proxyServer, true);
                    if (!string.IsNullOrEmpty(_proxyUsername))
                    {
                        proxyObject.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                    }
                    webrequest.Proxy = proxyObject;
                }
                #endregion

                // Template cleanup runs before placeholder replacement, so a placeholder inside a
                // single-line unprefixed Body element is emptied by the cleanup and never
                // replaced.
                sRq = ptCorrectSoapMessage(message);
                // The token placeholder is matched case-insensitively; with no token it is simply
                // removed.
                sRq = Regex.Replace(sRq, "SECURITY_TOKEN_HMAC", secToken != null ? secToken.Assertion : string.Empty, RegexOptions.IgnoreCase);
                string guid = "request-" + System.Guid.NewGuid().ToString();
                // Each send replaces this fixed identifier, wherever it appears, with 'request-'
                // plus a new GUID, so no two requests carry the same ID.
                sRq = Regex.Replace(sRq, "request-31b84dca-9812-4840-b1d4-793cc40baa74", guid, RegexOptions.IgnoreCase);
                // Every https URL matching the host pattern, up to the first point where the
                // pattern's suffix fits, is replaced by the full target uri, so addresses inside
                // the envelope follow the uri argument. A bad pattern is reported through
                // RegexReplace's wrapped exception.
                sRq = RegexReplace(sRq, "https://(.*?).age.gov.it", uri, "URI non corretta");
                string sTratt_temp = string.Empty;
                if (vers == SoapVersion.SOAP12 && soapAttachment != null)
                {
                    // action must be non-null on this path, because Contains is called on it
                    // whenever a SOAP 1.2 message has an attachment.
                    if (action.Contains("CaricaFattura"))
                    {
                        // For this action the WS-Addressing Action and MessageID are emptied and
                        // the include for my_soap_attachment is dropped.
                        sRq = Regex.Replace(sRq, @"<wsa:Action>SendMessage</wsa:Action>", "<wsa:Action/>", RegexOptions.IgnoreCase);
                        sRq = Regex.Replace(sRq, @"<wsa:MessageID>(.*?)</wsa:MessageID>", "<wsa:MessageID></wsa:MessageID>", RegexOptions.IgnoreCase);
                        sRq = Regex.Replace(sRq, "<xop:Include(.*?)href=\"cid:my_soap_attachment\"/>", "", RegexOptions.IgnoreCase);
                        if (mtomMode)
                        {
                            // In MTOM mode the base64 include is removed too, and the
                            // my_soap_envelope name takes the request UID, the same value later
                            // used as the attachment part's Content-ID.
                            sRq = Regex.Replace(sRq, "<xop:Include(.*?)href=\"cid:my_soap_base64_content_to_binary_attachment\"/>", "", RegexOptions.IgnoreCase);
                            sRq = sRq.Replace("my_soap_envelope", requestUID); // imposto il corretto id per la request
                        }
                        else
                        {
                            // Without MTOM the DocumentoPrincipale element is emptied and the
                            // placeholder text, wherever it remains, is replaced by the attachment
                            // encoded as base64, so the bytes travel inside the XML.
                            sRq = Regex.Replace(sRq, "<v1:DocumentoPrincipale>(.*?)</v1:DocumentoPrincipale>", "<v1:DocumentoPrincipale></v1:DocumentoPrincipale>", RegexOptions.IgnoreCase);
                            sRq = sRq.Replace("my_soap_base64_content_to_binary_attachment", System.Convert.ToBase64String(soapAttachment));
                        }

                        // The edited text is parsed, so malformed XML fails here with
                        // XmlException, and whatever the SOAP 1.2 MessageID element holds after
                        // the edits above is copied over the marker text.
                        var sRqDoc = new XmlDocument();
                        sRqDoc.LoadXml(sRq);

                        var xmlnsmgr = new XmlNamespaceManager(sRqDoc.NameTable);
                        xmlnsmgr.AddNamespace("so", "http://www.w3.org/2003/05/soap-envelope");
                        xmlnsmgr.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
                        xmlnsmgr.AddNamespace("xmldsig", "http://www.w3.org/2000/09/xmldsig#");
                        xmlnsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                        string messageId = MilleUtils.GetValue(sRqDoc, xmlnsmgr, "so:Envelope/so:Header/wsa:MessageID");
                        sRq = sRq.Replace("#ReplaceBLOCKEDRULE", messageId);
                    }

                    if (mtomMode)
                    {
                        // Root part: XOP content type, 8-bit transfer and the Content-ID that the
                        // start parameter of the request Content-Type points to.
                        sRq = "--" + mimeBoundary + CRLF +
                            "Content-Type: application/xop+xml; charset=UTF-8; type=\"application/soap+xml\"" + CRLF +
                            "Content-Transfer-Encoding: 8bit" + CRLF +
                            "Content-ID: <" + requestBoundary + ">" + CRLF + CRLF + sRq;

                        // Template references to WSServerBoundary-0 are renamed to the request
                        // UID, so they resolve to the attachment part whose header follows.
                        sRq = sRq.Replace("WSServerBoundary-0", requestUID);
                        sRq = sRq + CRLF + "--" + mimeBoundary + CRLF;
                        // Header of the attachment part; the raw attachment bytes are written to
                        // the stream straight after it, not added to this string.
                        sRq = sRq + "Content-Type: application/octet-stream" + CRLF +
                            "Content-Transfer-Encoding: binary" + CRLF +
                            "Content-ID: <" + requestUID + ">" + CRLF + CRLF;

                        // The closing delimiter is kept apart so it can be written after the
                        // attachment bytes.
                        sTratt_temp = "--" + mimeBoundary + "--" + CRLF;
                    }

                }

                Stream requestStream = null;
                // SecurityProtocol is process-wide: every later HTTPS connection in the process
                // uses these protocol versions, not just this request.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                try
                {

                    if (serverCertificate == null)
                    {
                        // The global callback accepts a server certificate only when the platform
                        // reported no SSL policy errors, and it replaces any callback set earlier
                        // for every request in the process.
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                        if (LogHelper != null) LogHelper.LogInfo("accettazione server: qualunque.");
                    }
                    else
                    {
                        // The per-request callback accepts only a certificate equal to
                        // serverCertificate. X509Certificate.Equals compares issuer and serial
                        // number, and the reported policy errors are not consulted, so the pin
                        // decides alone.
                        webrequest.ServerCertificateValidationCallback = delegate (object sender, X509Certificate remoteServerCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                        {
                            bool flagOk = remoteServerCertificate.Equals(serverCertificate);
                            if (LogHelper != null) LogHelper.LogInfo("accettazione " + serverCertificate.GetNameInfo(X509NameType.SimpleName, true) + "." + (flagOk ? "ACCETTATO" : "RIFIUTATO") + Environment.NewLine + (flagOk ? "" : "ECCEZIONE:" + remoteServerCertificate.Subject + "."));
                            return flagOk;
                        };


                    }
                    // ContentLength must equal the exact number of bytes written below, since
                    // HttpWebRequest checks it: envelope text plus closing delimiter plus, in MTOM
                    // mode, the attachment. For example, 1,200 bytes of headers and envelope, a
                    // 5,000-byte attachment and a 60-byte closing line give 6,260.
                    int contentLength = 0;

                    byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(sRq);
                    contentLength += requestBytes.Length;

                    byte[] closingBoundaryBytes = null;
                    if (!string.IsNullOrEmpty(sTratt_temp))
                    {
                        closingBoundaryBytes = System.Text.Encoding.UTF8.GetBytes(sTratt_temp);
                        contentLength += closingBoundaryBytes.Length;
                    }

                    if (soapAttachment != null)
                    {
                        if (mtomMode)
                        {
                            contentLength += soapAttachment.Length;
                        }
                    }

                    webrequest.ContentLength = contentLength;
                    // KeepAlive false closes the connection after the response instead of keeping
                    // it for reuse.
                    webrequest.KeepAlive = false;

                    requestStream = webrequest.GetRequestStream();
                    requestStream.Write(requestBytes, 0, requestBytes.Length);

                    // sTratt collects the body for logging in the same order it is written;
                    // attachment bytes are decoded as UTF-8 for the log only.
                    sTratt = sRq;
                    if (soapAttachment != null)
                    {
                        if (mtomMode)
                        {
                            requestStream.Write(soapAttachment, 0, soapAttachment.Length);
                            sTratt += Encoding.UTF8.GetString(soapAttachment);
                        }
                    }

                    if (closingBoundaryBytes != null)
                    {
                        requestStream.Write(closingBoundaryBytes, 0, closingBoundaryBytes.Length);
                        sTratt += sTratt_temp;
                    }

                    requestStream.Close();
                }
                catch (Exception eIO)
                {
                    // The stream is closed on failure, any close error is swallowed, and the
                    // original exception is rethrown.
                    try
                    {
                        if (requestStream != null) requestStream.Close();
                    }
                    catch { }
                    throw eIO;
                }


                // The logged text has the token assertion replaced by *** through
                // MaskSecurityToken.
                if (LogHelper != null) LogHelper.LogRequest(MaskSecurityToken(sTratt, secToken), idServiceForLog, soapAttachment != null && mtomMode ? "(with MTOM base64)" : "");

                // GetResponse either returns the envelope text, returns the error body, or throws,
                // depending on thrownExceptionOnWebException.
                retVal = GetResponse(webrequest, thrownExceptionOnWebException, idServiceForLog);
                if (LogHelper != null) LogHelper.LogResponse(retVal, idServiceForLog, "FMB07 basicAuth");

            }
            catch (Exception er)
            {
                throw er;
            }
            return retVal;
        }


        /// <summary>
        /// Variant with a fixed 120-second timeout that always installs the global certificate
        /// callback. For SOAP 1.2 with an attachment it sends a multipart body with a fixed
        /// attachment part type. The reply goes through GetResponsWithPdfBinaryAttach, which fills
        /// binaryAttach with the bytes from the last PDF header onward. Errors are logged and
        /// rethrown.
        /// </summary>
        [Obsolete("Fails in MIME management. Use SendSoapMessageAndGetReferencedBinaryAttachment()", false)]
        public string SendSoapMessage(
          string message, string action, string uri, SoapVersion vers, int timeout,
          SoapSecurityToken secToken, byte[] soapAttachment,
          X509Certificate2 clientCertificate, string idServiceForLog, out byte[] binaryAttach)
        {
            string retVal = string.Empty;
            string sTratt = string.Empty;
            string sRq = string.Empty;
            try
            {
                string mimeBoundary = "MIME_boundary_" + System.Guid.NewGuid().ToString();
                string requestBoundary = "Request_boundary_" + System.Guid.NewGuid().ToString();
                string requestUID = System.Guid.NewGuid().ToString();
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                if (clientCertificate != null)
                    webrequest.ClientCertificates.Add(clientCertificate);

                webrequest.Timeout = 120000;
                webrequest.ReadWriteTimeout = 120000;

                if (vers == SoapVersion.SOAP12)
                {
                    string contentType = "application/soap+xml";

                    if (!string.IsNullOrEmpty(action))
                    {
                        contentType += "; action=\"" + action + "\"";
                    }

                    webrequest.ContentType = contentType;
                }
                else
                {
                    webrequest.ContentType = "text/xml; charset=\"utf-8\"";
                }

                #region setting headers
                webrequest.Method = "POST";
                if (vers == SoapVersion.SOAP11 && !string.IsNullOrEmpty(action))
                {
                    WriteHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                }
                if (!string.IsNullOrEmpty(_proxyServer))
                {
                    WebProxy proxyObject = new WebProxy(_proxyServer, true);
                    if (!string.IsNullOrEmpty(_proxyUsername))
                    {
                        proxyObject.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                    }
                    webrequest.Proxy = proxyObject;
                }
                #endregion

                sRq = ptCorrectSoapMessage(message);
                sRq = Regex.Replace(sRq, "SECURITY_TOKEN_HMAC", secToken != null ? secToken.Assertion : string.Empty, RegexOptions.IgnoreCase);

                if (secToken != null)
                {
                    sRq = Regex.Replace(sRq, @"SECURITY_TOKEN_HMAC", secToken.Assertion, RegexOptions.IgnoreCase);
                }

                string guid = "request-" + System.Guid.NewGuid().ToString();
                sRq = Regex.Replace(sRq, "request-31b84dca-9812-4840-b1d4-793cc40baa74", guid, RegexOptions.IgnoreCase);
                sRq = RegexReplace(sRq, "https://(.*?).age.gov.it", uri, "URI non corretta");
                string sTratt_temp = string.Empty;
                
                if (vers == SoapVersion.SOAP12 && soapAttachment != null)
                {
                    // The body is wrapped in MIME parts whenever SOAP 1.2 has an attachment; this
                    // overload has no MTOM switch.
                    sRq = "--" + mimeBoundary + CRLF +
                        "Content-Type: application/xop+xml; charset=UTF-8; type=\"application/soap+xml\"" + CRLF +
                        "Content-Transfer-Encoding: 8bit" + CRLF +
                        "Content-ID: <" + requestBoundary + ">" + CRLF + CRLF + sRq;
                    sRq = sRq.Replace("WSServerBoundary-0", requestUID);
                    sRq = sRq + CRLF + "--" + mimeBoundary + CRLF;
                    sRq = sRq + "Content-Type: application/vnd.gov.sogei.trasmissione" + CRLF +
                        "Content-ID: <" + requestUID + ">" + CRLF + CRLF;
                    // The closing delimiter starts with CRLF so it sits on its own line after the
                    // attachment bytes.
                    sTratt_temp = CRLF + "--" + mimeBoundary + "--" + CRLF;
                }

                Stream requestStream = null;
                try
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    int contentLength = 0;

                    byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(sRq);
                    contentLength += requestBytes.Length;

                    byte[] closingBoundaryBytes = null;
                    if (!string.IsNullOrEmpty(sTratt_temp))
                    {
                        closingBoundaryBytes = System.Text.Encoding.UTF8.GetBytes(sTratt_temp);
                        contentLength += closingBoundaryBytes.Length;
                    }

                    // The attachment is counted whenever it is present, matching the unconditional
                    // write below.
                    if (soapAttachment != null)
                    {
                        contentLength += soapAttachment.Length;
                    }

                    webrequest.ContentLength = contentLength;
                    webrequest.KeepAlive = false;

                    requestStream = webrequest.GetRequestStream();
                    requestStream.Write(requestBytes, 0, requestBytes.Length);

                    sTratt = sRq;
                    if (soapAttachment != null)
                    {
                        requestStream.Write(soapAttachment, 0, soapAttachment.Length);
                        sTratt += Encoding.UTF8.GetString(soapAttachment);
                    }

                    if (closingBoundaryBytes != null)
                    {
                        requestStream.Write(closingBoundaryBytes, 0, closingBoundaryBytes.Length);
                        sTratt += sTratt_temp;
                    }

                    requestStream.Close();
                }
                catch (Exception eIO)
                {
                    try
                    {
                        if (requestStream != null) requestStream.Close();
                    }
                    catch { }
                    throw eIO;
                }

                if (LogHelper != null) LogHelper.LogRequest(MaskSecurityToken(sTratt, secToken), idServiceForLog, soapAttachment != null ? "(with attached .EBIZ)" : "");


                // binaryAttach is assigned by the callee on every normal return.
                retVal = GetResponsWithPdfBinaryAttach(webrequest, out binaryAttach);
                if (LogHelper != null) LogHelper.LogResponse(retVal, idServiceForLog, "FMB07 basicAuth");
            }
            catch (Exception er)
            {
                // Errors are logged here before being rethrown, unlike in the first overload.
                if (LogHelper != null) LogHelper.LogError(er.Message, er);
                throw er;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the text with every occurrence of the token assertion replaced by ***. With null
        /// or empty text, no token, or an empty assertion, the text comes back unchanged. For
        /// example, assertion 'abc' turns '&lt;t&gt;abc&lt;/t&gt;' into '&lt;t&gt;***&lt;/t&gt;'.
        /// </summary>
        private static string MaskSecurityToken(string text, SoapSecurityToken secToken)
        {
            if (string.IsNullOrEmpty(text) || secToken == null || string.IsNullOrEmpty(secToken.Assertion))
                return text;
            return text.Replace(secToken.Assertion, "***");
        }

        /// <summary>
        /// Four nested replacements, innermost first: the content of a Body element written without
        /// a prefix is emptied, a whole soapenv:Body element is removed, an Action value of
        /// SendMessage is emptied, and a MessageID starting with urn:uuid:FattureSingolaFileSoap is
        /// set to one fixed value. Only IgnoreCase is set, so '.' doesn't cross line breaks, and a
        /// Body or MessageID that spans lines is left as it is.
        /// </summary>
        private string ptCorrectSoapMessage(string httpMsg)
        {
            return Regex.Replace(
                                   Regex.Replace(
                                       Regex.Replace(
                                           Regex.Replace(httpMsg, @"<Body>(.*?)</Body>", "<Body></Body>", RegexOptions.IgnoreCase),
                                       @"<soapenv:Body>(.*?)</soapenv:Body>", "", RegexOptions.IgnoreCase),
                                   @"wsa:Action>SendMessage</", "wsa:Action></", RegexOptions.IgnoreCase),
                               @"<wsa:MessageID>urn:uuid:FattureSingolaFileSoap(.*?)</wsa:MessageID>", "<wsa:MessageID>messageid-e4e3c2f7-3e1d-4006-8eb6-3498b7b28a5f</wsa:MessageID>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Accept is a restricted header that HttpWebRequest only takes through its property,
        /// because Headers.Add throws ArgumentException for restricted names; other names such as
        /// SOAPAction go through Headers.Add.
        /// </summary>
        private void WriteHeader(HttpWebRequest webrequest, string headerName, string headerValue)
        {
            if (headerName == "Accept")
            {
                webrequest.Accept = headerValue;
            }
            else if (headerName == "Content-Type")
            {
                webrequest.Method = headerValue;
            }
            else
            {
                webrequest.Headers.Add(headerName, headerValue);
            }
        }

        protected static string GetSingleNodeValue(XmlNode ParentNode, string Path)
        {
            if (ParentNode == null) return null;

            string[] pathItems = Path.Split('/');
            string xpath = ".";
            foreach (string item in pathItems)
            {
                xpath += string.Format("/*[local-name()='{0}']", item);
            }

            XmlNode n = ParentNode.SelectSingleNode(xpath);
            if (n != null) return n.InnerText;
            else return null;
        }

        /// <summary>
        /// Reads the whole reply as UTF-8 text. When the Content-Type has a boundary parameter, the
        /// body is cut into parts and the last part containing '&lt;?' supplies the returned text
        /// from that point on; otherwise the whole body is returned. HTTP errors are logged and
        /// their body is returned as the result. When thrownExceptionOnWebException is set they are
        /// instead thrown as a WebException whose message is enriched with any code and message
        /// elements found in the error XML.
        /// </summary>
        [Obsolete("Fails in MIME management. Use GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment()", false)]
        protected string GetResponse(HttpWebRequest webrequest, bool thrownExceptionOnWebException, string idServiceForLog = "")
        {

            StreamReader sr = null;
            string ret = string.Empty;
            HttpWebResponse webresponse = null;

            try
            {
                webresponse = (HttpWebResponse)webrequest.GetResponse();
                Encoding enc = Encoding.GetEncoding("UTF-8");
                sr = new StreamReader(webresponse.GetResponseStream(), enc);

                string WholeMsg = sr.ReadToEnd();

                int boundaryPos = webresponse.ContentType.ToLower().IndexOf("boundary=");
                if (boundaryPos > 0)
                {
                    boundaryPos += "boundary=".Length;
                    // The boundary value runs to the next ';' or to the end of the Content-Type,
                    // and quotes are stripped. For example, 'multipart/related; boundary="uuid:1";
                    // type=...' gives the delimiter --uuid:1.
                    int endPos = webresponse.ContentType.IndexOf(";", boundaryPos) > -1 ? webresponse.ContentType.IndexOf(";", boundaryPos) : webresponse.ContentType.Length;
                    string boundaryDelimiter = "--" + webresponse.ContentType.Substring(boundaryPos, endPos - boundaryPos);
                    boundaryDelimiter = boundaryDelimiter.Replace("\"", string.Empty);

                    List<string> lisToPars = new List<string>();
                    int strpoz = -1;

                    int iPOz = 0;
                    // Each delimiter hit closes the part started by the previous one. A part
                    // starts two characters past its delimiter, skipping the CRLF, and ends two
                    // characters before the next one, dropping the CRLF that precedes it. With
                    // 10-character delimiters at offsets 0 and 120, the part is Substring(12,
                    // 106). The closing --delimiter-- also matches, so it ends the last part.
                    while ((strpoz = WholeMsg.IndexOf(boundaryDelimiter, strpoz + 1)) >= 0)
                    {
                        if (iPOz > 0)
                        {
                            lisToPars.Add(WholeMsg.Substring(iPOz, (strpoz - iPOz) - 2));
                        }
                        iPOz = strpoz + boundaryDelimiter.Length + 2;
                    }

                    string soapResponseText = string.Empty;
                    int rispPoz = -1;
                    // The last part containing '<?' wins, and the text is taken from that '<?' to
                    // the end of the part.
                    for (int i = 0; i < lisToPars.Count; i++)
                    {
                        string item = lisToPars[i];
                        int contentPos = item.IndexOf("<?");
                        if (contentPos >= 0)
                        {
                            soapResponseText = item.Substring(contentPos);
                            rispPoz = i;
                        }
                    }
                    if (rispPoz < 0)
                    {
                        // No part with an XML declaration means the reply can't be read as an
                        // envelope, so the multipart path fails with this exception.
                        throw new System.Exception("Contenuto non trovato");
                    }
                    int cidPos = soapResponseText.IndexOf("cid:");
                    if (cidPos >= 0)
                    {
                        cidPos += "cid:".Length;
                        string guidPart = soapResponseText.Substring(cidPos, soapResponseText.IndexOf(">", cidPos) - cidPos);
                        guidPart = "<" + HttpUtility.UrlDecode(guidPart) + ">";

                        for (int i = 0; i < lisToPars.Count; i++)
                        {
                            if (i != rispPoz)
                            {
                                string item = lisToPars[i];
                                foreach (string itemTemp in lisToPars)
                                {
                                    iPOz = itemTemp.IndexOf(guidPart);
                                    if (iPOz >= 0)
                                    {
                                        iPOz = itemTemp.IndexOf("\r\n\r\n");
                                        if (iPOz < 0)
                                            break;
                                        iPOz += 2;
                                        string strAttachContent = itemTemp.Substring(iPOz);
                                        lisToPars[i] = item.Remove(cidPos, item.IndexOf("\r\n--", cidPos) - cidPos);
                                        lisToPars[i] = item.Insert(cidPos, strAttachContent);
                                    }
                                }

                                iPOz = lisToPars[i].IndexOf("<?xml");
                                iPOz += 4;
                                lisToPars[i] = lisToPars[i].Substring(iPOz);
                            }
                        }

                    }
                    ret = soapResponseText;

                }
                else
                {
                    ret = WholeMsg;
                }
            }
            catch (WebException eweb)
            {
                // The error is logged, then the error body is read if the server sent one;
                // failures while reading or logging it are swallowed, so the original error still
                // decides the outcome.
                if (LogHelper != null) LogHelper.LogError(eweb.Message, eweb);
                string Response = eweb.Message;
                if (eweb.Response != null)
                {
                    try
                    {
                        using (var exResponse = new StreamReader(eweb.Response.GetResponseStream()))
                        {
                            Response = exResponse.ReadToEnd();
                            try
                            {
                                if (LogHelper != null) LogHelper.LogResponse(Response, idServiceForLog + "#error", "FMB07 basicAuth");
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                // The error body becomes the return value unless it equals this exact text, in
                // which case the exception message is used. When the flag below is false,
                // execution falls through and this text is returned as if it were a normal reply,
                // so callers must tell the two apart themselves.
                ret = (Response != "(ProtocolError) Unauthorized") ? Response : eweb.Message;
                // The first elements named code and message anywhere in the error XML, matched by
                // local name in any namespace, are folded into a new message of the form 'original
                // [code] message.'. If the body isn't XML the parse fails, the catch keeps the
                // original exception, and that one is thrown instead.
                if (thrownExceptionOnWebException)
                {
                    try
                    {
                        XDocument faultDoc = XDocument.Parse(ret);
                        IEnumerable<XElement> codeElements = faultDoc.Descendants().Where(element => (element?.Name?.LocalName?.Equals("code")).GetValueOrDefault());
                        string faultCode = codeElements == null ? null : codeElements.FirstOrDefault()?.Value;
                        IEnumerable<XElement> messageElements = faultDoc.Descendants().Where(element => (element?.Name?.LocalName?.Equals("message")).GetValueOrDefault());
                        string faultMessage = messageElements == null ? null : messageElements.FirstOrDefault()?.Value;
                        eweb = new WebException(eweb.Message + " [" + faultCode + "] " + faultMessage + ".", eweb.InnerException, eweb.Status, eweb.Response);
                        if (LogHelper != null) LogHelper.LogResponse(JsonConvert.SerializeObject(eweb), idServiceForLog + "#error", "FMB07 basicAuth");
                    }
                    catch { }
                    throw eweb;
                }
            }
            catch (Exception e)
            {
                // Any other failure, including 'Contenuto non trovato', is logged and rethrown.
                if (LogHelper != null) LogHelper.LogError(e.Message, e);
                throw e;
            }
            finally
            {
                // Reader and response are closed on every path, including after an exception.
                if (sr != null)
                    sr.Close();

                if (webresponse != null)
                    webresponse.Close();
            }

            return ret;
        }

        /// <summary>
        /// Copies the stream to memory in 1 KB reads until Read returns 0, so it blocks until the
        /// server ends the body; an empty body gives an empty array.
        /// </summary>
        private byte[] ReadStreamHttpResponseToByteArray(Stream inputStream)
        {
            MemoryStream memorystrem = new MemoryStream();

            int count = 0;
            Byte[] buf = new byte[1024];

            while ((count = inputStream.Read(buf, 0, buf.Length)) > 0)
            {
                memorystrem.Write(buf, 0, count);
            }
            return memorystrem.ToArray();
        }

        /// <summary>
        /// Returns the bytes between the last occurrence of start and the final end.Length bytes of
        /// the package; end is used only for its length, not matched. When start never matches,
        /// positionStart stays 0 and copying begins at start.Length. For a 100-byte package, a
        /// 4-byte start last found at 10 and a 6-byte end, the copy runs from 14 for 80 bytes. A
        /// negative size makes the copy fail and null is returned.
        /// </summary>
        private byte[] RemoveIntestazioneFromBinary(byte[] packageBytes, byte[] start, byte[] end)
        {
            if (packageBytes == null || start == null || end == null)
                return null;
            if (start.Length > packageBytes.Length)
                return null;

            long position;
            bool isEqual;
            int positionStart = 0;

            // The scan doesn't stop at the first match: each later match overwrites positionStart,
            // so the last occurrence wins.
            for (position = 0; position < packageBytes.Length; position++)
            {
                long currentPosition = position;
                isEqual = true;
                for (long positionByteToFind = 0; positionByteToFind < start.Length; positionByteToFind++)
                {
                    if (packageBytes[currentPosition] != start[positionByteToFind])
                    {
                        isEqual = false;
                        break;
                    }
                    if (currentPosition < packageBytes.Length)
                        currentPosition++;
                }
                if (isEqual == true)
                {
                    // currentPosition has advanced once per matched byte, so subtracting
                    // start.Length gives the match's first index.
                    positionStart = Convert.ToInt32(currentPosition - start.Length);
                }
            }

            int posz = positionStart + start.Length;

            int sizeByteToCopy = packageBytes.Length - end.Length - posz;
            try
            {
                byte[] pdfFileByteArray = new byte[sizeByteToCopy];
                Array.Copy(packageBytes, posz, pdfFileByteArray, 0, sizeByteToCopy);
                return pdfFileByteArray;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the tail of the package from the last occurrence of start, pattern included. For
        /// a 100-byte package with an 8-byte start last found at 40, the result is bytes 40 to 99,
        /// 60 bytes in all.
        /// </summary>
        private byte[] RemoveIntestazioneFromBinary(byte[] packageBytes, byte[] start)
        {
            if (packageBytes == null || start == null)
                return null;
            if (start.Length > packageBytes.Length)
                return null;

            long position;
            bool isEqual;
            // When there is no match, positionStart stays -1 and the copy below is out of range.
            int positionStart = -1;

            for (position = 0; position < packageBytes.Length; position++)
            {
                long currentPosition = position;
                isEqual = true;
                for (long positionByteToFind = 0; positionByteToFind < start.Length; positionByteToFind++)
                {
                    if (packageBytes[currentPosition] != start[positionByteToFind])
                    {
                        isEqual = false;
                        break;
                    }
                    if (currentPosition < packageBytes.Length)
                        currentPosition++;
                }
                if (isEqual == true)
                {
                    positionStart = Convert.ToInt32(currentPosition - start.Length);
                }
            }

            int sizeByteToCopy = packageBytes.Length - positionStart;
            try
            {
                byte[] buffer = new byte[sizeByteToCopy];
                Array.Copy(packageBytes, positionStart, buffer, 0, sizeByteToCopy);
                return buffer;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Reads the reply as bytes and sets binaryAttach to everything from the last '%PDF-1.4'
        /// header to the end of the body, so any MIME delimiter after the PDF stays in it. The same
        /// bytes are then read as text. For a multipart reply, the part containing 'Content-Type:
        /// application/soap+xml' is returned from that header on, part headers included; for a
        /// plain reply, the whole body is returned. HTTP errors are not rethrown: their body or
        /// message becomes the return value and binaryAttach stays null.
        /// </summary>
        [Obsolete("Fails in MIME management. Use GetResponseSoapEnvelopeAndReferencedBinaryAttachment()", false)]
        protected string GetResponsWithPdfBinaryAttach(HttpWebRequest webrequest, out byte[] binaryAttach)
        {
            StreamReader sr = null;
            string ret = string.Empty;
            HttpWebResponse webresponse = null;
            binaryAttach = null;
            try
            {
                webresponse = (HttpWebResponse)webrequest.GetResponse();

                byte[] packageBytes = ReadStreamHttpResponseToByteArray(webresponse.GetResponseStream());

                // Only the exact bytes of '%PDF-1.4' are searched for.
                byte[] pdfFileHeader = Encoding.UTF8.GetBytes("%PDF-1.4");
                binaryAttach = RemoveIntestazioneFromBinary(packageBytes, pdfFileHeader);

                // A StreamReader without an explicit encoding reads UTF-8 and honours a byte-order
                // mark.
                string WholeMsg = new StreamReader(new MemoryStream(packageBytes)).ReadToEnd();

                int boundaryPos = webresponse.ContentType.ToLower().IndexOf("boundary=");
                if (boundaryPos > 0)
                {
                    boundaryPos += "boundary=".Length;
                    int endPos = webresponse.ContentType.IndexOf(";", boundaryPos) > -1 ? webresponse.ContentType.IndexOf(";", boundaryPos) : webresponse.ContentType.Length;
                    string boundaryDelimiter = "--" + webresponse.ContentType.Substring(boundaryPos, endPos - boundaryPos);
                    boundaryDelimiter = boundaryDelimiter.Replace("\"", string.Empty);

                    List<string> lisToPars = new List<string>();
                    int strpoz = -1;

                    int iPOz = 0;
                    while ((strpoz = WholeMsg.IndexOf(boundaryDelimiter, strpoz + 1)) >= 0)
                    {
                        if (iPOz > 0)
                        {
                            lisToPars.Add(WholeMsg.Substring(iPOz, (strpoz - iPOz) - 2));
                        }
                        iPOz = strpoz + boundaryDelimiter.Length + 2;
                    }
                    string soapResponseText = string.Empty;
                    int rispPoz = -1;
                    for (int i = 0; i < lisToPars.Count; i++)
                    {
                        string item = lisToPars[i];
                        // The header search is case-sensitive, and the last part that has the
                        // header wins.
                        int contentPos = item.IndexOf("Content-Type: application/soap+xml");
                        if (contentPos >= 0)
                        {
                            soapResponseText = item.Substring(contentPos);
                            rispPoz = i;
                        }
                    }
                    if (rispPoz < 0)
                    {
                        throw new System.Exception("Contenuto non trovato");
                    }

                    ret = soapResponseText;
                }
                else
                {
                    ret = WholeMsg;
                }
            }
            catch (WebException eweb)
            {
                // Unlike GetResponse, errors are neither logged nor rethrown here.
                string Response = eweb.Message;
                if (eweb.Response != null)
                {
                    try
                    {
                        using (var exResponse = new StreamReader(eweb.Response.GetResponseStream()))
                        {
                            Response = exResponse.ReadToEnd();
                        }
                    }
                    catch { }
                }
                ret = Response;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (sr != null)
                    sr.Close();

                if (webresponse != null)
                    webresponse.Close();
            }

            return ret;
        }

        /// <summary>
        /// Like GetResponse, but also hands back the parts through oRespContent. Because iPOz is
        /// set to the delimiter's own position, each collected part begins with its delimiter line
        /// and only drops the two characters before the next one. For a plain reply, or an HTTP
        /// error whose body becomes the return value, the list is empty.
        /// </summary>
        [Obsolete("Fails in MIME management. Use GetResponseString()", false)]
        protected string GetResponse2(HttpWebRequest webrequest, out List<string> oRespContent)
        {
            List<string> oRespContentRitorno = new List<string>();

            StreamReader sr = null;
            string ret = string.Empty;
            HttpWebResponse webresponse = null;
            try
            {
                webresponse = (HttpWebResponse)webrequest.GetResponse();
                byte[] packageBytes = ReadStreamHttpResponseToByteArray(webresponse.GetResponseStream());

                string WholeMsg = new StreamReader(new MemoryStream(packageBytes)).ReadToEnd();

                int boundaryPos = webresponse.ContentType.ToLower().IndexOf("boundary=");
                if (boundaryPos > 0)
                {
                    boundaryPos += "boundary=".Length;
                    int endPos = webresponse.ContentType.IndexOf(";", boundaryPos) > -1 ? webresponse.ContentType.IndexOf(";", boundaryPos) : webresponse.ContentType.Length;
                    string boundaryDelimiter = "--" + webresponse.ContentType.Substring(boundaryPos, endPos - boundaryPos);
                    boundaryDelimiter = boundaryDelimiter.Replace("\"", string.Empty);

                    int strpoz = -1;

                    int iPOz = 0;
                    while ((strpoz = WholeMsg.IndexOf(boundaryDelimiter, strpoz + 1)) >= 0)
                    {
                        if (iPOz > 0)
                        {
                            oRespContentRitorno.Add(WholeMsg.Substring(iPOz, (strpoz - iPOz) - 2));
                        }
                        iPOz = strpoz;
                    }

                    string soapResponseText = string.Empty;
                    int rispPoz = -1;
                    for (int i = 0; i < oRespContentRitorno.Count; i++)
                    {
                        string item = oRespContentRitorno[i];
                        // The returned text is taken from the '<?' of the last part that has one.
                        int contentPos = item.IndexOf("<?");
                        if (contentPos >= 0)
                        {
                            soapResponseText = item.Substring(contentPos);
                            rispPoz = i;
                        }
                    }
                    if (rispPoz < 0)
                    {
                        throw new System.Exception("Contenuto non trovato");
                    }
                    ret = soapResponseText;
                }
                else
                {
                    ret = WholeMsg;
                }
            }
            catch (WebException eweb)
            {
                if (LogHelper != null) LogHelper.LogError(eweb.Message, eweb);
                string Response = eweb.Message;
                if (eweb.Response != null)
                {
                    try
                    {
                        using (var exResponse = new StreamReader(eweb.Response.GetResponseStream()))
                        {
                            Response = exResponse.ReadToEnd();
                        }
                    }
                    catch { }
                }
                ret = Response;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (sr != null)
                    sr.Close();

                if (webresponse != null)
                    webresponse.Close();
            }
            oRespContent = oRespContentRitorno;
            return ret;
        }

        /// <summary>
        /// Case-insensitive Regex.Replace. An invalid pattern or other regex failure is rethrown as
        /// an exception tagged ECC10003 that names ParameterDesc and the pattern, with the original
        /// as inner exception. In the replacement, '$' sequences are read as substitutions.
        /// </summary>
        protected string RegexReplace(string Input, string Pattern, string Replacement, string ParameterDesc)
        {
            try
            {
                return Regex.Replace(Input, Pattern, Replacement,
                                   RegexOptions.IgnoreCase);
            }
            catch (Exception exc)
            {
                throw new Exception(string.Format("ECC10003: Errore nell'impostazione del parametro '{0}'. Pattern non riconosciuto : '{1}'", ParameterDesc, Pattern), exc);
            }
        }
        #endregion SendSoapMessage

        /// <summary>
        /// Sends with HTTP Basic authentication and returns GetResponsWithPdfBinaryAttach's result.
        /// SoapToSend returns the patched envelope, with MIME headers when multipart, but without
        /// the attachment bytes or the closing delimiter. No logging happens here, and the server
        /// certificate check uses the global callback.
        /// </summary>
        [Obsolete("Fails in MIME management. Use SendSoapMessageWithBasicAuthAndGetReferencedBinaryAttachment()", false)]
        public string SendSoapMessageWithBasicAuth(
            string username, string password,
            string message, string action, string uri,
            SoapVersion Vers, int TOut, byte[] soapAttachment,
            out string SoapToSend, out byte[] binaryAttach)
        {
            string responseContent = string.Empty;

            try
            {
                string mimeBoundary = "MIME_boundary_" + System.Guid.NewGuid().ToString();
                string requestBoundary = "Request_boundary_" + System.Guid.NewGuid().ToString();
                string requestUID = System.Guid.NewGuid().ToString();

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                webrequest.Timeout = 120000;
                webrequest.ReadWriteTimeout = 120000;

                // Basic credentials are user:password encoded as ISO-8859-1, then base64; for
                // example 'a' and 'b' give 'a:b' and the header 'Basic YTpi'. Characters outside
                // Latin-1 become '?' before encoding.
                string svcredentials = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username +
                        ":" + password));
                webrequest.Headers.Add("Authorization", "Basic " + svcredentials);
                if (Vers == SoapVersion.SOAP12)
                {
                    string contentType = "application/soap+xml";

                    if (!string.IsNullOrEmpty(action))
                    {
                        contentType += "; action=\"" + action + "\"";
                    }

                    webrequest.ContentType = contentType;
                }
                else
                {
                    webrequest.ContentType = "text/xml; charset=\"utf-8\"";
                }

                #region setting headers
                webrequest.Method = "POST";
                if (Vers == SoapVersion.SOAP11 && !string.IsNullOrEmpty(action))
                {
                    WriteHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                }
                if (!string.IsNullOrEmpty(ProxyServer))
                {
                    WebProxy proxyObject = new WebProxy(ProxyServer, true);
                    if (!string.IsNullOrEmpty(ProxyUsername))
                    {
                        proxyObject.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);
                    }
                    webrequest.Proxy = proxyObject;
                }
                #endregion

                // Unlike the other senders, this one leaves the SECURITY_TOKEN_HMAC placeholder in
                // the text.
                SoapToSend = ptCorrectSoapMessage(message);
                string requestUUID = "request-" + System.Guid.NewGuid().ToString();
                SoapToSend = Regex.Replace(SoapToSend, "request-31b84dca-9812-4840-b1d4-793cc40baa74", requestUUID, RegexOptions.IgnoreCase);
                SoapToSend = RegexReplace(SoapToSend, "https://(.*?).age.gov.it", uri, "URI non corretta");
                String sTratt_temp = string.Empty;
                if (Vers == SoapVersion.SOAP12 && soapAttachment != null)
                {
                    SoapToSend = "--" + mimeBoundary + CRLF +
                                "Content-Type: application/xop+xml; charset=UTF-8; type=\"application/soap+xml\"" + CRLF +
                                "Content-Transfer-Encoding: 8bit" + CRLF +
                                "Content-ID: <" + requestBoundary + ">" + CRLF + CRLF + SoapToSend;
                    // Same multipart layout as the second SendSoapMessage overload: root part,
                    // attachment part header, and a closing delimiter written after the raw bytes.
                    SoapToSend = SoapToSend.Replace("WSServerBoundary-0", requestUID);
                    SoapToSend = SoapToSend + CRLF + "--" + mimeBoundary + CRLF;
                    SoapToSend = SoapToSend + "Content-Type: application/vnd.gov.sogei.trasmissione" + CRLF +
                        "Content-ID: <" + requestUID + ">" + CRLF + CRLF;
                    sTratt_temp = CRLF + "--" + mimeBoundary + "--" + CRLF;
                }
                Stream requestStream = null;

                try
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    int contentLength = 0;

                    byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(SoapToSend);
                    contentLength += requestBytes.Length;

                    byte[] closingBoundaryBytes = null;
                    if (!string.IsNullOrEmpty(sTratt_temp))
                    {
                        closingBoundaryBytes = System.Text.Encoding.UTF8.GetBytes(sTratt_temp);
                        contentLength += closingBoundaryBytes.Length;
                    }

                    if (soapAttachment != null)
                    {
                        contentLength += soapAttachment.Length;
                    }

                    webrequest.ContentLength = contentLength;
                    webrequest.KeepAlive = false;

                    requestStream = webrequest.GetRequestStream();
                    requestStream.Write(requestBytes, 0, requestBytes.Length);

                    if (soapAttachment != null)
                    {
                        requestStream.Write(soapAttachment, 0, soapAttachment.Length);
                    }

                    if (closingBoundaryBytes != null)
                    {
                        requestStream.Write(closingBoundaryBytes, 0, closingBoundaryBytes.Length);
                    }

                    requestStream.Close();
                }
                catch (Exception eIO)
                {
                    try
                    {
                        if (requestStream != null) requestStream.Close();
                    }
                    catch { }
                    throw eIO;
                }
                responseContent = GetResponsWithPdfBinaryAttach(webrequest, out binaryAttach);
            }
            catch (Exception eEx)
            {
                throw eEx;
            }
            return responseContent;
        }

        /// <summary>
        /// Parses the text and applies the XmlDocument overload; malformed text throws XmlException
        /// before any fault check.
        /// </summary>
        public static void ThrowSoapFaultException(string soapResponseMessage, LogExFunction delegateLog)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(soapResponseMessage);
            ThrowSoapFaultException(xmlDoc, delegateLog);
        }

        /// <summary>
        /// Turns a fault in a SOAP 1.2 Body into an exception and returns normally when there is
        /// none. Only a root Envelope with a Body in the SOAP 1.2 namespace is examined; any other
        /// document returns without checking. A Fault child or a non-empty ERROR child raises a
        /// SoapException built from faultstring, faultactor and detail; an ERROR mentioning
        /// server.securityviolation leads to a SoapClientException instead.
        /// </summary>
        public static void ThrowSoapFaultException(XmlDocument doc, LogExFunction delegateLog)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("SO", "http://www.w3.org/2003/05/soap-envelope");
            nsmgr.AddNamespace("SOAP-ENV", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            XmlNode bodyNode = doc.SelectSingleNode("SO:Envelope/SO:Body", nsmgr);

            if (bodyNode == null)
            {
                return;
            }

            try
            {


                #region fault SOAP 1.1
                // fcode takes the whole InnerText of the Fault, which is the concatenated text of
                // all its descendants.
                XmlNode faultNode = bodyNode.SelectSingleNode("SO:Fault", nsmgr);
                string fcode = faultNode != null ? faultNode.InnerText : string.Empty;
                // These names have no prefix, so they match only child elements of Body that are
                // in no namespace.
                XmlNode faultStringNode = bodyNode.SelectSingleNode("faultstring");
                string fstring = faultStringNode != null ? faultStringNode.InnerText : string.Empty;
                XmlNode faultActorNode = bodyNode.SelectSingleNode("faultactor");
                string factor = faultActorNode != null ? faultActorNode.InnerText : string.Empty;
                XmlNode detailNode = bodyNode.SelectSingleNode("detail");
                // Only the first child of detail is passed on; ChildNodes[0] gives null when
                // detail is empty.
                XmlNode fdetail = detailNode != null ? detailNode.ChildNodes[0] : null;
                #endregion

                #region app fault

                XmlNode errorNode = bodyNode.SelectSingleNode("ERROR");
                string error = errorNode != null ? errorNode.InnerText : string.Empty;
                if (!string.IsNullOrEmpty(error))
                {
                    // The ERROR text is logged through delegateLog, with the name of the current
                    // method, before any exception is raised.
                    if (delegateLog != null)
                        delegateLog(error, LogLevel.ERROR, MethodBase.GetCurrentMethod().Name);

                    if (error.ToLower().Contains("server.securityviolation"))
                        throw new SoapClientException(fcode, fstring);
                }
                #endregion

                // Reaching this point with neither a Fault nor an ERROR means there is no fault,
                // and the method returns normally.
                if (faultNode != null || !string.IsNullOrEmpty(error))
                    throw new SoapException(fstring, new XmlQualifiedName(fcode), factor, fdetail);
            }
            catch (SoapException err)
            {
                throw err;
            }
            catch (Exception)
            {
                // Exceptions other than SoapException end up here. The first child of any Fault
                // found by local name supplies the Value and Text children for a
                // SoapClientException; with no Fault, the caught exception is rethrown unchanged.
                string faultText = "";
                XmlNode faultChild = bodyNode.SelectSingleNode("*[local-name()='Fault']", nsmgr)?.ChildNodes[0];
                if (faultChild == null)
                    throw;
                faultText = faultChild.SelectSingleNode("*[local-name()='Text']", nsmgr).InnerText;

                throw new SoapClientException(faultChild.SelectSingleNode("*[local-name()='Value']", nsmgr).InnerText, faultText);
            }
        }

        /// <summary>
        /// Sends through GetSoapHttpRequest with any number of attachments, logs the written body
        /// with the token masked, and returns the response envelope. When the reply references a
        /// binary part, that part's headers and data are appended to the Body by
        /// GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment.
        /// </summary>
        public string SendSoapMessageAndEmbedReferencedResponseAttachment(
          string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode, List<byte[]> attachmentBinaryList,
          string idServiceForLog,
          SoapSecurityToken secToken,
          X509Certificate2 clientCertificate)
        {
            string retVal = string.Empty;
            string sRq = string.Empty;
            try
            {
                HttpWebRequest webrequest = GetSoapHttpRequest(message, action, uri, vers, timeout, mtomMode, attachmentBinaryList, secToken, clientCertificate, out sRq);
                // The log is tagged for MTOM sends, since the attachment bytes in the logged text
                // are decoded as UTF-8 and may not be readable.
                if (LogHelper != null) LogHelper.LogRequest(MaskSecurityToken(sRq, secToken), idServiceForLog, attachmentBinaryList != null && mtomMode ? "(with MTOM base64)" : "");
                retVal = GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment(webrequest);
            }
            catch (Exception er)
            {
                throw er;
            }
            return retVal;
        }

        /// <summary>
        /// Single-attachment form: a non-null attachment is wrapped in a one-item list.
        /// referencedBinaryAttach receives the response part whose Content-ID matches the href in
        /// the response Body, headers included, or null.
        /// </summary>
        public string SendSoapMessageAndGetReferencedBinaryAttachment(
          string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode, byte[] soapAttachment,
          string idServiceForLog,
          SoapSecurityToken secToken, X509Certificate2 clientCertificate, out byte[] referencedBinaryAttach)
        {
            string retVal = string.Empty;
            string sRq = string.Empty;
            try
            {
                HttpWebRequest webrequest = GetSoapHttpRequest(message, action, uri, vers, timeout, mtomMode, soapAttachment == null ? null : new List<byte[]>() { soapAttachment }, secToken, clientCertificate, out sRq);
                if (LogHelper != null) LogHelper.LogRequest(MaskSecurityToken(sRq, secToken), idServiceForLog, soapAttachment != null && mtomMode ? "(with MTOM base64)" : "");
                retVal = GetResponseSoapEnvelopeAndReferencedBinaryAttachment(webrequest, out referencedBinaryAttach);
            }
            catch (Exception er)
            {
                throw er;
            }
            return retVal;
        }

        /// <summary>
        /// Basic-auth form: no token or client certificate is passed, so SECURITY_TOKEN_HMAC
        /// placeholders are removed, and the Authorization header is built from the ISO-8859-1
        /// bytes of username:password. The logged text is the body only, so the credentials in the
        /// header don't reach the log.
        /// </summary>
        public string SendSoapMessageWithBasicAuthAndGetReferencedBinaryAttachment(
         string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode, byte[] soapAttachment,
          string idServiceForLog,
          string username, string password,
         out byte[] referencedBinaryAttach)
        {
            string retVal = string.Empty;
            string sRq = string.Empty;
            try
            {
                string svcredentials = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));
                HttpWebRequest webrequest = GetSoapHttpRequest(message, action, uri, vers, timeout, mtomMode, soapAttachment == null ? null : new List<byte[]>() { soapAttachment }, null, null, out sRq, "Basic " + svcredentials);
                if (LogHelper != null) LogHelper.LogRequest(sRq, idServiceForLog, soapAttachment != null && mtomMode ? "(with MTOM base64)" : "");
                retVal = GetResponseSoapEnvelopeAndReferencedBinaryAttachment(webrequest, out referencedBinaryAttach);
            }
            catch (Exception er)
            {
                throw er;
            }
            return retVal;
        }

        /// <summary>
        /// Builds the request, writes the whole body and returns the request ready for reading; the
        /// caller must get the response next. sRq comes back as the body text actually written,
        /// with attachment bytes decoded as UTF-8, for logging. One Content-ID GUID is made per
        /// attachment and kept index-aligned with attachmentBinaryList.
        /// </summary>
        private HttpWebRequest GetSoapHttpRequest(
            string message, string action, string uri, SoapVersion vers, int timeout, bool mtomMode, List<byte[]> attachmentBinaryList,
          SoapSecurityToken secToken,
          X509Certificate2 clientCertificate,
          out string sRq, string authorization = null)
        {
            HttpWebRequest webrequest;
            try
            {
                string mimeBoundary = "MIME_boundary_" + System.Guid.NewGuid().ToString();
                string requestBoundary = "Request_boundary_" + System.Guid.NewGuid().ToString();
                List<string> attachmentUuids = new List<string>();
                if (attachmentBinaryList != null)
                {
                    // The loop runs Count times, so an empty list yields no GUIDs.
                    for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                    {
                        attachmentUuids.Add(System.Guid.NewGuid().ToString());
                    }
                }
                webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                if (clientCertificate != null)
                    webrequest.ClientCertificates.Add(clientCertificate);
                // authorization is sent verbatim as the Authorization header, for example the
                // 'Basic ...' value from the basic-auth sender.
                if (authorization != null)
                    webrequest.Headers.Add("Authorization", authorization);

                webrequest.Timeout = timeout;
                webrequest.ReadWriteTimeout = timeout;

                if (vers == SoapVersion.SOAP12)
                {
                    string contentType = "application/soap+xml";

                    if (!string.IsNullOrEmpty(action))
                    {
                        contentType += "; action=\"" + action + "\"";
                    }

                    // Multipart is chosen when the list is non-null, even if it is empty; an empty
                    // list still gets a multipart type, no attachment parts and a closing
                    // delimiter.
                    if (attachmentBinaryList != null)
                    {
                        if (mtomMode)
                        {
                            contentType = "Multipart/Related";
                            contentType += "; type=\"application/xop+xml\"";
                            contentType += "; boundary=\"" + mimeBoundary + "\"";
                            contentType += "; start=\"<" + requestBoundary + ">\"";
                            contentType += "; start-info=\"application/soap+xml\"; charset=\"utf-8\"";
                            if (!string.IsNullOrEmpty(action))
                            {
                                contentType += "; action=\"" + action + "\"";
                            }
                        }
                    }
                    webrequest.ContentType = contentType;
                }
                else
                {
                    webrequest.ContentType = "text/xml; charset=\"utf-8\"";
                }

                #region setting headers
                webrequest.Method = "POST";
                if (vers == SoapVersion.SOAP11 && !string.IsNullOrEmpty(action))
                {
                    WriteHeader(webrequest, "SOAPAction", "\"" + action + "\"");
                }
                if (!string.IsNullOrEmpty(_proxyServer))
                {
                    WebProxy proxyObject = new WebProxy(_proxyServer, true);
                    if (!string.IsNullOrEmpty(_proxyUsername))
                    {
                        proxyObject.Credentials = new NetworkCredential(_proxyUsername, _proxyPassword);
                    }
                    webrequest.Proxy = proxyObject;
                }
                #endregion

                // Patch order matches the obsolete senders: cleanup, token, fresh request ID, then
                // endpoint host.
                sRq = ptCorrectSoapMessage(message);
                sRq = Regex.Replace(sRq, "SECURITY_TOKEN_HMAC", secToken != null ? secToken.Assertion : string.Empty, RegexOptions.IgnoreCase);
                string requestUUID = "request-" + System.Guid.NewGuid().ToString();
                sRq = Regex.Replace(sRq, "request-31b84dca-9812-4840-b1d4-793cc40baa74", requestUUID, RegexOptions.IgnoreCase);
                sRq = RegexReplace(sRq, "https://(.*?).age.gov.it", uri, "URI non corretta");

                if (vers == SoapVersion.SOAP12 && attachmentBinaryList != null)
                {
                    if (action.Contains("CaricaFattura"))
                    {
                        sRq = Regex.Replace(sRq, @"<wsa:Action>SendMessage</wsa:Action>", "<wsa:Action/>", RegexOptions.IgnoreCase);
                        sRq = Regex.Replace(sRq, @"<wsa:MessageID>(.*?)</wsa:MessageID>", "<wsa:MessageID></wsa:MessageID>", RegexOptions.IgnoreCase);
                        // All my_soap_attachment includes, numbered or not, are removed through
                        // the lazy suffix group.
                        sRq = Regex.Replace(sRq, "<xop:Include(.*?)href=\"cid:my_soap_attachment(.*?)\"/>", "", RegexOptions.IgnoreCase);
                        for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                        {
                            if (mtomMode)
                            {
                                // With a count of 1, each pass rewrites only the first remaining
                                // base64 include, giving it a name numbered i that is at once
                                // replaced by attachment i's Content-ID. Rewritten includes no
                                // longer match, so with two includes the first gets the first GUID
                                // and the second gets the second.
                                sRq = new Regex("<xop:Include([^>]*?)href=\"cid:my_soap_base64_content_to_binary_attachment(.*?)\"/>", RegexOptions.IgnoreCase).Replace(sRq, string.Format("<xop:Include href=\"cid:my_soap_base64_content_to_binary_attachment_{0}\"/>", i, i), 1);
                                sRq = sRq.Replace(string.Format("my_soap_base64_content_to_binary_attachment_{0}", i), attachmentUuids[i]);
                            }
                            else
                            {
                                // n counts DocumentoAllegato matches in document order, so only
                                // the i-th one (0-based) is refilled; with i = 1 the first match
                                // is kept and the second gets the base64 of attachment 1.
                                int n = 0;
                                sRq = Regex.Replace(sRq, "<v1:DocumentoAllegato>(.*?)</v1:DocumentoAllegato>", m => n++ == i ? string.Format("<v1:DocumentoAllegato>my_soap_base64_content_to_binary_attachment_{0}</v1:DocumentoAllegato>", i, i) : m.Value, RegexOptions.IgnoreCase);
                                sRq = sRq.Replace(string.Format("my_soap_base64_content_to_binary_attachment_{0}", i), System.Convert.ToBase64String(attachmentBinaryList[i]));
                            }

                            // The text is reparsed after each attachment, and the value GetValue
                            // returns for the Trasmissione{i+1} path (Trasmissione1 for the first
                            // attachment) replaces the marker numbered i.
                            var sRqDoc = new XmlDocument();
                            sRqDoc.LoadXml(sRq);

                            var xmlnsmgr = new XmlNamespaceManager(sRqDoc.NameTable);
                            xmlnsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                            xmlnsmgr.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
                            xmlnsmgr.AddNamespace("xmldsig", "http://www.w3.org/2000/09/xmldsig#");
                            xmlnsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                            xmlnsmgr.AddNamespace("v1", sRqDoc.DocumentElement.GetNamespaceOfPrefix("v1"));
                            string documentoAllegato = MilleUtils.GetValue(sRqDoc, xmlnsmgr, string.Format("soapenv:Body/v1:Trasmissione{0}/Trasmissione/Segnalazione/v1:AllegatoSegnalazione/v1:DocumentoAllegato", i + 1));
                            sRq = sRq.Replace(string.Format("#ReplaceBLOCKEDRULE_{0}", i), documentoAllegato);
                        }
                    }

                    if (mtomMode)
                    {
                        // The root part gets its MIME headers, including Accept-Language, and a
                        // trailing CRLF; each attachment header below starts with two more CRLFs
                        // before its delimiter.
                        sRq = "--" + mimeBoundary + CRLF +
                                           "Content-Type: application/xop+xml; charset=UTF-8; type=\"application/soap+xml\"" + CRLF +
                                           "Content-Transfer-Encoding: 8bit" + CRLF +
                                           "Content-ID: <" + requestBoundary + ">" + CRLF +
                                           "Accept-Language: it-IT" + CRLF + CRLF + sRq + CRLF;
                    }
                }
                Stream requestStream = null;
                try
                {
                    // These process-wide settings again apply to every request in the process;
                    // this path offers no per-request certificate pin.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // ContentLength is summed from the same byte arrays that are written later:
                    // root text, then each attachment's part header and bytes, then the closing
                    // delimiter. For instance, a 2,000-byte root, two 80-byte part headers,
                    // attachments of 300 and 500 bytes and a 50-byte closing line give 3,010.
                    int contentLength = 0;
                    byte[] requestBytes = null;
                    byte[] closingBoundaryBytes = null;
                    requestBytes = System.Text.Encoding.UTF8.GetBytes(sRq);
                    contentLength += requestBytes.Length;
                    List<byte[]> partHeaderBytesList = new List<byte[]>();

                    if (attachmentBinaryList != null)
                    {
                        if (mtomMode)
                        {
                            for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                            {
                                string partHeader = CRLF + CRLF + "--" + mimeBoundary + CRLF + "Content-Type: application/vnd.gov.mef.fa.trasmissione" + CRLF + "Content-ID: <" + attachmentUuids[i] + ">" + CRLF + CRLF;
                                partHeaderBytesList.Add(System.Text.Encoding.UTF8.GetBytes(partHeader));
                                contentLength += partHeaderBytesList[i].Length;
                                contentLength += attachmentBinaryList[i].Length;
                            }

                            closingBoundaryBytes = System.Text.Encoding.UTF8.GetBytes(CRLF + CRLF + "--" + mimeBoundary + "--");
                            contentLength += closingBoundaryBytes.Length;
                        }
                    }

                    webrequest.ContentLength = contentLength;
                    webrequest.KeepAlive = false;

                    requestStream = webrequest.GetRequestStream();
                    requestStream.Write(requestBytes, 0, requestBytes.Length);
                    // sRq is rebuilt from the written bytes in write order, so the log mirrors the
                    // body; attachment bytes are decoded as UTF-8 only for this text.
                    sRq = Encoding.UTF8.GetString(requestBytes);
                    if (attachmentBinaryList != null)
                    {
                        if (mtomMode)
                        {
                            for (int i = 0; i <= attachmentBinaryList.Count - 1; i++)
                            {
                                requestStream.Write(partHeaderBytesList[i], 0, partHeaderBytesList[i].Length);
                                sRq += Encoding.UTF8.GetString(partHeaderBytesList[i]);
                                requestStream.Write(attachmentBinaryList[i], 0, attachmentBinaryList[i].Length);
                                sRq += Encoding.UTF8.GetString(attachmentBinaryList[i]);
                            }

                            requestStream.Write(closingBoundaryBytes, 0, closingBoundaryBytes.Length);
                            sRq += Encoding.UTF8.GetString(closingBoundaryBytes);
                        }
                    }
                    requestStream.Close();
                }
                catch (Exception eIO)
                {
                    try
                    {
                        if (requestStream != null) requestStream.Close();
                    }
                    catch { }
                    throw eIO;
                }

            }

            catch (Exception er)
            {
                throw er;
            }
            return webrequest;
        }

        /// <summary>
        /// Gets the response for the already written request and returns its bytes as text, one
        /// char per byte. binaryAttach gets the raw body; for a multipart reply, the body is
        /// prefixed with SOAPAction and Content-Type lines and a blank line. An HTTP error with a
        /// body becomes an Exception whose message is that body; without a body, the WebException
        /// is rethrown.
        /// </summary>
        private string ReadFromSoapHttpResponse(HttpWebRequest webrequest, out byte[] binaryAttach)
        {
            HttpWebResponse webresponse = null;
            StreamReader sr = null;
            string retVal = string.Empty;
            string idServiceForLog = string.Empty;
            try
            {
                // The log label is cut from the request Content-Type: the text after the first
                // 'Content-Type: ', or from index 13 when that text is absent because IndexOf
                // gives -1, minus its last character.
                idServiceForLog = webrequest.ContentType.Substring(webrequest.ContentType.IndexOf("Content-Type: ") + "Content-Type: ".Length);
                idServiceForLog = idServiceForLog.Substring(0, idServiceForLog.Length - 1);
                webresponse = (HttpWebResponse)webrequest.GetResponse();
                byte[] packageBytes = ReadStreamHttpResponseToByteArray(webresponse.GetResponseStream());
                binaryAttach = packageBytes;

                if (webresponse.ContentType.IndexOf("Multipart/Related;", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The prefixed lines make the stored bytes start with a header block that
                    // contains boundary=, so RetrieveBinarySoapMimeSeparatedChunks can locate the
                    // boundary without the response object.
                    byte[] lineAndRespHeaders = Encoding.UTF8.GetBytes("SOAPAction: " + webresponse.Headers.Get("SOAPAction") + "\r\nContent-Type: " +
                                                                                webresponse.ContentType + "\r\n\r\n");
                    byte[] packageBytesTemporarly = binaryAttach;
                    binaryAttach = new byte[lineAndRespHeaders.Length + packageBytesTemporarly.Length];

                    System.Buffer.BlockCopy(lineAndRespHeaders, 0, binaryAttach, 0, lineAndRespHeaders.Length);
                    System.Buffer.BlockCopy(packageBytesTemporarly, 0, binaryAttach, lineAndRespHeaders.Length, packageBytesTemporarly.Length);
                }
                // Convert.ToChar maps each byte to the char with the same code, so the string
                // length equals the byte count and multibyte UTF-8 text shows up as separate
                // chars; callers use this text for logging and a prefix test.
                retVal = new string(packageBytes.Select(Convert.ToChar).ToArray());
                if (LogHelper != null) LogHelper.LogResponse(retVal, idServiceForLog, retVal.StartsWith("HTTP/1.1") ? "(Error, without MTOM base64)" : "(raw response)");
            }
            catch (WebException eweb)
            {
                if (eweb.Response != null)
                {
                    string Response = string.Empty;

                    try
                    {
                        using (var exResponse = new StreamReader(eweb.Response.GetResponseStream()))
                        {
                            Response = exResponse.ReadToEnd();
                            if (LogHelper != null) LogHelper.LogResponse(Response, idServiceForLog, Response.StartsWith("HTTP/1.1") ? "(Error, without MTOM base64)" : "(raw response)");
                        }
                    }
                    catch { }
                    if (!string.IsNullOrEmpty(Response))
                    {
                        throw new Exception(Response);
                    }
                }

                // throw; keeps the original stack trace.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (sr != null)
                    sr.Close();

                if (webresponse != null)
                    webresponse.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Returns the response envelope and, for a multipart reply, the part that the envelope
        /// references. The envelope is the first chunk holding a complete soapenv:Envelope, and an
        /// empty result raises 'ECC:BASE64_OR_CID'. A raw body starting with '--' is taken as
        /// multipart and searched for the part whose Content-ID matches the Body child's href;
        /// otherwise binaryAttach is null.
        /// </summary>
        private string GetResponseSoapEnvelopeAndReferencedBinaryAttachment(HttpWebRequest webrequest, out byte[] binaryAttach)
        {
            byte[] responseBytes = null;

            string rawResponse = string.Empty;
            string responseSoapEnvelope = string.Empty;

            try
            {
                rawResponse = ReadFromSoapHttpResponse(webrequest, out responseBytes);
                // The envelope and part searches work on responseBytes, which for multipart
                // replies carry the prefixed header lines that hold the boundary.
                responseSoapEnvelope = RetrieveSoapEnvelopeFromChunks(rawResponse, responseBytes);
                if (string.IsNullOrEmpty(responseSoapEnvelope))
                {
                    throw new Exception("ECC:BASE64_OR_CID");
                }

                if (rawResponse.StartsWith("--"))
                {
                    binaryAttach = FindAndRemoveIntestazioneFromResponseBinary(rawResponse, responseBytes);
                }
                else
                {
                    binaryAttach = null;
                }

            }
            catch (Exception eEx)
            {
                throw eEx;
            }
            return responseSoapEnvelope;
        }

        /// <summary>
        /// Gets the envelope and the referenced part, then rebuilds the Body when a part was found.
        /// A first Body child carrying an href is removed, one element per part header is appended
        /// with the header value as text, and a final element holds a generated MIME document
        /// wrapping the part data. The new elements take the default namespace of the first
        /// remaining Body child's inner XML when that parses, and no namespace otherwise. Without a
        /// referenced part, the envelope comes back unchanged.
        /// </summary>
        private string GetResponseSoapEnvelopeAndEmbedReferencedResponseAttachment(HttpWebRequest webrequest)
        {
            byte[] referencedBinaryAttach = null;
            string retVal = string.Empty;

            try
            {
                retVal = GetResponseSoapEnvelopeAndReferencedBinaryAttachment(webrequest, out referencedBinaryAttach);
                if (!string.IsNullOrEmpty(retVal) && referencedBinaryAttach != null)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(retVal);

                    XmlNamespaceManager nspm = new XmlNamespaceManager(xmlDoc.NameTable);
                    nspm.AddNamespace("SOAP", "http://www.w3.org/2003/05/soap-envelope");
                    nspm.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");

                    XmlNode resTag = xmlDoc.SelectSingleNode("SOAP:Envelope/SOAP:Body/*", nspm);

                    // A first Body child with a non-empty href is the reference element; it is
                    // removed, and the header and data elements appended below stand in its place.
                    if (resTag != null && !string.IsNullOrEmpty(resTag.Attributes["href"]?.Value))
                    {
                        resTag.ParentNode.RemoveChild(resTag);
                    }

                    XmlNode bodyNode = xmlDoc.SelectSingleNode("SOAP:Envelope/SOAP:Body", nspm);
                    XmlNode tag_base64_content_to_binary_attach = null;
                    string content_header = string.Empty;
                    string content_binary_data_base64_header = string.Empty;
                    string soap_response_envelope_namespace = string.Empty;

                    try
                    {
                        // The first remaining Body child's inner XML is parsed as a document of
                        // its own; any failure, such as several root elements or plain text,
                        // leaves the namespace empty.
                        soap_response_envelope_namespace = XDocument.Parse(xmlDoc.SelectSingleNode("SOAP:Envelope/SOAP:Body/*", nspm).InnerXml).Root.GetDefaultNamespace().NamespaceName;
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }

                    // Header names become element names, so a header such as Content-ID yields a
                    // Content-ID element with the header value as its text.
                    foreach (var CONTENT_HEADER in RetrieveContentHeaderNames(referencedBinaryAttach))
                    {
                        string CONTENT_VALUE = RetrieveContentValueFromHeader(referencedBinaryAttach, CONTENT_HEADER);

                        tag_base64_content_to_binary_attach = xmlDoc.CreateNode(XmlNodeType.Element, CONTENT_HEADER, soap_response_envelope_namespace);
                        tag_base64_content_to_binary_attach.InnerText = CONTENT_VALUE;
                        bodyNode.AppendChild(tag_base64_content_to_binary_attach);

                        if (CONTENT_HEADER.Equals("Content-ID", StringComparison.CurrentCultureIgnoreCase))
                        {
                            content_header = CONTENT_VALUE;
                        }

                        if (CONTENT_HEADER.Equals("Content-Transfer-Encoding", StringComparison.CurrentCultureIgnoreCase))
                        {
                            content_binary_data_base64_header = CONTENT_VALUE;
                        }

                    }

                    byte[] binaryData = RetrieveBase64BinaryContentFromSoapMimeData(referencedBinaryAttach);

                    string content_binary_data_base64_to_text_representation = string.Empty;

                    // Data sent with 8bit transfer encoding is inserted as UTF-8 text; anything
                    // else becomes base64 with a line break every 76 characters, so binary content
                    // survives inside the XML text.
                    if (string.Equals(content_binary_data_base64_header, "8bit", StringComparison.CurrentCultureIgnoreCase))
                    {
                        content_binary_data_base64_to_text_representation = Encoding.UTF8.GetString(binaryData);
                    }
                    else
                    {
                        content_binary_data_base64_to_text_representation = Convert.ToBase64String(binaryData, Base64FormattingOptions.InsertLineBreaks);
                    }

                    // content_header holds the part's Content-ID value; it feeds both the
                    // Content-ID line and the file-extension choice in BuildMimeAttachmentPart.
                    string tag_base64_content_to_binary_attach_value = BuildMimeAttachmentPart(content_header, Eu.Teltaza.MilleCommons.Utility.MilleUtils.MTOMXMLMimeContentIDPatternInBase64ToBinaryAttachment, content_binary_data_base64_to_text_representation);

                    tag_base64_content_to_binary_attach = xmlDoc.CreateNode(XmlNodeType.Element, Eu.Teltaza.MilleCommons.Utility.MilleUtils.MTOMXMLMimeMessageBase64ToBinaryAttachment, soap_response_envelope_namespace);

                    tag_base64_content_to_binary_attach.InnerText = tag_base64_content_to_binary_attach_value;
                    bodyNode.AppendChild(tag_base64_content_to_binary_attach);
                    retVal = xmlDoc.OuterXml;
                }
            }
            catch (Exception eEx)
            {
                throw eEx;
            }
            return retVal;
        }

        /// <summary>
        /// Splits multipart bytes into part chunks. The boundary is read from the first 'boundary='
        /// in the bytes, up to whichever of ';' or CRLF comes first, or to the end, with spaces and
        /// quotes trimmed; '--' plus that value is the delimiter. Each chunk starts two bytes after
        /// a delimiter, skipping its CRLF, and ends right before the next one, so it keeps the CRLF
        /// that preceded that delimiter. Bytes without 'boundary=' come back as one chunk; null
        /// bytes give an empty list.
        /// </summary>
        private static List<byte[]> RetrieveBinarySoapMimeSeparatedChunks(string ResponseSoapEnvelopeString, byte[] packageBytes)
        {
            List<byte[]> sepChunks = new List<byte[]>();
            if (packageBytes != null)
            {
                int position = Tools.IndexOfSequence(packageBytes, Encoding.UTF8.GetBytes("boundary="));

                int end = 0;
                if (position > -1)
                {
                    position += Encoding.UTF8.GetBytes("boundary=").Length;
                    end = Tools.IndexOfSequence(packageBytes, Encoding.UTF8.GetBytes(";"), position);
                    int lineEnd = Tools.IndexOfSequence(packageBytes, Encoding.UTF8.GetBytes("\r\n"), position);
                    // For example, 'boundary="b1"\r\nX: y;' stops at the CRLF and gives b1 after
                    // trimming, while 'boundary=b1; type=...' stops at the ';'.
                    if (lineEnd > 0 && (end < 0 || lineEnd < end)) end = lineEnd;
                    end = (end > 0 ? end : packageBytes.Length);

                    if (end > 0)
                    {
                        int sepStringSize = end - position;
                        byte[] sepString = new byte[sepStringSize];
                        System.Buffer.BlockCopy(packageBytes, position, sepString, 0, sepStringSize);
                        char[] SPLIT_CHARS = new char[] { ' ', '"', '\'' };
                        string boundary = Encoding.UTF8.GetString(sepString).Trim(SPLIT_CHARS);

                        byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundary);
                        sepStringSize = boundaryBytes.Length;
                        byte[] boundaryDelimiter = new byte[sepStringSize + 2];
                        System.Buffer.BlockCopy(Encoding.UTF8.GetBytes("--"), 0, boundaryDelimiter, 0, 2);
                        System.Buffer.BlockCopy(boundaryBytes, 0, boundaryDelimiter, 2, sepStringSize);

                        // The part search starts after the boundary parameter, so the header block
                        // holding it is never taken for a part.
                        position = Tools.IndexOfSequence(packageBytes, boundaryDelimiter, end) + boundaryDelimiter.Length + 2;
                        int nextPosition = 0;

                        while (position > 0)
                        {

                            // The closing '--delimiter--' also matches, so it ends the final
                            // chunk; the next search starts past it, finds nothing more and ends
                            // the loop.
                            nextPosition = Tools.IndexOfSequence(packageBytes, boundaryDelimiter, position);

                            if (nextPosition == -1)
                                break;

                            byte[] chunk = new byte[nextPosition - position];
                            System.Buffer.BlockCopy(packageBytes, position, chunk, 0, nextPosition - position);

                            sepChunks.Add(chunk);

                            position = Tools.IndexOfSequence(packageBytes, boundaryDelimiter, nextPosition) + boundaryDelimiter.Length + 2;

                        }
                    }
                }
                else
                {
                    sepChunks.Add(packageBytes);
                }
            }

            return sepChunks;
        }

        /// <summary>
        /// Returns the first chunk's text from '&lt;soapenv:Envelope' to the chunk's end, provided
        /// the closing tag also follows. Part headers are skipped by starting the search at the
        /// blank line when the chunk doesn't begin with '&lt;'. Only the literal soapenv prefix is
        /// recognised, so an envelope written with another prefix yields an empty string.
        /// </summary>
        private static string RetrieveSoapEnvelopeFromChunks(string ResponseSoapEnvelopeString, byte[] packageBytes)
        {
            string retVal = string.Empty;
            try
            {
                foreach (byte[] chunk in RetrieveBinarySoapMimeSeparatedChunks(ResponseSoapEnvelopeString, packageBytes))
                {
                    if (chunk != null)
                    {
                        int position = 0;
                        string chunkString = Encoding.UTF8.GetString(chunk);
                        if (!string.IsNullOrEmpty(chunkString))
                        {
                            if (!chunkString.StartsWith("<"))
                            {
                                position = chunkString.IndexOf("\r\n\r\n");
                            }
                            position = chunkString.IndexOf("<soapenv:Envelope", position);
                            if (position >= 0 && chunkString.IndexOf("</soapenv:Envelope>", position) >= 0)
                            {
                                retVal = chunkString.Substring(position);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception eEx)
            {
                throw eEx;
            }
            return retVal;
        }

        /// <summary>
        /// Finds the response chunk whose headers contain 'Content-ID: &lt;cid&gt;'
        /// (case-insensitive) for the cid in the href of the envelope's first Body child, and
        /// returns that whole chunk, headers and trailing CRLF included. No cid or no matching
        /// chunk gives null.
        /// </summary>
        private static byte[] FindAndRemoveIntestazioneFromResponseBinary(string ResponseSoapEnvelopeString, byte[] packageBytes)
        {
            byte[] binaryResponseRetVal = null;

            if (packageBytes != null)
            {
                string resSoapBoundaryString = FindSoapResponseBoundaryString(RetrieveSoapEnvelopeFromChunks(ResponseSoapEnvelopeString, packageBytes));

                if (!string.IsNullOrEmpty(resSoapBoundaryString))
                {
                    IEnumerable<byte[]> sepChunks = RetrieveBinarySoapMimeSeparatedChunks(ResponseSoapEnvelopeString, packageBytes);

                    foreach (var sepItemBinary in sepChunks)
                    {
                        string sepItemString = Encoding.UTF8.GetString(sepItemBinary);

                        string sepItemStringSearchPattern = "Content-ID: <" + resSoapBoundaryString + ">";

                        if (sepItemString.IndexOf(sepItemStringSearchPattern, StringComparison.OrdinalIgnoreCase) > -1)
                        {
                            binaryResponseRetVal = sepItemBinary;
                            break;
                        }
                    }
                }
            }
            return binaryResponseRetVal;
        }

        /// <summary>
        /// Reads the href of the first child of the SOAP 1.2 Body, drops the cid: scheme and
        /// URL-decodes the rest; for example, 'cid:part1%40host' gives 'part1@host'. A missing Body
        /// child or href gives an empty string.
        /// </summary>
        private static string FindSoapResponseBoundaryString(string ResponseSoapEnvelopeString)
        {
            string cid = string.Empty;
            string retVal = string.Empty;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(ResponseSoapEnvelopeString);
            
            XmlNamespaceManager nspm = new XmlNamespaceManager(xmlDoc.NameTable);
            nspm.AddNamespace("SOAP", "http://www.w3.org/2003/05/soap-envelope");
            nspm.AddNamespace("xop", "http://www.w3.org/2004/08/xop/include");

            XmlNode resTag = xmlDoc.SelectSingleNode("SOAP:Envelope/SOAP:Body/*", nspm);

            if (resTag != null)
            {
                cid = resTag.Attributes["href"]?.Value;
                if (!string.IsNullOrEmpty(cid))
                {
                    if (cid.IndexOf("cid:") > -1)
                    {
                        cid = cid.Substring("cid:".Length);
                    }
                    retVal = cid;
                }
            }

            retVal = HttpUtility.UrlDecode(retVal);
            return retVal;
        }

        /// <summary>
        /// Returns the bytes before the first blank line, which is the part's header block, or null
        /// when the data has no blank line.
        /// </summary>
        private static byte[] RetrieveMimeHeaderBytes(byte[] packageBytes)
        {
            byte[] headerBytes = null;
            int position = Tools.IndexOfSequence(packageBytes, Encoding.UTF8.GetBytes("\r\n\r\n"));
            if (position > -1)
            {
                headerBytes = new byte[position];
                System.Buffer.BlockCopy(packageBytes, 0, headerBytes, 0, position);
            }
            return headerBytes;
        }

        /// <summary>
        /// Returns everything after the first blank line, which is the part content, or null when
        /// there is none; for a chunk from the splitter, this still ends with the CRLF that
        /// preceded the next delimiter.
        /// </summary>
        private static byte[] RetrieveBase64BinaryContentFromSoapMimeData(byte[] packageBytes)
        {
            byte[] binaryAttach = null;
            int position = Tools.IndexOfSequence(packageBytes, Encoding.UTF8.GetBytes("\r\n\r\n"));
            if (position > -1)
            {
                int startPos = position + Encoding.UTF8.GetBytes("\r\n\r\n").Length;
                int size = packageBytes.Length - startPos;
                binaryAttach = new byte[size];
                System.Buffer.BlockCopy(packageBytes, startPos, binaryAttach, 0, size);
            }

            return binaryAttach;
        }


        /// <summary>
        /// Lists header names in order from the header block. The split is on CR and LF as separate
        /// characters with empty entries removed, so each CRLF-ended line appears once. Every line
        /// must contain a colon, and the name is the text before the first one: 'Content-ID:
        /// &lt;x&gt;' gives Content-ID. The data must contain a blank line, since a null header
        /// block can't be decoded.
        /// </summary>
        private static List<string> RetrieveContentHeaderNames(byte[] packageBytes)
        {
            List<string> headerNames = new List<string>();
            string headerName = string.Empty;
            byte[] headerBytes = RetrieveMimeHeaderBytes(packageBytes);

            foreach (string line in Encoding.UTF8.GetString(headerBytes).Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                headerName = line.Substring(0, line.IndexOf(":"));
                headerNames.Add(headerName);
            }
            return headerNames;
        }


        /// <summary>
        /// Returns the trimmed value of the first header whose name matches case-insensitively, up
        /// to the end of its line; for 'Content-Transfer-Encoding: binary' it gives 'binary'. The
        /// offset adds the name's UTF-8 byte length to a character index, and the two agree for
        /// ASCII header names.
        /// </summary>
        private static string RetrieveContentValueFromHeader(byte[] packageBytes, string contentItem)
        {

            string retVal = string.Empty;
            byte[] headerBytes = RetrieveMimeHeaderBytes(packageBytes);
            string header = Encoding.UTF8.GetString(headerBytes);

            int startPos = header.IndexOf(contentItem + ":", StringComparison.CurrentCultureIgnoreCase) + Encoding.UTF8.GetBytes(contentItem + ":").Length;

            if (startPos > -1)
            {
                int endPos = header.IndexOf("\r\n", startPos);
                endPos = endPos > -1 ? endPos : header.Length;

                if (endPos > 0)
                {
                    retVal = header.Substring(startPos, endPos - startPos).Trim();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Builds a text MIME document with one part: an outer Content-Type line with a random
        /// 32-hex-digit boundary, then a part with the given Content-ID, an attachment disposition
        /// with a random file name, the given Content-Location, the content and the closing
        /// delimiter. The extension comes from contentId: blank gives .bin, 'application/pdf' in
        /// any case gives .pdf, anything containing lowercase 'xml' gives .xml, 'p7m' ignoring dots
        /// and case gives .p7m, and anything else gives .dat. For example, '.P7M' gives .p7m and
        /// '&lt;abc&gt;' gives .dat.
        /// </summary>
        private string BuildMimeAttachmentPart(string contentId, string contentReference, string content)
        {
            string boundary = System.Guid.NewGuid().ToString().Replace("-", "");
            string extension = string.IsNullOrWhiteSpace(contentId) ? ".bin"
                : contentId.Equals("application/pdf", StringComparison.CurrentCultureIgnoreCase) ? ".pdf"
                : contentId.Contains("xml") ? ".xml"
                : contentId.Replace(".", "").Equals("p7m", StringComparison.CurrentCultureIgnoreCase) ? ".p7m"
                : ".dat";
            string fileName = System.Guid.NewGuid().ToString().Replace("-", "") + extension;

            return "Content-Type: multipart/related; boundary=\"" + boundary + "\"" + CRLF + CRLF +
                "--" + boundary + CRLF +
                "Content-ID: " + contentId + CRLF +
                "Content-Disposition: attachment; filename=\"" + fileName + "\"" + CRLF +
                "Content-Location: " + contentReference + CRLF + CRLF +
                content + CRLF +
                "--" + boundary + "--";
        }
    }
}
