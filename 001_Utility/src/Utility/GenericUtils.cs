using System;
using Beans;

namespace Utility
{
    public static class GenericUtils
    {
        /// <summary>
        /// Reads a flag written as text: "1", "true", "s", "si", "sì", "y", "yes" (any case) give true,
        /// anything else, null included, gives false.
        /// </summary>
        public static bool string2logic(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "1":
                case "true":
                case "s":
                case "si":
                case "sì":
                case "y":
                case "yes":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the text is not empty and holds only the digits 0-9.
        /// </summary>
        public static bool IsNumeric(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (char c in value)
            {
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// The connection string of the Millewin database, as the host stores it in the registry
        /// (value "ps_dsn" under HKLM\SOFTWARE\Millennium); empty when it is missing.
        /// </summary>
        public static string MilleDbCnnString()
        {
            return Tools.RegistryGet(Tools.HKLM(), Tools.RegistryMillenniumKey(), "ps_dsn");
        }

        /// <summary>
        /// Splits a connection string "key=value;key=value" into its parameters.
        /// </summary>
        public static DBConnectionParams GetParamsFromMillePs_dsn(string ps_dsn)
        {
            DBConnectionParams ret = new DBConnectionParams();
            foreach (string pair in (ps_dsn ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    ret.Values[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                }
            }
            return ret;
        }
    }
}
