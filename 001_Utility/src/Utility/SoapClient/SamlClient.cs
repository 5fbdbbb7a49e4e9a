/*
 * Builds WS-Security SOAP requests from fixed XML templates, sends them through the base client
 * and interprets the replies, for two operations: getting a SAML assertion and changing a
 * password. Each request follows the same path. A template is loaded and its prefixes are bound in
 * an XmlNamespaceManager. Its values are overwritten by XPath, the secret parts are RSA-encrypted
 * with the public key of one certificate, and the envelope is posted with a second certificate
 * through SendSoapMessage. Sign-in runs GetSamlAssertion, then importDispositionEndorsing, then
 * ParseResponse, which turns the reply into a SoapSecurityToken; the password change runs
 * UpdatePassword, then CatchExceptions. The one field this class adds is the endpoint
 * configuration given to the constructor.
 */
using System;
using System.Web.Services.Protocols;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;

using System.Runtime.InteropServices;
using Eu.Teltaza.MilleCommons.Utility;


namespace Utility.SoapClient
{
	/// <summary>
	/// Adds no per-request fields, so every value a request needs comes from the method arguments
	/// or the stored configuration; both public operations report failure only by throwing.
	/// </summary>
	public class SamlClient : Utility.SoapClient.SoapBaseClient
	{
		/// <summary>
		/// Set once in the constructor and read by both senders for the security URL, version and
		/// timeout; UpdatePassword also passes its SecurityToken, which the assertion request
		/// leaves null.
		/// </summary>
		private WebServiceConfig wsSecurityConf;


		
        /// <summary>
        /// The two logging delegates go straight to the base client; the configuration is stored
        /// unchecked, so a null conf fails only at the first send when its properties are read.
        /// </summary>
        public SamlClient(WebServiceConfig conf, LogExFunction delegateLog, LogFileFunction delegateLogFile) : base(delegateLog, delegateLogFile)
        {
            this.wsSecurityConf = conf;

        }


        /// <summary>
        /// Changes a password in one round trip and returns nothing: success means no exception
        /// escaped. The old password proves identity through the encrypted digest in the header,
        /// the new one travels encrypted in the body, and Created is used as given for both the
        /// digest and the Timestamp element.
        /// </summary>
        public void UpdatePassword(X509Certificate2 certificateToEncryptPwd,
                    X509Certificate2 certificateToSendSoap,
                    string Username, string Nonce, string OldPassword, string NewPassword,
                    DateTime Created, string idServiceForLog)
        {
            string resxmlpAssert = string.Empty;
            // A fresh template string is built on every call, so no values carry over between
            // requests.
            string xmlSoapUpdatePassword = get_UpdatePassword_XML();

            // A missing nonce becomes a new GUID in its default 36-character hyphenated form,
            // which then enters the digest below.
            if (string.IsNullOrEmpty(Nonce))
                Nonce = Guid.NewGuid().ToString();
            // One random id per request, used only for the Timestamp element's wsu:Id.
            string IDRandom = Guid.NewGuid().ToString();
            // The validity window is fixed at five minutes here: a Created of 10:00:00 gives an
            // Expires of 10:05:00.
            DateTime exp = Created.AddMinutes(5);
            // T and Z are copied literally, so the value is not converted and Created must already
            // be UTC for the Z to hold; since no culture is passed, the colon is the current
            // culture's time separator. Seven fraction digits make a 28-character string.
            string sCreated = Created.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
            // The cast requires the certificate's public key to be exposed as
            // RSACryptoServiceProvider; any other key type throws InvalidCastException before the
            // request is built.
            RSACryptoServiceProvider RsaKey = (RSACryptoServiceProvider)certificateToEncryptPwd.PublicKey.Key;

            // Nonce, then formatted Created, then old password, joined with no separator; changing
            // the order or either format changes the bytes that get encrypted.
            string hash = Nonce + sCreated + OldPassword;
            byte[] passwordDigest = Encoding.UTF8.GetBytes(hash);
            // Encrypt with false uses PKCS#1 v1.5 padding, which caps the input at the key size in
            // bytes minus 11: with a 2048-bit key that is 245 bytes, so a 36-character GUID and
            // the 28-character timestamp leave 181 UTF-8 bytes for the password before Encrypt
            // throws. The random padding makes the Base64 result differ on every call.
            hash = Convert.ToBase64String(RsaKey.Encrypt(passwordDigest, false));

            // The new password is encrypted on its own under the same size cap, up to 245 UTF-8
            // bytes with a 2048-bit key.
            byte[] newpsw = Encoding.UTF8.GetBytes(NewPassword);
            string newpassword = Convert.ToBase64String(RsaKey.Encrypt(newpsw, false));

            XmlDocument tmp = new XmlDocument();
            // Each XPath below must match: SelectSingleNode returns null for a missing path and
            // the following property access then throws NullReferenceException.
            tmp.LoadXml(xmlSoapUpdatePassword);

            // These prefixes exist only for the XPath queries; they need not match the template's
            // prefixes as long as each maps to the same namespace URI.
            XmlNamespaceManager mgr = new XmlNamespaceManager(tmp.NameTable);
            mgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            mgr.AddNamespace("mdf", "http://mdf.ws.refertobtg.teltaza.eu");
            mgr.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
            mgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            mgr.AddNamespace("wst", "http://schemas.xmlsoap.org/ws/2005/02/trust");
            mgr.AddNamespace("wsa02", "http://www.w3.org/2005/08/addressing");

            //Timestamp
            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/@wsu:Id", mgr).InnerText = "Timestamp-" + IDRandom;

            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Username", mgr).InnerText = Username;

            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Password", mgr).InnerText = hash;
            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Password", mgr).Attributes["Type"].Value = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

            //nonce
            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Nonce", mgr).InnerText = Nonce;

            //created form
            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/wsu:Created", mgr).InnerText = sCreated;
            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/wsu:Expires", mgr).InnerText = exp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");

            // The encrypted new password goes in the body, not in the header.
            tmp.SelectSingleNode("soapenv:Envelope/soapenv:Body/mdf:updatePassword/password", mgr).InnerText = newpassword;

            // PreserveWhitespace was left false at load, so the template's line breaks were
            // dropped and the serialized request is compact.
            resxmlpAssert = tmp.InnerXml;

            // Sent with the configured URL, version, timeout and token plus the sending
            // certificate; the reply string replaces the request string in the same variable.
            resxmlpAssert = SendSoapMessage(resxmlpAssert,
                                                "",
                                                wsSecurityConf.SecurityUrl,
                                                wsSecurityConf.SecurityVersion,
                                                wsSecurityConf.SecurityTimeout,
                                                wsSecurityConf.SecurityToken,
                                                null,
                                                certificateToSendSoap, null, idServiceForLog, true, false);

            XmlDocument res = new XmlDocument();
            // A reply that is not well-formed XML throws XmlException here, uncaught in this
            // method.
            res.LoadXml(resxmlpAssert);

            // Throws on a fault or when the reply lacks an updatePasswordResponse element;
            // returning normally is the only success signal.
            this.CatchExceptions(res);
        }



        /// <summary>
        /// Entry point for sign-in: gets a time from the sync server, builds and sends the request
        /// with that time, and returns the parsed token. Errors are rewrapped into three shapes,
        /// none of which keeps the original as InnerException.
        /// </summary>
        public SoapSecurityToken GetSamlAssertion(string username, string password,
                                         AuthenticationData authData,
                                         X509Certificate2 certificateToEncryptPwd,
                                         X509Certificate2 certificateToSendSoap,
                                         string syncServer,
                                         string idServiceForLog)
		{
		
			SoapSecurityToken ret = null;

			try
			{
                // The returned time becomes Created and the start of the validity window for the
                // whole request.
                DateTime ServerUtcTimestamp = time_sync2(syncServer);	
				ret = importDispositionEndorsing(certificateToEncryptPwd, certificateToSendSoap,
						username, password,
						authData, SAMLVersion.SAML20, 
						ServerUtcTimestamp, idServiceForLog);
			}
			catch (SoapClientException ex)
			{
				// Keeps the code and folds it into the message too: code 42 with message X becomes
				// "Code: 42 - Message: X", while Code stays 42.
				throw new SoapClientException(ex.Code, "Code: " + ex.Code + " - Message: " + ex.Message);
			}
			catch (SoapException ex)
			{
				// A SoapException becomes a plain Exception, so callers lose its type and can
				// match only on the prefixed message.
				throw new Exception("Soap Exception: " + ex.Message);
			}
			catch (Exception ex)
			{
				// Everything else arrives with this prefix; for example empty credentials surface
				// as "Other Exception:Missing Username or Password".
				throw new Exception("Other Exception:" + ex.Message);
			}


			return ret;
			
		}

		/// <summary>
		/// Builds, sends and parses the sign-in request. Empty credentials are refused before any
		/// crypto or network work. The authData fields fill the header's RequestSecurityToken and
		/// both SAML assertions; PatientId, codOTP and AudienceRestriction are optional and leave
		/// their template elements empty when null or empty.
		/// </summary>
		private SoapSecurityToken  importDispositionEndorsing(X509Certificate2 certificateToEncryptPwd, 
                                                        X509Certificate2 certificateToSendSoap,
                                                        string Username, string Password,
												    	AuthenticationData authData, SAMLVersion samlVersion,
                                                        DateTime ServerUtcTimestamp, string idServiceForLog
                                                        )
		{
			
			SoapSecurityToken sal=null;
			string resxmlpAssert=string.Empty;

			if((string.IsNullOrEmpty(Username)) || (string.IsNullOrEmpty(Password)))
			{
				throw new Exception( "Missing Username or Password");
			}

			try
			{
				
				// Same key-type requirement as in UpdatePassword, checked after the credential
				// check, so empty credentials fail first.
				RSACryptoServiceProvider RsaKey = (RSACryptoServiceProvider)certificateToEncryptPwd.PublicKey.Key;

				string xmlSoapImportDispositionEndorsing = get_importDispositionEndorsing_XML();

				
				string IDRandom = Guid.NewGuid().ToString();
				string Nonce = authData.Nonce;
				if(string.IsNullOrEmpty(Nonce))
				{
					// The fallback nonce is the current local tick count as a decimal string,
					// about 18 digits, which enters the digest in place of a supplied nonce.
					Nonce = DateTime.Now.Ticks.ToString();
				}


				DateTime Created = ServerUtcTimestamp;
				// ValidMinutes sets the window: 30 gives an Expires 30 minutes after the synced
				// time. The same pair later fills the envelope-level assertion's NotBefore and
				// NotOnOrAfter.
				DateTime exp = ServerUtcTimestamp.AddMinutes(authData.ValidMinutes);
				
				// Formatted once and reused for the digest, the Created text and attribute and
				// NotBefore, so all four carry the identical string.
				string sCreated = Created.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
				string sExpire = exp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");

				//Hash = Nonce + Created + Password
				string hash = Nonce + sCreated + Password;
				byte[] passwordDigest = Encoding.UTF8.GetBytes(hash);
				// The PKCS#1 v1.5 size cap applies here too; a tick-count nonce is shorter than a
				// GUID, a caller-supplied one may be longer and leave less room for the password.
				hash = Convert.ToBase64String(RsaKey.Encrypt(passwordDigest, false));

				XmlDocument tmp = new XmlDocument();
				tmp.LoadXml(xmlSoapImportDispositionEndorsing);

				XmlNamespaceManager mgr = new XmlNamespaceManager(tmp.NameTable);
				mgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
				mgr.AddNamespace("mdf", "http://mdf.ws.refertobtg.teltaza.eu");
				mgr.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
				mgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
				mgr.AddNamespace("wst", "http://schemas.xmlsoap.org/ws/2005/02/trust");
				mgr.AddNamespace("saml2", "urn:oasis:names:tc:SAML:2.0:assertion");

				//Timestamp
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/@wsu:Id", mgr).InnerText = "Timestamp-" + IDRandom;

				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Username", mgr).InnerText = Username;

				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Password", mgr).InnerText = hash;
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Password", mgr).Attributes["Type"].Value = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

				//nonce
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsse:Nonce", mgr).InnerText = Nonce;

				//created form
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/wsu:Created", mgr).InnerText = sCreated;
				// Created carries the timestamp twice, as text and as a wsu:Created attribute,
				// both set to the same string; Attributes looks up by qualified name, so these
				// lines need the template to keep the wsu prefix on the attributes.
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/wsu:Created", mgr).Attributes["wsu:Id"].Value = "Created-" + IDRandom;
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/wsu:Created", mgr).Attributes["wsu:Created"].Value = sCreated;
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wsu:Timestamp/wsu:Expires", mgr).InnerText = sExpire;
				
				//nome SSO
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:RequestType", mgr).InnerText = authData.Issuer; 
				// The inner UsernameToken takes UserClientAuthentication, not the Username
				// argument, so the header can name two different users.
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:Base/wsse:UsernameToken/wsse:Username", mgr).InnerText = authData.UserClientAuthentication;

				//application ID
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:OnBehalfOf/saml2:Assertion/saml2:Attribute/saml2:AttributeValue", mgr).InnerText = authData.ApplicationId;
				//env
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:OnBehalfOf/saml2:Assertion/saml2:Attribute/saml2:AttributeValue[2]", mgr).InnerText = authData.RequestContext;


				// AttributeValue positions are fixed inside the first Attribute, because the path
				// matches its children first: [1] application id, [2] request context, [3] patient
				// id. Skipping the patient id leaves the third value empty rather than removing
				// it.
				if (!string.IsNullOrEmpty(authData.PatientId))
				{
					//PatientID
					tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:OnBehalfOf/saml2:Assertion/saml2:Attribute/saml2:AttributeValue[3]", mgr).InnerText = authData.PatientId;
				}

				// codOTP goes into the role Attribute, picked by its Name predicate rather than by
				// position.
				if (!string.IsNullOrEmpty(authData.codOTP))
				{
					tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:OnBehalfOf/saml2:Assertion/saml2:Attribute[@Name = 'urn:oasis:names:tc:xacml:2.0:subject:role']/saml2:AttributeValue", mgr).InnerText = authData.codOTP;
				}
				
				//subject
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:OnBehalfOf/saml2:Assertion/saml2:Subject/saml2:NameID", mgr).InnerText = authData.Subject;
				// SPNameQualifier is set on the NameID inside OnBehalfOf; the next line targets
				// the separate assertion that sits directly under the Envelope.
				tmp.SelectSingleNode("soapenv:Envelope/soapenv:Header/wsse:Security/wst:RequestSecurityToken/wst:OnBehalfOf/saml2:Assertion/saml2:Subject/saml2:NameID", mgr).Attributes["SPNameQualifier"].Value = authData.SPNameQualifier;
				tmp.SelectSingleNode("soapenv:Envelope/saml2:Assertion/saml2:Subject/saml2:NameID", mgr).Attributes["SPProvidedID"].Value = authData.SPProvidedID;
				// The envelope-level Conditions reuse the header timestamp strings, so both
				// windows coincide exactly.
				tmp.SelectSingleNode("soapenv:Envelope/saml2:Assertion/saml2:Conditions", mgr).Attributes["NotBefore"].Value = sCreated;
				tmp.SelectSingleNode("soapenv:Envelope/saml2:Assertion/saml2:Conditions", mgr).Attributes["NotOnOrAfter"].Value = sExpire;

				// Without an audience value the Audience element is still sent, empty.
				if (!string.IsNullOrEmpty(authData.AudienceRestriction))
				{
					tmp.SelectSingleNode("soapenv:Envelope/saml2:Assertion/saml2:Conditions/saml2:AudienceRestriction/saml2:Audience", mgr).InnerText = authData.AudienceRestriction;
				}

                resxmlpAssert = tmp.InnerXml;
                // No security token is passed here, unlike in UpdatePassword; the reply string
                // replaces the request text.
                resxmlpAssert = SendSoapMessage(resxmlpAssert,
                                                "",
                                                wsSecurityConf.SecurityUrl,
                                                wsSecurityConf.SecurityVersion,
                                                wsSecurityConf.SecurityTimeout,
                                                null,
                                                null,
                                                certificateToSendSoap, null, idServiceForLog, true, false);

                // Each handler here and in the outer block rethrows with throw ex, which resets
                // the stack trace to the rethrow point while the type and message reach
                // GetSamlAssertion unchanged.
                try
				{
					sal = ParseResponse(resxmlpAssert);

				}
				catch (SoapException soapEx)
				{
					throw soapEx;
				}
				catch (Exception ex)
				{
					throw ex;
				}

			}
			catch (SoapException ex)
			{
				throw ex;
			}
			catch (Exception ex)
			{
				throw ex;
			}


			return sal;
		}


        /// <summary>
        /// Turns the raw reply into a token. It checks for faults twice, first through the base
        /// helper and then by its own Fault lookup, requires a typed response element, reads
        /// lifetime, subject and context from it, and copies the assertion out as text.
        /// </summary>
        private SoapSecurityToken ParseResponse(string xmlAssertion)
		{
			try
			{
				XmlDocument responseDoc = new XmlDocument();
				responseDoc.LoadXml(xmlAssertion);

                /* verifica della presenza di eccezioni all'interno del corpo della risposta SOAP */
                ThrowSoapFaultException(responseDoc, this.LogHelper?.DelegateLogFunction);

                XmlNamespaceManager manager = new XmlNamespaceManager(responseDoc.NameTable);
				manager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
				manager.AddNamespace("mdf", "http://mdf.ws.refertobtg.teltaza.eu");
				manager.AddNamespace("saml2", "urn:oasis:names:tc:SAML:2.0:assertion");
				manager.AddNamespace("wst02", "http://docs.oasis-open.org/ws-sx/ws-trust/200512");
				manager.AddNamespace("wst14", "http://docs.oasis-open.org/ws-sx/ws-trust/200512");
				manager.AddNamespace("wst", "http://schemas.xmlsoap.org/ws/2005/02/trust");
				manager.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
				manager.AddNamespace("ns6", "http://rec.vaccinazioni.teltaza.eu");
				
				XmlNode err = responseDoc.SelectSingleNode("s:Envelope/s:Body/s:Fault", manager);
				if (err != null)
				{
					string str = "";

                    // Code and message are read from the first child of an unqualified detail
                    // element; a fault shaped differently yields null there and throws
                    // NullReferenceException, which is not an XmlException and escapes as is.
                    XmlNode detail = err.SelectSingleNode("detail", manager).ChildNodes[0];

                    str = detail.SelectSingleNode("message", manager).InnerText;

                    throw new SoapClientException(detail.SelectSingleNode("code", manager).InnerText, str);
				}


                XmlNode Body = responseDoc.SelectSingleNode("s:Envelope/s:Body", manager);

                // The attribute is found by qualified name and its value compared as text, so the
                // reply must use exactly the prefixes xsi and ns6; another prefix on the value
                // takes the else branch, a missing attribute throws NullReferenceException.
                string assertschemas = Body.SelectSingleNode("mdf:updatePasswordResponse/ns6:AssertionResp", manager).Attributes["xsi:type"].Value;

                if ("ns6:AssertionResp".Equals(assertschemas))
                {
                    XmlNode updatePasswordResponse = responseDoc.SelectSingleNode("s:Envelope/s:Body/mdf:updatePasswordResponse", manager);
                    SoapSecurityToken tmp = new SoapSecurityToken();

                    //CREATED       

                    string rescreated = updatePasswordResponse.SelectSingleNode("ns6:Lifetime", manager).Attributes["wsu:Created"].Value;
                    string resexpired = updatePasswordResponse.SelectSingleNode("ns6:Lifetime", manager).Attributes["wsu:Expires"].Value;
                    // With this fully custom pattern the culture affects only the colon, read as
                    // its time separator; hyphens, T, dot and Z are literal.
                    IFormatProvider culture = new CultureInfo("it-IT", true);
                    // Up to seven fractional digits, or none, are read; a Created or Expires value
                    // in another format is swallowed here, leaving the values not yet parsed at their
                    // default instead of failing the whole parse.
                    try
                    {
                        tmp.Created = DateTime.ParseExact(rescreated, "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", culture);
                        tmp.Expires = DateTime.ParseExact(resexpired, "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", culture);
                    }
                    catch (Exception)
                    {
                    }
                    //USERNAME
                    tmp.Username = updatePasswordResponse.SelectSingleNode("ns6:SubjectName", manager).InnerText;

                    //Value SHOULD be "wsse:Assertion" (Call LoginresponseValid)
                    tmp.ValueType = "wsse:Assertion";

                    //requestcentext
                    tmp.RequestContext = updatePasswordResponse.SelectSingleNode("ns6:RequestContext", manager).InnerText;

                    // The assertion is cut out of the raw response text, not the parsed DOM: from
                    // the first "<Assertion" up to its end tag, which is then appended again.
                    // This relies on the response using that exact unprefixed element name; if
                    // it is absent, IndexOf returns -1 and Substring throws.
                    string res = xmlAssertion.Substring(xmlAssertion.IndexOf("<Assertion")); 
                    // The cut ends at the first closing tag found after the start, so the copy
                    // runs from that start tag to the first "</Assertion>" in the text.
                    res = res.Substring(0, res.IndexOf("</Assertion>"));
                    res += "</Assertion>";

                    tmp.Assertion = res;

                    return tmp;

                }
                else
                {
                    // Reached when the response element carries another xsi:type; the message
                    // comes from the body's Fault faultstring.
                    throw new Exception(Body.SelectSingleNode("s:Fault/faultstring", manager).InnerText);

                }

            }
			catch (XmlException xmlEx)
			{
				// Only XML parse errors land here, and the new message is the whole raw reply, so
				// callers see what the server sent; other exceptions pass through untouched.
				throw new Exception(xmlAssertion);
			}

		}

		/// <summary>
		/// Base64FormattingOptions.None keeps the output on one line, with no break every 76
		/// characters.
		/// </summary>
		private string base64EncodeBytes(byte[] b)
		{
			return Convert.ToBase64String(b, Base64FormattingOptions.None);
		}

		/// <summary>
		/// The same PKCS#1 v1.5 encryption and Base64 step that the request builders do inline,
		/// under the same key-size-minus-11 input cap.
		/// </summary>
		private string WebServiceEncryptWithPublicKey(RSACryptoServiceProvider key, byte[] b)
		{
			return Convert.ToBase64String(key.Encrypt(b, false), Base64FormattingOptions.None);
		}

		/// <summary>
		/// Loads a certificate from the file at certPath and returns its public key; the cast
		/// throws InvalidCastException when that key is not an RSACryptoServiceProvider.
		/// </summary>
		private RSACryptoServiceProvider getServiceCert(string certPath)
		{
			X509Certificate2 certSSO = new X509Certificate2(certPath);
			return (RSACryptoServiceProvider)certSSO.PublicKey.Key;
		}

		

		/// <summary>
		/// Validates a password-change reply: base fault handling first, then its own checks.
		/// Unlike ParseResponse it reads code and message directly under Fault rather than from a
		/// detail child.
		/// </summary>
		private void CatchExceptions(XmlDocument response)
		{
            ThrowSoapFaultException(response, this.LogHelper?.DelegateLogFunction);

            XmlNamespaceManager manager = new XmlNamespaceManager(response.NameTable);
			manager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
			manager.AddNamespace("mdf", "http://mdf.ws.refertobtg.teltaza.eu");
			manager.AddNamespace("wst", "http://schemas.xmlsoap.org/ws/2005/02/trust");
			manager.AddNamespace("wsa", "http://www.w3.org/2005/08/addressing");
			manager.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");

			XmlNode err = response.SelectSingleNode("s:Envelope/s:Body/s:Fault", manager);
			if (err != null)
			{
				string str = err.SelectSingleNode("message", manager).InnerText;
				
				throw new SoapClientException(err.SelectSingleNode("code", manager).InnerText, str);
			}

			// A reply with no fault and no updatePasswordResponse still counts as failure and
			// throws with a fixed message.
			XmlNode updatePasswordResponse = response.SelectSingleNode("s:Envelope/s:Body/mdf:updatePasswordResponse", manager);
			if (updatePasswordResponse == null)
			{
				throw new System.Exception("111120-Cambio Pwd errato");
			}
        }





		/// <summary>
		/// The template's IDs, dates, user and nonce are placeholders that the sign-in code
		/// overwrites, except the second Assertion's NameID text, which is sent as written. Element
		/// order and AttributeValue positions are part of the contract with the XPath selectors in
		/// importDispositionEndorsing.
		/// </summary>
		private string get_importDispositionEndorsing_XML()
		{
			// AppendLine ends each piece with a line break; LoadXml discards that whitespace, so
			// only the element structure matters.
			StringBuilder builder = new StringBuilder();
			builder.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"http://www.w3.org/2001/10/xml-exc-c14n#\" xmlns:saml2=\"urn:oasis:names:tc:SAML:2.0:assertion\">");
			builder.AppendLine("<soapenv:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">");

			builder.AppendLine("<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" wsa:IsReferenceParameter=\"false\">");
			//timestamp
			builder.AppendLine("<wsu:Timestamp wsu:Id=\"Timestamp-3f5536b7-e831-50cf-aebb-9110c6671efb\">");
			builder.AppendLine("<wsu:Created wsu:Id=\"Created-3f5536b7-e831-50cf-aebb-9110c6671efb\" wsu:Created=\"2016-10-04T11:48:54.953Z\">2016-10-04T11:48:54.953Z</wsu:Created>");
			builder.AppendLine("<wsu:Expires>2016-10-04T11:54:49.953Z</wsu:Expires>" );
			builder.AppendLine("</wsu:Timestamp>");

			builder.AppendLine("<wsse:Username>user001</wsse:Username>");
			builder.AppendLine("<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">XXXXXX</wsse:Password>");
			builder.AppendLine("<wsse:Nonce>REyzgh841GJiZZRPOKbYOw==</wsse:Nonce>");

			builder.AppendLine("<wst:RequestSecurityToken xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">");
			builder.AppendLine("<wst:RequestType>issuer</wst:RequestType>");
			builder.AppendLine("<wst:Base>");
			builder.AppendLine("<wsse:UsernameToken><wsse:Username>user001</wsse:Username></wsse:UsernameToken>");
			builder.AppendLine("</wst:Base>");
			builder.AppendLine("<wst:OnBehalfOf>");
			builder.AppendLine("<saml2:Assertion>");
			builder.AppendLine("<saml2:Subject><saml2:NameID SPNameQualifier=\"\">subject</saml2:NameID></saml2:Subject>");
			builder.AppendLine("<saml2:Attribute Name=\"context\">");
			builder.AppendLine("<saml2:AttributeValue>application</saml2:AttributeValue>");
			builder.AppendLine("<saml2:AttributeValue>environment</saml2:AttributeValue>");
			builder.AppendLine("<saml2:AttributeValue></saml2:AttributeValue>");
			builder.AppendLine("</saml2:Attribute>");
			builder.AppendLine("<saml2:Attribute Name=\"urn:oasis:names:tc:xacml:2.0:subject:role\"><saml2:AttributeValue></saml2:AttributeValue></saml2:Attribute>");
			builder.AppendLine("</saml2:Assertion>");
			builder.AppendLine("</wst:OnBehalfOf>");
			builder.AppendLine("</wst:RequestSecurityToken>");

			builder.AppendLine("</wsse:Security>");
			builder.AppendLine("</soapenv:Header>");
			// This second assertion sits directly under the Envelope, between Header and Body,
			// which is where the soapenv:Envelope/saml2:Assertion paths look for it.
			builder.AppendLine("<saml2:Assertion>");
			builder.AppendLine("<saml2:Subject><saml2:NameID SPProvidedID=\"\"></saml2:NameID></saml2:Subject>");
			builder.AppendLine("<saml2:Conditions NotBefore=\"\" NotOnOrAfter=\"\"><saml2:AudienceRestriction><saml2:Audience></saml2:Audience></saml2:AudienceRestriction></saml2:Conditions>");
			builder.AppendLine("</saml2:Assertion>");
			// The body is sent empty; the whole request lives in the header and the envelope-level
			// assertion.
			builder.AppendLine("<soapenv:Body/>");
			builder.AppendLine("</soapenv:Envelope>");
			return builder.ToString();
		}


        

		/// <summary>
		/// Placeholder values here are overwritten by UpdatePassword. The password element stays
		/// unqualified, which is what the "mdf:updatePassword/password" path expects.
		/// </summary>
		private string get_UpdatePassword_XML()
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendLine("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"http://www.w3.org/2001/10/xml-exc-c14n#\" xmlns:mdf=\"http://mdf.ws.refertobtg.teltaza.eu\">");
			builder.AppendLine("<soapenv:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">");

			builder.AppendLine("<wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" wsa:IsReferenceParameter=\"false\">");
			//timestamp
			
			builder.AppendLine("<wsu:Timestamp xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"http://www.w3.org/2001/10/xml-exc-c14n#\" xmlns:mdf=\"http://mdf.ws.refertobtg.teltaza.eu\" wsu:Id=\"Timestamp-3f5536b7-e831-50cf-aebb-9110c6671efb\">");
			// UpdatePassword overwrites both texts with the literal-Z format, so the format
			// written here never reaches the server.
			builder.AppendLine("<wsu:Created>03/09/2016 15:58:18</wsu:Created>");
			builder.AppendLine("<wsu:Expires>04/09/2016 01:58:18</wsu:Expires>");
			builder.AppendLine("</wsu:Timestamp>");

			builder.AppendLine("<wsse:Username>user001</wsse:Username>");
			builder.AppendLine("<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText\">XXXXXX</wsse:Password>");
			builder.AppendLine("<wsse:Nonce>REyzgh841GJiZZRPOKbYOw==</wsse:Nonce>");

			builder.AppendLine("</wsse:Security>");
			builder.AppendLine("</soapenv:Header>");
			builder.AppendLine("<soapenv:Body>");
			builder.AppendLine("<mdf:updatePassword xmlns:mdf=\"http://mdf.ws.refertobtg.teltaza.eu\" xmlns:ec=\"http://www.w3.org/2001/10/xml-exc-c14n#\">");
			// The xsi:type attribute is sent as written; only the element text is replaced.
			builder.AppendLine("<password xsi:type=\"xsd:string\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">XXXXXX</password>");
			builder.AppendLine("</mdf:updatePassword>");
			builder.AppendLine("</soapenv:Body>");
			builder.AppendLine("</soapenv:Envelope>");

			return builder.ToString();
		}

	}
}
