/*
 * Serves SMTP for the tests on a loopback port chosen by the system. Serve runs on a background
 * task and handles one client at a time, line by line, until QUIT or the end of the stream. MAIL,
 * RCPT and a two-step AUTH LOGIN are recorded into the current message, and the text after DATA up
 * to the lone dot line becomes its Data. That message is then added to Messages under a lock and a
 * new one is started. Dispose stops the listener, which makes AcceptTcpClient throw and ends the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// An SMTP server of the tests on 127.0.0.1 and a free port: it takes every message and keeps its
    /// envelope and data. (netDumbster, the served fake server for net48, drops the connection on any
    /// message with an attachment under Mono, whose AttachmentBase.ContentId is null.) It offers AUTH LOGIN
    /// and keeps the account that the client gives.
    /// </summary>
    public sealed class LocalSmtpServer : IDisposable
    {
        public class Received
        {
            /// <summary>
            /// Auth holds "user:password", decoded from the base64 lines the client sends.
            /// </summary>
            public string From, Data, Auth;
            public List<string> To = new List<string>();
        }

        /// <summary>
        /// Port 0 lets the system choose the port, which the constructor reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<Received> Messages = new List<Received>();
        public int Port { get; }

        public LocalSmtpServer()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Serve);
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // AcceptTcpClient throws once Dispose has stopped the listener, and the task then
                // returns.
                try { client = _listener.AcceptTcpClient(); } catch { return; }
                // A connection is served to its end before the next one is accepted.
                using (client)
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    // The greeting has to come first, because the client waits for it before EHLO.
                    writer.WriteLine("220 localhost");
                    // Collects the envelope until DATA completes, so several messages on one
                    // connection stay apart.
                    var msg = new Received();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The verb is the first space-separated word, in any case.
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        // MAIL and RCPT fall through to the "250 OK" reply further down after
                        // their address is recorded.
                        if (verb == "MAIL") msg.From = Address(line);
                        if (verb == "RCPT") msg.To.Add(Address(line));
                        // The "250-" line continues the reply, and the last line advertises AUTH
                        // LOGIN so the client can log in.
                        if (verb == "EHLO") { writer.WriteLine("250-localhost"); writer.WriteLine("250 AUTH LOGIN"); continue; }
                        // The user name and the password each come on their own line after a 334
                        // prompt, and both are decoded from base64.
                        if (verb == "AUTH") { writer.WriteLine("334 VXNlcm5hbWU6"); string user = reader.ReadLine(); writer.WriteLine("334 UGFzc3dvcmQ6"); msg.Auth = Decode(user) + ":" + Decode(reader.ReadLine()); writer.WriteLine("235 OK"); continue; }
                        if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                        // Any other verb, such as RSET or NOOP, just gets 250.
                        if (verb != "DATA") { writer.WriteLine("250 OK"); continue; }
                        writer.WriteLine("354 go on");
                        var data = new StringBuilder();
                        // Reading stops at a line holding only "."; a leading dot is removed, so
                        // "..x" becomes ".x", and every line gets CRLF back.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                        msg.Data = data.ToString();
                        // Locked because tests read Messages while this task may still add to it.
                        lock (Messages) Messages.Add(msg);
                        msg = new Received();
                        writer.WriteLine("250 stored");
                    }
                }
            }
        }

        private static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

        private static string Address(string line) => line.Substring(line.IndexOf('<') + 1).TrimEnd('>');

        /// <summary>
        /// Stopping the listener ends Serve through the exception from AcceptTcpClient.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
