/*
 * Static helpers for a Windows desktop program: Win32 window handling, raw deflate compression,
 * registry access, XSLT transforms whose stylesheets are loaded from an XSLT folder under the
 * application base directory, XML editing, random identifiers, date parsing, contact validation, a
 * reversible alphanumeric wheel cipher, byte pattern search, and HTTP GET calls that turn JSON
 * replies into dictionaries or tuple lists. The only shared state is the _random field used by
 * GetId. The log helpers build on each other: LogRequest and LogResponse go through WriteLogFile,
 * which gets its base folder from GetMillewinDir and can take a free name from GetUniqueFilename.
 * The region URL lookup goes through the region name lookup, and IsValid sends each contact type
 * to its own Verify method.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Xml.Xsl;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Net.Http;
using Polly;
using Eu.Teltaza.MilleCommons.Utility;
using Eu.Teltaza.MilleCommons.Utility.MIME;
using RestSharp;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web;
using System.Web.Security;
using Utility.SMTPEmail;
using System.Net.Mail;
using Timer = System.Timers.Timer;

namespace Utility
{
	/// <summary>
	/// All members are static, so callers never create an instance; besides constants, the only
	/// field is the shared Random.
	/// </summary>
	public class Tools
	{
		/// <summary>
		/// user32 imports; FindWindow returns IntPtr.Zero when no top-level window matches, and
		/// WindowGetFirstHandleByName relies on that.
		/// </summary>
		[DllImport("user32.dll")]
        public static extern IntPtr FindWindow (string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool BringWindowToTop (IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow (IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SetFocus (IntPtr hWnd);

        /// <summary>
        /// Kept private and reached only through WindowSendToBack, which supplies the z-order
        /// target and flags.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos (IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync (IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow (IntPtr hWnd);

		/// <summary>
		/// UNDEFINED is the first member, so default(ThreeStateType) and an uninitialised field of
		/// this type are UNDEFINED.
		/// </summary>
		public enum ThreeStateType
		{
			UNDEFINED,
			YES,
			NO
		}

		/// <summary>
		/// Carriage return plus line feed, the Windows line break.
		/// </summary>
		public const string CRLF = "\r\n";
		/// <summary>
		/// Salva un certificato x509 su un file.
		/// </summary>
		public static void SaveCertificateToFile(X509Certificate certificate, string filePath)
		{
			try
			{
				// X509ContentType.Cert exports only the DER-encoded public certificate, with no
				// private key; WriteAllBytes overwrites any existing file at filePath.
				byte[] certificateBytes = certificate.Export(X509ContentType.Cert);
				File.WriteAllBytes(filePath, certificateBytes);
			}
			catch (Exception ex)
			{
				// A bare throw rethrows the export or write error with its original stack trace.
				throw;
			}
		}


        /// <summary>
        /// Produces raw deflate data with no zlib or gzip header; DecompressData is its inverse and
        /// expects the same format.
        /// </summary>
        public static byte[] DeflateData(byte[] input)
        {
            using (var outputStream = new MemoryStream())
            {
                using (var dataStream = new DeflateStream(outputStream, CompressionMode.Compress))
                {
                    dataStream.Write(input, 0, input.Length);
                }
                // ToArray is read only after the inner using has disposed the DeflateStream,
                // because the compressor writes its final block on disposal; reading earlier would
                // return truncated data. MemoryStream.ToArray still works after the stream has
                // been closed.
                return outputStream.ToArray();
            }
        }


        /// <summary>
        /// Input that is not raw deflate data makes CopyTo throw an InvalidDataException.
        /// </summary>
        public static byte[] DecompressData(byte[] input)
        {
            using (var memoryStream = new MemoryStream(input))
            {
                using (var outputStream = new MemoryStream())
                {
                    using (var dataStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
                        dataStream.CopyTo(outputStream);
                    return outputStream.ToArray();
                }
            }
        }

		/// <summary>
		/// HKLM, HKCU, HKCR, HKCC and HKU return the predefined root keys from
		/// Microsoft.Win32.Registry as the base for the Registry* helpers.
		/// </summary>
		public static Microsoft.Win32.RegistryKey HKLM()
		{
			return Registry.LocalMachine;
		}

		public static Microsoft.Win32.RegistryKey HKCU()
		{
			return Registry.CurrentUser;
		}

		public static Microsoft.Win32.RegistryKey HKCR()
		{
			return Registry.ClassesRoot;
		}

		public static Microsoft.Win32.RegistryKey HKCC()
		{
			return Registry.CurrentConfig;
		}

		public static Microsoft.Win32.RegistryKey HKU()
		{
			return Registry.Users;
		}

		/// <summary>
		/// Fixed subkey path; RegistryMwGateKey appends "\MG" to it, and IsGateDebugging reads from
		/// that subkey.
		/// </summary>
		public static string RegistryMillenniumKey()
		{
			return @"SOFTWARE\Millennium";
		}

		public static string RegistryMwGateKey()
		{
			return RegistryMillenniumKey() + @"\MG";
		}

		[Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')")]
		public static bool RegistryKeyExists(RegistryKey root, string key)
		{
			// OpenSubKey opens the key read-only and returns null when the path does not exist,
			// which gives false.
			if(root.OpenSubKey(key) != null)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		[Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')")]
		public static bool RegistryStringValueExists(RegistryKey root, string key, string stringValueName)
		{
			// A missing key and a missing value both give false, while a value stored as an empty
			// string still counts as present, because GetValue then returns "" rather than null.
			RegistryKey rkSubKey = root.OpenSubKey(key);
			if(rkSubKey != null)
			{
				if(rkSubKey.GetValue(stringValueName) != null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		[Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')")]
		public static string RegistryGet(RegistryKey root, string key, string stringValueName)
		{
			RegistryKey rkSubKey = root.OpenSubKey(key);
			if(rkSubKey != null)
			{
				// The string.Empty default covers a missing value; values that are not strings are
				// turned into text by ToString, so a DWORD of 5 comes back as "5".
				return rkSubKey.GetValue(stringValueName, string.Empty).ToString();
			}
			else
			{
				return string.Empty;
			}
		}

		[Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')")]
		public static bool RegistrySet(RegistryKey root, string key, string stringValueName, string stringValueValue)
		{
			// The key is opened writable so that SetValue can succeed; when it is absent,
			// CreateSubKey creates it and any missing parent keys and returns a writable key.
			RegistryKey rkSubKey = root.OpenSubKey(key, true);
			if(rkSubKey == null)
			{
				rkSubKey = root.CreateSubKey(key);
			}
			if(rkSubKey != null)
			{
				// A string argument is stored as a REG_SZ value, replacing any earlier value of
				// that name.
				rkSubKey.SetValue(stringValueName, stringValueValue);
				return true;
			}
			else
			{
				return false;
			}
		}

		[Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')")]
		public static string GetRegionCodeFromRegistry()
		{
			// Gives an empty string when the subkey or the value is missing; otherwise the value
			// is converted with Convert.ToString.
			string sResult = "";
			RegistryKey rkSubKey;
			string sKeyName = @"SOFTWARE\Millennium\RiquadroMedico";
			string sValueName = "CodiceRegione";
			using(RegistryKey rkRegistry = Registry.LocalMachine)
			{
				rkSubKey = rkRegistry.OpenSubKey(sKeyName);
			}
			if(rkSubKey != null)
			{
				object objValue = rkSubKey.GetValue(sValueName);
				if(objValue != null)
				{
					sResult = Convert.ToString(objValue);
				}
			}
			return sResult;
		}

		/// <summary>
		/// Loads the stylesheet from BaseDirectory\XSLT\xsltRelFileName, writes the result into a
		/// memory stream with the stylesheet's own output settings, and parses that stream into a
		/// new XmlDocument; the transform output must therefore be well-formed XML with a single
		/// root element.
		/// </summary>
		public static XmlDocument XsltTransformCore(XmlDocument inputXdom, string xsltRelFileName)
		{
			XmlDocument outputDoc = new XmlDocument();
			try
			{
				XmlNodeReader nodeInfoReader = new XmlNodeReader(inputXdom);
				XslCompiledTransform xt = new XslCompiledTransform();
				// If xsltRelFileName is an absolute path, Path.Combine returns it unchanged and
				// the XSLT folder is ignored.
				string sFilePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSLT"), xsltRelFileName);
				xt.Load(sFilePath);
				Stream xOutStream = new MemoryStream();
				XmlWriter writer = XmlWriter.Create(xOutStream, xt.OutputSettings);
				xt.Transform(nodeInfoReader, writer);
				// The writer leaves the stream positioned at its end, so it is rewound before
				// Load, which would otherwise read nothing.
				xOutStream.Position = 0L;
				outputDoc.Load(xOutStream);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return outputDoc;
		}

		/// <summary>
		/// enableDocumentFunction chooses the loader that allows document() inside the stylesheet.
		/// Without it, a stylesheet that calls document() fails.
		/// </summary>
		public static string XsltTransformCore(string xml, string xsltRelFileName, bool enableDocumentFunction = false)
		{
			// Malformed input makes LoadXml throw an XmlException before any stylesheet is loaded;
			// on success the InnerXml of the transformed document is returned.
			string sResult = string.Empty;
			XmlDocument xmlContainerDoc = new XmlDocument();
			XmlDocument outputDoc = new XmlDocument();
			try
			{
				xmlContainerDoc.LoadXml(xml);
				if(!enableDocumentFunction)
				{
					outputDoc = XsltTransformCore(xmlContainerDoc, xsltRelFileName);
				}
				else
				{
					outputDoc = XsltTransformWithEnableDocumentFunctionCore(xmlContainerDoc, xsltRelFileName);
				}
				sResult = outputDoc.InnerXml;
			}
			catch (Exception)
			{
				throw;
			}
			return sResult;
		}

		/// <summary>
		/// Follows the same flow as XsltTransformCore, but the XmlUrlResolver lets document() and
		/// imports resolve URIs relative to the stylesheet file; script blocks stay disabled, which
		/// is the XsltSettings default.
		/// </summary>
		public static XmlDocument XsltTransformWithEnableDocumentFunctionCore(XmlDocument inputXdom, string xsltRelFileName)
		{
			XmlDocument outputDoc = new XmlDocument();
			try
			{
				XmlNodeReader nodeInfoReader = new XmlNodeReader(inputXdom);
				XsltSettings xsltSettings = new XsltSettings();
				xsltSettings.EnableDocumentFunction = true;
				XslCompiledTransform xt = new XslCompiledTransform();
				string sFilePath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSLT"), xsltRelFileName);
				xt.Load(sFilePath, xsltSettings, new XmlUrlResolver());
				Stream xOutStream = new MemoryStream();
				XmlWriter writer = XmlWriter.Create(xOutStream, xt.OutputSettings);
				xt.Transform(nodeInfoReader, writer);
				xOutStream.Position = 0L;
				outputDoc.Load(xOutStream);
			}
			catch (DecoderFallbackException ex)
			{
                // The bytes that UTF-8 could not decode are put into the message by decoding them
                // with the system default code page.
                string unrecognizedChars = System.Text.Encoding.Default.GetString(ex.BytesUnknown);
                throw new Exception("Caratteri non riconosciuti nella codifica utf-8: " + unrecognizedChars);
			}
			catch (Exception)
			{
                throw;
			}
			return outputDoc;
		}

		/// <summary>
		/// Here the stylesheet comes from a caller-supplied reader, so relative URIs in document()
		/// resolve against that reader's base URI, if it has one.
		/// </summary>
		public static XmlDocument XsltTransformWithEnableDocumentFunctionCore(XmlDocument inputXdom, XmlReader xslt)
		{
			XmlDocument outputDoc = new XmlDocument();
			try
			{
				XmlNodeReader nodeInfoReader = new XmlNodeReader(inputXdom);
				XsltSettings xsltSettings = new XsltSettings
				{
					EnableDocumentFunction = true
				};
				XslCompiledTransform xt = new XslCompiledTransform();
				xt.Load(xslt, xsltSettings, new XmlUrlResolver());
				Stream xOutStream = new MemoryStream();
				XmlWriter writer = XmlWriter.Create(xOutStream, xt.OutputSettings);
				xt.Transform(nodeInfoReader, writer);
				xOutStream.Position = 0L;
				outputDoc.Load(xOutStream);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return outputDoc;
		}
		/// <summary>
		/// Writes the result straight into a string and does not parse it again, so text or html
		/// output methods are also accepted; because the target is a StringWriter, any XML
		/// declaration that is emitted reports UTF-16.
		/// </summary>
		public static string XsltTransformString(string xmlString, string xsltFile)
		{
			string result = string.Empty;
			XmlDocument xd = new XmlDocument();
			xd.LoadXml(xmlString);
			try
			{
				XsltSettings setting = new XsltSettings();
				setting.EnableDocumentFunction = true;
				XslCompiledTransform trans = new XslCompiledTransform();
				String path = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XSLT"), xsltFile);
				trans.Load(path, setting, new XmlUrlResolver());
				using (XmlNodeReader nr = new XmlNodeReader(xd))
				{
					using (StringWriter sw = new StringWriter())
					{
						using (XmlWriter writer = XmlWriter.Create(sw, trans.OutputSettings))
						{
							trans.Transform(nr, writer);
							result = sw.ToString();
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return result;
		}

		/// <summary>
		/// Sets the content of the element at the XPath elementName and creates it when it is
		/// missing; for example "/root/a/b" splits into parent "/root/a" and local name "b". The
		/// same document instance is changed in place and returned.
		/// </summary>
		public static XmlDocument SetXmlValue(XmlDocument xd, XmlNamespaceManager nsXml, string elementName, string elementValue)
		{
			try
			{
				int indexOfLastSlash = elementName.LastIndexOf("/");
				string localName;
				string xpathParent;
				if(indexOfLastSlash == -1)
				{
					localName = elementName;
					// Without a slash the parent is the document node itself, and appending a new
					// element there throws if the document already has a root element.
					xpathParent = "/";
				}
				else
				{
					localName = elementName.Substring(indexOfLastSlash + 1);
					xpathParent = elementName.Substring(0, indexOfLastSlash);
				}
				XmlNode parentNode = xd.SelectSingleNode(xpathParent, nsXml);
				if(parentNode == null)
				{
					// A missing parent path is handed to MilleUtils.SetValue with an empty value
					// before the child is looked for.
					MilleUtils.SetValue(xd, nsXml, xpathParent, "");
				}
				parentNode = xd.SelectSingleNode(elementName, nsXml);
				if(parentNode == null)
				{
					parentNode = xd.SelectSingleNode(xpathParent, nsXml);
					// The new element is created with no namespace URI, so it does not match a
					// prefixed XPath step that was resolved through nsXml.
					XmlNode newChildNode = xd.CreateElement(localName);
					parentNode.InsertAfter(newChildNode, parentNode.LastChild);
				}
				// Assigning InnerXml parses elementValue as markup: "<x/>" becomes a child
				// element, and a lone "&" throws an XmlException. SelectSingleNode acts only on
				// the first matching node.
				xd.SelectSingleNode(elementName, nsXml).InnerXml = elementValue;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return xd;
		}

		public static string GetIndentedXml(XmlDocument xd)
		{
			string result = string.Empty;
			try
			{
				StringWriter stringWriter = new StringWriter(new StringBuilder());
				// The document is serialised through an indenting XmlTextWriter into an in-memory
				// StringWriter, and the text is returned.
				XmlTextWriter writer = new XmlTextWriter(stringWriter);
				writer.Formatting = System.Xml.Formatting.Indented;
				xd.Save(writer);
				result = stringWriter.ToString();
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		public static string RemoveXmlDeclaration(string xml)
		{
			string result = string.Empty;
			XmlDocument xd = new XmlDocument();
			try
			{
				xd.LoadXml(xml);
				// Only document-level children are looked at, and an XML declaration can only
				// appear there as the first node.
				for (int childIndex = 0; childIndex < xd.ChildNodes.Count; childIndex++)
				{
					if (xd.ChildNodes.Item(childIndex).NodeType == XmlNodeType.XmlDeclaration)
					{
						xd.RemoveChild(xd.ChildNodes.Item(childIndex));
					}
				}
				// The remaining nodes are serialised through InnerXml, so the returned text begins
				// at whatever node followed the declaration.
				result = xd.InnerXml;
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		public static string RemoveProcessingInstructions(string xml)
		{
			string result = string.Empty;
			XmlDocument xd = new XmlDocument();
			try
			{
				xd.LoadXml(xml);
				// After a removal, the following node moves into the freed index, so the index is
				// stepped back to visit it too.
				for (int childIndex = 0; childIndex < xd.ChildNodes.Count; childIndex++)
				{
					// Only top-level processing instructions are removed: instructions nested
					// inside elements stay, and the XML declaration stays because its node type is
					// XmlDeclaration, not ProcessingInstruction.
					if (xd.ChildNodes.Item(childIndex).NodeType == XmlNodeType.ProcessingInstruction)
					{
						xd.RemoveChild(xd.ChildNodes.Item(childIndex));
						childIndex--;
					}
				}
				result = xd.InnerXml;
			}
			catch (Exception)
			{
				throw;
			}
			return result;
		}

		public static string SuperTrim(string inputString)
		{
			// Removes only the U+0020 space character; tabs, line breaks and other whitespace are
			// kept.
			return inputString.Replace(" ", "");
		}

		public static string InterspaceAll(string inputString)
		{
			try
			{
				// The loop body is empty; all the work happens in the iterator, which inserts a
				// space at i and then steps i past it. For "abc": i=1 gives "a bc", i=3 gives "a b
				// c", then i=5 ends the loop. Strings of length 0 or 1 come back unchanged.
				for(int i = 1; i < inputString.Length; inputString = inputString.Substring(0, i) + " " + inputString.Substring(i), i += 2)
				{
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return inputString;
		}

		/// <summary>
		/// Shared by every GetId call.
		/// </summary>
		private static Random _random = new Random();
		/// <summary>
		/// Each digit is the value of one cryptographic random byte taken modulo 10, so leading
		/// zeros are possible; for numDigits of zero or less the result is an empty string.
		/// </summary>
		public static string GetNumericalId(int numDigits)
		{
			string id = string.Empty;
			try
			{
				for (int i = 0; i < numDigits; i++)
				{
					byte[] randomNumber = new byte[1];
					RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
					rng.GetBytes(randomNumber);
					int valueOfRandomByte = Convert.ToInt32(randomNumber[0]);
					id += (valueOfRandomByte % 10).ToString();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return id;
		}

		public static string GetId(int stringLength, bool onlyDigit = false, bool onlyAlpha = false, bool onlyUpperCase = false)
		{
			// onlyDigit takes precedence over the other flags, then onlyAlpha, with onlyUpperCase
			// choosing the case; onlyUpperCase on its own gives digits plus upper-case letters.
			// For example GetId(4, onlyAlpha: true, onlyUpperCase: true) draws from the 26 capital
			// letters.
			var chars = onlyDigit
				? "0123456789"
				: onlyAlpha ? (onlyUpperCase ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz")
				  : onlyUpperCase ? "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

			var result = new char[stringLength];

			for (int i = 0; i < stringLength; i++)
			{
				// Next's upper bound is exclusive, so the index always falls inside chars.
				result[i] = chars[_random.Next(0, chars.Length)];
			}

			return new string(result);
		}

		public static String ConvertToHexIfNeeded(String inputString, Int32 lengthPreHex)
		{
			// Converts with the StringToHex extension only when the length is exactly
			// lengthPreHex; for any other length the input is returned unchanged.
			if (inputString.Length == lengthPreHex)
			{
				return inputString.StringToHex();
			}
			else
			{
				return inputString;
			}
		}

		/// <summary>
		/// Indica se l'inputString è una stringa in Base 64 oppure no.
		/// </summary>
		public static Boolean IsBase64String(string s)
		{
			// "QUJD" (length 4, all allowed characters) gives true, while "QUJ" gives false
			// because of its length; a null argument throws on Trim.
			s = s.Trim();
			// The length must be a multiple of 4, and at most two trailing '=' are allowed. The
			// string is trimmed first, so surrounding whitespace does not matter.
			return (s.Length % 4 == 0) && Regex.IsMatch(s, @"^[A-Za-z0-9+/]*={0,2}$", RegexOptions.None);
		}


		/// <summary>
		/// Verifica se stringToFind è presente all'interno di delimitedString (la cui composizione è delimitatedID|delimitedID), 
		/// usando la stringa delimiter (default: '|') come elemento delimitatore.
        /// </summary>
		public static bool IsInDelimitedString(string stringToFind, string delimitedString, string delimiter = "|")
		{
			// Both strings are wrapped in delimiters so that only whole items match: "12" is found
			// in "112|12" because "|112|12|" contains "|12|", but "1" is not.
			if (!string.IsNullOrEmpty(stringToFind) && !string.IsNullOrEmpty(delimitedString) && !string.IsNullOrEmpty(delimiter)
				&& ((delimiter + delimitedString + delimiter).IndexOf((delimiter + stringToFind + delimiter)) >= 0))
			{
				return true;
			}
			return false;
		}

        /// <summary>
		/// Decodifica una data dalla stringa sorgente (date) usando il parametro della struttura di conversione (inputFormat).
        /// </summary>
		public static bool DecodeDate(string date, out int year, out int month, out int day, string inputFormat = "yyyy-MM-dd")
		{
			// The format string only says where each field sits: with "ddMMyyyy", day comes from
			// positions 0-1, month from 2-3 and year from 4-7. Each token is searched ignoring
			// case, and only its first occurrence is used.
			bool decodificaOk = true;

			year = 0;
			month = 0;
			day = 0;

			// Equal lengths make every Substring taken at a token's position in inputFormat fall
			// inside date.
			if (date.Length != inputFormat.Length)
			{
				return false;
			}

			if (inputFormat.IndexOf("yyyy", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var valueInSource = date.Substring(inputFormat.IndexOf("yyyy", StringComparison.OrdinalIgnoreCase), 4);
				// The && stops any further TryParse once a field has failed, so the fields that
				// follow keep their value of 0.
				decodificaOk = decodificaOk && int.TryParse(valueInSource, out year);
			}
			if (inputFormat.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var valueInSource = date.Substring(inputFormat.IndexOf("mm", StringComparison.OrdinalIgnoreCase), 2);
				decodificaOk = decodificaOk && int.TryParse(valueInSource, out month);
			}
			if (inputFormat.IndexOf("dd", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				var valueInSource = date.Substring(inputFormat.IndexOf("dd", StringComparison.OrdinalIgnoreCase), 2);
				decodificaOk = decodificaOk && int.TryParse(valueInSource, out day);
			}

			return decodificaOk;
		}

		/// <summary>
		/// Convalida una data passata come (year, month, day) fornendo come output un flag boolean.
		/// </summary>
        public static bool IsValidDate(int year, int month, int day)
        {
			// DateTime covers years 1 to 9999; this check comes first because DaysInMonth throws
			// for years outside that range.
			if ((year < DateTime.MinValue.Year) || (year > DateTime.MaxValue.Year))
			{
				return false;
			}

			if ((month < 1) || (month > 12))
			{
				return false;
			}

			// DaysInMonth takes leap years into account, so February allows 28 or 29 days.
			if ((day <= 0) || (day > DateTime.DaysInMonth(year, month)))
			{
				return false;
			}

			return true;
		}

        /// <summary>
        /// Only an exact match of inputFormat is accepted; the null provider means the current
        /// culture, and any exception is turned into false.
        /// </summary>
        public static Boolean IsDate(String date, String inputFormat = "yyyy-MM-dd")
        {
            try
            {
                DateTime dateValue = new DateTime();
                return DateTime.TryParseExact(
                    date, inputFormat,         //Format of the passed parameter
                    null,
                    System.Globalization.DateTimeStyles.None,
                    out dateValue);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        public static String DateFormat(String date, String inputFormat, String outputFormat = "yyyy-MM-dd")
        {
            try
            {
                // Null, empty and the literal text "null" all give an empty string, whereas a date
                // that does not parse gives the text "null"; for example, "ddMMyyyy" input with
                // the default output format simply reorders the fields.
                if (String.IsNullOrEmpty(date) || date.Equals("null"))
                {
                    return String.Empty;
                }
                DateTime outDate = new DateTime();
                bool converted = DateTime.TryParseExact(
                    date, inputFormat, null,
                    System.Globalization.DateTimeStyles.None,
                    out outDate);
                if (converted)
                {
                    return outDate.ToString(outputFormat);
                }
                else
                {
                    return "null";
                }
            }
            catch (Exception)
            {
                // Exceptions, such as a FormatException from an invalid outputFormat, also give an
                // empty string.
                return "";
            }
        }
        
        public static string GetMillewinDir()
		{
			string ret = null;
			try
			{
				// The "Dir" value is cast directly to string; a value of another type throws
				// InvalidCastException, which the catch below turns into the fallback.
				var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Millennium");
				if (regKey != null)
				{
					var keyValue = (string)regKey.GetValue("Dir");
					if (!string.IsNullOrWhiteSpace(keyValue))
					{
						// Everything from "\Programs" onward is cut off, so "C:\Base\Programs\Bin"
						// becomes "C:\Base".
						ret = keyValue.Contains(@"\Programs") ? keyValue.Substring(0, keyValue.IndexOf(@"\Programs")) : keyValue;
					}
				}
				// A configured folder that does not exist on disk is discarded, so that the
				// fallback is used instead.
				if (!string.IsNullOrWhiteSpace(ret) && !Directory.Exists(ret))
				{
					ret = null;
				}
			}
			catch (Exception)
			{
				/* Prosegue nelle ipotesi sottostanti (usa default) */
			}
			try
			{
				if (string.IsNullOrEmpty(ret))
				{
					// The application base directory is used whenever the registry gives nothing
					// usable.
					ret = AppDomain.CurrentDomain.BaseDirectory;
				}
			}
			catch (Exception)
			{
				throw;
			}
			return ret;
		}

		public static void SaveXml(string xml, string filename, bool bGetUniqueFilename)
		{
			try
			{
				if (!bGetUniqueFilename)
				{
					// When no unique name is wanted, the target directory is created here; in the
					// other branch GetUniqueFilename creates it.
					FileInfo finfo = new FileInfo(filename);
					finfo.Directory.Create();
				}
				else
				{
					filename = GetUniqueFilename(filename);
				}

				if (!string.IsNullOrEmpty(xml))
				{
					XmlDocument xd = new XmlDocument();

					// Non-empty text must be well-formed XML, since LoadXml throws otherwise, and
					// it is written back re-serialised by XmlDocument rather than byte for byte.
					xd.LoadXml(xml);
					xd.Save(filename);
				}
				else
				{
					// Empty or null xml creates, or truncates, the file to zero length.
					StreamWriter sw = new StreamWriter(filename);
					sw.Write(xml);
					sw.Close();
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Effettua la codifica di un messaggio binario (specificato come stringa base64MimeMessage) in un messaggio MIME.
		/// La codifica richiede un contentType specificato come stringa.
		/// Il filename viene assegnato come possibile a seconda del contentType.
		/// </summary>
		public static string MimeEncode(string base64MimeMessage, string contentType, string filename = "", string ext = "")
		{
			// Crea il messaggio MIME ...
			var mimeMessage = new MimeMessage();

			// "Messaggio MIME1.0"
			mimeMessage.Setversion();
			mimeMessage.SetContentType("Multipart");
			mimeMessage.SetBoundary(null);

			// Crea la prima/unica parte del messaggio MIME
			var mimePart = mimeMessage.CreatePart();
			// The part is declared as base64, and SetText below stores base64MimeMessage as given,
			// so the caller must pass text that is already base64.
			mimePart.SetTransferEncoding("base64");

			if (!string.IsNullOrWhiteSpace(contentType))            // Se si specifica il content type specifico (in base alla scelta MIME effettuata)
			{
				mimePart.SetContentType(contentType);

				// A caller-supplied ext wins; otherwise the content type decides, e.g.
				// "application/octet-stream" gives ".bin", "application/msword" gives ".doc" and
				// "application/pdf" gives ".pdf", while an unmatched type leaves it empty.
				ext = !string.IsNullOrWhiteSpace(ext)
					? ext
					: contentType.Replace("application/", "").Equals("octet-stream") ? ".bin"
					: contentType.ToLower().Contains("ms-word") ? ".doc"
					: contentType.ToLower().Contains("msword") ? ".doc"
					: contentType.ToLower().Contains("ms-excel") ? ".xls"
					: contentType.ToLower().Contains("pdf") ? ".pdf"
					: contentType.ToLower().Contains("text") ? ".txt"
					: "";

			}
			// With no filename given, a new GUID plus ext is used; when contentType is blank, ext
			// stays whatever the caller passed.
			filename = !string.IsNullOrWhiteSpace(filename)
				? filename
				: Guid.NewGuid().ToString() + ext;
			mimePart.SetName(filename);

			mimePart.SetText(base64MimeMessage);

			// StringBuilder usato per memorizzare il messaggio MIME in uscita (composto da mimeMessage che contiene mimePart ...)
			var stringBuilder = new StringBuilder();
			// The serialised message, with this single part, is collected in the builder and
			// returned as text.
			mimeMessage.StoreBody(stringBuilder);

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Creates the target directory, then appends _1, _2 and so on until it finds a name that
		/// does not exist: if "a.xml" and "a_1.xml" exist, it returns "a_2.xml".
		/// </summary>
		public static string GetUniqueFilename(string filename)
		{
			string ret = null;
			try
			{
				ret = filename;
				FileInfo finfo = new FileInfo(filename);
				finfo.Directory.Create();
				int count = 0;
				while (File.Exists(ret))
				{
					count++;
					// The suffix is always built from the original name, so the numbers never pile
					// up as "a_1_2.xml".
					ret = Path.Combine(finfo.DirectoryName, Path.GetFileNameWithoutExtension(filename) + "_" + count.ToString() + Path.GetExtension(filename));
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return ret;
		}

		/// <summary>
		/// True when the gateway debug flag (value "Debug" under HKLM\SOFTWARE\Millennium\MG) is set.
		/// </summary>
		public static bool IsGateDebugging()
		{
			// RegistryGet returns an empty string when the key or value is missing, and that
			// string is what gets converted to a boolean.
			return GenericUtils.string2logic(RegistryGet(HKLM(), RegistryMwGateKey(), "Debug"));
		}

		/// <summary>
		/// Writes a request sent to a service into the log folder of that service
		/// (log\service\name_request.ext under the Millewin folder); uniqueFilename keeps earlier files.
		/// </summary>
		public static void LogRequest(string logString, string service, string name, bool uniqueFilename, string extension)
		{
			WriteLogFile(logString, service, name + "_request", uniqueFilename, extension);
		}

		/// <summary>
		/// Writes the reply of a service as LogRequest writes the request (name_response.ext).
		/// </summary>
		public static void LogResponse(string logString, string service, string name, bool uniqueFilename, string extension)
		{
			WriteLogFile(logString, service, name + "_response", uniqueFilename, extension);
		}

		private static void WriteLogFile(string logString, string service, string name, bool uniqueFilename, string extension)
		{
			string filename = Path.Combine(Path.Combine(Path.Combine(GetMillewinDir(), "log"), service), name + extension);
			filename = uniqueFilename ? GetUniqueFilename(filename) : filename;
			// Creating the directory does nothing when it already exists; File.WriteAllText
			// replaces the content of an existing file.
			Directory.CreateDirectory(Path.GetDirectoryName(filename));
			File.WriteAllText(filename, logString);
		}

		public static object GetParameter(Dictionary<string, object> parameters, string key)
		{
			// A missing key and a key stored with a null value both give null, so callers cannot
			// tell them apart.
			if (parameters.ContainsKey(key))
			{
				return parameters[key];
			}
			return null;
		}

		public static void SetParameter(Dictionary<string, object> parameters, string key, object value)
		{
			// Adds the key or replaces its value; a null key throws ArgumentNullException, as
			// Dictionary does.
			if (parameters.ContainsKey(key))
			{
				parameters[key] = value;
			}
			else
			{
				parameters.Add(key, value);
			}
		}

		public static void Nop()
		{

		}

		/// <summary>
		/// Restituisce il frammento di documento XML contenuto nel nodo SOAP:Body di un documento XML (se questo nodo esiste).
		/// </summary>
		public static XmlDocument GetSoapBody(XmlDocument xdSoap)
		{
			XmlDocument innerXmlDoc;
			try
			{
				// Body is looked for anywhere in the document, but only in the SOAP 1.1 envelope
				// namespace bound to the "soap" prefix; a document without a root element fails on
				// DocumentElement.
				var nsMgr = new XmlNamespaceManager(xdSoap.NameTable);
				nsMgr.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
				nsMgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
				nsMgr.AddNamespace("wsdl", "http://schemas.xmlsoap.org/wsdl/");
				nsMgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
				var ns = xdSoap.DocumentElement.GetNamespaceOfPrefix(xdSoap.DocumentElement.Prefix);
				nsMgr.AddNamespace("ws", ns);
				var childBodyNode = xdSoap.SelectSingleNode("//soap:Body", nsMgr);
				if (childBodyNode == null)
				{
					return null;
				}
				if (childBodyNode.ChildNodes.Count == 0)
				{
					return null;
				}
				// Only the first child node is copied into a new standalone document; if that node
				// is a comment or text rather than an element, LoadXml of its OuterXml throws.
				var documentNode = childBodyNode.ChildNodes.Item(0);
				if (documentNode == null)
				{
					return null;
				}
				innerXmlDoc = new XmlDocument();
				innerXmlDoc.LoadXml(documentNode.OuterXml);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return innerXmlDoc;
		}

		/// <summary>
		/// Restituisce il frammento di documento XML contenuto nel nodo SOAP:Body di un documento XML (se questo nodo esiste).
		/// </summary>
		public static string GetSoapBody(string xmlSoap)
		{
			// Returns an empty string when the envelope has no Body or the Body is empty;
			// malformed input throws from LoadXml.
			string sResult = string.Empty;
			XmlDocument xdSoap = new XmlDocument();
			try
			{
				xdSoap.LoadXml(xmlSoap);
				XmlDocument xdSoapBody = GetSoapBody(xdSoap);
				// restituisce OuterXml tranne se questo viene ad essere vuoto ...
				if (xdSoapBody != null)
				{
					sResult = (!xdSoapBody.OuterXml.Equals(string.Empty)) ? xdSoapBody.OuterXml : xdSoapBody.InnerXml;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return sResult;
		}

		public static List<T> GetListFromObject<T>(Object varArray)
		{
			// Null and DBNull both give null, so a missing database or COM value needs no special
			// case from callers.
			if (varArray == null || varArray is DBNull)
			{
				return null;
			}
			Type arrayType = varArray.GetType();
			// Length and GetValue(int) are reached by reflection; this works for one-dimensional
			// arrays, while GetValue with a single index throws on a multidimensional array. Each
			// element is cast to T, so a mismatched type, such as a boxed int read as long, throws
			// InvalidCastException.
			int length = (int)arrayType.InvokeMember("Length", BindingFlags.GetProperty, null, varArray, null);
			// creo una lista di Ts ...
			var lst = new List<T>();
			for (int i = 0; i < length; i++)
			{
				Object item = arrayType.InvokeMember("GetValue", BindingFlags.InvokeMethod, null, varArray, new Object[] { i });
				lst.Add((T)item);
			}
			return lst;
		}

		public static T[] GetArrayFromObject<T>(Object varArray)
		{
			if (varArray == null || varArray is DBNull)
			{
				return null;
			}
			// For an int[] {1, 2} this returns a new int[] {1, 2}, built through the list.
			return GetListFromObject<T>(varArray).ToArray();
		}

		public static string GetRegionNameFromRegionCode(string regionCode)
		{
			// Each region name is reached from two different codes; an unknown code gives an empty
			// string, and one separate code gives "SCONOSCIUTA".
			string ret = string.Empty;
			switch (regionCode)
			{
				//Altre
				case "f44db274219058c6e3fa42e026e4b0d5":
					ret = "SCONOSCIUTA";
					break;
				//Abruzzo
				case "d26a2bd6adc086e7f7500449b96c66ab":
				case "a98b79c657219ea060f1218027077c87":
					ret = "Abruzzo";
					break;
				//Aosta
				case "e05ee8f7bc189798149b18dd8af60fd7":
				case "3ac4e202e8b54875374a590503d38b50":
					ret = "Aosta";
					break;
				//Basilicata
				case "a93aad2f2de6465a8cf5671e8f01da80":
				case "1d669feb4cb66a297b208accb2e7f453":
					ret = "Basilicata";
					break;
				//Calabria
				case "f8fa473ee9e2db1349c60d15ca10f495":
				case "f0ee2f2a541922f0fa5f8cabd2e1abb0":
					ret = "Calabria";
					break;
				//Campania
				case "9459419fead459fb4b12f6216dd7419b":
				case "4da9c2b544170edfb9fabf81d9c067be":
					ret = "Campania";
					break;
				//Emilia-Romagna
				case "c936e214db991584aec1d079ffe97d20":
				case "6ef23eed1c7e12eff99beeb9b77871e0":
					ret = "Emilia-Romagna";
					break;
				//Friuli-Venezia Giulia
				case "1ec46a31b6c742b3a7b5ab3f466f3402":
				case "36b7e54f8acb4f4a558fe7b64e85b55f":
					ret = "Friuli-Venezia Giulia";
					break;
				//Lazio
				case "e6e436af9763b7a27b31cdb50cfa375f":
				case "cb4eb84318c9918c1b4ce72447a1d851":
					ret = "Lazio";
					break;
				//Liguria
				case "ea3208825b6bdce7a40138f73f1e1467":
				case "b20237a8db04f22608b294c0cfc1d2e8":
					ret = "Liguria";
					break;
				//Lombardia
				case "2390e199d1aabd872f8b786f48ed8f23":
				case "c95e2d7ddff58bdea34c9e29fb798dd5":
					ret = "Lombardia";
					break;
				//Marche
				case "e7e5ba9ee2567c00ed77f83bc72096c4":
				case "39ed5f04d41153dcbb608740cca00b0d":
					ret = "Marche";
					break;
				//Molise
				case "3c93fe668cd790e8dcaf0dfb64738a6c":
				case "80a3de3f2c00c55d61f131e70de652ef":
					ret = "Molise";
					break;
				//P.A. Bolzano
				case "765d1fde54b119d6dfa0ad58909801f1":
				case "ac5ad101af6aff88ae7a67b9d72de4cf":
					ret = "P.A. Bolzano";
					break;
				//P.A. Trento
				case "1e12c70e2f803c1c538acb2e56302278":
				case "4072d2358c508eb6a435acb9e178bd3c":
					ret = "P.A. Trento";
					break;
				//S.P.S. Milano
				case "0e2c7652fcca1887c631008bf0f46630":
				case "567d4294c368b9abbe7480ae1f812fa9":
					ret = "S.P.S. Milano";
					break;
				//Piemonte
				case "6dbfcb83f58a078650894f9ead9ce007":
				case "11d486082cb3d81eaa4f5c6f18d7320d":
					ret = "Piemonte";
					break;
				//Puglia
				case "c8c0f36cfb667c7d5df1a41a14b22dbc":
				case "0ec1105402055c46f2e1a421e460d83a":
					ret = "Puglia";
					break;
				//Sardegna
				case "d5347f7c61fa53f5cf45b8127c34d20c":
				case "2b7e8909066b733cbf03efe51450ace6":
					ret = "Sardegna";
					break;
				//Sicilia
				case "6349714a7b53f897e265169e6dddc674":
				case "f278b0b14cf17f5cc803cd1171f2917f":
					ret = "Sicilia";
					break;
				//Toscana
				case "46004847ba3d0a79ff7327e32ddd55fd":
				case "7cb493e2509b6cd59393b590d7ea91b1":
					ret = "Toscana";
					break;
				//Umbria
				case "ab326c8704a40b5535c17f6596565db4":
				case "4ff0ff25d422f46e820f2e2043f44ded":
					ret = "Umbria";
					break;
				//Valle D'Aosta
				case "935e9bf2de6f85afe2086921c5acab2c":
				case "50215e9983872597033f292a7de5e396":
					ret = "Valle D'Aosta";
					break;
				//Veneto
				case "2e9e1b2633049cf52fc0356a40fecd34":
				case "8ca6277355b88eb909584793528c08ce":
					ret = "Veneto";
					break;
			}
			return ret;
		}

		public static string GetRegionNameFromRegionCodeCatalogue(string regionCode)
		{
			// For each region, the first of its two codes is labelled as the regional health
			// identification code and the second as the citizen CUN code; every code not listed
			// gives "SCONOSCIUTA".
			switch (regionCode)
			{
				//Abruzzo
				case "d26a2bd6adc086e7f7500449b96c66ab":
					return "Abruzzo - Codice di identificazione sanitaria (regionale)";
				case "a98b79c657219ea060f1218027077c87":
					return "Abruzzo - Codice identificazione cittadino CUN";
				//Aosta
				case "e05ee8f7bc189798149b18dd8af60fd7":
					return "Aosta - Codice di identificazione sanitaria (regionale)";
				case "3ac4e202e8b54875374a590503d38b50":
					return "Aosta - Codice identificazione cittadino CUN";
				//Basilicata
				case "a93aad2f2de6465a8cf5671e8f01da80":
					return "Basilicata - Codice di identificazione sanitaria (regionale)";
				case "1d669feb4cb66a297b208accb2e7f453":
					return "Basilicata - Codice identificazione cittadino CUN";
				//Calabria
				case "f8fa473ee9e2db1349c60d15ca10f495":
					return "Calabria - Codice di identificazione sanitaria (regionale)";
				case "f0ee2f2a541922f0fa5f8cabd2e1abb0":
					return "Calabria - Codice identificazione cittadino CUN";
				//Campania
				case "9459419fead459fb4b12f6216dd7419b":
					return "Campania - Codice di identificazione sanitaria (regionale)";
				case "4da9c2b544170edfb9fabf81d9c067be":
					return "Campania - Codice identificazione cittadino CUN";
				//Emilia-Romagna
				case "c936e214db991584aec1d079ffe97d20":
					return "Emilia-Romagna - Codice di identificazione sanitaria (regionale)";
				case "6ef23eed1c7e12eff99beeb9b77871e0":
					return "Emilia-Romagna - Codice identificazione cittadino CUN";
				//Friuli-Venezia Giulia
				case "1ec46a31b6c742b3a7b5ab3f466f3402":
					return "Friuli-Venezia Giulia - Codice di identificazione sanitaria (regionale)";
				case "36b7e54f8acb4f4a558fe7b64e85b55f":
					return "Friuli-Venezia Giulia - Codice identificazione cittadino CUN";
				//Lazio
				case "e6e436af9763b7a27b31cdb50cfa375f":
					return "Lazio - Codice di identificazione sanitaria (regionale)";
				case "cb4eb84318c9918c1b4ce72447a1d851":
					return "Lazio - Codice identificazione cittadino CUN";
				//Liguria
				case "ea3208825b6bdce7a40138f73f1e1467":
					return "Liguria - Codice di identificazione sanitaria (regionale)";
				case "b20237a8db04f22608b294c0cfc1d2e8":
					return "Liguria - Codice identificazione cittadino CUN";
				//Lombardia
				case "2390e199d1aabd872f8b786f48ed8f23":
					return "Lombardia - Codice di identificazione sanitaria (regionale)";
				case "c95e2d7ddff58bdea34c9e29fb798dd5":
					return "Lombardia - Codice identificazione cittadino CUN";
				//Marche
				case "e7e5ba9ee2567c00ed77f83bc72096c4":
					return "Marche - Codice di identificazione sanitaria (regionale)";
				case "39ed5f04d41153dcbb608740cca00b0d":
					return "Marche - Codice identificazione cittadino CUN";
				//Molise
				case "3c93fe668cd790e8dcaf0dfb64738a6c":
					return "Molise - Codice di identificazione sanitaria (regionale)";
				case "80a3de3f2c00c55d61f131e70de652ef":
					return "Molise - Codice identificazione cittadino CUN";
				//P.A. Bolzano
				case "765d1fde54b119d6dfa0ad58909801f1":
					return "P.A. Bolzano - Codice di identificazione sanitaria (regionale)";
				case "ac5ad101af6aff88ae7a67b9d72de4cf":
					return "P.A. Bolzano - Codice identificazione cittadino CUN";
				//P.A. Trento
				case "1e12c70e2f803c1c538acb2e56302278":
					return "P.A. Trento - Codice di identificazione sanitaria (regionale)";
				case "4072d2358c508eb6a435acb9e178bd3c":
					return "P.A. Trento - Codice identificazione cittadino CUN";
				//S.P.S. Milano
				case "0e2c7652fcca1887c631008bf0f46630":
					return "S.P.S. Milano - Codice di identificazione sanitaria (regionale)";
				case "567d4294c368b9abbe7480ae1f812fa9":
					return "S.P.S. Milano - Codice identificazione cittadino CUN";
				//Piemonte
				case "6dbfcb83f58a078650894f9ead9ce007":
					return "Piemonte - Codice di identificazione sanitaria (regionale)";
				case "11d486082cb3d81eaa4f5c6f18d7320d":
					return "Piemonte - Codice identificazione cittadino CUN";
				//Puglia
				case "c8c0f36cfb667c7d5df1a41a14b22dbc":
					return "Puglia - Codice di identificazione sanitaria (regionale)";
				case "0ec1105402055c46f2e1a421e460d83a":
					return "Puglia - Codice identificazione cittadino CUN";
				//Sardegna
				case "d5347f7c61fa53f5cf45b8127c34d20c":
					return "Sardegna - Codice di identificazione sanitaria (regionale)";
				case "2b7e8909066b733cbf03efe51450ace6":
					return "Sardegna - Codice identificazione cittadino CUN";
				//Sicilia
				case "6349714a7b53f897e265169e6dddc674":
					return "Sicilia - Codice di identificazione sanitaria (regionale)";
				case "f278b0b14cf17f5cc803cd1171f2917f":
					return "Sicilia - Codice identificazione cittadino CUN";
				//Toscana
				case "46004847ba3d0a79ff7327e32ddd55fd":
					return "Toscana - Codice di identificazione sanitaria (regionale)";
				case "7cb493e2509b6cd59393b590d7ea91b1":
					return "Toscana - Codice identificazione cittadino CUN";
				//Umbria
				case "ab326c8704a40b5535c17f6596565db4":
					return "Umbria - Codice di identificazione sanitaria (regionale)";
				case "4ff0ff25d422f46e820f2e2043f44ded":
					return "Umbria - Codice identificazione cittadino CUN";
				//Valle D'Aosta
				case "935e9bf2de6f85afe2086921c5acab2c":
					return "Valle D'Aosta - Codice di identificazione sanitaria (regionale)";
				case "50215e9983872597033f292a7de5e396":
					return "Valle D'Aosta - Codice identificazione cittadino CUN";
				//Veneto
				case "2e9e1b2633049cf52fc0356a40fecd34":
					return "Veneto - Codice di identificazione sanitaria (regionale)";
				case "8ca6277355b88eb909584793528c08ce":
					return "Veneto - Codice identificazione cittadino CUN";
				default:
					return "SCONOSCIUTA";
			}
		}

		public static string GetRegionUrlFromRegionCode(string regionCode)
		{
			string ret = string.Empty;
			// Goes through GetRegionNameFromRegionCode, so both codes of a region give the same
			// result.
			var regionName = GetRegionNameFromRegionCode(regionCode);

			switch (regionName.ToUpper())
			{
				case "LOMBARDIA":
					ret = "https://www.regione.lombardia.it/wps/portal/istituzionale/HP/nuvola/";
					break;
				case "VENETO":
					ret = "https://avatar.regione.veneto.it/avPortal/";
					break;
				case "P.A. TRENTO":
					ret = "https://www.trentinosalute.net/";
					break;
				// Regions without a fixed portal address give their upper-cased name, e.g.
				// "TOSCANA", and an unknown code gives an empty string.
				default:
					ret = regionName.ToUpper();
					break;
			}

			return ret;
		}

		public static string VerifyEmailAddress(string email)
		{
			// Valid addresses give an empty string; invalid ones give an error token in the form
			// ERROR#method#message;.
			EmailAddress emailAddress = new EmailAddress(email);
			if (!emailAddress.IsValid)
			{
				return "ERROR#verifyEmailAddress#EMAIL NON VALIDA;";
			}
			return string.Empty;
		}

		public static string VerifyPecAddress(string pec)
		{
			// Same check as VerifyEmailAddress, with its own error token.
			EmailAddress emailAddress = new EmailAddress(pec);
			if (!emailAddress.IsValid)
			{
				return "ERROR#verifyPecAddress#PEC NON VALIDA;";
			}
			return string.Empty;
		}

		public static string VerifyMobileNumber(string smsNumber)
		{
			string errors = string.Empty;
			// Spaces and hyphens are removed before checking, so "333 12-34" is checked as
			// "3331234".
			string smsRes = smsNumber.Replace(" ", "").Replace("-", "");
			if (!GenericUtils.IsNumeric(smsRes))
			{
				errors = errors + "ERROR#verifyMobileNumber#SMS NON NUMERICO" + "\r\n";
			}
			// Every failed check adds its own line, so one call can report several errors at once.
			if (smsRes.Length < 6)
			{
				errors = errors + "ERROR#verifyMobileNumber#LUNGHEZZA ERRATA" + "\r\n";
			}
			// A leading "00" must be followed by 3: "0044123" is rejected, while "0039..." passes
			// this check.
			if (smsRes.StartsWith("00") && !smsRes.StartsWith("003"))
			{
				errors += "ERROR#verifyMobileNumber#PREFISSO INTERNAZIONALE NON VALIDO";
			}
			// Trailing line breaks are trimmed, so a single error has no CRLF and several errors
			// are separated by CRLF.
			return errors.TrimEnd('\r', '\n');
		}

		public static string VerifyPhoneNumber(string smsNumber)
		{
			string errors = string.Empty;
			// Only slashes and hyphens are removed here, not spaces, and there is no prefix check;
			// the error tokens use the same text as VerifyMobileNumber.
			string smsRes = smsNumber.Replace("/", "").Replace("-", "");
			if (!GenericUtils.IsNumeric(smsRes))
			{
				errors = errors + "ERROR#verifyMobileNumber#SMS NON NUMERICO" + "\r\n";
			}
			if (smsRes.Length < 6)
			{
				errors = errors + "ERROR#verifyMobileNumber#LUNGHEZZA ERRATA" + "\r\n";
			}
			return errors.TrimEnd('\r', '\n');
		}

		public enum ContactAddressType
		{
			/// <summary>
			/// UNK is the first member, so an uninitialised value is UNK, which IsValid does not
			/// check.
			/// </summary>
			UNK,
			EMAIL,
			TELEFONO_CELLULARE,
			TELEFONO,
			PEC
		}

		/// <param name="contactAddress">Descrizione del contatto da verificare</param>
		/// <param name="contactAddressType">Tipo del contatto tra quelli consentiti (Email, Pec, ...)</param>
		/// <param name="errMsg">Errore ritornato se descrizione non valida</param>
		/// <param name="infoMsg">Informazioni non bloccanti di "warning" su descrizione non valida</param>
		/// <returns>Informazione booleana relativa alla correttezza del contatto contactAddress passato</returns>
		public static bool IsValid(string contactAddress, ContactAddressType contactAddressType, out string errMsg, out string infoMsg)
		{
			errMsg = String.Empty;
			infoMsg = String.Empty;
			// Each contact type goes to its own Verify method, whose empty result means the
			// contact is valid.
			switch (contactAddressType)
			{
				case ContactAddressType.EMAIL:
					errMsg = VerifyEmailAddress(contactAddress);
					break;
				case ContactAddressType.PEC:
					errMsg = VerifyPecAddress(contactAddress);
					break;
				case ContactAddressType.TELEFONO_CELLULARE:
					errMsg = VerifyMobileNumber(contactAddress);
					break;
				case ContactAddressType.TELEFONO:
					errMsg = VerifyPhoneNumber(contactAddress);
					break;
				// Types with no check only set infoMsg; errMsg stays empty, so the method returns
				// true.
				default:
					infoMsg = $"Tipo contatto non flll'lusso. {contactAddressType} da verificare!";
					break;
			}
			// The contact is valid exactly when no error text was produced.
			return (String.IsNullOrWhiteSpace(errMsg));
		}

		private static int positiveModulo(int a, int b)
		{
			// Keeps the result in 0..b-1 even for a negative a: positiveModulo(-3, 36) = (-3 + 36)
			// % 36 = 33.
			return ((a % b) + b) % b;
		}

		private static String wheelCipher(String input, String key, bool crypt)
		{
			String result = string.Empty;
			Int32 skippedCount = 0;

			// Both strings are upper-cased, so the output is upper case and Decipher gives back
			// the upper-cased input rather than the original case.
			key = key.ToUpper();
			input = input.ToUpper();

			for (int i = 0; i < input.Length; i++)
			{
				Char origin = '0';

				if (Char.IsLetter(input[i]) || Char.IsDigit(input[i]))
				{
					// The key position advances only over letters and digits: with key "AB" and
					// input "1-2", '1' uses 'A', '-' is copied, and '2' uses 'B'. An empty key
					// throws DivideByZeroException as soon as a letter or digit is reached.
					Int32 keyIndex = (i - skippedCount) % key.Length;
					// The shift is the key character's code minus '0': key '3' shifts by 3, and
					// key 'A' by 17, since 'A' is 17 code points after '0'.
					Int32 shiftAmount = key[keyIndex] - origin;
					// Decryption uses the same shift with the opposite sign, which positiveModulo
					// keeps on the 36-position wheel.
					shiftAmount = (crypt == true) ? shiftAmount : -1 * shiftAmount;

					Char newCharacter;
					// The wheel is '0'..'9' at positions 0..9 and 'A'..'Z' at 10..35. The shifted
					// position is written 7 past '0' + position, so that letters land on 'A'..'Z'
					// (skipping the seven punctuation code points between '9' and 'A').
					if (Char.IsDigit(input[i]))
					{
						newCharacter = (Char)(positiveModulo(input[i] + shiftAmount - origin, 36) + origin + 7);
					}
					else
					{
						// Letters start at wheel position 10: 'A' - '0' - 7. With key "1", 'Z'
						// (position 35) wraps to position 0, which is '0'.
						newCharacter = (Char)(positiveModulo(input[i] - 7 + shiftAmount - origin, 36) + origin + 7);
					}

					// Any result below 'A' is a digit position and is moved back down by 7.
					if (newCharacter < 'A')
					{
						newCharacter = (Char)(newCharacter - 7);
					}

					result += newCharacter.ToString();
				}
				else
				{
					result += input[i].ToString();
					skippedCount++;
				}
			}
			return result;
		}

		/// <summary>
		/// Enciphering 'A' with key "A" moves from wheel position 10 by 17 to 27, giving 'R';
		/// deciphering 'R' with the same key gives back 'A'.
		/// </summary>
		public static string Encipher(string input, string key) { return wheelCipher(input, key, true); }

		public static string Decipher(string input, string key) { return wheelCipher(input, key, false); }
		/// <summary>
		/// Titles must match exactly and are tried in argument order; the first one that finds a
		/// window wins, and no match, or no names at all, gives IntPtr.Zero.
		/// </summary>
		public static IntPtr WindowGetFirstHandleByName(params string[] windowNames)
		{
            IntPtr hwnd = IntPtr.Zero;
			foreach (string windowName in windowNames)
			{
                hwnd = FindWindow(null, windowName);
                if (hwnd != IntPtr.Zero) { 
					break;
				}
			}
			return hwnd;
		}

		public static AutomationElement WindowGetFirstByName(params string[] windowNames)
		{
            IntPtr hwnd = WindowGetFirstHandleByName(windowNames);
            if (hwnd != IntPtr.Zero) 
			{
				// Wraps the native handle as a UI Automation element; null means none of the
				// titles was found.
				return AutomationElement.FromHandle(hwnd);
			}
			return null;
		}

		public static void WindowSendToBack(IntPtr hWnd)
		{
			const uint SWP_NOSIZE = 0x0001;
            const uint SWP_NOMOVE = 0x0002;
            const uint SWP_NOACTIVATE = 0x0010;
			// Handle value 1 is the bottom of the z-order; the flags keep the window's size and
			// position and leave it inactive.
			IntPtr HWND_BOTTOM = new IntPtr(1);
			SetWindowPos(hWnd, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
		}

		public static void WindowBringToFront(IntPtr hWnd)
		{
			// The boolean result of BringWindowToTop is ignored.
			BringWindowToTop(hWnd);
        }

        public static int IndexOfSequence(byte[] buffer, byte[] pattern)
        {
            // Searches the whole buffer, starting at index 0.
            return IndexOfSequence(buffer, pattern, 0);
        }

        public static int IndexOfSequence(byte[] buffer, byte[] pattern, int startIndex)
        {
            int index = -1;

            // Only positions holding the first pattern byte are candidates; an empty pattern
            // throws on pattern[0], and a startIndex greater than the buffer length throws
            // ArgumentOutOfRangeException.
            int bufferIdx = Array.IndexOf<byte>(buffer, pattern[0], startIndex);

            // The bound keeps each candidate block inside the buffer: for buffer {1,2,1,2,3} and
            // pattern {2,3}, index 1 reads {2,1} and fails, then index 3 reads {2,3} and returns
            // 3.
            while ((bufferIdx > -1) && (bufferIdx <= buffer.Length - pattern.Length))
            {
                var testBlock = new byte[pattern.Length];
                Buffer.BlockCopy(buffer, bufferIdx, testBlock, 0, pattern.Length);
                if (ByteArrayCompare(pattern, testBlock))
                {
                    index = bufferIdx;
                    break;
                }
                else
                {
                    // Advance
                    bufferIdx = Array.IndexOf<byte>(buffer, pattern[0], bufferIdx + 1);
                }
            }

            return index;
        }

        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            // Arrays of different length are unequal; equal-length arrays are then compared byte
            // by byte.
            if (a1.Length != a2.Length)
            {
                return false;
            }

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }
            return true;
        }
        
        private static WebProxy BuildProxyIfPresent(string serverUrl = null, string proxyUsername = null, string proxyPassword = null)
        {
            // Returns null when no proxy URL is given; the second constructor argument makes local
            // addresses bypass the proxy.
            WebProxy proxy = null;
            if (!string.IsNullOrEmpty(serverUrl))
            {
                proxy = new WebProxy(serverUrl, true);
                // Explicit credentials are set only when both user name and password are
                // non-empty; otherwise the default credentials of the current user are sent.
                if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
                {
                    proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                }
                else
                {
                    proxy.UseDefaultCredentials = true;
                }
            }
            return proxy;
        }

        public static Dictionary<string, string> GetUserDataFromCloud(string cf, string cmg, string forcedUrl)
        {
            // A non-blank forcedUrl wins; otherwise a non-blank cmg picks the first fixed endpoint
            // and a blank one picks the second.
            string baseUrl = !string.IsNullOrWhiteSpace(forcedUrl) ? forcedUrl : (!string.IsNullOrWhiteSpace(cmg) ? "https://qfsewfgta7.execute-api.eu-south-1.amazonaws.com/Prod" : "https://iq70oiedtl.execute-api.eu-south-1.amazonaws.com/Prod");
			var client = new RestClient();
			client.Options.BaseUrl = new Uri (baseUrl);
			// MaxTimeout is in milliseconds, so the request is given 30 seconds.
			client.Options.MaxTimeout = 30000;
			var request = new RestRequest();
			request.Method = Method.Get;
			// The last argument asks for the query values to be URL-encoded; Operation selects the
			// remote action.
			request.AddParameter("Operation", "SLEEPTIME", ParameterType.QueryString, true);
			request.AddParameter("UserKey", cf, ParameterType.QueryString, true);
			request.AddParameter("AgentKey", cmg, ParameterType.QueryString, true);
			RestResponse response = client.Execute(request);
			Dictionary<string, string> result = new Dictionary<string, string>();
			// da Content ricavare i dati da restituire con Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>> (response.Content)
			if (response?.StatusCode == System.Net.HttpStatusCode.OK)
			{
				Dictionary<string, string> responseFields = new Dictionary<string, string>();
				try
				{
					// Parse errors are swallowed, leaving the empty dictionary created above, and
					// a JSON body of null gives null; both cases lead to an empty result.
					responseFields = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
				}
				catch (Exception)
				{
				}
				if (responseFields != null && responseFields.Any())
				{
					// Reply fields are copied under the key names the callers expect, e.g.
					// "minors_ref_name" into "nomeuser"; all nine keys are added together, or none
					// are.
					result.Add("nomeuser", responseFields.GetParameter("minors_ref_name"));
					result.Add("cognomeuser", responseFields.GetParameter("minors_ref_namelast"));
					result.Add("ut_cf", responseFields.GetParameter("minors_ref_fiscalCode"));
					result.Add("email", responseFields.GetParameter("minors_ref_email"));
					result.Add("phoneNumber", responseFields.GetParameter("minors_ref_phone"));
					result.Add("address", responseFields.GetParameter("minors_ref_address"));
					result.Add("publicAdministrationIdentifier", responseFields.GetParameter("minors_ref_publicAdministrationIdentifier"));
					result.Add("contactPoint", responseFields.GetParameter("minors_ref_contactPoint"));
					result.Add("errore", responseFields.GetParameter("errore"));
				}
			}
			return result;
		}


		public static List<(string num, string genitore, string figlio, string csf, string expire, string SAN, string type)> GetAddonListFromCloud(string cf, string forcedUrl)
		{
			// A non-blank forcedUrl replaces the fixed endpoint.
			string baseUrl = !string.IsNullOrWhiteSpace(forcedUrl) ? forcedUrl : "https://t4xv1cwgs2.execute-api.eu-south-1.amazonaws.com/Prod";
			var client = new RestClient();
			client.Options.BaseUrl = new Uri(baseUrl);
			client.Options.MaxTimeout = 30000;
			var request = new RestRequest();
			request.Method = Method.Get;
			request.AddParameter("Operation", "LISTACCESS", ParameterType.QueryString, true);
			request.AddParameter("UserKey", cf, ParameterType.QueryString, true);
			RestResponse response = client.Execute(request);
			List<(string, string, string, string, string, string, string)> result = new List<(string, string, string, string, string, string, string)>();
			if (response?.StatusCode == System.Net.HttpStatusCode.OK)
			{
				// Unlike GetUserDataFromCloud, JSON parse errors are not caught here and propagate
				// to the caller.
				List<Dictionary<string, string>> list = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(response.Content);
				if (list != null && list.Any())
				{
					list.ForEach(addon => { 
					// Tuple order: id, delegate, minor, minor_SAN, expires, the cf argument,
					// delegate_SAN; expires is cut to its first 10 characters, a null value stays
					// null through ?., and a shorter value makes Substring throw.
					result.Add((addon.GetParameter("id"), addon.GetParameter("delegate"), addon.GetParameter("minor"), addon.GetParameter("minor_SAN"), addon.GetParameter("expires")?.Substring(0,10), cf, addon.GetParameter("delegate_SAN")));
					});
				}
			}
			return result;
		}
    }
}
#pragma warning restore CS8603 // Possible null reference return.
#pragma warning restore CS8602 // Dereference of a possibly null reference.
