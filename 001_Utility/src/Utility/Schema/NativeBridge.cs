/*
 * Declares the P/Invoke entry points of MilleApi.dll. Native handles are created and destroyed,
 * and their last-error and result strings can be read. Schema calls take such a handle, and two of
 * them also take a data-connection pointer that is created and destroyed by its own pair of calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Utility.Schema
{
    /// <summary>
    /// Entry points of the host's native API library that the schema calls use.
    /// </summary>
    internal static class NativeBridge
    {
        [DllImport("MilleApi.dll")]
        public static extern IntPtr mem_create_handle();
        [DllImport("MilleApi.dll")]
        public static extern void mem_destroy_handle(IntPtr handle);
        /// <summary>
        /// A string return is marshalled from a native char pointer, which the runtime then frees
        /// with CoTaskMemFree.
        /// </summary>
        [DllImport("MilleApi.dll")]
        public static extern string mem_get_last_error(IntPtr handle);
        [DllImport("MilleApi.dll")]
        public static extern string mem_get_result_string(IntPtr handle);
        [DllImport("MilleApi.dll")]
        public static extern void schema_dammi_versione_milleapi(IntPtr handle, IntPtr dataConnection);
        /// <summary>
        /// do_it is passed as an int, so a Boolean caller must map it to a number itself.
        /// </summary>
        [DllImport("MilleApi.dll")]
        public static extern void schema_aggiorna_milleapi(IntPtr handle, int do_it, IntPtr dataConnection);
        [DllImport("MilleApi.dll")]
        public static extern void schema_dammi_ultima_versione(IntPtr handle);
        [DllImport("MilleApi.dll")]
        public static extern IntPtr API_create_default_data_connection();
        [DllImport("MilleApi.dll")]
        public static extern void API_DCN_destroy(IntPtr dataConnection);
    }
}
