// Stand-in for the MIME writer of the maker's MilleCommons library, which cannot be had: only the
// members that Tools.MimeEncode calls. It writes a MIME 1.0 multipart message.
using System;
using System.Collections.Generic;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility.MIME
{
    public class MimePart
    {
        private string _contentType = "text/plain";
        private string _transferEncoding;
        private string _name;
        private string _text = string.Empty;

        public void SetContentType(string contentType) => _contentType = contentType;
        public void SetTransferEncoding(string encoding) => _transferEncoding = encoding;
        public void SetName(string name) => _name = name;
        public void SetText(string text) => _text = text;

        internal void Store(StringBuilder sb)
        {
            sb.Append("Content-Type: ").Append(_contentType);
            if (!string.IsNullOrEmpty(_name)) sb.Append("; name=\"").Append(_name).Append('"');
            sb.Append("\r\n");
            if (!string.IsNullOrEmpty(_transferEncoding)) sb.Append("Content-Transfer-Encoding: ").Append(_transferEncoding).Append("\r\n");
            if (!string.IsNullOrEmpty(_name)) sb.Append("Content-Disposition: attachment; filename=\"").Append(_name).Append("\"\r\n");
            sb.Append("\r\n").Append(_text).Append("\r\n");
        }
    }

    public class MimeMessage
    {
        private readonly List<MimePart> _parts = new List<MimePart>();
        private string _version;
        private string _contentType = "multipart/mixed";
        private string _boundary;

        public void Setversion() => _version = "1.0";

        /// <summary>"Multipart" stands for multipart/mixed; anything else is taken as the full type.</summary>
        public void SetContentType(string contentType) =>
            _contentType = contentType.Equals("Multipart", StringComparison.OrdinalIgnoreCase) ? "multipart/mixed" : contentType;

        /// <summary>A null boundary is made up here.</summary>
        public void SetBoundary(string boundary) => _boundary = boundary ?? "----=_Part_" + Guid.NewGuid().ToString("N");

        public MimePart CreatePart()
        {
            var part = new MimePart();
            _parts.Add(part);
            return part;
        }

        public void StoreBody(StringBuilder sb)
        {
            if (_version != null) sb.Append("MIME-Version: ").Append(_version).Append("\r\n");
            sb.Append("Content-Type: ").Append(_contentType).Append("; boundary=\"").Append(_boundary).Append("\"\r\n\r\n");
            foreach (MimePart part in _parts)
            {
                sb.Append("--").Append(_boundary).Append("\r\n");
                part.Store(sb);
            }
            sb.Append("--").Append(_boundary).Append("--\r\n");
        }
    }
}
