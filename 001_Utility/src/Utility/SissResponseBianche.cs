/*
 * Parses a SOAP reply into result fields, warning and error lists and one combined message, and
 * sends HTTP GET and POST requests. SissResponseBianche does all parsing in its constructor. It
 * binds XPath prefixes, reads the outcome from whichever response elements are present, and turns
 * each warning and error child into a sissWarning or sissError whose ToString text is appended to
 * the message. A msg:Errors block then replaces that message. PrescriptionType later classifies
 * the parsed state. BReq does not use the parser; its GET methods share one cookie container per
 * instance, while its POST methods take at most one cookie per call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Utility
{
    /// <summary>
    /// Gestisce la risposta alla web service delle ricette bianche del SISS .
    /// </summary>
    public class SissResponseBianche
    {                             
        /// <summary>
        /// The public result fields start as empty strings and stay empty when the reply lacks the
        /// matching element, because getNodeText returns an empty string instead of null.
        /// </summary>
        public string nrbe;
        public string pinNrbe;
        /// <summary>
        /// Filled from mes:pdf in a BiancheResponse, or from mes:promemoriaRE in a
        /// StoreNRBEResponse.
        /// </summary>
        public string promemoriaRE;
        /// <summary>
        /// When several response elements are present, the branch that runs last sets this value.
        /// </summary>
        public string esitoServizio;                                
        private string idProcesso;
        private string codConnAppli;
        /// <summary>
        /// Set only from a msg:Errors block; any non-empty value makes PrescriptionType return
        /// Errore.
        /// </summary>
        private string desRetCod;        
        private string siceCodRitorno;
        private string sicrDescRiposta;
        private string message;

        /// <summary>
        /// A non-empty list turns a Promemoria result into PromemoriaConWarning.
        /// </summary>
        private List<sissWarning> warnings;
        private List<sissWarning> warningsXml;


        private List<sissError> errors;



        
        /// <summary>
        /// Ritorna il messaggio d'errore della ricetta bianca, queslto campo viene
        /// compilato sia in caso di errore, sia in caso di warning del servizio.
        /// </summary>
        public string GetMessage
        {
            // Stays null until a warning, an error or a msg:Errors block sets it.
            get { return message; }
            private set { message = value; }
        }


        /// <summary>
        /// Costruttore della classe SissResponseBianche ,per interpretare la risposta del servizio
        /// </summary>
        /// <param name="xmlResponse"></param>
        public SissResponseBianche(string xmlResponse ,string servizio )
        {
            // LoadXml throws XmlException on malformed input, so construction fails instead of
            // yielding an empty result.
            nrbe = string.Empty;
            pinNrbe = string.Empty;
            promemoriaRE = string.Empty;
            esitoServizio = String.Empty;
           
            idProcesso = string.Empty;
            codConnAppli = string.Empty;
            desRetCod = string.Empty;            
            siceCodRitorno = string.Empty;
            sicrDescRiposta = string.Empty;
            warnings  = new List<sissWarning>();
            warningsXml = new List<sissWarning>();
            errors = new List<sissError>();
         
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(xmlDoc.NameTable);

            namespaces.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");

            // The service name is inserted between the fixed base and "/messages", so a servizio
            // value that does not match the reply leaves every mes: lookup empty.
            namespaces.AddNamespace("mes","http://siss.regione.lombardia.it/"+ servizio + "/messages");
            // siss: and msg: are the reply's own prefixes: each takes the namespace that the reply
            // declares for it, or no namespace where the reply declares none.
            namespaces.AddNamespace("siss", xmlDoc.CreateNavigator().Evaluate("string(//namespace::siss)").ToString());
            namespaces.AddNamespace("msg", xmlDoc.CreateNavigator().Evaluate("string(//namespace::msg)").ToString());

            XmlNode xmlData = xmlDoc.SelectSingleNode("//mes:BiancheResponse", namespaces);
            if (xmlData != null)
            {
              
                // Paths starting with // are evaluated from the document root, not from xmlData.
                // Each one therefore returns the first matching element anywhere in the reply.
                esitoServizio = getNodeText(xmlData, "//mes:esito", namespaces);
                idProcesso = getNodeText(xmlData, "//mes:idProcesso", namespaces);
                nrbe = getNodeText(xmlData, "//mes:nrbeGenerato", namespaces);
                pinNrbe = getNodeText(xmlData, "//mes:pin", namespaces);
                promemoriaRE = getNodeText(xmlData, "//mes:pdf", namespaces);
            }

            //GACT-475

            XmlNode node = xmlDoc.SelectSingleNode("//mes:StoreNRBEResponse", namespaces);
            if (node != null)
            {
                // This runs after the BiancheResponse block, so its values overwrite the ones read
                // there when both elements are present.
                esitoServizio = getNodeText(node, "//mes:esitoServizio", namespaces);
                promemoriaRE = getNodeText(node, "//mes:promemoriaRE", namespaces);

            }

            //Gact-849
            XmlNode node_DEL = xmlDoc.SelectSingleNode("//mes:DeleteNRBEResponse", namespaces);
            if(node_DEL != null)
            {
                esitoServizio = getNodeText(node_DEL, "//mes:esitoServizio", namespaces);
            }

          

            // Only the first siss:warnings element is read. Each of its child nodes adds one
            // sissWarning in document order, with fields read through relative .// paths inside
            // that child.
            XmlNode nodeWarningData = xmlDoc.SelectSingleNode("//siss:warnings", namespaces);
            if (nodeWarningData != null)
            {
                string nl = string.Empty;
                foreach (XmlNode nodeWarning in nodeWarningData.ChildNodes)
                {
                    sissWarning item = new sissWarning();
                    item.codiceWarning = getNodeText(nodeWarning, ".//siss:codiceWarining ", namespaces);
                    item.descWarning = getNodeText(nodeWarning, ".//siss:descWarning ", namespaces);
                    item.nomeCampo = getNodeText(nodeWarning, ".//siss:nomeCampo ", namespaces);
                    item.valoreCampo = getNodeText(nodeWarning, ".//siss:valoreCampo ", namespaces);
                    item.descWarningCampo = getNodeText(nodeWarning, ".//siss:descWarningCampo ", namespaces);
                    item.codiceWarningCampo = getNodeText(nodeWarning, ".//siss:codiceWarningCampo ", namespaces);
                    item.ROI = getNodeText(nodeWarning, ".//siss:ROI ", namespaces);
                    warnings.Add(item);
                    // Example: warnings "A" with nomeCampo "x" and "B" with no field give the
                    // message "A del campo x:\nB". The nl variable keeps a newline from being
                    // placed before the first item.
                    GetMessage = GetMessage + nl + item.ToString();
                    nl = "\n";

                }

            }



            // Errors are processed after warnings, so their text follows the warning text in the
            // message.
            XmlNode nodeErrorsData = xmlDoc.SelectSingleNode("//siss:errors ", namespaces);
            if (nodeErrorsData != null)
            {
                XmlNode nodeErrorsList = nodeErrorsData.SelectSingleNode("siss:errorList", namespaces);

                // A newline also parts the first error from the warnings before it.
                string nl = string.IsNullOrEmpty(GetMessage) ? string.Empty : "\n";
                // Each child of errorList becomes one sissError, in document order; an errors node
                // without errorList adds none.
                if (nodeErrorsList != null)
                {
                    foreach (XmlNode nodeError in nodeErrorsList.ChildNodes)
                    {
                        sissError item = new sissError();

                        item.codiceEccezione = getNodeText(nodeError, ".//siss:codiceEccezione ", namespaces);
                        item.descEccezione = getNodeText(nodeError, ".//siss:descEccezione ", namespaces);
                        item.nomeCampo = getNodeText(nodeError, ".//siss:nomeCampo ", namespaces);
                        item.valoreCampo = getNodeText(nodeError, ".//siss:valoreCampo ", namespaces);
                        item.descEccezioneCampo = getNodeText(nodeError, ".//siss:descEccezioneCampo ", namespaces);
                        item.codiceEccezioneCampo = getNodeText(nodeError, ".//siss:codiceEccezioneCampo ", namespaces);
                        item.ROI = getNodeText(nodeError, ".//siss:ROI ", namespaces);
                        errors.Add(item);
                        GetMessage = GetMessage + nl + item.ToString();
                        nl = "\n";
                    }
                }


            }




            // When present, this block replaces the whole message. For example, desRetCod "D" and
            // codConnAppli "C" give "D - C", and any warning or error text is dropped, while the
            // warnings and errors lists keep their items.
            XmlNode nodeErrorMessage = xmlDoc.DocumentElement.SelectSingleNode("//msg:Errors ", namespaces);
            if (nodeErrorMessage != null)
            {
                codConnAppli = getNodeText(nodeErrorMessage, "//siss:codConnAppli ", namespaces);
                desRetCod = getNodeText(nodeErrorMessage, "//siss:desRetCod ", namespaces);
                GetMessage = desRetCod + " - " + codConnAppli;
                return;
            }
        }


       

        /// <summary>
        /// The checks run in this order: any parsed error, then a msg:Errors description, then the
        /// generated nrbe. Errors therefore win over warnings.
        /// </summary>
        public sissPrescriptionType PrescriptionType()
        {

            if (errors.Count > 0) 
            {
                return sissPrescriptionType.Errore;
            }

            if (desRetCod != string.Empty) 
            {
                return sissPrescriptionType.Errore;
            }
            // Only the BiancheResponse branch sets nrbe, so a reply that holds only a
            // StoreNRBEResponse or DeleteNRBEResponse falls through to Errore.
            if(!string.IsNullOrEmpty(nrbe)) 
            {
                if(warnings.Count == 0 )
                {
                    return sissPrescriptionType.Promemoria;
                }
                else
                {
                    return sissPrescriptionType.PromemoriaConWarning;
                }
            }

            return sissPrescriptionType.Errore;

        }


       
        /// <summary>
        /// Returns the InnerText of the first node matching xPath. A missing node makes
        /// SelectSingleNode return null, and the resulting exception, or any XPath evaluation
        /// error, is caught and turned into an empty string.
        /// </summary>
        private static string getNodeText(XmlNode xmlData, string xPath, XmlNamespaceManager namespaces)
        {
            try
            {
                return xmlData.SelectSingleNode(xPath, namespaces).InnerText;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    





    }

    public class sissWarning
    {
        public string codiceWarning;
        public string descWarning;
        public string nomeCampo;
        public string valoreCampo;
        public string descWarningCampo;
        public string codiceWarningCampo;
        public string ROI;

        public override string ToString()
        {
            // Example: descWarning "Valore errato" with nomeCampo "cf" gives "Valore errato del
            // campo cf:"; with an empty nomeCampo only "Valore errato" is returned.
            return string.Format("{0}{1}{2}{3}", descWarning,
                                  nomeCampo.Length>0 ? " del campo ":"",
                                   nomeCampo,
                                   nomeCampo.Length > 0 ? ":" : "");
        }

        /// <summary>
        /// Every field starts as an empty string, so ToString can read nomeCampo.Length even when
        /// the reply lacked that element.
        /// </summary>
        public sissWarning()
        {
            this.codiceWarning = string.Empty;
            this.descWarning = string.Empty;
            this.nomeCampo = string.Empty;
            this.valoreCampo = string.Empty;
            this.descWarningCampo = string.Empty;
            this.codiceWarningCampo = string.Empty;
            this.ROI = string.Empty;
        }

    }

    public class sissError
    {
        public string codiceEccezione;
        public string descEccezione;
        public string nomeCampo;
        public string valoreCampo;
        public string descEccezioneCampo;
        public string codiceEccezioneCampo;
        public string ROI;
        public override string ToString()
        {
            // Without a field-level description the code form is used, for example "Codice 10 -
            // Dato mancante"; otherwise the field-level form is built the same way as in
            // sissWarning.
            if(string.IsNullOrEmpty(descEccezioneCampo)) 
            {
                return string.Format("Codice {0} - {1}", codiceEccezione, descEccezione);
            }
            else
            {
                return string.Format("{0}{1}{2}{3}",
                                 descEccezioneCampo,
                                  nomeCampo.Length > 0 ? " del campo " : "",
                                   nomeCampo,
                                   nomeCampo.Length > 0 ? ":" : "");
            }


        }

        public sissError()
        {

            this.codiceEccezione = string.Empty;
            this.descEccezione = string.Empty;
            this.nomeCampo = string.Empty;
            this.valoreCampo = string.Empty;
            this.descEccezioneCampo = string.Empty;
            this.codiceEccezioneCampo = string.Empty;
            this.ROI = string.Empty;
        }


    }



    /// <summary>
    /// Sends HTTP requests and returns each response body as a string. Timeouts are in
    /// milliseconds, and a null proxy means the request goes out directly.
    /// </summary>
    public class BReq
    {
        /// <summary>
        /// Base URL of the local PDS service, which the host sets.
        /// </summary>
        public static string _LocalMapUrl = "http://localhost";
        public string UserAgent ;
        /// <summary>
        /// Shared by every request sent through the HttpGet overloads of this instance, so cookies
        /// set by one GET response are sent with later GETs.
        /// </summary>
        private System.Net.CookieContainer cookie;
        private bool sslCertificateValidation;

        public bool SSLCertificateValidation
        {
            get { return sslCertificateValidation; }
            set { sslCertificateValidation = value; }
        }

        /// <summary>
        /// Effettua una richiesta HttpGet
        /// </summary>
        /// <param name="url">url di chiamata</param>
        /// <returns>Risultato chiamata</returns>
        public string HttpGet(string url)
        {
            // A call with only a url binds to this overload rather than the one with optional
            // parameters: a 15-second timeout and no proxy. GetResponse throws WebException on an
            // error status.
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)
            System.Net.WebRequest.Create(url);
                    
          
            req.Proxy = null;
            req.Timeout = 15000; 

            req.CookieContainer = cookie;
            req.UserAgent = UserAgent;
            req.KeepAlive = false;
            req.Method = "GET";
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Same as the one-argument form, but with a configurable timeout (60 seconds by default)
        /// and proxy.
        /// </summary>
        public string HttpGet(string url, int timeout = 60000, System.Net.WebProxy proxy = null)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)
            System.Net.WebRequest.Create(url);


            req.Proxy = proxy;
            req.Timeout = timeout;

            req.CookieContainer = cookie;
            req.UserAgent = UserAgent;
            req.KeepAlive = false;
            req.Method = "GET";
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Posts the body and returns the response text only for status 200. Any other HTTP status
        /// throws an Exception carrying the status description. The cookie parameter hides the
        /// instance container, so cookies set by the response are not kept.
        /// </summary>
        public string HttpPost(string url, string post, string refer = "", string auth = "", System.Net.Cookie cookie = null, int timeout = 60000, System.Net.WebProxy proxy = null)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)
            System.Net.WebRequest.Create(url);

            req.Proxy = proxy;
            req.Timeout = timeout;
            req.Method = "POST";
            // refer holds the Content-Type, not a referrer; an empty value sends text/plain.
            req.ContentType = (refer == "") ? "text/plain" : refer;
            req.KeepAlive = false;
            req.ServicePoint.Expect100Continue = false;
            // This assignment changes the allowed protocols for the whole process, so it also
            // affects later connections made by other code.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            if (!String.IsNullOrEmpty(auth))
            {
                req.Headers.Add("Authorization", auth);
            }

            // A new request has no container, so one is created per call for this single cookie,
            // registered against the full url.
            if (cookie != null)
            {
                if (req.CookieContainer == null)
                {
                    req.CookieContainer = new System.Net.CookieContainer();
                }

                req.CookieContainer.Add(new Uri(url), cookie);
            }
            // Wrapping happens only for the exact value "text/xml"; a value such as
            // "text/xml;charset=utf-8" sends post unchanged.
            if (req.ContentType == "text/xml")
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", System.Text.Encoding.UTF8.WebName, null);
                doc.AppendChild(xmldecl);
                XmlElement xmlBody = doc.CreateElement("", "Body", "");

                // post is stored as text, so its markup is escaped: "<a/>" is sent as
                // "<Body>&lt;a/&gt;</Body>" after the declaration.
                xmlBody.InnerText = post;

                doc.AppendChild(xmlBody);
                post = doc.InnerXml;
            }


            // WriteLine adds a line terminator after the body, and the writer's disposal closes
            // the request stream before the response is requested.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(req.GetRequestStream()))
            {
                //scrittura dati POST e invio
                sw.WriteLine(post);
            }

            // Error statuses come back as a response instead of an exception, so the status check
            // below can build the message.
            using (System.Net.HttpWebResponse resp = GetResponseWithProperStatusCode(req))
            {
                if (!resp.StatusCode.Equals(System.Net.HttpStatusCode.OK))
                {
                    throw new Exception(getHttpErrorResponseMessage(resp));
                }
                else
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Example: a 401 with description "Unauthorized" becomes "Accesso negato: Unauthorized";
        /// other statuses keep their description as is.
        /// </summary>
        private string getHttpErrorResponseMessage(System.Net.HttpWebResponse resp)
        {
            string errorMessage = resp.StatusDescription;
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                errorMessage = "Accesso negato: " + errorMessage;
            }
            return errorMessage;
        }

        /// <summary>
        /// A WebException that carries an HTTP response yields that response. Failures with no
        /// response, such as a refused connection or a timeout, are rethrown unchanged.
        /// </summary>
        private System.Net.HttpWebResponse GetResponseWithProperStatusCode(System.Net.HttpWebRequest req)
        {
            try
            {
                return (System.Net.HttpWebResponse)req.GetResponse();
            }
            catch (System.Net.WebException we)
            {
                if (we.Response is System.Net.HttpWebResponse)
                {
                    // it's ok - just return the Response with the error code
                    return we.Response as System.Net.HttpWebResponse;
                }
                else
                {
                    // something else - rethrow
                    throw;
                }
            }
        }

        /// <summary>
        /// Static POST of TextToSend as UTF-8 XML without a proxy; there is no cookie,
        /// authorization or status handling, so an error status surfaces as the WebException from
        /// GetResponse.
        /// </summary>
        public static string WebApiCallFast(string Url, string TextToSend, int Timeout)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)
            System.Net.WebRequest.Create(Url);

            req.Proxy = null;
            req.Timeout = Timeout;
            req.Method = "POST";
            req.KeepAlive = false;
            req.ContentType = "text/xml;charset=utf-8";
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(req.GetRequestStream()))
            {
                //scrittura dati POST e invio
                sw.WriteLine(TextToSend);
            }
            System.Net.HttpWebResponse response = null;
            try
            {
                response = (System.Net.HttpWebResponse)req.GetResponse();

                if (response != null)
                {
                    using (System.IO.StreamReader responsereader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        return responsereader.ReadToEnd();
                    }
                }
            }
            catch (TimeoutException err)
            {
                throw err;
            }
            catch (System.Net.WebException err)
            {
                throw err;
            }
            catch (Exception err)
            {
                // For other exceptions whose inner exception is a SocketException, the socket
                // error itself is thrown instead of its wrapper.
                if (err.InnerException != null && err.InnerException is System.Net.Sockets.SocketException)
                {
                    throw err.InnerException;
                }
                else
                {
                    throw err;
                }

            }

            // Reached only when GetResponse returns null.
            return string.Empty;

        }

        /// <summary>
        /// Effettua un chiamata ad un web service 
        /// </summary>
        /// <param name="url_base">url di chiamata comprensivo della porta</param>
        /// <param name="post">xml/stringa da inviare secondo quanto specificato nel refer ( default = text/plain)</param>
        /// <param name="refer"></param>
        /// <param name="auth">campo di autenticazione se diverso dal basic (username:password All'interno di una stringa )</param>
        /// <param name="cookie"></param>
        /// <returns></returns>
        public string WebApiCall(string url_base,int port , string method, string post, string refer = "",string auth ="", System.Net.Cookie cookie=null)
        {
            string url = url_base;
            if(port>0)
            {
                url = url   +":"+ port.ToString();
            }

            url += method;
             
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)
            System.Net.WebRequest.Create(url);

            req.Proxy = null;
            req.Timeout = 15000;
            req.Method = "POST";
            req.ContentType = (refer == "") ? "text/plain" : refer;
            req.KeepAlive = false;
            req.ServicePoint.Expect100Continue = false;

            if (!String.IsNullOrEmpty(auth))
            {
                req.Headers.Add("Authorization", auth);
            }

            if (cookie != null)
            {
                if (req.CookieContainer == null)
                {
                    req.CookieContainer = new System.Net.CookieContainer();
                }

                // The cookie is registered against url_base rather than the full url, so its path
                // is matched against the base address.
                req.CookieContainer.Add(new Uri(url_base), cookie);
            }

            using (System.IO.StreamWriter sw= 
                    new System.IO.StreamWriter(req.GetRequestStream()))
            {
                //scrittura dati POST e invio
                sw.WriteLine(post);
            } 


            // There is no status check here: GetResponse throws WebException on an error status,
            // and the body is returned for any successful one.
            System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();
            System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
            return sr.ReadToEnd();
        }

        public void DebugHtml(string html)
        {
            // Writes to DEBUG.TXT in the current working directory, replacing any earlier content.
            System.IO.StreamWriter sw = new System.IO.StreamWriter("DEBUG.TXT");
            sw.Write(html);
            sw.Close();
        }
        
        public BReq()
        {
            // Every request from this instance that sets UserAgent sends this value unless the
            // caller changes the public field.
            UserAgent = "USR-W3D";
            this.cookie = new System.Net.CookieContainer();
        }

        ~BReq()
        {
        }



    }



}
