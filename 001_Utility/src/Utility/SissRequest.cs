/*
 * Sends a request string to a web API and reads a service's XML reply. `SendData` picks a timeout
 * and whether to retry from the request's own text, then passes them to `RawSendData`, which calls
 * `BReq.WebApiCallFast` and allows at most one retry on a `WebException`. `SissResponse` loads the
 * reply XML, pulls values from several optional sections into its fields and builds a readable
 * message. Sections are read in a fixed order, so later ones overwrite fields set by earlier ones.
 * `PrescriptionType` then sorts the parsed result into one `sissPrescriptionType` value, using the
 * fields and lists the constructor filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using lzo.net;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Utility
{
    public static class SissRequest
    {
        /// <summary>
        /// Invia i dati con il timeout indicato
        /// </summary>
        /// <param name="iTimeout">Tempo di timeout in milliseconds</param>
        public static string SendData(string param, int iTimeout = -1)
        {
            // Retry is on unless the request contains a fixed marker string; requests carrying
            // that marker get exactly one attempt.
            bool retryOnce = !param.Contains(StringDecoder.EncodedStringTable.Decode(-41378132 >> 2 ^ -10353495));
            return RawSendData(param, retryOnce, iTimeout);
        }

        /// <summary>
        /// Invia i dati scegliendo il timeout in base al contenuto della chiamata
        /// </summary>
        /// <param name="iGuiTimeout">Tempo di timeout in milliseconds per le richieste GUI</param>
        /// <param name="iPrescriptionTimeout">Tempo di timeout in milliseconds per le prescrizioni</param>
        public static string SendData(string param, int iGuiTimeout = 90000, int iPrescriptionTimeout = 120000)
        {
            bool retryOnce = !param.Contains(StringDecoder.EncodedStringTable.Decode(-1416676269 << 4 ^ -1191975374));

            // If the request contains a second marker, the GUI timeout is used, otherwise the
            // prescription timeout; with the defaults that is 90000 or 120000 ms.
            int timeout = param.Contains(StringDecoder.EncodedStringTable.Decode(408035024 ^ 408042962)) ? iGuiTimeout : iPrescriptionTimeout;
            return RawSendData(param, retryOnce, timeout);
        }

        /// <summary>
        /// Invia i dati decidendo il timeout in base al contenuto della chiamata: 90 secondi per le richieste GUI, 120 secondi per PRESCRIZIONE, salvo valori letti dal registro
        /// </summary>
        public static string SendData(string param)
        {
            // These defaults stay in force whenever the registry cannot supply a number.
            int iGuiTimeout = 90000;
            int iPrescriptionTimeout = 120000;
            try
            {
                // If the key is absent, `OpenSubKey` returns null and the first `GetValue` call
                // throws. The same happens when a value is absent, because `ToString` is called on
                // null. The empty catch then keeps whatever was set so far, so a missing GUI value
                // also leaves the prescription timeout at its default.
                using (RegistryKey pKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringDecoder.EncodedStringTable.Decode(1938617387 ^ 1938609943)))
                {
                    // A value that is empty or not a number leaves its default.
                    int value;
                    // The text is trimmed before parsing, so a stored " 60000 " sets the GUI
                    // timeout to 60000 ms.
                    if (int.TryParse((pKey.GetValue(StringDecoder.EncodedStringTable.Decode(-1259712411 >> 4 ^ -78739810))).ToString().Trim(), out value)) iGuiTimeout = value;
                    if (int.TryParse((pKey.GetValue(StringDecoder.EncodedStringTable.Decode(unchecked(1935926842 + -682003180) ^ 1253931252))).ToString().Trim(), out value)) iPrescriptionTimeout = value;
                }
            }
            catch
            {

            }
            // The retry and timeout rules are the same as in the other overloads, applied after
            // the registry values are read.
            bool retryOnce = !param.Contains(StringDecoder.EncodedStringTable.Decode(unchecked(-556047059 + 1098512702) ^ 542473577));
            int timeout = param.Contains(StringDecoder.EncodedStringTable.Decode(867360176 ^ 867368626)) ? iGuiTimeout : iPrescriptionTimeout;

            return RawSendData(param, retryOnce, timeout);
        }


        /// <summary>
        /// Loops until one call succeeds. With `retryOnce` true, the first `WebException` is
        /// swallowed and the call is made again; a second one is thrown to the caller. Any other
        /// exception type leaves at once on the first attempt.
        /// </summary>
        static string RawSendData(string param, bool retryOnce, int timeout)
        {
            string res = string.Empty;
            bool success = false;
            while (!success)
            {
                try
                {
                    //Proviamo con WEB-API
                    res = BReq.WebApiCallFast(StringDecoder.EncodedStringTable.Decode(unchecked(-(1198124884)) ^ -1198116030), param, timeout);

                    // This is set only after the call has returned, so a throwing call never ends
                    // the loop as a success.
                    success = true;
                }
                catch (System.Net.WebException e)
                {
                    if (retryOnce)
                    {
                        // Clearing the flag here is what limits the loop to two attempts in total.
                        retryOnce = false;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
            // This is the reply text of the single successful call.
            return res;
        }
    }



    /// <summary>
    /// Parses one service reply. The constructor fills the fields, and `PrescriptionType` reads
    /// them back afterwards.
    /// </summary>
    public class SissResponse
    {
        #region PublicVars
        public string identificativoUnivoco;
        public string numeroRicettaElettronica;

        public string promemoriaRE;
        public string codiceAutenticazioneMEF;

        public string esitoServizio;
        /// <summary>
        /// Each section found adds its items to this text, joined by a separator. The timestamps
        /// section, if present, replaces the whole text.
        /// </summary>
        public string GetMessage {
            get {
                return message;
            }
            private set {
                message = value;
            }
        }
        #endregion

        #region PrivateVars
        string timeStamp;
        string ROI;
        string returnValue;
        string DescSissCode;
        string sissCode;
        string message;

        /// <summary>
        /// `Warnings` comes from the standalone warnings section, `WarningsDowngrade` from warnings
        /// nested in the error node, and `Errors` from the exception section.
        /// </summary>
        List<sissWarning> Warnings;
        List<sissWarning> WarningsDowngrade;
        List<sissError> Errors;
        #endregion

        #region Constructor
        /// <summary>
        /// `LoadXml` is not wrapped in a try, so malformed XML throws out of the constructor.
        /// </summary>
        public SissResponse(string xmlResponse, string servizio)
        {
            // All string fields start empty, so a section missing from the reply leaves its fields
            // as empty strings, not null. `message` is not set here; the first `+=` treats its
            // null as empty.
            identificativoUnivoco = string.Empty;
            numeroRicettaElettronica = string.Empty;
            promemoriaRE = string.Empty;
            codiceAutenticazioneMEF = string.Empty;
            esitoServizio = string.Empty;
            timeStamp = string.Empty;
            ROI = string.Empty;
            returnValue = string.Empty;
            DescSissCode = string.Empty;
            sissCode = string.Empty;
            Warnings = new List<sissWarning>();
            WarningsDowngrade = new List<sissWarning>();
            Errors = new List<sissError>();

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlResponse);

            // The second prefix maps to a namespace built around `servizio`, so the same XPath
            // prefix resolves against each service's own namespace.
            XmlNamespaceManager nsmanage = new XmlNamespaceManager(xmldoc.NameTable);
            nsmanage.AddNamespace(StringDecoder.EncodedStringTable.Decode(-468372630 << 3 ^ 547995468), StringDecoder.EncodedStringTable.Decode(-36763071 << 6 ^ 1942140016));
            nsmanage.AddNamespace(StringDecoder.EncodedStringTable.Decode(1938617387 ^ 1938608301), StringDecoder.EncodedStringTable.Decode(-1477359117 ^ -1477350017) + servizio +
                StringDecoder.EncodedStringTable.Decode(unchecked(337194729 + -60249519) ^ 276946458));
            //Ricerca e inizializzazione nodo Errore - inizio
            XmlNode errorNode = xmldoc.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(1419930363 ^ 1419923455), nsmanage);
            // This section sets six fields at once; any child node missing from it yields an empty
            // string through `nodeToStr`.
            if (errorNode != null)
            {
                esitoServizio = nodeToStr(errorNode, StringDecoder.EncodedStringTable.Decode(unchecked(-1197574171 - 484997071) ^ -1682561714), nsmanage);
                timeStamp = nodeToStr(errorNode, StringDecoder.EncodedStringTable.Decode(unchecked(-(181248937)) ^ -181241567), nsmanage);
                identificativoUnivoco = nodeToStr(errorNode, StringDecoder.EncodedStringTable.Decode(85097960 << 3 ^ 680774376), nsmanage);
                numeroRicettaElettronica = nodeToStr(errorNode, StringDecoder.EncodedStringTable.Decode(454982557 ^ 454975051), nsmanage);
                promemoriaRE = nodeToStr(errorNode, StringDecoder.EncodedStringTable.Decode(-621600937 << 2 ^ 1808554838), nsmanage);
                codiceAutenticazioneMEF = nodeToStr(errorNode, StringDecoder.EncodedStringTable.Decode(-1216983327 ^ -1216976697), nsmanage);
                XmlNode warnNode = errorNode.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(1743631295 ^ 1743623655),
                    nsmanage);

                // Warnings found under the error node are the ones `PrescriptionType` checks to
                // choose `RossaDowngrade` over `Rossa`.
                if (warnNode != null)
                {
                    // `sep` is empty for the first item and set after each one, so with two
                    // warnings the message reads w1 + separator + w2, with no leading separator.
                    string sep = string.Empty;

                    foreach (XmlNode singleWarn in warnNode.ChildNodes)
                    {
                        sissWarning detWarn = new sissWarning();

                        detWarn.descWarning = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(867360176 ^ 867367736), nsmanage);
                        detWarn.nomeCampo = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(140661578 ^ 140670450), nsmanage);

                        WarningsDowngrade.Add(detWarn);
                        GetMessage += sep + detWarn.ToString();
                        sep = StringDecoder.EncodedStringTable.Decode(1043520444 ^ 1043529048);

                    }
                }
            }
            //Ricerca e inizializzazione nodo Errore - fine


            XmlNode response = xmldoc.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(unchecked(-(1540124409)) ^ -1540114453), nsmanage);
            // Read after the error node, so when both are present these values overwrite the
            // `esitoServizio` and `promemoriaRE` taken from it.
            if (response != null)
            {
                esitoServizio = nodeToStr(response, StringDecoder.EncodedStringTable.Decode(1722353503 >> 1 ^ 861185783), nsmanage);
                promemoriaRE = nodeToStr(response, StringDecoder.EncodedStringTable.Decode(-2758241 ^ -2764907), nsmanage);
            }


            XmlNode RicettaResponse = xmldoc.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(1059200228 ^ 1059208138), nsmanage);

            // This overwrites `esitoServizio` again; whichever of the three sections comes last in
            // this order sets the final value.
            if (RicettaResponse != null)
            {
                esitoServizio = nodeToStr(RicettaResponse, StringDecoder.EncodedStringTable.Decode(1905111904 >> 5 ^ 59525315), nsmanage);
            }

            //Ricerca e inizializzazione nodo AvvertimentiType - inizio
            XmlNode warnNodeCaller = xmldoc.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(836850293 ^ 836859145), nsmanage);

            // Each child becomes a full `sissWarning` with code, field name, value, field-level
            // code and description, and ROI.
            if (warnNodeCaller != null)
            {
                string sep = string.Empty;
                foreach (XmlNode singleWarn in warnNodeCaller.ChildNodes)
                {
                    sissWarning sw = new sissWarning();
                    sw.codiceWarning = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(-141409162 >> 2 ^ -35342673), nsmanage);
                    sw.descWarning = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(-67884965 ^ -558354131 ^ 625753766), nsmanage);
                    sw.nomeCampo = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(unchecked(2077468816 + 933184726) ^ -1284322676), nsmanage);
                    sw.valoreCampo = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(-1132252467 ^ -1132258611), nsmanage);
                    sw.descWarningCampo = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(unchecked(1201313346 - 724453954) ^ 476865562), nsmanage);
                    sw.codiceWarningCampo = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(-612366649 ^ -612356359), nsmanage);
                    sw.ROI = nodeToStr(singleWarn, StringDecoder.EncodedStringTable.Decode(~-903363241 ^ 903353038), nsmanage);

                    Warnings.Add(sw);

                    GetMessage += sep + sw.ToString();

                    sep = StringDecoder.EncodedStringTable.Decode(unchecked(-1197574171 - 484997071) ^ -1682561294);
                }
            }
            //Ricerca e inizializzazione nodo AvvertimentiType - fine

            //Ricerca e inizializzazione nodo EccezioneType - inizio
            XmlNode exceptNode = xmldoc.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(577125347 ^ 577115027), nsmanage);

            // The inner lookup passes no namespace manager, unlike the other queries. Each child
            // of the node it finds becomes one `sissError`.
            if (exceptNode != null)
            {
                XmlNode subNode = exceptNode.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(-2060387817 ^ -2060397889));
                string sep = string.Empty;
                foreach (XmlNode singleException in subNode.ChildNodes)
                {
                    sissError se = new sissError();
                    se.codiceEccezione = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(506089950 ^ 506099990), nsmanage);
                    se.descEccezione = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(-1525509910 ^ -1525499904), nsmanage);
                    se.nomeCampo = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(140661578 ^ 140670112), nsmanage);
                    se.valoreCampo = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(unchecked(650119244 - 505529981) ^ 144599503), nsmanage);
                    se.descEccezioneCampo = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(unchecked(1935926842 + -682003180) ^ 1253929542), nsmanage);
                    se.codiceEccezioneCampo = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(1612001624 ^ 1611995240), nsmanage);
                    se.ROI = nodeToStr(singleException, StringDecoder.EncodedStringTable.Decode(-2108842726 ^ -2108836484), nsmanage);
                    Errors.Add(se);

                    GetMessage += sep + se.ToString();

                    sep = StringDecoder.EncodedStringTable.Decode(-2032472570 ^ -861706344 ^ 1249488762);
                }
            }
            //Ricerca e inizializzazione nodo EccezioneType - fine


            XmlNode timestamps = xmldoc.DocumentElement.SelectSingleNode(StringDecoder.EncodedStringTable.Decode(603526383 << 3 ^ 533237284), nsmanage);

            // Both branches below replace any message built from warnings or exceptions. A
            // non-empty `sissCode` read here also makes `PrescriptionType` return `Errore`.
            if (timestamps != null)
            {
                DescSissCode = nodeToStr(timestamps, StringDecoder.EncodedStringTable.Decode(2047138456 ^ 2047144704), nsmanage);
                sissCode = nodeToStr(timestamps, StringDecoder.EncodedStringTable.Decode(unchecked(-(-2015429378)) ^ 2015439536), nsmanage);
                // When the section's text contains a fixed marker, a fixed message is used instead
                // of code plus description.
                if (timestamps.InnerText.Contains(StringDecoder.EncodedStringTable.Decode(2139653685 ^ 2139664381)))
                {
                    GetMessage = StringDecoder.EncodedStringTable.Decode(unchecked(-119958353 - 1462034963) ^ -1581999236);
                    return;
                }

                GetMessage = sissCode + StringDecoder.EncodedStringTable.Decode(1209153363 ^ 2134822189 ^ 925684084) + DescSissCode;
                return;
            }
        }
        #endregion

        /// <summary>
        /// Checks run in this order and the first match wins: any exception, then a non-empty
        /// `sissCode`, then the identifier-only case, then the all-three-values case. Every other
        /// case is `Errore`. For example, an identifier with empty prescription number and MEF
        /// code, and no downgrade warnings, gives `Rossa`.
        /// </summary>
        public sissPrescriptionType PrescriptionType()
        {
            if (Errors.Count > 0)
            {
                return sissPrescriptionType.Errore;
            }

            if (sissCode != string.Empty)
            {
                return sissPrescriptionType.Errore;
            }

            // Only the unique identifier is present; the prescription number and MEF code are both
            // empty.
            if (!string.IsNullOrEmpty(identificativoUnivoco) && string.IsNullOrEmpty(numeroRicettaElettronica) && string.IsNullOrEmpty(codiceAutenticazioneMEF))
            {
                if (WarningsDowngrade.Count == 0)
                {
                    // This call overwrites the message the constructor built.
                    GetMessage = StringDecoder.EncodedStringTable.Decode(-41378132 >> 2 ^ -10351429);
                    return sissPrescriptionType.Rossa;
                }
                return sissPrescriptionType.RossaDowngrade;
            }

            // All three values are present; the result depends only on whether the standalone
            // warnings section had entries.
            if (!string.IsNullOrEmpty(identificativoUnivoco) && !string.IsNullOrEmpty(numeroRicettaElettronica) && !string.IsNullOrEmpty(codiceAutenticazioneMEF))
            {
                if (Warnings.Count == 0)
                {
                    return sissPrescriptionType.Promemoria;
                }
                else
                {
                    return sissPrescriptionType.PromemoriaConWarning;
                }
            }

            // Reached for mixed cases, for example an identifier and prescription number present
            // but no MEF code.
            return sissPrescriptionType.Errore;
        }

        /// <summary>
        /// Returns the inner text of the first node matching `path` under `root`. A missing node
        /// makes `SelectSingleNode` return null and the property access throw, so any failure, a
        /// bad path included, returns an empty string.
        /// </summary>
        static string nodeToStr(XmlNode root, string path, XmlNamespaceManager nsmanage)
        {
            try
            {
                return root.SelectSingleNode(path, nsmanage).InnerText;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
