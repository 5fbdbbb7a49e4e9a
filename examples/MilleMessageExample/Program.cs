using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Millennium.Millewin.Contract;

namespace MilleMessageExample
{
    /// <summary>
    /// The host's part for the dialog: builds the host stand-in from a data file, shows the message
    /// named on the command line, and prints what the dialog hands back.
    ///   MilleMessageExample [--until-disposed "button text"] data-file TYPE [parameters...]
    /// A multi-page flow (MULTI_INFO_CERTIFICATE_SELECTION, MULTI_INFO_DEMO, WIZARD_NEW_USER) shows its
    /// pages in order: Yes goes to the next page, No to the previous one, anything else stops.
    /// </summary>
    public static class Program
    {
        /// <summary>Called with each dialog before it is shown.</summary>
        public static Action<MilleMessage.MilleMessage, MillewinHost> OnShowing;

        [STAThread]
        public static int Main(string[] args)
        {
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter output)
        {
            string untilDisposedText = null;
            if (args.Length > 1 && args[0] == "--until-disposed")
            {
                untilDisposedText = args[1];
                args = args.Skip(2).ToArray();
            }
            if (args.Length < 2)
            {
                output.WriteLine("usage: MilleMessageExample [--until-disposed \"button text\"] data-file TYPE [parameters...]");
                return 2;
            }

            MillewinHost host = new MillewinHost(args[0]);
            string typeName = args[1];
            string[] parameters = args.Skip(2).ToArray();

            List<MilleMessage.MilleMessageType> pages = Enum.GetValues(typeof(MilleMessage.MilleMessageType)).Cast<MilleMessage.MilleMessageType>()
                .Where(t => t.ToString().StartsWith(typeName + "___")).ToList();
            if (pages.Any())
            {
                Dictionary<string, string> actions = new Dictionary<string, string>();
                Dictionary<string, KeyValuePair<string, string>> reports = new Dictionary<string, KeyValuePair<string, string>>();
                int page = 0;
                while (page >= 0 && page < pages.Count)
                {
                    using (MilleMessage.MilleMessage form = new MilleMessage.MilleMessage(pages[page], host, page + 1, pages.Count, ref actions, ref reports, parameters))
                    {
                        OnShowing?.Invoke(form, host);
                        DialogResult result = form.ShowDialog();
                        output.WriteLine($"{pages[page]}: {result}");
                        page = result == DialogResult.Yes ? page + 1 : result == DialogResult.No ? page - 1 : -1;
                    }
                }
                output.WriteLine(page == pages.Count ? "completed" : "stopped");
                foreach (KeyValuePair<string, string> action in actions) output.WriteLine($"action: {action.Key} = {action.Value}");
                foreach (KeyValuePair<string, string> report in reports.Values) output.WriteLine($"report: {report.Key} = {report.Value}");
            }
            else
            {
                MilleMessage.MilleMessageType type = (MilleMessage.MilleMessageType)Enum.Parse(typeof(MilleMessage.MilleMessageType), typeName);
                using (MilleMessage.MilleMessage form = new MilleMessage.MilleMessage(type, host, parameters))
                {
                    // A closed dialog is hidden, and with it the check box: ask while it is closing.
                    bool hide = false;
                    form.FormClosed += (s, e) => hide = form.IsRequestedToHideThisMessage();
                    OnShowing?.Invoke(form, host);
                    if (untilDisposedText != null)
                    {
                        form.ShowUntilDisposed(untilDisposedText);
                        output.WriteLine("OK clicked");
                    }
                    else
                    {
                        output.WriteLine($"DialogResult: {form.ShowDialog()}");
                    }
                    output.WriteLine($"post action: {form.GetEventualPostAction()}");
                    output.WriteLine($"hide this message: {hide || form.IsRequestedToHideThisMessage()}");
                }
            }
            return 0;
        }
    }
}
