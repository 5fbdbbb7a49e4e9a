/*
 * Declares plain data holders used when requesting a SAML assertion: an exception that wraps a
 * cause, a settings class, and a per-request set of authentication values. The settings class
 * pairs compile-time default constants with public instance fields, but nothing here links the
 * two. The instance fields therefore start at their language defaults: null for strings and
 * certificates, false for bools, and 0 for ints. There are no methods, so callers fill in every
 * value themselves.
 */
using System;
using System.Windows.Forms;

using System.Runtime.Remoting;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using Eu.Teltaza.MilleCommons;
using System.Net.Http.Headers;
using static System.Net.WebRequestMethods;

namespace Utility.SoapClient {
    //--------------------------------------------------
    //--------------------------------------------------
    public class PinException : System.Exception {
        /// <summary>
        /// Hands both the message and the causing exception to the base, so the original error
        /// stays reachable through InnerException.
        /// </summary>
        public PinException(string message, Exception exception) : base(message, exception) {
        }
    }
    //--------------------------------------------------
    //--------------------------------------------------
    public class RegValuesForGetSamlAssertion {
        /// <summary>
        /// These constants are not copied into ApplicationId, RequestContext or the other matching
        /// fields by any code shown, so those fields stay null until a caller assigns them.
        /// </summary>
        public const string APPLICATION_ID = "2.16.840.1.113883.2.9.2.50.4.5.0010";
        public const string REQUEST_CONTEXT_MMG = "C.1.1";
        public const string REQUEST_CONTEXT_UTAP = "C.1.2";
        public const string REQUEST_CONTEXT_CUP = "C.6.1";
        public const string REQUEST_CONTEXT_CONSENT = "C.6.5";
        public const string SP_NAME_QUALIFIER = "Ambulatorio MMG";
        public const string AUDIENCE_RESTRICTION = "http://X-ServiceProvider";
        public string ApplicationId;
        public string RequestContext;
        public string RequestContextUtap;
        public string SecurityUrl;
        public string SecondarySecurityUrl;
        public X509Certificate2 CertificateToEncryptPassword;
        public X509Certificate2 SecondaryCertificateToEncryptPassword;
        public string SPNameQualifier;
        public string Url;
        public string UserClientAuthentication;
        public bool UseSAMLAuth;
        public bool UseTestValues;
        public string TestIssuer;           // *** SOLO PER TEST ***
        public string TestPatientId;        // *** SOLO PER TEST ***
        public string TestSubject;          // *** SOLO PER TEST ***
        public const string USER_CLIENT_AUTHENTICATION = "A.1";
        /// <summary>
        /// 240 minutes equals four hours. AuthenticationValidMinutes still starts at 0, not at this
        /// value.
        /// </summary>
        public const int AUTHENTICATION_VALID_MINUTES = 240;
        public int AuthenticationValidMinutes;
        public string TestAudienceRestriction;
        public bool Cert_store_location_for_local_debug = false;
    }
    //--------------------------------------------------
    //--------------------------------------------------
    public class AuthenticationData {
        /// <summary>
        /// The fields are public and unchecked, so null strings, or a zero or negative
        /// ValidMinutes, stay exactly as the caller set them.
        /// </summary>
        public string Issuer;
        public string Nonce;
        public string UserClientAuthentication;
        public string RequestContext;
        public string ApplicationId;
        public string PatientId;
        public string Subject;
        public string SPNameQualifier;
        public string SPProvidedID;
        public int ValidMinutes;
        public string AudienceRestriction;
        public string codOTP;
    }
}
