/*
 * Runs schema version queries and schema updates through native calls. Each native handle sits in
 * a disposable wrapper that frees it when its using block ends. Every operation opens a memory
 * area that the native call fills with a result or error text, and the database operations also
 * open a default data connection. Both wrappers throw AggiornamentoSchemaException when the native
 * side returns a zero handle, and results are read only after the error check.
 */
using System;
using DataConnections;

namespace Utility.Schema
{
    public class AggiornamentoSchemaDll : IAggiornamentoSchema
    {
        public string DammiVersioneDatabase()
        {
            // The connection is created first and disposed last, because nested using blocks
            // unwind in reverse order.
            using (DataConnectionHandle dataconnectionContext = new DataConnectionHandle())
            using (AreaMemoria contestoComunicazione = new AreaMemoria())
            {
                NativeBridge.schema_dammi_versione_milleapi(
                    contestoComunicazione.Handle,
                    dataconnectionContext.Handle);
                return contestoComunicazione.ExtractResult();
            }
        }

        public void AggiornaSchema(Boolean do_it)
        {
            using (DataConnectionHandle dataconnectionContext = new DataConnectionHandle())
            using (AreaMemoria contestoComunicazione = new AreaMemoria())
            {
                // The boolean reaches the native side as the integer 1 or 0. Nothing is returned,
                // so CheckError is the only way a failure reaches the caller.
                NativeBridge.schema_aggiorna_milleapi(contestoComunicazione.Handle,
                    do_it ? 1 : 0,
                    dataconnectionContext.Handle);

                contestoComunicazione.CheckError();
            }
        }

        public string DammiUltimaVersioneSchema()
        {
            // Only a memory area is passed here, with no data connection.
            using (AreaMemoria contestoComunicazione = new AreaMemoria())
            {
                NativeBridge.schema_dammi_ultima_versione(contestoComunicazione.Handle);
                return contestoComunicazione.ExtractResult();
            }
        }
    }

    public class AreaMemoria : IDisposable
    {
        private IntPtr handle;

        public IntPtr Handle
        {
            get 
            {
                return handle;
            }
        }

        public AreaMemoria()
        {
            handle = NativeBridge.mem_create_handle();
            // A zero handle means the native allocation failed, so construction stops and no
            // wrapper with an unusable handle is returned.
            if (handle == IntPtr.Zero)
            {
                throw new AggiornamentoSchemaException("Fallita la creazione dell'area di memoria");
            }
        }

        public void Dispose()
        {
            NativeBridge.mem_destroy_handle(handle);
        }

        public void CheckError()
        {
            string errore = NativeBridge.mem_get_last_error(handle);
            if (errore != "")
            {
                throw new AggiornamentoSchemaException(errore);
            }
        }

        public string ExtractResult()
        {
            // Checking first makes a failed call throw instead of returning whatever result text
            // the area holds.
            CheckError();
            return NativeBridge.mem_get_result_string(handle);
        }
    }

    public class AggiornamentoSchemaException : Exception
    {
        public AggiornamentoSchemaException(String message)
            : base(message)
        {
        }
    }
}

namespace DataConnections
{
    internal class DataConnectionHandle : IDisposable
    {
        private IntPtr handle;

        public IntPtr Handle
        {
            get
            {
                return handle;
            }
        }

        public DataConnectionHandle()
        {
            handle = Utility.Schema.NativeBridge.API_create_default_data_connection();
            if (handle == IntPtr.Zero)
            {
                throw new Utility.Schema.AggiornamentoSchemaException("Fallita la creazione della connessione");
            }
        }

        public void Dispose()
        {
            // The guard keeps a zero handle from reaching the native destroy call.
            if (handle != IntPtr.Zero)
            {
                Utility.Schema.NativeBridge.API_DCN_destroy(handle);
            }
        }

    }
}
