using System.Security.Cryptography.X509Certificates;

namespace Utility.SoapClient
{
    public enum enTipoCertificato
    {
        Autenticazione
    }

    /// <summary>
    /// Finds the user's certificate in the personal store of the current user.
    /// </summary>
    public static class CertificateManager
    {
        /// <summary>
        /// The certificate with that serial number (hex, spaces and case ignored), or null.
        /// </summary>
        public static X509Certificate2 GetCertificateWithSerialNumber(string serialNumber)
        {
            string serial = (serialNumber ?? string.Empty).Replace(" ", "").Trim();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Lets the user pick a certificate of the store in the system dialog (Windows only); null when
        /// none is picked.
        /// </summary>
        public static X509Certificate2 GetCertificateWithGui(enTipoCertificato tipo)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                X509Certificate2Collection picked = X509Certificate2UI.SelectFromCollection(store.Certificates,
                    "Certificato", "Selezionare il certificato di " + tipo, X509SelectionFlag.SingleSelection);
                return picked.Count > 0 ? picked[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
