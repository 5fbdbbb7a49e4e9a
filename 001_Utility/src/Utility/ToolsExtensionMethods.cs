/*
 * Groups extension helpers: a null-returning dictionary lookup, UTF-8 hex encoding,
 * word-justification of label text, a forwarder for contact address checks, and JSON log strings
 * for HTTP requests and responses. Justify picks the usable width and a measuring function that
 * matches how the label draws, then JustifyText wraps each paragraph greedily. FillLine widens the
 * gaps of each wrapped line, and Join rebuilds that line from its words and gaps. The request
 * overload of Serialize returns the request body through an out parameter, and the response
 * overload takes that string as its request body instead of reading the request content.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;

namespace Utility
{
    public static class ToolsExtensionMethods
    {
        /// <summary>
        /// The value under key, or null when the key is missing.
        /// </summary>
        public static string GetParameter(this Dictionary<string, string> parameters, string key)
        {
            return parameters.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>
        /// The UTF-8 bytes of the text as upper-case hex, two digits a byte: "AB" gives "4142".
        /// </summary>
        public static string StringToHex(this string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Justifies the label's text to the label's width: words are wrapped into lines that fit, and
        /// every wrapped line but the last of its paragraph is widened with spaces up to the width.
        /// The label shows the result, which is also returned; text that fits on one line stays as it is.
        /// </summary>
        public static string Justify(this Label label)
        {
            // MaximumSize wins when it has a width, else the current width is used; with
            // MaximumSize width 0, Width 200 and Padding 5 on each side, the text gets 190.
            int width = label.MaximumSize.Width > 0 ? label.MaximumSize.Width : label.Width;
            width -= label.Padding.Horizontal;
            // Measured as the label draws: GDI+ with compatible text rendering, GDI otherwise.
            using (System.Drawing.Graphics graphics = label.CreateGraphics())
            {
                Func<string, int> measure = label.UseCompatibleTextRendering
                    ? s => (int)Math.Ceiling(graphics.MeasureString(s, label.Font).Width)
                    : (Func<string, int>)(s => TextRenderer.MeasureText(graphics, s, label.Font, new System.Drawing.Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width);
                label.Text = JustifyText(label.Text, width, measure);
            }
            return label.Text;
        }

        private static string JustifyText(string text, int width, Func<string, int> measure)
        {
            List<string> paragraphs = new List<string>();
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                List<string> lines = new List<string>();
                List<string> line = new List<string>();
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A word moves to a new line only when the line already has words, so a single
                    // word wider than the width still gets a line of its own.
                    if (line.Count > 0 && measure(string.Join(" ", line) + " " + word) > width)
                    {
                        lines.Add(FillLine(line, width, measure));
                        line.Clear();
                    }
                    line.Add(word);
                }
                // With no line break the paragraph is kept exactly as given, original spacing
                // included; empty paragraphs pass through this way too.
                if (lines.Count == 0)
                {
                    paragraphs.Add(paragraph);
                    continue;
                }
                // The last line of a wrapped paragraph stays ragged with single spaces.
                lines.Add(string.Join(" ", line));
                paragraphs.Add(string.Join(Environment.NewLine, lines));
            }
            // Input "\r\n" is first reduced to "\n", and output lines and paragraphs are joined
            // with Environment.NewLine.
            return string.Join(Environment.NewLine, paragraphs);
        }

        private static string FillLine(List<string> words, int width, Func<string, int> measure)
        {
            // Zero or one word leaves no gap to widen.
            if (words.Count < 2) return words.Count == 1 ? words[0] : string.Empty;
            string[] gaps = Enumerable.Repeat(" ", words.Count - 1).ToArray();
            // Gaps get one extra space each in turn, starting again at the first; with three words
            // the order is gap 0, gap 1, gap 0 and so on. The starting line fits, because each of
            // its words was added only after the single-spaced line measured within the width. On
            // the first overflow that last space is removed, so earlier gaps may end one space
            // wider than later ones.
            for (int i = 0; ; i = (i + 1) % gaps.Length)
            {
                gaps[i] += " ";
                if (measure(Join(words, gaps)) > width)
                {
                    gaps[i] = gaps[i].Substring(1);
                    return Join(words, gaps);
                }
            }
        }

        private static string Join(List<string> words, string[] gaps)
        {
            // Callers pass at least two words, so words[0] exists and gaps has one fewer entry
            // than words.
            StringBuilder sb = new StringBuilder(words[0]);
            for (int i = 0; i < gaps.Length; i++) sb.Append(gaps[i]).Append(words[i + 1]);
            return sb.ToString();
        }

        /// <summary>
        /// Forwards to Tools.IsValid with the address moved in front of its type.
        /// </summary>
        public static bool IsValid(this Tools.ContactAddressType contactAddressType, string contactAddress, out string errMsg, out string infoMsg) => Tools.IsValid(contactAddress, contactAddressType, out errMsg, out infoMsg);

        public static string Serialize(this HttpRequestMessage request, JsonSerializerSettings logSettings, out string requestContentString)
        {
            requestContentString = null;
            string message = string.Empty;

            try
            {
                // The content is read synchronously through Result; a null request or null content
                // leaves the body null.
                requestContentString = request?.Content?.ReadAsStringAsync()?.Result;

                // Header collections become key-to-values dictionaries so they serialize as JSON
                // objects.
                var requestParts = new
                {
                    request?.Version,
                    Content = new
                    {
                        Headers = request?.Content?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                        Body = requestContentString
                    },
                    request?.Method,
                    request?.RequestUri,
                    Headers = request?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                    request?.Properties,
                };

                message = JsonConvert.SerializeObject(requestParts, logSettings);
            }
            catch { }

            return message;
        }

        /// <summary>
        /// The request body comes from the caller, usually the out value of the request overload.
        /// </summary>
        public static string Serialize(this HttpResponseMessage response, JsonSerializerSettings logSettings, string requestContentString)
        {
            string message = string.Empty;

            try
            {
                var responseParts = new
                {
                    response?.Version,
                    Content = new
                    {
                        Headers = response?.Content?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                        Body = response?.Content?.ReadAsStringAsync()?.Result
                    },
                    response?.StatusCode,
                    response?.ReasonPhrase,
                    Headers = response?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                    RequestMessage = new
                    {
                        response?.RequestMessage?.Version,
                        Content = new
                        {
                            Headers = response?.RequestMessage?.Content?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                            Body = requestContentString
                        },
                        response?.RequestMessage?.Method,
                        response?.RequestMessage?.RequestUri,
                        Headers = response?.RequestMessage?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                        response?.RequestMessage?.Properties,
                    },
                    response?.IsSuccessStatusCode
                };

                message = JsonConvert.SerializeObject(responseParts, logSettings);
            }
            catch { }

            return message;
        }
    }
}
