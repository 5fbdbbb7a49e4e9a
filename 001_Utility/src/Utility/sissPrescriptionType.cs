/*
 * Five prescription outcomes; Errore, listed first, is the default zero value.
 */
namespace Utility
{
    public enum sissPrescriptionType
    {
        Errore,
        Rossa,
        RossaDowngrade,
        Promemoria,
        PromemoriaConWarning
    }
}
