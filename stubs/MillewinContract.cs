// Stand-in for the host program's contract (Millennium.Millewin.Contract): the interface through
// which the host hands its data to the dialog, with only the members that the dialog calls.
using System.Collections.Generic;

namespace Millennium.Millewin.Contract
{
    public enum TipoOpzione { Generale }

    public interface IUser
    {
    }

    public interface IMillewin
    {
        /// <summary>The user logged in to the host.</summary>
        IUser User { get; }

        IEnumerable<IUser> GetListaUtenti();

        /// <summary>The option's value, or null when it is not set.</summary>
        string GetOpzione(TipoOpzione tipo, string nome);

        void SetOpzione(TipoOpzione tipo, string nome, string valore);

        void Disconnetti();

        /// <summary>Asks the host to show a message or run an action (e.g. open one of its windows).</summary>
        void AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente);

        /// <summary>Runs a select on the host database: one string a row.</summary>
        List<string> ExecuteSelect(string sql);
    }
}
