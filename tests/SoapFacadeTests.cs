using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Utility.SoapClient;
using Xunit;
using static Tests.LocalEndpoint;

namespace Tests
{
    public partial class SoapClientJobsTests
    {
        /// <summary>
        /// SoapClient.time_sync2() asks ntp1.inrim.it first, then other names and fixed addresses: the test
        /// answers the first name itself (the hosts file maps it to 127.0.0.1, see .ci/run) and refuses to run
        /// without that, so the query never leaves this machine.
        /// </summary>
        [Fact]
        public void SoapClientGetSamlAssertionGetsTheAssertionTimedByTheFirstNtpHost()
        {
            IPAddress[] addresses;
            try { addresses = Dns.GetHostAddresses("ntp1.inrim.it"); } catch (SocketException) { addresses = new IPAddress[0]; }
            if (addresses.Length == 0 || addresses.Any(a => !a.Equals(IPAddress.Loopback)))
                Assert.Fail("ntp1.inrim.it must resolve to 127.0.0.1 only: add '127.0.0.1 ntp1.inrim.it' to /etc/hosts (.ci/run does)");
            SntpResponder sntp;
            var serverTime = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            try { sntp = new SntpResponder(serverTime, 123); }
            catch (SocketException ex) { Assert.Fail("cannot bind 127.0.0.1 UDP port 123 for ntp1.inrim.it (run as root): " + ex.Message); return; }

            using (sntp)
            using (var endpoint = new LocalEndpoint(new IdentityProvider().Gateway))
            {
                SoapSecurityToken token = new SoapClient().GetSamlAssertion("C.1.1", endpoint.Url, endpoint.Url, User, "vecchia", IdpCertificate, null,
                    SamlRegValues.APPLICATION_ID, User, "A.1", "Ambulatorio MMG", "mmg-1", User, null, null, null, null, 30);

                Assert.Equal(User, token.Username);
                Assert.Equal("C.1.1", token.RequestContext);
                Assert.Equal(serverTime, token.Created);
                Assert.Equal(serverTime.AddMinutes(30), token.Expires);
                Assert.Equal(User, Text(Load(token.Assertion), "NameID"));
            }
        }
    }
}
