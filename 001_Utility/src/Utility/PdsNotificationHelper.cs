/*
 * Sends an event notification to a remote service and returns its reply value as a string.
 * NotificaEvento packs the event name, XML data and rule stream into a JSON object and adds that
 * JSON text as the single by-reference parameter of a PdsNotificationMessage. It serializes the
 * message, posts it through BReq, deserializes the reply body into a PdsNotificationMessage again
 * and converts its RetValue to a string. PdsNotificationMessage holds the function name, async
 * flag, connection parameters, return value and a parameter list, whose count AddParamByRef and
 * RemoveAtParamByRef keep in step.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utility
{

    public class PdsNotificationHelper
    {
        /// <summary>
        /// Metodo per invocare la notifica evento
        /// </summary>
        /// <param name="s_nome_evento">Nome Evento</param>
        /// <param name="s_dati_xml">Dati Di Input</param>
        /// <param name="s_rg_regole_stream">Stream RG</param>
        public static string NotificaEvento(string s_nome_evento, string s_dati_xml, string s_rg_regole_stream, int timeout = 10000)
        {
            /* Dichiaro i parametri per la chiamata */
            JObject l_param = new JObject();

            /* Invoco direttamente il WS con HttpPost*/
            BReq req = new BReq();

            PdsNotificationMessage l_object_cmd = new PdsNotificationMessage();
            l_object_cmd.FuncName = "PdsServiceInterface.NotificaEvento";
            // The suffix is tested before Replace runs, so "EVENTO_ASYNC" sets AsynCall to true
            // and sends "EVENTO" as the name, while a name without the suffix passes unchanged
            // with AsynCall false; a null name throws here.
            l_object_cmd.AsynCall = s_nome_evento.EndsWith("_ASYNC");
            s_nome_evento = s_nome_evento.Replace("_ASYNC", "");
            /* Inserisco i parametri a senza nome */
            l_param.Add("Nome_Evento", s_nome_evento);
            l_param.Add("DatiXml", s_dati_xml);
            l_param.Add("Rg_Regole_Stream", s_rg_regole_stream);
            // The parameter stored is the JSON text, a string, not the JObject, so the serialized
            // message carries it as one string element.
            l_object_cmd.AddParamByRef(l_param.ToString());

            // The final address is the base value followed by
            // "/PDS_Interface/call_service.asmx/CallService?SKEY=SRV_NOTIFICAEVENTO".
            string s_url = BReq._LocalMapUrl;
            s_url += "/PDS_Interface/call_service.asmx";
            s_url += "/CallService";
            s_url += "?SKEY=";
            s_url += "SRV_NOTIFICAEVENTO";
            // Each call sends a PDS_KEY cookie with a new GUID value.
            Cookie c = new Cookie("PDS_KEY", Guid.NewGuid().ToString());

            // A null RetValue in the reply becomes an empty string through Convert.ToString, but a
            // reply that deserializes to null throws when RetValue is read.
            return Convert.ToString(JsonConvert.DeserializeObject<PdsNotificationMessage>(req.HttpPost(s_url, JsonConvert.SerializeObject(l_object_cmd), "text/plain", "", c, timeout, null)).RetValue);
        }
    }
    public class PdsNotificationMessage : IDisposable
    {
        public string FuncName
        {
            get
            {
                return m_func_name;
            }
            set
            {
                m_func_name = value;
            }
        }
        private string m_func_name;

        public string JsonConnectionParameters
        {
            get
            {
                return m_json_connection_parameters;
            }
            set
            {
                m_json_connection_parameters = value;
            }
        }
        private string m_json_connection_parameters;

        public bool AsynCall
        {
            get
            {
                return m_async_call;
            }
            set
            {
                m_async_call = value;
            }
        }
        private bool m_async_call;

        public object RetValue
        {
            get
            {
                return m_retvalue;
            }
            set
            {
                m_retvalue = value;
            }
        }
        private object m_retvalue;

        /// <summary>
        /// Conta il numero di parametri passati per riferimento
        /// </summary>
        public int ParamByRefCount
        {
            get { return m_param_ref_count; }
        }
        /// <summary>
        /// Conta il numero di parametri passati per riferimento
        /// </summary>
        private int m_param_ref_count;

        public List<Object> ParametersByRef
        {
            get { return m_lstparametersbyRef; }
        }
        private List<Object> m_lstparametersbyRef;

        public PdsNotificationMessage()
        {

            m_func_name = string.Empty;
            m_json_connection_parameters = string.Empty;
            m_retvalue = null;
            m_param_ref_count = 0;
            // The list is created by every constructor, so the parameter methods never see a null
            // list.
            m_lstparametersbyRef = new List<Object>();
        }

        public PdsNotificationMessage(string func_name)
        {

            m_func_name = string.Empty;
            m_json_connection_parameters = string.Empty;
            m_func_name = func_name;
            m_retvalue = null;
            m_param_ref_count = 0;
            m_lstparametersbyRef = new List<Object>();
        }

        /// <summary>
        /// Only this constructor sets the async flag, and the other constructors leave it false.
        /// </summary>
        public PdsNotificationMessage(string func_name, bool async_call)
        {

            m_func_name = string.Empty;
            m_json_connection_parameters = string.Empty;
            m_func_name = func_name;
            m_async_call = async_call;
            m_retvalue = null;
            m_param_ref_count = 0;
            m_lstparametersbyRef = new List<Object>();
        }

        #region Lista Parametri

        /// <summary>
        /// Aggiunta di un parametro passato per riferimento
        /// </summary>
        public void AddParamByRef(Object param)
        {
            m_lstparametersbyRef.Add(param);
            m_param_ref_count++;
        }

        /// <summary>
        /// Rimozione di un parametro passato per riferimento
        /// </summary>
        public void RemoveAtParamByRef(int index)
        {
            // An index that is out of range throws here, before the decrement, so the counter is
            // not changed.
            m_lstparametersbyRef.RemoveAt(index);
            m_param_ref_count--;
        }

        /// <summary>
        /// Ritorna il parametro con l'indice specificato
        /// </summary>
        public Object GetParamByRef(int iparam)
        {
            return m_lstparametersbyRef[iparam];
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only an explicit Dispose clears the list, and the finalizer's call with false leaves it
        /// untouched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_lstparametersbyRef.Clear();
            }
        }

        ~PdsNotificationMessage()
        {
            Dispose(false);
        }
    }
}
