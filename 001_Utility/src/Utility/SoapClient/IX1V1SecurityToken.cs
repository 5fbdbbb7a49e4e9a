/*
 * Declares the members of a security token: username, creation and expiry times, assertion text,
 * value type and request context. It also declares a validity check that takes a context and the
 * current time.
 */
using System;
using System.Runtime.CompilerServices;

namespace Utility.SoapClient
{

	/// <summary>
	/// Marked obsolete; SamlGatewayClient returns the concrete SoapSecurityToken.
	/// </summary>
	[Obsolete("Unused")]
    public interface IX1V1SecurityToken
    {
        string Username { get; set; }
        DateTime Created { get; set; }
        DateTime Expires { get; set; }
        string Assertion { get; set; }
        string ValueType { get; set; }
        string RequestContext { get; set; }
        bool isValid(String context, DateTime now);
    }
}
