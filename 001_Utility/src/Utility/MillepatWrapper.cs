using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.UI;

namespace Utility
{
    /// <summary>
    /// Classe wrapper per millepat
    /// </summary>
    public class MillepatWrapper : IDisposable
    {
        private Type ole_millepatType = null;
        private object ole_millepat = null;
        private bool isConnected = false;
        private string _last_error = string.Empty;
        private bool _bInsufficient_rights = false;

        public bool Insufficient_rights
        {
            get
            {
                return _bInsufficient_rights;
            }
            set
            {
                _bInsufficient_rights = value;
            }
        }

        public bool IsConnected
        {
            get { return isConnected; }
            set { isConnected = value; }
        }

        public string GetLastError
        {
            get { return _last_error; }
            set { _last_error = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public MillepatWrapper()
        {
            Init();
        }

        /// <summary>
        /// Effettua la prima verifica di connessione con il server
        /// </summary>
        private void Init()
        {
            try
            {
                ole_millepatType = Type.GetTypeFromProgID("Millewin.Server");
                ole_millepat = Activator.CreateInstance(ole_millepatType);
                // The object is only usable after its own "new" method runs; if this throws,
                // isConnected stays false and every later query call on this instance fails.
                ole_millepatType.InvokeMember("new", BindingFlags.InvokeMethod, null, ole_millepat, null);
                isConnected = true;
            }
            catch (COMException OleEx)
            {
                // Access denied is recorded separately so callers can tell a rights problem from a
                // missing or failing server.
                if (OleEx.ErrorCode == HResult.E_INSUFFICIENT_RIGHTS)
                {
                    _bInsufficient_rights = true;
                }
                _last_error = OleEx.Message;
            }
            catch (Exception ex)
            {
                _last_error = ex.Message;
            }
        }

        /// <summary>
        /// Chiude la sessione con il server
        /// </summary>
        public void Dispose()
        {
            Disconnetti();
        }

        /// <summary>
        /// Disconnette la sessione con il server
        /// </summary>
        private void Disconnetti()
        {
            try
            {
                if (isConnected)
                {
                    // Calls run in this order: disconnect, then destroy, then free, and only then
                    // the wrapper is released; if any call throws, the rest are skipped and
                    // isConnected stays true.
                    ole_millepatType.InvokeMember("disconnetti", BindingFlags.InvokeMethod, null, ole_millepat, null);
                    ole_millepatType.InvokeMember("destroy", BindingFlags.InvokeMethod, null, ole_millepat, null);
                    ole_millepatType.InvokeMember("free", BindingFlags.InvokeMethod, null, ole_millepat, null);
                    ReleaseComObject(ref ole_millepat);
                    ole_millepat = null;
                    isConnected = false;
                }
                else
                {
                    ReleaseComObject(ref ole_millepat);
                }
            }
            catch (Exception ex)
            {
                _last_error = ex.Message;
            }
        }

        /// <summary>
        /// Rilascio di un oggetto COM
        /// </summary>
        /// <param name="Reference">Oggetto COM da rilasciare</param>
        private void ReleaseComObject(ref object Reference)
        {
            if (Reference == null)
                return;
            try
            {
                try
                {
                    // Releases until the runtime callable wrapper's reference count reaches zero,
                    // so a wrapper obtained more than once is fully freed; any exception,
                    // including a non-COM object, is swallowed and the reference is still cleared.
                    do { } while (Marshal.ReleaseComObject(Reference) > 0) ;
                }
                catch
                {
                }
            }
            finally
            {
                Reference = null;
            }
        }

        #region "Conversione"

        /// <summary>
        /// Conversione di un array in una lista
        /// </summary>
        /// <param name="attributi">Array da convertire</param>
        /// <returns></returns>
        public static List<string> StringToList(string[] attributi)
        {
            List<string> attribute = new List<string>();
            foreach (string att in attributi)
            {
                attribute.Add(att);
            }
            return attribute;
        }

        /// <summary>
        /// Formattazione della stringa in una singola chiave 'chiave'
        /// </summary>
        /// <param name="Value">Stringa da formattare</param>
        /// <returns></returns>
        public static string Quote(string Value)
        {
            // Doubles embedded single quotes, e.g. O'Brien becomes 'O''Brien'. A null Value
            // throws.
            return "'" + Value.Replace("'", "''") + "'";
        }

        #endregion

        #region "Query"

        /// <summary>
        /// Esecuzione di una query con restituzione di dati in forma di datatable
        /// </summary>
        /// <param name="Query">Query da eseguire</param>
        /// <param name="Campi">Campi x datatable</param>
        /// <returns></returns>
        public DataTable ExecuteSelect(string Query,string[] Campi)
        {
            List<string> resArray = ExecuteSelect(Query);
            return GetDataTableFromListofString(resArray, Campi);
        }

        /// <summary>
        /// Conversione dell'array di stringhe in un datatable
        /// </summary>
        /// <param name="resArray">Lista rese secondop l'interfaccia di sql_dump_string</param>
        /// <param name="Campi">campi del datatable</param>
        /// <returns></returns>
        private DataTable GetDataTableFromListofString(List<string> resArray, string[] Campi)
        {
            DataTable dataTable = new DataTable();
            foreach (string campo in Campi)
            {
                dataTable.Columns.Add(campo, typeof(System.String));
            }
            foreach (string resStr in resArray)
            {
                // Each row is tab separated with optional carriage returns; extra tokens beyond
                // Campi are dropped, and missing ones leave trailing columns as DBNull.
                List<string> rowToken = StringToList(resStr.Replace("\r", "").Split('\t'));
                int cCount = Math.Min(rowToken.Count, Campi.Length);
                DataRow row = dataTable.NewRow();
                for (int i = 0; i < cCount; i++)
                {
                    // All double quotes are stripped, including any inside a value; an empty token
                    // leaves the cell DBNull instead of an empty string.
                    string cVal = rowToken[i].Replace("\"", "");
                    if (string.IsNullOrEmpty(cVal))
                        continue;
                    // Columns are filled by position, so Campi must list fields in the same order
                    // as the query's select list.
                    row[i] = cVal;
                }
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }

        /// <summary>
        /// Estrae la lista di stringhe trasmessa da sql_dump_string
        /// </summary>
        /// <param name="Certificato">Stringa di connessione</param>
        /// <param name="Sql">Query sql</param>
        /// <returns></returns>
        private string SqlDumpString(string Certificato, string Sql)
        {
            string result = string.Empty;
            try
            {
                object[] parameters = new object[] { Certificato, Sql };
                // On any failure this returns an empty string, which the caller treats the same as
                // a query with no rows.
                result = (string)ole_millepatType.InvokeMember("sql_dump_string", BindingFlags.InvokeMethod, null, ole_millepat, parameters);
            }
            catch (Exception ex)
            {
                int hresult = Marshal.GetHRForException(ex);
                // The rights error is matched both by HRESULT and by its hex code in the message,
                // because a reflection call may wrap the COM error in another exception.
                if (hresult == HResult.E_INSUFFICIENT_RIGHTS || ex.Message.Contains("0x800702E4"))
                {
                    _bInsufficient_rights = true;
                }
                _last_error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Esecuzione di comandi nel database (ins,up,del)
        /// </summary>
        /// <param name="Query">Query da eseguire</param>
        /// <returns>Restituisce la conferma dell'esecuzione del comando, False solo se non è possibile eseguire il comando</returns>
        public bool ExecuteCommand(string Query)
        {
            // Exceptions from the server are not caught here, unlike ExecuteSelect, so failures
            // reach the caller.
            string result=SqlExec("TODO", Query);
            if (string.IsNullOrEmpty(result))
                return false;
            // Any reply other than exactly "1", including "0" or an empty reply, yields false.
            return (result == "1");//1= True; 0= False
        }

        /// <summary>
        /// Metodo per l'esecuzione di una query in scrittura
        /// </summary>
        /// <param name="Certificato">Stringa di connessione</param>
        /// <param name="Sql">Query sql da eseguire</param>
        /// <returns>Restituisce 0 se la query non va a buon fine e 1 se la query ha esito posotivo</returns>
        private string SqlExec(string Certificato, string Sql)
        {
            object[] parameters = new object[] { Certificato, Sql };
            return (string)ole_millepatType.InvokeMember("sql_exec", BindingFlags.InvokeMethod, null, ole_millepat, parameters);
        }

        /// <summary>
        /// Esecuzione della query in lettura 
        /// </summary>
        /// <param name="Query">qUERY da eseguire</param>
        /// <returns>lista riultato query</returns>
        public List<string> ExecuteSelect(string Query)
        {
            List<string> resList = new List<string>();
            try
            {
                string resStr = SqlDumpString("TODO", Query);
                if (string.IsNullOrEmpty(resStr))
                    return new List<string>();
                // Rows are newline separated; empty lines are dropped, so a result ending in a
                // newline adds no blank row.
                resList.AddRange(resStr.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception ex)
            {
                _last_error = ex.Message;
            }
            return resList;
        }

        #endregion
       
    }

    public static class HResult
    {
        /// <summary>
        /// The unchecked cast keeps the HRESULT's bit pattern as a negative int so it compares
        /// equal to COMException.ErrorCode.
        /// </summary>
        public static readonly int E_INSUFFICIENT_RIGHTS = unchecked((int)0x800702E4);
    }
}
