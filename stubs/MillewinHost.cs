// Plain stand-in for the host program, which is not rebuilt: it keeps the users, the
// options and the rows of table elenco_tabelle in a JSON data file that a run names, answers the
// dialog's single-table selects from it, writes options back to it, and records the requests for
// host windows. The host's own registry settings (e.g. the database connection "ps_dsn", the cloud
// service URLs) stand in the data file too and are written to the registry when it is read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Beans;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Millennium.Millewin.Contract
{
    public class MillewinHost : IMillewin
    {
        private static readonly Regex SingleTableSelect = new Regex(
            @"^\s*select\s+(?<col>\w+)\s+from\s+(?<table>\w+)(\s+where\s+(?<key>\w+)\s*=\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _dataFile;
        private readonly JObject _data;

        /// <summary>Requests for host windows or messages, in arrival order ("messaggio | id | sub id").</summary>
        public List<string> RequestedActions { get; } = new List<string>();

        public bool IsConnected { get; private set; } = true;

        /// <summary>
        /// Reads the data file: { "currentUser": username, "users": [User...], "options": { name: value },
        /// "elenco_tabelle": [ { column: value } ], "registry": { HKLM subkey: { name: value } } }.
        /// </summary>
        public MillewinHost(string dataFile)
        {
            _dataFile = dataFile;
            _data = JObject.Parse(File.ReadAllText(dataFile));
            foreach (JProperty key in (_data["registry"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key.Name))
                {
                    foreach (JProperty value in ((JObject)key.Value).Properties()) registryKey.SetValue(value.Name, (string)value.Value);
                }
            }
        }

        public IUser User
        {
            get
            {
                string current = (string)_data["currentUser"];
                return Users().FirstOrDefault(u => u.Username == current);
            }
        }

        public IEnumerable<IUser> GetListaUtenti() => Users();

        private List<User> Users() => _data["users"]?.ToObject<List<User>>() ?? new List<User>();

        public string GetOpzione(TipoOpzione tipo, string nome) => (string)_data["options"]?[nome];

        public void SetOpzione(TipoOpzione tipo, string nome, string valore)
        {
            if (_data["options"] == null) _data["options"] = new JObject();
            _data["options"][nome] = valore;
            File.WriteAllText(_dataFile, _data.ToString(Formatting.Indented));
        }

        public void Disconnetti() => IsConnected = false;

        public void AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente)
        {
            lock (RequestedActions)
            {
                RequestedActions.Add($"{messaggioOAzione} | {idPerMittente} | {subIdPerMittente}");
            }
            Console.WriteLine($"host: {messaggioOAzione} | {idPerMittente} | {subIdPerMittente}");
        }

        /// <summary>
        /// Answers "select column from table [where column = 'value']" from the rows of that table in the
        /// data file; other statements throw.
        /// </summary>
        public List<string> ExecuteSelect(string sql)
        {
            Match m = SingleTableSelect.Match(sql);
            if (!m.Success) throw new NotSupportedException("Query non gestita: " + sql);
            IEnumerable<JToken> rows = _data[m.Groups["table"].Value] ?? new JArray();
            if (m.Groups["key"].Success)
            {
                rows = rows.Where(r => (string)r[m.Groups["key"].Value] == m.Groups["value"].Value);
            }
            return rows.Select(r => (string)r[m.Groups["col"].Value]).ToList();
        }
    }
}
