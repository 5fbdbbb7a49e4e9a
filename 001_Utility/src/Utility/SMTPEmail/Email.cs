/*
 * Sends email either over SMTP or by posting a JSON request to a remote mail service over HTTP
 * with basic authentication. The full sendEmail and SendEmailSSL overloads each build a
 * MailMessage from their arguments (addresses, an HTML or plain body, PDF streams or a file as
 * attachments). They hand it to SendMailManager or SendCustomMail and wrap any failure in a
 * MailException. SendMailManager picks the route from a registry value: when it is empty or equals
 * Costanti.MAIL_URL_NONE after lowercasing, the remote service is used, otherwise SMTP on a fixed
 * host. SendCustomMail goes straight to the remote service when the sender address carried the
 * fixed-from marker. The service URL and both sets of credentials come from HKLM registry values,
 * decrypted and stripped of a suffix, with built-in values where a value is absent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.IO;
using Eu.Teltaza.MilleCommons.Utility;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Newtonsoft.Json;
using System.Net.Http;
using RestSharp;
using RestSharp.Authenticators;
using System.Net.Http.Headers;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// One attachment in the service request, filled in SendMailByAzureService from an attachment's
    /// name and its whole content stream encoded as Base64.
    /// </summary>
    public class MailAttachment
    {
        public string Name { get; set; }
        public string Base64Content { get; set; }
    }

    /// <summary>
    /// Payload that SendMailByAzureService posts as the JSON body of its request to the remote
    /// service.
    /// </summary>
    public class MailRequest
    {
        public string From { get; set; }
        public List<string> To { get; set; }
        public List<string> Cc { get; set; }
        public List<string> Bcc { get; set; }
        public string Subject { get; set; }
        public string BodyHtml { get; set; }
        public string BodyPlain { get; set; }
        public List<MailAttachment> Attachments { get; set; }
        /// <summary>
        /// Stays null unless the caller passed a MailProperties object.
        /// </summary>
        public MailProperties Properties { get; set; }

        /// <summary>
        /// The lists start empty so SendMailByAzureService can call Attachments.Add without a null
        /// check.
        /// </summary>
        public MailRequest()
        {
            this.To = new List<string>();
            this.Cc = new List<string>();
            this.Bcc = new List<string>();
            this.Attachments = new List<MailAttachment>();
        }
    }

    /// <summary>
    /// Extra data copied unchanged into MailRequest.Properties; only the remote service route sends
    /// it, since SendMail takes no such argument.
    /// </summary>
    public class MailProperties
    {
        public string Practitioner { get; set; }
        public string Country { get; set; }
        public Dictionary<string, string> KeyValues { get; set; }

        public MailProperties()
        {
            // Starts empty so callers can add entries without creating the dictionary.
            this.KeyValues = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// A PDF held in memory: PDFName becomes the attachment's file name and PDFStream its content.
    /// </summary>
    public class PDFMemoryItem
    {
        private string PDFname;

        private MemoryStream PDFstream;

        public string PDFName
        {
            get { return PDFname; }
            set { PDFname = value; }
        }

        public MemoryStream PDFStream
        {
            get { return PDFstream; }
            set { PDFstream = value; }
        }
    }

    public class Email
    {
        /// <summary>
        /// Sends through a fixed SMTP host with the account set in the registry (else the built-in
        /// one); the port comes from the caller.
        /// </summary>
        private void SendMail(MailMessage mailMsg, string smtpServerPort, string displayname = "")
        {
            // To.ToString() joins every To address into one string, and that string is what gets
            // validated; an invalid result throws MailException before any connection is made.
            EmailAddress recipients = new EmailAddress(mailMsg.To.ToString());
            if (!recipients.IsValid)
            {
                throw new MailException("Destinatario non valido");
            }          

            NetworkCredential AccountInfo;

            if (!string.IsNullOrEmpty(displayname))
            {          
                string strFromDisplayName = "Millennium <" + displayname + ">";
                mailMsg.Headers.Add("From", strFromDisplayName);
            }

            // An empty or non-numeric port falls back to 25: "" and "abc" both give 25, while
            // "587" is kept.
            if (string.IsNullOrEmpty(smtpServerPort) || !GenericUtils.IsNumeric(smtpServerPort))
                smtpServerPort = "25";

            using SmtpClient smtpClient = new SmtpClient("smtp-gestori.telecomitalia.it", Convert.ToInt32(smtpServerPort));
            // The account is read like the remote service's: encrypted registry values carrying the
            // same suffixes, or the built-in account where a value is absent or empty.
            string smtpUser = Tools.RegistryGet(Tools.HKLM(), Tools.RegistryMillenniumKey(), "MAIL_SMTP_USERNAME");
            string smtpPwd = Tools.RegistryGet(Tools.HKLM(), Tools.RegistryMillenniumKey(), "MAIL_SMTP_PASSWORD");
            // Username and password fall back independently, so a registry username can be paired
            // with the built-in password. A stored value is decrypted and then has its suffix
            // removed.
            AccountInfo = new NetworkCredential(
                string.IsNullOrEmpty(smtpUser) ? "noreply@mailer.example" : Crypto.DecryptText(smtpUser, true).Replace(Costanti.USER_KEYS_CRYPTED_SUFFIX, string.Empty),
                string.IsNullOrEmpty(smtpPwd) ? "<SMTP_PASSWORD>" : Crypto.DecryptText(smtpPwd, true).Replace(Costanti.PWD_KEYS_CRYPTED_SUFFIX, string.Empty));

            // Send is synchronous and throws on failure; the public callers rewrap that failure as
            // a MailException carrying only its message.
            smtpClient.Credentials = AccountInfo;
            smtpClient.Send(mailMsg);
        }


        /// <summary>
        /// These private forwarders pass null for the properties and the proxy, so the request has
        /// no Properties and RestSharp gets no explicit proxy.
        /// </summary>
        [Obsolete("Utilizzare SendMailByAzureService(MailMessage mailMsg, MailProperties mailProp, string proxySrv, string proxyUsr, string proxyPwd)", false)]
        private void SendMailByAzureService(MailMessage mailMsg)
        {
            SendMailByAzureService(mailMsg, null, null);
        }

        [Obsolete("Utilizzare SendMailByAzureService(MailMessage mailMsg, MailProperties mailProp, string proxySrv, string proxyUsr, string proxyPwd)", false)]
        private void SendMailByAzureService(MailMessage mailMsg, MailProperties mailProp)
        {
            SendMailByAzureService(mailMsg, mailProp, null);
        }

        /// <summary>
        /// Recipients come as arrays, and a null array adds no one. Each address is parsed by
        /// MailAddress, so one malformed entry aborts the send before anything goes out. The proxy
        /// is built here from a server name and credentials rather than passed in.
        /// </summary>
        public void sendEmail(string strFrom, string[] recivers, string[] ccAddress, string[] bccAddress, string mailObj, bool isHtml, List<PDFMemoryItem> stream_list_to_attach, string mailBody, MailProperties mailProp, string email_proxy_srv, string email_proxy_usr, string email_proxy_pwd)
        {
            using (MailMessage mailMsg = new MailMessage())
            {
                Attachment att = null;
                try
                {
                    mailMsg.From = new MailAddress(strFrom);

                    if (recivers != null)
                    {
                        foreach (string address in recivers)
                        {
                            mailMsg.To.Add(new MailAddress(address));
                        }
                    }

                    if (ccAddress != null)
                    {
                        foreach (string address in ccAddress)
                        {
                            mailMsg.CC.Add(new MailAddress(address));
                        }
                    }

                    if (bccAddress != null)
                    {
                        foreach (string address in bccAddress)
                        {
                            mailMsg.Bcc.Add(new MailAddress(address));
                        }
                    }

                    mailMsg.Subject = mailObj;
                    mailMsg.Body = mailBody;
                    mailMsg.IsBodyHtml = isHtml;

                    if (stream_list_to_attach != null)
                    {
                        ContentType ct = new ContentType(MediaTypeNames.Application.Pdf);

                        foreach (PDFMemoryItem item in stream_list_to_attach)
                        {
                            att = new System.Net.Mail.Attachment(item.PDFStream, item.PDFName);
                            mailMsg.Attachments.Add(att);
                        }
                    }

                    // The true argument bypasses the proxy for local addresses. Explicit
                    // credentials are used only when both user and password are non-empty;
                    // otherwise the process's default credentials apply.
                    WebProxy proxy = null;
                    if (!string.IsNullOrEmpty(email_proxy_srv))
                    {
                        proxy = new WebProxy(email_proxy_srv, true);
                        if (!string.IsNullOrEmpty(email_proxy_usr) && !string.IsNullOrEmpty(email_proxy_pwd))
                        {
                            proxy.Credentials = new NetworkCredential(email_proxy_usr, email_proxy_pwd);
                        }
                        else
                        {
                            proxy.UseDefaultCredentials = true;
                        }

                        // WebRequest.DefaultWebProxy is process-wide, so this also affects later
                        // web requests made elsewhere in the process. With no proxy server given,
                        // the existing default is left alone.
                        WebRequest.DefaultWebProxy = proxy;
                    }

                    // An empty port makes SendMail fall back to 25 when the registry selects the
                    // SMTP route.
                    string smtpServerPort = "";
                    SendMailManager(mailMsg, smtpServerPort, mailProp, proxy);
                }
                catch (Exception ex)
                {
                    // Only the message survives; the original exception type and stack trace do
                    // not reach the caller.
                    throw new MailException(ex.Message);
                }
                finally
                {
                    if (att != null)
                    {
                        att.Dispose();
                    }

                    att = null;
                }
            }
        }

        /// <summary>
        /// Converts the MailMessage into a MailRequest and POSTs it as JSON to the service URL with
        /// basic authentication. Only an HTTP 200 reply counts as sent.
        /// </summary>
        private void SendMailByAzureService(MailMessage mailMsg, MailProperties mailProp, WebProxy proxy)
        {
            // The service base URL comes from the registry, falling back to the production
            // constant when the value is missing or empty.
            string AzureUrl = Tools.RegistryGet(
                Tools.HKLM(),
                Tools.RegistryMillenniumKey(),
                Costanti.MAIL_BASEURL_TAG_REG);

            if (string.IsNullOrEmpty(AzureUrl))
            {
                AzureUrl = Costanti.MAIL_BASEURL_PROD;
            }

            // A registry username is stored encrypted with a suffix and is decrypted and stripped
            // here; the built-in constant is used as it is, without decryption.
            string azureUser = Tools.RegistryGet(
                Tools.HKLM(),
                Tools.RegistryMillenniumKey(),
                Costanti.MAIL_AZURE_USERNAME_TAG_REG);

            if (string.IsNullOrEmpty(azureUser))
            {
                azureUser = Costanti.MAIL_AZURE_USERNAME_NAME;
            }
            else
            {
                azureUser = Crypto
                    .DecryptText(azureUser, true)
                    .Replace(Costanti.USER_KEYS_CRYPTED_SUFFIX, string.Empty);
            }

            // The password follows the same rule as the username, but with its own suffix
            // constant.
            string azurePwd = Tools.RegistryGet(
                Tools.HKLM(),
                Tools.RegistryMillenniumKey(),
                Costanti.MAIL_AZURE_PASSWORD_TAG_REG);

            if (string.IsNullOrEmpty(azurePwd))
            {
                azurePwd = Costanti.MAIL_AZURE_PASSWORD_NAME;
            }
            else
            {
                azurePwd = Crypto
                    .DecryptText(azurePwd, true)
                    .Replace(Costanti.PWD_KEYS_CRYPTED_SUFFIX, string.Empty);
            }

            try
            {
                List<string> To = new List<string>();
                List<string> Cc = new List<string>();
                List<string> Bcc = new List<string>();

                for (int i = 0; i < mailMsg.To.Count; i++)
                {
                    MailAddress item = mailMsg.To[i];
                    To.Add(item.Address);
                }

                for (int i = 0; i < mailMsg.CC.Count; i++)
                {
                    MailAddress item = mailMsg.CC[i];
                    Cc.Add(item.Address);
                }

                for (int i = 0; i < mailMsg.Bcc.Count; i++)
                {
                    MailAddress item = mailMsg.Bcc[i];
                    Bcc.Add(item.Address);
                }

                // Exactly one of BodyHtml and BodyPlain is set, chosen by IsBodyHtml. The array
                // sendEmail is the only overload here that can produce a plain body.
                MailRequest reqMail = new MailRequest
                {
                    From = mailMsg.From.ToString(),
                    To = To,
                    Cc = Cc,
                    Bcc = Bcc,
                    Subject = mailMsg.Subject,
                    BodyHtml = mailMsg.IsBodyHtml ? mailMsg.Body : null,
                    BodyPlain = mailMsg.IsBodyHtml ? null : mailMsg.Body,
                };

                if (mailMsg.Attachments.Count > 0)
                {
                    for (int j = 0; j < mailMsg.Attachments.Count; j++)
                    {
                        Attachment ma = mailMsg.Attachments[j];

                        byte[] bytes;
                        using (MemoryStream st = new MemoryStream())
                        {
                            // The stream is rewound because it may sit at its end after the PDF
                            // was written; without this, CopyTo would read nothing and the
                            // attachment would arrive empty.
                            ma.ContentStream.Position = 0;
                            ma.ContentStream.CopyTo(st);
                            bytes = st.ToArray();
                        }
                        // Each attachment is buffered whole in memory, and Base64 grows it by a
                        // third: 3 bytes become 4 characters, so 300 KB becomes 400 KB of JSON
                        // text.
                        string encodedText = Convert.ToBase64String(bytes);

                        reqMail.Attachments.Add(new MailAttachment
                        {
                            Name = ma.Name,
                            Base64Content = encodedText
                        });
                    }
                }

                // When mailProp is null, Properties stays null in the request.
                if (mailProp != null)
                {
                    reqMail.Properties = mailProp;
                }

                // This setting is process-wide and is applied before each request.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;


                // The resource path Costanti.JSON_EMAIL_SEND_METHOD is resolved against the
                // AzureUrl base given to the client below.
                RestSharp.RestRequest request = new RestSharp.RestRequest(Costanti.JSON_EMAIL_SEND_METHOD, RestSharp.Method.Post);
                request.RequestFormat = DataFormat.Json;


                using RestSharp.RestClient client = new RestSharp.RestClient(AzureUrl);
                client.Authenticator = new HttpBasicAuthenticator(azureUser, azurePwd);
                // The value is in milliseconds, so 60000 gives a 60-second limit on the request.
                client.Options.MaxTimeout = 60000;
                // A null proxy leaves RestSharp to its own default proxy behaviour.
                client.Options.Proxy = proxy;


                request.AddJsonBody(reqMail);

                try
                {
                    // Unlike the array sendEmail, this assignment happens even when proxy is null,
                    // which sets the process-wide default to null.
                    WebRequest.DefaultWebProxy = proxy;



                    // By default RestSharp reports transport failures in the response (status 0
                    // with ErrorMessage set) rather than by throwing, so the status check below
                    // covers those failures too.
                    RestSharp.RestResponse response = client.Execute(request);

                    // Any status other than 200, including other 2xx codes, raises MailException
                    // with the status name, followed by ErrorMessage when one is present.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        string msg = string.Format("L'invio mail ha restituito lo stato {0}", response.StatusCode);

                        if (!string.IsNullOrEmpty(response.ErrorMessage))
                        {
                            msg += Environment.NewLine + response.ErrorMessage;
                        }

                        throw new MailException(msg);
                    }
                }
                catch (Exception ex)
                {
                    // This catch also receives the MailException thrown above. The outer catch
                    // then prefixes the message again, so a failed status ends up with both
                    // Italian prefixes ahead of the status text.
                    throw new MailException("Errore durante l'invio del messaggio alla sorgente email remota: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                throw new MailException("Errore durante l'invio della email al servizio remoto: " + ex.Message);
            }
        }


        /// <summary>
        /// These obsolete overloads only forward, passing null for the properties and proxy they
        /// lack.
        /// </summary>
        [Obsolete("Utilizzare sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, string smtpServerPort, MailProperties mailProp, WebProxy proxy)", false)]
        public void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, string smtpServerPort)
        {
            sendEmail(strFrom, strTo, strSubject, stream_to_attach, stream_attach_name, strBody, smtpServerPort, null, null);
        }


        [Obsolete("Utilizzare sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, string smtpServerPort, MailProperties mailProp, WebProxy proxy)", false)]
        public void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, string smtpServerPort, MailProperties mailProp)
        {
            sendEmail(strFrom, strTo, strSubject, stream_to_attach, stream_attach_name, strBody, smtpServerPort, mailProp, null);
        }

        
        /// <summary>
        /// Sends to one recipient with at most one attachment and an HTML body. The message goes
        /// through SendMailManager with the caller's port.
        /// </summary>
        public void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, string smtpServerPort, MailProperties mailProp, WebProxy proxy)
        {
            using (MailMessage mailMsg = new MailMessage())
            {
                Attachment att = null;
                try
                {
                    mailMsg.From = new MailAddress(strFrom);
                    mailMsg.To.Add(new MailAddress(strTo));

                    mailMsg.Subject = strSubject;
                    mailMsg.Body = strBody;
                    mailMsg.IsBodyHtml = true;


                    if (stream_to_attach != null)
                    {
                        ContentType ct = new ContentType(MediaTypeNames.Application.Pdf);
                        att = new System.Net.Mail.Attachment(stream_to_attach, stream_attach_name);
                        mailMsg.Attachments.Add(att);
                    }

                    SendMailManager(mailMsg, smtpServerPort, mailProp, proxy);

                }
                catch (Exception ex)
                {
                    throw new MailException(ex.Message);
                }
                finally
                {
                    if (att != null)
                    {
                        att.Dispose();
                    }

                    att = null;
                }
            }
        }

        /// <summary>
        /// Forwards to the list overload with null properties and proxy.
        /// </summary>
        [Obsolete("Utilizzare sendEmail(string strFrom, string strTo, string strSubject, List < PDFMemoryItem > stream_list_to_attach, string strBody, string smtpServerPort, MailProperties mailProp, WebProxy proxy)", false)]
        public void sendEmail(string strFrom, string[] recivers, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach, string strBody, string smtpServerPort)
        {
            sendEmail(strFrom, strTo, strSubject, stream_list_to_attach, strBody, smtpServerPort, null, null);
        }


        [Obsolete("Utilizzare sendEmail(string strFrom, string strTo, string strSubject, List < PDFMemoryItem > stream_list_to_attach, string strBody, string smtpServerPort, MailProperties mailProp, WebProxy proxy)", false)]
        public void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach, string strBody, string smtpServerPort, MailProperties mailProp)
        {
            sendEmail(strFrom, strTo, strSubject, stream_list_to_attach, strBody, smtpServerPort, mailProp, null);
        }

        /// <summary>
        /// Sends to one recipient with any number of PDF attachments and an HTML body. Routing goes
        /// through SendCustomMail, so the sender address can force the remote service.
        /// </summary>
        public void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach, string strBody, string smtpServerPort, MailProperties mailProp, WebProxy proxy)
        {
            using (MailMessage mailMsg = new MailMessage())
            {
                Attachment att = null;
                try
                {
                    // 'N' means normal routing through SendMailManager, and 'W' forces the remote
                    // service. Contains matches the marker anywhere in strFrom, but Substring
                    // always removes the first five characters. Whatever remains must parse as an
                    // address, or MailAddress throws.
                    char typeOfSending = 'N';
                    if (strFrom.Contains(Costanti.MAIL_SENDER_FIXEDFROM))
                    {
                        strFrom = strFrom.Substring(5);
                        typeOfSending = 'W';
                    }

                    mailMsg.From = new MailAddress(strFrom);
                    mailMsg.To.Add(new MailAddress(strTo));

                    mailMsg.Subject = strSubject;
                    mailMsg.Body = strBody;
                    mailMsg.IsBodyHtml = true;

                    if (stream_list_to_attach != null)
                    {
                        ContentType ct = new ContentType(MediaTypeNames.Application.Pdf);

                        // Each item becomes one attachment; a null list is skipped and an empty
                        // list adds none.
                        foreach (PDFMemoryItem item in stream_list_to_attach)
                        {
                            att = new System.Net.Mail.Attachment(item.PDFStream, item.PDFName);
                            mailMsg.Attachments.Add(att);
                        }
                    }

                    SendCustomMail(mailMsg, smtpServerPort, mailProp, proxy, typeOfSending);
                }
                catch (Exception ex)
                {
                    throw new MailException(ex.Message);
                }
                finally
                {
                    if (att != null)
                    {
                        att.Dispose();
                    }

                    att = null;
                }
            }
        }


        /// <summary>
        /// Like the overload above, with the Cc and Bcc addresses added to the message.
        /// </summary>
        public void sendEmail(
            string strFrom,
            string strTo,
            string strSubject,
            string strCC,
            string strBCC,
            List<PDFMemoryItem> stream_list_to_attach,
            string strBody,
            string smtpServerPort,
            MailProperties mailProp,
            WebProxy proxy)
        {
            using (MailMessage mailMsg = new MailMessage())
            {
                Attachment att = null;
                try
                {
                    char typeOfSending = 'N';
                    if (strFrom.Contains(Costanti.MAIL_SENDER_FIXEDFROM))
                    {
                        strFrom = strFrom.Substring(5);
                        typeOfSending = 'W';
                    }

                    mailMsg.From = new MailAddress(strFrom);
                    mailMsg.To.Add(new MailAddress(strTo));
                    // Empty Cc or Bcc adds no one; either may list several addresses.
                    if (!string.IsNullOrEmpty(strCC))
                        mailMsg.CC.Add(strCC);
                    if (!string.IsNullOrEmpty(strBCC))
                        mailMsg.Bcc.Add(strBCC);

                    mailMsg.Subject = strSubject;
                    mailMsg.Body = strBody;
                    mailMsg.IsBodyHtml = true;

                    if (stream_list_to_attach != null)
                    {
                        ContentType ct = new ContentType(MediaTypeNames.Application.Pdf);

                        foreach (PDFMemoryItem item in stream_list_to_attach)
                        {
                            att = new System.Net.Mail.Attachment(item.PDFStream, item.PDFName);
                            mailMsg.Attachments.Add(att);
                        }
                    }

                    // On the remote route, the Cc and Bcc entries added above become separate
                    // lists of bare addresses in the request.
                    SendCustomMail(mailMsg, smtpServerPort, mailProp, proxy, typeOfSending);
                }
                catch (Exception ex)
                {
                    throw new MailException(ex.Message);
                }
                finally
                {
                    if (att != null)
                    {
                        att.Dispose();
                    }

                    att = null;
                }
            }
        }


        /// <summary>
        /// Forwards to the full SendEmailSSL, using empty strings for the port and display name and
        /// null for the properties and proxy.
        /// </summary>
        [Obsolete("Utilizzare SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string smtpServerPort, string displayname, MailProperties mailProp, WebProxy proxy)", false)]
        public void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body)
        {
            SendEmailSSL(from, to, subject, file_to_attach, body, string.Empty, string.Empty, null, null);
        }


        [Obsolete("Utilizzare SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string smtpServerPort, string displayname, MailProperties mailProp, WebProxy proxy)", false)]
        public void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string smtpServerPort, string displayname)
        {
            SendEmailSSL(from, to, subject, file_to_attach, body, smtpServerPort, displayname, null, null);
        }


        [Obsolete("Utilizzare SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string smtpServerPort, string displayname, MailProperties mailProp, WebProxy proxy)", false)]
        public void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string smtpServerPort, string displayname, MailProperties mailProp)
        {
            SendEmailSSL(from, to, subject, file_to_attach, body, smtpServerPort, displayname, mailProp, null);
        }

        /// <summary>
        /// Takes the attachment as a file path rather than a stream. An empty sender becomes the
        /// built-in address. Routing goes through SendMailManager, with the port used only on the
        /// SMTP route.
        /// </summary>
        public void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string smtpServerPort, string displayname, MailProperties mailProp, WebProxy proxy)
        {
            try
            {
                // The message and its attachments are disposed at the end of this block, sent or
                // not, so the attached file is closed (Mono's MailMessage.Dispose leaves them open).
                using MailMessage messageToSend = new MailMessage();
                using AttachmentCollection attachments = messageToSend.Attachments;
                if (string.IsNullOrEmpty(from))
                    from = "noreply@mailer.example";

                if (!string.IsNullOrEmpty(displayname))
                {
                    messageToSend.From = new MailAddress("\"" + displayname + "\" <" + from + ">");
                }
                else
                {
                    messageToSend.From = new MailAddress(from);
                }

                messageToSend.To.Add(new MailAddress(to));

                messageToSend.Subject = subject;
                messageToSend.Body = body;
                messageToSend.IsBodyHtml = true;

                if (!string.IsNullOrEmpty(file_to_attach))
                {
                    // The file is opened here, so a missing or unreadable path throws, and is
                    // wrapped in MailException, before anything is sent.
                    Attachment att = new System.Net.Mail.Attachment(file_to_attach);
                    messageToSend.Attachments.Add(att);
                }


                SendMailManager(messageToSend, smtpServerPort, mailProp, proxy);


            }
            catch (Exception ex)
            {
                throw new MailException(ex.Message);
            }
        }

        /// <summary>
        /// Forwards with a null proxy.
        /// </summary>
        [Obsolete("Utilizzare SendEmailManager(MailMessage mailMsg, string smtpServerPort, MailProperties mailProp, WebProxy proxy)", false)]
        private void SendEmailManager(MailMessage mailMsg, string smtpServerPort, MailProperties mailProp)
        {
            SendMailManager(mailMsg, smtpServerPort, mailProp, null);
        }
        /// <summary>
        /// 'W' skips the registry check and always uses the remote service; any other value,
        /// including the default 'N', is routed by SendMailManager.
        /// </summary>
        private void SendCustomMail(MailMessage mailMsg, string smtpServerPort, MailProperties mailProp, WebProxy proxy, Char senderType = 'N')
        {
            if (senderType == 'W')
            {
                SendMailByAzureService(mailMsg, mailProp, proxy);
                return;
            }

            SendMailManager(mailMsg, smtpServerPort, mailProp, proxy);
        }

        private void SendMailManager(MailMessage mailMsg, string smtpServerPort, MailProperties mailProp, WebProxy proxy)
        {
            // The registry value only selects the route. For example, a missing value or one that
            // lowercases to Costanti.MAIL_URL_NONE goes to the remote service, and any other
            // non-empty value goes to SMTP.
            string RegKeyURL = Tools.RegistryGet(
                Tools.HKLM(),
                Tools.RegistryMillenniumKey(),
                Costanti.MAIL_SENDER_TAG_REG);

            if (string.IsNullOrEmpty(RegKeyURL) || RegKeyURL.ToLower().Equals(Costanti.MAIL_URL_NONE))
            {
                SendMailByAzureService(mailMsg, mailProp, proxy);
                return;
            }

            // On the SMTP route, mailProp and proxy have no effect and no display-name header is
            // added.
            SendMail(mailMsg, smtpServerPort, string.Empty);
        }
    }
}
