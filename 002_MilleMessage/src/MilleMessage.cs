/*
 * Builds one Windows Forms window from a message type: a one-off tip or info message, or one page
 * of a multi-page wizard. The constructors call Init, and Init calls DefineType. DefineType adds a
 * title, labels, pictures, rich text, input fields and a button row through Add* helpers, each
 * placing its control at _nextControlTop and then advancing it. Init then sizes the body and the
 * window and positions the window. Wizard pages share two dictionaries passed in by the caller:
 * enqueued actions keyed by GetWizardActionKey, and summary report entries; input controls write
 * into both when created and when changed, and remove their entry when disabled. Next validates
 * the tagged fields and closes with Yes, Previous closes with No, and static fields carry the
 * window position and cached cloud lookups from one instance to the next.
 */
using Beans;
using Eu.Teltaza.MilleCommons;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge.Adapter;
using Millennium.Millewin.Contract;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Utility;

namespace MilleMessage
{
    /// <summary>
    /// Each instance builds its content once, in its constructor, and is not rebuilt afterwards. A
    /// wizard moves between pages by closing one instance and constructing the next with the same
    /// shared dictionaries, so every page re-reads earlier answers from those dictionaries while it
    /// is being built.
    /// </summary>
    public class MilleMessage : Form
    {
        /// <summary>
        /// Chooses the wording of the substitute configuration checkbox on the add-on page. Only
        /// SMARTCARD and TOKEN appear as values in WIZARD_NEW_USER_AUTH_MODE, which is the only
        /// place a mode is read from, so FILE is never selected by the shown code.
        /// </summary>
        internal enum WizardNewUserAuthMode
        {
            SMARTCARD,
            TOKEN,
            FILE,
        }

        /// <summary>
        /// Set by Init through an `as` cast, so any object that is not an IMillewin yields null.
        /// Every DB_ helper calls through it with `?.`, so with no manager the reads return null
        /// and the writes do nothing. DB_Disconnetti sets it back to null.
        /// </summary>
        private IMillewin _dataManager;

        /// <summary>
        /// Read only by MilleMessage_FormClosed: when true, closing the window disconnects and
        /// drops the data manager. It is public and nothing in this class sets it, so the caller
        /// decides before showing the form.
        /// </summary>
        public bool _isDataManagerToDisconnectOnClose = false;
        /// <summary>
        /// Holds the action the caller should run after the form closes, returned by
        /// GetEventualPostAction. AddCustomButtons seeds it with the whole action string of the
        /// default button. SET_POST_ACTION replaces it with the text after its prefix, so clicking
        /// a button tagged "SET_POST_ACTION=doUpdate" leaves "doUpdate". OPEN_MW_FORM stores its
        /// whole rebuilt action here when no data manager is connected.
        /// </summary>
        public string _eventualPostAction = string.Empty;

        // Cache dei dati utente facilmente accessibili
        private static Dictionary<string, Dictionary<string, string>> _userDataDictionary = new Dictionary<string, Dictionary<string, string>>();

        // Cache della lista delle licenze facilmente accessibili
        private static Dictionary<string, List<(string Addon, string Nome, string, string, string Scadenza, string, string)>> _addonListDictionary = new Dictionary<string, List<(string Addon, string Nome, string, string, string Scadenza, string, string)>>();

        /// <summary>
        /// Set by AddTitle. AddLabel reads it for alignment.
        /// </summary>
        private IconType _iconType = IconType.TIP;
        /// <summary>
        /// Splits an immediate action string into a name and a parameter part:
        /// "OPEN_MW_FORM=opzioni" gives the name OPEN_MW_FORM and the parameter opzioni. Only the
        /// first two pieces of the split are read, so a parameter that itself contains '=' is cut
        /// at that character.
        /// </summary>
        private const char IMMEDIATE_ACTION_NAME_SEPARATOR = '=';
        /// <summary>
        /// Separates several parameters inside one immediate action. AddCredentialsForm also uses
        /// it to split a stored credentials value back into its per-field parts, which only works
        /// because ENQUEUED_ACTION_VALUES_SEPARATOR is the same character.
        /// </summary>
        private const char IMMEDIATE_ACTION_VALUES_SEPARATOR = '§';
        /// <summary>
        /// Joins a WizardAction name and an option name into an action key: SET_ATTRIBUTO_UTENTE
        /// with ut_cf gives "SET_ATTRIBUTO_UTENTE -&gt; ut_cf". GetWizardActionTypeAndOptionName
        /// splits on the same text and its callers read only the first two parts, so an option name
        /// must not contain it.
        /// </summary>
        public const string ENQUEUED_ACTION_NAME_SEPARATOR = " -> ";
        /// <summary>
        /// Joins the field values of one credentials block into a single stored value in the fixed
        /// field order, username first. For example, a block with username, password and PIN holds
        /// "u§p§n", and index 2 of the split gives back the PIN.
        /// </summary>
        public const string ENQUEUED_ACTION_VALUES_SEPARATOR = "§";

        // Margini/spazi
        private int _MaxHeight;
        /// <summary>
        /// Y coordinate inside pnlBody for the next control. Each Add* helper places its control
        /// here and then adds the control height plus a gap. Init reads the final value to size the
        /// body, so every control must be added through these helpers for the height to come out
        /// right.
        /// </summary>
        private int _nextControlTop = 10;
        /// <summary>
        /// Running TabIndex for wizard inputs, so tabbing follows creation order. Read-only text
        /// boxes take 999 without consuming a number, and AddWizardButtons gives Next and then
        /// Previous the next two numbers after the fields.
        /// </summary>
        private int _nextControlTab = 0;
        /// <summary>
        /// Width of the icon column left of pnlBody. The body starts at this X and is narrowed by
        /// the same amount, and the icon label uses it as its width.
        /// </summary>
        private const int ICON_WIDTH = 80;
        /// <summary>
        /// Subtracted together with the icon column from the form width to get the width of
        /// pictures added by AddPictureBox.
        /// </summary>
        private const int LEFT_PADDING = 40;
        /// <summary>
        /// Vertical gap added after most controls. It is also reused as the horizontal gap between
        /// a field label and its input, between an input and its show-characters box, and between
        /// adjacent custom buttons.
        /// </summary>
        private const int CONTROLS_BOTTOM_PADDING = 10;
        /// <summary>
        /// Right margin kept free on labels so text does not run under pnlBody's vertical
        /// scrollbar. Labels are fixed at the body width minus this value (minus 5 more for
        /// LinkLabels).
        /// </summary>
        private const int AUTO_SCROLL_MARGIN_WIDTH = 20;
        /// <summary>
        /// Icon label created by AddTitle and stretched by Init to the final body height. Init
        /// dereferences it without a check, so every message type has to call AddTitle while
        /// building.
        /// </summary>
        private Label icoControl;

        // Nome dell'opzione di Millewin che, se valorizzata a true, nasconde questo messaggio
        private string _mwOptionHideThisMessage = string.Empty;

        // Contatore in secondi per l'autoclose delle CountdownLabel
        private int lblCountDown = 60;

        // Contatore in secondi per l'eventuale bottone con autoclose
        private int btnCountDown = 60;
        /// <summary>
        /// Index of the custom button whose caption the button countdown rewrites; btnTextCountDown
        /// finds the button by the name "btn" plus this index. The counter and this index are
        /// single fields, so one button countdown is tracked per form.
        /// </summary>
        private int idBtnCountDown = 60;

        // Posizione dell'ultima finestra visualizzata
        private static int _Bottom = 0;
        /// <summary>
        /// Screen left edge and bottom edge of the last wizard page, stored by the Next and
        /// Previous handlers. Init places the following page so that its bottom lands where the
        /// previous one ended. Both start at zero, and manual placement is skipped while either is
        /// zero, so the first window keeps the designer's centred start position.
        /// </summary>
        private static int _Left = 0;
        private static object locker = new object();

        /// <summary>
        /// Set by ShowUntilDisposed to keep its DoEvents loop running. It is cleared by the first
        /// OK click or by FormClosed, either of which ends the loop. While it is set, btnOk_Click
        /// only clears it and does not close the form.
        /// </summary>
        private bool _waitForFirstClick;

        /// <summary>
        /// Wizard answers shared by reference with the caller and every page: key from
        /// GetWizardActionKey, value the text to apply. AddOrUpdateWizardAction removes keys whose
        /// value is blank or "false" unless the control asked to keep them, so a missing key and an
        /// empty or false answer are treated alike. When a page is built again, its controls take
        /// their starting value from here.
        /// </summary>
        private Dictionary<string, string> _wizardEnqueuedActions; // Chiave calcolata con GetWizardActionKey, valore inserito dall'utente
        /// <summary>
        /// Summary rows for the last page: the key is an action key, or a heading's text for
        /// headings; the value is a pair of display name and display value. The display value may
        /// instead be a marker (WZD_TITLE, WZD_DONTEXEC_EMPTY, WZD_DONTEXEC_FALSE,
        /// ACTION_DISABLED), which AddWizardReport filters out or rewrites. Disabling an action
        /// keeps its key and only replaces the value with ACTION_DISABLED.
        /// </summary>
        private Dictionary<string, KeyValuePair<string, string>> _wizardEnqueuedReports; // Chiave calcolata con GetWizardActionKey, valore [nome da visualizzare, valore da visualizzare]
        /// <summary>
        /// Fixed sentences appended to wizard page introductions. The two data sentences are
        /// followed by a menu path in double quotes, and that path is also passed to ManageLinks as
        /// a link name.
        /// </summary>
        private readonly string NON_MANDATORY_FIELDS = "I dati non obbligatori possono eventualmente essere inseriti in un secondo momento dal menu di Millewin ";
        private readonly string MISSING_FIELDS = "I dati mancanti possono eventualmente essere inseriti in un secondo momento dal menu di Millewin ";
        /// <summary>
        /// Shown under the project credentials heading; the credential fields on that page are
        /// created with isRequired false, which is what lets them stay empty.
        /// </summary>
        private readonly string MISSING_CREDENTIALS = "Se non hai a disposizione le credenziali, puoi lasciare vuoti i campi. Le credenziali potranno essere inserite successivamente in Millewin dalla maschera di progetto.";

        // Pagine multiple del wizard (solo per info)
        private int _pageIndex;
        /// <summary>
        /// One-based position and total of the current wizard page. They are shown in titles as
        /// "(index di count)", pick the progress images in AddPageAdvancement, and make
        /// AddWizardButtons hide Previous on page 1 and relabel Next as "Fine" on the last page.
        /// Both stay zero for single messages.
        /// </summary>
        private int _pageCount;

        // Codici delle regioni
        internal static readonly Dictionary<string, string> WIZARD_NEW_USER_REGIONS = new Dictionary<string, string>()
        {
            { "ABRUZZO",                "130" },
            { "BASILICATA",             "170" },
            { "BOLZANO",                "041" },
            { "CALABRIA",               "180" },
            { "CAMPANIA",               "150" },
            { "EMILIA_ROMAGNA",         "080" },
            { "FRIULI_VENEZIA_GIULIA",  "060" },
            { "LAZIO",                  "120" },
            { "LIGURIA",                "070" },
            { "LOMBARDIA",              "030" },
            { "MARCHE",                 "110" },
            { "MOLISE",                 "140" },
            { "PIEMONTE",               "010" },
            { "PUGLIA",                 "160" },
            { "SARDEGNA",               "200" },
            { "SICILIA",                "190" },
            { "TOSCANA",                "090" },
            { "TRENTO",                 "042" },
            { "UMBRIA",                 "100" },
            { "VALDAOSTA",              "020" },
            { "VENETO",                 "050" },
        };
        /// <summary>
        /// Keyed by region codes that appear as values in WIZARD_NEW_USER_REGIONS, which maps the
        /// region names offered in the region combo to their codes. On the add-on page, the stored
        /// region name is turned into its code and looked up here; a region missing from this table
        /// gets no personal-credentials checkbox for substitutes.
        /// </summary>
        internal static readonly Dictionary<string, WizardNewUserAuthMode> WIZARD_NEW_USER_AUTH_MODE = new Dictionary<string, WizardNewUserAuthMode>()
        {
            { "060",  WizardNewUserAuthMode.SMARTCARD },
            { "030",  WizardNewUserAuthMode.SMARTCARD },
            { "200",  WizardNewUserAuthMode.SMARTCARD },
            { "090",  WizardNewUserAuthMode.SMARTCARD },
            { "160",  WizardNewUserAuthMode.TOKEN },
        };
        internal static readonly List<string> SOSTITUTO_CONVENZIONATO_REGIONS = new List<string>()
        {
            "041",
            "070",
            "100"
        };
        /// <summary>
        /// Keyed by the add-on code found in a cloud licence list; each entry lists the credential
        /// sets to ask for. On the add-on page, type T users get every set, type S users only those
        /// with requiredByTitolare, and type C users only those with requiredBySostituto.
        /// setUpFornitoEsterno adds a PIN field to the form. Several keys share identical tuples,
        /// and the page skips tuples it has already added, so equal sets produce a single form
        /// block.
        /// </summary>
        internal static readonly Dictionary<string, List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>> WIZARD_NEW_USER_ADDONS_WITH_CREDENTIALS = new Dictionary<string, List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>>()
        {
            { "093",    new List<(string, string, string, bool, bool, bool)>()
                {
                    ("AOSTA_FSE", "per integrazione regionale FSE AOSTA", string.Empty, false, false, false),
                    ("AOSTA_FSE_FIRMA", "di FIRMA per invio Patient Summary", string.Empty, false, false, false)
                }
            },
            { "082", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("BOLZANO", "per integrazione BOLZANO", string.Empty, false, true, false) } },
            { "077", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("LAZIO", "per integrazione regionale MESIR LAZIO", string.Empty, false, false, false) } },
            { "076",    new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("LIGURIA", "per integrazione regionale LIGURIA", string.Empty, true, true, false) } },
            { "092", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("MARCHE", "per integrazione regionale FSE MARCHE", string.Empty, false, false, false) } },
            { "087", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("PIEMONTE", "per integrazione SIRPE PIEMONTE", string.Empty, true, true, false) } },
            { "080", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("UMBRIA", "per integrazione regionale UMBRIA", string.Empty, false, true, false) } },
            { "075", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("AVACS", "per integrazione invio vaccini AVacS", string.Empty, false, true, false) } },
            { "090", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("MILLEBRIDGE", "per integrazione recupero referti MILLEBRIDGE", string.Empty, false, false, false) } },
            { "062", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "068", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "069", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "070", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "052", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "064", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "044", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
            { "074", new List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)>() {
                ("VENETO", "per integrazione regionale VENETO", string.Empty, false, false, false) } },
        };
        /// <summary>
        /// Add-on codes dropped from the cloud licence list before it is shown and before
        /// credentials are matched against it.
        /// </summary>
        internal static readonly List<string> WIZARD_NEW_USER_ADDONS_TO_HIDE = new List<string>()
        {
            "003",
        };

        /// <summary>
        /// The SAMPLE_ controls are layout examples created invisible. Init clears pnlBody's
        /// controls, which removes the three placed inside it, and SAMPLE_lblIcon stays hidden on
        /// the form.
        /// </summary>
        private Label SAMPLE_lblIcon;
        /// <summary>
        /// Three footer panels sit at the same spot. The OK panel is visible by default and the
        /// other two start hidden; AddWizardButtons and AddCustomButtons each hide the other two
        /// and show their own, so one button row shows at a time.
        /// </summary>
        private Panel pnlOkButton;
        private Button btnOk;
        private Panel pnlWizardButtons;
        private Button btnPrevious;
        private Button btnNext;
        private Panel pnlCustomButtons;
        private Panel pnlBody;
        private Label SAMPLE_label_2;
        private PictureBox SAMPLE_pictureBox;
        private Label SAMPLE_label_1;
        /// <summary>
        /// Hidden until AddCheckBoxToHideThisMessage. Init counts its height in the window height
        /// only when an option name has been set.
        /// </summary>
        private Panel pnlHideThisMessage;
        private CheckBox chkHideThisMessage;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Nuova form per visualizzare messaggi all'avvio di Millewin.
        /// </summary>
        public MilleMessage()
        {
            InitializeComponent();
            TopLevel = true;
            // Top-most from construction; Show and ShowUntilDisposed both turn it off again before
            // showing.
            TopMost = true;
        }

        /// <summary>
        /// Nuova pagina di un wizard a pagine multiple.
        /// </summary>
        public MilleMessage(MilleMessageType milleMessageType, IMillewin dataManager, int pageIndex, int pageCount, ref Dictionary<string, string> wizardEnqueuedActions, ref Dictionary<string, KeyValuePair<string, string>> wizardEnqueuedReports, params string[] parameters) : this()
        {
            // The fields keep the same dictionary instances the caller passed in, so every change
            // made by this page's controls is visible to the caller and to later pages. The
            // dictionaries must be non-null, because the wizard Add* helpers read and write them
            // while Init builds the page.
            _wizardEnqueuedActions = wizardEnqueuedActions;
            _wizardEnqueuedReports = wizardEnqueuedReports;
            // Set before Init because DefineType's page builders read them for titles, progress
            // images and button setup.
            _pageIndex = pageIndex;
            _pageCount = pageCount;
            Init(milleMessageType, dataManager, parameters);
        }

        /// <summary>
        /// Nuovo messaggio del tipo indicato.
        /// </summary>
        public MilleMessage(MilleMessageType milleMessageType, IMillewin dataManager, params string[] parameters) : this()
        {
            // Leaves both wizard dictionaries null, so it suits only types whose builders do not
            // touch them. The input helpers, and AddLabel with blueTitle and addBlueTitleToReport
            // both set, would dereference them.
            Init(milleMessageType, dataManager, parameters);
        }

        /// <param name="dataManager">L'oggetto connesso a Millewin.</param>
        private void Init(MilleMessageType milleMessageType, object dataManager, params string[] parameters)
        {
            // A non-IMillewin object becomes null here rather than throwing, and every DB_ helper
            // then behaves as if disconnected.
            _dataManager = dataManager as IMillewin;

            // Defaults that AddTitle replaces for every type that calls it.
            Text = "MILLEWIN SUGGERIMENTI";
            Icon = Properties.Resources.lightbulb;

            // Starting width, which many DefineType cases override. pnlBody is anchored left and
            // right, so a later width change resizes the body too, and labels added afterwards
            // read the new pnlBody.Width.
            Width = 600;
            int screenHeight = Screen.FromControl(this).Bounds.Height;
            // Height limit for the window, starting at the height of the screen holding the form;
            // the wizard branch of DefineType lowers it to 800 before Init compares heights.
            _MaxHeight = screenHeight;

            // Imposta l'ok come defaultButton (attraverso AcceptButton = IButtonControl)
            AcceptButton = btnOk;

            // Corpo del messaggio
            pnlBody.Left = ICON_WIDTH;
            // Converting the client rectangle to screen coordinates keeps its size, so this is the
            // client width minus the icon column.
            pnlBody.Width = RectangleToScreen(ClientRectangle).Width - ICON_WIDTH;
            pnlBody.AutoScroll = true;
            // Removes the designer's sample controls, so the body holds only what DefineType adds
            // and the ActiveControl choice below sees only those.
            pnlBody.Controls.Clear();

            // Costruisce il nuovo messaggio da visualizzare
            DefineType(milleMessageType, parameters);

            // Imposta la nuova altezza massima (la larghezza rimane impostata)...
            if (_MaxHeight > screenHeight)
            {
                // Example: a wizard page sets the limit to 800, and on a 768-pixel-high screen the
                // limit drops to 768.
                _MaxHeight = screenHeight; // ... al massimo l'altezza dello schermo
            }
            // The body reaches the bottom of the last control plus 30 pixels.
            pnlBody.Height = _nextControlTop + 30;

            // Imposta la nuova posizione in base al nuovo pnlBody.Height
            int messageFormFinalHeight = (pnlBody.Top + pnlBody.Height + pnlOkButton.Height) + (!string.IsNullOrWhiteSpace(_mwOptionHideThisMessage) ? pnlHideThisMessage.Height : 0) + 30;
            // The full height adds body top, body, button row, the hide-checkbox row when an
            // option is set, and 30 pixels. When this exceeds the limit, the body is shrunk by the
            // excess and scrolls, because AutoScroll is on. When the excess is greater than the
            // padding, an empty label is appended first, which adds a gap below the last control
            // in the scrolled area.
            if (messageFormFinalHeight > _MaxHeight)
            {
                // Ridimensiona in scrollable il corpo del messaggio
                if (messageFormFinalHeight > _MaxHeight + CONTROLS_BOTTOM_PADDING) AddLabel(string.Empty);
                // Example: limit 800 and computed height 950, so the body loses 150 pixels.
                pnlBody.Height = pnlBody.Height - messageFormFinalHeight + _MaxHeight;
                // Recomputed with the same terms, so after the shrink the window height equals the
                // limit (800 in the example).
                this.Height = (pnlBody.Top + pnlBody.Height + pnlOkButton.Height) + (!string.IsNullOrWhiteSpace(_mwOptionHideThisMessage) ? pnlHideThisMessage.Height : 0) + 30;
            }
            else
            {
                // Fits on screen: the window takes exactly the computed height.
                this.Height = messageFormFinalHeight;
            }

            // Ridimensiona anche l'icona
            this.icoControl.Height = pnlBody.Height;

            // Impone che la posizione del Message Box rimanga sempre interamente visualizzabile
            if (_Bottom - this.Height < 0)
            {
                // If keeping the remembered bottom would put the top above zero, the bottom moves
                // down to the window height, so the top lands at zero. Example: remembered bottom
                // 500 with a 700-pixel page gives bottom 700 and top 0. On the first window the
                // bottom is 0 and becomes the height here.
                _Bottom = this.Height;
            }

            // Imposta la nuova posizione (se non è la prima volta che viene aperta questa form) ...
            if (_Bottom > 0 && _Left > 0)
            {
                // Manual placement is used only after both a bottom and a left edge have been
                // recorded, which happens on wizard Next or Previous.
                this.StartPosition = FormStartPosition.Manual;
                // Left edge kept, bottom edge aligned with the previous page, so pages of
                // different heights grow upward from a fixed bottom line.
                this.Location = new Point(x: _Left, y: _Bottom - this.Height);
            }

            // Focus al primo controllo nell'ordine di tabulazione...
            ActiveControl = pnlBody.Controls.OfType<Control>().OrderBy(c => c.TabIndex).First();

            // Ripristina il cursore
            Cursor.Current = Cursors.Arrow;
        }

        /// <summary>
        /// Costruisce il contenuto del messaggio in base al tipo richiesto.
        /// </summary>
        private void DefineType(MilleMessageType milleMessageType, params string[] parameters)
        {
            // Each case sets its width before adding controls, because AddPictureBox and the
            // labels measure against the current size. Controls are added in display order, since
            // each Add* call stacks below the previous one. Types without an explicit case are
            // dispatched on their name prefix to the multi-page builders, and a name matching no
            // prefix adds nothing.
            switch (milleMessageType)
            {
                case MilleMessageType.DEMO_APRI_SITO_MILLEWIN:
                    Width = 500;
                    AddTitle("Apri sito Millewin", IconType.TIP);
                    // The link tuple asks for occurrence 2 of "qui", so the second "qui" in the
                    // text becomes the link. The last argument, closeOnLink true, closes the
                    // window after the link runs.
                    AddLabel("Clicca sul prossimo ''qui'' per aprire il sito di Millewin: ''qui''", new List<(string LabelName, string LinkAction, int NameCount)>() { ("qui", "OPEN_URL=www.example", 2) }, false, false, true, false, false, true);
                    break;

                case MilleMessageType.DEMO_LOREM_IPSUM:
                    Width = 500;
                    // Exercises justification on a long unbroken paragraph with no links.
                    AddTitle("LOREM IPSUM (test justify)", IconType.TIP);
                    AddLabel("Lorem ipsum dolor sit amet, consectetur adipiscing elit, sed do eiusmod tempor incididunt ut labore et dolore magna aliqua. Ut enim ad minim veniam, quis nostrud exercitation ullamco laboris nisi ut aliquip ex ea commodo consequat. Duis aute irure dolor in reprehenderit in voluptate velit esse cillum dolore eu fugiat nulla pariatur. Excepteur sint occaecat cupidatat non proident, sunt in culpa qui officia deserunt mollit anim id est laborum");
                    break;

                case MilleMessageType.MILLE_REPORTER_BTN_INFO:
                    Width = 520;
                    AddTitle("Finestra 'Dati scaricati'", IconType.INFO);
                    // The label text comes from parameters[0], and both link names must occur in
                    // it or ManageLinks skips them. `parameters?[0]` copes with a null array but
                    // not with an empty one. Both links open a host window by name, and the window
                    // closes after the click.
                    AddLabel(parameters?[0], new List<(string LabelName, string LinkAction)>() { ("Report archiviati", "OPEN_MW_FORM=report_dati_archiviati"), ("Opzioni", "OPEN_MW_FORM=opzioni") }, false, false, true, false, false, true);
                    break;

                case MilleMessageType.MILLE_IMPORTER_NEW_ICON:
                    {
                        // Only the exact parameter "TO_VIEW" picks the view variant; a null array
                        // or a null first value gives false through `??`, which picks the approve
                        // variant.
                        bool toView = parameters?[0]?.Equals("TO_VIEW") ?? false;
                        Bitmap tipImage = toView ? Properties.Resources.tip_mille_importer_new_icon_TO_VIEW : Properties.Resources.tip_mille_importer_new_icon_TO_APPROVE;
                        string text1 = toView ? "Millewin ha appena terminato di aggiornare le vaccinazioni relative ai tuoi pazienti." : "Sono presenti nuovi dati da acquisire relativi ai tuoi pazienti. Devi visionare i dati ricevuti per decidere se li vuoi acquisire in cartella.";
                        string text2 = toView ? "Ogni volta che ricevi nuovi dati, Millewin colora di verde l'icona dei Dati scaricati per avvertirti che ci sono nuove informazioni che puoi visualizzare." : "Ogni volta che ricevi nuovi dati da approvare, Millewin colora di giallo l'icona dei Dati scaricati per avvertirti che ci sono nuove informazioni che devi visualizzare.";
                        string text3 = toView ? "Puoi cliccare in qualsiasi momento sulla nuova icona per visualizzare il report degli ultimi dati scaricati relativi ai tuoi assistiti." : "Puoi cliccare in qualsiasi momento sulla nuova icona per visualizzare i dati da approvare relativi ai tuoi assistiti.";

                        // Width is set before AddPictureBox, so the picture is scaled to 660 minus
                        // 80 minus 40, i.e. 540 pixels wide.
                        Width = 660;
                        AddTitle("Icona 'Dati scaricati'", IconType.TIP);
                        AddLabel(text1 + Environment.NewLine + Environment.NewLine + text2);
                        AddPictureBox(tipImage);
                        AddLabel(text3);
                        // Records the option name. Load reads that option to skip this message,
                        // and FormClosed sets it to "true" if the box is ticked.
                        AddCheckBoxToHideThisMessage("millemsg_hide_icona_importer");
                    }
                    break;

                case MilleMessageType.MILLEBOOK_AUTHORIZE_COLLABS_TO_MSG:
                    Width = 670;
                    AddTitle("NOVITA'", IconType.TIP);
                    AddLabel("Da oggi puoi consentire ai sostituti di gestire le automisurazioni e i messaggi inviati dai pazienti." + Environment.NewLine + Environment.NewLine + "L'opzione è disponibile nella sezione 'impostazioni'");
                    AddPictureBox(Properties.Resources.tip_mb_auth_sosti);
                    AddCheckBoxToHideThisMessage("millemsg_hide_mb_auth_sosti");
                    break;

                case MilleMessageType.CERTIFICATE_SELECTION:
                    {
                        // `??` binds tighter than `?:`, so a null value tests false. Any first
                        // parameter starting with SARDEGNA, including SARDEGNA_FIRMA, is shown as
                        // just "SARDEGNA"; other values are shown as given.
                        string auth = parameters?[0]?.StartsWith("SARDEGNA") ?? false ? "SARDEGNA" : parameters?[0];
                        // Only the exact value SARDEGNA_FIRMA switches the texts and the pictures
                        // for steps 2 and 3 to the signing variant; step 1 uses one picture for
                        // both variants.
                        bool isFirma = parameters?[0]?.Equals("SARDEGNA_FIRMA") ?? false;
                        string certSelection = isFirma ? "di firma" : "di autenticazione";
                        string certKeyDescription = isFirma ? "con il tuo NOME e COGNOME e la data di scadenza della tua CNS" : "con il tuo CODICE FISCALE e la data di scadenza della tua CNS";
                        Bitmap step3Pic = isFirma ? Properties.Resources.certificate_selection_3_NOME : Properties.Resources.certificate_selection_3_CF;
                        Bitmap step4Pic = isFirma ? Properties.Resources.certificate_selection_4_NOME : Properties.Resources.certificate_selection_4_CF;

                        Width = 660;
                        // Same content as the three MULTI_INFO_CERTIFICATE_SELECTION pages, shown
                        // here on a single page.
                        AddTitle(auth + ": scelta del certificato " + certSelection, IconType.INFO);
                        AddLabel("Per accedere ai servizi regionali devi selezionare il tuo certificato " + certSelection.ToUpper() + "." + Environment.NewLine + Environment.NewLine + "Nella finestra ''Certificati'' che si aprirà, segui questi semplici passi:" + Environment.NewLine + Environment.NewLine + "1) clicca su ''Altre opzioni'':");
                        AddPictureBox(Properties.Resources.certificate_selection_1);
                        AddLabel("2) scorri i certificati che verranno mostrati e clicca sul certificato " + certKeyDescription + ":");
                        AddPictureBox(step3Pic);
                        AddLabel("3) clicca sul tasto ''OK'':");
                        AddPictureBox(step4Pic);
                    }
                    break;

                case MilleMessageType.AOSTA_NUOVI_SERVIZI_ANAGRAFICI:
                    Width = 520;
                    AddTitle("Servizi anagrafici regionali", IconType.INFO);
                    // The two-field link overload means occurrence 1, so the first match of "qui"
                    // in the text becomes the link. The regex has no word boundaries, so that
                    // match may fall inside a longer word.
                    AddLabel("Poichè dal 17 ottobre 2022 la regione ha modificato i servizi anagrafici esposti, sono cambiate le modalità di accesso ed utilizzo degli stessi come di seguito descritto: " + Environment.NewLine + Environment.NewLine + " - da questo menù non saranno più disponibili i dati anagrafici e le esenzioni ma solo i referti " + Environment.NewLine + Environment.NewLine + " - ad ogni avvio di Millewin verrà proposto di recuperare dal server regionale le scelte e le revoche " + Environment.NewLine + Environment.NewLine + " - all'ingresso in visita verranno allineate automaticamente le esenzioni del singolo assistito " + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + "Fai click qui per accedere alla pagina dei video tutorial.", new List<(string LabelName, string LinkAction)>() { ("qui", "OPEN_URL=https://www.example/aggiornamenti/progetti/valle-daosta-aggiornamento/valle-daosta-servizi-anagrafici/") }, false, false, true, false, false, true);
                    AddCheckBoxToHideThisMessage("millemsg_hide_aosta_nuovi_servizi");
                    break;

                case MilleMessageType.PROMO_WIZARD_NEW_USER:
                    {
                        // Only "C" picks the collaborator menu name and image; any other value,
                        // including null, picks the doctor variant.
                        bool isCollaboratore = parameters?[0]?.Equals("C") ?? false;
                        string menuName = isCollaboratore ? "Utente" : "Medico";
                        Bitmap promoImage = isCollaboratore ? Properties.Resources.promo_wizard_new_user_per_collaboratore : Properties.Resources.promo_wizard_new_user_per_medico;

                        Width = 640;
                        AddTitle("Creazione Nuovo utente", IconType.TIP);
                        // This overload is called with justify false, unlike the default, so the
                        // bulleted lines keep their own spacing.
                        AddLabel("Da oggi puoi inserire un nuovo utente direttamente da Millewin!" + Environment.NewLine + Environment.NewLine + "In pochi semplici passi, una procedura wizard ti guiderà nell'inserimento di:" + Environment.NewLine + "  - un nuovo titolare" + Environment.NewLine + "  - un nuovo sostituto o un collaboratore, scegliendo da subito a quali titolari associarlo" + Environment.NewLine + Environment.NewLine + "La funzionalità è disponibile nel menu " + menuName + " -> Nuovo Utente", false, false, false, false, false);
                        AddPictureBox(promoImage);
                        AddCheckBoxToHideThisMessage("millemsg_hide_promo_wiz_new_usr");
                    }
                    break;

                case MilleMessageType.MILLEUPDATER_FORCED_UPD_WITH_CHOICE:
                    {
                        // Expects three parameters: release notes (RTF if they start with "{",
                        // plain text otherwise), the remaining days, and a flag read through
                        // string2logic that selects the server wording.
                        string releaseNotes = parameters?[0];
                        string remainingDays = parameters?[1];
                        bool isServer = Utility.GenericUtils.string2logic(parameters?[2]);
                        int rtfHeight = 0;
                        // RTF header with a colour table whose entry 1 is blue; \qj justifies the
                        // paragraph and \b...\b0 bolds the days line.
                        string rtf = "{\\rtf1\\ansi{\\colortbl;\\red0\\green0\\blue255;} \\line \\qj \\b GIORNI RIMANENTI: " + remainingDays + " \\b0 \\line \\line ";
                        if (isServer)
                        {
                            rtf += "Si ricorda che è necessario procedere con l'aggiornamento di tutte le postazioni entro il tempo indicato, al termine del quale la procedura verrà avviata automaticamente al primo accesso in Millewin e potrebbe richiedere il riavvio del sistema. \\line \\line Invitiamo ad aggiornare anche il SERVER della medicina di gruppo da Mille Live Update => Aggiornamenti. \\line In caso di mancato aggiornamento della postazione server, questo sarà eseguito automaticamente.";
                            // The server wording gets a fixed 160-pixel box; a height of 0 lets
                            // AddRichTextBox measure the text.
                            rtfHeight = 160;
                            Width = 780;
                        }
                        else
                        {
                            rtf += "Si ricorda che è necessario procedere con l'aggiornamento della postazione entro il tempo indicato, al termine del quale la procedura verrà avviata AUTOMATICAMENTE al primo accesso in Millewin e potrebbe richiedere il RIAVVIO del sistema.";
                            Width = 670;
                        }
                        rtf += " \\line ";

                        AddTitle("AGGIORNAMENTO IMPORTANTE", IconType.INFO);
                        AddRichTextBox(rtf, 15, RichTextBoxScrollBars.Vertical, rtfHeight);
                        AddRichTextBox(releaseNotes, 15, RichTextBoxScrollBars.Vertical, 0);
                        // The list index becomes each button's name suffix and TabIndex, and the
                        // first button sits rightmost. Both buttons only set a post action and
                        // close; the caller reads which one through GetEventualPostAction.
                        AddCustomButtons(new List<(string Text, string RequestedAction, string TimeoutInSec)>()
                        {
                            ("Chiudi", "SET_POST_ACTION=nothing", string.Empty),
                            ("Aggiorna", "SET_POST_ACTION=doUpdate", string.Empty),
                        }, 100, 0);
                    }
                    break;

                case MilleMessageType.MILLEUPDATER_FORCED_UPD_WITHOUT_CHOICE:
                    {
                        string releaseNotes = parameters?[0];
                        // Fixed zero-days text; unlike the case with a choice, the window closes
                        // by itself when the countdown below ends.
                        string rtf = "{\\rtf1\\ansi{\\colortbl;\\red0\\green0\\blue255;} \\line \\qj \\b GIORNI RIMANENTI: 0 \\b0 \\line \\line ATTENZIONE: l'aggiornamento è indispensabile per il corretto utilizzo del programma. \\line \\line Millewin verrà chiuso automaticamente al termine del conto alla rovescia per eseguire l'installazione dell'aggiornamento. \\line ";

                        Width = 670;
                        AddTitle("AGGIORNAMENTO IMPORTANTE", IconType.INFO);
                        AddRichTextBox(rtf, 15, RichTextBoxScrollBars.Vertical, 0);
                        AddRichTextBox(releaseNotes, 15, RichTextBoxScrollBars.Vertical, 0);

                        // Tempo del conto alla rovescia (default 600 secondi, eventualmente letto dal registro)
                        int countDown = 600;
                        // The countdown starts at 600 seconds unless a local-machine registry
                        // value named lu_cd_timer parses as an integer. A missing key or value, or
                        // text that is not an integer, throws inside the try and leaves 600.
                        try
                        {
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Millennium-Teltaza"))
                            {
                                countDown = int.Parse(key.GetValue("lu_cd_timer")?.ToString()?.Trim());
                            }
                        }
                        catch
                        {
                        }

                        // Starts a one-second countdown; when it reaches zero it sets the post
                        // action to doUpdate and closes the window. For 600 the label first reads
                        // "... 10 minuti 0 secondi".
                        AddTimeoutLabel("L'aggiornamento verrà eseguito tra", countDown, "SET_POST_ACTION=doUpdate", true);
                        AddCustomButtons(new List<(string Text, string RequestedAction, string TimeoutInSec)>()
                        {
                            ("Chiudi", "SET_POST_ACTION=nothing", string.Empty),
                            ("Aggiorna adesso", "SET_POST_ACTION=doUpdate", string.Empty),
                        }, 150, 0);
                    }
                    break;

                default:
                    // The enum name's prefix before the triple underscore picks a multi-page
                    // builder, and the builder's own switch uses the full value to choose the
                    // page.
                    if (milleMessageType.ToString().StartsWith("MULTI_INFO_DEMO___"))
                    {
                        SetPageForMultiInfoDemo(milleMessageType);
                    }
                    else if (milleMessageType.ToString().StartsWith("MULTI_INFO_CERTIFICATE_SELECTION___"))
                    {
                        // Only this builder receives the parameters; the demo and wizard builders
                        // are called without them.
                        SetPageForMultiInfoCertificateSelection(milleMessageType, parameters);
                    }
                    else if (milleMessageType.ToString().StartsWith("WIZARD_NEW_USER___"))
                    {
                        // Caps wizard windows at 800 pixels before Init compares heights; Init
                        // still lowers the cap to the screen height when that is smaller.
                        _MaxHeight = 800;
                        SetPageForWizardNewUser(milleMessageType);
                    }
                    break;
            }
        }

        /// <summary>
        /// Mostra la finestra e attende il click sul bottone OK.
        /// </summary>
        /// <param name="btnText">Testo del bottone OK.</param>
        public void ShowUntilDisposed(string btnText)
        {
            // Must be set before the window shows, because btnOk_Click tests it to choose between
            // releasing the wait loop below and closing the form.
            _waitForFirstClick = true;
            btnOk.AutoSize = true;
            btnOk.Text = btnText;
            // Not kept on top, the same as the public Show.
            TopMost = false;

            // Calls Form.Show directly, since the class's own `new` Show would only repeat the
            // TopMost change made just above.
            base.Show();

            // Attende il click sul bottone btnOk
            do
            {
                // DoEvents processes clicks and painting on this thread while the method waits.
                // The loop ends when btnOk_Click or FormClosed clears the flag.
                Application.DoEvents();
            } while (_waitForFirstClick);
            // The window stays open after returning. Without disabling OK, a second click would
            // reach btnOk_Click with the flag clear and close the form with OK.
            btnOk.Enabled = false; // Impedisce altri click
        }

        internal void AddTitle(string title, IconType iconType)
        {
            _iconType = iconType;
            // TIP and WIZARD pages use the system control colour and other types use white; wizard
            // pages then paint only the body white below.
            BackColor = iconType.Equals(IconType.TIP) ? SystemColors.Control : iconType.Equals(IconType.WIZARD) ? SystemColors.Control : Color.White; // Form background
            pnlBody.BackColor = iconType.Equals(IconType.WIZARD) ? Color.White : this.BackColor; // Body background
            // A prefix chosen by icon type is placed before the given title in the caption; the
            // caption icon and the 32x32 body icon follow the same three-way choice.
            Text = iconType.Equals(IconType.TIP) ? "MILLEWIN SUGGERIMENTI - " + title : iconType.Equals(IconType.WIZARD) ? "MILLEWIN PROCEDURA GUIDATA - " + title : "MILLEWIN INFO - " + title;
            Icon = iconType.Equals(IconType.TIP) ? Properties.Resources.lightbulb : iconType.Equals(IconType.WIZARD) ? Properties.Resources.magic_wand : Properties.Resources.information; // Form icon
            Bitmap icon = iconType.Equals(IconType.TIP) ? Properties.Resources.lightbulb_32x32 : iconType.Equals(IconType.WIZARD) ? Properties.Resources.magic_wand_32x32 : Properties.Resources.information_32x32; // Form icon

            // 1. Aggiunge immagine per il wizard
            if (iconType.Equals(IconType.WIZARD))
            {
                // Wizard pages get a 60-pixel banner across the form width, and the body moves
                // down by that height.
                Image wizardBackground = Properties.Resources.wizard;
                PictureBox pctrlBackground = new PictureBox()
                {
                    BackColor = BackColor,
                    Image = wizardBackground,
                    Location = new Point(0, 0),
                    Width = Width,
                    Height = 60,
                    SizeMode = PictureBoxSizeMode.StretchImage,
                };
                Controls.Add(pctrlBackground);
                // Must run before the icon label is created, because the icon takes pnlBody.Top as
                // its Y.
                pnlBody.Top = pctrlBackground.Height;
            }

            // 2. Aggiunge immagine a sinistra del body
            icoControl = new Label()
            {
                BackColor = pnlBody.BackColor,
                Image = icon,
                ImageAlign = ContentAlignment.TopCenter,
                Location = new Point(0, pnlBody.Top),
                Size = new Size(ICON_WIDTH, Height - 73),
                Padding = new Padding(0, Math.Min(25, ((Height - 70) / 5)), 0, 0), // Assicura un maggiore spazio tra il top e l'icona (divide in 5 l'altezza complessiva e utilizza il risultato come padding nel caso sia inferiore a 25
            };
            // The icon's size uses the form height at this moment, and Init later resets its
            // height to the final body height. Its top padding is one fifth of (height − 70),
            // capped at 25: height 400 gives 25, height 150 gives 16.
            Controls.Add(icoControl);
        }

        /// <summary>
        /// Aggiunge testo al corpo del messaggio.
        /// Da utilizzarsi per il tipo (MessageType) text.
        /// </summary>
        private void AddLabel(
            string text,
            bool bold = false,
            bool center = false,
            bool justify = true,
            bool blueTitle = false,
            bool addBlueTitleToReport = false)
        {
            // Forwards an empty link list, so ManageLinks creates no links and clears the link
            // area. closeOnLink is always false from this overload.
            AddLabel(
                text: text,
                links: new List<(string LabelName, string LinkAction, int NameCount)>(),
                bold: bold,
                center: center,
                justify: justify,
                blueTitle: blueTitle,
                addBlueTitleToReport: addBlueTitleToReport,
                closeOnLink: false);
        }

        /// <summary>
        /// Aggiunge testo al corpo del messaggio.
        /// </summary>
        /// <param name="text">Il testo del label.</param>
        /// <param name="bold">Se true, il testo sarà visualizzato in grassetto, in caso contrario sarà visualizzato in formato Normale.</param>
        /// <param name="center">Se true, il testo sarà centrato, in caso contrario sarà allineato a sinistra.</param>
        private void AddLabel(
            string text,
            List<(string LabelName, string LinkAction)> links,
            bool bold = false,
            bool center = false,
            bool justify = true,
            bool blueTitle = false,
            bool addBlueTitleToReport = false,
            bool closeOnLink = false)
        {
            // Converts two-field tuples to occurrence 1 of each name. A null list stays null, and
            // ManageLinks then only clears the link area.
            AddLabel(
                text: text,
                links: links?.Select(l => (l.LabelName, l.LinkAction, 1)).ToList(),
                bold: bold,
                center: center,
                justify: justify,
                blueTitle: blueTitle,
                addBlueTitleToReport: addBlueTitleToReport,
                closeOnLink: closeOnLink);
        }

        /// <summary>
        /// Aggiunge testo al corpo del messaggio.
        /// </summary>
        /// <param name="text">Il testo del label.</param>
        /// <param name="links">Lista di tuple (Nome Label, Azione da eseguire al click, Occorrenza del nome nel testo).</param>
        /// <param name="bold">Se true, il testo sarà visualizzato in grassetto, in caso contrario sarà visualizzato in formato Normale.</param>
        /// <param name="center">Se true, il testo sarà centrato, in caso contrario sarà allineato a sinistra.</param>
        /// <param name="justify">Se true, allinea il testo a sinistra e destra.</param>
        /// <param name="blueTitle">Se true, visualizza il testo come titolo su sfondo blu.</param>
        /// <param name="addBlueTitleToReport">Se true, questa label viene aggiunta al report.</param>
        /// <param name="closeOnLink">Se true, la window viene chiusa quando si attiva un link.</param>
        private void AddLabel(
            string text,
            List<(string LabelName, string LinkAction, int NameCount)> links,
            bool bold = false,
            bool center = false,
            bool justify = true,
            bool blueTitle = false,
            bool addBlueTitleToReport = false,
            bool closeOnLink = false)
        {
            // Every branch yields TopLeft, so only center or blueTitle change the alignment below.
            ContentAlignment textAlign = _iconType.Equals(IconType.TIP) ? ContentAlignment.TopLeft : _iconType.Equals(IconType.WIZARD) ? ContentAlignment.TopLeft : ContentAlignment.TopLeft;
            // A LinkLabel is used even without links, so one control type serves plain text and
            // links. Its minimum and maximum widths are both the body width minus the scroll
            // margin minus 5, and both heights are 0, so AutoSize can only grow it downward. Top
            // padding is 10 unless the text is blank, and blue titles also get 10 at the bottom.
            LinkLabel thisControl = new LinkLabel
            {
                Text = text,
                BackColor = blueTitle ? Color.DodgerBlue : pnlBody.BackColor,
                ForeColor = blueTitle ? Color.White : this.ForeColor,
                TextAlign = center || blueTitle ? ContentAlignment.MiddleCenter : textAlign,
                Font = bold || blueTitle ? new Font(Font, FontStyle.Bold) : Font,
                UseCompatibleTextRendering = true,
                Location = new Point(0, _nextControlTop),
                Padding = new Padding(0, string.IsNullOrWhiteSpace(text) ? 0 : CONTROLS_BOTTOM_PADDING, AUTO_SCROLL_MARGIN_WIDTH, blueTitle ? CONTROLS_BOTTOM_PADDING : 0), // Senza setMinMidControlSize influisce sulla giustificazione
                MaximumSize = new Size(width: pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH - 5, 0),
                MinimumSize = new Size(width: pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH - 5, 0),
                AutoSize = true, // Necessario per impostare l'automatic scrolling
            };
            pnlBody.Controls.Add(thisControl);

            // Giustificazione
            if (justify)
            {
                // Justify's return value replaces text. That returned string is what becomes the
                // report key and display name for a blue title below.
                text = thisControl.Justify();
            }

            // Crea i Link
            ManageLinks(thisControl, links, closeOnLink);

            // Aggiunge al report (per Procedure Guidate)
            if (blueTitle & addBlueTitleToReport) _wizardEnqueuedReports[text] = new KeyValuePair<string, string>(text + ":", "WZD_TITLE");

            // Gestisce il padding per l'o.g. successivo
            _nextControlTop += thisControl.Height + CONTROLS_BOTTOM_PADDING;
        }

        /// <summary>
        /// Aggiunge una Label che andrà in autoClose allo scadere delle tempistiche indicate nel parametro 'countDown'.
        /// </summary>
        /// <param name="text">Il testo del label.</param>
        /// <param name="countDown">Tempistiche CountDown indicati in secondi.</param>
        /// <param name="requestedEndCountDownAction">Azione da eseguire allo scadere del timer.</param>
        /// <param name="justify">Se true, allinea il testo a sinistra e destra.</param>
        private void AddTimeoutLabel(
            string text,
            int countDown,
            string requestedEndCountDownAction,
            bool justify = true)
        {
            // Right-aligned label with 30 pixels of top padding, so the countdown sits apart from
            // the boxes above it.
            Label thisControl = new Label()
            {
                BackColor = pnlBody.BackColor,
                Text = text,
                Padding = new Padding(0, 30, 0, 0),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(0, _nextControlTop),
                MaximumSize = new Size(width: pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH, 0),
                MinimumSize = new Size(width: pnlBody.Width - AUTO_SCROLL_MARGIN_WIDTH, 0),
                AutoSize = true, // Necessario per impostare l'automatic scrolling
                UseCompatibleTextRendering = true
            };
            pnlBody.Controls.Add(thisControl);

            // Giustifica
            if(justify) text = thisControl.Justify();

            //Start timer
            try
            {
                // lblCountDown is a single field per form: it is set to the starting seconds here
                // and lowered on each tick.
                lblCountDown = countDown;
                // A Windows Forms timer ticks on the UI thread, so its handler can update the
                // label and close the form directly.
                Timer timer1 = new Timer();

                // Aggiorna il conto alla rovescia ad ogni tick
                timer1.Tick += (sender, e) => lblTextCountDown(thisControl, text, requestedEndCountDownAction);
                timer1.Interval = 1000;
                timer1.Start();

                // Stop timer on formClose
                thisControl.Disposed += (sender, e) =>
                {
                    // The label is disposed with the form, so disposing the label also stops and
                    // disposes its timer.
                    timer1.Dispose();
                };

                // The first caption is shown at once, e.g. "... 10 minuti 0 secondi" for 600,
                // rather than waiting for the first tick.
                thisControl.Text = thisControl.Text + " " + convertSecondsToTimer(countDown);
            }
            catch (Exception)
            {
            }

            // Gestisce il padding per l'o.g. successivo
            _nextControlTop += (thisControl.Height) + 3;
        }


        /// <summary>
        /// Viene richiamata dal tick del timer, effettuando start e conteggio per le label.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="text"></param>
        /// <param name="requestedEndCountDownAction"></param>
        private void lblTextCountDown(Label control, string text, string requestedEndCountDownAction)
        {
            // Decrements before testing, so a start of 600 closes the window on the 600th tick,
            // about 600 seconds in.
            lblCountDown--;

            if (lblCountDown == 0)
            {
                // The action runs before Close, so a SET_POST_ACTION is recorded before the caller
                // reads it after the window closes.
                ExecImmediateAction(requestedEndCountDownAction);
                this.Close();
            }
            else
                control.Text = text + "  " + convertSecondsToTimer(lblCountDown);
        }

        /// <summary>
        /// Viene richiamata dal tick del timer, effettuando il conteggio per il bottone con autoclose.
        /// </summary>
        private void btnTextCountDown(string btnText, string requestedEndCountDownAction, string timerInterval)
        {
            // Same scheme for a custom button. The tick is one second for unit "S" and one minute
            // otherwise, and the caption says "minuti" only for "M". On zero the button's own
            // action runs and the window closes; otherwise the button found by name "btn" plus
            // idBtnCountDown shows the remaining count.
            btnCountDown--;

            if (btnCountDown == 0)
            {
                ExecImmediateAction(requestedEndCountDownAction);
                this.Close();
            }
            else
                pnlCustomButtons.Controls[$"btn{idBtnCountDown}"].Text = btnText + " tra " + btnCountDown.ToString() + (timerInterval.Equals("M") ? " minuti" : " secondi");
        }

        /// <summary>
        /// Converte i secondi in formato hrs:mm:ss:
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        private string convertSecondsToTimer(int seconds)
        {
            // Builds hours, minutes and seconds. Zero hours and zero minutes are omitted, seconds
            // always appear, and the singular is used for exactly 1 hour or 1 minute. Example:
            // 3725 gives "1 ora 2 minuti 5 secondi". Days are not shown: 90000 seconds gives "1
            // ora 0 secondi".
            TimeSpan time = TimeSpan.FromSeconds(seconds);

            return (time.Hours > 0 ? (time.Hours == 1 ? "1 ora " : string.Format("{0} ore ", time.Hours)) : string.Empty) +
                    (time.Minutes > 0 ? (time.Minutes == 1 ? "1 minuto " : string.Format("{0} minuti ", time.Minutes)) : string.Empty) +
                    string.Format("{0} secondi", time.Seconds);
        }

        /// <summary>
        /// Aggiunge un'immagine al corpo del messaggio.
        /// </summary>
        private void AddPictureBox(Image image)
        {
            // Scales the picture to the free width: form width minus icon column minus 40.
            // Example: width 660 and a 600×300 image give a 540-pixel box, ratio 0.9, height 270.
            // Zoom keeps the aspect ratio inside that box, and images narrower than the box are
            // enlarged.
            double containerWidth = this.Width - ICON_WIDTH - LEFT_PADDING;
            double ratio = containerWidth / image.Width;
            double containerHeight = ratio * image.Height;

            PictureBox pctrl = new PictureBox()
            {
                BackColor = pnlBody.BackColor,
                Image = image,
                Location = new Point(0, _nextControlTop),
                Width = (int)containerWidth,
                Height = (int)containerHeight,
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            pnlBody.Controls.Add(pctrl);

            _nextControlTop += pctrl.Height + CONTROLS_BOTTOM_PADDING;
        }

        /// <summary>
        /// Aggiunge un RichTextBox in sola lettura al corpo del messaggio.
        /// </summary>
        /// <param name="text">Il testo contenuto nella RichTextBox.</param>
        /// <param name="indent">Rientra il testo da entrambi i lati di x pixel (default: 15).</param>
        /// <param name="scrollBars">Visualizzazione delle barre di scorrimento.</param>
        /// <param name="controlHeigth">Altezza del controllo (se 0 viene calcolata in base al testo).</param>
        private void AddRichTextBox(
            string text,
            int indent = 15,
            RichTextBoxScrollBars scrollBars = RichTextBoxScrollBars.Vertical,
            int controlHeigth = 0)
        {
            // Takes the form's background colour rather than the body's, so on wizard pages the
            // box stands out against the white body.
            RichTextBox thisControl = new RichTextBox()
            {
                AutoSize = true,
                BackColor = this.BackColor,
                Padding = new Padding(indent, 15, indent, 15),
                Location = new Point(0, _nextControlTop),
                ReadOnly = true, // Read-Only
                BorderStyle = BorderStyle.None,
                WordWrap = true,
                Multiline = true,
                ScrollBars = scrollBars, // ForcedVertical, Vertical.
            };

            // The padding values become the selection's left and right indent, set while the box
            // is still empty.
            thisControl.SelectAll();
            thisControl.SelectionIndent = thisControl.Padding.Left;
            thisControl.SelectionRightIndent = thisControl.Padding.Right;
            thisControl.DeselectAll();

            // Subtracts 25 pixels for the vertical scrollbar.
            thisControl.Width = pnlBody.Width - thisControl.Left - 25; // Remove Vertical ScrollBar Width (padding)
            // Links detected in the text are run as OPEN_URL actions with the link text as the
            // parameter.
            thisControl.LinkClicked += (sender, e) => ExecImmediateAction(requestedAction: $"OPEN_URL={e.LinkText}");

            if (thisControl.ScrollBars == RichTextBoxScrollBars.None)
            {
                // Without scroll bars the wheel scrolls the body instead. AutoScrollPosition reads
                // a negative offset but is set with a positive one, so the Y value is negated and
                // the wheel delta subtracted. Example: offset −200 and a delta of 120 (wheel up)
                // set 80.
                thisControl.MouseWheel += (s, e) =>
                {
                    // Senza barre di scorrimento, la rotellina del mouse scorre il pannello del corpo del messaggio
                    System.Drawing.Point pos = pnlBody.AutoScrollPosition;
                    System.Drawing.Point newpos = new System.Drawing.Point(pos.X, -pos.Y - e.Delta);
                    pnlBody.AutoScrollPosition = newpos;
                };
            }

            pnlBody.Controls.Add(thisControl);

            // Rtf:
            if (text.StartsWith("{"))
            {
                thisControl.Rtf = text;
            }
            // Text:
            else
            {
                thisControl.Text = text;
            }

            // The RichTextBox control may resize itself by adding an extra blank line when there is text on the last line in the control,
            // so use the MeasureText method to calculate the label size to fit any text we put into it.
            Size measuredSize = TextRenderer.MeasureText(thisControl.Text, thisControl.Font, thisControl.Size, TextFormatFlags.WordBreak);
            // A positive controlHeigth wins. Otherwise the height is the measured height of the
            // box's plain text (for RTF, the text after loading) plus 15 pixels above and below.
            thisControl.Height = controlHeigth > 0 ? controlHeigth : measuredSize.Height + thisControl.Padding.Top + thisControl.Padding.Bottom;

            // Gestione il padding per l'o.g. successivo
            _nextControlTop += thisControl.Height + CONTROLS_BOTTOM_PADDING;
        }

        /// <summary>
        /// Aggiunge la checkbox per nascondere questo messaggio in futuri avvii di Millewin (eventualmente)
        /// </summary>
        /// <param name="mwOptionName">Nome dell'opzione MW da settare a 'true' se scelto dall'utente</param>
        private void AddCheckBoxToHideThisMessage(string mwOptionName)
        {
            // A blank name leaves the row hidden and the option name empty.
            if (!string.IsNullOrWhiteSpace(mwOptionName))
            {
                pnlHideThisMessage.Visible = true;
                // Centres the box and shifts it 10 pixels right: width 660 with a 125-pixel box
                // gives (660 − 125) / 2 + 10 = 277.
                chkHideThisMessage.Left = (this.Width - chkHideThisMessage.Width) / 2 + CONTROLS_BOTTOM_PADDING;
                _mwOptionHideThisMessage = mwOptionName;
            }
        }

        /// <summary>
        /// Aggiunge le frecce di avanzamento del wizard nel pnlBody.
        /// </summary>
        private void AddPageAdvancement()
        {
            // Centres a row with 50 pixels per page: a 560-pixel body with 8 pages starts at 80.
            // Pages before the current one show page_done, the current one page_N, and later ones
            // page_N_todo, all loaded by resource name. Example: page 3 of 5 shows done, done,
            // page_3, page_4_todo, page_5_todo.
            int left = (pnlBody.Width - 50 * _pageCount) / 2;

            // Pagine precedenti quella corrente SETTATE
            for (int i = 0; i < _pageIndex - 1; i++)
            {
                Bitmap img = Properties.Resources.page_done;
                PictureBox pctrl = new PictureBox()
                {
                    BackColor = pnlBody.BackColor,
                    Image = img,
                    Location = new Point(left, _nextControlTop),
                    Width = img.Width,
                    Height = img.Height,
                    SizeMode = PictureBoxSizeMode.Normal,
                };
                pnlBody.Controls.Add(pctrl);

                left += img.Width;
            }

            // Pagina corrente
            Image currentImage = (Image)Properties.Resources.ResourceManager.GetObject($"page_{_pageIndex}");
            PictureBox currentPage = new PictureBox()
            {
                BackColor = pnlBody.BackColor,
                Image = currentImage,
                Location = new Point(left, _nextControlTop),
                Width = currentImage.Width,
                Height = currentImage.Height,
                SizeMode = PictureBoxSizeMode.Normal,
            };
            pnlBody.Controls.Add(currentPage);

            left += currentImage.Width;

            // Pagine successive
            for (int i = _pageIndex; i < _pageCount; i++)
            {
                Image img = (Image)Properties.Resources.ResourceManager.GetObject($"page_{(i + 1)}_todo");
                PictureBox pctrl = new PictureBox()
                {
                    BackColor = pnlBody.BackColor,
                    Image = img,
                    Location = new Point(left, _nextControlTop),
                    Width = img.Width,
                    Height = img.Height,
                    SizeMode = PictureBoxSizeMode.Normal,
                };
                pnlBody.Controls.Add(pctrl);

                left += img.Width;
            }

            // Advances a fixed 35 pixels whatever the image heights.
            _nextControlTop += 35;
        }

        /// <summary>
        /// Aggiunge una TextBox associata a un'azione del wizard.
        /// </summary>
        private void AddTextBox(
            WizardAction actionType, string optionName, string label,
            string defaultValue = "", bool showLabel = true, bool labelBold = false,
            CharacterCasing characterCasing = CharacterCasing.Normal, bool readOnly = false, bool isRequired = false, bool usePasswordChar = false,
            bool execActionIfFieldEmpty = false,
            List<(string LabelName, string LinkAction, int NameCount)> links = null,
            Action<Control, string> OnTextChanged = null, Action<Control, string> OnLostFocus = null,
            WizardFieldRequirement[] fieldRequirements = null)
        {
            // The key becomes the control's Name, which is how GetControl and AddCredentialsForm
            // find controls later.
            string actionKey = GetWizardActionKey(actionType, optionName);

            int nextControlLeft = 0;

            // 1. Aggiunge label
            if (showLabel)
            {
                // The label is fixed at 200 pixels and right-aligned, so every input with a label
                // starts at X 210 and the fields line up in one column.
                LinkLabel thisLabelControl = new LinkLabel()
                {
                    BackColor = pnlBody.BackColor,
                    Text = label + ":",
                    Font = labelBold ? new Font(Font, FontStyle.Bold) : Font,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(0, _nextControlTop),
                    Padding = new Padding(0, 0, 0, 0),
                    MinimumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    MaximumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    AutoSize = true, // Necessario per impostare l'automatic scrolling
                };
                pnlBody.Controls.Add(thisLabelControl);

                nextControlLeft = thisLabelControl.Left + thisLabelControl.Width + CONTROLS_BOTTOM_PADDING;

                // Crea i Link
                ManageLinks(thisLabelControl, links, false);
            }

            // 2. Verifica le WizardFieldRequirement
            List<string> tagList = new List<string>();
            // The required tag drops a trailing " (obbligatorio)" from the label, so "Nome
            // (obbligatorio)" gives "REQUIRED_FIELD: Nome", and that name is listed when the field
            // is empty. The test uses Contains but cuts from the end, so the marker has to end the
            // label.
            if (isRequired)
                tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {(label.Contains(" (obbligatorio)") ? label.Substring(0, label.Length - " (obbligatorio)".Length) : label)}");
            // Each extra requirement becomes "NAME: label" with the full label;
            // GetFieldRequirement removes the marker later when the name is shown.
            if (fieldRequirements != null) fieldRequirements.ToList().ForEach(c => tagList.Add($"{c}: {label}"));

            // 3. Aggiunge il controllo
            TextBox thisControl = new TextBox()
            {
                Name = actionKey,
                Location = new Point(nextControlLeft, _nextControlTop),
                Width = usePasswordChar ? 125 : 250,
                PasswordChar = usePasswordChar ? '*' : '\0',
                Tag = tagList,
                BackColor = readOnly ? Color.LightGray : (isRequired ? Color.Aquamarine : Color.White),
                CharacterCasing = characterCasing,
                ReadOnly = readOnly,
                TabIndex = readOnly ? 999 : _nextControlTab++, // I controlli in sola lettura vengono esclusi dalla tabulazione
                TabStop = !readOnly,
            };
            // The tag list stored in Tag is what VerifyFieldRequirements scans. The colour marks
            // the field: grey for read-only, aquamarine for required, white otherwise.
            TextBox thisTextBoxControl = thisControl;

            // 3a. Aggiunge eventuale checkBox per la visualizzazione della password in chiaro
            if (usePasswordChar)
            {
                // The show-characters box takes the next tab index and only toggles this field's
                // mask.
                CheckBox chk = new CheckBox()
                {
                    TabIndex = _nextControlTab++,
                    Location = new Point(thisTextBoxControl.Left + thisTextBoxControl.Width + CONTROLS_BOTTOM_PADDING, _nextControlTop),
                    Text = "mostra caratteri",
                    AutoSize = true
                };
                chk.CheckedChanged += (sender, e) =>
                {
                    thisTextBoxControl.PasswordChar = chk.Checked ? '\0' : '*';
                };
                pnlBody.Controls.Add(chk);
            }

            // Aggiunge eventuale testo enqueued
            _wizardEnqueuedActions.TryGetValue(actionKey, out string lastEnqueuedValue);
            // A non-blank value already stored under this key, from an earlier visit to the page,
            // wins over the default; this is how answers survive Previous and Next.
            string valueToUse = !string.IsNullOrWhiteSpace(lastEnqueuedValue) ? lastEnqueuedValue : defaultValue;
            // Set before the TextChanged handler is attached, so it does not fire that handler.
            thisTextBoxControl.Text = valueToUse;

            // 3b. Azione default: impostazione eventuale azione al setup della action
            AddOrUpdateWizardAction(actionType, optionName, thisTextBoxControl.Text, label, thisTextBoxControl.Text, execActionIfFieldEmpty);

            // Runs the caller's LostFocus callback once with the starting text, so callers see it
            // even if the field never gets focus.
            OnLostFocus?.Invoke(thisTextBoxControl, thisTextBoxControl.Text);

            // Leaving the field stores the value again and reruns the callback; callers such as
            // the fiscal code field rely on this order, storing first and then calling back.
            thisTextBoxControl.LostFocus += (sender, e) =>
            {
                AddOrUpdateWizardAction(actionType, optionName, thisTextBoxControl.Text, label, thisTextBoxControl.Text, execActionIfFieldEmpty);
                OnLostFocus?.Invoke(thisTextBoxControl, thisTextBoxControl.Text);
            };

            // Stores on every change, so the shared dictionaries are current even when Next is
            // clicked without leaving the field.
            thisTextBoxControl.TextChanged += (sender, e) =>
            {
                AddOrUpdateWizardAction(actionType, optionName, thisTextBoxControl.Text, label, thisTextBoxControl.Text, execActionIfFieldEmpty);
                OnTextChanged?.Invoke(thisTextBoxControl, thisTextBoxControl.Text);
            };

            // 3d. Rimuove tutte le eventuali azioni quando il controllo viene disabilitato
            thisTextBoxControl.EnabledChanged += (sender, e) =>
            {
                // Disabling removes the action and marks its summary row ACTION_DISABLED; enabling
                // stores the current text again. The first wizard page uses this to drop fields
                // that do not apply to the chosen user type.
                if (thisTextBoxControl.Enabled)
                {
                    AddOrUpdateWizardAction(actionType, optionName, thisTextBoxControl.Text, label, thisTextBoxControl.Text, execActionIfFieldEmpty);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };

            // 3e. Aggiunge control al form
            pnlBody.Controls.Add(thisTextBoxControl);

            // Gestisce il padding per l'o.g. successivo
            _nextControlTop += thisControl.Height + CONTROLS_BOTTOM_PADDING;
        }

        private void AddCheckBox(
            WizardAction actionType, string optionName, string label, bool defaultValue = false,
            string optionValueIfChecked = null, string optionValueIfNotChecked = null,
            bool showLabel = true, bool bold = false, bool indent = false,
            bool execActionIfUnchecked = true,
            Action<Control, bool> OnCheckedChanged = null)
        {
            // The key is also the checkbox Name, which the select-all boxes match by prefix.
            string actionKey = GetWizardActionKey(actionType, optionName);

            // 1. Aggiunge il controllo
            CheckBox thisControl = new CheckBox()
            {
                Name = actionKey,
                BackColor = pnlBody.BackColor,
                Font = bold ? new Font(Font, FontStyle.Bold) : Font,
                Location = new Point(indent ? 25 : 5, _nextControlTop),
                Width = 24,
                Text = showLabel ? "   " + label : string.Empty,
                AutoSize = true,
                TabIndex = _nextControlTab++
            };

            // Aggiunge eventuale valore enqueued
            _wizardEnqueuedActions.TryGetValue(actionKey, out string lastEnqueuedValue);
            // Restores the state: blank means the default. A stored value equal to one of the
            // custom checked or unchecked strings decides by comparison; otherwise the value must
            // be "True" or "False" for bool.Parse. Example: with custom values "0" checked and "1"
            // unchecked, a stored "0" gives checked. Any other stored text throws FormatException.
            bool valueToUse = string.IsNullOrWhiteSpace(lastEnqueuedValue) ? defaultValue :
                (lastEnqueuedValue.Equals(optionValueIfChecked) || lastEnqueuedValue.Equals(optionValueIfNotChecked)) ?
                lastEnqueuedValue.Equals(optionValueIfChecked) : bool.Parse(lastEnqueuedValue);
            // Set before CheckedChanged is attached, so it does not fire the handler.
            thisControl.Checked = valueToUse;

            // 2. Azione default: impostazione eventuale azione al setup della action
            string valueToUseByWizardAction = !thisControl.Checked ? optionValueIfNotChecked ?? thisControl.Checked.ToString() : optionValueIfChecked ?? thisControl.Checked.ToString();
            // Association boxes pass false, so an unchecked box leaves no key. The default true
            // keeps even a "False" value stored.
            AddOrUpdateWizardAction(actionType, optionName, valueToUseByWizardAction, label, thisControl.Checked.ToString(), execActionIfUnchecked);

            // The callback runs once with the restored state. For the select-all boxes this
            // happens before their group is added, so it changes nothing at build time.
            OnCheckedChanged?.Invoke(thisControl, thisControl.Checked);
            thisControl.CheckedChanged += (sender, e) =>
            {
                string value = !thisControl.Checked ? optionValueIfNotChecked ?? thisControl.Checked.ToString() : optionValueIfChecked ?? thisControl.Checked.ToString();
                AddOrUpdateWizardAction(actionType, optionName, value, label, thisControl.Checked.ToString(), execActionIfUnchecked);

                OnCheckedChanged?.Invoke(thisControl, thisControl.Checked);
            };

            // 3b. Rimuove tutte le eventuali azioni quando il controllo viene disabilitato
            thisControl.EnabledChanged += (sender, e) =>
            {
                // Disabling removes the action and marks the summary row; enabling restores it
                // with the current state's value.
                if (thisControl.Enabled)
                {
                    string value = !thisControl.Checked ? optionValueIfNotChecked ?? thisControl.Checked.ToString() : optionValueIfChecked ?? thisControl.Checked.ToString();
                    AddOrUpdateWizardAction(actionType, optionName, value, label, thisControl.Checked.ToString(), execActionIfUnchecked);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };

            // 3c. Aggiunge control al form
            pnlBody.Controls.Add(thisControl);

            // Gestisce il padding per l'o.g. successivo
            _nextControlTop += thisControl.Height + CONTROLS_BOTTOM_PADDING;
        }

        private void AddComboBox(
            WizardAction actionType, string optionName, string label,
            Dictionary<string, string> optionValues, string defaultValue = "",
            bool showLabel = true, bool bold = false,
            bool execActionIfFieldEmpty = false, bool isRequired = false,
            Action<Control, string> OnSelectedIndexChanged = null,
            int width = 250)
        {
            string actionKey = GetWizardActionKey(actionType, optionName);

            int nextControlLeft = 0;

            // 1. Aggiunge label
            if (showLabel)
            {
                Label thisLabelControl = new Label()
                {
                    BackColor = pnlBody.BackColor,
                    Text = label + ":",
                    Font = bold ? new Font(Font, FontStyle.Bold) : Font,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(0, _nextControlTop),
                    Padding = new Padding(0, 0, 0, 0),
                    MinimumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    MaximumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    AutoSize = true, // Necessario per impostare l'automatic scrolling
                };
                pnlBody.Controls.Add(thisLabelControl);

                nextControlLeft = thisLabelControl.Left + thisLabelControl.Width + CONTROLS_BOTTOM_PADDING;
            }

            // 2. Aggiunge il controllo
            ComboBox thisControl = new ComboBox()
            {
                Name = actionKey,
                Location = new Point(nextControlLeft, _nextControlTop),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = width,
                DrawMode = isRequired ? DrawMode.OwnerDrawFixed : DrawMode.Normal,
                BackColor = isRequired ? Color.Aquamarine : pnlBody.BackColor,
                TabIndex = _nextControlTab++
            };
            // Items show the dictionary keys, and the matching values are what gets stored.
            foreach (string option in optionValues.Keys)
            {
                thisControl.Items.Add(option);
            }

            // Aggiunge eventuale valore enqueued (cerca il valore della list dal valore salvato nell'azione ...)
            _wizardEnqueuedActions.TryGetValue(actionKey, out string lastEnqueuedValue);

            // Picks the starting index: a stored value is searched among the values; otherwise the
            // default is searched first among values, then among keys; otherwise 0. A stored value
            // not in the list gives −1, which the next line turns into 0. Example: the contract
            // default "Medico di Continuità Assistenziale" is a key, giving index 2.
            int indexToUse = !string.IsNullOrWhiteSpace(lastEnqueuedValue) ? optionValues.Values.ToList().IndexOf(lastEnqueuedValue) : optionValues.Values.ToList().Contains(defaultValue) ? optionValues.Values.ToList().IndexOf(defaultValue) : optionValues.Keys.ToList().Contains(defaultValue) ? optionValues.Keys.ToList().IndexOf(defaultValue) : 0;
            thisControl.SelectedIndex = indexToUse < 0 ? 0 : indexToUse;

            // 3a. Azione default: impostazione eventuale azione al setup della action
            AddOrUpdateWizardAction(actionType, optionName, optionValues.ElementAt(thisControl.SelectedIndex).Value, label, optionValues.ElementAt(thisControl.SelectedIndex).Key, execActionIfFieldEmpty);
            // ElementAt uses the same enumeration of the dictionary as the loop that filled Items,
            // so an index picks the matching key and value. The callback gets the display key, not
            // the stored value.
            OnSelectedIndexChanged?.Invoke(thisControl, optionValues.ElementAt(thisControl.SelectedIndex).Key);

            // The null check skips events fired while no item is selected.
            thisControl.SelectedIndexChanged += (sender, e) =>
            {
                if (thisControl.SelectedItem != null)
                {
                    AddOrUpdateWizardAction(actionType, optionName, optionValues.ElementAt(thisControl.SelectedIndex).Value, label, optionValues.ElementAt(thisControl.SelectedIndex).Key, execActionIfFieldEmpty);
                    OnSelectedIndexChanged?.Invoke(thisControl, optionValues.ElementAt(thisControl.SelectedIndex).Key);
                }
            };

            // 3b. Rimuove tutte le eventuali azioni quando il controllo viene disabilitato
            thisControl.EnabledChanged += (sender, e) =>
            {
                if (thisControl.Enabled)
                {
                    AddOrUpdateWizardAction(actionType, optionName, optionValues.ElementAt(thisControl.SelectedIndex).Value, label, optionValues.ElementAt(thisControl.SelectedIndex).Key, execActionIfFieldEmpty);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };

            // 3c. Aggiunge control al form
            pnlBody.Controls.Add(thisControl);

            // 3d. Disegna il testo delle righe (per le combo obbligatorie, disegnate in modalità OwnerDraw)
            thisControl.DrawItem += (sender, e) =>
            {
                // Draws items only for required combos, which use OwnerDrawFixed so the aquamarine
                // background shows. Selected rows use the system highlight text brush; other rows
                // get a new brush, which is disposed after drawing.
                int index = e.Index >= 0 ? e.Index : -1;
                Brush brush = (e.State & DrawItemState.Selected) > 0 ?
                    SystemBrushes.HighlightText : new SolidBrush(thisControl.ForeColor);
                e.DrawBackground();
                if (index != -1)
                {
                    e.Graphics.DrawString(thisControl.Items[index].ToString(), e.Font, brush, e.Bounds, StringFormat.GenericDefault);
                }
                e.DrawFocusRectangle();
                if (brush != SystemBrushes.HighlightText) brush.Dispose();
            };

            // Gestisce il padding per l'o.g. successivo
            _nextControlTop += thisControl.Height + CONTROLS_BOTTOM_PADDING;
        }

        private void AddDateTimePicker(
            WizardAction actionType, string optionName, string label, DateTime defaultValue = default(DateTime),
            bool showLabel = true, bool bold = false,
            bool execActionIfFieldEmpty = false, bool isRequired = false,
            Action<Control, string> OnValueChanged = null)
        {
            string actionKey = GetWizardActionKey(actionType, optionName);

            int nextControlLeft = 0;

            // 1. Aggiunge label
            if (showLabel)
            {
                Label thisLabelControl = new Label()
                {
                    BackColor = pnlBody.BackColor,
                    Text = label + ":",
                    Font = bold ? new Font(Font, FontStyle.Bold) : Font,
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(0, _nextControlTop),
                    Padding = new Padding(0, 0, 0, 0),
                    MinimumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    MaximumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    AutoSize = true, // Necessario per impostare l'automatic scrolling
                };
                pnlBody.Controls.Add(thisLabelControl);

                nextControlLeft = thisLabelControl.Left + thisLabelControl.Width + CONTROLS_BOTTOM_PADDING;
            }

            // 2. Verifica le WizardFieldRequirement
            List<string> tagList = new List<string>();
            if (isRequired)
                tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {(label.Contains(" (obbligatorio)") ? label.Substring(0, label.Length - " (obbligatorio)".Length) : label)}");

            // 3. Aggiunge il controllo
            DateTimePicker thisControl = new DateTimePicker()
            {
                Name = actionKey,
                Location = new Point(nextControlLeft, _nextControlTop),
                Width = 130,
                BackColor = isRequired ? Color.Aquamarine : pnlBody.BackColor,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd-MM-yyyy",
                ShowCheckBox = true,
                Checked = false,
                Tag = tagList,
                TabIndex = _nextControlTab++
            };

            // Aggiunge eventuale valore enqueued
            string valueToUseByWizardAction = string.Empty;
            _wizardEnqueuedActions.TryGetValue(actionKey, out string lastEnqueuedValue);
            // A stored value is parsed with DateTime.TryParse in the current culture; values are
            // stored in year-month-day form. Otherwise the default is used if it is not earlier
            // than the picker's minimum, else the minimum. Only a value other than the minimum
            // ticks the checkbox, so the default(DateTime) default leaves the picker unticked.
            DateTime valueToUse = DateTime.TryParse(lastEnqueuedValue, out DateTime tryLastEnqueuedValue) ? tryLastEnqueuedValue : (defaultValue >= DateTimePicker.MinDateTime) ? defaultValue : DateTimePicker.MinDateTime;
            if(valueToUse != DateTimePicker.MinDateTime)
            {
                thisControl.Value = valueToUse;
                thisControl.Checked = true;
            }

            // Gestisce le visualizzazioni e i valori
            thisControl.CustomFormat = thisControl.Checked ? "dd-MM-yyyy" : " ";
            valueToUseByWizardAction = thisControl.Checked ? thisControl.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;

            // 3a. Azione default: impostazione eventuale azione al setup della action
            AddOrUpdateWizardAction(actionType, optionName, valueToUseByWizardAction, label, valueToUseByWizardAction, execActionIfFieldEmpty);
            OnValueChanged?.Invoke(thisControl, valueToUseByWizardAction);

            // The handler rebuilds the display format and stored value, so ticking or unticking
            // the box is reflected in both.
            thisControl.ValueChanged += (sender, e) =>
            {
                // Gestisce le visualizzazioni e i valori
                thisControl.CustomFormat = thisControl.Checked ? "dd-MM-yyyy" : " ";
                string value = thisControl.Checked ? thisControl.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;

                AddOrUpdateWizardAction(actionType, optionName, value, label, value, execActionIfFieldEmpty);
                OnValueChanged?.Invoke(thisControl, value);
            };

            // 3b. Rimuove tutte le eventuali azioni quando il controllo viene disabilitato
            thisControl.EnabledChanged += (sender, e) =>
            {
                if (thisControl.Enabled)
                {
                    AddOrUpdateWizardAction(actionType, optionName, thisControl.Value.ToString(CultureInfo.InvariantCulture), label, thisControl.Value.ToString(CultureInfo.InvariantCulture), execActionIfFieldEmpty);
                }
                else
                {
                    RemoveWizardAction(actionType, optionName);
                }
            };

            // 3c. Aggiunge control al form
            pnlBody.Controls.Add(thisControl);


            // Gestisce il padding per l'o.g. successivo
            _nextControlTop += thisControl.Height + CONTROLS_BOTTOM_PADDING;
        }

        private void AddCredentialsForm(
            WizardAction actionType, string userCf, string idCredenziali,
            bool isRequired, bool isPinRequired, bool confirmPassword,
            bool execActionIfFieldEmpty = false,
            string labelForUsername = "Nome utente", string labelForPassword = "Password", string labelForPin = "Pin",
            WizardFieldRequirement[] fieldRequirementsForUsername = null,
            WizardFieldRequirement[] fieldRequirementsForPassword = null,
            WizardFieldRequirement[] fieldRequirementsForPin = null)
        {
            // One action covers the whole credentials block, and its option name is the user's
            // fiscal code, '#', and the credential id.
            string optionName = $"{userCf}#{idCredenziali}";
            string actionKey = GetWizardActionKey(actionType, optionName);

            // Fields appear in this order: username, password, repeat password when confirming,
            // then PIN and repeat PIN when a PIN is asked for. A field's index in this list is the
            // position of its value in the stored joined value.
            List<string> fieldNames = new List<string>() { "Nome utente", "Password" };
            if (confirmPassword) fieldNames.Add("Ripeti password");
            if (isPinRequired)
            {
                fieldNames.Add("Pin");
                if (confirmPassword) fieldNames.Add("Ripeti pin");
            }

            List<string> fieldLabels = new List<string>() { labelForUsername, labelForPassword };

            // Restituisce il testo del campo indicato
            string GetFieldText(string field) => pnlBody.Controls.Find($"{actionKey}#{field}", false).SingleOrDefault()?.Text;

            // Each field gets its own label and text box on a new row, all named actionKey#field
            // so GetFieldText can find them.
            foreach (string fieldName in fieldNames)
            {
                // The username, password and PIN fields use the caller's labels; the repeat fields
                // keep their internal names as labels.
                string label = fieldName.Equals("Nome utente") ? labelForUsername : fieldName.Equals("Password") ? labelForPassword : fieldName.Equals("Pin") ? labelForPin : fieldName;

                // 1. Aggiunge label
                Label thisLabelControl = new Label()
                {
                    BackColor = pnlBody.BackColor,
                    Text = label + (isRequired ? " (obbligatorio)" : string.Empty) + ":",
                    TextAlign = ContentAlignment.MiddleRight,
                    Location = new Point(0, _nextControlTop),
                    Padding = new Padding(0, 0, 0, 0),
                    MinimumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    MaximumSize = new Size(200, 0), // Senza setMinMidControlSize influisce sulla giustificazione
                    AutoSize = true, // Necessario per impostare l'automatic scrolling
                };

                // 2. Verifica le WizardFieldRequirement
                bool usePasswordChar = new List<string>() { "Password", "Pin", "Ripeti password", "Ripeti pin" }.Contains(fieldName);
                // A required tag names the field and the credential id. When confirming, password
                // and repeat password share a CONFIRM_PASSWORD tag with the id, and PIN and repeat
                // PIN a CONFIRM_PIN tag; VerifyFieldRequirements compares fields whose tag text is
                // identical.
                List<string> tagList = new List<string>();
                if (isRequired) tagList.Add($"{WizardFieldRequirement.REQUIRED_FIELD}: {fieldName} {idCredenziali}");
                if (confirmPassword && new List<string>() { "Password", "Ripeti password" }.Contains(fieldName)) tagList.Add($"{WizardFieldRequirement.CONFIRM_PASSWORD}: {idCredenziali}");
                if (confirmPassword && new List<string>() { "Pin", "Ripeti pin" }.Contains(fieldName)) tagList.Add($"{WizardFieldRequirement.CONFIRM_PIN}: {idCredenziali}");
                if (fieldName.Equals("Nome utente") && fieldRequirementsForUsername != null) fieldRequirementsForUsername.ToList().ForEach(c => tagList.Add($"{c}: Nome utente"));
                if (fieldName.Equals("Password") && fieldRequirementsForPassword != null) fieldRequirementsForPassword.ToList().ForEach(c => tagList.Add($"{c}: Password"));
                if (fieldName.Equals("Pin") && fieldRequirementsForPin != null) fieldRequirementsForPin.ToList().ForEach(c => tagList.Add($"{c}: Pin"));

                // 3. Aggiunge il controllo
                TextBox thisTextBoxControl = new TextBox()
                {
                    Name = $"{actionKey}#{fieldName}",
                    Tag = tagList,
                    Location = new Point(thisLabelControl.Width + CONTROLS_BOTTOM_PADDING, _nextControlTop),
                    Width = usePasswordChar ? 125 : 250,
                    PasswordChar = usePasswordChar ? '*' : '\0',
                    BackColor = isRequired ? Color.Aquamarine : Color.White,
                    TabIndex = _nextControlTab++
                };

                // 3a. Aggiunge eventuale checkBox per la visualizzazione della password in chiaro
                if (new List<string>() { "Password", "Pin" }.Contains(fieldName))
                {
                    // When the field has a CONFIRM tag, the box unmasks every text box on the page
                    // with that requirement type, not only this block's pair; otherwise it unmasks
                    // only this field.
                    CheckBox chk = new CheckBox()
                    {
                        TabIndex = _nextControlTab++,
                        Location = new Point(thisTextBoxControl.Left + thisTextBoxControl.Width + CONTROLS_BOTTOM_PADDING, _nextControlTop),
                        Text = "mostra caratteri",
                        AutoSize = true
                    };
                    chk.CheckedChanged += (sender, e) =>
                    {
                        KeyValuePair<WizardFieldRequirement, string> tag = GetFirstFieldRequirement(thisTextBoxControl, "CONFIRM");
                        if (!tag.Equals(default(KeyValuePair<WizardFieldRequirement, string>)))
                        {
                            List<TextBox> ctrls = GetControlsWithFieldRequirement<TextBox>(tag.Key);
                            ctrls.ForEach(c => c.PasswordChar = chk.Checked ? '\0' : '*');
                        }
                        else
                        {
                            thisTextBoxControl.PasswordChar = chk.Checked ? '\0' : '*';
                        }
                    };
                    pnlBody.Controls.Add(chk);
                }
                else if (new List<string>() { "Ripeti password", "Ripeti pin" }.Contains(fieldName))
                {
                    // Repeat fields get no checkbox but skip one tab index, in place of the
                    // checkbox the other rows take.
                    _nextControlTab++;
                }

                // Aggiunge eventuale testo enqueued
                _wizardEnqueuedActions.TryGetValue(actionKey, out string lastEnqueuedValue);
                // Splits the stored block value on '§' and takes this field's position. A null
                // stored value leaves the box empty, and a stored value with fewer parts than
                // fields throws.
                thisTextBoxControl.Text = lastEnqueuedValue?.Split(IMMEDIATE_ACTION_VALUES_SEPARATOR)[fieldNames.IndexOf(fieldName)];

                // 3b. Non setta alcuna azione di default: in quanto se il contenuto di un campo è vuoto, l'azione non viene considerata
                // (la verifica viene effettuata in AddOrUpdateWizardAction)

                // 3c. Aggiunge azione in caso di scelta via LostFocus (sarebbe meglio il TextChanged, ma la compilazione via tastiera richiederebbe TROPPI caratteri digitati)
                thisTextBoxControl.LostFocus += (sender, e) =>
                {
                    // Stores only when leaving a non-blank field. It then re-reads every field of
                    // the block by name, trims each and joins them, so one action always holds the
                    // whole block. An all-blank join becomes empty, which removes the action
                    // unless execActionIfFieldEmpty. The summary shows the username followed by
                    // stars for each secret, e.g. "u1 - ******** - ********", without the repeat
                    // fields.
                    if (!string.IsNullOrWhiteSpace(thisTextBoxControl.Text))
                    {
                        string value = string.Join(ENQUEUED_ACTION_VALUES_SEPARATOR, fieldNames.Select(fn => GetFieldText(fn)?.Trim()));
                        if (string.IsNullOrWhiteSpace(value.Replace(ENQUEUED_ACTION_VALUES_SEPARATOR, string.Empty))) value = string.Empty;
                        string valueToShow = string.Join(ENQUEUED_ACTION_VALUES_SEPARATOR, fieldNames.Where(fn => !fn.StartsWith("Ripeti ")).Select(fn => fn.Equals("Nome utente") ? GetFieldText(fn)?.Trim() : "********"));

                        AddOrUpdateWizardAction(actionType, optionName, value, $"Credenziali {idCredenziali}", valueToShow.Replace(ENQUEUED_ACTION_VALUES_SEPARATOR, " - "), execActionIfFieldEmpty);
                    }
                };

                // 3d. Aggiunge controls al form
                pnlBody.Controls.Add(thisLabelControl);
                // Label and text box are added after the box is fully set up; the box's height
                // sets the row step.
                pnlBody.Controls.Add(thisTextBoxControl);

                // Gestisce il padding per l'o.g. successivo
                _nextControlTop += thisTextBoxControl.Height + CONTROLS_BOTTOM_PADDING;
            }

            // 4. Aggiunge l'azione di default con i valori eventualmente già presenti (una sola azione per tutti i campi delle credenziali)
            string initialValue = string.Join(ENQUEUED_ACTION_VALUES_SEPARATOR, fieldNames.Select(fn => GetFieldText(fn)?.Trim()));
            // After all rows exist, the block's starting value is stored once, built the same way
            // as in the LostFocus handler. Three empty fields give "§§", which the blank test
            // turns into "".
            if (string.IsNullOrWhiteSpace(initialValue.Replace(ENQUEUED_ACTION_VALUES_SEPARATOR, string.Empty))) initialValue = string.Empty;

            string initialValueToShow = string.Join(ENQUEUED_ACTION_VALUES_SEPARATOR, fieldNames.Where(fn => !fn.StartsWith("Ripeti ")).Select(fn => fn.Equals("Nome utente") ? GetFieldText(fn)?.Trim() : "********"));
            // The summary name is "Credenziali" plus the credential id, so each block has one row
            // in the summary.
            AddOrUpdateWizardAction(actionType, optionName, initialValue, $"Credenziali {idCredenziali}", initialValueToShow.Replace(ENQUEUED_ACTION_VALUES_SEPARATOR, " - "), execActionIfFieldEmpty);
        }

        private void AddWizardReport(bool showEmptyFields, bool showUncheckedFields, bool showDontExecFields, string textForDontExecFields = "")
        {
            // Builds RTF whose colour entry 1 is blue, so headings come out bold and blue and
            // entries indented by three spaces.
            StringBuilder sb = new StringBuilder("{\\rtf1\\ansi{\\colortbl;\\red0\\green0\\blue255;}");
            // In the filter | binds tighter than &&, so an entry is listed when all of these hold:
            // its value is non-blank or showEmptyFields is set; the value is not "false" or
            // showUncheckedFields is set; the value does not start with WZD_DONTEXEC or
            // showDontExecFields is set; the value is not ACTION_DISABLED. Entries come out in
            // the order their keys were first added to _wizardEnqueuedReports across all pages.
            foreach (KeyValuePair<string, string> report in _wizardEnqueuedReports.Values.Where(r => !string.IsNullOrWhiteSpace(r.Value) | showEmptyFields && !r.Value.Equals("false", StringComparison.InvariantCultureIgnoreCase) | showUncheckedFields && !r.Value.StartsWith("WZD_DONTEXEC", StringComparison.InvariantCultureIgnoreCase) | showDontExecFields && !r.Value.Equals("ACTION_DISABLED")))
            {
                // A WZD_TITLE entry starts a section. If the text so far ends with a heading line
                // and nothing under it, "Dati non presenti" is written first, so an empty section
                // is labelled before the next heading.
                if (report.Value?.Equals("WZD_TITLE") ?? false)
                {
                    if (sb.ToString().Trim().EndsWith(@": \cf0\b0\line"))
                    {
                        sb.Append(@"   Dati non presenti\line");
                    }
                    sb.Append(@"\line").Append(@"\b\cf1 " + report.Key + @" \cf0\b0\line");
                }
                else
                {
                    // "True" values print only the name, with any " = True" removed. Other values
                    // print a bold name, "=" and the value, with "False" shown as NO,
                    // WZD_DONTEXEC_EMPTY replaced by the given text, and WZD_DONTEXEC_FALSE by
                    // "False " plus that text.
                    if (report.Value.Equals("True"))
                    {
                        sb.Append(("   " + report.Key + @"\line").Replace(" = True", string.Empty));
                    }
                    else
                    {
                        sb.Append(("   " + @"\b " + report.Key + @" \b0 = " + report.Value.Replace("False", "NO") + @"\line").Replace("WZD_DONTEXEC_EMPTY", textForDontExecFields).Replace("WZD_DONTEXEC_FALSE", "False " + textForDontExecFields));
                    }
                }
            }

            // No scroll bars: the wheel scrolls the body, and the box height is measured from the
            // text.
            AddRichTextBox(sb.ToString(), indent: 25, scrollBars: RichTextBoxScrollBars.None);
        }

        private void AddWizardButtons()
        {
            // Disabilito i bottoni precedenti
            pnlOkButton.Visible = false;
            // Only the wizard button row stays visible, so OK and custom buttons cannot show on a
            // wizard page.
            pnlCustomButtons.Visible = false;

            // Mostra la seconda macrozona di bottoni
            pnlWizardButtons.Visible = true;
            // Next and Previous come after all fields in tab order, with Next first.
            btnNext.TabIndex = _nextControlTab++;
            btnPrevious.TabIndex = _nextControlTab++;

            // Modifica i bottoni se è la prima o l'ultima pagina del wizard
            if (_pageIndex == 1) btnPrevious.Visible = false;
            if (_pageIndex == _pageCount) btnNext.Text = "Fine";

            // Imposta come defaultButton il bottone "Next"
            AcceptButton = btnNext;

            // The panel is as wide as the form minus 5 and brought to the front, so the buttons
            // stay above the body panel where they overlap.
            pnlWizardButtons.Width = this.Width - 5;
            pnlWizardButtons.BringToFront();
        }

        internal void setWizardBtnNext(bool enabled, string text)
        {
            // AutoSize may change Next's width when its text changes, so Previous is moved to sit
            // just left of Next.
            btnNext.Enabled = enabled;
            btnNext.Text = text;
            btnNext.AutoSize = true;
            btnPrevious.Left = (btnNext.Left) - btnPrevious.Width - CONTROLS_BOTTOM_PADDING;
        }

        /// <summary>
        /// Replaces the footer with custom buttons. Each button runs its action and then closes the
        /// window. After the loop, the post action is set to the whole action string of the default
        /// button, so closing without a click leaves that string; a click replaces it through
        /// ExecImmediateAction.
        /// </summary>
        private void AddCustomButtons(List<(string Text, string RequestedAction, string TimeoutInSec)> buttons, int buttonWidth = 100, int defaultOperationButton = 0)
        {
            // Disabilito i bottoni precedenti
            pnlOkButton.Visible = false;
            pnlWizardButtons.Visible = false;
            pnlCustomButtons.Visible = true;
            // Fixed button height; each button copies btnOk's top so it sits where OK would.
            int buttonHeigth = 24;

            // 2. Aggiunge un nuovo bottone custom per ogni azione della lista
            Button[] btnCustomButtons = new Button[buttons.Count];
            int i = 0;
            foreach (var buttonSpec in buttons)
            {
                // Buttons are laid out right to left: button i's left edge is panel width −
                // width·(i+1) − 10·(i+1). On a 640-pixel panel with 100-pixel buttons, the first
                // button starts at 530 and the second at 420.
                btnCustomButtons[i] = new Button()
                {
                    Height = buttonHeigth,
                    Width = buttonWidth,
                    Top = btnOk.Top,
                    Left = (pnlCustomButtons.Width - buttonWidth * (i + 1) - CONTROLS_BOTTOM_PADDING * (i + 1)),
                    Name = $"btn{i}",
                    TabIndex = i,
                    Text = buttonSpec.Text,
                    Tag = buttonSpec.RequestedAction,
                    UseVisualStyleBackColor = true,
                    Visible = true,
                };

                btnCustomButtons[i].BringToFront();
                // The lambda captures the foreach variable, which C# creates fresh on each
                // iteration, so each button keeps its own spec.
                btnCustomButtons[i].Click += (sender, e) =>
                {
                    ExecImmediateAction(buttonSpec.RequestedAction);
                    Close();
                };

                pnlCustomButtons.Controls.Add(btnCustomButtons[i]);

                // A timeout spec has the form "count_down=N|S" or "count_down=N|M": N is the
                // starting count, and the unit picks a one-second or one-minute tick. A malformed
                // spec throws inside the try before the timer starts, so the button has no running
                // countdown.
                if (!string.IsNullOrEmpty(buttonSpec.TimeoutInSec))
                {
                    string[] countDownOption = buttonSpec.TimeoutInSec.Split('=');
                    switch (countDownOption[0])
                    {
                        // Start timer
                        case "count_down":
                            try
                            {
                                // Only the last button with a countdown is tracked, since the
                                // index and the counter are single fields.
                                idBtnCountDown = i;
                                string[] splittedCountDownOption = countDownOption[1].Split('|');
                                btnCountDown = int.Parse(splittedCountDownOption[0]);

                                Timer timer1 = new Timer();

                                // Aggiorna il conto alla rovescia del bottone ad ogni tick
                                timer1.Tick += (sender, e) => btnTextCountDown(buttonSpec.Text, buttonSpec.RequestedAction, splittedCountDownOption[1]);
                                timer1.Interval = splittedCountDownOption[1].Equals("S") ? 1000 : 60000;  // Se S: Interval di 1 secondo, altrimenti: Interval di 1 minuto
                                timer1.Start();

                                // Stop timer on formClose
                                btnCustomButtons[i].Disposed += (sender, e) =>
                                {
                                    timer1.Dispose();
                                };

                                // Example: "Chiudi" with "count_down=5|M" first reads "Chiudi tra
                                // 5 minuti".
                                btnCustomButtons[i].Text = btnCustomButtons[i].Text + " tra " + btnCountDown.ToString() + (splittedCountDownOption[1].Equals("M") ? " minuti" : " secondi");
                            }
                            catch (Exception)
                            {

                            }
                            break;
                    }
                }

                i++;
            }

            // Imposta il bottone di default
            _eventualPostAction = buttons[defaultOperationButton].RequestedAction;
        }

        /// <summary>
        /// The designer starts the form at opacity 0. Load makes it visible only when the hide
        /// option is not exactly "true", otherwise it closes the form before it is seen. With no
        /// data manager the option reads null and the message shows.
        /// </summary>
        private void MilleMessage_Load(object sender, EventArgs e)
        {
            // Trova la variabile in panel opzioni per nascondere messaggio
            string hideThisMessageOption = DB_GetOpzione(TipoOpzione.Generale, _mwOptionHideThisMessage);
            bool hideMessage = hideThisMessageOption?.Equals("true") ?? false;

            if (!hideMessage) Opacity = 1;
            else this.Close();
        }

        /// <summary>
        /// During ShowUntilDisposed the first click only releases the wait loop; otherwise OK
        /// closes the form with DialogResult OK.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Sblocca l'attesa di ShowUntilDisposed
            if (_waitForFirstClick)
            {
                _waitForFirstClick = false;
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void btnAbort_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Abort;
            Close();
        }

        /// <summary>
        /// Validation runs first. On success, the current left and bottom edges are saved so the
        /// next page lines up, and the form closes with Yes. On failure, a dialog lists the
        /// problems and the page stays open.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            VerifyFieldRequirements(out bool goNext, out string errMsg);

            if (goNext)
            {
                Cursor.Current = Cursors.WaitCursor;
                _Bottom = this.Top + this.Height;
                _Left = this.Left;

                DialogResult = DialogResult.Yes;
                Close();
            }
            else
            {
                MessageBox.Show(errMsg, "ATTENZIONE", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Runs the checks in fixed groups, each only when every earlier group passed, so the user
        /// sees one group's errors at a time. Within most groups every failing field is listed
        /// under a heading, while the duplicate, remote-user and activation groups replace the
        /// message with fixed text. Only direct children of pnlBody with a tag list are checked.
        /// </summary>
        private void VerifyFieldRequirements(out bool goNext, out string errMsg)
        {
            // Inizializza i parametri
            goNext = true;
            errMsg = string.Empty;

            // Verifico la presenza di tutti i campi valorizzati
            if (goNext)
            {
                // Blank or whitespace-only text fails, and the field name shown is the tag text
                // after "REQUIRED_FIELD: ". Combo boxes carry no tag list, so they are never
                // checked here.
                foreach (Control control in this.GetControlsWithFieldRequirement<Control>(WizardFieldRequirement.REQUIRED_FIELD))
                {
                    if (string.IsNullOrWhiteSpace(control.Text))
                    {
                        goNext = false;
                        string requirementTag = this.GetTagsWithFieldRequirement(control, WizardFieldRequirement.REQUIRED_FIELD).First();
                        errMsg += Environment.NewLine + " - " + requirementTag.Substring($"{WizardFieldRequirement.REQUIRED_FIELD}: ".Length);
                    }
                }

                if (!goNext) errMsg = "Valorizzare tutti i campi obbligatori:" + Environment.NewLine + errMsg;
            }

            // Verifica che il codice fiscale abbia una lunghezza corretta
            if (goNext)
            {
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_FISCAL_CODE_SINTAX))
                {
                    // An empty box passes; any other length but 16 fails.
                    if (textBox.TextLength > 0 && textBox.TextLength != 16)
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - la lunghezza del codice fiscale deve essere di 16 caratteri";
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se esiste già un utente con il codice fiscale indicato
            if (goNext)
            {
                // Exact, case-sensitive match against every fiscal code in the user list, which is
                // fetched again for each tagged box. A null user list passes.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_DUPLICATE_FISCAL_CODE_IN_DB))
                {
                    List<Beans.User> users = DB_GetUsersList();
                    if (users != null && users.Select(u => u.CodiceFiscale).Contains(textBox.Text))
                    {
                        goNext = false;
                    }
                }

                if (!goNext) errMsg = "Codice fiscale già presente in archivio." + Environment.NewLine + Environment.NewLine + "Impossibile aggiungere un nuovo utente con lo stesso codice fiscale." + Environment.NewLine;
            }

            // Verifica se esiste già un utente con il nome utente indicato
            if (goNext)
            {
                // Same exact match against existing usernames; the username field lowercases input
                // as it is typed.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_DUPLICATE_USERNAME_MW_IN_DB))
                {
                    List<Beans.User> users = DB_GetUsersList();
                    if (users != null && (users.Select(u => u.Username).Contains(textBox.Text)))
                    {
                        goNext = false;
                    }
                }

                if (!goNext) errMsg = "Nome utente già presente in archivio." + Environment.NewLine + Environment.NewLine + "Impossibile aggiungere un nuovo utente con lo stesso nome utente." + Environment.NewLine;
            }

            // Verifica se il medico è registrato sul server Asso
            if (goNext)
            {
                // The lookup uses the stored ut_cf and userid answers, not this box's text, so
                // every tagged box repeats the same query. Only a non-empty result without ut_cf
                // fails, and its "errore" text is appended when present; an empty result passes.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_USER_ON_ASSO))
                {
                    string userCf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                    string cmgCode = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "userid") ?? string.Empty;
                    Dictionary<string, string> medicoDati = ASSO_GetUserDataFromCloud(userCf, cmgCode);

                    if (medicoDati.Any())
                    {
                        if (string.IsNullOrWhiteSpace(medicoDati.GetParameter("ut_cf")))
                        {
                            goNext = false;
                            errMsg = !string.IsNullOrWhiteSpace(medicoDati.GetParameter("errore")) ? ":" + Environment.NewLine + Environment.NewLine + " - " + medicoDati.GetParameter("errore") : ".";
                        }
                    }
                }

                // errMsg holds either ":" followed by the remote error or ".", so it completes the
                // fixed sentence.
                if (!goNext) errMsg = $"Utente titolare non trovato sul server Asso." + Environment.NewLine + Environment.NewLine + "Impossibile aggiungere un nuovo utente TITOLARE se non è stato prima registrato sul server Asso" + errMsg + Environment.NewLine;
            }

            // Verifica se il codice di attivazione è valido
            if (goNext)
            {
                // A code fails when GetCodiceAbilitazione returns a blank result for it.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_MW_ACTIVATION_CODE))
                {
                    string codiceAbilitazioneDecoded = Utility.MilleAbilitazione.GetCodiceAbilitazione(textBox.Text);
                    if (string.IsNullOrWhiteSpace(codiceAbilitazioneDecoded))
                    {
                        goNext = false;
                    }
                }

                if (!goNext) errMsg = "Codice attivazione Millewin non valido." + Environment.NewLine + Environment.NewLine + "Il codice di attivazione inserito non è valido." + Environment.NewLine;
            }

            // Verifica se il testo inserito ha la lunghezza prevista
            if (goNext)
            {
                // The prefix matches VERIFY_LENGHT_N and VERIFY_LENGHT_GREATER_THAN_N; the number
                // is the text after the last underscore, and only the first such tag per box is
                // checked. VERIFY_LENGHT_7 needs exactly 7 characters.
                // VERIFY_LENGHT_GREATER_THAN_3 needs more than 3, and its message says "4 ... o
                // superiore". Empty boxes pass.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>("VERIFY_LENGHT"))
                {
                    if (textBox.TextLength > 0)
                    {
                        string requirementText = this.GetTagsWithFieldRequirement(textBox, "VERIFY_LENGHT").First();
                        KeyValuePair<WizardFieldRequirement, string> tag = GetFieldRequirement(requirementText);
                        string tagType = tag.Key.ToString();
                        string tagValue = tagType.Substring(tagType.LastIndexOf("_") + 1); // Formati accettati: "VERIFY_LENGHT_X" o "VERIFY_LENGHT_GREATER_THAN_X"
                        int lenght = int.Parse(tagValue);

                        if (tagType.Contains("_GREATER_THAN_"))
                        {
                            if (textBox.TextLength <= lenght)
                            {
                                goNext = false;
                                errMsg += Environment.NewLine + $" - la lunghezza del campo '{tag.Value}' deve essere di {(lenght + 1)} caratteri o superiore";
                            }
                        }
                        else
                        {
                            if (textBox.TextLength != lenght)
                            {
                                goNext = false;
                                errMsg += Environment.NewLine + $" - la lunghezza del campo '{tag.Value}' deve essere di {tagValue} caratteri";
                            }
                        }
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se il testo inserito è numerico
            if (goNext)
            {
                // Uses int.TryParse, which accepts a leading sign and surrounding spaces and
                // rejects digit strings beyond the Int32 range, such as eleven digits. Empty boxes
                // pass.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.IS_NUMERIC))
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && !int.TryParse(textBox.Text, out int _))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - il campo '{GetFirstFieldRequirement(textBox, WizardFieldRequirement.IS_NUMERIC).Value}' deve essere numerico";
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se il testo inserito è solo testuale
            if (goNext)
            {
                // Any digit anywhere fails; empty boxes pass.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.IS_NOT_NUMERIC))
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && textBox.Text.Any(char.IsDigit)) // Any + char.IsDigit = controlla se c'è almeno un carattere numerico
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - il campo '{GetFirstFieldRequirement(textBox, WizardFieldRequirement.IS_NOT_NUMERIC).Value}' deve contenere solo lettere";
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se i campi di conferma della password/pin sono uguali al valore del controllo correlato
            if (goNext)
            {
                // Pairs each box that has a CONFIRM tag with its first such tag and its text.
                // Boxes with identical tag text, such as "CONFIRM_PASSWORD: id" on a password and
                // its repeat, form a group. Only groups of exactly two are compared, and unequal
                // texts fail.
                List<KeyValuePair<string, string>> confirmFieldNames = this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.CONFIRM_PASSWORD, WizardFieldRequirement.CONFIRM_PIN).Select(ctrl => new KeyValuePair<string, string>(this.GetTagsWithFieldRequirement(ctrl, WizardFieldRequirement.CONFIRM_PASSWORD, WizardFieldRequirement.CONFIRM_PIN).First(), ctrl.Text)).ToList();
                IEnumerable<string> confirmTags = confirmFieldNames.Select(kv => kv.Key).Distinct();
                foreach (string confirmTag in confirmTags)
                {
                    IEnumerable<KeyValuePair<string, string>> confirmControls = confirmFieldNames.Where(kv => kv.Key.Equals(confirmTag));
                    if (confirmControls.Count() == 2 && confirmControls.ElementAt(0).Value != confirmControls.ElementAt(1).Value)
                    {
                        goNext = false;
                        KeyValuePair<WizardFieldRequirement, string> tag = GetFieldRequirement(confirmTag);
                        errMsg += Environment.NewLine + (tag.Key.Equals(WizardFieldRequirement.CONFIRM_PASSWORD) ? $" - la password {tag.Value} deve essere ripetuta uguale" : $" - il pin {tag.Value} deve essere ripetuto uguale");
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se il comune indicato è conosciuto
            if (goNext)
            {
                // Non-empty text must match a municipality in the database; DB_GetIstatCodeFromDb
                // returns null when there is none.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_ISTAT_CODE))
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && DB_GetIstatCodeFromDb(textBox.Text) == null)
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - '{textBox.Text}' non è un comune conosciuto";
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se il formato del telefono inserito è valido
            if (goNext)
            {
                // Phone, mobile, e-mail and PEC fields are validated by IsValid with the matching
                // address type, and its error text is lowercased for the list, with "PEC" restored
                // in upper case. Empty boxes pass.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_PHONE_NUMBER)) // Telefono
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && !Utility.ToolsExtensionMethods.IsValid(Tools.ContactAddressType.TELEFONO, textBox.Text, out string error, out string _))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - {error.ToLower()}";
                    }
                }

                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_MOBILE_NUMBER)) // Cellulare
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && !Utility.ToolsExtensionMethods.IsValid(Tools.ContactAddressType.TELEFONO_CELLULARE, textBox.Text, out string error, out string _))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - {error.ToLower()}";
                    }
                }

                // Verifica se il formato dell'email inserita è valido
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_EMAIL_ADDRESS)) // E-Mail
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && !Utility.ToolsExtensionMethods.IsValid(Tools.ContactAddressType.EMAIL, textBox.Text, out string error, out string _))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - {error.ToLower()}";
                    }
                }

                // Verifica se il formato della pec inserita è valido
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_PEC_ADDRESS)) // PEC
                {
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && !Utility.ToolsExtensionMethods.IsValid(Tools.ContactAddressType.PEC, textBox.Text, out string error, out string _))
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - {error.ToLower().Replace("pec", "PEC")}";
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }

            // Verifica se non ci sono spazi
            if (goNext)
            {
                // Only spaces and tabs are rejected; other whitespace characters pass.
                foreach (TextBox textBox in this.GetControlsWithFieldRequirement<TextBox>(WizardFieldRequirement.VERIFY_NOT_WHITE_SPACES))
                {
                    if (textBox.Text.Replace(" ", "").Replace("\t", "") != textBox.Text)
                    {
                        goNext = false;
                        errMsg += Environment.NewLine + $" - il campo '{GetFirstFieldRequirement(textBox, WizardFieldRequirement.VERIFY_NOT_WHITE_SPACES).Value}' non può contenere spazi";
                    }
                }

                if (!goNext) errMsg = "Correggere i seguenti errori:" + Environment.NewLine + errMsg;
            }
        }

        /// <summary>
        /// Going back skips validation; answers already stored remain in the shared dictionaries,
        /// and the window position is saved as for Next.
        /// </summary>
        private void btnPrevious_Click(object sender, EventArgs e)
        {
            // Torna alla pagina precedente
            Cursor.Current = Cursors.WaitCursor;
            _Bottom = this.Top + this.Height;
            _Left = this.Left;

            DialogResult = DialogResult.No;
            Close();
        }

        #region Header & Footer actions

        private void MilleMessage_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing also ends a pending ShowUntilDisposed wait.
            _waitForFirstClick = false;

            // The choice is saved only when the box is visible and ticked. It is stored as "true",
            // the exact value Load compares against.
            if (chkHideThisMessage.Visible && chkHideThisMessage.Checked)
            {
                DB_SetOpzione(TipoOpzione.Generale, _mwOptionHideThisMessage, "true");
            }

            // Disconnects only when the caller asked for it; afterwards every DB_ helper acts as
            // unconnected.
            if (_isDataManagerToDisconnectOnClose)
            {
                DB_Disconnetti();
            }
        }

        /// <summary>
        /// `new` hides Form.Show only for calls made through a MilleMessage reference; a call
        /// through a Form reference skips this method and keeps TopMost.
        /// </summary>
        public new void Show()
        {
            // In this ways the window is not always on top of the other windows
            TopMost = false;
            base.Show();
        }

        #endregion

        #region Immediate & Enqueued Actions

        private void ExecImmediateAction(string requestedAction)
        {
            ExecImmediateAction<object>(requestedAction);
        }

        private T ExecImmediateAction<T>(string requestedAction)
        {
            // An action without '=' fails at array[1]. A name that is not a MessageAction member
            // reaches the throw.
            string[] array = requestedAction.Split(IMMEDIATE_ACTION_NAME_SEPARATOR);
            string actionName = array[0];
            string[] actionParameters = array[1].Split(IMMEDIATE_ACTION_VALUES_SEPARATOR);

            if (Enum.TryParse(actionName, out MessageAction actionType))
                return ExecImmediateAction<T>(actionType, actionParameters);
            else throw new Exception($"MessageAction {actionType} non definita.");
        }

        /// <summary>
        /// Esegue immediatamente una azione.
        /// Per eventuali azioni di post (quali l'apertura di un form specifico) occorre richiamare la funzione invocante ([funzione].GetEventualPostAction()) dopo la chiusura del form.
        /// </summary>
        /// <param name="actionType">Il tipo dell'azione da eseguire.</param>
        /// <param name="actionParameters">I dati per eseguire l'action.</param>
        private T ExecImmediateAction<T>(MessageAction actionType, string[] actionParameters)
        {
            T returnTypeValue;
            returnTypeValue = default(T);
            // Rebuilds the action string from the parsed name and parameters. OPEN_MW_FORM stores
            // it for later, and SET_POST_ACTION strips its prefix from it.
            string requestedAction = $"{actionType}{IMMEDIATE_ACTION_NAME_SEPARATOR}{(actionParameters != null ? string.Join($"{IMMEDIATE_ACTION_VALUES_SEPARATOR}", actionParameters) : string.Empty)}";

            switch (actionType)
            {
                case MessageAction.OPEN_URL:
                    // The first parameter goes to Process.Start. A failure throws to the caller,
                    // and ManageLinks catches it and reports "Pagina non trovata".
                    Process.Start(actionParameters[0]);
                    break;
                case MessageAction.OPEN_MW_FORM:
                    // Asks the host, through a message, to open the named window.
                    // DB_AddMessaggioAzioneVisualModal returns false only when no data manager
                    // exists, and then the whole action is kept as the post action.
                    if (!DB_AddMessaggioAzioneVisualModal(
                        messaggioOAzione: "messaggio_o_azione=azione",
                        idPerMittente: "id_per_mittente=apri_finestra",
                        subIdPerMittente: "sub_id_per_mittente=" + actionParameters[0])) // Fornisco a MW il nome della finestra da aprire
                    {
                        // Se non è possibile aprire subito la finestra, l'azione viene eseguita dopo la chiusura del form
                        _eventualPostAction = requestedAction;
                    }
                    break;
                case MessageAction.SET_POST_ACTION:
                    // Example: "SET_POST_ACTION=doUpdate" leaves "doUpdate". Extra parameters are
                    // joined back with '§'.
                    _eventualPostAction = requestedAction.Substring("SET_POST_ACTION=".Length);
                    break;
                case MessageAction.EXEC_DB_QUERY:
                    // The result list is returned cast to T; the non-generic overload discards it.
                    // With no connection this throws. Members without a case fall through and
                    // return default(T).
                    if (DB_ExecuteSelect(actionParameters[0], out List<string> ret))
                    {
                        returnTypeValue = (T)(object)ret;
                    }
                    else
                    {
                        throw new Exception("Connessione al db non effettuata.");
                    }
                    break;
            }

            return returnTypeValue;
        }

        internal static string GetWizardActionKey(WizardAction actionType, string optionName)
        {
            return $"{actionType}{ENQUEUED_ACTION_NAME_SEPARATOR}{optionName}";
        }

        internal static string[] GetWizardActionTypeAndOptionName(string actionKey)
        {
            // An option name containing " -> " would produce extra parts; callers read only parts
            // 0 and 1.
            return actionKey.Split(new string[] { ENQUEUED_ACTION_NAME_SEPARATOR }, StringSplitOptions.None);
        }

        private Dictionary<string, string> GetWizardActionsOfType(params WizardAction[] actionTypes)
        {
            // Matches keys by StartsWith on each type name and returns a new dictionary, so
            // callers can remove from the shared store while iterating the result.
            return _wizardEnqueuedActions.
                Where(a =>
                {
                    foreach (WizardAction actionType in actionTypes)
                    {
                        if (a.Key.StartsWith($"{actionType}")) return true;
                    }

                    return false;
                }).
                ToDictionary(a => a.Key, a => a.Value);
        }

        private void AddOrUpdateWizardAction(WizardAction actionType, string optionName, string optionValue, string nameToShow, string valueToShow, bool execEvenIfEmptyOrFalse)
        {
            string actionKey = GetWizardActionKey(actionType, optionName);

            // 1a. Fa le AddOrUpdate delle azioni da eseguire (solo se contengono un valore)
            optionValue = optionValue.Trim();
            // Trimmed before the tests; a null value or display value throws here.
            valueToShow = valueToShow.Trim();
            // Stores the value when the caller asks for it, or when it is non-blank and not
            // "false" in any letter case; otherwise removes the key. Example: an unticked box
            // without custom strings gives "False", which is removed unless
            // execEvenIfEmptyOrFalse.
            if (execEvenIfEmptyOrFalse || (!string.IsNullOrWhiteSpace(optionValue) && !optionValue.Equals("false", StringComparison.InvariantCultureIgnoreCase))) _wizardEnqueuedActions[actionKey] = optionValue; else _wizardEnqueuedActions.Remove(actionKey);

            // 1b. Fa le AddOrUpdate dei report (ad eccezione di alcuni casi particolari)
            if (!(actionType.Equals(WizardAction.REMEMBER_CHOICE) && optionName.Contains("check")))
            {
                // REMEMBER_CHOICE options whose name contains "check", the select-all boxes, stay
                // out of the summary. Blank and false values that are not kept get the
                // WZD_DONTEXEC_EMPTY or WZD_DONTEXEC_FALSE marker, which AddWizardReport can hide.
                if (string.IsNullOrWhiteSpace(optionValue)) valueToShow = execEvenIfEmptyOrFalse ? valueToShow : "WZD_DONTEXEC_EMPTY";
                else if (optionValue.Equals("false", StringComparison.InvariantCultureIgnoreCase)) valueToShow = execEvenIfEmptyOrFalse ? valueToShow : "WZD_DONTEXEC_FALSE";
                // The display name loses the " (obbligatorio)" and " (non modificabile)" markers,
                // so summary rows show plain field names.
                _wizardEnqueuedReports[actionKey] = new KeyValuePair<string, string>(nameToShow.Replace(" (obbligatorio)", string.Empty).Replace(" (non modificabile)", string.Empty) ?? "", valueToShow);
            }

        }

        private void RemoveWizardAction(WizardAction actionType, string optionName)
        {
            string actionKey = GetWizardActionKey(actionType, optionName);
            RemoveWizardAction(actionKey);
        }
        /// <summary>
        /// Removes the answer but only marks the summary row ACTION_DISABLED; a later
        /// AddOrUpdateWizardAction for the same key overwrites the marker.
        /// </summary>
        private void RemoveWizardAction(string actionKey)
        {
            _wizardEnqueuedActions.Remove(actionKey);
            RemoveWizardReport(actionKey);
        }

        private void RemoveWizardActionsOfType(params WizardAction[] actionTypes)
        {
            // Rebuilds each key's type and option name to call the typed overload.
            GetWizardActionsOfType(actionTypes).
                ToList().
                ForEach(a => RemoveWizardAction(
                        (WizardAction)Enum.Parse(typeof(WizardAction), GetWizardActionTypeAndOptionName(a.Key)[0]),
                        GetWizardActionTypeAndOptionName(a.Key)[1]));
        }

        private void RemoveAllWizardActions()
        {
            _wizardEnqueuedActions.Clear();
            _wizardEnqueuedReports.Clear();
        }

        private void RemoveWizardReport(string actionKey)
        {
            // Only existing rows are marked; callers also pass a heading's text as the key.
            if (_wizardEnqueuedReports.ContainsKey(actionKey)) _wizardEnqueuedReports[actionKey] = new KeyValuePair<string, string>(_wizardEnqueuedReports[actionKey].Key, "ACTION_DISABLED");
        }

        private string GetEnqueuedValue(WizardAction actionType, string optionName)
        {
            // Trova il valore per questo actionType, optionName partendo dalla String key
            return GetEnqueuedValue(GetWizardActionKey(actionType, optionName));
        }

        /// <summary>
        /// Returns null when the key is absent, which is why callers add `?? string.Empty`.
        /// </summary>
        private string GetEnqueuedValue(string actionKey)
        {
            // Trova il valore per questa actionKey
            _wizardEnqueuedActions.TryGetValue(actionKey, out string lastEnqueuedValue);
            return lastEnqueuedValue;
        }

        private Control GetControl(WizardAction actionType, string optionName)
        {
            // Trova il controllo per questo actionType, optionName partendo dalla String key
            return GetControl(GetWizardActionKey(actionType, optionName));
        }

        /// <summary>
        /// Find with searchAllChildren false looks only at direct children of pnlBody, which is
        /// where every field is added. A missing control yields a new, disabled, unattached
        /// placeholder, so callers can set Enabled or test `is ComboBox` without a null check, and
        /// those changes have no effect.
        /// </summary>
        private Control GetControl(string actionKey)
        {
            // Trova il controllo (se non esiste restituisce un controllo disabilitato)
            Control control = pnlBody.Controls.Find(actionKey, false).FirstOrDefault();
            if (control == null)
            {
                control = new Control();
                control.Enabled = false;
            }
            return control;
        }

        /// <summary>
        /// Restituisce tutti i controlli che possiedono nel 'Tag' un requisito che inizia con la stringa indicata (ad esempio [ VERIFY_LENGHT ] per verificarne la lunghezza)
        /// </summary>
        private List<T> GetControlsWithFieldRequirement<T>(string requirementType) where T : Control
        {
            // Restituisce eventuale lista di controlli che possiedono nel proprio Tag la String 'requirementType'
            List<T> ctrl = new List<T>();
            // A requirement type that is a prefix of another matches both, e.g. "VERIFY_LENGHT"
            // matches every length rule; a null type matches every tagged control.
            List<T> ctrlFounds = pnlBody.Controls.OfType<T>().Where(c => ((c.Tag as List<string>) != null) && (c.Tag as List<string>).Any(tl => tl.StartsWith(requirementType ?? ""))).ToList();
            ctrl.AddRange(ctrlFounds);

            return ctrl;
        }

        /// <summary>
        /// Restituisce tutti i controlli che possiedono nel 'Tag' uno dei requisiti indicati
        /// </summary>
        private List<T> GetControlsWithFieldRequirement<T>(params WizardFieldRequirement[] requirementTypes) where T : Control
        {
            // Restituisce eventuale lista di controlli che possiedono nel proprio Tag i requisiti 'requirementTypes'
            List<T> ctrl = new List<T>();
            // A control carrying tags for two of the listed types is added once per type.
            foreach (WizardFieldRequirement requirementType in requirementTypes)
            {
                ctrl.AddRange(
                    pnlBody.Controls.OfType<T>().Where(c => ((c.Tag as List<string>) != null) && ((c.Tag as List<string>).Any(tl => tl.StartsWith(string.Format("{0}", requirementType))))).ToList()
                );
            }

            return ctrl;
        }

        private List<string> GetTagsWithFieldRequirement(Control control, string requirementType)
        {
            // Restituisce i tag del controllo che iniziano con la String 'requirementType'
            return (control.Tag as List<string>).Where(tl => tl.StartsWith(requirementType ?? "")).ToList();
        }

        private List<string> GetTagsWithFieldRequirement(Control control, params WizardFieldRequirement[] requirementTypes)
        {
            // Restituisce i tag del controllo che iniziano con i requisiti 'requirementTypes'
            List<string> tagsWithFieldRequirement = new List<string>();
            foreach (WizardFieldRequirement requirementType in requirementTypes)
            {
                tagsWithFieldRequirement.AddRange((control.Tag as List<string>).Where(tl => tl.StartsWith($"{requirementType}")));
            }

            return tagsWithFieldRequirement;
        }

        private KeyValuePair<WizardFieldRequirement, string> GetFirstFieldRequirement(Control control, string requirementType)
        {
            List<string> tagsWithFieldRequirement = GetTagsWithFieldRequirement(control, requirementType);

            KeyValuePair<WizardFieldRequirement, string> fieldRequirement = new KeyValuePair<WizardFieldRequirement, string>();
            // Returns the default pair when the control has no matching tag; AddCredentialsForm
            // compares against that default.
            if (tagsWithFieldRequirement.Any()) fieldRequirement = GetFieldRequirement(tagsWithFieldRequirement?.First());

            return fieldRequirement;
        }

        private KeyValuePair<WizardFieldRequirement, string> GetFirstFieldRequirement(Control control, params WizardFieldRequirement[] requirementTypes)
        {
            List<string> tagsWithFieldRequirement = GetTagsWithFieldRequirement(control, requirementTypes);

            // First() throws when no tag matches, so this is called only for controls found by the
            // same requirement.
            return GetFieldRequirement(tagsWithFieldRequirement?.First());
        }

        private KeyValuePair<WizardFieldRequirement, string> GetFieldRequirement(string tag)
        {
            KeyValuePair<WizardFieldRequirement, string> ret;
            ret = default(KeyValuePair<WizardFieldRequirement, string>);
            if (tag != null)
            {
                // Parses "NAME: field": the enum name before the first colon, and the field after
                // the first ": " without " (obbligatorio)". Example: "VERIFY_LENGHT_3: ASL
                // (obbligatorio)" gives (VERIFY_LENGHT_3, "ASL").
                WizardFieldRequirement requirement = (WizardFieldRequirement)Enum.Parse(typeof(WizardFieldRequirement), tag.Substring(0, tag.IndexOf(":")));
                string fieldName = tag.Substring(tag.IndexOf(": ") + 2);
                fieldName = fieldName.Contains(" (obbligatorio)") ? fieldName.Substring(0, fieldName.Length - " (obbligatorio)".Length) : fieldName;
                ret = new KeyValuePair<WizardFieldRequirement, string>(requirement, fieldName);
            }

            return ret;
        }

        /// <summary>
        /// Restituisce un valore booleano indicante se è necessario autenticarsi sul cloud per ottenere i dati di un utente.
        /// </summary>
        /// <returns>Un valore booleano indicante se è necessario autenticarsi sul cloud per ottenere i dati di un utente.</returns>
        private static bool REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA()
        {
            // Legge l'impostazione dal registro di sistema
            return "yes".Equals(Tools.RegistryGet(Tools.HKLM(), Tools.RegistryMwGateKey(), "ASSO_auth_req_per_servizio_ANAGRAFICA"));
        }

        /// <summary>
        /// Restituisce un codice regione richiedendolo a partire dal registro di sistema.
        /// </summary>
        /// <returns>il codice regione, oppure una stringa vuota</returns>
        internal string REG_GetRegioneFromRegister()
        {
            // Ottiene la regione dal registro
            return Tools.GetRegionCodeFromRegistry();
        }

        #endregion

        #region WIZARD_NEW_USER

        /// <summary>
        /// Associa l'azione per ogni link contenuto nella lista, sottoscrivendo la azione richiesta all'evento LinkClicked della LinkLabel.
        /// </summary>
        /// <param name="thisControl">Un valore LinkLabel da utilizzare come Controllo di riferimento.</param>
        /// <param name="links">Lista di tuple (Nome link, Azione da eseguire al click, Occorrenza del nome nel testo).</param>
        /// <param name="closeOnLink">Se true, chiude la finestra dopo il click sul link.</param>
        private void ManageLinks(LinkLabel thisControl, List<(string LabelName, string LinkAction, int NameCount)> links, bool closeOnLink)
        {
            // Counts the links made, so the first one can replace the default link area and a
            // label with none can be made non-clickable.
            int linksCreated = 0;

            if (links != null)
            {
                // Gestisce l'impostazione delle aree cliccabili
                string labelText = thisControl.Text;
                foreach ((string LabelName, string LinkAction, int NameCount) in links)
                {
                    // A blank action skips the entry, so a credential without a help URL gets no
                    // link on its description.
                    if (!string.IsNullOrWhiteSpace(labelText) && !string.IsNullOrWhiteSpace(LinkAction))
                    {
                        int nameCount = NameCount;
                        // Spaces in the name become \s*, so a name still matches where the text
                        // has extra or missing spacing or a line break between its words. Other
                        // regex characters in the name are used as regex syntax.
                        Regex linkNameRegex = new Regex(LabelName.Replace(" ", @"\s*"));
                        MatchCollection matches = linkNameRegex.Matches(labelText);
                        // An occurrence beyond the number of matches yields −1 and no link.
                        int index = nameCount <= matches.Count ? matches[nameCount - 1].Index : -1;

                        if (index >= 0)
                        {
                            // A LinkLabel starts with one link covering all its text, so the first
                            // found link replaces that area and later links are added alongside.
                            if (linksCreated++ == 0)
                            {
                                thisControl.LinkArea = new LinkArea(start: index, length: matches[nameCount - 1].Length);
                                thisControl.Links[0].LinkData = LinkAction;
                            }
                            else
                            {
                                thisControl.Links.Add(start: index, length: LabelName.Length, linkData: LinkAction);
                            }
                        }
                    }
                }

                // Gestisce l'esecuzione dell'azione quando viene eseguito l'evento del click
                thisControl.LinkClicked += (sender, e) =>
                {
                    // Marks the clicked link as visited.
                    thisControl.Links[thisControl.Links.IndexOf(e.Link)].Visited = true;

                    try
                    {
                        // A failing action, such as an unknown name or a failed Process.Start,
                        // sends the window back and shows a "page not found" dialog.
                        ExecImmediateAction(e.Link.LinkData as string);
                    }
                    catch
                    {
                        this.SendToBack();
                        MessageBox.Show("Pagina non trovata", "ATTENZIONE", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }

                    // Closes or goes behind other windows, so whatever the link opened is visible.
                    if (closeOnLink) Close();
                    else this.SendToBack(); // Porta in secondo piano la finestra per lasciare visibile quanto aperto dal link
                };
            }

            // Without any link the area is emptied, so the label text is not clickable.
            if (linksCreated == 0) 
            {
                thisControl.LinkArea = new LinkArea(start: 0, length: 0);
            }
        }

        /// <summary>
        /// Recupera i dati anagrafici dell'utente indicato presenti sul server remoto.
        /// </summary>
        /// <param name="cf">Il codice fiscale dell'utente.</param>
        /// <param name="cmg">Il codice di Medicina di Gruppo.</param>
        /// <returns>Un dizionario con i dati anagrafici ed eventuali errori.</returns>
        public static Dictionary<string, string> ASSO_GetUserDataFromCloud(string cf, string cmg)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            // The static cache is keyed by fiscal code alone, so on a hit the group code argument
            // is ignored. It lasts for the process and is shared by every form.
            if (_userDataDictionary.ContainsKey(cf))
            {
                // Recupera i dati dalla cache
                ret = _userDataDictionary[cf];
            }
            else
            {
                // Recupera l'anagrafica dal server Asso
                string url = Tools.RegistryGet(Tools.HKLM(), Tools.RegistryMwGateKey(), "ASSO_url_anagrafica");
                ret = Tools.GetUserDataFromCloud(cf, cmg, url);
                // Only results with a non-blank ut_cf are cached, so failed or empty lookups are
                // retried on the next call.
                if (!string.IsNullOrWhiteSpace(ret?.GetParameter("ut_cf"))) _userDataDictionary.Add(cf, ret);
            }

            return ret;
        }

        /// <summary>
        /// Recupera la lista degli addon associati all'utente indicato presenti sul server remoto.
        /// </summary>
        /// <param name="cf">Il codice fiscale dell'utente.</param>
        /// <returns>Una lista delle licenze/addon di progetto.</returns>
        public static List<(string AddonCode, string AddonDescription, string SupplierId, string AddonLogicalId, string ExpireDate, string UserId, string IdLicense)> ASSO_GetAddonListFromCloud(string cf)
        {
            List<(string AddonCode, string AddonDescription, string SupplierId, string AddonLogicalId, string ExpireDate, string UserId, string IdLicense)> ret = new List<(string AddonCode, string AddonDescription, string SupplierId, string AddonLogicalId, string ExpireDate, string UserId, string IdLicense)>();

            // Static cache keyed by fiscal code, shared across forms for the process.
            if (_addonListDictionary.ContainsKey(cf))
            {
                // Recupera la lista degli addon dalla cache
                ret = _addonListDictionary[cf];
            }
            else
            {
                // Restituisce la lista delle licenze per un determinato utente dal server Asso
                string url = Tools.RegistryGet(Tools.HKLM(), Tools.RegistryMwGateKey(), "ASSO_url_lista_licenze");
                ret = Tools.GetAddonListFromCloud(cf, url);
                // Only non-empty lists are cached, so a user with no licences is queried again
                // each time.
                if (ret?.Count > 0) _addonListDictionary.Add(cf, ret);
            }

            return ret;
        }

        /// <summary>
        /// Restituisce il codice ISTAT di un comune a partire dal nome del comune.
        /// </summary>
        /// <param name="name">Il nome del comune da ricercare.</param>
        /// <returns>Il codice ISTAT del comune cercato per nome.</returns>
        internal static string DB_GetIstatCodeFromDb(string name)
        {
            // Opens an adapter on the database connection string and takes the first match found
            // for the name; null means no municipality matched.
            DBConnectionParams param = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            using (ComuniAdapter adapter = new ComuniAdapter(param))
            {
                var comuni = adapter.GetComuniFromDescrizione(name, true, "10");
                if (comuni.Count == 0) return null;
                return comuni[0].CodiceIstat;
            }
        }

        /// <summary>
        /// Restituisce la Regione attiva indicata nella maschera Configura -> Opzioni.
        /// </summary>
        /// <returns>La Regione attiva indicata nella maschera Configura -> Opzioni.</returns>
        private string DB_GetCurrentRegion()
        {
            // Reads the region code from the options table, taking the first row with quotes and
            // line breaks removed; with no data manager it returns an empty string.
            string query = "select chiave1 from elenco_tabelle where tabella = 'opzioni\\regione'";
            var regions = _dataManager?.ExecuteSelect(query);
            return regions != null ? regions[0].Replace("\"", "").Replace("\r", "").Replace("\n", "") : string.Empty;
        }

        /// <summary>
        /// Restituisce il codice ASL (ultime tre cifre) più frequente tra gli utenti titolari.
        /// </summary>
        private string DB_GetCurrentAsl()
        {
            // Looks at type T users whose code is numeric and at least 3 characters long, takes
            // each code's last three characters, and returns the most frequent one. Ties keep the
            // first code met, since grouping and sorting keep order. Example: "123", "9123", "456"
            // give "123". With no such user it returns null.
            var asl = DB_GetUsersList().Where(u => u.Tipo.Equals(TipoUtente.Titolare) && !string.IsNullOrWhiteSpace(u.CodiceAsl) && u.CodiceAsl.Trim().Length >= 3 && GenericUtils.IsNumeric(u.CodiceAsl)).Select(u => u.CodiceAsl.Substring(u.CodiceAsl.Length - 3)).GroupBy(a => a).OrderByDescending(g => g.Count()).Select(g => g.Key);
            return asl.FirstOrDefault();
        }

        /// <summary>
        /// Restituisce l'utente attivo al momento.
        /// </summary>
        /// <returns>L'utente attivo al momento.</returns>
        private IUser DB_GetCurrentUser()
        {
            return _dataManager?.User;
        }

        /// <summary>
        /// Restituisce la lista degli utenti.
        /// </summary>
        /// <returns>La lista degli utenti.</returns>
        private List<Beans.User> DB_GetUsersList()
        {
            // The cast requires GetListaUtenti to return a List<Beans.User>; with no data manager
            // the result is null.
            return (List<Beans.User>)_dataManager?.GetListaUtenti();
        }

        /// <summary>
        /// Restituisce il valore di un'opzione.
        /// </summary>
        /// <returns>Il valore dell'opzione.</returns>
        private string DB_GetOpzione(TipoOpzione type, string name)
        {
            return _dataManager?.GetOpzione(type, name);
        }

        private void DB_SetOpzione(TipoOpzione type, string name, string value)
        {
            _dataManager?.SetOpzione(type, name, value);
        }

        /// <summary>
        /// After this every DB_ helper acts as unconnected, since the field is null.
        /// </summary>
        private void DB_Disconnetti()
        {
            _dataManager?.Disconnetti();
            _dataManager = null;
        }

        /// <summary>
        /// Minimises this window and starts the request on a background task without waiting, so
        /// true means only that a data manager exists, not that the window opened.
        /// </summary>
        private bool DB_AddMessaggioAzioneVisualModal(string messaggioOAzione, string idPerMittente, string subIdPerMittente)
        {
            if (_dataManager != null)
            {
                WindowState = FormWindowState.Minimized; // Minimizza la form per lasciare visibile la finestra aperta
                Task.Factory.StartNew(() => _dataManager.AddMessaggioAzioneVisualModal(messaggioOAzione, idPerMittente, subIdPerMittente));
            }

            return _dataManager != null;
        }

        /// <summary>
        /// Returns whether a data manager exists, not whether the query found rows; the result is
        /// null without one.
        /// </summary>
        private bool DB_ExecuteSelect(string sql, out List<string> result)
        {
            // Valorizzo il risultato se viene ritornata una collection
            result = _dataManager?.ExecuteSelect(sql);

            return _dataManager != null;
        }

        #endregion

        public bool IsRequestedToHideThisMessage()
        {
            // Same condition FormClosed uses to save the option, so the caller sees what will be
            // saved.
            return chkHideThisMessage.Visible && chkHideThisMessage.Checked;
        }

        public string GetEventualPostAction()
        {
            // Read after the form closes; see _eventualPostAction for what it can hold.
            return _eventualPostAction;        
        }

        #region Logging

        /// <summary>
        /// Looks the log function up again on each use; when it is null the Log* helpers do
        /// nothing.
        /// </summary>
        public static LogExFunction GetLogFunction { get { return DAO.Millewin.DaoTools.GetLogFunction("MilleMessage"); } }
        /// <summary>
        /// With no logger name, the calling method's name is used, taken from one stack frame up.
        /// </summary>
        internal static void LogDebug(string logString, Exception ex = null, string loggerName = "") { GetLogFunction?.Invoke(logString, LogLevel.DEBUG, string.IsNullOrEmpty(loggerName) ? new StackFrame(1).GetMethod().Name : loggerName, ex); }
        internal static void LogInfo(string logString, Exception ex = null, string loggerName = "") { GetLogFunction?.Invoke(logString, LogLevel.INFO, string.IsNullOrEmpty(loggerName) ? new StackFrame(1).GetMethod().Name : loggerName, ex); }
        internal static void LogWarn(string logString, Exception ex = null, string loggerName = "") { GetLogFunction?.Invoke(logString, LogLevel.WARN, string.IsNullOrEmpty(loggerName) ? new StackFrame(1).GetMethod().Name : loggerName, ex); }
        internal static void LogError(string logString, Exception ex = null, string loggerName = "") { GetLogFunction?.Invoke(logString, LogLevel.ERROR, string.IsNullOrEmpty(loggerName) ? new StackFrame(1).GetMethod().Name : loggerName, ex); }
        internal static void LogFatal(string logString, Exception ex = null, string loggerName = "") { GetLogFunction?.Invoke(logString, LogLevel.FATAL, string.IsNullOrEmpty(loggerName) ? new StackFrame(1).GetMethod().Name : loggerName, ex); }

        #endregion

        #region Designer Generated Code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MilleMessage));
            this.SAMPLE_lblIcon = new System.Windows.Forms.Label();
            this.pnlOkButton = new System.Windows.Forms.Panel();
            this.btnOk = new System.Windows.Forms.Button();
            this.pnlWizardButtons = new System.Windows.Forms.Panel();
            this.btnPrevious = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.pnlCustomButtons = new System.Windows.Forms.Panel();
            this.pnlBody = new System.Windows.Forms.Panel();
            this.SAMPLE_label_2 = new System.Windows.Forms.Label();
            this.SAMPLE_pictureBox = new System.Windows.Forms.PictureBox();
            this.SAMPLE_label_1 = new System.Windows.Forms.Label();
            this.pnlHideThisMessage = new System.Windows.Forms.Panel();
            this.chkHideThisMessage = new System.Windows.Forms.CheckBox();
            this.pnlOkButton.SuspendLayout();
            this.pnlWizardButtons.SuspendLayout();
            this.pnlBody.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SAMPLE_pictureBox)).BeginInit();
            this.pnlHideThisMessage.SuspendLayout();
            this.SuspendLayout();
            // 
            // SAMPLE_lblIcon
            // 
            this.SAMPLE_lblIcon.Image = global::MilleMessage.Properties.Resources.lightbulb_32x32;
            this.SAMPLE_lblIcon.Location = new System.Drawing.Point(0, 0);
            this.SAMPLE_lblIcon.Name = "SAMPLE_lblIcon";
            this.SAMPLE_lblIcon.Size = new System.Drawing.Size(80, 80);
            this.SAMPLE_lblIcon.TabIndex = 6;
            this.SAMPLE_lblIcon.Visible = false;
            // 
            // pnlOkButton
            // 
            this.pnlOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlOkButton.Controls.Add(this.btnOk);
            this.pnlOkButton.Location = new System.Drawing.Point(0, 320);
            this.pnlOkButton.Name = "pnlOkButton";
            this.pnlOkButton.Size = new System.Drawing.Size(640, 40);
            this.pnlOkButton.TabIndex = 7;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.Location = new System.Drawing.Point(550, 10);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 6;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // pnlWizardButtons
            // 
            this.pnlWizardButtons.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlWizardButtons.Controls.Add(this.btnPrevious);
            this.pnlWizardButtons.Controls.Add(this.btnNext);
            this.pnlWizardButtons.Location = new System.Drawing.Point(0, 320);
            this.pnlWizardButtons.Name = "pnlWizardButtons";
            this.pnlWizardButtons.Size = new System.Drawing.Size(640, 40);
            this.pnlWizardButtons.TabIndex = 9;
            this.pnlWizardButtons.Visible = false;
            // 
            // btnPrevious
            // 
            this.btnPrevious.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnPrevious.Location = new System.Drawing.Point(410, 10);
            this.btnPrevious.Name = "btnPrevious";
            this.btnPrevious.Size = new System.Drawing.Size(100, 23);
            this.btnPrevious.TabIndex = 10;
            this.btnPrevious.Text = "< Indietro";
            this.btnPrevious.UseVisualStyleBackColor = true;
            this.btnPrevious.Click += new System.EventHandler(this.btnPrevious_Click);
            // 
            // btnNext
            // 
            this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNext.Location = new System.Drawing.Point(525, 10);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(100, 23);
            this.btnNext.TabIndex = 8;
            this.btnNext.Text = "Avanti >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // pnlCustomButtons
            // 
            this.pnlCustomButtons.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlCustomButtons.Location = new System.Drawing.Point(0, 320);
            this.pnlCustomButtons.Name = "pnlCustomButtons";
            this.pnlCustomButtons.Size = new System.Drawing.Size(640, 40);
            this.pnlCustomButtons.TabIndex = 9;
            this.pnlCustomButtons.Visible = false;
            // 
            // pnlBody
            // 
            this.pnlBody.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlBody.BackColor = System.Drawing.SystemColors.Control;
            this.pnlBody.Controls.Add(this.SAMPLE_label_2);
            this.pnlBody.Controls.Add(this.SAMPLE_pictureBox);
            this.pnlBody.Controls.Add(this.SAMPLE_label_1);
            this.pnlBody.Location = new System.Drawing.Point(80, 0);
            this.pnlBody.Name = "pnlBody";
            this.pnlBody.Size = new System.Drawing.Size(562, 300);
            this.pnlBody.TabIndex = 10;
            // 
            // SAMPLE_label_2
            // 
            this.SAMPLE_label_2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SAMPLE_label_2.Location = new System.Drawing.Point(0, 220);
            this.SAMPLE_label_2.Name = "SAMPLE_label_2";
            this.SAMPLE_label_2.Padding = new System.Windows.Forms.Padding(0, 25, 60, 25);
            this.SAMPLE_label_2.Size = new System.Drawing.Size(555, 77);
            this.SAMPLE_label_2.TabIndex = 6;
            this.SAMPLE_label_2.Text = "Puoi cliccare in qualsiasi momento sulla nuova icona per visualizzare gli ultimi d" +
    "ati scaricati relativi ai tuoi assistiti.\r\n";
            this.SAMPLE_label_2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.SAMPLE_label_2.Visible = false;
            // 
            // SAMPLE_pictureBox
            // 
            this.SAMPLE_pictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SAMPLE_pictureBox.ErrorImage = null;
            this.SAMPLE_pictureBox.Image = ((System.Drawing.Image)(resources.GetObject("SAMPLE_pictureBox.Image")));
            this.SAMPLE_pictureBox.InitialImage = null;
            this.SAMPLE_pictureBox.Location = new System.Drawing.Point(0, 114);
            this.SAMPLE_pictureBox.Name = "SAMPLE_pictureBox";
            this.SAMPLE_pictureBox.Size = new System.Drawing.Size(524, 100);
            this.SAMPLE_pictureBox.TabIndex = 5;
            this.SAMPLE_pictureBox.TabStop = false;
            this.SAMPLE_pictureBox.Visible = false;
            // 
            // SAMPLE_label_1
            // 
            this.SAMPLE_label_1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SAMPLE_label_1.Location = new System.Drawing.Point(0, 0);
            this.SAMPLE_label_1.Name = "SAMPLE_label_1";
            this.SAMPLE_label_1.Padding = new System.Windows.Forms.Padding(0, 25, 60, 25);
            this.SAMPLE_label_1.Size = new System.Drawing.Size(555, 115);
            this.SAMPLE_label_1.TabIndex = 4;
            this.SAMPLE_label_1.Text = resources.GetString("SAMPLE_label_1.Text");
            this.SAMPLE_label_1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.SAMPLE_label_1.Visible = false;
            // 
            // pnlHideThisMessage
            // 
            this.pnlHideThisMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlHideThisMessage.Controls.Add(this.chkHideThisMessage);
            this.pnlHideThisMessage.Location = new System.Drawing.Point(0, 300);
            this.pnlHideThisMessage.Name = "pnlHideThisMessage";
            this.pnlHideThisMessage.Size = new System.Drawing.Size(645, 24);
            this.pnlHideThisMessage.TabIndex = 11;
            this.pnlHideThisMessage.Visible = false;
            // 
            // chkHideThisMessage
            // 
            this.chkHideThisMessage.AutoSize = true;
            this.chkHideThisMessage.Location = new System.Drawing.Point(258, 4);
            this.chkHideThisMessage.Name = "chkHideThisMessage";
            this.chkHideThisMessage.Size = new System.Drawing.Size(125, 17);
            this.chkHideThisMessage.TabIndex = 5;
            this.chkHideThisMessage.Text = "Non mostrare più";
            this.chkHideThisMessage.UseVisualStyleBackColor = true;
            // 
            // MilleMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(644, 361);
            this.Controls.Add(this.pnlHideThisMessage);
            this.Controls.Add(this.pnlBody);
            this.Controls.Add(this.SAMPLE_lblIcon);
            this.Controls.Add(this.pnlOkButton);
            this.Controls.Add(this.pnlWizardButtons);
            this.Controls.Add(this.pnlCustomButtons);
            this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MilleMessage";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SUGGERIMENTO - Icona \'Dati scaricati\'";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MilleMessage_FormClosed);
            this.Load += new System.EventHandler(this.MilleMessage_Load);
            this.pnlOkButton.ResumeLayout(false);
            this.pnlWizardButtons.ResumeLayout(false);
            this.pnlBody.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.SAMPLE_pictureBox)).EndInit();
            this.pnlHideThisMessage.ResumeLayout(false);
            this.pnlHideThisMessage.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        #region Plugin specific messages

        /// <summary>
        /// Same derived texts and pictures as the single-page CERTIFICATE_SELECTION case, one step
        /// per page, with the page numbers in the title.
        /// </summary>
        private void SetPageForMultiInfoCertificateSelection(MilleMessageType milleMessageType, params string[] parameters)
        {
            string auth = parameters?[0]?.StartsWith("SARDEGNA") ?? false ? "SARDEGNA" : parameters?[0];
            string certSelection = parameters?[0]?.Equals("SARDEGNA_FIRMA") ?? false ? "di firma" : "di autenticazione";
            string certKeyDescription = parameters?[0]?.Equals("SARDEGNA_FIRMA") ?? false ? $"con il tuo NOME e COGNOME e la data di scadenza della tua CNS" : $"con il tuo CODICE FISCALE e la data di scadenza della tua CNS";
            Bitmap step3Pic = parameters?[0]?.Equals("SARDEGNA_FIRMA") ?? false ? Properties.Resources.certificate_selection_3_NOME : Properties.Resources.certificate_selection_3_CF;
            Bitmap step4Pic = parameters?[0]?.Equals("SARDEGNA_FIRMA") ?? false ? Properties.Resources.certificate_selection_4_NOME : Properties.Resources.certificate_selection_4_CF;

            Width = 660;
            AddTitle($"{auth}: scelta del certificato {certSelection} ({_pageIndex} di {_pageCount})", IconType.INFO);

            // Seleziona in base alla pagina (sub INDEX rispetto alla pageCount iniziale)
            switch (milleMessageType)
            {
                case MilleMessageType.MULTI_INFO_CERTIFICATE_SELECTION___1:
                    AddLabel("Per accedere ai servizi regionali devi selezionare il tuo certificato " + certSelection.ToUpper() + "." + Environment.NewLine + Environment.NewLine + "Nella finestra ''Certificati'' che si aprirà, segui questi semplici passi:" + Environment.NewLine + Environment.NewLine + "1) clicca su ''Altre opzioni'':");
                    AddPictureBox(Properties.Resources.certificate_selection_1);
                    break;
                case MilleMessageType.MULTI_INFO_CERTIFICATE_SELECTION___2:
                    AddLabel("2) scorri i certificati che verranno mostrati e clicca sul certificato " + certKeyDescription + ":");
                    AddPictureBox(step3Pic);
                    break;
                case MilleMessageType.MULTI_INFO_CERTIFICATE_SELECTION___3:
                    AddLabel("3) clicca sul tasto ''OK'':");
                    AddPictureBox(step4Pic);
                    break;
            }

            // Every page, including the last, gets Next and Previous; on the last page Next reads
            // "Fine".
            AddWizardButtons();
        }

        /// <summary>
        /// Every page follows the same frame: wizard title, progress row, blue heading added to the
        /// summary, inputs, then buttons. Pages read earlier answers (user type, fiscal code,
        /// names, region, associations) from the shared store while they are built, so the pages
        /// depend on the order they are shown in. The parameters argument is not read.
        /// </summary>
        private void SetPageForWizardNewUser(MilleMessageType milleMessageType, params string[] parameters)
        {
            string cf = string.Empty, familyname = string.Empty, name = string.Empty, nominativo = string.Empty, userType = string.Empty, regionFromDb = string.Empty;

            switch (milleMessageType)
            {
                // Procedura guidata per creazione nuovo utente: tipo utente
                case MilleMessageType.WIZARD_NEW_USER___TIPO_UTENTE:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddLabel("Benvenuto nella procedura guidata di configurazione di un nuovo utente Millewin.", new List<(string LabelName, string LinkAction)>() { ("procedura guidata", "OPEN_URL=https://faq.example/docs/wizard-nuovo-utente") });
                    AddLabel(string.Empty);

                    AddPageAdvancement();

                    // Valori di default
                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                    // The region code is read once for the page and captured by the combo
                    // callbacks below.
                    regionFromDb = DB_GetCurrentRegion();

                    // Azione: TIPO UTENTE
                    AddLabel("TIPO DI UTENTE", false, false, true, true, true);
                    AddLabel("Scegli il tipo di utente da inserire:");
                    // This combo's callback first runs while the combo itself is being built,
                    // before the contract and rights combos exist. At that moment GetControl
                    // returns disabled placeholders, so the Enabled and SelectedIndex changes have
                    // no effect. They take effect on later user changes; the other combos'
                    // starting state comes from their own defaults and callbacks.
                    AddComboBox(
                        WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente", "Tipo utente",
                        optionValues: new Dictionary<string, string>() { { "Titolare", "T" }, { "Sostituto", "S" }, { "Collaboratore", "C" } },
                        showLabel: false, execActionIfFieldEmpty: false,
                        OnSelectedIndexChanged: (thisControl, selectedItem) =>
                        {
                            // Collaborators get no contract and only type T users get the rights
                            // combo; disabling a combo removes its action through EnabledChanged.
                            GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto").Enabled = !selectedItem.Equals("Collaboratore");
                            GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa").Enabled = selectedItem.Equals("Titolare");

                            if (selectedItem.Equals("Sostituto"))
                            {
                                Control combo = GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto");
                                if (combo is ComboBox cmb)
                                {
                                    // Two listed region codes choose specific contracts for
                                    // substitutes; any other region gets general medicine.
                                    string contractName = regionFromDb.Equals("060") ? "Medico di Continuità Assistenziale" : regionFromDb.Equals("090") ? "Altra specializzazione" : "Medico di medicina Generale";
                                    cmb.SelectedIndex = cmb.Items.IndexOf(contractName);
                                }
                            }

                            // Effettua le registrazioni di azioni di default
                            if (selectedItem.Equals("Titolare"))
                            {
                                Control combo = GetControl(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto");
                                if (combo is ComboBox cmb)
                                {
                                    cmb.SelectedIndex = cmb.Items.IndexOf("Medico di medicina Generale");
                                }
                            }
                            else
                            {
                                // Non-T types also remove the rights action explicitly, in case
                                // the combo was still enabled.
                                RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa");
                            }
                            if (selectedItem.Equals("Collaboratore"))
                            {
                                RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto");
                            }
                        },
                        width: 320);

                    AddLabel("Scegli il tipo di contratto:");
                    // The default is non-empty only for a stored type S in two listed regions; an
                    // empty default falls through to index 0.
                    AddComboBox(
                       WizardAction.SET_OPZIONE_DI_UTENTE, "contratto", "Tipo contratto",
                       optionValues: new Dictionary<string, string>() { { "Medico di medicina Generale", "MMG" }, { "Pediatra di Libera Scelta", "PLS" }, { "Medico di Continuità Assistenziale", "MCA" }, { "Medico Specialista di Struttura Privata Accreditata", "MSP" }, { "Specialista Ambulatoriale", "MSA" }, { "Tirocinante o Specializzando", "MTI" }, { "Altra specializzazione", "MSZ" }, { "Nessuna convenzione SSR", "MKA" } },
                       defaultValue: !userType.Equals("S") ? string.Empty : regionFromDb.Equals("060") ? "Medico di Continuità Assistenziale" : regionFromDb.Equals("090") ? "Altra specializzazione" : string.Empty,
                       showLabel: false, execActionIfFieldEmpty: false,
                       OnSelectedIndexChanged: (thisControl, uselessParam) =>
                       {
                           // userType was read before the type combo stored anything, so this
                           // reflects the type stored on an earlier visit; it runs at build time
                           // and on each selection change.
                           thisControl.Enabled = userType?.Equals("C") != true;
                       },
                       width: 320);

                    AddLabel("Assegna i diritti dei collaboratori:", new List<(string LabelName, string LinkAction)>() { ("diritti dei collaboratori", "OPEN_URL=https://faq.example/docs/wizard-titolare#assegnare-i-diritti-dei-collaboratori") });
                    AddComboBox(
                       WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa", "Diritti collaboratori",
                       optionValues: new Dictionary<string, string>() { { "Collaboratori con diritti limitati", "0" }, { "Collaboratori con diritti NON limitati", "1" } },
                       showLabel: false, execActionIfFieldEmpty: false,
                       OnSelectedIndexChanged: (thisControl, uselessParam) =>
                       {
                           // By the time this combo is built the type combo has stored its value,
                           // so the rights combo starts enabled only for T, or when no type is
                           // stored at all.
                           thisControl.Enabled = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente")?.Equals("T") ?? true;
                       },
                       width: 320);

                    AddWizardButtons();
                    break;

                // Procedura guidata per creazione nuovo utente: dati identificativi
                case MilleMessageType.WIZARD_NEW_USER___DATI_IDENTIFICATIVI:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    // Dati identificativi
                    AddLabel("DATI IDENTIFICATIVI", false, false, true, true, true);
                    AddLabel("Inserisci i dati identificativi del nuovo utente:");
                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                    // Type T users split on a registry flag. Without cloud authentication the
                    // fiscal code is checked against the remote user service. With it, a
                    // 7-character group code is also asked for and checked. Other types get only
                    // the base fiscal code checks.
                    bool usertypeWithoutUserId = userType.Equals("T") && !REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA();
                    bool usertypeWithUserId = userType.Equals("T") && REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA();

                    // Se il codice fiscale viene modificato, rimuove i dati inseriti nelle pagine successive
                    string cfOLD = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                    // Compares the code stored before this page was built with the one stored
                    // after leaving the field. When both are non-blank and differ, every answer
                    // except type, contract, rights and the code itself is removed, and their
                    // summary rows are marked disabled, so later pages start fresh. At build time
                    // the two values are equal and nothing is removed.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf", "Codice fiscale (obbligatorio)", isRequired: true, characterCasing: CharacterCasing.Upper, OnLostFocus: (thisControl, uselessParam) =>
                    {
                        string newCf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(cfOLD) && !string.IsNullOrWhiteSpace(newCf) && !cfOLD.Equals(newCf))
                        {
                            // Rimuove le actions inserite nelle altre finestre (tutto tranne: tipo_utente, contratto, segretaria_estesa, ut_cf)
                            List<string> listKeys = _wizardEnqueuedActions.Keys.Where(i => !i.Equals(GetWizardActionKey(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente")) && !i.Equals(GetWizardActionKey(WizardAction.SET_OPZIONE_DI_UTENTE, "contratto")) && !i.Equals(GetWizardActionKey(WizardAction.SET_OPZIONE_DI_UTENTE, "opzioni\\segretaria_estesa")) && !i.Equals(GetWizardActionKey(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf"))).ToList();
                            foreach (string key in listKeys)
                            {
                                RemoveWizardAction(key);
                            }
                        }
                    }, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_FISCAL_CODE_SINTAX, WizardFieldRequirement.VERIFY_DUPLICATE_FISCAL_CODE_IN_DB, (usertypeWithoutUserId ? WizardFieldRequirement.VERIFY_USER_ON_ASSO : WizardFieldRequirement.REQUIRED_FIELD) });

                    // Nei casi in cui sia necessario autenticarsi nel cloud, viene richiesto anche il codice di Medicina di Gruppo
                    if (usertypeWithUserId)
                    {
                        // Both rules on this field run against the stored answers, so the remote
                        // check sees the fiscal code and this code together.
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "userid", "Codice di Medicina di Gruppo (obbligatorio)", isRequired: true, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_7, WizardFieldRequirement.VERIFY_USER_ON_ASSO });
                    }
                    else
                    {
                        // Non-T users or no-authentication setups must not keep a group code from
                        // an earlier choice.
                        RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "userid");
                    }

                    AddWizardButtons();
                    break;

                case MilleMessageType.WIZARD_NEW_USER___DATI_ANAGRAFICI:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    AddLabel("DATI ANAGRAFICI", false, false, true, true, true);

                    // Per i titolari recupera i dati anagrafici dal cloud
                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                    // For type T users, names are prefilled from cloud data found by the stored
                    // fiscal code and group code. The full name is the first name in title case
                    // plus the surname in upper case: "ab cd" and "ef" give "Ab Cd EF".
                    if ("T".Equals(userType))
                    {
                        cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        string cmg = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "userid") ?? string.Empty;
                        // Usually served from the cache filled when the identifiers page passed
                        // its remote check.
                        Dictionary<string, string> medicoDati = ASSO_GetUserDataFromCloud(cf, cmg);
                        familyname = medicoDati.ContainsKey("cognomeuser") ? medicoDati["cognomeuser"] : string.Empty;
                        name = medicoDati.ContainsKey("nomeuser") ? medicoDati?["nomeuser"] : string.Empty;
                        nominativo = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name?.ToLower() ?? String.Empty) + " " + familyname?.ToUpper();
                    }

                    // Without a name from the cloud, the text falls back to a generic "del nuovo
                    // utente".
                    string messageRow1 = !string.IsNullOrWhiteSpace(nominativo) ? "di " + nominativo : "del nuovo utente";
                    string messageRow2 = "T".Equals(userType) ? $"Verifica e completa i dati anagrafici {messageRow1}." : "Inserisci i dati anagrafici del nuovo utente.";
                    string linkRow3 = "C".Equals(userType) ? "Utente -> Dati personali" : "Medico -> Dati personali";
                    AddLabel(messageRow2 + Environment.NewLine + Environment.NewLine + NON_MANDATORY_FIELDS + " ''" + linkRow3 + "''." + Environment.NewLine + Environment.NewLine, new List<(string LabelName, string LinkAction)>() { (linkRow3, "OPEN_URL=https://faq.example/docs/modifica-dati") });

                    // Non-collaborators get a help link on the "Titolo" label.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "qualifica", "Titolo", links: "C".Equals(userType) ? null : new List<(string LabelName, string LinkAction, int NameCount)>() { ("Titolo", "OPEN_URL=https://faq.example/docs/info-titolo", 1) });
                    // The cloud names are only defaults, so answers typed on an earlier visit win.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "nomeuser", "Nome (obbligatorio)", isRequired: true, defaultValue: name);
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "cognomeuser", "Cognome (obbligatorio)", isRequired: true, defaultValue: familyname);
                    // Optional date that stays empty unless the picker is ticked.
                    AddDateTimePicker(WizardAction.SET_ATTRIBUTO_UTENTE, "nascita", "Data di nascita", isRequired: false, execActionIfFieldEmpty: false);

                    AddWizardButtons();
                    break;

                case MilleMessageType.WIZARD_NEW_USER___DATI_PERSONALI:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    AddLabel("DATI PERSONALI", false, false, true, true, true);
                    // Built from the names stored on the previous page.
                    nominativo = GetNominativoFromSessionData();

                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;

                    string messageRow4 = "T".Equals(userType) ? $"Verifica e completa i dati personali di {nominativo}." : "Inserisci i dati personali del nuovo utente.";
                    string linkRow5 = "C".Equals(userType) ? "Utente -> Dati personali" : "Medico -> Dati personali";
                    string linkRow6 = "T".Equals(userType) ? "https://faq.example/docs/wizard-titolare#dati-personali" : "https://faq.example/docs/wizard-sostituto#dati-personali";
                    // Two links: the first "dati personali" in the text, and the menu path.
                    AddLabel(messageRow4 + Environment.NewLine + Environment.NewLine + NON_MANDATORY_FIELDS + " ''" + linkRow5 + "''." + Environment.NewLine + Environment.NewLine, new List<(string LabelName, string LinkAction, int NameCount)>() { ("dati personali", "OPEN_URL=https://faq.example/docs/info-dati", 1), (linkRow5, "OPEN_URL=https://faq.example/docs/modifica-dati", 1) });

                    // Regione
                    regionFromDb = DB_GetCurrentRegion();
                    // Either branch stores the region name under REMEMBER_CHOICE regione; the
                    // add-on page maps that name back to its code.
                    if (!string.IsNullOrWhiteSpace(regionFromDb))
                    {
                        // The region name is shown read-only, and the combo branch stores the
                        // region name too. First() throws if the database code is not in
                        // WIZARD_NEW_USER_REGIONS.
                        AddTextBox(WizardAction.REMEMBER_CHOICE, "regione", "Regione (non modificabile)", WIZARD_NEW_USER_REGIONS.First(i => i.Value.Equals(regionFromDb)).Key, isRequired: true, readOnly: true, execActionIfFieldEmpty: false);
                    }
                    else
                    {
                        // The combo shows and stores the region name, the key of
                        // WIZARD_NEW_USER_REGIONS.
                        AddComboBox(WizardAction.REMEMBER_CHOICE, "regione", "Regione (obbligatorio)", WIZARD_NEW_USER_REGIONS.ToDictionary(r => r.Key, r => r.Key), execActionIfFieldEmpty: false, isRequired: true);
                    }

                    // Defaults to the most frequent three-digit code among type T users; null
                    // leaves the field empty.
                    string aslFromDb = DB_GetCurrentAsl();
                    // Must be exactly 3 characters and numeric.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_usl", "ASL (obbligatorio)", defaultValue: aslFromDb, isRequired: true, execActionIfFieldEmpty: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_3, WizardFieldRequirement.IS_NUMERIC });
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "distretto_usl", "Distretto", execActionIfFieldEmpty: false);
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_pi", "Partita IVA", execActionIfFieldEmpty: false);

                    // Dati professionali (non previsti per i collaboratori)
                    if (!"C".Equals(userType))
                    {
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "codice_regionale", "Codice regionale", execActionIfFieldEmpty: false);
                        // Two letters, no digits, upper-cased while typed.
                        AddTextBox(WizardAction.SET_OPZIONE_DI_UTENTE, "provincia_iscrizione_albo", "Albo provincia", characterCasing: CharacterCasing.Upper, isRequired: false, execActionIfFieldEmpty: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.IS_NOT_NUMERIC, WizardFieldRequirement.VERIFY_LENGHT_2 });
                        AddTextBox(WizardAction.SET_OPZIONE_DI_UTENTE, "numero_iscrizione_albo", "Albo N° iscrizione", execActionIfFieldEmpty: false);
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_tp", "Titoli professionali", execActionIfFieldEmpty: false);
                    }
                    else
                    {
                        // Collaborators drop any professional answers stored on an earlier visit.
                        RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "codice_regionale");
                        RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "provincia_iscrizione_albo");
                        RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "numero_iscrizione_albo");
                        RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_tp");
                    }

                    // Per i titolari recupera i dati dal cloud
                    if ("T".Equals(userType))
                    {
                        cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                        string cmg = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "userid") ?? string.Empty;
                        // For type T users, the group code field appears here only when it was not
                        // asked on the identifiers page, read-only when the cloud supplies it. The
                        // activation code is always required, read-only when supplied by the
                        // cloud, and validated by GetCodiceAbilitazione.
                        Dictionary<string, string> medicoDati = ASSO_GetUserDataFromCloud(cf, cmg);

                        // Aggiunta codice medicina di gruppo
                        if (!REG_IsCloudAuthenticationRequiredForService_ANAGRAFICA())
                        {
                            AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "userid", "Codice di Medicina di Gruppo" + (medicoDati.ContainsKey("userid") ? " (non modificabile)" : ""), defaultValue: medicoDati.ContainsKey("userid") ? medicoDati["userid"] : string.Empty, isRequired: false, readOnly: medicoDati.ContainsKey("userid"), fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_7 });
                        }

                        // Codice di attivazione obbligatorio
                        AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "mw_attivazione", "Codice attivazione (" + (medicoDati.ContainsKey("mw_attivazione") ? "non modificabile" : "obbligatorio") + ")", defaultValue: medicoDati.ContainsKey("mw_attivazione") ? medicoDati["mw_attivazione"] : string.Empty, isRequired: true, readOnly: medicoDati.ContainsKey("mw_attivazione"), fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_MW_ACTIVATION_CODE });
                    }
                    else
                    {
                        // Other types must not keep a group code or activation code from an
                        // earlier choice.
                        RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "userid");
                        RemoveWizardAction(WizardAction.SET_ATTRIBUTO_UTENTE, "mw_attivazione");
                    }

                    AddWizardButtons();
                    break;

                case MilleMessageType.WIZARD_NEW_USER___RECAPITI:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    AddLabel("RECAPITI", false, false, true, true, true);
                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                    // Built from the names stored earlier.
                    nominativo = GetNominativoFromSessionData();
                    string linkRow7 = "C".Equals(userType) ? "Utente -> Dati personali" : "Medico -> Dati personali";
                    AddLabel("Inserisci i recapiti di " + nominativo + "." + Environment.NewLine + Environment.NewLine + MISSING_FIELDS + " ''" + linkRow7 + "''." + Environment.NewLine + Environment.NewLine, new List<(string LabelName, string LinkAction, int NameCount)>() { (linkRow7, "OPEN_URL=https://faq.example/docs/modifica-dati", 1) });

                    // Contact fields are optional; each listed rule is checked only when its box
                    // is non-empty.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "indirizzo", "Indirizzo", isRequired: false);
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "civico", "Numero civico", isRequired: false);
                    // A city must match a municipality in the database.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "citta", "Città", isRequired: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_ISTAT_CODE });
                    // A postcode must be numeric and exactly 5 characters.
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "cap", "CAP", isRequired: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.IS_NUMERIC, WizardFieldRequirement.VERIFY_LENGHT_5 });
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "provincia", "Sigla Provincia", isRequired: false, characterCasing: CharacterCasing.Upper, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.IS_NOT_NUMERIC, WizardFieldRequirement.VERIFY_LENGHT_2 });
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "telefono", "Telefono", isRequired: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_PHONE_NUMBER });
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "tel_cell", "Cellulare", isRequired: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_MOBILE_NUMBER });
                    AddTextBox(WizardAction.SET_ATTRIBUTO_UTENTE, "email", "E-mail", isRequired: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_EMAIL_ADDRESS });
                    AddTextBox(WizardAction.SET_OPZIONE_DI_UTENTE, "pec", "PEC", isRequired: false, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_PEC_ADDRESS });

                    AddWizardButtons();
                    break;

                // Procedura guidata per creazione nuovo utente: utenti associati
                case MilleMessageType.WIZARD_NEW_USER___ASSOCIATI:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    AddLabel("UTENTI ASSOCIATI", false, false, true, true, true);
                    nominativo = GetNominativoFromSessionData();
                    // This fiscal code keeps the new user out of the candidate lists and becomes
                    // the first part of each association key.
                    string cf2 = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;

                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                    string messageRow8 = "T".Equals(userType) ? $"Scegli i titolari, sostituti e collaboratori associati di {nominativo}" : "S".Equals(userType) ? $"Scegli a quali titolari {nominativo} sarà associato come sostituto" : $"Scegli a quali titolari {nominativo} sarà associato come collaboratore";
                    string messageRow9 = "T".Equals(userType) ? $"NB: al primo accesso a Millewin verrà chiesto a {nominativo} e a ciascuno dei titolari selezionati di confermare (o rifiutare) l'associazione" : $"NB: al primo accesso a Millewin verrà chiesto a ciascuno dei titolari selezionati di confermare (o rifiutare) l'associazione";
                    AddLabel(messageRow8 + Environment.NewLine + Environment.NewLine + messageRow9, new List<(string LabelName, string LinkAction, int NameCount)>() { ("associati", "OPEN_URL=https://faq.example/docs/diritti-associati", 1), ("associato", "OPEN_URL=https://faq.example/docs/diritti-associati", 1) });

                    // With no user list there are no association checkboxes, so no association
                    // answers are stored.
                    List<Beans.User> users = DB_GetUsersList();
                    if (users == null)
                    {
                        AddLabel("Nessun altro utente presente in archivio.");
                        AddLabel(string.Empty);
                    }
                    else
                    {
                        AddLabel("TITOLARI", true, true, true, false);
                        // Type T users are offered to every user type.
                        IEnumerable<Beans.User> titolari = users.Where(u => !cf2.Equals(u.CodiceFiscale) && u.Tipo.Equals(TipoUtente.Titolare));
                        if (titolari.Count() > 0)
                        {
                            // The select-all state is stored but kept out of the summary, because
                            // its name contains "check". Ticking it sets every checkbox whose name
                            // starts with the group's action name, and each box fires its own
                            // handler and stores its answer.
                            AddCheckBox(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_titolari", "Seleziona tutti", showLabel: true, bold: true, execActionIfUnchecked: true, OnCheckedChanged: (thisControl, _) =>
                            {
                                pnlBody.Controls.OfType<CheckBox>().Where(c => c.Name.StartsWith("ASSOCIA_UTENTE_TITOLARE")).ToList().ForEach(c => c.Checked = ((CheckBox)thisControl).Checked);
                            });
                            foreach (Beans.User titolare in titolari)
                            {
                                // The option name is "newCf#IdEsa#cf"; the add-on page splits on
                                // '#' and reads index 2 as the associated user's fiscal code.
                                // Unticked boxes leave no answer.
                                AddCheckBox(WizardAction.ASSOCIA_UTENTE_TITOLARE, $"{cf2}#{titolare.IdMw.IdEsa}#{titolare.CodiceFiscale}", $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(titolare.Nome.ToLower())} {titolare.Cognome?.ToUpper()} ({titolare.Tipo})", indent: true, execActionIfUnchecked: false);
                            }
                        }
                        else
                        {
                            AddLabel("Nessun medico titolare presente in archivio.");
                            AddLabel(string.Empty);
                        }

                        if ("T".Equals(userType))
                        {
                            // Substitute and collaborator groups are offered only when the new
                            // user is type T.
                            AddLabel("SOSTITUTI", true, true, true, false);
                            IEnumerable<Beans.User> sostituti = users.Where(u => !cf2.Equals(u.CodiceFiscale) && u.Tipo.Equals(TipoUtente.Sostituto));
                            if (sostituti.Count() > 0)
                            {
                                AddCheckBox(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_sostituti", "Seleziona tutti", showLabel: true, bold: true, execActionIfUnchecked: true, OnCheckedChanged: (thisControl, _) =>
                                {
                                    pnlBody.Controls.OfType<CheckBox>().Where(c => c.Name.StartsWith("ASSOCIA_UTENTE_SOSTITUTO")).ToList().ForEach(c => c.Checked = ((CheckBox)thisControl).Checked);
                                });
                                foreach (Beans.User sostituto in sostituti)
                                {
                                    AddCheckBox(WizardAction.ASSOCIA_UTENTE_SOSTITUTO, $"{cf2}#{sostituto.IdMw.IdEsa}#{sostituto.CodiceFiscale}", $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(sostituto.Nome.ToLower())} {sostituto.Cognome?.ToUpper()} ({sostituto.Tipo})", indent: true, execActionIfUnchecked: false);
                                }
                            }
                            else
                            {
                                AddLabel("Nessun medico sostituto presente in archivio.");
                                AddLabel(string.Empty);
                            }

                            AddLabel("COLLABORATORI", true, true, true, false);
                            IEnumerable<Beans.User> collaboratori = users.Where(u => !cf2.Equals(u.CodiceFiscale) && u.Tipo.Equals(TipoUtente.Collaboratore));
                            if (collaboratori.Count() > 0)
                            {
                                AddCheckBox(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_collaboratori", "Seleziona tutti", showLabel: true, bold: true, execActionIfUnchecked: true, OnCheckedChanged: (thisControl, _) =>
                                {
                                    pnlBody.Controls.OfType<CheckBox>().Where(c => c.Name.StartsWith("ASSOCIA_UTENTE_COLLABORATORE")).ToList().ForEach(c => c.Checked = ((CheckBox)thisControl).Checked);
                                });
                                foreach (Beans.User collaboratore in collaboratori)
                                {
                                    AddCheckBox(WizardAction.ASSOCIA_UTENTE_COLLABORATORE, $"{cf2}#{collaboratore.IdMw.IdEsa}#{collaboratore.CodiceFiscale}", $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(collaboratore.Nome.ToLower())} {collaboratore.Cognome?.ToUpper()} ({collaboratore.Tipo})", indent: true, execActionIfUnchecked: false);
                                }
                            }
                            else
                            {
                                AddLabel("Nessun collaboratore presente in archivio.");
                                AddLabel(string.Empty);
                            }
                        }
                        else
                        {
                            // Other types drop select-all states and associations stored on an
                            // earlier visit as type T.
                            RemoveWizardAction(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_sostituti");
                            RemoveWizardAction(WizardAction.REMEMBER_CHOICE, "seleziona_check_associati_per_collaboratori");
                            RemoveWizardActionsOfType(WizardAction.ASSOCIA_UTENTE_SOSTITUTO);
                            RemoveWizardActionsOfType(WizardAction.ASSOCIA_UTENTE_COLLABORATORE);
                        }
                    }

                    AddWizardButtons();
                    break;

                case MilleMessageType.WIZARD_NEW_USER___ADDON_ATTIVI:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    var addons = new List<(string AddonCode, string AddonDescription, string SupplierId, string AddonLogicalId, string ExpireDate, string UserId, string IdLicense)>();
                    nominativo = GetNominativoFromSessionData();

                    // Carica gli addon di progetto
                    cf = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "ut_cf") ?? string.Empty;
                    userType = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "tipo_utente") ?? string.Empty;
                    // Type T users use their own licence list. Other types combine the lists of
                    // every associated type T user found in the stored association keys, so the
                    // associations page must come first.
                    if ("T".Equals(userType))
                    {
                        // Restituisce il codice utente per recuperare le licenze (addons) dal server Asso
                        addons = ASSO_GetAddonListFromCloud(cf);
                    }
                    else
                    {
                        // Per gli altri utenti identifica gli addon posseduti dagli eventuali titolari associati
                        foreach (string titolareAssociatoKey in GetWizardActionsOfType(WizardAction.ASSOCIA_UTENTE_TITOLARE).Keys)
                        {
                            // Index 2 of the "newCf#IdEsa#cf" option name is the associated user's
                            // fiscal code.
                            string titolareAssociatoCF = titolareAssociatoKey.Split('#')[2];
                            addons.AddRange(ASSO_GetAddonListFromCloud(titolareAssociatoCF));
                        }
                    }
                    // Removes hidden codes before listing and before matching credentials.
                    if (addons.Any()) addons = addons.Where(a => !WIZARD_NEW_USER_ADDONS_TO_HIDE.Contains(a.AddonCode)).ToList();

                    // Elenca gli addon di progetto
                    string textForNominativeUser = "T".Equals(userType) ? $"Per {nominativo}" : $"Per i titolari associati di {nominativo}";
                    string textForNominativeUserNoAddon = "T".Equals(userType) ? $"Per {nominativo}" : $"Per i titolari associati di {nominativo}";
                    string linkRow10 = "T".Equals(userType) ? $"https://faq.example/docs/wizard-titolare#addon-di-progetto" : "S".Equals(userType) ? $"https://faq.example/docs/wizard-sostituto#addon-di-progetto" : $"https://faq.example/docs/wizard-collaboratore#addon-di-progetto";
                    AddLabel("ADDON DI PROGETTO", false, false, true, true);
                    if (addons.Any())
                    {
                        string addonFound;
                        // Type T users see each add-on with its expiry date; other types see one
                        // line per add-on code, with the first description found.
                        if ("T".Equals(userType))
                        {
                            addonFound = string.Join(Environment.NewLine, addons.Select(a => " - " + a.AddonDescription + " (scadenza: " + a.ExpireDate + ")"));
                        }
                        else
                        {
                            addonFound = string.Join(Environment.NewLine, addons.GroupBy(a => a.AddonCode).Select(a => a.First()).Select(a => " - " + a.AddonDescription));
                        }
                        AddLabel($"{textForNominativeUser} risultano disponibili i seguenti addon di progetto:" + Environment.NewLine + Environment.NewLine + addonFound, new List<(string LabelName, string LinkAction, int NameCount)>() { ("addon di progetto", $"OPEN_URL={linkRow10}", 1) });
                    }
                    else
                    {
                        AddLabel($"{textForNominativeUserNoAddon} non risultano addon di progetto.", new List<(string LabelName, string LinkAction, int NameCount)>() { ("addon di progetto", $"OPEN_URL={linkRow10}", 1) });
                    }

                    // Individua le credenziali richieste dagli addon di progetto
                    List<(string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto)> addonsWithCredentials;
                    // Types other than C always get a fixed first credential with a PIN field,
                    // then any sets required by their add-ons.
                    var credentials = new List<(string addon, string description, string helpUrl, bool setUpFornitoEsterno)>();
                    if (!"C".Equals(userType))
                    {
                        credentials.Add(("sogei", "per i servizi MEF", "", true));
                    }
                    foreach (var addon in addons)
                    {
                        // Blank codes and codes without an entry in the table add no credentials.
                        if (!string.IsNullOrWhiteSpace(addon.AddonCode) && WIZARD_NEW_USER_ADDONS_WITH_CREDENTIALS.TryGetValue(addon.AddonCode, out addonsWithCredentials))
                        {
                            foreach ((string AddonCode, string Description, string helpUrl, bool setUpFornitoEsterno, bool requiredByTitolare, bool requiredBySostituto) credentialSet in addonsWithCredentials)
                            {
                                if (!string.IsNullOrWhiteSpace(credentialSet.AddonCode) && ("T".Equals(userType) || ("S".Equals(userType) && credentialSet.requiredByTitolare) || ("C".Equals(userType) && credentialSet.requiredBySostituto)))
                                {
                                    // Identical tuples coming from different add-on codes are
                                    // added once.
                                    if (!credentials.Contains((credentialSet.AddonCode, credentialSet.Description, credentialSet.helpUrl, credentialSet.setUpFornitoEsterno)))
                                    {
                                        credentials.Add((credentialSet.AddonCode, credentialSet.Description, credentialSet.helpUrl, credentialSet.setUpFornitoEsterno));
                                    }
                                }
                            }
                        }
                    }

                    // Tipo sostituto: chiede se ha credenziali proprie
                    if ("S".Equals(userType))
                    {
                        // The substitute block is titled and added to the summary.
                        AddLabel(string.Empty);
                        AddLabel($"CONFIGURAZIONE SOSTITUTO", false, false, true, true, true);
                        // Maps the stored region name to its code and then to an authentication
                        // mode; regions without a mode skip the first checkbox.
                        if (WIZARD_NEW_USER_AUTH_MODE.TryGetValue(WIZARD_NEW_USER_REGIONS[GetEnqueuedValue(WizardAction.REMEMBER_CHOICE, "regione")], out WizardNewUserAuthMode authMode))
                        {
                            AddLabel($"Metti la spunta se il sostituto {nominativo} ha {(authMode.Equals(WizardNewUserAuthMode.SMARTCARD) ? "una PROPRIA smartcard" : "un PROPRIO token")} per l'accesso ai servizi regionali:");
                            // Stores "0" when ticked and "1" when not.
                            AddCheckBox(WizardAction.SET_OPZIONE_DI_UTENTE, "no_credenziali", authMode.Equals(WizardNewUserAuthMode.SMARTCARD) ? $"{nominativo} ha una smartcard PERSONALE" : authMode.Equals(WizardNewUserAuthMode.TOKEN) ? $"{nominativo} ha un token PERSONALE" : $"{nominativo} ha credenziali PROPRIE", bold: false, defaultValue: false, indent: true, optionValueIfChecked: "0", optionValueIfNotChecked: "1");
                            AddLabel(string.Empty);
                        }

                        AddLabel($"Metti la spunta se il sostituto {nominativo} ha il proprio ricettario:");
                        // Stores "1" when ticked and "0" when not; both values are kept because
                        // "0" is neither blank nor "false".
                        AddCheckBox(WizardAction.SET_OPZIONE_DI_UTENTE, "con_ricettario", $"{nominativo} ha il proprio ricettario", bold: false, defaultValue: false, indent: true, optionValueIfChecked: "1", optionValueIfNotChecked: "0");
                    }
                    else
                    {
                        // Other types clear the substitute heading's summary row and both answers.
                        RemoveWizardReport("CONFIGURAZIONE SOSTITUTO");
                        RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "no_credenziali");
                        RemoveWizardAction(WizardAction.SET_OPZIONE_DI_UTENTE, "con_ricettario");
                    }

                    // Gestisce la form per il salvataggio delle credenziali annesse ai progetti
                    string credentailsOwner = userType.Equals("T") ? string.Empty : "PERSONALI ";
                    if (credentials.Count > 0)
                    {
                        AddLabel(string.Empty);
                        AddLabel($"CREDENZIALI DI PROGETTO", false, false, true, true, true);
                        AddLabel($"Inserisci le credenziali {credentailsOwner}fornite a {nominativo} per i seguenti progetti." + Environment.NewLine + Environment.NewLine + MISSING_CREDENTIALS);
                    }

                    foreach ((string addon, string description, string helpUrl, bool setUpFornitoEsterno) credential in credentials)
                    {
                        // A link is made only when there is a help URL, and the credential
                        // description is the link name.
                        string linkAction = !string.IsNullOrWhiteSpace(credential.helpUrl) ? $"OPEN_URL={credential.helpUrl}" : string.Empty;
                        
                        AddLabel($"Inserisci le credenziali {credentailsOwner}di {nominativo} {credential.description}:", new List<(string LabelName, string LinkAction, int NameCount)>() { (credential.description, linkAction, 1) }, false, false, true, false, false, false);
                        // Each block is keyed "cf#id" under SALVA_CREDENZIALI and is optional;
                        // setUpFornitoEsterno adds PIN fields.
                        AddCredentialsForm(WizardAction.SALVA_CREDENZIALI, cf, credential.addon, isRequired: false, isPinRequired: credential.setUpFornitoEsterno, confirmPassword: false);
                    }

                    // Rimuove le credenziali non più previste
                    GetWizardActionsOfType(WizardAction.SALVA_CREDENZIALI).ToList().ForEach(a =>
                    {
                        // Removes stored blocks whose id, the part after '#', is no longer
                        // offered, e.g. after the associations changed.
                        string id = GetWizardActionTypeAndOptionName(a.Key)[1].Split('#')[1];
                        if (!credentials.Select(c => c.addon).Contains(id)) RemoveWizardAction(a.Key);
                    });

                    AddWizardButtons();
                    break;

                // Procedura guidata per creazione nuovo utente: credenziali Millewin
                case MilleMessageType.WIZARD_NEW_USER___CREDENZIALI_MILLEWIN:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    // Azione: LOGIN
                    AddLabel("CREDENZIALI MILLEWIN", false, false, true, true, true);
                    nominativo = GetNominativoFromSessionData();
                    AddLabel("Scegli le credenziali Millewin di " + nominativo + ":");
                    // The Millewin username field lower-cases its input as typed. It must be more
                    // than 3 characters, contain no spaces or tabs, and not match an existing
                    // username.
                    AddTextBox(WizardAction.CREA_UTENTE_MILLEWIN, "Millewin", "Nome utente (obbligatorio)", characterCasing: CharacterCasing.Lower, isRequired: true, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_GREATER_THAN_3, WizardFieldRequirement.VERIFY_NOT_WHITE_SPACES, WizardFieldRequirement.VERIFY_DUPLICATE_USERNAME_MW_IN_DB });
                    // A fixed provisional password in a read-only field; Next checks that it is
                    // exactly 8 characters. Its change callback edits the first rich text box on
                    // the page, which is added just below; the build-time call goes through
                    // OnLostFocus, so this callback does not run then.
                    AddTextBox(WizardAction.REMEMBER_CHOICE, "password_mw", "Password provvisoria (non modificabile)", "MILLEWIN", showLabel: true, readOnly: true, isRequired: true, execActionIfFieldEmpty: false, OnTextChanged: (thisControl, uselessParam) =>
                    {
                        RichTextBox rtb = pnlBody.Controls.OfType<RichTextBox>().FirstOrDefault();
                        if (rtb != null)
                        {
                            // Takes the span from the last \cf1 to the last \cf0 and replaces it
                            // with \cf1, the field text and \cf0, so only the password shown in
                            // red changes.
                            string text = rtb.Rtf.Substring(rtb.Rtf.LastIndexOf(@"\cf1"), rtb.Rtf.LastIndexOf(@"\cf0") - rtb.Rtf.LastIndexOf(@"\cf1"));
                            rtb.Rtf = rtb.Rtf.Replace(text + @"\cf0", @"\cf1 " + thisControl.Text + @" \cf0");
                        }
                    }, fieldRequirements: new WizardFieldRequirement[] { WizardFieldRequirement.VERIFY_LENGHT_8 });
                    // The RTF reads the password from the field just created via GetControl; here
                    // colour entry 1 is red.
                    AddRichTextBox(@"{\rtf1\ansi{\colortbl;\red255\green0\blue0;} \cf1\b\line \tab\tab\tab\tab \cf1 IMPORTANTE! \cf0 \line \line La password provvisoria da comunicare a " + nominativo + @" è: \line \line \tab\tab\tab\tab    \cf1 " + GetControl(WizardAction.REMEMBER_CHOICE, "password_mw").Text + @" \cf0 \line \line Al primo accesso a Millewin verrà chiesto di sostituirla con la password definitiva. \b0\line\line", AUTO_SCROLL_MARGIN_WIDTH, RichTextBoxScrollBars.None);

                    AddWizardButtons();
                    break;

                // Procedura guidata per creazione nuovo utente: riepilogo
                case MilleMessageType.WIZARD_NEW_USER___FINE:
                    AddTitle($"Configurazione nuovo utente ({_pageIndex} di {_pageCount})", IconType.WIZARD);

                    AddPageAdvancement();

                    AddLabel("PROCEDURA TERMINATA", false, false, true, true);
                    AddLabel("Dati utente inseriti correttamente.");
                    AddLabel("Riepilogo dati utente:", true);
                    // Shows empty and unticked answers but hides rows marked as not to run.
                    AddWizardReport(showEmptyFields: true, showUncheckedFields: true, showDontExecFields: false);
                    AddLabel("Fare click sul tasto ''Fine'' per creare l'utente con i dati inseriti.");

                    AddWizardButtons();
                    break;
            }
        }

        private string GetNominativoFromSessionData()
        {
            // Example: stored names "ab" and "cd" give "Ab CD"; with nothing stored the result is
            // a single space.
            string family = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "cognomeuser") ?? string.Empty;
            string name = GetEnqueuedValue(WizardAction.SET_ATTRIBUTO_UTENTE, "nomeuser") ?? string.Empty;
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name?.ToLower() ?? string.Empty) + " " + family.ToUpper();
        }

        private void SetPageForMultiInfoDemo(MilleMessageType milleMessageType, params string[] parameters)
        {
            // A three-page demo of the paging and buttons, with no wizard answers.
            AddTitle($"DEMO info a pagine multiple ({_pageIndex} di {_pageCount})", IconType.INFO);

            // Seleziona in base alla pagina (sub INDEX rispetto alla pageCount iniziale)
            switch (milleMessageType)
            {
                case MilleMessageType.MULTI_INFO_DEMO___1:
                    AddLabel("Clicca sul tasto ''Avanti'' (1)");
                    break;
                case MilleMessageType.MULTI_INFO_DEMO___2:
                    AddLabel("Clicca sul tasto ''Avanti'' (2)");
                    break;
                case MilleMessageType.MULTI_INFO_DEMO___3:
                    AddLabel("Clicca sul tasto ''Fine'' (3)");
                    break;
            }

            AddWizardButtons();
        }

        #endregion
    }
}
