/*
 * Requests SAML security tokens and sends SOAP messages through gateway client types, optionally
 * through a proxy. A client certificate is chosen either by a serial number stored in a local file
 * or through an interactive selection dialog, and it is fetched again for each token request and
 * each send. A token request fills an authentication data object from its arguments and default
 * constants, stamps it with a time taken from network time servers, and rethrows any failure with
 * a bracketed code. Outgoing messages can carry a token or raw assertion text, which is placed in
 * the WS-Security header of the SOAP envelope before sending. The proxy settings are shared
 * instance state that the token request and the first five send methods copy onto their gateway
 * client whenever a proxy server is set.
 */
using System;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Web.Services.Protocols;
using System.Collections.Generic;

namespace Utility.SoapClient
{
    /// <summary>
    /// Holds fixed SAML registration constants next to per-instance settings fields. Nothing in
    /// this class reads or checks the fields itself.
    /// </summary>
    public class SamlRegValues
    {
        public const string APPLICATION_ID = "2.16.840.1.113883.2.9.2.50.4.5.0010";
        public const string REQUEST_CONTEXT_MMG = "C.1.1";
        public const string REQUEST_CONTEXT_UTAP = "C.1.2";
        public const string REQUEST_CONTEXT_CUP = "C.6.1";
        public const string SP_NAME_QUALIFIER = "Ambilatorio MMG";
        public const string AUDIENCE_RESTRICTION = "http://X-ServiceProvider";
        public const string USER_CLIENT_AUTHENTICATION = "A.1";
        /// <summary>
        /// Default token lifetime in minutes. GetSamlAssertion uses it whenever its validMinutes
        /// argument is 0.
        /// </summary>
        public const int AUTHENTICATION_VALID_MINUTES = 240;
        /// <summary>
        /// Starts at 0, the value that GetSamlAssertion treats as a request for the 240-minute
        /// default.
        /// </summary>
        public int AuthenticationValidMinutes = 0;
        public string ApplicationId;
        public X509Certificate2 Certificate;
        public string Nonce;
        public string RequestContext;
        public string RequestContextUtap;
        public string SecurityUrl;
        public string SPNameQualifier;
        public string Url;
        public string UserClientAuthentication;
        public bool UseSAMLAuth;
        public bool UseTestValues;
        public string TestIssuer;
        public string TestPatientId;
        public string TestSubject;
        public string TestAudienceRestriction;
    }

    public class SoapClient
    {
        /// <summary>
        /// The proxy settings are read by the token request and the first five send methods. They
        /// are applied only when ProxyServer is non-empty, and then the username and password are
        /// copied along with it, even if they are null.
        /// </summary>
        public string ProxyServer
        {
            get { return _proxyServer; }
            set { _proxyServer = value; }
        }
        private string _proxyServer;
        public string ProxyUsername
        {
            get { return _proxyUsername; }
            set { _proxyUsername = value; }
        }
        private string _proxyUsername;
        public string ProxyPassword
        {
            get { return _proxyPassword; }
            set { _proxyPassword = value; }
        }
        private string _proxyPassword;
        //  ---------------------------------------------------- get_x509_certificate
        public X509Certificate2 get_x509_certificate()
        {
            string serialNumber = string.Empty;
            // Picks the client certificate. If the serial-number file is missing, the user selects
            // one in a dialog. Otherwise the certificate is looked up by the text of that file.
            // The path is relative, so it is resolved against the process's current working
            // directory.
            FileInfo fi = new FileInfo("PDS\\DOGE\\_aut.tmp");
            X509Certificate2 x509Cert = null;
            if (!fi.Exists)
            {
                // Returns straight away, so the file-reading branch below runs only when the file
                // exists.
                x509Cert = CertificateManager.GetCertificateWithGui(enTipoCertificato.Autenticazione);
                return x509Cert;
            }
            try
            {
                // A failed read is swallowed here, so serialNumber keeps its initial value and the
                // lookup below still runs.
                serialNumber = File.ReadAllText("PDS\\DOGE\\_aut.tmp");
            }
            catch (Exception) { }
            if (serialNumber != null)
                x509Cert = CertificateManager.GetCertificateWithSerialNumber(serialNumber);
            else
                x509Cert = CertificateManager.GetCertificateWithGui(enTipoCertificato.Autenticazione);
            return x509Cert;
        }
        //  -------------------------------------------------------- GetSamlAssertion
        public SoapSecurityToken GetSamlAssertion(string requestContext, string url, string securityUrl, string username, string password, X509Certificate2 certificateFile, string nonce, string applicationId, string cfUtente, string userClientAuthentication, 
            string sPNameQualifier, string sPProvidedID, string cfResponsabile, string issuer, string patientId, string subject, string audienceRestriction, int validMinutes)
        {
            // Builds the gateway configuration and the authentication data, then asks the gateway
            // for a SAML 2.0 assertion. The body always uses SOAP 1.1, while the send methods use
            // SOAP 1.2.
            WebServiceConfig config = new WebServiceConfig();
            config.WSUrl = url;
            config.SecurityUrl = securityUrl;
            config.SecurityVersion = SoapVersion.SOAP11;
            AuthenticationData authData = new AuthenticationData();
            if (string.IsNullOrEmpty(nonce))
                nonce = DateTime.Now.Ticks.ToString();
            authData.Nonce = nonce;
            authData.ApplicationId = applicationId;
            authData.UserClientAuthentication = userClientAuthentication;
            authData.SPNameQualifier = sPNameQualifier;
            authData.SPProvidedID = sPProvidedID;
            // Issuer defaults to cfResponsabile, and a non-empty issuer argument overrides it.
            // Subject and AudienceRestriction below follow the same pattern of a default replaced
            // by a non-empty override.
            authData.Issuer = cfResponsabile;
            if (!string.IsNullOrEmpty(issuer))
                authData.Issuer = issuer;
            if (!string.IsNullOrEmpty(patientId))
                authData.PatientId = patientId;
            authData.Subject = cfUtente;
            if (!string.IsNullOrEmpty(subject))
                authData.Subject = subject;
            authData.AudienceRestriction = SamlRegValues.AUDIENCE_RESTRICTION;
            if (!string.IsNullOrEmpty(audienceRestriction))
                authData.AudienceRestriction = audienceRestriction;
            authData.RequestContext = requestContext;
            // A validMinutes of 0 keeps the 240-minute default, while any other value, including a
            // negative one, is passed through. For example, 0 gives 240 and 60 gives 60.
            authData.ValidMinutes = SamlRegValues.AUTHENTICATION_VALID_MINUTES;
            if (validMinutes != 0)
                authData.ValidMinutes = validMinutes;
            SoapSecurityToken SamlAssertion = null;
            try
            {
                // Two certificates are in play. The one found by get_x509_certificate becomes the
                // client certificate, and certificateFile is handed separately to the
                // authentication call.
                X509Certificate2 x509_cert = get_x509_certificate();
                SamlGatewayClient samlclient = new SamlGatewayClient(config);
                samlclient.ClientCertificate = x509_cert;
                if (!string.IsNullOrEmpty(_proxyServer))
                {
                    samlclient.ProxyServer = _proxyServer;
                    samlclient.ProxyUsername = _proxyUsername;
                    samlclient.ProxyPassword = _proxyPassword;
                }
                // The server time comes from network time, with local UTC as the fallback. It is
                // passed to the gateway so the assertion is timestamped independently of the local
                // clock.
                DateTime serverTime = time_sync2(); 
                string samlToSend = string.Empty;
                string SoapBody = string.Empty;
                // The outgoing SAML text and the SOAP body are returned through out parameters,
                // but this method discards them.
                SamlAssertion = samlclient.AuthenticateAndGetAssertion(certificateFile, username, password, authData, SAMLVersion.SAML20, serverTime, out samlToSend, out SoapBody);
            }
            catch (SoapClientException ex)
            {
                // Each failure is rethrown as a plain Exception whose message starts with a code.
                // A gateway error uses its own Code, and for example a SoapException with the
                // message "timeout" becomes "[SOAP_1] timeout". Only the message text is carried
                // into the new exception.
                throw new Exception("[" + ex.Code + "] " + ex.Message);
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                throw new Exception("[SOAP_1] " + ex.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("[MW_1] " + ex.Message);
            }
            return SamlAssertion;
        }
        //  ------------------------------------------------------------ Time Sync(2)
        public static DateTime time_sync2()
        {
            // Tries the time servers in list order and stops at the first one whose Connect call
            // does not throw. If every server fails, it returns the local DateTime.UtcNow.
            List<string> LstSite = new List<string>(); ;
            LstSite.Add("ntp1.inrim.it");
            LstSite.Add("ntp2.inrim.it");
            LstSite.Add("193.204.114.232");
            LstSite.Add("193.204.114.233");
            NTPClient ntpClient = null;
            foreach (string site in LstSite)
            {
                try
                {
                    //Create a new instance of the NTPClient type passing the host name as an argument
                    ntpClient = new NTPClient(site);
                    //Call the connect method, the server's transmit time is read from the NTP server
                    ntpClient.Connect(false);
                }
                catch (Exception)
                {
                    // Clearing the client marks this server as failed, so the loop moves on to the
                    // next entry.
                    ntpClient = null;
                }
                if (ntpClient != null) { break; }
            }
            return ntpClient == null ? DateTime.UtcNow : ntpClient.TransmitTimestamp.ToUniversalTime();
        }
        //  ------------------------------------------------------ InsertAuthentication
        public string InsertAuthentication(string soapMessage, string authentication)
        {
            // Picks the envelope namespace by looking for the SOAP 1.1 or SOAP 1.2 URI preceded by
            // a double quote. Only a double-quoted namespace declaration is detected this way.
            string ns = "";
            if (soapMessage.Contains("\"http://schemas.xmlsoap.org/soap/envelope/"))
            {
                ns = "http://schemas.xmlsoap.org/soap/envelope/";
            }
            else if (soapMessage.Contains("\"http://www.w3.org/2003/05/soap-envelope"))
            {
                ns = "http://www.w3.org/2003/05/soap-envelope";
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(soapMessage);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(document.NameTable);
            xmlns.AddNamespace("soap", ns);
            xmlns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            XmlNode envelope = document.SelectSingleNode("//soap:Envelope", xmlns);
            // Without a matching Envelope element the message cannot be changed, so the method
            // throws instead of returning the input unchanged.
            if (envelope == null)
                throw new Exception("Non esiste l'header del messaggio soap");
            XmlNode header = envelope.SelectSingleNode("soap:Header", xmlns);
            if (header == null)
            {
                // A missing Header is put first in the envelope, before Body.
                header = document.CreateElement("soap:Header", ns);
                envelope.PrependChild(header);
            }
            // An existing Security element is reused, so repeated calls do not add a second one.
            // Setting its InnerText below replaces any children it already has.
            XmlNode secNode = header.SelectSingleNode("wsse:Security", xmlns);
            if (secNode == null)
            {
                secNode = document.CreateElement("wsse:Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                header.AppendChild(secNode);
            }
            // A marker is written as text and then swapped for the authentication string in the
            // serialized XML. This way the assertion goes in as raw markup instead of being
            // escaped as element text.
            secNode.InnerText = "[PLACEHOLDER_SECURITY]";
            string soapXml = document.InnerXml;
            soapXml = soapXml.Replace("[PLACEHOLDER_SECURITY]", authentication);
            return soapXml;
        }
        //  ------------------------------------------------------------ SendSoapMessage
        public string SendSoapMessage(string url, string action, string message, SoapSecurityToken SecToken, int timeout, out byte[] binaryAttach)
        {
            // Inserts the token's assertion into the header, then sends the message as SOAP 1.2
            // with the token and the chosen certificate. Any binary attachment of the response
            // comes back through binaryAttach.
            BaseGatewayClient bgclient = new BaseGatewayClient();
            X509Certificate2 x509_cert = get_x509_certificate();
            if (!string.IsNullOrEmpty(_proxyServer))
            {
                bgclient.ProxyServer = _proxyServer;
                bgclient.ProxyUsername = _proxyUsername;
                bgclient.ProxyPassword = _proxyPassword;
            }
            string soapToSend = string.Empty;
            message = InsertAuthentication(message, SecToken.Assertion);
            return bgclient.SendSoapMessage(message, action, url, SoapVersion.SOAP12, timeout, SecToken, null, x509_cert, out soapToSend, out binaryAttach);
        }
        //  ------------------------------------------------------------ SendSoapMessage
        public string SendSoapMessage(string url, string action, string message, SoapSecurityToken SecToken, int timeout, out string response)
        {
            // Also inserts the token's assertion into the header, but passes no token object to
            // the gateway. The response text comes back through the response out parameter.
            BaseGatewayClient bgclient = new BaseGatewayClient();
            X509Certificate2 x509_cert = get_x509_certificate();
            if (!string.IsNullOrEmpty(_proxyServer))
            {
                bgclient.ProxyServer = _proxyServer;
                bgclient.ProxyUsername = _proxyUsername;
                bgclient.ProxyPassword = _proxyPassword;
            }
            message = InsertAuthentication(message, SecToken.Assertion);
            return bgclient.SendSoapMessage(message, action, url, SoapVersion.SOAP12, timeout, null, null, x509_cert, out response);
        }
        //  ------------------------------------------------------------ SendSoapMessage
        public string SendSoapMessage(string url, string action, string message, string assertion, int timeout, out byte[] binaryAttach)
        {
            // Works like the token overload, but takes the assertion as a ready-made string that
            // is placed into the Security header.
            BaseGatewayClient bgclient = new BaseGatewayClient();
            X509Certificate2 x509_cert = get_x509_certificate();
            if (!string.IsNullOrEmpty(_proxyServer))
            {
                bgclient.ProxyServer = _proxyServer;
                bgclient.ProxyUsername = _proxyUsername;
                bgclient.ProxyPassword = _proxyPassword;
            }
            string soapToSend = string.Empty;
            message = InsertAuthentication(message, assertion);
            return bgclient.SendSoapMessage(message, action, url, SoapVersion.SOAP12, timeout, null, null, x509_cert, out soapToSend, out binaryAttach);
        }
        //  ------------------------------------------------------------ SendSoapMessage
        public string SendSoapMessage(string url, string action, string message, int timeout, out byte[] binaryAttach)
        {
            // Sends the message exactly as given, with no header insertion, using the current
            // certificate, the proxy settings and SOAP 1.2.
            BaseGatewayClient bgclient = new BaseGatewayClient();
            X509Certificate2 x509_cert = get_x509_certificate();
            if (!string.IsNullOrEmpty(_proxyServer))
            {
                bgclient.ProxyServer = _proxyServer;
                bgclient.ProxyUsername = _proxyUsername;
                bgclient.ProxyPassword = _proxyPassword;
            }
            string soapToSend = string.Empty;
            return bgclient.SendSoapMessage(message, action, url, SoapVersion.SOAP12, timeout, null, null, x509_cert, out soapToSend, out binaryAttach);
        }
        //  ------------------------------------------------------------ SendSoapMessage
        public string SendSoapMessage(string url, string action, string message, int timeout, out List<string> RespContent)
        {
            // Also sends the message without header insertion, returning the response content as a
            // list of strings instead of binary data.
            BaseGatewayClient bgclient = new BaseGatewayClient();
            X509Certificate2 x509_cert = get_x509_certificate();
            if (!string.IsNullOrEmpty(_proxyServer))
            {
                bgclient.ProxyServer = _proxyServer;
                bgclient.ProxyUsername = _proxyUsername;
                bgclient.ProxyPassword = _proxyPassword;
            }
            string soapToSend = string.Empty;
            return bgclient.SendSoapMessage(message, action, url, SoapVersion.SOAP12, timeout, null, null, x509_cert, out soapToSend, out RespContent);
        }
        //  ------------------------------------------------------------ SendSoapMessage
        public String SendSoapMessage(string message, string action, string uri, SoapVersion Vers, Int32 TOut, SoapSecurityToken SecToken, Byte[] soapAttachment, X509Certificate2 certificate, out String SoapToSend)
        {
            // Passes everything straight to a new gateway client. The caller chooses the SOAP
            // version, token, attachment and certificate, and no proxy settings are applied.
            BaseGatewayClient bgclient = new BaseGatewayClient();
            return bgclient.SendSoapMessage(message, action, uri, Vers, TOut, SecToken, soapAttachment, certificate, out SoapToSend);
        }
    }
}
