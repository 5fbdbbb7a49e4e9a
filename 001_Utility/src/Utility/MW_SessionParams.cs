using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class MW_SessionParams
    {
        /// <summary>
        /// Builds the service URL from two table strings and posts the request with a fixed cookie.
        /// Exceptions leave here by their original type, so the empty catch of each public caller
        /// decides what the caller finally sees.
        /// </summary>
        private static string PostToService(string request, int timeout)
        {
            string content = string.Empty;
            string COOKIE_VALUE_SEPARATOR = StringDecoder.EncodedStringTable.Decode(-314381337 << 3 ^ 1779914264);
            try
            {
                string RICETTELLA_URL = StringDecoder.EncodedStringTable.Decode(902369404 ^ 902378048);
                RICETTELLA_URL += COOKIE_VALUE_SEPARATOR;
                string cookieName = StringDecoder.EncodedStringTable.Decode(-432359847 ^ -432357603);
                System.Net.Cookie token;
                token = new System.Net.Cookie(cookieName, System.Guid.Empty.ToString());                
                BReq br = new BReq();
                content = br.HttpPost(RICETTELLA_URL, request, StringDecoder.EncodedStringTable.Decode(-1216983327 ^ -1216985213), "", token, timeout, null);
            }
            catch (System.TimeoutException ex)
            {
                throw ex;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }

            return content;
        }

        /// <summary>
        /// metodo di scrittura parametro di sessione
        /// </summary>
        /// <param name="key">chiave parametro</param>
        /// <param name="value">valore da inserire</param>
        public static void Put(string key, string value)
        {
            // Any failure is swallowed, including a timeout after 5000 ms, so the caller gets no
            // signal that the value was not stored.
            try
            {
                JObject param = new JObject();
                param.Add(StringDecoder.EncodedStringTable.Decode(-1772080126 ^ -1772087698), key);
                param.Add(StringDecoder.EncodedStringTable.Decode(-1470710496 ^ -1470718122), value);

                //context SessionParams
                ServiceData sd = new ServiceData(StringDecoder.EncodedStringTable.Decode(-776455397 ^ -776463969), false);
                // The parameter goes in as its JSON text, so it serializes as a string element of
                // ParametersByRef, not as a nested object.
                sd.AddParamByRef(param.ToString());
                string serializedBack = JsonConvert.SerializeObject(sd);
                PostToService(serializedBack, 5000);
            }
            catch
            {

            }
        }

        /// <summary>
        /// metodo di lettura parametro di sessione
        /// </summary>
        /// <param name="key">chiave parametro</param>
        /// <returns>valore/stringa vuota se non trovato</returns>
        public static string Get(string key)
        {
            // This stays empty on any failure, including an unreadable reply, so a missing key and
            // an unreachable service look the same to the caller.
            string content = string.Empty;
            try
            {
                JObject param = new JObject();
                param.Add(StringDecoder.EncodedStringTable.Decode(1882752614 ^ 1882760202), key);

                ServiceData sd = new ServiceData(StringDecoder.EncodedStringTable.Decode(83155511 ^ 83163291), false);
                sd.AddParamByRef(param.ToString());
                string serializedBack = JsonConvert.SerializeObject(sd);

                string reply = PostToService(serializedBack, 5000);


                //context SessionParams 
                content = System.Convert.ToString(JsonConvert.DeserializeObject<ServiceData>(reply).RetValue);
            }
            catch
            {

            }

            return content;
        }

        /// <summary>
        /// richiamo servizio recupero token SSO
        /// </summary>
        public static string GetSSOToken(bool silent)
        {
            string content = string.Empty;
            try
            {
                JObject param = new JObject();
                // bool.ToString yields "True" or "False", with a capital first letter.
                param.Add(StringDecoder.EncodedStringTable.Decode(-729395734 ^ 2021059209 ^ -1393523273), silent.ToString());

                ServiceData sd = new ServiceData(StringDecoder.EncodedStringTable.Decode(-2060387817 ^ -2060396301), false);
                sd.AddParamByRef(param.ToString());
                string serializedBack = JsonConvert.SerializeObject(sd);

                // This allows 120000 ms (two minutes), against 5000 ms for the session parameter
                // calls.
                string reply = PostToService(serializedBack, 120000);


                //context SessionParams
                content = System.Convert.ToString(JsonConvert.DeserializeObject<ServiceData>(reply).RetValue);
            }
            catch
            {

            }

            return content;
        }
    }

    /// <summary>
    /// Request and reply envelope sent as JSON. The reply is read back into this same type to take
    /// RetValue.
    /// </summary>
    public class ServiceData : IDisposable
    {
        #region PrivateVars

        private string _funcName;
        private bool _asynCall;
        private object _retValue;
        private int _paramByRefCount;
        private System.Collections.Generic.List<object> _parametersByRef;
        private string _jsonConnectionParameters;

        #endregion

        #region PublicProperties

        /// <summary>
        /// Nome della funzione da richiamare presente nell'app containing le implementazioni
        /// </summary>
        public string FuncName
        {
            get { return _funcName; }
            set { _funcName = value; }
        }

        /// <summary>
        /// serializzazione di un oggetto contenente i parametri di connessione al db.
        /// </summary>
        public string JsonConnectionParameters
        {
            get { return _jsonConnectionParameters; }
            set { _jsonConnectionParameters = value; }
        }


        /// <summary>
        /// Variabile booleana che indica la modalità di richiamo della funzione da chiamare.
        /// True indica che la chiamata è asincrona
        /// False  chiamata sincrona
        /// </summary>
        public bool AsynCall
        {
            get { return _asynCall; }
            set { _asynCall = value; }
        }

        /// <summary>
        /// Valore ritornato dalla funzione richiamata
        /// </summary>
        public object RetValue
        {
            get { return _retValue; }
            set { _retValue = value; }
        }

        /// <summary>
        /// Restituisce il numero dei parametri passati by ref
        /// </summary>
        public int ParamByRefCount
        {
            get { return _paramByRefCount; }
        }

        /// <summary>
        /// Restituisce una lista di oggetti
        /// </summary>
        public System.Collections.Generic.List<object> ParametersByRef
        {
            get { return _parametersByRef; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Crea un ogetto per l'invocazione di una funzione identificata dal nome e
        /// indicandone il tipo di chiamata
        /// </summary>
        /// <param name="func_name">Nome della funzione</param>
        /// <param name="async_call">True se la chiamata deve essere asincrona, False altrimenti</param>
        public ServiceData(string func_name, bool async_call)
        {
            _funcName = string.Empty;
            _jsonConnectionParameters = string.Empty;
            _funcName = func_name;
            _asynCall = async_call;
            _retValue = null;
            _paramByRefCount = 0;
            _parametersByRef = new System.Collections.Generic.List<object>();
        }

        #endregion

        /// <summary>
        /// This is the only way to grow the list, and it keeps ParamByRefCount equal to
        /// ParametersByRef.Count.
        /// </summary>
        public void AddParamByRef(object param)
        {
            _parametersByRef.Add(param);
            _paramByRefCount++;
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the disposing path clears the list. The finalizer path touches no fields.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                _parametersByRef.Clear();
            }
        }

        ~ServiceData()
        {
            Dispose(false);
        }

        #endregion
    }
}
