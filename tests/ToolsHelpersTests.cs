/*
 * Checks the static Tools helpers and the HTTP Serialize extensions by calling each with inputs
 * built in memory or under the temp folder. Results are compared by exact value, pattern or
 * fragment. Tests that write files, including stylesheets in the XSLT folder under the base
 * directory, delete them in finally blocks so runs leave nothing behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Tests
{
    public class ToolsHelpersTests
    {
        private const string Nl = "\n";

        /// <summary>
        /// Each row gives the starting XML, the path and the result. Missing steps are created and
        /// old text is replaced by the markup. The empty row never loads a document, so even the
        /// root comes from the path.
        /// </summary>
        [Theory]
        [InlineData("<a><b/></a>", "a/b/c", "<a><b><c><i>1</i></c></b></a>")]
        [InlineData("<a><b><c>old</c></b></a>", "a/b/c", "<a><b><c><i>1</i></c></b></a>")]
        [InlineData("<a/>", "a/b/c", "<a><b><c><i>1</i></c></b></a>")]
        [InlineData("<a>old</a>", "a", "<a><i>1</i></a>")]
        [InlineData("", "a", "<a><i>1</i></a>")]
        public void SetXmlValueSetsTheMarkupCreatingWhatIsMissing(string xml, string xpath, string expected)
        {
            var xd = new XmlDocument();
            if (xml != "") xd.LoadXml(xml);

            // The value goes in as markup: the expected output has it as child elements, not
            // escaped text.
            Tools.SetXmlValue(xd, new XmlNamespaceManager(xd.NameTable), xpath, "<i>1</i>");

            Assert.Equal(expected, xd.OuterXml);
        }

        [Fact]
        public void XmlHelpersIndentStripTheDeclarationAndTakeTheSoapBody()
        {
            var xd = new XmlDocument();
            xd.LoadXml("<a><b>1</b></a>");
            string soap = "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                + "<soap:Header/><soap:Body><r xmlns=\"urn:x\"><v>2</v></r><second/></soap:Body></soap:Envelope>";

            // Only the tail is checked, leaving open whatever precedes the root; children are
            // indented two spaces and lines end with the platform newline.
            Assert.EndsWith(Environment.NewLine + "<a>" + Environment.NewLine + "  <b>1</b>" + Environment.NewLine + "</a>", Tools.GetIndentedXml(xd));
            Assert.Equal("<a><b>1</b></a>", Tools.RemoveXmlDeclaration("<?xml version=\"1.0\" encoding=\"utf-8\"?><a><b>1</b></a>"));
            // Only the inner XML of the first child of Body comes back, with its namespace
            // declaration kept and the <second/> sibling dropped; an empty Body gives an empty
            // string.
            Assert.Equal("<r xmlns=\"urn:x\"><v>2</v></r>", Tools.GetSoapBody(soap));
            Assert.Equal("", Tools.GetSoapBody("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body/></soap:Envelope>"));
        }

        [Fact]
        public void SaveCertificateToFileWritesTheCertificateOrThrows()
        {
            var certificate = TestCertificates.Create("salva");
            string file = Path.Combine(Path.GetTempPath(), "cert-" + Guid.NewGuid().ToString("N") + ".cer");
            try
            {
                Tools.SaveCertificateToFile(certificate, file);
                Assert.Equal(certificate.RawData, File.ReadAllBytes(file));
                // Unlike SaveXml below, this does not create a missing folder: the exception
                // reaches the caller.
                Assert.Throws<DirectoryNotFoundException>(() => Tools.SaveCertificateToFile(certificate, Path.Combine(file + ".missing", "c.cer")));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveXmlWithUniqueNamesKeepsEarlierFilesInTheFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "savexml-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "sub", "a.xml");
            try
            {
                // With true an existing file is kept and the next free name is used, so the second
                // call writes a_1.xml. With false a.xml itself is overwritten, here with an empty
                // string. The first call also creates dir/sub.
                Tools.SaveXml("<a>1</a>", file, true);
                Tools.SaveXml("<a>2</a>", file, true);
                Tools.SaveXml("", file, false);

                Assert.Equal(new[] { "a.xml", "a_1.xml" }, Directory.GetFiles(Path.Combine(dir, "sub")).Select(Path.GetFileName).OrderBy(f => f));
                Assert.Equal("", File.ReadAllText(file));
                Assert.Contains("<a>2</a>", File.ReadAllText(Path.Combine(dir, "sub", "a_1.xml")));
                // After a.xml and a_1.xml are taken, the next free name is a_2.xml.
                Assert.Equal(Path.Combine(dir, "sub", "a_2.xml"), Tools.GetUniqueFilename(file));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void XsltTransformsUseTheStylesheetOfTheXsltFolder(bool enableDocumentFunction)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSLT");
            string name = "t-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".xml"), "<d>from-file</d>");
            // The stylesheet sums the n children. Only when the root has a doc attribute does it
            // read the .xml written beside it through document(), whose relative name resolves
            // from the stylesheet's folder.
            File.WriteAllText(Path.Combine(folder, name + ".xslt"),
                "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
                + "<xsl:param name=\"doc\" select=\"'no'\"/>"
                + "<xsl:template match=\"/in\"><out sum=\"{sum(n)}\">"
                + "<xsl:if test=\"@doc\"><xsl:value-of select=\"document('" + name + ".xml')/d\"/></xsl:if>"
                + "</out></xsl:template></xsl:stylesheet>");
            try
            {
                // Without a doc attribute document() is not called, so both flag values succeed;
                // the pattern allows an XML declaration and a space before the slash.
                // XsltTransformString, which takes no flag, still permits document().
                Assert.Matches("^(<\\?xml[^>]*>)?<out sum=\"5\" ?/>$", Tools.XsltTransformCore("<in><n>2</n><n>3</n></in>", name + ".xslt", enableDocumentFunction));
                Assert.Contains("<out sum=\"5\">from-file</out>", Tools.XsltTransformString("<in doc=\"1\"><n>2</n><n>3</n></in>", name + ".xslt"));
                if (enableDocumentFunction)
                    Assert.EndsWith("<out sum=\"1\">from-file</out>", Tools.XsltTransformCore("<in doc=\"1\"><n>1</n></in>", name + ".xslt", true));
                else
                    Assert.ThrowsAny<Exception>(() => Tools.XsltTransformCore("<in doc=\"1\"><n>1</n></in>", name + ".xslt", false));
            }
            finally
            {
                File.Delete(Path.Combine(folder, name + ".xml"));
                File.Delete(Path.Combine(folder, name + ".xslt"));
                // The folder is removed only if these two files were all it held.
                if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            }
        }

        /// <summary>
        /// With no file name or extension, the name ends in an extension chosen from the content
        /// type. A given extension wins, and a given file name is used as it is. The image/png row
        /// only checks that some name is present.
        /// </summary>
        [Theory]
        [InlineData("application/octet-stream", "", "", ".bin")]
        [InlineData("application/msword", "", "", ".doc")]
        [InlineData("application/vnd.ms-excel", "", "", ".xls")]
        [InlineData("application/pdf", "", "", ".pdf")]
        [InlineData("text/plain", "", "", ".txt")]
        [InlineData("image/png", "", "", "")]
        [InlineData("application/pdf", "", ".p7m", ".p7m")]
        [InlineData("application/pdf", "ricetta.pdf", "", "ricetta.pdf")]
        public void MimeEncodeNamesThePartAfterItsContentType(string contentType, string filename, string ext, string expectedNameEnd)
        {
            string mime = Tools.MimeEncode("QUJD", contentType, filename, ext);

            // Dots are escaped to match literally; headers end in CRLF and the given text follows
            // a blank line unchanged.
            Assert.Matches("Content-Type: " + contentType.Replace(".", "\\.") + "; name=\"[^\"]*" + expectedNameEnd.Replace(".", "\\.") + "\"\r\n", mime);
            Assert.Contains("Content-Transfer-Encoding: base64\r\n", mime);
            Assert.Contains("\r\n\r\nQUJD\r\n", mime);
        }

        [Fact]
        public void ListAndArrayFromObjectCopyEveryItem()
        {
            // Each item is cast to T; DBNull.Value gives null rather than an exception.
            Assert.Equal(new[] { "x", "y", "z" }, Tools.GetListFromObject<string>(new object[] { "x", "y", "z" }));
            Assert.Equal(new[] { 1, 2 }, Tools.GetArrayFromObject<int>(new[] { 1, 2 }));
            Assert.Null(Tools.GetArrayFromObject<int>(DBNull.Value));
        }

        [Fact]
        public void DecipherUndoesEncipherOverTheWheelOfDigitsAndLetters()
        {
            const string wheel = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            Assert.Equal("TORINO", Tools.Encipher("TORINO", "0"));

            // Enciphering the whole 36-symbol wheel must give 36 symbols of the same wheel, and
            // deciphering with the same key must restore it exactly.
            string enciphered = Tools.Encipher(wheel, "K3Y9Z");
            Assert.Matches("^[0-9A-Z]{36}$", enciphered);
            Assert.Equal(wheel, Tools.Decipher(enciphered, "K3Y9Z"));
        }

        [Fact]
        public void SerializeWritesRequestAndResponseWithTheirBodies()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/api?x=1") { Content = new StringContent("{\"q\":1}") };
            request.Headers.Add("X-Trace", "t1");
            var response = new HttpResponseMessage(HttpStatusCode.Accepted) { Content = new StringContent("done"), RequestMessage = request };

            // The request's out parameter returns the body it read; passing it on lets the nested
            // RequestMessage in the response JSON show that body too.
            JObject req = JObject.Parse(request.Serialize(new JsonSerializerSettings(), out string body));
            JObject resp = JObject.Parse(response.Serialize(new JsonSerializerSettings(), body));

            Assert.Equal("{\"q\":1}", body);
            Assert.Equal("POST", (string)req["Method"]["Method"]);
            Assert.Equal("http://127.0.0.1/api?x=1", (string)req["RequestUri"]);
            Assert.Equal("t1", (string)req["Headers"]["X-Trace"][0]);
            Assert.Equal("{\"q\":1}", (string)req["Content"]["Body"]);
            Assert.Equal(202, (int)resp["StatusCode"]);
            Assert.Equal("done", (string)resp["Content"]["Body"]);
            Assert.Equal("{\"q\":1}", (string)resp["RequestMessage"]["Content"]["Body"]);
            Assert.True((bool)resp["IsSuccessStatusCode"]);
        }
    }
}
