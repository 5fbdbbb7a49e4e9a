using System;
using System.Net;
using System.Net.Sockets;

namespace Utility.SoapClient
{
    /// <summary>
    /// SNTP client (RFC 4330): one query over UDP to the host ("name" or "name:port", port 123 by
    /// default).
    /// </summary>
    public class NTPClient
    {
        private const int NtpPort = 123;
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string _host;
        private readonly int _port;

        /// <summary>
        /// The server's transmit time of the last reply, in local time.
        /// </summary>
        public DateTime TransmitTimestamp { get; private set; }

        public NTPClient(string host)
        {
            int colon = host.LastIndexOf(':');
            _host = colon > 0 ? host.Substring(0, colon) : host;
            _port = colon > 0 ? int.Parse(host.Substring(colon + 1)) : NtpPort;
        }

        /// <summary>
        /// Queries the server; throws when it does not answer within 3 seconds or the reply is not a
        /// server reply. updateSystemTime is not honoured: setting the clock needs Windows rights.
        /// </summary>
        public void Connect(bool updateSystemTime)
        {
            byte[] data = new byte[48];
            data[0] = 0x1B; // LI 0, version 3, mode 3 (client)
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 3000;
                udp.Connect(_host, _port);
                udp.Send(data, data.Length);
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                data = udp.Receive(ref remote);
            }
            if (data.Length < 48 || (data[0] & 0x7) != 4)
            {
                throw new Exception("Risposta NTP non valida");
            }
            ulong seconds = (ulong)data[40] << 24 | (ulong)data[41] << 16 | (ulong)data[42] << 8 | data[43];
            ulong fraction = (ulong)data[44] << 24 | (ulong)data[45] << 16 | (ulong)data[46] << 8 | data[47];
            TransmitTimestamp = NtpEpoch.AddSeconds(seconds).AddTicks((long)(fraction * TimeSpan.TicksPerSecond >> 32)).ToLocalTime();
        }
    }
}
