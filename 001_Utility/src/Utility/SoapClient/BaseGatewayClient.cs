/*
 * Builds SOAP requests from an envelope template, posts them over HttpWebRequest and turns the
 * reply into the envelope text. Each SendSoapMessage overload first cleans the template and fills
 * its placeholders: the SAML assertion, a new message id and the WS-Addressing To uri. It then
 * sets headers, client certificate and proxy from the public Proxy fields, and writes the body,
 * wrapped as a two-part MTOM message when a SOAP 1.2 attachment is given. The request then goes to
 * one of three readers: GetResponse, GetResponsWithPdfBinaryAttach or GetResponse2. All three find
 * the XML envelope inside a multipart reply by splitting the body at its MIME boundary.
 * ParseFaultException turns a parsed fault reply into an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Web.Services.Protocols;
using System;
using System.Web;

namespace Utility.SoapClient
{
    /// <summary>
    /// Classe base per la realizzazione client per web service.
    /// La classe concentra le funzionalità comuni ai vari gateway wse.
    /// </summary>
    public class BaseGatewayClient
    {
        /// <summary>
        /// CRLF
        /// </summary>
        protected const string CRLF = "\r\n";

        /// <summary>
        /// Proxy Address.
        /// </summary>
        public string ProxyServer = null;

        /// <summary>
        /// Proxy Username.
        /// </summary>
        public string ProxyUsername = null;

        /// <summary>
        /// Proxy Password.
        /// </summary>
        public string ProxyPassword = null;

        #region internal routines

        /// <summary>
        /// Pulisce il messaggio SOAP da \r\n e liminare inoltre gli spazi tra i tag.
        /// </summary>
        /// <param name="SourceMessg"></param>
        /// <returns></returns>
        private string CleanEnvelope(string SourceMessg)
        {
            // The four passes run in this order. Whitespace, newlines included, between one tag's
            // '>' and the next '<' is dropped. Then every remaining CR or LF is removed, even
            // inside text content. Then spaces after '>' and before '<' go. For example, "<a>\r\n
            // <b> x </b>" becomes "<a><b> x </b>" after the first pass and "<a><b>x</b>" after the
            // last two, so leading and trailing spaces of element text are lost.
            string CleanedEnvelope = Regex.Replace(SourceMessg, ">[\\s]+<", "><", RegexOptions.IgnoreCase);
            CleanedEnvelope = Regex.Replace(CleanedEnvelope, @"[\r\n]+", "", RegexOptions.IgnoreCase);
            CleanedEnvelope = Regex.Replace(CleanedEnvelope, @">[ ]+", ">", RegexOptions.IgnoreCase);
            CleanedEnvelope = Regex.Replace(CleanedEnvelope, @"[ ]+<", "<", RegexOptions.IgnoreCase);
            return CleanedEnvelope;
        }

        /// <summary>
        /// Set a Std Header
        /// </summary>
        /// <param name="webrequest"></param>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        private void SetHeader(HttpWebRequest webrequest, string Name, string Value)
        {
            // Method and Accept are restricted headers on HttpWebRequest, and Headers.Add throws
            // for them, so they are routed to their properties. Any other name, such as
            // SOAPAction, goes to the header collection.
            switch (Name)
            {
                case "Method":
                    webrequest.Method = Value;
                    break;
                case "Accept":
                    webrequest.Accept = Value;
                    break;
                default:
                    webrequest.Headers.Add(Name, Value);
                    break;
            }
        }
        #endregion

        #region Read Result routines

        /// <summary>
        /// Ricerca il figlio di un nodo xml tramite il percorso del nodo in formato solo nome (i servizi xml soap usano solamente i nomi).
        /// </summary>
        /// <param name="ParentNode">nodo di partenza.</param>
        /// <param name="Path">percorso. I separatori del path sono '/'</param>
        /// <returns>
        /// Se il percorso non viene trovato ritorna null
        /// </returns>
        protected static string GetSingleNodeValue(XmlNode ParentNode, string Path)
        {
            // A null parent gives null before Path is read; a null Path with a non-null parent
            // throws at Split.
            if (ParentNode == null)
                return null;

            string[] arrPath = Path.Split(new char[] { '/' });

            string xpath = ".";
            foreach (string nameItem in arrPath)
                xpath = xpath + string.Format(@"//*[local-name()='{0}']", nameItem);

            XmlNode node;

            // The first match in document order is used, and InnerText joins the text of all its
            // descendants.
            node = ParentNode.SelectSingleNode(xpath);

            if (node != null)
                return node.InnerText;

            return null;
        }
        
        /// <summary>
        /// Legge la risposta del web services.
        /// </summary>
        /// <param name="webrequest">Oggetto HttpWebRequest</param>
        /// <returns>risposta del web services.</returns>
        protected string GetResponse(HttpWebRequest webrequest)
        {
            // Returns one of three things. For a multipart reply, it is the envelope, with an XOP
            // Include replaced by the referenced part. For any other reply, it is the whole body.
            // After a WebException, it is the error body or the exception message. Other failures
            // are rethrown.
            StreamReader respStream = null;
            String IncomingString = string.Empty;
            XmlDocument xDoc = new XmlDocument();
            HttpWebResponse resp = null;

            try
            {
                // A non-success HTTP status makes GetResponse throw a WebException, which the
                // first catch below turns into the return value.
                resp = (HttpWebResponse)webrequest.GetResponse();
                Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
                // The body is decoded as UTF-8 whatever charset the reply declares, so attachment
                // parts are also held as UTF-8 text.
                respStream = new StreamReader(resp.GetResponseStream(), encode);
                Stream rawStreamResponse = resp.GetResponseStream();
                string strResponse = respStream.ReadToEnd();

                // Parsing dell'envelope di risposta in caso di MTOM
                // -------------------------------------------------
                int inx = resp.ContentType.ToLower().IndexOf("boundary=");
                // A reply counts as multipart when "boundary=", matched in any case, appears after
                // the first character of the Content-Type. A plain text/xml or
                // application/soap+xml reply takes the else branch.
                if (inx > 0)
                {
                    // trova la stringa boundary della risposta
                    inx += "boundary=".Length;
                    // The boundary value ends at the next semicolon, or at the end of the header
                    // when it is the last parameter. Quotes are removed, so both quoted and
                    // unquoted forms are accepted.
                    int index_semicolon = resp.ContentType.IndexOf(";", inx) > -1 ? resp.ContentType.IndexOf(";", inx) : resp.ContentType.Length;
                    // With Content-Type 'multipart/related; type="application/xop+xml";
                    // boundary="uuid:abc"; start="<x>"', the value runs from after "boundary=" to
                    // the next ';'. Once the quotes are removed, Boundary is "--uuid:abc".
                    string Boundary = "--" + resp.ContentType.Substring(inx, index_semicolon - inx).Replace("\"", string.Empty);

                    // ricerca le occorrenze della stringa boundary nel contenuto

                    List<string> MessageMIMEArray = new List<string>();
                    // InxStart starts at -1 so the first search begins at offset 0, and each later
                    // search starts one past the previous hit.
                    int InxStart = -1;
                    int InxEnd = 0;
                    while (true)
                    {
                        InxStart = strResponse.IndexOf(Boundary, InxStart + 1);
                        if (InxStart < 0)
                            break;

                        // The part is the text between the end of the previous delimiter line and
                        // the two characters before this delimiter, taken to be the CRLF. With
                        // Boundary "--b" and body "--b\r\nA\r\n--b\r\nB\r\n--b--", the hits at 0,
                        // 8 and 16 yield "A" and "B". Text before the first delimiter is never
                        // collected.
                        if (InxEnd > 0) // se individuato un primo boundary, estrai la sottostringa MIME
                            MessageMIMEArray.Add(strResponse.Substring(InxEnd, InxStart - InxEnd - 2));

                        // This skips the delimiter and the two characters after it. The closing
                        // "--b--" also matches as a delimiter, so it ends the last part, and its
                        // trailing dashes are never read as a part.
                        InxEnd = InxStart + Boundary.Length + 2;
                    }

                    // se individuata una sola sottostringa, quella e' l'envelope
                    // se si hanno invece più di una sottostringa, si localizza quella che contiene
                    // <?xml e la si designa come envelope

                    string SOAPEnvelope = string.Empty;
                    int EnvelopeMIME = -1;

                    // The loop does not stop at the first match, so when several parts contain
                    // "<?xml" the last one becomes the envelope. The substring starts at the
                    // declaration, which drops the part's MIME headers.
                    for (int i = 0; i < MessageMIMEArray.Count; i++)
                    {
                        string tempMIME = MessageMIMEArray[i];

                        inx = tempMIME.IndexOf("<?xml");
                        if (inx < 0)
                            continue;
                        else
                        {
                            SOAPEnvelope = tempMIME.Substring(inx);
                            EnvelopeMIME = i;
                            continue;
                        }
                    }

                    // This is reached when no part holds an XML declaration, including a multipart
                    // body with fewer than two delimiters. The generic catch below rethrows it.
                    if (EnvelopeMIME < 0)
                        throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!");

                    byte[] arrHexInclude = null;

                    // verifica se e' presente il nodo Include di XOP
                    // se si, cerca l'attachment corrispondente e lo inserisce a posto del
                    // nodo Include.

                    int inxInclude = SOAPEnvelope.IndexOf("<xop:Include");
                    // Only the first "<xop:Include" in the envelope is looked at.
                    if (inxInclude >= 0)
                    {
                        int inxIncludeNode = inxInclude;
                        // The offset of 23 skips the text '<xop:Include href="cid:', which is 12,
                        // 7 and 4 characters. So the reference is read correctly only with that
                        // exact spelling and single space.
                        inxInclude += 23;
                        // The id runs to the next double quote, which closes the href value.
                        string UUID = SOAPEnvelope.Substring(inxInclude, SOAPEnvelope.IndexOf("\"", inxInclude) - inxInclude);
                        // UrlDecode turns percent escapes such as "%40" back into "@" and '+' into
                        // a space. The result is wrapped as the exact header line "Content-ID:
                        // <id>" that the matching part must contain.
                        UUID = "Content-ID: <" + System.Web.HttpUtility.UrlDecode(UUID) + ">";

                        // Only the part that carries the referenced Content-ID is inlined.
                        for (int i = 0; i < MessageMIMEArray.Count; i++)
                        {
                            // The outer loop looks for a part, other than the envelope part, whose
                            // text contains that Content-ID line.
                            if (i == EnvelopeMIME || MessageMIMEArray[i].IndexOf(UUID) < 0)
                                continue;

                            string tempMIME = MessageMIMEArray[i];
                            // For each such part, the inner loop rescans every part for the same
                            // header line. The body of each part that carries it is placed into
                            // the envelope.
                            foreach (string CondidateMIME in MessageMIMEArray)
                            {
                                inx = CondidateMIME.IndexOf(UUID);
                                if (inx < 0)
                                    continue;

                                // The part's headers end at its first blank line. A part without
                                // one ends the inner scan and leaves the Include node untouched.
                                inx = CondidateMIME.IndexOf("\r\n\r\n");
                                if (inx < 0)
                                {
                                    break;
                                }
                                inx += 4;

                                string EncodedAttachment = CondidateMIME.Substring(inx);

                                // The whole Include node of the envelope gives way to the part's body.
                                SOAPEnvelope = SOAPEnvelope.Remove(inxIncludeNode, SOAPEnvelope.IndexOf(">", inxInclude) + 1 - inxIncludeNode);
                                // The inserted text is the part body as decoded above, up to the
                                // two characters before the next delimiter.
                                SOAPEnvelope = SOAPEnvelope.Insert(inxIncludeNode, EncodedAttachment);
                            }
                            // The list entry of the matching part is then cut down to its body.
                            inx = MessageMIMEArray[i].IndexOf("\r\n\r\n");
                            inx += 4;
                            MessageMIMEArray[i] = MessageMIMEArray[i].Substring(inx);
                        }
                    }

                    // In the multipart case the return value is the envelope text alone, without
                    // any part headers.
                    IncomingString = SOAPEnvelope;
                }
                else // il Contenuto non e' multipart!
                {
                    IncomingString = strResponse;
                }
            }
            catch (System.Net.WebException wex)
            {
                // The exception message is the fallback result. When the server sent a body, such
                // as a SOAP fault with status 500, that body replaces it. Either way the caller
                // receives it as an ordinary return value, not as an exception.
                IncomingString = wex.Message;
                if (wex.Response != null)
                {
                    try
                    {
                        using (var sr = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            IncomingString = sr.ReadToEnd();
                        }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                // "throw;" keeps the original stack trace; this path also carries the no-envelope
                // exception raised above.
                throw;
            }
            finally
            {
                // This runs on every path. After a WebException from GetResponse, resp is still
                // null, and the error stream has already been closed by the using block.
                if (respStream != null)
                    respStream.Close();

                if (resp != null)
                    resp.Close();
            }
            return IncomingString;
        }

        /// <summary>
        /// Reperisce le uscite
        /// </summary>
        /// <param name="input">stream in uscita</param>
        /// <returns>byte[]</returns>
        private byte[] GetData(System.IO.Stream input)
        {
            // The loop reads at most 1,024 bytes per call until Read returns 0 at end of stream. A
            // 2,500-byte body may arrive as 1,024, 1,024 and 452 bytes. The input stream is not
            // closed or rewound here.
            MemoryStream memoryStream = new MemoryStream();
            int bytesRead = 0;
            byte[] buffer = new byte[1024];

            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                memoryStream.Write(buffer, 0, bytesRead);
            }

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Estrae l'allegato binario dai dati ricevuti via http in pattern MTOM
        /// </summary>
        /// <param name="data"></param>
        /// <param name="boundary1"></param>
        /// <param name="boundary2"></param>
        /// <returns></returns>
        private byte[] GetAttachmentData(byte[] data, byte[] boundary1, byte[] boundary2)
        {
            // Null arguments, or a first pattern longer than the data, give null without scanning.
            if (data == null || boundary1 == null || boundary2 == null)
                return null;

            if (boundary1.LongLength > data.LongLength)
                return null;

            // startIndex starts at 0 here, unlike the two-argument overload. With no match, the
            // slice still starts at boundary1.Length.
            int startIndex = 0;
            // Every offset is tried, and scanning goes on after a match, so startIndex ends at the
            // last occurrence of boundary1.
            for (long i = 0; i < data.LongLength; i++)
            {
                long tempCounter = i;
                bool matched = true;

                for (long j = 0; j < boundary1.LongLength; j++)
                {
                    if (data[tempCounter] != boundary1[j])
                    {
                        matched = false;
                        break;
                    }

                    if (tempCounter < data.LongLength)
                    {
                        tempCounter += 1;
                    }
                }
                // tempCounter has advanced once per matched byte, so subtracting the pattern
                // length gives back i, the start of the match.
                if (matched == true)
                    startIndex = Convert.ToInt32(tempCounter - boundary1.LongLength);
            }

            int startPosition = startIndex + boundary1.Length;


            // Only boundary2's length is used; its bytes are never searched for. With 100 bytes of
            // data, a 10-byte boundary1 last found at 20 and an 8-byte boundary2, the copy covers
            // offsets 30 to 91, which is 62 bytes.
            int endPostion = data.Length - boundary2.Length;
            int Length = endPostion - startPosition;

            byte[] arrData;
            try
            {
                // A negative Length makes the array allocation throw, which the empty catch turns
                // into a null result.
                arrData = new byte[Length];
                Array.Copy(data, startPosition, arrData, 0, Length);
                return arrData;
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Estrae l'allegato binario dai dati ricevuti via http in pattern MTOM
        /// </summary>
        /// <param name="data"></param>
        /// <param name="boundary1"></param>
        /// <returns></returns>
        private byte[] GetAttachmentData(byte[] data, byte[] boundary1)
        {
            // Null arguments, or a pattern longer than the data, give null.
            if (data == null || boundary1 == null )
                return null;

            if (boundary1.LongLength > data.LongLength)
                return null;

            // When there is no match, startIndex stays -1 and the slice below is out of range.
            int startIndex = -1;
            // As in the overload above, the last occurrence wins. A later copy of the pattern
            // inside the data moves the start forward.
            for (long i = 0; i < data.LongLength; i++)
            {
                long tempCounter = i;
                bool matched = true;

                for (long j = 0; j < boundary1.LongLength; j++)
                {
                    if (data[tempCounter] != boundary1[j])
                    {
                        matched = false;
                        break;
                    }

                    if (tempCounter < data.LongLength)
                    {
                        tempCounter += 1;
                    }
                }
                if (matched == true)
                    startIndex = Convert.ToInt32(tempCounter - boundary1.LongLength);
            }

            // The slice keeps the pattern itself and runs to the end of the data. With 1,000 bytes
            // and "%PDF-" at 400, the result is the 600 bytes from offset 400, including anything
            // that follows the document in the body.
            int startPosition = startIndex ;


            int endPostion = data.Length ;
            int Length = endPostion - startPosition;

            byte[] arrData;
            try
            {
                // An out-of-range slice, as when the pattern is absent, throws here and gives
                // null rather than an exception.
                arrData = new byte[Length];
                Array.Copy(data, startPosition, arrData, 0, Length);
                return arrData;
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Legge la risposta del web service, Verifica la presenza dell'allegato PDF con pattern prestabilito in Byte Binario.
        /// </summary>
        /// <param name="webrequest">Oggetto HttpWebRequest</param>
        /// <param name="binaryAttach">L'allegato PDF</param>
        /// <returns>risposta del web services.</returns>
        protected  string GetResponsWithPdfBinaryAttach(HttpWebRequest webrequest, out byte[] binaryAttach)
        {
            // Returns the envelope or body text like GetResponse, without XOP inlining, and passes
            // out any bytes found from a "%PDF-" header on.
            List<String> xmlMessageMIMEArray = new List<string>();
            StreamReader respStream = null;
            String IncomingString = string.Empty;
            XmlDocument xDoc = new XmlDocument();
            HttpWebResponse resp = null;
            // binaryAttach is set before the try, so it is null on every path where extraction is
            // not reached, including the WebException path.
            binaryAttach = null;
            try
            {
                resp = (HttpWebResponse)webrequest.GetResponse();

                // The body is read once into bytes because the response stream cannot be read
                // twice. The same bytes then feed both the binary search and the text parsing.
                byte[] raw = GetData(resp.GetResponseStream());
                byte[] startpattern = System.Text.Encoding.UTF8.GetBytes("%PDF-");
              
                // "%PDF-" is searched across the whole raw body, headers and envelope included, so
                // this does not depend on the MIME parsing below. It gives null when the marker is
                // absent.
                binaryAttach = GetAttachmentData(raw, startpattern);

                MemoryStream stream = new MemoryStream(raw);
             
                // This reader uses UTF-8 by default and switches encoding only if the bytes start
                // with a byte order mark.
                StreamReader streamreader = new StreamReader(stream);           
                string strResponse = streamreader.ReadToEnd();
              
                // Parsing dell'envelope di risposta in caso di MTOM
                // -------------------------------------------------
                int inx = resp.ContentType.ToLower().IndexOf("boundary=");
                if (inx > 0)
                {
                    // trova la stringa boundary della risposta
                    inx += "boundary=".Length;
                    // The boundary is taken as in GetResponse: from after "boundary=" up to the
                    // next ';' or the end of the header.
                    int index_semicolon = resp.ContentType.IndexOf(";", inx) > -1 ? resp.ContentType.IndexOf(";", inx) : resp.ContentType.Length;
                    string Boundary = "--" + resp.ContentType.Substring(inx, index_semicolon - inx);
                    // Se presenta doppio apostrofo lo toglie
                    Boundary = Boundary.Replace("\"", string.Empty);

                    // ricerca le occorrenze della stringa boundary nel contenuto
                    int InxStart = -1;
                    int InxEnd = 0;
                    while (true)
                    {
                        InxStart = strResponse.IndexOf(Boundary, InxStart + 1);
                        if (InxStart < 0)
                            break;

                        // The same slicing as in GetResponse applies: each part excludes its
                        // delimiter line and the CRLF before the next delimiter.
                        if (InxEnd > 0) // se individuato un primo boundary, estrai la sottostringa MIME
                            xmlMessageMIMEArray.Add(strResponse.Substring(InxEnd, InxStart - InxEnd - 2));

                        InxEnd = InxStart + Boundary.Length + 2;
                    }

                    // se individuata una sola sottostringa, quella e' l'envelope
                    // se si hanno invece più di una sottostringa, si localizza quella che contiene
                    // <?xml e la si designa come envelope

                    string SOAPEnvelope = string.Empty;
                    int EnvelopeMIME = -1;

                    for (int i = 0; i < xmlMessageMIMEArray.Count; i++)
                    {
                        string tempMIME = xmlMessageMIMEArray[i];

                        inx = tempMIME.IndexOf("<?xml");
                        if (inx < 0)
                            continue;
                        else
                        {
                            SOAPEnvelope = tempMIME.Substring(inx);
                            EnvelopeMIME = i;
                            continue;
                        }
                    }

                    if (EnvelopeMIME < 0)
                        throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!");

                    // The envelope is returned as found. An Include reference in it is not
                    // replaced, so the PDF reaches the caller only through binaryAttach.
                    IncomingString = SOAPEnvelope;
                }
                else // il Contenuto non e' multipart!
                {
                    IncomingString = strResponse;
                }
            }
            catch (System.Net.WebException wex)
            {
                // As in GetResponse, the error body or message becomes the return value.
                IncomingString = wex.Message;
                if (wex.Response != null)
                {
                    try
                    {
                        using (var sr = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            IncomingString = sr.ReadToEnd();
                        }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                // As in GetResponse, any other failure here, including a reply with no envelope
                // part, is thrown rather than returned as the reply.
                throw;
            }
            finally
            {
                if (respStream != null)
                    respStream.Close();

                if (resp != null)
                    resp.Close();
            }

           
            return IncomingString;
        }

        /// <summary>
        /// Legge la risposta del web services, restituendo i dati sotto forma di lista di stream.
        /// </summary>
        /// <param name="webrequest">Oggetto HttpWebRequest</param>
        /// <returns>risposta del web services.</returns>
        protected string GetResponse2(HttpWebRequest webrequest, out List<String> oRespContent)
        {
            // The list is created before the try so the out parameter always gets a list, even on
            // the error path.
            List<String> xmlMessageMIMEArray = new List<string>();
            StreamReader respStream = null;
            String IncomingString = string.Empty;
            XmlDocument xDoc = new XmlDocument();
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)webrequest.GetResponse();

                byte[] raw = GetData(resp.GetResponseStream());

                MemoryStream stream = new MemoryStream(raw);

                StreamReader streamreader = new StreamReader(stream);
                string strResponse = streamreader.ReadToEnd();


                // Parsing dell'envelope di risposta in caso di MTOM
                // -------------------------------------------------
                int inx = resp.ContentType.ToLower().IndexOf("boundary=");
                // trova la stringa boundary della risposta
                if (inx > 0)
                {
                    inx += "boundary=".Length;
                    int index_semicolon = resp.ContentType.IndexOf(";", inx) > -1 ? resp.ContentType.IndexOf(";", inx) : resp.ContentType.Length;
                    string Boundary = "--" + resp.ContentType.Substring(inx, index_semicolon - inx);
                    // Se presenta doppio apostrofo lo toglie
                    Boundary = Boundary.Replace("\"", string.Empty);

                    // ricerca le occorrenze della stringa boundary nel contenuto
                    int InxStart = -1;
                    // InxEnd starts at -1 so that the first delimiter opens a part even when it
                    // sits at offset 0.
                    int InxEnd = -1;
                    while (true)
                    {
                        InxStart = strResponse.IndexOf(Boundary, InxStart + 1);
                        if (InxStart < 0)
                            break;

                        // Each part runs from its own delimiter to two characters before the next
                        // one. With body "--b\r\nA\r\n--b\r\nB\r\n--b--", the parts are "--b\r\nA"
                        // and "--b\r\nB".
                        if (InxEnd >= 0) // se individuato un primo boundary, estrai la sottostringa MIME
                            xmlMessageMIMEArray.Add(strResponse.Substring(InxEnd, InxStart - InxEnd - 2));

                        // Here the next part starts at the delimiter itself, not after it, so
                        // every part keeps its delimiter line. Callers of the returned list get
                        // those raw parts.
                        InxEnd = InxStart;
                    }

                    // se individuata una sola sottostringa, quella e' l'envelope
                    // se si hanno invece più di una sottostringa, si localizza quella che contiene
                    // <?xml e la si designa come envelope

                    string SOAPEnvelope = string.Empty;
                    int EnvelopeMIME = -1;

                    for (int i = 0; i < xmlMessageMIMEArray.Count; i++)
                    {
                        string tempMIME = xmlMessageMIMEArray[i];

                        inx = tempMIME.IndexOf("<?xml");
                        if (inx < 0)
                            continue;
                        else
                        {
                            // Only the returned envelope string loses the part headers; the list
                            // entries keep their delimiter and header lines.
                            SOAPEnvelope = tempMIME.Substring(inx);
                            EnvelopeMIME = i;
                            continue;
                        }
                    }

                    if (EnvelopeMIME < 0)
                        throw new Exception("Nessuna SOAPEnvelope rilevata nella response ricevuta!");

                    IncomingString = SOAPEnvelope;
                }
                else // il Contenuto non e' multipart!
                {
                    // A non-multipart reply leaves the list empty.
                    IncomingString = strResponse;
                }
            }
            catch (System.Net.WebException wex)
            {
                // On this path, too, the error text is returned, along with the list as filled so
                // far.
                IncomingString = wex.Message;
                if (wex.Response != null)
                {
                    try
                    {
                        using (var sr = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            IncomingString = sr.ReadToEnd();
                        }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                throw;
            }
            finally
            {
                if (respStream != null)
                    respStream.Close();

                if (resp != null)
                    resp.Close();
            }

            // The list is returned even after a network error and can be empty. It holds every part
            // found, including the envelope part.
            oRespContent = xmlMessageMIMEArray;

            return IncomingString;
        }

        /// <summary>
        /// esegue l'operazione RegexReplace, indicando il parametro in errore in caso di eccezione.
        /// </summary>
        /// <param name="Input">Stringa sorgente</param>
        /// <param name="Pattern">Stringa da sostituire</param>
        /// <param name="Replacement">Stringa di sostituzione</param>
        /// <param name="ParameterDesc">Parametro corrente di validazione.</param>
        /// <returns>stringa elaborata</returns>
        protected string RegexReplace(string Input, string Pattern, string Replacement, string ParameterDesc)
        {
            // The pattern matches case-insensitively. Replacement is read with regex substitution
            // rules, so "$0" or "$1" in it would be expanded rather than copied.
            string RtnVal;
            try
            {
                RtnVal = Regex.Replace(Input, Pattern, Replacement, RegexOptions.IgnoreCase);
            }
            catch (System.Exception exp)
            {
                // The new exception names the parameter and the pattern, and keeps the original as
                // its inner exception.
                throw new Exception(string.Format("Errore sul parametro '{0}' ({1})",
                    ParameterDesc, Pattern), exp);
            }

            return RtnVal;
        }
        #endregion

        #region send soap message

        /// <summary>
        /// Builds, logs and sends the request, then reads the reply with
        /// GetResponsWithPdfBinaryAttach, so the caller gets the envelope text plus any PDF bytes.
        /// SoapToSend holds the text written before the attachment bytes.
        /// </summary>
        public string SendSoapMessage(string message, string action, string uri, SoapVersion Vers, int TOut, SoapSecurityToken SecToken,
            byte[] soapAttachment, X509Certificate2 certificate, out string SoapToSend, out byte[] binaryAttach)
        {
            string IncomingString = string.Empty;
            string outgoingMessage = string.Empty;
            try
            {
                #region Intestazioni WS

                // Imposta le Intestazioni comuni
                // ------------------------------
                string mimeBoundary = "uuid:" + Guid.NewGuid().ToString();
                string rootPartCID = "urn:uuid:" + Guid.NewGuid().ToString();
                string attachmentCID = Guid.NewGuid().ToString(); // locazione dell'allegato

                // Gestisce le connessioni in HTTPS autenticate
                // --------------------------------------------
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                // The certificate is offered to the server during the TLS handshake when it asks
                // for client authentication.
                if (certificate != null)
                    webrequest.ClientCertificates.Add(certificate);

                // Both the wait for the response and each stream read or write are limited to
                // 120000 ms, which is two minutes.
                webrequest.Timeout = 120000;
                webrequest.ReadWriteTimeout = 120000;

                #region Intestazioni - Versione SOAP
                // set to SOAP 1.2 if specified by API Specs
                // -----------------------------------------
                if (Vers == SoapVersion.SOAP12)
                {
                    // For SOAP 1.2, the action travels as a parameter of the content type. Action
                    // "urn:x" gives 'application/soap+xml; charset=utf-8;action="urn:x"'.
                    string contypeheader = "application/soap+xml; charset=utf-8";
                    if (!string.IsNullOrEmpty(action))
                        contypeheader += ";action=\"" + action + "\"";

                    webrequest.ContentType = contypeheader;
                }
                else
                {
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }
                #endregion Version soap

                webrequest.Method = "POST";

                // A SOAPAction header, with the action in double quotes, is added only for
                // SoapVersion.SOAP10 with a non-empty action.
                if (Vers == SoapVersion.SOAP10)
                    if (!string.IsNullOrEmpty(action))
                        SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Imposta il proxy se intestati
                // -----------------------------
                if (!string.IsNullOrEmpty(ProxyServer))
                {
                    WebProxy wProxy;
                    // The second constructor argument is bypassOnLocal. When it is true, requests
                    // to local addresses skip the proxy. Credentials are attached only when a user
                    // name is set; the password may be null.
                    wProxy = new WebProxy(ProxyServer, true);
                    if (!string.IsNullOrEmpty(ProxyUsername))
                        wProxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);

                    webrequest.Proxy = wProxy;
                }
                #endregion Intestazioni WS

                #region Invio Messaggio

                #region Imposta il messaggio da inviare
                // Inserimento del SAML
                // ----------------------
                SoapToSend = CleanEnvelope(message);
                // The placeholder is matched in any case and replaced with an empty string when
                // there is no token. The assertion text is a regex replacement, so any '$'
                // sequences in it are read as substitutions.
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                    SecToken == null ? string.Empty : SecToken.Assertion, RegexOptions.IgnoreCase);

                if (SecToken != null)
                    SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                        SecToken.Assertion, RegexOptions.IgnoreCase);

                // Reinserimento del Message-UUID
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                // Each call puts a new "urn:uuid:" message id in place of PLACEHOLDER_MESSAGEUUID.
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Reinserimento del WS-Addressing To
                // ----------------------------------
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // sostituisce l'allegato
                // -----------------------
                string attachmentSep = string.Empty;

                // The MTOM wrapping is built only for SOAP 1.2 with an attachment; otherwise
                // attachmentSep stays empty.
                if (Vers == SoapVersion.SOAP12)
                {
                    if (soapAttachment != null)
                    {
                        // The root part gets a delimiter line, then Content-ID "<0.urn:uuid:...>",
                        // 8bit transfer encoding and an XOP content type that names SOAP 1.2. A
                        // blank line separates these headers from the envelope.
                        SoapToSend = "--" + mimeBoundary + CRLF +
                            "Content-ID: <0." + rootPartCID + ">" + CRLF +
                            "Content-Transfer-Encoding: 8bit" + CRLF +
                            "Content-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"" + CRLF +
                            CRLF + SoapToSend;
                        // The attachment placeholder in the envelope becomes a "cid:" reference to
                        // the attachment part's Content-ID.
                        SoapToSend = SoapToSend.Replace("PLACEHOLDER_ATTACHMENT_UUID", "cid:" + attachmentCID);
                        // After the envelope come a blank line, the next delimiter and the
                        // attachment part's headers. The headers end with a blank line, so the raw
                        // attachment bytes follow straight on.
                        SoapToSend = SoapToSend + CRLF + CRLF + "--" + mimeBoundary + CRLF;
                        SoapToSend = SoapToSend +
                            "Content-ID: <" + attachmentCID + ">" + CRLF +
                            "Content-Transfer-Encoding: binary" + CRLF +
                            "Content-Type: application/octet-stream" + CRLF +
                            CRLF;
                        // The closing delimiter, with its trailing "--", is written after the
                        // attachment bytes.
                        attachmentSep = CRLF + CRLF + "--" + mimeBoundary + "--" + CRLF;
                    }
                }

                #endregion

                // Predispone il payload da scrivere a mezzo HttpWebRequest
                Stream newStream = null;
                try
                {



                    // ServicePointManager's callback is static. Assigning it here makes every
                    // later HTTPS request in the application domain accept a server certificate
                    // only when there are no SSL policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;

                    outgoingMessage = SoapToSend + attachmentSep;
                    // The text passed to Tools.LogRequest has the assertion removed; the bytes
                    // sent still contain it.
                    string logStream = (SecToken != null && !string.IsNullOrEmpty(SecToken.Assertion))
                        ? outgoingMessage.Replace(SecToken.Assertion, string.Empty) : outgoingMessage;
                    Tools.LogRequest(logStream, "SELRIVO", "OLTRECUP_OK", true, ".xml");

                    int dataLength = 0;
                    // Lengths are counted in UTF-8 bytes, not characters, because the content
                    // length is a byte count.
                    byte[] requestBytes = Encoding.UTF8.GetBytes(SoapToSend);
                    dataLength += requestBytes.Length;

                    byte[] closingDelimiterBytes = null;
                    if (!string.IsNullOrEmpty(attachmentSep))
                    {
                        closingDelimiterBytes = Encoding.UTF8.GetBytes(attachmentSep);
                        dataLength += closingDelimiterBytes.Length;
                    }

                    if (soapAttachment != null)
                        dataLength += soapAttachment.Length;

                    // The declared length must equal the bytes written below: envelope text,
                    // attachment and closing delimiter. For example, 1,000 + 50,000 + 50 gives
                    // 51,050. If they differ, the request stream throws.
                    webrequest.ContentLength = dataLength;
                    // With KeepAlive off, the request asks the server to close the connection
                    // after this reply.
                    webrequest.KeepAlive = false;

                    // The three pieces are written in order: the text with the MIME headers, the
                    // raw attachment, then the closing delimiter.
                    newStream = webrequest.GetRequestStream();
                    newStream.Write(requestBytes, 0, requestBytes.Length);
                    if (soapAttachment != null)
                        newStream.Write(soapAttachment, 0, soapAttachment.Length);
                    if (closingDelimiterBytes != null)
                        newStream.Write(closingDelimiterBytes, 0, closingDelimiterBytes.Length);

                    newStream.Close();
                }
                catch (System.Exception ex)
                {
                    // On a write failure the stream is closed, with errors while closing ignored,
                    // and the exception is passed on to the caller.
                    try
                    {
                        if (newStream != null)
                            newStream.Close();
                    }
                    catch { }
                    throw ex;
                }
                #endregion Invio Messaggio


                // Effettua il recupero della risposta
                IncomingString = GetResponsWithPdfBinaryAttach(webrequest, out binaryAttach);


            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return IncomingString;
        }


        /// <summary>
        /// Invia il messaggio SOAP verso l'host
        /// </summary>
        /// <param name="message"></param>
        /// <param name="action"></param>
        /// <param name="uri"></param>
        /// <param name="Vers"></param>
        /// <param name="TOut"></param>
        /// <param name="SecToken"></param>
        /// <param name="soapAttachment"></param>
        /// <param name="certificate"></param>
        /// <param name="SoapToSend"></param>
        /// <param name="RespContent">out il contenuto della response</param>
        /// <returns></returns>
        public string SendSoapMessage(string message, string action, string uri, SoapVersion Vers, int TOut, SoapSecurityToken SecToken,
            byte[] soapAttachment, X509Certificate2 certificate, out string SoapToSend, out List<String> RespContent)
        {
            // Builds and sends the same request as the overload above. Here the timeouts come from
            // TOut, nothing is logged, and the reply goes through GetResponse2, whose raw MIME
            // parts are passed out in RespContent.
            string IncomingString = string.Empty;
            string outgoingMessage = string.Empty;
            try
            {
                #region Intestazioni WS

                // Imposta le Intestazioni comuni
                // ------------------------------
                string mimeBoundary = "uuid:" + Guid.NewGuid().ToString();
                string rootPartCID = "urn:uuid:" + Guid.NewGuid().ToString();
                string attachmentCID = Guid.NewGuid().ToString(); // locazione dell'allegato

                // Gestisce le connessioni in HTTPS autenticate
                // --------------------------------------------
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                if (certificate != null)
                    webrequest.ClientCertificates.Add(certificate);

                // TOut is in milliseconds for both limits. HttpWebRequest rejects negative values
                // other than -1, which means no limit.
                webrequest.Timeout = TOut;
                webrequest.ReadWriteTimeout = TOut;

                #region Intestazioni - Versione SOAP
                // set to SOAP 1.2 if specified by API Specs
                // -----------------------------------------
                if (Vers == SoapVersion.SOAP12)
                {
                    string contypeheader = "application/soap+xml; charset=utf-8";
                    if (!string.IsNullOrEmpty(action))
                        contypeheader += ";action=\"" + action + "\"";

                    webrequest.ContentType = contypeheader;
                }
                else
                {
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }
                #endregion Version soap

                webrequest.Method = "POST";

                if (Vers == SoapVersion.SOAP10)
                    if (!string.IsNullOrEmpty(action))
                        SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Imposta il proxy se intestati
                // -----------------------------
                if (!string.IsNullOrEmpty(ProxyServer))
                {
                    WebProxy wProxy;
                    wProxy = new WebProxy(ProxyServer, true);
                    if (!string.IsNullOrEmpty(ProxyUsername))
                        wProxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);

                    webrequest.Proxy = wProxy;
                }
                #endregion Intestazioni WS

                #region Invio Messaggio

                #region Imposta il messaggio da inviare
                // Inserimento del SAML
                // ----------------------
                SoapToSend = CleanEnvelope(message);
                // As above, the assertion, or an empty string when there is no token, takes the
                // place of the placeholder.
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                    SecToken == null ? string.Empty : SecToken.Assertion, RegexOptions.IgnoreCase);


                // Reinserimento del Message-UUID
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Reinserimento del WS-Addressing To
                // ----------------------------------
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // sostituisce l'allegato
                // -----------------------
                string attachmentSep = string.Empty;

                // The multipart wrapping and its closing delimiter are built exactly as in the
                // first overload.
                if (Vers == SoapVersion.SOAP12)
                {
                    if (soapAttachment != null)
                    {
                        SoapToSend = "--" + mimeBoundary + CRLF +
                            "Content-ID: <0." + rootPartCID + ">" + CRLF +
                            "Content-Transfer-Encoding: 8bit" + CRLF +
                            "Content-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"" + CRLF +
                            CRLF + SoapToSend;
                        SoapToSend = SoapToSend.Replace("PLACEHOLDER_ATTACHMENT_UUID", "cid:" + attachmentCID);
                        SoapToSend = SoapToSend + CRLF + CRLF + "--" + mimeBoundary + CRLF;
                        SoapToSend = SoapToSend +
                            "Content-ID: <" + attachmentCID + ">" + CRLF +
                            "Content-Transfer-Encoding: binary" + CRLF +
                            "Content-Type: application/octet-stream" + CRLF +
                            CRLF;
                        attachmentSep = CRLF + CRLF + "--" + mimeBoundary + "--" + CRLF;
                    }
                }

                #endregion

                // Predispone il payload da scrivere a mezzo HttpWebRequest
                Stream newStream = null;
                try
                {



                    // This sets the same static certificate check as in the first overload,
                    // affecting all later requests.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;

                    outgoingMessage = SoapToSend + attachmentSep;

                    int dataLength = 0;
                    byte[] requestBytes = Encoding.UTF8.GetBytes(SoapToSend);
                    dataLength += requestBytes.Length;

                    byte[] closingDelimiterBytes = null;
                    if (!string.IsNullOrEmpty(attachmentSep))
                    {
                        closingDelimiterBytes = Encoding.UTF8.GetBytes(attachmentSep);
                        dataLength += closingDelimiterBytes.Length;
                    }

                    if (soapAttachment != null)
                        dataLength += soapAttachment.Length;

                    // The content length is the sum of the three byte arrays, as in the first
                    // overload.
                    webrequest.ContentLength = dataLength;
                    webrequest.KeepAlive = false;

                    newStream = webrequest.GetRequestStream();
                    newStream.Write(requestBytes, 0, requestBytes.Length);
                    if (soapAttachment != null)
                        newStream.Write(soapAttachment, 0, soapAttachment.Length);
                    if (closingDelimiterBytes != null)
                        newStream.Write(closingDelimiterBytes, 0, closingDelimiterBytes.Length);

                    newStream.Close();
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        if (newStream != null)
                            newStream.Close();
                    }
                    catch { }
                    throw ex;
                }
                #endregion Invio Messaggio

                // Effettua il recupero della risposta
                IncomingString = GetResponse2(webrequest, out RespContent);
            }
            catch (System.Exception ex)
            {

                throw ex;
            }

            return IncomingString;
        }

        /// <summary>
        /// Builds and sends the request as the TOut overload does, and returns GetResponse's text.
        /// In a multipart reply, that text has its XOP Include replaced by the referenced part's
        /// body.
        /// </summary>
        public string SendSoapMessage(
           string message,
           string action,
           string uri,
           SoapVersion Vers,
           int TOut,
           SoapSecurityToken SecToken,
           byte[] soapAttachment,
           X509Certificate2 certificate,
           out string SoapToSend)
        {
            string IncomingString = string.Empty;
            string outgoingMessage = string.Empty;
            try
            {
                #region Intestazioni WS

                // Imposta le Intestazioni comuni
                // ------------------------------
                string mimeBoundary = "uuid:" + Guid.NewGuid().ToString();
                string rootPartCID = "urn:uuid:" + Guid.NewGuid().ToString();
                string attachmentCID = Guid.NewGuid().ToString(); // locazione dell'allegato

                // Gestisce le connessioni in HTTPS autenticate
                // --------------------------------------------
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(uri));
                if (certificate != null)
                    webrequest.ClientCertificates.Add(certificate);

                // TOut, in milliseconds, limits both the wait for the response and each stream
                // operation.
                webrequest.Timeout = TOut;
                webrequest.ReadWriteTimeout = TOut;

                #region Intestazioni - Versione SOAP
                // set to SOAP 1.2 if specified by API Specs
                // -----------------------------------------
                if (Vers == SoapVersion.SOAP12)
                {
                    string contypeheader = "application/soap+xml; charset=utf-8";
                    if (!string.IsNullOrEmpty(action))
                        contypeheader += ";action=\"" + action + "\"";

                    webrequest.ContentType = contypeheader;
                }
                else
                {
                    webrequest.ContentType = "text/xml; charset=utf-8";
                }
                #endregion Version soap

                webrequest.Method = "POST";

                if (Vers == SoapVersion.SOAP10)
                    if (!string.IsNullOrEmpty(action))
                        SetHeader(webrequest, "SOAPAction", "\"" + action + "\"");

                // Imposta il proxy se intestati
                // -----------------------------
                if (!string.IsNullOrEmpty(ProxyServer))
                {
                    WebProxy wProxy;
                    wProxy = new WebProxy(ProxyServer, true);
                    if (!string.IsNullOrEmpty(ProxyUsername))
                        wProxy.Credentials = new NetworkCredential(ProxyUsername, ProxyPassword);

                    webrequest.Proxy = wProxy;
                }
                #endregion Intestazioni WS

                #region Invio Messaggio

                #region Imposta il messaggio da inviare
                // Inserimento del SAML
                // ----------------------
                SoapToSend = CleanEnvelope(message);
                // The placeholder is replaced once, with the assertion or an empty string.
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_SAMLASSERTION",
                    SecToken == null ? string.Empty : SecToken.Assertion, RegexOptions.IgnoreCase);


                // Reinserimento del Message-UUID
                string messageUUID = "urn:uuid:" + Guid.NewGuid().ToString();
                SoapToSend = Regex.Replace(SoapToSend, "PLACEHOLDER_MESSAGEUUID", messageUUID, RegexOptions.IgnoreCase);

                // Reinserimento del WS-Addressing To
                // ----------------------------------
                SoapToSend = RegexReplace(SoapToSend, "PLACEHOLDER_HEADER_TO", uri, "WS URI");

                // sostituisce l'allegato
                // -----------------------
                string attachmentSep = string.Empty;

                // As in the other overloads, only a SOAP 1.2 request with an attachment is wrapped
                // as multipart.
                if (Vers == SoapVersion.SOAP12)
                {
                    if (soapAttachment != null)
                    {
                        SoapToSend = "--" + mimeBoundary + CRLF +
                            "Content-ID: <0." + rootPartCID + ">" + CRLF +
                            "Content-Transfer-Encoding: 8bit" + CRLF +
                            "Content-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"" + CRLF +
                            CRLF + SoapToSend;
                        SoapToSend = SoapToSend.Replace("PLACEHOLDER_ATTACHMENT_UUID", "cid:" + attachmentCID);
                        SoapToSend = SoapToSend + CRLF + CRLF + "--" + mimeBoundary + CRLF;
                        SoapToSend = SoapToSend +
                            "Content-ID: <" + attachmentCID + ">" + CRLF +
                            "Content-Transfer-Encoding: binary" + CRLF +
                            "Content-Type: application/octet-stream" + CRLF +
                            CRLF;
                        attachmentSep = CRLF + CRLF + "--" + mimeBoundary + "--" + CRLF;
                    }
                }

                #endregion

                // Predispone il payload da scrivere a mezzo HttpWebRequest
                Stream newStream = null;
                try
                {



                    // This sets the same static certificate callback as the other overloads.
                    ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;

                    outgoingMessage = SoapToSend + attachmentSep;

                    int dataLength = 0;
                    byte[] requestBytes = Encoding.UTF8.GetBytes(SoapToSend);
                    dataLength += requestBytes.Length;

                    byte[] closingDelimiterBytes = null;
                    if (!string.IsNullOrEmpty(attachmentSep))
                    {
                        closingDelimiterBytes = Encoding.UTF8.GetBytes(attachmentSep);
                        dataLength += closingDelimiterBytes.Length;
                    }

                    if (soapAttachment != null)
                        dataLength += soapAttachment.Length;

                    // Connection reuse is off here as well, and the length covers the text,
                    // attachment and closing delimiter.
                    webrequest.ContentLength = dataLength;
                    webrequest.KeepAlive = false;

                    newStream = webrequest.GetRequestStream();
                    newStream.Write(requestBytes, 0, requestBytes.Length);
                    if (soapAttachment != null)
                        newStream.Write(soapAttachment, 0, soapAttachment.Length);
                    if (closingDelimiterBytes != null)
                        newStream.Write(closingDelimiterBytes, 0, closingDelimiterBytes.Length);

                    newStream.Close();
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        if (newStream != null)
                            newStream.Close();
                    }
                    catch { }
                    throw ex;
                }
                #endregion Invio Messaggio

                // Effettua il recupero della risposta
                IncomingString = GetResponse(webrequest);
            }
            catch (System.Exception ex)
            {

                throw ex;
            }

            // The reply text comes back whether it is an envelope, a whole body or error text from
            // a failed HTTP call.
            return IncomingString;
        }
        #endregion

        /// <summary>
        /// Parsa il fault nel SoapMessage, e rilancia una SoapException con il 
        /// messaggio corretto..
        /// </summary>
        /// <param name="doc">XML del messaggio</param>
        protected void ParseFaultException(XmlDocument doc)
        {
            // Returns normally when the document holds no fault, so it can be called on every
            // reply. When there is a fault, it always throws, either a SoapException or a
            // SoapClientException.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Only the SOAP 1.1 envelope namespace is mapped, so a fault inside a SOAP 1.2
            // envelope is not found and the method returns without throwing.
            nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            nsmgr.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");
            // Cerca il nodo Fault
            XmlNode fNode = doc.SelectSingleNode("//soap:Envelope/soap:Body/soap:Fault", nsmgr);

            if (fNode == null) return;

            // Parsing Fault da webservice .net 
            try
            {
                // If faultcode or faultstring is missing, the null dereference throws, and control
                // falls to the second layout below. faultactor and detail are optional.
                string faultcode = fNode.SelectSingleNode("soap:faultcode", nsmgr).InnerText;
                // faultstring becomes the SoapException message, and faultcode is used unchanged
                // as the local name of the qualified code, prefix included.
                string faultstring = fNode.SelectSingleNode("soap:faultstring", nsmgr).InnerText;
                string faultactor = fNode.SelectSingleNode("soap:faultactor", nsmgr)?.InnerText;
                // Only the first child node of detail is passed on, not the detail element itself.
                XmlNode faultdetail = fNode.SelectSingleNode("soap:detail", nsmgr)?.ChildNodes[0];

                throw new SoapException(faultstring, new XmlQualifiedName(faultcode), faultactor, faultdetail);
            }
            catch (System.Web.Services.Protocols.SoapException sexp)
            {
                // The SoapException thrown just above would otherwise be caught by the generic
                // catch below. Catching it first lets it reach the caller.
                throw sexp;

            }
            // Parsing FAult da webservice in java 
            catch (System.Exception e)
            {
                string descErrore = "";
                string codice = "";
                // The second layout expects an unqualified "detail" element whose first child
                // holds WS-BaseFaults Description and ErrorCode elements. If any of these is
                // missing, a NullReferenceException leaves the method instead.
                XmlNode faultdetail = fNode.SelectSingleNode("detail", nsmgr).ChildNodes[0];
                descErrore = faultdetail.SelectSingleNode("wsrf-bf:Description", nsmgr).InnerText;
                codice = faultdetail.SelectSingleNode("wsrf-bf:ErrorCode", nsmgr).InnerText;


                // The error code and the description are passed to SoapClientException in that
                // order.
                throw new SoapClientException(codice, descErrore);
            }
        }
    }
}
