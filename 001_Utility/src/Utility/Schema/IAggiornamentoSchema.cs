/*
 * Contract of three members: two return strings, and one takes a Boolean do_it flag.
 */
using System;

namespace Utility.Schema
{
    public interface IAggiornamentoSchema
    {
        string DammiVersioneDatabase();
        void AggiornaSchema(Boolean do_it);
        string DammiUltimaVersioneSchema();
    }
}
