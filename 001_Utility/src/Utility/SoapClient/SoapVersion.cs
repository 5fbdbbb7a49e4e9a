/*
 * Enumerations naming three SOAP protocol versions and one SAML version.
 */
namespace Utility.SoapClient
{
    public enum SoapVersion
    {
        SOAP10,
        SOAP11,
        SOAP12
    }

    public enum SAMLVersion
    {
        SAML20
    }
}
