// Stand-in for the maker's MilleCommons utility library (Eu.Teltaza.MilleCommons.Utility), which
// cannot be had: only the members that this code base calls, doing the real work.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public enum LogLevel { DEBUG, INFO, WARN, ERROR, FATAL }

    public delegate void LogExFunction(string logString, LogLevel level, string loggerName, Exception ex = null);

    public delegate void LogFileFunction(string logString, string service, string extension);

    /// <summary>
    /// Routes the log calls of a client to the two functions that its owner handed in; either may be null.
    /// </summary>
    public class DelegateLogHelper
    {
        private readonly LogFileFunction _logFile;

        public LogExFunction DelegateLogFunction { get; }

        public DelegateLogHelper(LogExFunction delegateLog, LogFileFunction delegateLogFile)
        {
            DelegateLogFunction = delegateLog;
            _logFile = delegateLogFile;
        }

        public void LogInfo(string message) => DelegateLogFunction?.Invoke(message, LogLevel.INFO, "SoapClient");

        public void LogError(string message, Exception ex) => DelegateLogFunction?.Invoke(message, LogLevel.ERROR, "SoapClient", ex);

        public void LogRequest(string logString, string service, string extension) => _logFile?.Invoke(logString, service + "_request", extension);

        public void LogResponse(string logString, string service, string extension) => _logFile?.Invoke(logString, service + "_response", extension);
    }

    public static class MilleUtils
    {
        /// <summary>Element name under which a reply's referenced attachment is embedded in the body.</summary>
        public const string MTOMXMLMimeMessageBase64ToBinaryAttachment = "MimeMessageBase64ToBinaryAttachment";
        /// <summary>Content-Location of the embedded attachment part.</summary>
        public const string MTOMXMLMimeContentIDPatternInBase64ToBinaryAttachment = "cid:base64-to-binary-attachment";

        /// <summary>Inner text of the node at xpath, or an empty string when there is none.</summary>
        public static string GetValue(XmlDocument doc, XmlNamespaceManager nsmgr, string xpath)
        {
            return doc.SelectSingleNode(xpath, nsmgr)?.InnerText ?? string.Empty;
        }

        /// <summary>Sets the inner text of the node at xpath, creating each missing element of the path.</summary>
        public static void SetValue(XmlDocument doc, XmlNamespaceManager nsmgr, string xpath, string value)
        {
            XmlNode node = doc;
            foreach (string step in xpath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XmlNode next = node.SelectSingleNode(step, nsmgr);
                if (next == null)
                {
                    int colon = step.IndexOf(':');
                    string ns = colon > 0 ? nsmgr.LookupNamespace(step.Substring(0, colon)) : null;
                    next = node.AppendChild(doc.CreateElement(step, ns));
                }
                node = next;
            }
            node.InnerText = value;
        }
    }

    public static class Costanti
    {
        public const string MAIL_SENDER_TAG_REG = "MAIL_SENDER";
        public const string MAIL_URL_NONE = "none";
        public const string MAIL_SENDER_FIXEDFROM = "#FIX#";
        public const string MAIL_BASEURL_TAG_REG = "MAIL_BASEURL";
        public const string MAIL_BASEURL_PROD = "https://mail.example/api/";
        public const string MAIL_AZURE_USERNAME_TAG_REG = "MAIL_USERNAME";
        public const string MAIL_AZURE_USERNAME_NAME = "mailuser";
        public const string MAIL_AZURE_PASSWORD_TAG_REG = "MAIL_PASSWORD";
        public const string MAIL_AZURE_PASSWORD_NAME = "mailpassword";
        public const string USER_KEYS_CRYPTED_SUFFIX = "#USR";
        public const string PWD_KEYS_CRYPTED_SUFFIX = "#PWD";
        public const string JSON_EMAIL_SEND_METHOD = "mail/send";
    }

    /// <summary>
    /// Reverses the encoding of the values that the host stores in the registry: Base64 of the UTF-8
    /// text; base64 false takes the text as it is.
    /// </summary>
    public static class Crypto
    {
        public static string DecryptText(string text, bool base64)
        {
            return base64 ? Encoding.UTF8.GetString(Convert.FromBase64String(text)) : text;
        }
    }
}
