// Stand-in for the maker's bean library (Beans), which cannot be had: the user bean and the
// connection parameters, with only the members that this code base uses.
using System.Collections.Generic;
using Millennium.Millewin.Contract;

namespace Beans
{
    public enum TipoUtente { Titolare, Sostituto, Collaboratore }

    public class IdMw
    {
        public string IdEsa { get; set; }
    }

    public class User : IUser
    {
        public string CodiceFiscale { get; set; }
        public string Username { get; set; }
        public TipoUtente Tipo { get; set; }
        public string CodiceAsl { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public IdMw IdMw { get; set; } = new IdMw();
    }

    /// <summary>Parameters of a database connection, as the keys and values of its connection string.</summary>
    public class DBConnectionParams
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
}
