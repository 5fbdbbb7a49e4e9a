/*
 * Builds a harness for wizard dialog tests. The constructor writes a temporary towns file and a
 * JSON file of cloud users and add-ons, starts a CloudUserService on that JSON at a free port,
 * then stores the host data through SetHost. Tests drive each page through RunFlow, acting on
 * named controls with Type, Choose, Tick and ClickNext. ClickNext returns the text of any message
 * box that the click raises. Dispose stops the service and deletes both temporary files before the
 * base cleanup runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CloudServices;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// Wizard runs: the host data names the towns file and the cloud user service stand-in, which runs
    /// on a free port of 127.0.0.1 for each test.
    /// </summary>
    public abstract class WizardTestBase : DialogTestBase
    {
        /// <summary>
        /// Key under which the constructor lists three add-ons in the cloud data.
        /// </summary>
        protected const string TitolareCf = "RSSMRA70A01F205X";
        private readonly string _townsFile = Path.GetTempFileName();
        private readonly string _cloudFile = Path.GetTempFileName();
        private readonly CloudUserService _cloud;

        protected WizardTestBase()
        {
            // One town per line, as a name and a code separated by a semicolon.
            File.WriteAllText(_townsFile, "MILANO;015146\nROMA;058091\n");
            File.WriteAllText(_cloudFile, new JObject
            {
                ["users"] = new JObject
                {
                    ["BNCNNA80A41H501B"] = CloudUser("BNCNNA80A41H501B", "ANNA", "BIANCO", "1234567"),
                    ["VLNPLA81B02H501C"] = CloudUser("VLNPLA81B02H501C", "PAOLO", "VALENTI", "7654321"),
                    ["GLLMRC82C03H501D"] = CloudUser("GLLMRC82C03H501D", "MARCO", "GALLI", "1111111"),
                },
                ["addons"] = new JObject
                {
                    [TitolareCf] = new JArray(
                        Addon("076", "2027-06-30T00:00:00"),
                        Addon("093", "2027-12-31T00:00:00"),
                        Addon("003", "2027-12-31T00:00:00")),
                },
            }.ToString());
            // The service must exist before SetHost, which reads _cloud.Url; reversing these lines
            // would throw a NullReferenceException.
            _cloud = new CloudUserService(_cloudFile, LocalHttpServer.FreePort());
            SetHost(region: "030", cloudAuthentication: false);
        }

        private static JObject CloudUser(string cf, string name, string lastName, string groupCode) => new JObject
        {
            ["groupCode"] = groupCode,
            ["minors_ref_name"] = name,
            ["minors_ref_namelast"] = lastName,
            ["minors_ref_fiscalCode"] = cf,
            ["minors_ref_email"] = name.ToLower() + "@example.it",
        };

        /// <summary>
        /// The id feeds two other fields: "076" gives delegate "Addon 076" and minor "L076".
        /// </summary>
        private static JObject Addon(string id, string expires) => new JObject
        {
            ["id"] = id, ["delegate"] = "Addon " + id, ["minor"] = "L" + id, ["minor_SAN"] = "", ["expires"] = expires, ["delegate_SAN"] = "",
        };

        /// <summary>The host's region (a code in elenco_tabelle, or null for an empty one) and registry settings.</summary>
        protected void SetHost(string region, bool cloudAuthentication)
        {
            JObject data = ReadData();
            // A null region still writes the table row, with an empty chiave1.
            data["elenco_tabelle"] = new JArray(new JObject { ["tabella"] = "opzioni\\regione", ["chiave1"] = region ?? string.Empty });
            // The registry is replaced as a whole, so each call keeps only the latest
            // cloudAuthentication setting.
            data["registry"] = new JObject
            {
                [@"SOFTWARE\Millennium"] = new JObject { ["ps_dsn"] = "Data Source=" + _townsFile },
                [@"SOFTWARE\Millennium\MG"] = new JObject
                {
                    ["ASSO_url_anagrafica"] = _cloud.Url,
                    ["ASSO_url_lista_licenze"] = _cloud.Url,
                    ["ASSO_auth_req_per_servizio_ANAGRAFICA"] = cloudAuthentication ? "yes" : "no",
                },
            };
            WriteData(data);
        }

        /// <summary>Runs a multi-page flow; drive gets each page with its number.</summary>
        protected string RunFlow(Action<int, MilleMessage.MilleMessage> drive, params string[] flowAndParameters) =>
            RunExample((form, host) => drive(int.Parse(Regex.Match(form.Text, @"\((\d+) di \d+\)").Groups[1].Value), form), flowAndParameters);

        /// <summary>Types into a wizard field and leaves it, as a user does.</summary>
        protected static void Type(Control form, string name, string text)
        {
            TextBox box = Find<TextBox>(form, name);
            box.Text = text;
            // Setting Text does not raise LostFocus, so the protected OnLostFocus is invoked
            // through reflection. This runs any handler the wizard ties to leaving the field.
            typeof(Control).GetMethod("OnLostFocus", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
        }

        protected static void Choose(Control form, string name, string item) => Find<ComboBox>(form, name).SelectedItem = item;

        protected static void Tick(Control form, string name) => Find<CheckBox>(form, name).Checked = true;

        /// <summary>Clicks Next; returns the text of the warning that the page shows, or null when it moves on.</summary>
        protected static string ClickNext(Form form)
        {
            string warning = null;
            // A WinForms timer ticks on the UI thread. It keeps ticking inside the modal loop of a
            // message box that the click opens, which lets it read and close that box.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                // Ticks before any box opens do nothing; if none opens, warning stays null.
                if (box == null) return;
                // Reads the private msgbox_text field of the box. Closing the box ends its modal
                // loop so that PerformClick can return.
                warning = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                box.Close();
            };
            timer.Start();
            Find<Button>(form, "btnNext").PerformClick();
            // Stops the timer so that it cannot close boxes opened later in the test.
            timer.Dispose();
            return warning;
        }

        public override void Dispose()
        {
            // The service is stopped before its backing file is deleted.
            _cloud.Dispose();
            File.Delete(_townsFile);
            File.Delete(_cloudFile);
            base.Dispose();
        }
    }
}
