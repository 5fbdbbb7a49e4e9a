/*
 * Holds the fields of a SOAP security token and decides whether the token can be used for a given
 * request context at a given moment.
 */
using System;

namespace Utility.SoapClient
{
    [Serializable]
    public class SoapSecurityToken
    {
        private string _Username;
        private DateTime _Created;
        private DateTime _Expires;
        private string _Assertion;
        private string _ValueType;
        private string _RequestContext;

        public string Username
        {
            get { return _Username; }
            set { _Username = value; }
        }

        public DateTime Created
        {
            get { return _Created; }
            set { _Created = value; }
        }

        public DateTime Expires
        {
            get { return _Expires; }
            set { _Expires = value; }
        }

        public string Assertion
        {
            get { return _Assertion; }
            set { _Assertion = value; }
        }

        public string ValueType
        {
            get { return _ValueType; }
            set { _ValueType = value; }
        }
        public string RequestContext
        {
            get { return _RequestContext; }
            set { _RequestContext = value; }
        }

        /// <summary>
        /// The token is valid only when context equals RequestContext and now falls from Created up
        /// to five minutes before Expires. now is compared, as passed, with the UTC forms of both
        /// times. With Expires at 10:00 UTC, a now of 9:54 passes and 9:56 fails.
        /// </summary>
        public bool isValid(string context, DateTime now)
        {
            if (context != RequestContext) return false;

            // Conversion in UTC for comparison
            DateTime createdTimeUTC = Created.ToUniversalTime();
            DateTime expiresTimeUTC = Expires.ToUniversalTime();

            if (now.CompareTo(createdTimeUTC) >= 0 && now.CompareTo(expiresTimeUTC.AddMinutes(-5)) < 0) return true;
            else return false;
        }
    }
}
