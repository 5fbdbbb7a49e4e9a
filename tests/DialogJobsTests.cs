/*
 * Tests that run the example program's dialogs in-process through DialogTestBase and check what
 * each one showed and printed. Each test passes RunExample a driver lambda, which runs on the
 * dialog's Shown event inside Program.Run. The lambda captures what the dialog shows into locals
 * and then clicks, ticks or closes, and the test checks those locals after Run returns. Assertions
 * check the text the example printed, such as "DialogResult: OK" or "post action: ...", and, where
 * relevant, the data file, the registry value read by the countdown, or the host's recorded
 * actions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The constructor of DialogTestBase writes a fresh data file with four users for each test, so
    /// options saved by one test do not carry into another.
    /// </summary>
    public class DialogJobsTests : DialogTestBase
    {
        [Theory]
        [InlineData("DEMO_APRI_SITO_MILLEWIN", "", "MILLEWIN SUGGERIMENTI - Apri sito Millewin")]
        [InlineData("DEMO_LOREM_IPSUM", "", "MILLEWIN SUGGERIMENTI - LOREM IPSUM (test justify)")]
        [InlineData("MILLE_REPORTER_BTN_INFO", "Apri Report archiviati oppure Opzioni", "MILLEWIN INFO - Finestra 'Dati scaricati'")]
        [InlineData("MILLE_IMPORTER_NEW_ICON", "TO_VIEW", "aggiornare le vaccinazioni")]
        [InlineData("MILLE_IMPORTER_NEW_ICON", "TO_APPROVE", "nuovi dati da acquisire")]
        [InlineData("MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG", "", "MILLEWIN SUGGERIMENTI - NOVITA'")]
        [InlineData("CERTIFICATE_SELECTION", "SARDEGNA_FIRMA", "SARDEGNA: scelta del certificato di firma")]
        [InlineData("CERTIFICATE_SELECTION", "TOSCANA", "TOSCANA: scelta del certificato di autenticazione")]
        [InlineData("AOSTA_NUOVI_SERVIZI_ANAGRAFICI", "", "MILLEWIN INFO - Servizi anagrafici regionali")]
        [InlineData("PROMO_WIZARD_NEW_USER", "C", "menu Utente -> Nuovo Utente")]
        [InlineData("PROMO_WIZARD_NEW_USER", "M", "menu Medico -> Nuovo Utente")]
        public void EverySinglePageMessageShowsAndClosesWithOk(string type, string parameter, string expectedText)
        {
            // Filled inside the driver, which runs during Program.Run, and read only after
            // RunExample has returned.
            string shown = null;
            string output = RunExample((form, host) =>
            {
                // The caption comes first, then every Label found recursively by All, one per
                // line.
                shown = form.Text + "\n" + string.Join("\n", All<Label>(form).Select(l => l.Text));
                Find<Button>(form, "btnOk").PerformClick();
            }, type, parameter);

            // Runs of whitespace, including the newlines added above and any inside a label,
            // become single spaces, so an expected phrase that spans a line break still matches.
            Assert.Contains(expectedText, Regex.Replace(shown, @"\s+", " "));
            Assert.Contains("DialogResult: OK", output);
        }

        [Fact]
        public void ALinkToAHostWindowReachesTheHost()
        {
            Millennium.Millewin.Contract.MillewinHost usedHost = null;
            string output = RunExample((form, host) =>
            {
                usedHost = host;
                // Clicking the host link closes the dialog without OK, so the printed result is
                // Cancel, as checked below.
                ClickLink(form, "OPEN_MW_FORM=report_dati_archiviati");
            }, "MILLE_REPORTER_BTN_INFO", "Apri Report archiviati oppure Opzioni");

            Assert.Contains("DialogResult: Cancel", output);
            // The host's record may be filled after Run has returned, so poll for up to 5000 ms;
            // SpinUntil just returns false on timeout and the Assert.Equal below then fails.
            SpinWait.SpinUntil(() => usedHost.RequestedActions.Any(), 5000);
            // Exactly one action, in this exact pipe-separated form, must have reached the host.
            Assert.Equal(new[] { "messaggio_o_azione=azione | id_per_mittente=apri_finestra | sub_id_per_mittente=report_dati_archiviati" }, usedHost.RequestedActions);
        }

        [Fact]
        public void ATickedHideBoxIsSavedAndTheNextStartClosesAtOnce()
        {
            string first = RunExample((form, host) =>
            {
                // Ticking the box in code and then clicking OK goes through the same close path as
                // a user would.
                Find<CheckBox>(form, "chkHideThisMessage").Checked = true;
                Find<Button>(form, "btnOk").PerformClick();
            }, "MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG");

            Assert.Contains("hide this message: True", first);
            // The choice is kept in the data file's options object as the string "true", not as a
            // JSON boolean.
            Assert.Equal("true", (string)ReadData()["options"]["millemsg_hide_mb_auth_sosti"]);

            bool visibleAgain = false;
            string second = RunExample((form, host) =>
            {
                // On the second run the dialog is expected to stay invisible (Opacity 0) and close
                // by itself; if it does show, the driver closes it so the run cannot wait forever
                // and the assertion below fails.
                visibleAgain = form.Opacity > 0;
                if (visibleAgain) form.Close();
            }, "MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG");

            Assert.False(visibleAgain);
            Assert.Contains("DialogResult: Cancel", second);
        }

        [Theory]
        [InlineData("btn0", "nothing")]
        [InlineData("btn1", "doUpdate")]
        public void TheForcedUpdateWithChoiceHandsBackTheChosenPostAction(string button, string postAction)
        {
            string boxes = null;
            string output = RunExample((form, host) =>
            {
                // The text is read from every RichTextBox in the dialog, found recursively.
                boxes = string.Join("\n", All<RichTextBox>(form).Select(r => r.Text));
                Find<Button>(form, button).PerformClick();
            }, "MILLEUPDATER_FORCED_UPD_WITH_CHOICE", "Note di rilascio", "5", "S");

            Assert.Contains("GIORNI RIMANENTI: 5", boxes);
            Assert.Contains($"post action: {postAction}", output);
        }

        [Fact]
        public void TheForcedUpdateCountdownReadsItsTimeFromTheRegistryAndEndsInAnUpdate()
        {
            // lu_cd_timer is written under HKLM before the run, since the dialog reads it from
            // there at start.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Millennium-Teltaza").SetValue("lu_cd_timer", "2");

            DateTime start = DateTime.Now;
            // A null driver leaves the dialog alone, so only the countdown can end it; the
            // 60-second bound below checks that the value "2" was used.
            string output = RunExample(null, "MILLEUPDATER_FORCED_UPD_WITHOUT_CHOICE", "Note di rilascio");

            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(60));
            Assert.Contains("post action: doUpdate", output);
        }

        [Fact]
        public void ShowUntilDisposedReturnsOnTheFirstOkClick()
        {
            string buttonText = null;
            // "Ho capito" is passed as the --until-disposed value, ahead of the data file and the
            // message type.
            string output = RunExampleUntilDisposed((form, host) =>
            {
                Button ok = Find<Button>(form, "btnOk");
                buttonText = ok.Text;
                ok.PerformClick();
            }, "Ho capito", "DEMO_LOREM_IPSUM");

            // The OK button carries the --until-disposed value as its text.
            Assert.Equal("Ho capito", buttonText);
            Assert.Contains("OK clicked", output);
        }
    }
}
