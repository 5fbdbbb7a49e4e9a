/*
 * Builds SOAP 1.2 requests from fixed XML templates, either to obtain a SAML 2.0 assertion or to
 * change a user's password. It sends them through the inherited SendSoapMessage and parses the
 * replies. Each public method loads its template and fills the empty elements by XPath with a
 * fresh request GUID, a nonce, a timestamp and RSA-encrypted credentials. It then serializes the
 * document, logs it when gate debugging is on, and sends it with endpoint settings from the
 * WebServiceConfig kept since construction. The authentication parser turns a successful reply
 * into a SoapSecurityToken; the password parser only looks for a fault or an expiration date.
 */
using System;
using System.Text;
using System.Web.Services;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Utility.SoapClient
{
    public class SamlGatewayClient : BaseGatewayClient
    {
        /// <summary>
        /// The quoted colons are written literally whatever the current culture's time separator
        /// is, and T and Z are not custom specifiers, so both are copied as text. A time of
        /// 09:05:07 becomes T09:05:07Z. No UTC conversion happens, so callers must pass times that
        /// are already UTC for the Z to hold.
        /// </summary>
        private const string UTCDATETIMEFORMATTEMPLATE = "yyyy-MM-ddTHH':'mm':'ssZ";


        /// <summary>
        /// Set once in the constructor; supplies SecurityUrl, SecurityVersion, SecurityTimeout and,
        /// for password updates, SecurityToken to every SendSoapMessage call.
        /// </summary>
        private WebServiceConfig config;
        /// <summary>
        /// Public and settable after construction; handed unchanged to SendSoapMessage on both
        /// calls, and null is passed if it was never set. It is separate from the certificate whose
        /// public key encrypts passwords.
        /// </summary>
        public X509Certificate2 ClientCertificate;

        /// <summary>
        /// Stores the configuration only; no request is made until a public method is called.
        /// </summary>
        public SamlGatewayClient(WebServiceConfig Conf)
        {
            config = Conf;
        }

        /// <summary>
        /// Metodo che illustra il mecchanismo di autenticazione mediante utilizzo del servizio SAML del Veneto
        /// </summary>        
        public SoapSecurityToken AuthenticateAndGetAssertion(
            X509Certificate2 Certificate,
            string Username,
            string Password,
            AuthenticationData authData,
            SAMLVersion Version,
            DateTime Created,
            out string RequestMessage,
            out string ResponseMessage
        )
        {
            // ParseReturnToken either returns a token or throws, so when the method returns
            // normally this is never null.
            SoapSecurityToken ret = null;
            ResponseMessage = string.Empty;//if I used catch I has to use this


            // Both credentials must be non-empty, and the check runs before any certificate,
            // template or network work. A null or empty value throws at once.
            if (
                string.IsNullOrEmpty(Username)
                || string.IsNullOrEmpty(Password)
            )
            {
                throw new Exception("SAMLIssue: credenziali insufficienti, impossibile effettuare la richiesta del token SAML!");
            }


            try
            {
                // Only the public key is used, so Certificate needs no private key. The cast
                // requires an RSA key exposed as RSACryptoServiceProvider, and any other key type
                // fails here.
                var rsa = (RSACryptoServiceProvider)Certificate.PublicKey.Key;
                string cMessage = InternalLoadAuthenticateAndGetAssertionMessage();
                // One GUID ties the request together: it appears as urn:uuid:<guid> in
                // wsa:MessageID and as msgId_<guid> in the AuthnRequest ID attribute.
                string sRequestId = System.Guid.NewGuid().ToString();

                #region gestione authData =============================================
                string sNonce = authData.Nonce; //puà essere null in questo caso se lo genera lage
                // The fallback nonce is the current local time in ticks, written as a decimal
                // digit string.
                if (string.IsNullOrEmpty(sNonce))
                    sNonce = System.DateTime.Now.Ticks.ToString();


                // Expiry is Created plus authData.ValidMinutes. For example, a Created time of
                // 10:00 with ValidMinutes set to 30 gives 10:30, which becomes NotOnOrAfter.
                DateTime dtExpired = Created.AddMinutes(authData.ValidMinutes);

                // The same sCreated string is reused for utp:Created, IssueInstant and NotBefore,
                // and it is also part of the encrypted password text, so all of them agree.
                string sCreated = Created.ToString(UTCDATETIMEFORMATTEMPLATE);
                string sExpires = dtExpired.ToString(UTCDATETIMEFORMATTEMPLATE);
                /*******************************************************************/
                /* Creo l'hash della password e la cifro con la chiave pubblica    */
                /*******************************************************************/

                String hashedPassword = sNonce + sCreated+ Password;

                // The plaintext is nonce, then timestamp, then password, in UTF-8. With PKCS#1
                // v1.5 padding and a 2048-bit key, at most 245 bytes can be encrypted. A longer
                // concatenation makes Encrypt throw.
                byte[] bclearPassword = System.Text.Encoding.UTF8.GetBytes(hashedPassword);

                // Despite its name, hashedPassword now holds the Base64 of the RSA-encrypted
                // concatenation; no hash function is applied.
                hashedPassword = this.EncryptBase64(rsa, bclearPassword);


                #endregion


                #region importa SOAP request template, popola i campi e genera un messaggio in raw xml===============

                XmlDocument xmlDocRequest = new XmlDocument();

                //Load the Request SOAP XML String into the Xml Doc
                xmlDocRequest.LoadXml(cMessage);

                //Create a NameSpace to get the specific element that is look for:
                XmlNamespaceManager manager = new XmlNamespaceManager(xmlDocRequest.NameTable);
                // These prefixes exist only for the XPath queries below. They match the template's
                // elements by namespace URI, so unprefixed elements in the template that declare a
                // default namespace are still found through samas.
                manager.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                manager.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
                manager.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                manager.AddNamespace("utp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");

                manager.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
                manager.AddNamespace("samas", "urn:oasis:names:tc:SAML:2.0:assertion");

                // Each SelectSingleNode assumes the node exists in the template from
                // InternalLoadAuthenticateAndGetAssertionMessage. Renaming an element there
                // without changing this path would make the lookup return null and throw.
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Header/wsa:MessageID", manager).InnerText = "urn:uuid:" + sRequestId;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Username", manager).InnerText = Username;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", manager).InnerText = hashedPassword;
                // The template leaves Type empty; it is overwritten here so the service knows the
                // password element carries encrypted text.
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", manager).Attributes["Type"].Value = "rve:PasswordEncrypted";
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Nonce", manager).InnerText = sNonce;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/utp:Created", manager).InnerText = sCreated;

                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest", manager).Attributes["ID"].Value = "msgId_" + sRequestId;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest", manager).Attributes["IssueInstant"].Value = sCreated;

                // Issuer, the attribute values and the NameID attributes are copied from authData
                // as given, with no empty check.
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Issuer", manager).InnerText = authData.Issuer;

                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='UserClientAuthentication']/samas:AttributeValue", manager).InnerText = authData.UserClientAuthentication;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='ApplicationID']/samas:AttributeValue", manager).InnerText = authData.ApplicationId;


                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='RequestContext']/samas:AttributeValue", manager).InnerText = authData.RequestContext;

                // PatientID is optional. When it is empty, the template's empty AttributeValue is
                // still sent.
                if (!string.IsNullOrEmpty(authData.PatientId))
                {
                    xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samlp:Extensions/samas:AttributeStatement/samas:Attribute[@Name='PatientID']/samas:AttributeValue", manager).InnerText = authData.PatientId;
                }



                // The same node is looked up three times; any change to this path must be made in
                // all three lines.
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Subject/samas:NameID", manager).InnerText = authData.Subject;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Subject/samas:NameID", manager).Attributes["SPNameQualifier"].Value = authData.SPNameQualifier;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Subject/samas:NameID", manager).Attributes["SPProvidedID"].Value = authData.SPProvidedID;


                // NotBefore and NotOnOrAfter frame the requested validity window between Created
                // and the computed expiry.
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Conditions", manager).Attributes["NotBefore"].Value = sCreated;
                xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Conditions", manager).Attributes["NotOnOrAfter"].Value = sExpires;

                // When no audience is supplied, the template's default Audience text stays in the
                // request.
                if (!string.IsNullOrEmpty(authData.AudienceRestriction))
                    xmlDocRequest.SelectSingleNode("//soap:Envelope/soap:Body/samlp:AuthnRequest/samas:Conditions/samas:AudienceRestriction/samas:Audience", manager).InnerText = authData.AudienceRestriction;

                // LoadXml drops the template's line breaks because whitespace is not preserved by
                // default, so the string sent here is compact. The template has no XML
                // declaration, so none is sent.
                cMessage = xmlDocRequest.InnerXml;

                // The logged request contains the encrypted password only, never the plain one.
                if (Tools.IsGateDebugging())
                {
                    Tools.LogRequest(cMessage, "VENETO", "XML_SAML_ASSERTION", true, ".xml");
                }

                // No security token is passed for authentication, unlike UpdatePassword.
                // RequestMessage is assigned by SendSoapMessage through its out parameter.
                ResponseMessage = this.SendSoapMessage(cMessage, "urn:rve:AuthenticateAndGetAssertion",
                    config.SecurityUrl, config.SecurityVersion, config.SecurityTimeout, null,
                    null, this.ClientCertificate, out RequestMessage);

                if (Tools.IsGateDebugging())
                {
                    Tools.LogResponse(ResponseMessage, "VENETO", "XML_SAML_ASSERTION", true, ".xml");
                }

                #endregion

                try
                {
                    ret = this.ParseReturnToken(ResponseMessage);
                }
                catch (System.Web.Services.Protocols.SoapException sex)
                {
                    throw sex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            catch(System.Web.Services.Protocols.SoapException soapex)
            {
                throw soapex;
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// Runs ParseFaultException from the base class first, then checks for a SOAP fault, then
        /// reads the SAML status. Only a Success status yields a token.
        /// </summary>
        private SoapSecurityToken ParseReturnToken(string xmlmessage)
        {
            var doc = new XmlDocument();

            doc.LoadXml(xmlmessage);

            ParseFaultException(doc);

            var manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            manager.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
            manager.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            manager.AddNamespace("utp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");


            manager.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
            manager.AddNamespace("samas", "urn:oasis:names:tc:SAML:2.0:assertion");

            manager.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            // The fault detail's Description and ErrorCode live in this namespace.
            manager.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");

            // If a soap:Fault is present at this point, its detail is turned into a
            // SoapClientException carrying the service's error code and description.
            var fault = doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault", manager);

            if (fault != null)
            {
                string faultmessage = "";
                string faultcode = "";
                // With whitespace not preserved, ChildNodes[0] is the first element inside Detail.
                // Description and ErrorCode are expected directly under it.
                var faultDetail = fault.SelectSingleNode("soap:Detail", manager).ChildNodes[0];

                faultmessage = faultDetail.SelectSingleNode("wsrf-bf:Description", manager).InnerText;
                faultcode = faultDetail.SelectSingleNode("wsrf-bf:ErrorCode", manager).InnerText;

                throw new SoapClientException(faultcode, faultmessage);
            }

            var statusNode = doc.SelectSingleNode("//soap:Envelope/soap:Body/samlp:Response/samlp:Status", manager);

            string status = statusNode.SelectSingleNode("samlp:StatusCode", manager).Attributes["Value"].Value;
            // Ordinal, case-sensitive comparison with the literal first. Any other status code,
            // including a well-formed non-success, goes to the else branch.
            if ("urn:oasis:names:tc:SAML:2.0:status:Success".Equals(status))
            {
                var assertion = doc.SelectSingleNode("//soap:Envelope/soap:Body/samlp:Response/samas:Assertion", manager);
                var token = new SoapSecurityToken();
                // The assertion's Conditions window becomes the token's Created and Expires.
                string cCreated = assertion.SelectSingleNode("samas:Conditions", manager).Attributes["NotBefore"].Value;
                string cExpires = assertion.SelectSingleNode("samas:Conditions", manager).Attributes["NotOnOrAfter"].Value;
                // Any xs:dateTime form is read, with or without fractional seconds or an offset,
                // and given as local time. If parsing fails, the empty catch leaves
                // Created/Expires at their defaults.
                try
                {
                    token.Created = XmlConvert.ToDateTime(cCreated, XmlDateTimeSerializationMode.Local);
                    token.Expires = XmlConvert.ToDateTime(cExpires, XmlDateTimeSerializationMode.Local);
                }
                catch (Exception)
                {

                }
                token.Username = assertion.SelectSingleNode("samas:Subject/samas:NameID", manager).InnerText;
                // Fixed marker value; it is not read from the response.
                token.ValueType = "urn:rve:AuthenticateAndGetAssertionResponse";
                // RequestContext is read back from the returned assertion's attributes, not copied
                // from the request.
                token.RequestContext = assertion.SelectSingleNode("samas:AttributeStatement/samas:Attribute[@Name='RequestContext']/samas:AttributeValue", manager).InnerText;

                // The assertion is cut from the raw response text, so it keeps exactly the
                // characters the service sent rather than a re-serialized node. This relies on the
                // literal prefix saml; if the text is absent, IndexOf returns -1 and Substring
                // throws.
                string sAssertion = xmlmessage.Substring(xmlmessage.IndexOf("<saml:Assertion"));
                // Substring up to the first closing tag excludes that tag, so it is appended on
                // the next line. For example, text ending in "…</saml:Assertion>" is cut just
                // before the "<" and then restored.
                sAssertion = sAssertion.Substring(0, sAssertion.IndexOf("</saml:Assertion>"));
                sAssertion += "</saml:Assertion>";
                token.Assertion = sAssertion;
                return token;
            }
            else
            {
                // StatusMessage must exist in a non-success response; its text becomes the
                // exception message.
                var message = statusNode.SelectSingleNode("samlp:StatusMessage", manager).InnerText;
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Base64 encoding only, no encryption.
        /// </summary>
        private string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data, Base64FormattingOptions.None);
        }

        /// <summary>
        /// Encrypt with false selects PKCS#1 v1.5 padding. A 2048-bit key yields 256 cipher bytes,
        /// which Base64 encodes as 344 characters; the None option keeps them on one line with no
        /// breaks.
        /// </summary>
        private string EncryptBase64(RSACryptoServiceProvider rsa, byte[] data)
        {
            var encrypted = rsa.Encrypt(data, false);
            return Convert.ToBase64String(encrypted, Base64FormattingOptions.None);
        }

        /// <summary>
        /// Reads a certificate from a file path and returns its public key as an RSA provider. A
        /// certificate without a private key is enough, and non-RSA keys fail the cast.
        /// </summary>
        private RSACryptoServiceProvider GetCryptoProvider(string certificateFile)
        {
            X509Certificate2 X509Cert = new X509Certificate2(certificateFile);
            return (RSACryptoServiceProvider)X509Cert.PublicKey.Key;
        }

        /// <summary>
        /// Encrypts the old password with a nonce and timestamp exactly as in authentication,
        /// encrypts the new password on its own, and sends both in the WS-Security header. It
        /// returns nothing; success means ParseUpdatePasswordResponse did not throw.
        /// </summary>
        public void UpdatePassword(string CertificateFile, string Username, string Nonce, string OldPassword, string NewPassword, 
            DateTime Created,
            out string RequestMessage, out string ResponseMessage)
        {
            var cMessage = this.InternalLoadUpdatePasswordMessage();
            // Unlike AuthenticateAndGetAssertion, the fallback nonce here is a GUID string.
            if (String.IsNullOrEmpty(Nonce))
                Nonce = Guid.NewGuid().ToString();
            string RequestId = Guid.NewGuid().ToString();
                       
            DateTime dtExpired = Created.AddMinutes(5);
            string sCreated = Created.ToString(UTCDATETIMEFORMATTEMPLATE);
            /*******************************************************************/
            /* Creo l'hash della password e la cifro con la chiave pubblica    */
            /*******************************************************************/
            var rsa = GetCryptoProvider(CertificateFile);

            // The same nonce and sCreated are also written into the header, so the service
            // receives both parts of the encrypted prefix in clear.
            String HashedPassword = Nonce + sCreated +  OldPassword;

            byte[] bclearPassword = System.Text.Encoding.UTF8.GetBytes(HashedPassword);

            HashedPassword = this.EncryptBase64(rsa, bclearPassword);

            /*******************************************************************/
            /* Fine della creazione dell'Hash                                  */
            /*******************************************************************/

            /*******************************************************************/
            /*  Cifra della nuova Password con la chiave pubblica              */
            /*******************************************************************/

            byte[] bclearNewPassword = System.Text.Encoding.UTF8.GetBytes(NewPassword);

            // The new password is encrypted without nonce or timestamp, under the same key. It
            // must fit the same PKCS#1 v1.5 size limit, for example 245 bytes for a 2048-bit key.
            string sEncryptedNewPassword = this.EncryptBase64(rsa, bclearNewPassword);

            /********************************************************************/
            /* Fine della cifra della nuova Password                            */
            /********************************************************************/



            XmlDocument oRequestXMLDoc = new XmlDocument();

            //Load the Request SOAP XML String into the Xml Doc
            oRequestXMLDoc.LoadXml(cMessage);

            //Create a NameSpace to get the specific element that is look for:
            XmlNamespaceManager oNamespace = new XmlNamespaceManager(oRequestXMLDoc.NameTable);
            oNamespace.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            oNamespace.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
            oNamespace.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            oNamespace.AddNamespace("utp", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");

            // rve-h locates NewPassword in the header; rve-b is registered but not queried when
            // building this request.
            oNamespace.AddNamespace("rve-h", "urn:rve:2013:rve-header");
            oNamespace.AddNamespace("rve-b", "urn:rve:2013:rve-body");

            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsa:MessageID", oNamespace).InnerText = "urn:uuid:" + RequestId;
            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Username", oNamespace).InnerText = Username;
            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", oNamespace).InnerText = HashedPassword;
            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Password", oNamespace).Attributes["Type"].Value = "rve:PasswordEncrypted";
            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/wsse:Nonce", oNamespace).InnerText = Nonce;
            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/utp:Created", oNamespace).InnerText = sCreated;
            // NewPassword sits inside UsernameToken in the template, so this path must follow any
            // change to it there.
            oRequestXMLDoc.SelectSingleNode("//soap:Envelope/soap:Header/wsse:Security/wsse:UsernameToken/rve-h:NewPassword", oNamespace).InnerText = sEncryptedNewPassword;

            cMessage = oRequestXMLDoc.InnerXml;

            if (Tools.IsGateDebugging())
            {
                Tools.LogRequest(cMessage, "VENETO", "XML_SAML_UPDATEPWD", true, ".xml");
            }

            // This call passes config.SecurityToken, whereas authentication passes null.
            ResponseMessage = this.SendSoapMessage(cMessage, "urn:rve:UpdatePassword",
               config.SecurityUrl, config.SecurityVersion, config.SecurityTimeout, config.SecurityToken,
               null, this.ClientCertificate, out RequestMessage);

            if (Tools.IsGateDebugging())
            {
                Tools.LogResponse(ResponseMessage, "VENETO", "XML_SAML_UPDATEPWD", true, ".xml");
            }

            // A response that is not well-formed XML makes LoadXml throw before any fault check.
            XmlDocument docResponse = new XmlDocument();
            docResponse.LoadXml(ResponseMessage);
            // parsing errori della richiesta
            this.ParseUpdatePasswordResponse(docResponse);
        }

        /// <summary>
        /// Checks in order: ParseFaultException from the base class, then a FailedAuthentication
        /// fault detail, then an expirationDate element. Only the presence of expirationDate is
        /// checked; its value is never read.
        /// </summary>
        private void ParseUpdatePasswordResponse(XmlDocument xmlDocument)
        {
            ParseFaultException(xmlDocument);

            //Create a NameSpace to get the specific element that is look for:
            XmlNamespaceManager oNamespace = new XmlNamespaceManager(xmlDocument.NameTable);
            oNamespace.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            oNamespace.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
            oNamespace.AddNamespace("rve-b", "urn:rve:2013:rve-body");
            oNamespace.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            oNamespace.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");

            // controllo errori
            var detail = xmlDocument.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault/soap:Detail/wsse:FailedAuthentication", oNamespace);
            // Only faults whose Detail holds wsse:FailedAuthentication are handled here; they
            // become a SoapClientException with the service's code and description.
            if (detail != null)
            {
                string faultmessage = "", faultcode = "";

                faultmessage = detail.SelectSingleNode("wsrf-bf:Description", oNamespace).InnerText;
                faultcode = detail.SelectSingleNode("wsrf-bf:ErrorCode", oNamespace).InnerText;

                throw new SoapClientException(faultcode, faultmessage);
            }
            else // cerca tag expirationDate
            {
                var expirationDate = xmlDocument.SelectSingleNode("//soap:Envelope/soap:Body/rve-b:UpdatePasswordResponse/rve-b:expirationDate", oNamespace);
                // A response with neither that fault nor an expirationDate is treated as a
                // failure, even if it holds some other body.
                if (expirationDate == null)
                    throw new Exception("Data Scadenza Non valida");
            }
        }

        /// <summary>
        /// Returns an XML template. Empty elements are filled by XPath in
        /// UpdatePassword, so element names and prefixes must match those queries.
        /// </summary>
        private String InternalLoadUpdatePasswordMessage()
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.w3.org/2003/05/soap-envelope soap-envelope.xsd\">");
            xml.AppendLine("<soap:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.w3.org/2005/08/addressing ws-addr.xsd\">");
            xml.AppendLine("<wsa:Action>urn:rve:UpdatePasswordRequest</wsa:Action>");
            xml.AppendLine("<wsa:MessageID></wsa:MessageID>");
            xml.AppendLine("<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecuritysecext-1.0.xsd oasis-200401-wss-wssecurity-secext-1.0.xsd\">");
            xml.AppendLine("<wsse:UsernameToken xmlns:utp=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">");
            xml.AppendLine("<wsse:Username></wsse:Username>");
            xml.AppendLine("<wsse:Password Type=\"rve:PasswordEncrypted\"></wsse:Password>");
            xml.AppendLine("<wsse:Nonce></wsse:Nonce>");
            xml.AppendLine("<utp:Created></utp:Created>");
            xml.AppendLine("<rve-h:NewPassword xmlns:rve-h=\"urn:rve:2013:rve-header\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchemainstance\" xsi:schemaLocation=\"urn:rve:2013:rve-header rve-header.xsd\"></rve-h:NewPassword>");
            xml.AppendLine("</wsse:UsernameToken>");
            xml.AppendLine("</wsse:Security>");
            xml.AppendLine("</soap:Header>");
            xml.AppendLine("<soap:Body xmlns:rve-b=\"urn:rve:2013:rve-body\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchemainstance\" xsi:schemaLocation=\"urn:rve:2013:rve-body rve-body.xsd\">");
            xml.AppendLine("<rve-b:UpdatePasswordRequest/>");
            xml.AppendLine("</soap:Body>");
            xml.AppendLine("</soap:Envelope>");

            return xml.ToString();
        }

        /// <summary>
        /// Returns the authentication template with empty ID, IssueInstant, text and attribute
        /// placeholders, all filled by AuthenticateAndGetAssertion. Every element queried there
        /// must stay present here, including the PatientID attribute, even though filling it is
        /// optional.
        /// </summary>
        private String InternalLoadAuthenticateAndGetAssertionMessage()
        {
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<soap:Envelope xsi:schemaLocation=\"http://www.w3.org/2003/05/soap-envelope soap-envelope.xsd\" xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            xml.AppendLine("<soap:Header xsi:schemaLocation=\"http://www.w3.org/2005/08/addressing ws-addr.xsd\" xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">");
            xml.AppendLine("<wsa:Action>urn:rve:AuthenticateAndGetAssertionRequest</wsa:Action>");
            xml.AppendLine("<wsa:MessageID></wsa:MessageID>");
            xml.AppendLine("<wsa:To>http://identityAndAssertionsProvider</wsa:To>");
            xml.AppendLine("<wsse:Security xsi:schemaLocation=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" >");
            xml.AppendLine("<wsse:UsernameToken xmlns:utp=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">");
            xml.AppendLine("<wsse:Username></wsse:Username>");
            // The Type attribute must exist for the later Attributes["Type"] assignment; a missing
            // attribute would make that lookup return null.
            xml.AppendLine("<wsse:Password Type=\"\"></wsse:Password>");
            xml.AppendLine("<wsse:Nonce></wsse:Nonce>");
            xml.AppendLine("<utp:Created></utp:Created>");
            xml.AppendLine("</wsse:UsernameToken>");
            xml.AppendLine("</wsse:Security>");
            xml.AppendLine("</soap:Header>");
            xml.AppendLine("<soap:Body xsi:schemaLocation=\"urn:oasis:names:tc:SAML:2.0:protocol saml-schema-protocol-2.0.xsd\" xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\">");
            xml.AppendLine("<samlp:AuthnRequest ID=\"\" Version=\"2.0\" IssueInstant=\"\">");
            // These assertion elements are unprefixed but declare the SAML assertion namespace as
            // default, which is why the samas XPath prefix finds them.
            xml.AppendLine("<Issuer xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"></Issuer>");
            xml.AppendLine("<samlp:Extensions>");
            xml.AppendLine("<AttributeStatement xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
            xml.AppendLine("<Attribute Name=\"UserClientAuthentication\"><AttributeValue></AttributeValue></Attribute>");
            xml.AppendLine("<Attribute Name=\"ApplicationID\"><AttributeValue></AttributeValue></Attribute>");
            xml.AppendLine("<Attribute Name=\"PatientID\"><AttributeValue></AttributeValue></Attribute>");
            xml.AppendLine("<Attribute Name=\"RequestContext\"><AttributeValue></AttributeValue></Attribute>");
            xml.AppendLine("</AttributeStatement>");
            xml.AppendLine("</samlp:Extensions>");
            xml.AppendLine("<Subject xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
            // Both attributes must exist because AuthenticateAndGetAssertion assigns their Value
            // without creating them.
            xml.AppendLine("<NameID SPNameQualifier=\"\" SPProvidedID=\"\"></NameID>");
            xml.AppendLine("</Subject>");
            xml.AppendLine("<Conditions NotBefore=\"\" NotOnOrAfter=\"\" xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
            // The Audience text here is the default that remains when authData.AudienceRestriction
            // is empty.
            xml.AppendLine("<AudienceRestriction><Audience>http://X-ServiceProvider</Audience></AudienceRestriction>");
            xml.AppendLine("</Conditions>");
            xml.AppendLine("</samlp:AuthnRequest>");
            xml.AppendLine("</soap:Body>");
            xml.AppendLine("</soap:Envelope>");

            return xml.ToString();
        }
    }
}
