using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Xml.Serialization;
using Eu.Dedalus.MilleCommons.Utility.Utils;
using Newtonsoft.Json;
using Utility;
using Utility.Schema;

namespace DataConnections
{
    /// <summary>
    /// Owns a native default data connection and releases it on dispose.
    /// </summary>
    /// <example>
    /// <code>
    /// using (var connection = new DefaultDataConnection())
    /// {
    ///     IntPtr connectionHandle = connection.Handle;
    /// }
    /// </code>
    /// </example>
    internal class DefaultDataConnection : IDisposable
    {
        /// <summary>
        /// Stays zero after Dispose; Handle then returns zero.
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// Gets the native handle of the data connection.
        /// </summary>
        public IntPtr Handle { get { return handle; } }

        /// <summary>
        /// Creates the native default data connection.
        /// </summary>
        /// <exception cref="AggiornamentoSchemaException">
        /// Thrown when the connection handle is <see cref="System.IntPtr.Zero"/>.
        /// </exception>
        public DefaultDataConnection()
        {
            // The runtime bootstrap runs before the native call, so the bridge is initialized
            // before any connection is requested.
            Bootstrap.RuntimeBootstrapper.Initialize();
            handle = Utility.Schema.NativeBridge.API_create_default_data_connection();

            // A zero handle means no connection was opened; throwing here means a constructed
            // instance always holds a nonzero handle.
            if (handle == IntPtr.Zero)
            {
                throw new AggiornamentoSchemaException(Resources.ErrorMessages.GetString(932359173 >> 3 ^ 116587216));
            }
        }

        /// <summary>
        /// Destroys the native data connection if it is open.
        /// </summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                NativeBridge.API_DCN_destroy(handle);
                // Resetting to zero makes repeated Dispose calls do nothing, so the native
                // connection is destroyed only once.
                handle = IntPtr.Zero;
            }
        }
    }

}
