// Stand-in for the cloud user service (the remote registry of users and of their project addons),
// which cannot be had: a small HTTP server on 127.0.0.1 that answers from a JSON data file
//   { "users":  { fiscal code: { "groupCode": "...", "minors_ref_name": "...", ... } },
//     "addons": { fiscal code: [ { "id", "delegate", "minor", "minor_SAN", "expires", "delegate_SAN" } ] } }
// GET ?Operation=SLEEPTIME&UserKey=cf&AgentKey=group gives the user's fields, or an "errore" when the
// fiscal code is unknown or the group code does not match; GET ?Operation=LISTACCESS&UserKey=cf gives
// the addon list. Start it with: mono Stubs.exe data-file port
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CloudServices
{
    public class CloudUserService : IDisposable
    {
        private readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>The base URL that the registry values point at.</summary>
        public string Url { get; }

        public CloudUserService(string dataFile, int port)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (CloudUserService service = new CloudUserService(args[0], args.Length > 1 ? int.Parse(args[1]) : 8085))
            {
                Console.WriteLine($"Cloud user service on {service.Url} (Ctrl+C to stop)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string cf = context.Request.QueryString["UserKey"] ?? string.Empty;
                JToken answer;
                switch (context.Request.QueryString["Operation"])
                {
                    case "SLEEPTIME":
                        JToken user = _data["users"]?[cf];
                        string group = context.Request.QueryString["AgentKey"];
                        answer = user == null ? new JObject { ["errore"] = "Codice fiscale non registrato" }
                            : !string.IsNullOrEmpty(group) && group != (string)user["groupCode"] ? new JObject { ["errore"] = "Codice di Medicina di Gruppo errato" }
                            : user;
                        break;
                    case "LISTACCESS":
                        answer = _data["addons"]?[cf] ?? new JArray();
                        break;
                    default:
                        context.Response.StatusCode = 400;
                        answer = new JObject { ["errore"] = "Operation non gestita" };
                        break;
                }
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
