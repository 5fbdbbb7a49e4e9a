/*
 * Tests for the Email class's send overloads, each against its own local mail service and SMTP
 * server. The constructor points the registry at the local service's /api/ URL and stores base64
 * credentials. Each case sets the sender value and a From address, sends one PDF attachment, and
 * checks which server got it. In the data here, an empty or "NONE" sender, or "smtp" with a
 * "#FIX#" From, goes to the HTTP service as JSON; "smtp" with a plain From goes to the SMTP
 * server. Dispose stops both servers and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.SMTPEmail;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test has its own mail service (HTTP on 127.0.0.1) and SMTP server (on 127.0.0.1).
    /// Email.cs sends SMTP to a fixed host name: .ci/run maps it to 127.0.0.1 in /etc/hosts.
    /// </summary>
    public class EmailTests : RegistryTestBase, IDisposable
    {
        /// <summary>
        /// Used only to check that DNS resolves this name to the loopback address before an SMTP
        /// case runs.
        /// </summary>
        private const string SmtpHost = "smtp-gestori.telecomitalia.it";
        private const string To = "paziente@example.it";
        /// <summary>
        /// The attachment bytes, compared byte for byte after the JSON base64 round trip and after
        /// MIME decoding.
        /// </summary>
        private static readonly byte[] Pdf = { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF, 0x80, 0x0D, 0x0A, 0x7F };

        /// <summary>
        /// A new instance per test; xUnit creates the class once for each test and calls Dispose
        /// after it.
        /// </summary>
        private readonly LocalHttpServer _rest = new LocalHttpServer();
        private readonly LocalSmtpServer _smtp = new LocalSmtpServer();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid().ToString("N"));

        public EmailTests()
        {
            // The trailing "/api/" is the prefix that makes a send land on /api/mail/send.
            SetReg(Costanti.MAIL_BASEURL_TAG_REG, _rest.BaseUrl + "/api/");
            // The stored value is base64 of the name plus a suffix; the Basic header asserted
            // later is "medico:segreta", so the tests expect the suffix to be removed before use.
            SetReg(Costanti.MAIL_AZURE_USERNAME_TAG_REG, Convert.ToBase64String(Encoding.UTF8.GetBytes("medico" + Costanti.USER_KEYS_CRYPTED_SUFFIX)));
            SetReg(Costanti.MAIL_AZURE_PASSWORD_TAG_REG, Convert.ToBase64String(Encoding.UTF8.GetBytes("segreta" + Costanti.PWD_KEYS_CRYPTED_SUFFIX)));
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            _rest.Dispose();
            _smtp.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes a string value under HKLM in the Millennium key through Tools.
        /// </summary>
        private static void SetReg(string name, string value) => Tools.RegistrySet(Tools.HKLM(), Tools.RegistryMillenniumKey(), name, value);

        /// <summary>
        /// Picks one Email overload by name; every overload gets the same subject, body,
        /// practitioner and attachment.
        /// </summary>
        private void Send(string overload, string from, string to)
        {
            // The overloads that take a port take it as a string; the array overload takes none.
            string port = _smtp.Port.ToString();
            var prop = new MailProperties { Practitioner = "RSSMRA80A01H501U" };
            var list = new List<PDFMemoryItem> { new PDFMemoryItem { PDFName = "referto.pdf", PDFStream = new MemoryStream(Pdf) } };
            var email = new Email();
            switch (overload)
            {
                // The array overload takes recipients as an array and the attachment list, and has
                // no port argument.
                case "array": email.sendEmail(from, new[] { to }, null, null, "Referto", false, list, "corpo", prop, null, null, null); break;
                case "stream": email.sendEmail(from, to, "Referto", new MemoryStream(Pdf), "referto.pdf", "corpo", port, prop, null); break;
                case "list": email.sendEmail(from, to, "Referto", list, "corpo", port, prop, null); break;
                // cc and bcc are empty strings here; the cc/bcc test below passes real addresses.
                case "ccbcc": email.sendEmail(from, to, "Referto", "", "", list, "corpo", port, prop, null); break;
                case "file":
                    // The file must exist on disk before SendEmailSSL, which takes a path rather
                    // than a stream.
                    File.WriteAllBytes(Path.Combine(_dir, "referto.pdf"), Pdf);
                    email.SendEmailSSL(from, to, "Referto", Path.Combine(_dir, "referto.pdf"), "corpo", port, "", prop, null);
                    break;
            }
        }

        [Theory]
        [InlineData("array", "", "studio@example.it", true)]
        [InlineData("stream", "NONE", "studio@example.it", true)]
        [InlineData("file", "", "studio@example.it", true)]
        [InlineData("list", "smtp", "#FIX#studio@example.it", true)]
        [InlineData("ccbcc", "smtp", "#FIX#studio@example.it", true)]
        [InlineData("stream", "smtp", "studio@example.it", false)]
        [InlineData("file", "smtp", "studio@example.it", false)]
        [InlineData("list", "smtp", "studio@example.it", false)]
        [InlineData("ccbcc", "smtp", "studio@example.it", false)]
        public void EachOverloadDeliversTheAttachmentThroughTheChosenRoute(string overload, string sender, string from, bool rest)
        {
            // Must be set before sending, since the route depends on it together with the From
            // address.
            SetReg(Costanti.MAIL_SENDER_TAG_REG, sender);
            // Only the SMTP cases need the fixed host name to reach the local server.
            if (!rest)
                Assert.True(Dns.GetHostAddresses(SmtpHost).Contains(IPAddress.Loopback), "/etc/hosts must map " + SmtpHost + " to 127.0.0.1 (.ci/run adds it)");

            Send(overload, from, To);
            if (overload == "file")
                File.WriteAllBytes(Path.Combine(_dir, "referto.pdf"), Pdf); // the attachment's file is closed once sent

            if (rest)
            {
                // A REST case must reach only the HTTP service, and send exactly one request.
                Assert.Empty(_smtp.Messages);
                var sent = JObject.Parse(_rest.Requests.Single().Body);
                Assert.Equal("/api/mail/send", _rest.Last.PathAndQuery);
                // The credentials from the registry arrive as user:password without the suffix.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("medico:segreta")), _rest.Last.Headers["Authorization"]);
                Assert.Equal("studio@example.it", (string)sent["from"]);
                // "to" is a JSON array; Single fails if it holds more or fewer than one address.
                Assert.Equal(To, (string)sent["to"].Single());
                Assert.Equal("Referto", (string)sent["subject"]);
                Assert.Equal("RSSMRA80A01H501U", (string)sent["properties"]["practitioner"]);
                Assert.Equal("referto.pdf", (string)sent["attachments"].Single()["name"]);
                Assert.Equal(Pdf, Convert.FromBase64String((string)sent["attachments"].Single()["base64Content"]));
            }
            else
            {
                Assert.Empty(_rest.Requests);
                // Exactly one message must have been stored by the SMTP server.
                LocalSmtpServer.Received mail = _smtp.Messages.Single();
                // Data is the raw DATA text with SMTP dot-stuffing already removed by
                // LocalSmtpServer, so MimeKit can parse it as is.
                var mime = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(mail.Data)));
                var attachment = (MimeKit.MimePart)mime.Attachments.Single();
                var content = new MemoryStream();
                // DecodeTo undoes the part's transfer encoding, so the bytes compare with Pdf
                // directly.
                attachment.Content.DecodeTo(content);
                // The recipients come from the RCPT commands, not from the message headers.
                Assert.Equal(To, mail.To.Single());
                Assert.Equal("studio@example.it", mail.From);
                Assert.Equal("Referto", mime.Subject);
                Assert.Equal("referto.pdf", attachment.FileName);
                Assert.Equal(Pdf, content.ToArray());
            }
        }

        [Fact]
        public void TheCcBccOverloadSendsToTheCcAndBccAddresses()
        {
            // A lowercase "none" also goes to the HTTP service, as the single request read below
            // shows.
            SetReg(Costanti.MAIL_SENDER_TAG_REG, "none");

            // No attachment list and an empty port are accepted by this overload.
            new Email().sendEmail("studio@example.it", To, "Referto", "segreteria@example.it", "archivio@example.it", null, "corpo", "", null, null);

            var sent = JObject.Parse(_rest.Requests.Single().Body);
            Assert.Equal("segreteria@example.it", (string)sent["cc"].Single());
            Assert.Equal("archivio@example.it", (string)sent["bcc"].Single());
        }

        [Fact]
        public void TheSmtpRouteLogsInWithTheAccountInTheRegistryElseWithTheBuiltInOne()
        {
            // The first send happens before any SMTP account is in the registry, so it must log in
            // with the built-in account.
            SetReg(Costanti.MAIL_SENDER_TAG_REG, "smtp");
            Send("stream", "studio@example.it", To);
            // The account is stored base64-encoded with the same suffixes as the service
            // credentials; the server sees it without them.
            SetReg("MAIL_SMTP_USERNAME", Convert.ToBase64String(Encoding.UTF8.GetBytes("studio@example.it" + Costanti.USER_KEYS_CRYPTED_SUFFIX)));
            SetReg("MAIL_SMTP_PASSWORD", Convert.ToBase64String(Encoding.UTF8.GetBytes("riservata" + Costanti.PWD_KEYS_CRYPTED_SUFFIX)));

            Send("stream", "studio@example.it", To);

            // Only the user part is checked for the built-in account.
            Assert.StartsWith("noreply@mailer.example:", _smtp.Messages[0].Auth);
            Assert.Equal("studio@example.it:riservata", _smtp.Messages[1].Auth);
        }

        [Fact]
        public void AnErrorStatusOfTheMailServiceIsAMailExceptionAndMissingCredentialsFallBackToDefaults()
        {
            SetReg(Costanti.MAIL_SENDER_TAG_REG, "none");
            // Blank credentials must fall back to the built-in service account, as checked at the
            // end.
            SetReg(Costanti.MAIL_AZURE_USERNAME_TAG_REG, "");
            SetReg(Costanti.MAIL_AZURE_PASSWORD_TAG_REG, "");
            _rest.Status = 500;

            var ex = Assert.Throws<MailException>(() => Send("list", "studio@example.it", To));

            // The message carries the status name ("InternalServerError" for 500).
            Assert.Contains("InternalServerError", ex.Message);
            // The request is still sent with the default name and password constants before the
            // error is raised.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Costanti.MAIL_AZURE_USERNAME_NAME + ":" + Costanti.MAIL_AZURE_PASSWORD_NAME)), _rest.Last.Headers["Authorization"]);
        }

        [Fact]
        public void TheSmtpRouteRefusesARecipientWithoutDomainBeforeConnecting()
        {
            SetReg(Costanti.MAIL_SENDER_TAG_REG, "smtp");

            // A recipient whose domain is "localhost" is refused with this message.
            var ex = Assert.Throws<MailException>(() => Send("stream", "studio@example.it", "paziente@localhost"));

            Assert.Equal("Destinatario non valido", ex.Message);
            // Nothing may reach the SMTP server.
            Assert.Empty(_smtp.Messages);
        }
    }
}
