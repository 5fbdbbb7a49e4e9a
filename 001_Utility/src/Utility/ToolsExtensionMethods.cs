using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;

namespace Utility
{
    public static class ToolsExtensionMethods
    {
        public static bool IsValid(this Tools.ContactAddressType contactAddressType, string contactAddress, out string errMsg, out string infoMsg) => Tools.IsValid(contactAddress, contactAddressType, out errMsg, out infoMsg);

        /// <summary>
        /// Returns JSON of the request's version, method, URI, headers, properties and body, or an
        /// empty string if reading or serializing throws. A null request gives JSON whose fields
        /// are all null.
        /// </summary>
        public static string Serialize(this HttpRequestMessage request, JsonSerializerSettings logSettings, out string requestContentString)
        {
            // Set before the try so the out value is defined even when reading the body throws; it
            // is null if there is no body or the read fails.
            requestContentString = null;
            string message = string.Empty;

            try
            {
                // Blocks on the read. The body text is passed out so the caller can hand it to the
                // response overload.
                requestContentString = request?.Content?.ReadAsStringAsync()?.Result;

                var requestParts = new
                {
                    request?.Version,
                    Content = new
                    {
                        Headers = request?.Content?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                        Body = requestContentString
                    },
                    request?.Method,
                    request?.RequestUri,
                    Headers = request?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                    request?.Properties,
                };

                message = JsonConvert.SerializeObject(requestParts, logSettings);
            }
            catch { }

            return message;
        }

        /// <summary>
        /// The caller passes requestContentString, usually the out value of the request overload,
        /// because that string is logged as the request body here.
        /// </summary>
        public static string Serialize(this HttpResponseMessage response, JsonSerializerSettings logSettings, string requestContentString)
        {
            string message = string.Empty;

            try
            {
                // The request headers are copied again from response.RequestMessage, and a null
                // RequestMessage gives null fields.
                var responseParts = new
                {
                    response?.Version,
                    Content = new
                    {
                        Headers = response?.Content?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                        Body = response?.Content?.ReadAsStringAsync()?.Result
                    },
                    response?.StatusCode,
                    response?.ReasonPhrase,
                    Headers = response?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                    RequestMessage = new
                    {
                        response?.RequestMessage?.Version,
                        Content = new
                        {
                            Headers = response?.RequestMessage?.Content?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                            Body = requestContentString
                        },
                        response?.RequestMessage?.Method,
                        response?.RequestMessage?.RequestUri,
                        Headers = response?.RequestMessage?.Headers?.ToDictionary(h => h.Key, h => h.Value),
                        response?.RequestMessage?.Properties,
                    },
                    response?.IsSuccessStatusCode
                };

                message = JsonConvert.SerializeObject(responseParts, logSettings);
            }
            catch { }

            return message;
        }
    }
}
