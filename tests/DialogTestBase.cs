using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Millennium.Millewin.Contract;
using MilleMessageExample;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the example host program in-process on a data file of the test's own, and drives each
    /// dialog that it shows from the dialog's Shown event.
    /// </summary>
    public abstract class DialogTestBase : RegistryTestBase, IDisposable
    {
        protected readonly string DataFile = Path.GetTempFileName();

        protected DialogTestBase()
        {
            WriteData(new JObject
            {
                ["currentUser"] = "mrossi",
                ["users"] = new JArray(
                    User("RSSMRA70A01F205X", "mrossi", "Titolare", "030308", "MARIO", "ROSSI", "1"),
                    User("BNCLRA75B41F205Y", "lbianchi", "Titolare", "030308", "LAURA", "BIANCHI", "2"),
                    User("NREGNN72D01F205K", "gneri", "Sostituto", "", "GIANNI", "NERI", "3"),
                    User("VRDGPP80C10F205Z", "gverdi", "Collaboratore", "", "GIUSEPPE", "VERDI", "4")),
                ["options"] = new JObject(),
                ["elenco_tabelle"] = new JArray(),
            });
        }

        protected static JObject User(string cf, string username, string tipo, string asl, string nome, string cognome, string idEsa) =>
            new JObject { ["CodiceFiscale"] = cf, ["Username"] = username, ["Tipo"] = tipo, ["CodiceAsl"] = asl, ["Nome"] = nome, ["Cognome"] = cognome, ["IdMw"] = new JObject { ["IdEsa"] = idEsa } };

        protected JObject ReadData() => JObject.Parse(File.ReadAllText(DataFile));

        protected void WriteData(JObject data) => File.WriteAllText(DataFile, data.ToString());

        /// <summary>
        /// Runs the example with these arguments after the data file; drive handles each dialog once it
        /// is shown (by page order for multi-page flows). Returns what the example printed.
        /// </summary>
        protected string RunExample(Action<MilleMessage.MilleMessage, MillewinHost> drive, params string[] args)
        {
            return RunExampleUntilDisposed(drive, null, args);
        }

        protected string RunExampleUntilDisposed(Action<MilleMessage.MilleMessage, MillewinHost> drive, string untilDisposed, params string[] args)
        {
            // A failure inside the dialog's event would end in a modal error window: keep it for the test.
            Exception failure = null;
            Program.OnShowing = (form, host) => form.Shown += (s, e) =>
            {
                try
                {
                    drive?.Invoke(form, host);
                }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                    form.Close();
                }
            };
            StringWriter output = new StringWriter();
            List<string> all = new List<string>();
            if (untilDisposed != null) all.AddRange(new[] { "--until-disposed", untilDisposed });
            all.Add(DataFile);
            all.AddRange(args);
            try
            {
                Assert.Equal(0, Program.Run(all.ToArray(), output));
            }
            finally
            {
                Program.OnShowing = null;
            }
            if (failure != null) throw new Exception("The dialog's driver failed", failure);
            return output.ToString();
        }

        protected static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        protected static IEnumerable<T> All<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All<Control>(c))).OfType<T>();

        /// <summary>Clicks the link of a LinkLabel whose action is linkData, as a user click would.</summary>
        protected static void ClickLink(Control form, string linkData)
        {
            LinkLabel label = All<LinkLabel>(form).First(l => l.Links.Cast<LinkLabel.Link>().Any(k => (k.LinkData as string) == linkData));
            LinkLabel.Link link = label.Links.Cast<LinkLabel.Link>().First(k => (k.LinkData as string) == linkData);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(link) });
        }

        public virtual void Dispose()
        {
            File.Delete(DataFile);
        }
    }
}
