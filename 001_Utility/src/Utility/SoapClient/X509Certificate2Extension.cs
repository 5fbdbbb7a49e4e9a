/*
 * Supplies a PIN to the CryptoAPI provider that holds a certificate's RSA private key. Both
 * methods open that provider silently for the key's container and set the PIN as the key-exchange
 * PIN. Every failure, including a null certificate, is rethrown as PinException with the original
 * as its inner exception. SetPinForPrivateKey also attaches the opened provider handle to the
 * certificate context.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.ComponentModel;
using NativeCrypto;

namespace Utility.SoapClient
{
    public static class X509Certificate2Extension
    {

        public static void SetPinForPrivateKey2(X509Certificate2 certificate, String pin)
        {
            try
            {
                if (certificate == null)
                {
                    throw new ArgumentNullException("certificate");
                }


                // The cast throws InvalidCastException when the private key is not an
                // RSACryptoServiceProvider. Like every other error here, it ends up as the inner
                // exception of PinException.
                RSACryptoServiceProvider csp = (RSACryptoServiceProvider)certificate.PrivateKey;

                IntPtr h_csp = IntPtr.Zero;
                // The PIN is sent as ASCII bytes, so any non-ASCII character becomes '?', with the
                // terminating zero that PP_KEYEXCHANGE_PIN expects.
                byte[] pinBytes = System.Text.Encoding.ASCII.GetBytes(pin.PadRight(pin.Length + 1, '\0'));
                // CRYPT_SILENT stops the provider from showing any user interface. A failed call
                // raises a Win32Exception carrying the last error code, which the catch below
                // wraps.
                if (!NativeCryptoMethods.CryptAcquireContext(
                  ref h_csp,
                  csp.CspKeyContainerInfo.KeyContainerName,
                  csp.CspKeyContainerInfo.ProviderName,
                  csp.CspKeyContainerInfo.ProviderType,
                  NativeCryptoMethods.CryptContextFlags.CRYPT_SILENT))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The flags are 0. A rejected PIN raises a Win32Exception with the last error
                // code.
                if (!NativeCryptoMethods.CryptSetProvParam(
                  h_csp, //Handle to Csp
                  NativeCryptoMethods.CryptProviderParam.PP_KEYEXCHANGE_PIN,
                  pinBytes,
                  0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                throw new PinException("SecKgoYdkYziaylcQip9", ex);
            }
        }

        public static void SetPinForPrivateKey(X509Certificate2 certificate, String pin)
        {
            try
            {
                if (certificate == null)
                {
                    throw new ArgumentNullException("certificate");
                }

                

                RSACryptoServiceProvider csp = (RSACryptoServiceProvider)certificate.PrivateKey;

                IntPtr h_csp = IntPtr.Zero;
                // The encoding matches SetPinForPrivateKey2: ASCII bytes plus a terminating zero.
                // A null pin fails here with a NullReferenceException, which is wrapped as well.
                byte[] pinBytes = System.Text.Encoding.ASCII.GetBytes(pin.PadRight(pin.Length + 1, '\0'));
                if (!NativeCryptoMethods.CryptAcquireContext(
                  ref h_csp,
                  csp.CspKeyContainerInfo.KeyContainerName,
                  csp.CspKeyContainerInfo.ProviderName,
                  csp.CspKeyContainerInfo.ProviderType,
                  NativeCryptoMethods.CryptContextFlags.CRYPT_SILENT))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!NativeCryptoMethods.CryptSetProvParam(
                  h_csp, //Handle to Csp
                  NativeCryptoMethods.CryptProviderParam.PP_KEYEXCHANGE_PIN,
                  pinBytes,
                  0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                
                // Associates the provider handle with the certificate context
                if (!NativeCryptoMethods.CertSetCertificateContextProperty(
                  certificate.Handle,
                  NativeCryptoMethods.CertPropertyId.CERT_KEY_PROV_HANDLE_PROP_ID,
                  0,
                  h_csp))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                // The message names the method, and the inner exception holds the actual cause.
                throw new PinException("SetPinForPrivateKey", ex);
            }
        }

    }
}
