/*
 * Declares two callback signatures, each taking a log string, service and extension.
 */
namespace Utility
{
	public delegate void LogRequestFunction(string logString, string service, string extension);
	/// <summary>
	/// Matches LogRequestFunction's parameters, yet is a separate, non-interchangeable delegate
	/// type.
	/// </summary>
	public delegate void LogResponseFunction(string logString, string service, string extension);
}
