/*
 * Groups the settings for calling a web service: the message versions, the service and security
 * URLs, two timeouts that the constructor sets to 60000, and an optional security token.
 */
using System;

namespace Utility.SoapClient
{
    // Configurazione di un WS

    public class WebServiceConfig {
        // Versione del messaggio SOAP (ex 1.2)
        public SoapVersion Version;

        // URL del webservice
        public string WSUrl;
        public string SecurityUrl;

        public int SendTimeout;
        public SoapVersion SecurityVersion;
        public int SecurityTimeout;
        
        internal SoapSecurityToken tokenStore;

        /// <summary>
        /// True once a token has been assigned through SecurityToken. Assigning null makes it false
        /// again.
        /// </summary>
        internal bool HasSecurityToken() {
            return tokenStore != null;
        }

        // Properties
        public SoapSecurityToken SecurityToken { 
            get { return tokenStore; } 
            set { tokenStore = value; }
        }

        public WebServiceConfig() {
            SendTimeout = 60000;
            SecurityTimeout = 60000;

        }
    }
}
