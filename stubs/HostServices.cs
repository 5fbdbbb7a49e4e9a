// Stand-ins for the host's services that the dialog calls and that cannot be had: the towns
// adapter of the host's bridge library (towns looked up in a small data file), the host's log
// function, and the activation-code check of the host's licence (it refuses every code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans;
using Eu.Teltaza.MilleCommons.Utility;

namespace MilleBridge.Adapter
{
    public class Comune
    {
        public string Descrizione { get; set; }
        public string CodiceIstat { get; set; }
    }

    /// <summary>
    /// Looks towns up in the towns file that the connection names ("Data Source"): one town a line,
    /// "name;ISTAT code".
    /// </summary>
    public class ComuniAdapter : IDisposable
    {
        private readonly List<Comune> _comuni;

        public ComuniAdapter(DBConnectionParams connectionParams)
        {
            connectionParams.Values.TryGetValue("Data Source", out string file);
            _comuni = File.ReadAllLines(file)
                .Select(l => l.Split(';'))
                .Where(f => f.Length >= 2)
                .Select(f => new Comune { Descrizione = f[0].Trim(), CodiceIstat = f[1].Trim() })
                .ToList();
        }

        /// <summary>
        /// Towns whose name equals (exactMatch) or starts with the given name, case ignored, at most maxRows.
        /// </summary>
        public List<Comune> GetComuniFromDescrizione(string name, bool exactMatch, string maxRows)
        {
            return _comuni
                .Where(c => exactMatch ? c.Descrizione.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)
                                       : c.Descrizione.StartsWith(name.Trim(), StringComparison.OrdinalIgnoreCase))
                .Take(int.Parse(maxRows))
                .ToList();
        }

        public void Dispose()
        {
        }
    }
}

namespace DAO.Millewin
{
    public static class DaoTools
    {
        /// <summary>A log function that writes one line a call to standard error.</summary>
        public static LogExFunction GetLogFunction(string loggerName)
        {
            return (logString, level, name, ex) =>
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {loggerName}.{name}: {logString}{(ex != null ? " " + ex : string.Empty)}");
        }
    }
}

namespace Utility
{
    /// <summary>
    /// The host's activation-code check. The licence stays in force: this stand-in refuses every code
    /// (an empty result means "not valid").
    /// </summary>
    public static class MilleAbilitazione
    {
        public static string GetCodiceAbilitazione(string codice)
        {
            return string.Empty;
        }
    }
}
