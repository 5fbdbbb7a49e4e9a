/*
 * Drives the WIZARD_NEW_USER flow and two multi-page info flows through RunFlow, which calls back
 * with each page number and its form. Callbacks fill controls by name and click Next, and any
 * warning goes into _warnings. The tests then check the output text RunFlow returns, with its
 * action and report lines, together with the warnings. FillValid holds valid entries for every
 * page. The field test reuses it, overriding one field on its target page and closing the form
 * once past that page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class WizardJobsTests : WizardTestBase
    {
        /// <summary>
        /// This code must not be on file yet: the duplicate row shows TitolareCf being refused.
        /// </summary>
        private const string NewCf = "NWUSRA80A01F205A";
        /// <summary>
        /// xUnit builds a new instance for each test, so the list starts empty every time.
        /// </summary>
        private readonly List<string> _warnings = new List<string>();

        /// <summary>Clicks Next; a warning is kept and ends the run.</summary>
        private void Next(Form form)
        {
            // A null result means no warning was shown.
            string warning = ClickNext(form);
            if (warning == null) return;
            _warnings.Add(warning);
            // Closing the form ends the flow, so one wrong value yields a single warning.
            form.Close();
        }

        /// <summary>Fills a wizard page with valid data for a new Sostituto or Collaboratore.</summary>
        private static void FillValid(int page, Form form, string type)
        {
            // Controls are named 'ACTION -> field', the same text that appears in the action lines
            // of the output.
            switch (page)
            {
                case 1:
                    Choose(form, "SET_ATTRIBUTO_UTENTE -> tipo_utente", type);
                    break;
                case 2:
                    Type(form, "SET_ATTRIBUTO_UTENTE -> ut_cf", NewCf);
                    break;
                case 3:
                    Type(form, "SET_ATTRIBUTO_UTENTE -> nomeuser", "ANNA");
                    Type(form, "SET_ATTRIBUTO_UTENTE -> cognomeuser", "NUOVA");
                    break;
                case 4:
                    // The region is picked only when the control is a combo box. With a host
                    // region set, the expected LOMBARDIA shows that the host supplies the value
                    // instead.
                    if (form.Controls.Find("REMEMBER_CHOICE -> regione", true).Single() is ComboBox) Choose(form, "REMEMBER_CHOICE -> regione", "TOSCANA");
                    break;
                case 5:
                    Type(form, "SET_ATTRIBUTO_UTENTE -> citta", "milano");
                    Type(form, "SET_ATTRIBUTO_UTENTE -> telefono", "02/1234567");
                    Type(form, "SET_ATTRIBUTO_UTENTE -> tel_cell", "0039 333 1234567");
                    Type(form, "SET_ATTRIBUTO_UTENTE -> email", "anna.nuova@example.it");
                    Type(form, "SET_OPZIONE_DI_UTENTE -> pec", "anna.nuova@pec.example.it");
                    break;
                case 6:
                    Tick(form, $"ASSOCIA_UTENTE_TITOLARE -> {NewCf}#1#{TitolareCf}");
                    break;
                case 7:
                    // Credentials and the prescription option exist only for a Sostituto; a
                    // Collaboratore run must show no SALVA_CREDENZIALI action.
                    if (type == "Sostituto")
                    {
                        foreach (string id in new[] { "sogei", "LIGURIA" })
                        {
                            // The output joins the three fields of each id with § into one value.
                            Type(form, $"SALVA_CREDENZIALI -> {NewCf}#{id}#Nome utente", "user_" + id);
                            Type(form, $"SALVA_CREDENZIALI -> {NewCf}#{id}#Password", "segreta");
                            Type(form, $"SALVA_CREDENZIALI -> {NewCf}#{id}#Pin", "1234");
                        }
                        Tick(form, "SET_OPZIONE_DI_UTENTE -> con_ricettario");
                    }
                    break;
                case 8:
                    Type(form, "CREA_UTENTE_MILLEWIN -> Millewin", "anuova");
                    break;
            }
        }

        [Theory]
        [InlineData("MULTI_INFO_CERTIFICATE_SELECTION")]
        [InlineData("MULTI_INFO_DEMO")]
        public void AMultiPageGuideGoesForwardAndBack(string flow)
        {
            int step = 0;
            string output = RunFlow((page, form) =>
            {
                // The second callback clicks Previous, so page 2 is logged No and page 1 shows
                // again before the run goes on to completion.
                if (step++ == 1) Find<Button>(form, "btnPrevious").PerformClick();
                else Next(form);
            }, flow, "SARDEGNA_FIRMA");

            Assert.Empty(_warnings);
            // Only the first six nonblank lines are compared, after dropping the flow name and the
            // three underscores that prefix page lines.
            Assert.Equal(new[] { "1: Yes", "2: No", "1: Yes", "2: Yes", "3: Yes", "completed" },
                output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(6).Select(l => l.Replace(flow + "___", "")));
        }

        [Theory]
        [InlineData("Sostituto", "030", "LOMBARDIA")]
        [InlineData("Sostituto", null, "TOSCANA")]
        [InlineData("Collaboratore", "030", "LOMBARDIA")]
        [InlineData("Collaboratore", null, "TOSCANA")]
        public void TheNewUserWizardRunsToTheEnd(string type, string hostRegion, string region)
        {
            SetHost(hostRegion, cloudAuthentication: false);
            string addonPage = null, summary = null;

            string output = RunFlow((page, form) =>
            {
                FillValid(page, form, type);
                // Page 7 lists the addons as labels and page 9 shows the summary in rich text
                // boxes; both are captured during the callback.
                if (page == 7) addonPage = string.Join("\n", All<Label>(form).Select(l => l.Text));
                if (page == 9) summary = string.Join("\n", All<RichTextBox>(form).Select(b => b.Text));
                Next(form);
            }, "WIZARD_NEW_USER");

            Assert.Empty(_warnings);
            Assert.Contains("completed", output);
            // The user type is stored as its first letter.
            Assert.Contains($"action: SET_ATTRIBUTO_UTENTE -> tipo_utente = {type.Substring(0, 1)}", output);
            Assert.Contains($"action: SET_ATTRIBUTO_UTENTE -> ut_cf = {NewCf}", output);
            Assert.Contains($"action: REMEMBER_CHOICE -> regione = {region}", output);
            // FillValid never types ut_usl, so this value is set by the wizard itself.
            Assert.Contains("action: SET_ATTRIBUTO_UTENTE -> ut_usl = 308", output);
            Assert.Contains("action: SET_ATTRIBUTO_UTENTE -> citta = milano", output);
            Assert.Contains($"action: ASSOCIA_UTENTE_TITOLARE -> {NewCf}#1#{TitolareCf} = True", output);
            Assert.Contains("action: CREA_UTENTE_MILLEWIN -> Millewin = anuova", output);
            Assert.Contains("report: Codice fiscale = " + NewCf, output);
            Assert.Contains(NewCf, summary);
            Assert.Contains("Addon 076", addonPage);
            Assert.DoesNotContain("Addon 003", addonPage);
            if (type == "Sostituto")
            {
                Assert.Contains("action: SET_OPZIONE_DI_UTENTE -> contratto = MMG", output);
                Assert.Contains($"action: SALVA_CREDENZIALI -> {NewCf}#sogei = user_sogei§segreta§1234", output);
                Assert.Contains($"action: SALVA_CREDENZIALI -> {NewCf}#LIGURIA = user_LIGURIA§segreta§1234", output);
                Assert.Contains("action: SET_OPZIONE_DI_UTENTE -> no_credenziali = 1", output);
                Assert.Contains("action: SET_OPZIONE_DI_UTENTE -> con_ricettario = 1", output);
            }
            else
            {
                Assert.DoesNotContain("action: SET_OPZIONE_DI_UTENTE -> contratto", output);
                Assert.DoesNotContain("action: SALVA_CREDENZIALI", output);
            }
        }

        /// <summary>
        /// Each row gives the cloud setting, a rejected code and group, the expected error, then an
        /// accepted code and group and the names that come back prefilled.
        /// </summary>
        [Theory]
        [InlineData(false, "NNTRVT80A01F205D", "", "Codice fiscale non registrato", "BNCNNA80A41H501B", "", "ANNA", "BIANCO")]
        [InlineData(true, "GLLMRC82C03H501D", "1234567", "Codice di Medicina di Gruppo errato", "GLLMRC82C03H501D", "1111111", "MARCO", "GALLI")]
        public void ATitolareIsCheckedOnTheCloudAndStopsAtTheActivationCode(bool cloudAuthentication, string badCf, string badGroup, string error, string cf, string group, string name, string lastName)
        {
            SetHost("030", cloudAuthentication);
            string prefilled = null;

            RunFlow((page, form) =>
            {
                switch (page)
                {
                    case 1:
                        Choose(form, "SET_ATTRIBUTO_UTENTE -> tipo_utente", "Titolare");
                        break;
                    case 2:
                        // The first, wrong submission goes straight through ClickNext, so its
                        // warning is kept without closing the form. The values are then corrected
                        // before Next.
                        Type(form, "SET_ATTRIBUTO_UTENTE -> ut_cf", badCf);
                        if (cloudAuthentication) Type(form, "SET_ATTRIBUTO_UTENTE -> userid", badGroup);
                        _warnings.Add(ClickNext(form));
                        Type(form, "SET_ATTRIBUTO_UTENTE -> ut_cf", cf);
                        if (cloudAuthentication) Type(form, "SET_ATTRIBUTO_UTENTE -> userid", group);
                        break;
                    case 3:
                        // The names are not typed here: they must come prefilled from the lookup
                        // of the accepted code.
                        prefilled = Find<TextBox>(form, "SET_ATTRIBUTO_UTENTE -> nomeuser").Text + " " + Find<TextBox>(form, "SET_ATTRIBUTO_UTENTE -> cognomeuser").Text;
                        break;
                    case 4:
                        // This activation code is refused; Next records the warning and closes the
                        // form, ending the run.
                        Type(form, "SET_ATTRIBUTO_UTENTE -> mw_attivazione", "ABCD-1234-EFGH");
                        break;
                }
                Next(form);
            }, "WIZARD_NEW_USER");

            // The two warnings are the failed lookup on page 2 and the refused activation code on
            // page 4.
            Assert.Equal(2, _warnings.Count);
            Assert.StartsWith("Utente titolare non trovato sul server Asso", _warnings[0]);
            Assert.Contains(" - " + error, _warnings[0]);
            Assert.Equal($"{name} {lastName}", prefilled);
            Assert.StartsWith("Codice attivazione Millewin non valido.", _warnings[1]);
        }

        /// <summary>
        /// A null warning means the value is accepted and the flow must get past the target page.
        /// </summary>
        [Theory]
        [InlineData(2, "SET_ATTRIBUTO_UTENTE -> ut_cf", "", "Valorizzare tutti i campi obbligatori:\n\n - Codice fiscale")]
        [InlineData(2, "SET_ATTRIBUTO_UTENTE -> ut_cf", "NWUSRA80A01F205", "la lunghezza del codice fiscale deve essere di 16 caratteri")]
        [InlineData(2, "SET_ATTRIBUTO_UTENTE -> ut_cf", TitolareCf, "Codice fiscale già presente in archivio.")]
        [InlineData(4, "SET_ATTRIBUTO_UTENTE -> ut_usl", "30", "la lunghezza del campo 'ASL' deve essere di 3 caratteri")]
        [InlineData(4, "SET_ATTRIBUTO_UTENTE -> ut_usl", "3O8", "il campo 'ASL' deve essere numerico")]
        [InlineData(4, "SET_OPZIONE_DI_UTENTE -> provincia_iscrizione_albo", "M1", "il campo 'Albo provincia' deve contenere solo lettere")]
        [InlineData(5, "SET_ATTRIBUTO_UTENTE -> citta", "Atlantide", "'Atlantide' non è un comune conosciuto")]
        [InlineData(5, "SET_ATTRIBUTO_UTENTE -> cap", "2010", "la lunghezza del campo 'CAP' deve essere di 5 caratteri")]
        [InlineData(5, "SET_ATTRIBUTO_UTENTE -> telefono", "02 1234567", "error#verifymobilenumber#sms non numerico")]
        [InlineData(5, "SET_ATTRIBUTO_UTENTE -> tel_cell", "0044 333 1234567", "error#verifymobilenumber#prefisso internazionale non valido")]
        [InlineData(5, "SET_ATTRIBUTO_UTENTE -> email", "anna.nuova@", "error#verifyemailaddress#email non valida;")]
        [InlineData(5, "SET_OPZIONE_DI_UTENTE -> pec", "anna.nuova.pec.example.it", "error#verifyPECaddress#PEC non valida;")]
        [InlineData(8, "CREA_UTENTE_MILLEWIN -> Millewin", "ann", "la lunghezza del campo 'Nome utente' deve essere di 4 caratteri o superiore")]
        [InlineData(8, "CREA_UTENTE_MILLEWIN -> Millewin", "anna nuova", "il campo 'Nome utente' non può contenere spazi")]
        [InlineData(8, "CREA_UTENTE_MILLEWIN -> Millewin", "lbianchi", "Nome utente già presente in archivio.")]
        [InlineData(8, "CREA_UTENTE_MILLEWIN -> Millewin", "anna.nuova", null)]
        public void EachFieldRequirementStopsAWrongValue(int targetPage, string field, string value, string expectedWarning)
        {
            bool passed = false;
            RunFlow((page, form) =>
            {
                // Getting past the target page means the field was accepted; closing the form
                // stops the flow there.
                if (page > targetPage)
                {
                    passed = true;
                    form.Close();
                    return;
                }
                FillValid(page, form, "Sostituto");
                // FillValid ran first, so this replaces its valid value for the field under test.
                if (page == targetPage) Type(form, field, value);
                Next(form);
            }, "WIZARD_NEW_USER");

            if (expectedWarning == null)
            {
                Assert.True(passed);
                Assert.Empty(_warnings);
            }
            else
            {
                // Exactly one warning is expected; CRLF breaks are normalized so the multi-line
                // expected text matches.
                Assert.Contains(expectedWarning, Assert.Single(_warnings).Replace("\r\n", "\n"));
            }
        }
    }
}
