// Stand-in for the maker's NativeCrypto library: the CryptoAPI imports of advapi32/crypt32 that
// X509Certificate2Extension calls. Windows only; it compiles everywhere.
using System;
using System.Runtime.InteropServices;

namespace NativeCrypto
{
    public static class NativeCryptoMethods
    {
        /// <summary>
        /// Only CRYPT_SILENT is declared here, while CryptoAPI defines further context flags such
        /// as CRYPT_VERIFYCONTEXT and CRYPT_NEWKEYSET.
        /// </summary>
        [Flags]
        public enum CryptContextFlags : uint
        {
            CRYPT_SILENT = 0x40,
        }

        public enum CryptProviderParam : uint
        {
            PP_KEYEXCHANGE_PIN = 32,
        }

        public enum CertPropertyId : uint
        {
            CERT_KEY_PROV_HANDLE_PROP_ID = 1,
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string container, string provider, int providerType, CryptContextFlags flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, CryptProviderParam param, byte[] value, uint flags);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, CertPropertyId propertyId, uint flags, IntPtr data);
    }
}
