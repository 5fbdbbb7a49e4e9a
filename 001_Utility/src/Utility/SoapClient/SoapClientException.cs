using System;

namespace Utility.SoapClient
{
    /// <summary>
    /// A SOAP fault or service error, with the code that the service gave.
    /// </summary>
    public class SoapClientException : Exception
    {
        public string Code { get; }

        public SoapClientException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
