/*
 * The constructor only stores the text; each read of IsValid splits it again and checks every part
 * against one regex.
 */
using System.Text.RegularExpressions;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// One or more e-mail addresses separated by ',' or ';': valid when each one is local@domain.tld.
    /// </summary>
    public class EmailAddress
    {
        private static readonly Regex AddressPattern = new Regex(@"^[A-Za-z0-9._%+'\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$");

        private readonly string _address;

        public EmailAddress(string address)
        {
            _address = address;
        }

        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_address)) return false;
                foreach (string one in _address.Split(',', ';'))
                {
                    if (!AddressPattern.IsMatch(one.Trim())) return false;
                }
                return true;
            }
        }
    }
}
