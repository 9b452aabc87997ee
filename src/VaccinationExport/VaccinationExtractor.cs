/*
 * Collects a patient's vaccination records, shows them in the host extractor form's grid, and
 * sends pending ones to a remote vaccination service. That service is reached through a client
 * object that is loaded by reflection and called dynamically. In local mode ExtractAndShowData
 * builds rows from Millewin vaccines through BatchLoader and adds rows for remote records flagged
 * for deletion. In online mode it lists what the remote service already holds for the selected
 * patient. Per-vaccine sync state lives in a JSON attachment on each patient, read when rows are
 * built and rewritten by SaveImmunizationReference and MarkReferenceDeleted. Init must run before
 * SetGUI, and Send, Stampa, PostSend and the grid handlers all act on the immunizations list from
 * the last extraction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Windows.Forms;
using Utility;
using Millennium.Millewin.Contract;
using System.Reflection;
using Newtonsoft.Json;
using System.Drawing;
using System.Linq;
using MilleBridge.Adapter;
using System.Net.Http;
using RestSharp;
using System.Data.Common;
using MilleBridge;
using System.Threading;
using Eu.Dedalus.MilleCommons.Utility;
using Newtonsoft;
using MilleExtractor;
namespace VaccinationExport
{
    /// <summary>
    /// Implements MilleExtractor.IExtractor for vaccinations. SetGUI and every handler read the
    /// form field, which only Init assigns, so Init has to be called first. The grid rows, the
    /// client object and the Millewin connection all live in instance fields.
    /// </summary>
    internal class VaccinationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Maps an injection site code to the value UpdateVaccine sends for it. UpdateVaccine uses
        /// the indexer directly, so a SitoInoculo outside these seven keys throws
        /// KeyNotFoundException inside its try. That marks the row as in error instead of sending
        /// it. A duplicate key here would make the static initializer throw the first time the type
        /// is used.
        /// </summary>
        public static Dictionary<string, string> injectionSiteNames = new Dictionary<string, string>
        {
            { StringDecoder.SYvikylVfA(unchecked(-2056826917 - 135057014) ^ 2103095607), StringDecoder.SYvikylVfA(unchecked(-1360528898 + -1452746472) ^ 1481671560) },
            { StringDecoder.SYvikylVfA(-1058738727 >> 5 ^ -33089764), StringDecoder.SYvikylVfA(-721716787 ^ -721737371) },
            { StringDecoder.SYvikylVfA(unchecked(181795564 - 139225064) ^ 42574694), StringDecoder.SYvikylVfA(1350004268 ^ 1349992094) },
            { StringDecoder.SYvikylVfA(710250571 >> 6 ^ 11101723), StringDecoder.SYvikylVfA(-1460542722 ^ 532278126 ^ -1219995348) },
            { StringDecoder.SYvikylVfA(1942197608 << 4 ^ 1010394874), StringDecoder.SYvikylVfA(112295488 ^ 112275078) },
            { StringDecoder.SYvikylVfA(-775112265 ^ -775124515), StringDecoder.SYvikylVfA(1475487910 ^ 1475508342) },
            { StringDecoder.SYvikylVfA(-1271163916 ^ -1271153580), StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758316913) }
        };
        /// <summary>
        /// Maps an administration route code to the value UpdateVaccine sends. The first entry uses
        /// the same expression for key and value, so that code is sent unchanged. As with
        /// injectionSiteNames, a route outside these five keys throws inside UpdateVaccine's try
        /// and flags the row.
        /// </summary>
        public static Dictionary<string, string> administrationRouteNames = new Dictionary<string, string>
        {
            { StringDecoder.SYvikylVfA(526136771 ^ 526129845), StringDecoder.SYvikylVfA(526136771 ^ 526129845) },
            { StringDecoder.SYvikylVfA(~-1352621393 ^ 1352626750), StringDecoder.SYvikylVfA(-2104964826 ^ -2104957368) },
            { StringDecoder.SYvikylVfA(unchecked(-2008331449 + 1379901935) ^ -628440400), StringDecoder.SYvikylVfA(2114964073 ^ 2114951859) },
            { StringDecoder.SYvikylVfA(~-1352621393 ^ 1352626734), StringDecoder.SYvikylVfA(unchecked(-1561309712 + 1397822502) ^ -163499276) },
            { StringDecoder.SYvikylVfA(unchecked(15705899 + 2062066289) ^ 2077779516), StringDecoder.SYvikylVfA(-399838985 ^ -399859683) }
        };
        /// <summary>
        /// Reverse table used by PostSend: the label picked in frmInoculo is looked up here to get
        /// the site code stored in defaultInjectionSite. A label missing from these seven keys
        /// throws KeyNotFoundException, which PostSend's catch absorbs, leaving the default empty.
        /// </summary>
        public static Dictionary<string, string> siteCodesByLabel = new Dictionary<string, string>
        {
            { StringDecoder.SYvikylVfA(unchecked(778120118 + 1931451147) ^ -1585383583), StringDecoder.SYvikylVfA(-2129437758 << 5 ^ 577456146) },
            { StringDecoder.SYvikylVfA(653499697 ^ 653503645), StringDecoder.SYvikylVfA(~1097878513 ^ -1097890692) },
            { StringDecoder.SYvikylVfA(unchecked(-1938309521 + -526272855) ^ 1830372526), StringDecoder.SYvikylVfA(292531847 ^ 292527845) },
            { StringDecoder.SYvikylVfA(unchecked(-1035203504 - 1530053921) ^ 1729722095), StringDecoder.SYvikylVfA(-104315190 ^ -104302960) },
            { StringDecoder.SYvikylVfA(-2016838190 ^ -2016850914), StringDecoder.SYvikylVfA(unchecked(84133649 - 1524311882) ^ -1440174147) },
            { StringDecoder.SYvikylVfA(unchecked(-(-1511915653)) ^ 1511928147), StringDecoder.SYvikylVfA(unchecked(-1408597862 + -1058669933) ^ 1827687239) },
            { StringDecoder.SYvikylVfA(unchecked(-1938309521 + -526272855) ^ 1830378168), StringDecoder.SYvikylVfA(1809785394 ^ 1809780114) }
        };
        /// <summary>
        /// Instance created in LoadVaccinationClient and only ever used through dynamic calls
        /// (GetVaccinations, SearchLotto, SetVaccinationsNew, SetVaccinations, DeleteVaccinations).
        /// It stays null when the assembly or type cannot be loaded.
        /// </summary>
        private object vaccinationClient;
        /// <summary>
        /// Host form whose grid, date pickers, checkboxes, image list, binding source and
        /// connection parameters are used throughout; assigned in Init.
        /// </summary>
        private MilleExtractor.frmExtractor form;
        /// <summary>
        /// Replaced by a new BatchLoader on every local extraction; LoadLocalVaccinations reads its
        /// records right after SearchPatients fills them.
        /// </summary>
        private RepositoryBase repository;
        private Beans.IUser user;
        /// <summary>
        /// Rows bound to the grid. Each extraction clears and refills it, and the sort at the end
        /// of ExtractAndShowData swaps in a new list instance, which is then given to form.source.
        /// </summary>
        private List<MilleExtractor.ImmunizationView> immunizations = new List<MilleExtractor.ImmunizationView>();
        /// <summary>
        /// Connected in Init with the user's credentials; disconnected both in OnFormClosed and in
        /// the finalizer, so Disconnetti can run twice for one instance.
        /// </summary>
        private IMillewin millewin = new DAO.Millewin.Millewin();
        /// <summary>
        /// Route written into a vaccine with an empty ViaDiSomministrazione only for the duration
        /// of one Send step; Send blanks it again afterwards.
        /// </summary>
        private string defaultAdministrationRoute = StringDecoder.SYvikylVfA(1433933718 ^ 1433942264);
        /// <summary>
        /// Empty until PostSend stores the site chosen in frmInoculo. While it is empty, Send's
        /// substitution for a blank SitoInoculo writes an empty string, which changes nothing, and
        /// PostSend may prompt again.
        /// </summary>
        private string defaultInjectionSite = "";
        /// <summary>
        /// Maps a vaccine's CodiceCatRischio to a (category, subcategory) pair of codes.
        /// ResolveRiskCategory reads both items and then turns each into a description through
        /// GetCodeDescription.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> riskCategories = new Dictionary<string, Tuple<string, string>>
        {
            { StringDecoder.SYvikylVfA(~1717611460 ^ -1717626263), new Tuple<string, string>(StringDecoder.SYvikylVfA(237040700 ^ 237030208), StringDecoder.SYvikylVfA(~-1672898100 ^ 1672882287)) },
            { StringDecoder.SYvikylVfA(445698692 << 3 ^ -729359748), new Tuple<string, string>(StringDecoder.SYvikylVfA(-1981028184 ^ -1981032492), StringDecoder.SYvikylVfA(2078622210 ^ 2078608478)) },
            { StringDecoder.SYvikylVfA(1074356067 >> 1 ^ 537190869), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-399740007 - -638445058) ^ 238708455), StringDecoder.SYvikylVfA(-1981028184 ^ -1981045050)) },
            { StringDecoder.SYvikylVfA(unchecked(778120118 + 1931451147) ^ -1585411911), new Tuple<string, string>(StringDecoder.SYvikylVfA(~-1352621393 ^ 1352622636), StringDecoder.SYvikylVfA(576784157 ^ 576801183)) },
            { StringDecoder.SYvikylVfA(1074356067 >> 1 ^ 537190717), new Tuple<string, string>(StringDecoder.SYvikylVfA(~-1062878497 ^ 1062863452), StringDecoder.SYvikylVfA(-1981028184 ^ -1981045186)) },
            { StringDecoder.SYvikylVfA(851782003 >> 1 ^ 425908761), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(15705899 + 2062066289) ^ 2077783776), StringDecoder.SYvikylVfA(-364883636 ^ -364896282)) },
            { StringDecoder.SYvikylVfA(-364883636 ^ -364896264), new Tuple<string, string>(StringDecoder.SYvikylVfA(1532599172 ^ 1532601592), StringDecoder.SYvikylVfA(-688690697 ^ 865082867 ^ -446481734)) },
            { StringDecoder.SYvikylVfA(-762259952 ^ -762275624), new Tuple<string, string>(StringDecoder.SYvikylVfA(-1640322306 ^ -1640327806), StringDecoder.SYvikylVfA(256615728 ^ 256633826)) },
            { StringDecoder.SYvikylVfA(435668102 ^ -324038969 ^ -178781027), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-1408597862 + -1058669933) ^ 1827685457), StringDecoder.SYvikylVfA(-774836762 << 5 ^ 975041062)) },
            { StringDecoder.SYvikylVfA(526136771 ^ 526154547), new Tuple<string, string>(StringDecoder.SYvikylVfA(~-95944670 ^ 95928481), StringDecoder.SYvikylVfA(1025462058 ^ 1388757031 ^ 1876541943)) },
            { StringDecoder.SYvikylVfA(1191601100 ^ 1191587016), new Tuple<string, string>(StringDecoder.SYvikylVfA(1074356067 >> 1 ^ 537190591), StringDecoder.SYvikylVfA(593049172 ^ 593066158)) },
            { StringDecoder.SYvikylVfA(1918818007 ^ 1918802383), new Tuple<string, string>(StringDecoder.SYvikylVfA(1135337752 >> 3 ^ 141898497), StringDecoder.SYvikylVfA(121130950 ^ 121110844)) },
            { StringDecoder.SYvikylVfA(1757801662 ^ 840790187 ^ 1524159289), new Tuple<string, string>(StringDecoder.SYvikylVfA(~-1517464494 ^ 1517479067), StringDecoder.SYvikylVfA(unchecked(-18622308 + 1125897715) ^ 1107288181)) },
            { StringDecoder.SYvikylVfA(unchecked(81919584 - -1574299822) ^ 1656203342), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758292379), StringDecoder.SYvikylVfA(1532599172 ^ 1532614014)) },
            { StringDecoder.SYvikylVfA(112295488 ^ 112275732), new Tuple<string, string>(StringDecoder.SYvikylVfA(~-603829205 ^ 603847818), StringDecoder.SYvikylVfA(1612008852 ^ 1611989870)) },
            { StringDecoder.SYvikylVfA(1757801662 ^ 840790187 ^ 1524159357), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141658267), StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141658387)) },
            { StringDecoder.SYvikylVfA(~-95944670 ^ 95924385), new Tuple<string, string>(StringDecoder.SYvikylVfA(1433933718 ^ 1433950224), StringDecoder.SYvikylVfA(-1532169311 ^ -1532183205)) },
            { StringDecoder.SYvikylVfA(unchecked(181795564 - 139225064) ^ 42589332), new Tuple<string, string>(StringDecoder.SYvikylVfA(1513821774 ^ 1513839060), StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758292011)) },
            { StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758292341), new Tuple<string, string>(StringDecoder.SYvikylVfA(-622731348 ^ 1965044893 ^ -1346263905), StringDecoder.SYvikylVfA(-2119232110 ^ -2119214232)) },
            { StringDecoder.SYvikylVfA(1918818007 ^ 1918802287), new Tuple<string, string>(StringDecoder.SYvikylVfA(237040700 ^ 237026078), StringDecoder.SYvikylVfA(1942197608 << 4 ^ 1010374778)) },
            { StringDecoder.SYvikylVfA(unchecked(-399740007 - -638445058) ^ 238687833), new Tuple<string, string>(StringDecoder.SYvikylVfA(532172718 ^ 532152480), StringDecoder.SYvikylVfA(-1138625794 ^ -1138639868)) },
            { StringDecoder.SYvikylVfA(237040700 ^ 237026288), new Tuple<string, string>(StringDecoder.SYvikylVfA(~-1943737018 ^ 1943756143), StringDecoder.SYvikylVfA(-762259952 ^ -762275606)) },
            { StringDecoder.SYvikylVfA(1612008852 ^ 1611989620), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758292283), StringDecoder.SYvikylVfA(395977167 << 5 ^ -213616870)) },
            { StringDecoder.SYvikylVfA(1837869252 ^ 1837885232), new Tuple<string, string>(StringDecoder.SYvikylVfA(-521417394 ^ 1507552355 ^ -1187975653), StringDecoder.SYvikylVfA(unchecked(-2008331449 + 1379901935) ^ -628448308)) },
            { StringDecoder.SYvikylVfA(unchecked(-2056826917 - 135057014) ^ 2103103131), new Tuple<string, string>(StringDecoder.SYvikylVfA(1612008852 ^ 1611996572), StringDecoder.SYvikylVfA(1138408965 ^ 1138422015)) },
            { StringDecoder.SYvikylVfA(747018305 ^ 747030611), new Tuple<string, string>(StringDecoder.SYvikylVfA(-622731348 ^ 1965044893 ^ -1346258131), StringDecoder.SYvikylVfA(623389991 ^ 623403997)) },
            { StringDecoder.SYvikylVfA(-967576966 ^ -967597476), new Tuple<string, string>(StringDecoder.SYvikylVfA(1757801662 ^ 840790187 ^ 1524157477), StringDecoder.SYvikylVfA(-292915858 >> 2 ^ -73215071)) },
            { StringDecoder.SYvikylVfA(1135337752 >> 3 ^ 141896729), new Tuple<string, string>(StringDecoder.SYvikylVfA(-1987838363 ^ -1987858911), StringDecoder.SYvikylVfA(395977167 << 5 ^ -213616870)) },
            { StringDecoder.SYvikylVfA(~-1517464494 ^ 1517485027), new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(1907659139 + -1359464138) ^ 548177383), StringDecoder.SYvikylVfA(914007011 ^ 914025753)) },
            { StringDecoder.SYvikylVfA(1764177241 ^ 1764189441), new Tuple<string, string>(StringDecoder.SYvikylVfA(-967576966 ^ -967590608), StringDecoder.SYvikylVfA(-399838985 ^ -399852019)) },
            { StringDecoder.SYvikylVfA(1475487910 ^ 1475508420), new Tuple<string, string>(StringDecoder.SYvikylVfA(1521982775 ^ 1521995099), StringDecoder.SYvikylVfA(291222572 ^ 291240662)) },
            { StringDecoder.SYvikylVfA(532172718 ^ 532160472), new Tuple<string, string>(StringDecoder.SYvikylVfA(-622731348 ^ 1965044893 ^ -1346257999), StringDecoder.SYvikylVfA(-775112265 ^ -775096499)) },
            { StringDecoder.SYvikylVfA(-2110538599 ^ -2110526445), new Tuple<string, string>(StringDecoder.SYvikylVfA(623389991 ^ 623383131), StringDecoder.SYvikylVfA(-1238404104 ^ -1238424724)) }
        };
        /// <summary>
        /// True from the start of Send's loop until it returns normally; OnFormClosed uses it to
        /// choose which message to show on close.
        /// </summary>
        private bool isSending;
        /// <summary>
        /// Stores the user and form, tries to load the remote client, then opens the Millewin
        /// connection. Username and Password come from casting the user to Beans.IPdsUser, so a
        /// user of another type throws InvalidCastException here. Exceptions from Connetti are not
        /// caught.
        /// </summary>
        public void Init(Beans.IUser currentUser, MilleExtractor.frmExtractor extractorForm)
        {
            user = currentUser;
            form = extractorForm;
            try
            {
                // A load failure leaves vaccinationClient null; Init goes on to connect to
                // Millewin either way, so extraction in local mode still works without the client.
                LoadVaccinationClient();
            }
            catch (Exception)
            {
            }
            // Passes a fixed first argument, an empty second argument, the user's stored
            // credentials and null as the last argument.
            millewin.Connetti
                (StringDecoder.SYvikylVfA(-383986405 ^ -383982341),
                string.Empty,
                ((Beans.IPdsUser)currentUser).Username,
                ((Beans.IPdsUser)currentUser).Password,
                null);
        }
        /// <summary>
        /// Runs on the finalizer thread at some point after the object becomes unreachable,
        /// independent of the form's lifetime.
        /// </summary>
        ~VaccinationExtractor()
        {
            millewin.Disconnetti();
        }
        /// <summary>
        /// Loads an assembly from a fixed path and instantiates a type named by a fixed string.
        /// Activator.CreateInstance needs a public parameterless constructor, and a null Type (type
        /// not found) makes it throw ArgumentNullException. Every failure is absorbed, leaving the
        /// field as it was.
        /// </summary>
        private void LoadVaccinationClient()
        {
            try
            {
                Type type = Assembly.LoadFrom(StringDecoder.SYvikylVfA(unchecked(15705899 + 2062066289) ^ 2077784988)).GetType(StringDecoder.SYvikylVfA(1827625078 ^ 1827629654));
                vaccinationClient = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example
        /// a'b becomes a''b. A null value returns null, which the callers' string concatenation
        /// turns into an empty segment.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// Adds eleven bound columns to the grid, wires the grid, close and shown events, sets the
        /// date range and title, and hides the vaccine-type checkboxes. Handlers are added with +=
        /// each time, so calling it twice would attach them twice.
        /// </summary>
        public void SetGUI()
        {
            // First column: an image column with an empty Name. GridCellClick dispatches on column
            // names, so clicks on this column never match any branch there.
            DataGridViewColumn col1 = new DataGridViewImageColumn();

            // DataPropertyName must match a property of ImmunizationView for the grid to fill the
            // column from form.source.
            col1.DataPropertyName = StringDecoder.SYvikylVfA(-622731348 ^ 1965044893 ^ -1346250415);
            col1.Name = "";
            col1.Width = 50;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(unchecked(1414641343 + -976052419) ^ 438593416);
            col1.Name = StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141649255);
            col1.Width = 70;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewLinkColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141649267);
            col1.Name = StringDecoder.SYvikylVfA(-721716787 ^ -721723371);
            col1.Width = 160;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(1138408965 ^ 1138396323);
            col1.Name = StringDecoder.SYvikylVfA(593049172 ^ 593046618);
            col1.Width = 120;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(1025462058 ^ 1388757031 ^ 1876540873);
            col1.Name = StringDecoder.SYvikylVfA(-521417394 ^ 1507552355 ^ -1187998733);
            col1.Width = 430;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(1191601100 ^ 1191596348);
            col1.Name = StringDecoder.SYvikylVfA(339621826 ^ 339608894);
            col1.Width = 200;
            // Hidden but still bound, so its value stays available on the row without being shown.
            col1.Visible = false;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewImageColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(-1281770591 ^ -1281783633);
            col1.Name = StringDecoder.SYvikylVfA(~1131730247 ^ -1131734602);
            col1.Width = 50;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewTextBoxColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(-1922812857 >> 5 ^ -60094852);
            col1.Name = StringDecoder.SYvikylVfA(~-1517464494 ^ 1517456499);
            col1.Width = 70;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewLinkColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(291222572 ^ 291216670);
            col1.Name = StringDecoder.SYvikylVfA(-363059476 ^ -363065378);
            col1.Width = 120;
            form.dgvExtractedData.Columns.Add(col1);
            col1 = new DataGridViewCheckBoxColumn();
            col1.DataPropertyName = StringDecoder.SYvikylVfA(623389991 ^ 623386115);
            col1.Name = StringDecoder.SYvikylVfA(unchecked(-1408597862 + -1058669933) ^ 1827686423);
            col1.Width = 70;
            form.dgvExtractedData.Columns.Add(col1);
            // Last column, with red text; GetCellClick ignores it because only column names are
            // compared.
            DataGridViewColumn dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
            dataGridViewColumn.DataPropertyName = StringDecoder.SYvikylVfA(1350004268 ^ 1349999998);
            dataGridViewColumn.Name = StringDecoder.SYvikylVfA(1837869252 ^ 1837865878);
            dataGridViewColumn.Width = 450;
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // Double clicks go to OnGridCellDoubleClick, which only acts while a named process is
            // running.
            form.dgvExtractedData.CellDoubleClick += OnGridCellDoubleClick;
            form.FormClosed += OnFormClosed;
            // Start of the range is 1 September of the current vaccination season, as computed by
            // GetCampaignStartDate.
            form.dpDataDa.Value = GetCampaignStartDate();
            form.dpDataA.Value = DateTime.Now;
            form.Text = StringDecoder.SYvikylVfA(~-95944670 ^ 95931583);
            // Both checkboxes are unchecked before all vaccine-type selectors are hidden, so no
            // hidden filter stays on.
            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;
            form.lblVaccino.Visible = false;
            // Wrapping plus row auto-size lets long texts such as error messages grow rows in
            // height instead of being clipped.
            form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            form.msgError = StringDecoder.SYvikylVfA(121130950 ^ 121132032);
            // Registered last, so the automatic extraction in OnFormShown runs only after the
            // grid, dates and labels above are set up.
            form.Shown += OnFormShown;
        }
        /// <summary>
        /// Returns 1 September of the current year when the current month is after August,
        /// otherwise 1 September of the previous year. Called in month 10 it gives this year's 1
        /// September; called in month 8 it gives last year's.
        /// </summary>
        private DateTime GetCampaignStartDate()
        {
            return new DateTime(
                DateTime.Now.Month > 8 ? DateTime.Now.Year : DateTime.Now.Year - 1,
                9,
                1
            );
        }
        /// <summary>
        /// On first display, runs an extraction through the form's own button handler. If at least
        /// one row is pending and not in error, it then invokes the form's btnOk_Click handler
        /// without user input.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            form.btnEstrai_Click(null, null);
            // The null-conditional makes a null list count as no pending rows; FindAll never
            // returns null, so the Count check decides.
            if (immunizations?.FindAll((ImmunizationView l) => l.DaInviare && !l.InErrore).Count > 0)
            {
                form.btnOk_Click(null, null);
            }
        }
        /// <summary>
        /// On close, warns if a Send is still running or if rows remain pending. It then queues a
        /// sync row when sync is enabled, and disconnects Millewin.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (isSending)
            {
                TopMostMessageBox.Show(
                    StringDecoder.SYvikylVfA(-1532169311 ^ -1532182469),
                    StringDecoder.SYvikylVfA(unchecked(-1938309521 + -526272855) ^ 1830371738),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk
                );
            }
            else if (immunizations.FindAll((ImmunizationView l) => l.DaInviare)?.Count > 0)
            {
                // Reached only when no Send is running; the pending count comes from the last
                // extraction, so rows sent successfully since then no longer count.
                TopMostMessageBox.Show(
                    StringDecoder.SYvikylVfA(526136771 ^ 526123347),
                    StringDecoder.SYvikylVfA(-775112265 ^ -775123659),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk
                );
            }
            // IsSyncEnabled opens its own storage and reads a setting on each call; the same check
            // and queue step also run at the end of Send.
            if (IsSyncEnabled())
            {
                // SyncQueueDao is built from the Millewin DSN connection string and disposed right
                // after adding one row for the current user.
                using (var ent = new MilleBridge.QueueAdapter.SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    ent.AddRowForNewSync(user.IdMw);
                }

            }
            if (millewin != null)
            {
                // Disconnects here even though the finalizer will call Disconnetti again later.
                millewin.Disconnetti();
            }
        }
        /// <summary>
        /// Acts only while a process whose name contains a fixed text is running and millewin is
        /// set; double clicks on the header row (RowIndex -1) are ignored.
        /// </summary>
        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (IsProcessRunning(StringDecoder.SYvikylVfA(~1717611460 ^ -1717607893)) && millewin != null)
            {
                if (e.RowIndex < 0)
                {
                    return;
                }
                // SelectPatientFromRow reads the first selected cell rather than e.RowIndex; a
                // double click normally selects that cell first.
                SelectPatientFromRow();
            }
        }
        /// <summary>
        /// Brings the patient of the selected row into Millewin. If the row has no patient, it is
        /// looked up by fiscal code for the current user. The form is then minimized and
        /// SetCurrentPatient is called. Return codes 0 and -1 each show their own message; any
        /// other value is taken as success and nothing is shown.
        /// </summary>
        private void OpenPatientInMillewin()
        {
            // Requires at least one selected cell; the row comes from the first one, and its
            // DataBoundItem must be an ImmunizationView.
            int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView ord = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;

            if(ord.Paziente==null)
            {
                Beans.IPaziente p = ((MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente>)new MilleBridge.Adapter.PazienteAdapter(form._connectionParams)).GetPatientFromCF(user.IdMw.IdStr, ord.CodiceFiscale);
                // The looked-up patient is cached on the row, so later clicks on the same row skip
                // the query.
                ord.Paziente = p;
            }

            string id_paziente = ord.Paziente.IdMw.IdStr;

            // An empty id stops here with a message before the form is minimized, so the window
            // stays as it was.
            if (string.IsNullOrWhiteSpace(id_paziente))
            {
                TopMostMessageBox.Show(
                    StringDecoder.SYvikylVfA(-2016838190 ^ -2016847874) + Environment.NewLine + Environment.NewLine + StringDecoder.SYvikylVfA(576784157 ^ 576793963),
                    form.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk
                );
                return;
            }
            // The form is minimized before the call and is not restored here, even when one of the
            // messages below appears.
            form.WindowState = FormWindowState.Minimized;
            // The second argument is a fixed text; only the numeric result is inspected.
            int num = millewin.SetCurrentPatient
                (new Beans.IdMwPatient(id_paziente), StringDecoder.SYvikylVfA(1809785394 ^ 1809781782));
            if (num == 0)
            {
                TopMostMessageBox.Show(
                    StringDecoder.SYvikylVfA(-688690697 ^ 865082867 ^ -446479832) + Environment.NewLine + Environment.NewLine + StringDecoder.SYvikylVfA(1757801662 ^ 840790187 ^ 1524148865),
                    form.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk
                );
            }
            else if (num == -1)
            {
                TopMostMessageBox.Show(
                    StringDecoder.SYvikylVfA(-1925407810 ^ -1925403246) + Environment.NewLine + Environment.NewLine + StringDecoder.SYvikylVfA(unchecked(-1938309521 + -526272855) ^ 1830371970),
                    form.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk
                );
            }
        }
        /// <summary>
        /// Case-insensitive substring match over every running process name, returning on the first
        /// hit. For example, a processName of "abc" matches a process called "xAbCy". With no
        /// match, or no processes listed, it returns false.
        /// </summary>
        internal static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                Process process = processes[i];
                if (process.ProcessName.ToLower().Contains(processName.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Fills the grid. With chkOnlyOnline unchecked it loads local vaccines for form.idPatient
        /// in the date range and adds rows for remote records waiting for deletion. With it checked
        /// it lists the remote records for that patient, and the dates are ignored. Both paths end
        /// by sorting, binding and updating the counters and buttons.
        /// </summary>
        public void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo)
        {
            DateTime datetime_0;
            DateTime datetime_1;
            // In local mode both dates must have values; .Value on a null DateTime? throws
            // InvalidOperationException.
            if (!form.chkOnlyOnline.Checked)
            {
                // Drops the time of day, so a picker value of 14:30 on some day becomes 00:00 of
                // that day for both bounds.
                datetime_0 = new DateTime(dateFrom.Value.Year, dateFrom.Value.Month, dateFrom.Value.Day);
                datetime_1 = new DateTime(dateTo.Value.Year, dateTo.Value.Month, dateTo.Value.Day);
                repository = new BatchLoader();
                // SearchPatients fills the loader for the patient, user and range;
                // LoadLocalVaccinations then reads its records.
                repository.SearchPatients(form.idPatient, user, datetime_0, datetime_1);

                // LoadLocalVaccinations clears the list, so it must run before the deletion rows
                // below are appended.
                LoadLocalVaccinations(repository);

                using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
                {
                    DbProviderFactory providerFactory = storage.ProviderFactory;
                    using (DbConnection dbConnection = form.CreateConnection(providerFactory, form._connectionParams))
                    {
                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            // The command text embeds the escaped user id between two fixed parts.
                            // Column 0 of each result row is then used as a patient id for both
                            // the attachment lookup and the patient lookup.
                            dbCommand.CommandText = StringDecoder.SYvikylVfA(1191601100 ^ 1191597076)
                                + EscapeSql(user.IdMw.IdStr)
                                + StringDecoder.SYvikylVfA(-99570235 ^ 971089956 ^ -1007600161);
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    JsonReference jsonReference = null;
                                    // Reads the patient's JSON attachment, identified by a fixed
                                    // name, page 0 and attachment type 2; the same key is used by
                                    // SaveImmunizationReference and MarkReferenceDeleted.
                                    Beans.Allegato allegatoByID = ((MilleBridge.Adapter.Interface.IAllegatiAdapter<Beans.Allegato>)new MilleBridge.Adapter.AllegatiAdapter(form._connectionParams)).GetAllegatoByID(dbDataReader[0].ToString(),
                                        StringDecoder.SYvikylVfA(-1138625794 ^ -1138636144),
                                        0,
                                        (Beans.TipoAllegato)2);
                                    if (allegatoByID != null)
                                    {
                                        // The error handler marks every deserialization error as
                                        // handled, so bad JSON yields a partly filled object or
                                        // null instead of an exception.
                                        jsonReference = JsonConvert.DeserializeObject<JsonReference>(
                                            allegatoByID.Testo,
                                            new JsonSerializerSettings
                                            {
                                                Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                                {
                                                    ev.ErrorContext.Handled = true;
                                                }
                                            });
                                    }
                                    // Only entries flagged ToBeDeleted that still carry a remote
                                    // ImmunizationId become rows; entries already marked deleted
                                    // have an empty id and are skipped.
                                    foreach (JsonImmunization entry in jsonReference.Data.FindAll((JsonImmunization j) => j.ToBeDeleted && !string.IsNullOrEmpty(j.ImmunizationId)))
                                    {
                                        // The patient is fetched again for every matching entry of
                                        // the same attachment.
                                        Beans.IPaziente patient = form.GetPatientAdapter().GetPatientFromId(
                                            dbDataReader[0].ToString()
                                            );
                                        // Deletion rows have no local Vaccino, today's date, state
                                        // Da_eliminare and DaInviare true. Send therefore routes
                                        // them to DeleteVaccine and then MarkReferenceDeleted.
                                        immunizations.Add(new ImmunizationView
                                        {
                                            StatoImg = form.imageList1.Images[3],
                                            DataVaccino = DateTime.Now.ToShortDateString(),
                                            Dettaglio = null,
                                            Nome = patient.Cognome + StringDecoder.SYvikylVfA(-1108623280 ^ -1108618784) + patient.Nome,
                                            CodiceFiscale = patient.CodiceFiscale,
                                            NomeVaccino = entry.ImmuDescription,
                                            Id = entry.ImmunizationId,
                                            Stato = StringDecoder.SYvikylVfA(-515058261 ^ -515052245),
                                            DaInviare = true,
                                            Elimina = form.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = MilleExtractor.enStati.Da_eliminare,
                                            Paziente = patient
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Online mode resets the binding source and the list itself, since
                // LoadLocalVaccinations is not called on this path.
                form.source.Clear();
                form.source.ResumeBinding();
                immunizations.Clear();
                form.dgvExtractedData.DataSource = form.source;
                Beans.IPaziente Paziente = form.GetPatientAdapter().GetPatientFromId(form.idPatient.IdStr);
                // Asks the remote client for the patient's vaccinations, passing the user's fiscal
                // code twice and an empty last argument. The result is treated as a JSON string.
                dynamic objectExp = ((dynamic)vaccinationClient).GetVaccinations(Paziente.CodiceFiscale, ((Beans.IPdsUser)user).CodiceFiscale,
                    ((Beans.IPdsUser)user).CodiceFiscale, "");
                if (!string.IsNullOrEmpty(objectExp))
                {
                    // NullValueHandling.Ignore leaves properties at their defaults where the JSON
                    // has nulls.
                    DatiVaccinaliExportCalsavio export = JsonConvert.DeserializeObject<DatiVaccinaliExportCalsavio>(objectExp,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
                    foreach (DatiVaccinaliCalsavio datiVaccinaliCalsavio in export.DatiVaccinali)
                    {
                        try
                        {
                            // Lets the window process pending messages between rows so the UI
                            // stays responsive during long lists.
                            System.Windows.Forms.Application.DoEvents();
                            // Remote rows are not pending (DaInviare false) and have no local
                            // Vaccino. If Vaccinazioni is an empty list, the [0] index throws and
                            // the catch drops that row only.
                            immunizations.Add(new ImmunizationView
                            {
                                StatoImg = form.imageList1.Images[1],
                                DataVaccino = datiVaccinaliCalsavio.DataEffettuazione,
                                Dettaglio = form.imageList1.Images[4],
                                Nome = Paziente.Cognome + StringDecoder.SYvikylVfA(-126837130 ^ -126840890) + Paziente.Nome,
                                CodiceFiscale = Paziente.CodiceFiscale,
                                NomeVaccino = datiVaccinaliCalsavio.Vaccinazioni?[0]?.DescrizioneVaccinazione + StringDecoder.SYvikylVfA(1658604510 ^ -919139839 ^ -1410631471) + datiVaccinaliCalsavio.DescrizioneNomeCommerciale + StringDecoder.SYvikylVfA(-779121527 << 3 ^ -1938006704) + datiVaccinaliCalsavio.CodiceLotto,
                                Dato = "",
                                Id = datiVaccinaliCalsavio.IdAssociazione,
                                Stato = StringDecoder.SYvikylVfA(-1364698735 ^ -1364696901),
                                DaInviare = false,
                                Elimina = form.imageList1.Images[14],
                                InErrore = false
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // Order: rows in error first, then Da_aggiornare rows, then pending rows, then by
            // fiscal code and finally by DataVaccino. DataVaccino is a string, so the last key
            // compares text rather than dates.
            immunizations = immunizations.OrderByDescending((ImmunizationView o) => o.InErrore).ThenByDescending((ImmunizationView o) => o.StatoVaccino == MilleExtractor.enStati.Da_aggiornare).ThenByDescending((ImmunizationView o) => o.DaInviare).ThenBy((ImmunizationView o) => o.CodiceFiscale).ThenBy((ImmunizationView o) => o.DataVaccino).ToList();
            // Binds the newly sorted list instance; the old list is no longer referenced by the
            // form.
            form.source.DataSource = immunizations;
            form.btnSend.Enabled = immunizations.Count > 0;
            // Fills the totals label with three values: all rows, rows not pending and pending
            // rows. With 5 rows of which 2 are pending, it gets "5", 3 and 2.
            form.lblTotali.Text = string.Format(StringDecoder.SYvikylVfA(-1532169311 ^ -1532179811),
                immunizations.Count().ToString(),
                immunizations.Count((ImmunizationView v) => !v.DaInviare),
                immunizations.Count((ImmunizationView v) => v.DaInviare));
            form.btnStampa.Enabled = immunizations.Count > 0;
        }
        /// <summary>
        /// Rebuilds the list from the loader's records, handling only items that are
        /// List&lt;Beans.Vaccino&gt;. For each vaccine it looks up the patient and category code,
        /// resolves two code descriptions, and finds the vaccine's entry in the patient's JSON
        /// attachment. From these it derives the row's state. Any exception for one vaccine drops
        /// just that row.
        /// </summary>
        private void LoadLocalVaccinations(RepositoryBase loader)
        {
            form.source.Clear();
            form.source.ResumeBinding();
            immunizations.Clear();
            form.dgvExtractedData.DataSource = form.source;
            foreach (object item in loader.GetRecords())
            {
                if (item is List<Beans.Vaccino>)
                {
                    foreach (Beans.Vaccino vaccino in (List<Beans.Vaccino>)item)
                    {
                        try
                        {
                            int num = 0;
                            bool flag = false;
                            string text = string.Empty;
                            string text2 = string.Empty;
                            // Each vaccine triggers its own patient, category, description and
                            // attachment queries; nothing is cached between rows.
                            var Paziente = form.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                            string ss_ = GetVaccineCategoryCode(vaccino);
                            try
                            {
                                // The category code holds up to two three-character segments,
                                // starting at index 1 and at index 4.
                                if (ss_.Length >= 2)
                                {
                                    // Takes up to three characters from index 1 and trims trailing
                                    // whitespace (TrimEnd with an empty array trims whitespace).
                                    // "ABCDEFG" gives "BCD", and "AB" gives "B" after padding to
                                    // "B  " and trimming.
                                    string swiss_2 = ss_.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(Array.Empty<char>());
                                    text = GetCodeDescription(vaccino.CodiceVaccino, swiss_2);
                                }
                                if (ss_.Length >= 5)
                                {
                                    // Second segment from index 4: "ABCDEFG" gives "EFG", "ABCDE"
                                    // gives "E".
                                    string swiss_3 = ss_.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(Array.Empty<char>());
                                    text2 = GetCodeDescription(vaccino.CodiceVaccino, swiss_3);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            MilleExtractor.JsonImmunization jsonImmunization = null;
                            // Same attachment key used when saving references, so an entry written
                            // by SaveImmunizationReference is found here on the next extraction.
                            Beans.Allegato allegatoByID = ((MilleBridge.Adapter.Interface.IAllegatiAdapter<Beans.Allegato>)new MilleBridge.Adapter.AllegatiAdapter(form._connectionParams)).GetAllegatoByID(Paziente.IdMw.IdStr, StringDecoder.SYvikylVfA(-126837130 ^ -126835176), 0, (Beans.TipoAllegato)2);
                            if (allegatoByID != null)
                            {
                                MilleExtractor.JsonReference jsonReference =
                                JsonConvert.DeserializeObject<MilleExtractor.JsonReference>(
                                    allegatoByID.Testo,
                                    new JsonSerializerSettings
                                    {
                                        Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                        {
                                            ev.ErrorContext.Handled = true;
                                        }
                                    }
                                    );
                                // If several entries share the vaccine's MwId, the last one wins;
                                // entries marked deleted no longer match because their MwId has a
                                // suffix appended.
                                jsonImmunization = jsonReference?.Data?.LastOrDefault((JsonImmunization d) => d.MwId == vaccino.Id);
                            }
                            // Inviato when either the attached entry has a remote ImmunizationId
                            // or the vaccine has an IdEsterno, otherwise Da_inviare. Da_aggiornare
                            // is never produced here.
                            MilleExtractor.enStati enStati = (((!string.IsNullOrEmpty(jsonImmunization?.ImmunizationId))
                            || !string.IsNullOrEmpty(vaccino.IdEsterno))
                                    ? (MilleExtractor.enStati.Inviato)
                                    : (MilleExtractor.enStati.Da_inviare));
                            // Because enStati is never Da_aggiornare, v_ is true exactly when the
                            // state is Da_inviare.
                            bool v_ = (!((!string.IsNullOrEmpty(jsonImmunization?.ImmunizationId))
                                || !string.IsNullOrEmpty(vaccino.IdEsterno))
                                || enStati == MilleExtractor.enStati.Da_aggiornare);
                            string error_ = jsonImmunization?.Error;
                            string text7_ = enStati.ToString();
                            // Rows already sent lose any stored error text. Pending rows keep the
                            // Error saved in the attachment by the last attempt.
                            if (!v_)
                            {
                                // flag starts false and stays false on both paths, so local rows
                                // start with InErrore false.
                                flag = false;
                                error_ = string.Empty;
                            }
                            // Pending rows use image index num (0) and all others image 1.
                            // DataEsecuzione.Value throws for a vaccine without a date, and the
                            // catch drops that row.
                            immunizations.Add(new ImmunizationView
                            {
                                StatoImg = ((enStati == MilleExtractor.enStati.Da_inviare)
                                ? form.imageList1.Images[num]
                                : form.imageList1.Images[1]),
                                DataVaccino = vaccino.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = form.imageList1.Images[4],
                                Nome = Paziente.Cognome + StringDecoder.SYvikylVfA(112295488 ^ 112291824) + Paziente.Nome,
                                CodiceFiscale = Paziente.CodiceFiscale,
                                NomeVaccino = vaccino.Nome + StringDecoder.SYvikylVfA(unchecked(-1938309521 + -526272855) ^ 1830374422)
                                + vaccino.Descrizione + StringDecoder.SYvikylVfA(-1981028184 ^ -1981034064)
                                + vaccino.Lotto,
                                Dato = text2 + StringDecoder.SYvikylVfA(-104315190 ^ -104300604) + text,
                                Id = vaccino.IdEsterno,
                                Stato = text7_,
                                DaInviare = v_,
                                Elimina = form.imageList1.Images[14],
                                InErrore = flag,
                                Errore = error_,
                                StatoVaccino = enStati,
                                Vaccino = vaccino,
                                Paziente = Paziente
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns one of two fixed codes: the first when the user's contract type is 1, the second
        /// for every other value.
        /// </summary>
        private string GetContractCode()
        {
            if (user.Contratto == (Eu.Dedalus.MilleCommons.Beans.TipoContratto)1)
            {
                return StringDecoder.SYvikylVfA(710250571 >> 6 ^ 11104145);
            }

            return StringDecoder.SYvikylVfA(2060449965 ^ 2060435835);
        }
        /// <summary>
        /// Looks up a risk category pair by the vaccine's escaped CodiceCatRischio. The first row's
        /// first two columns replace the fallback; with no row, the fallback is returned unchanged.
        /// </summary>
        private Tuple<string, string> GetRiskCategory(Beans.Vaccino vaccino, Tuple<string, string> fallback)
        {
            using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
            {
                DbProviderFactory providerFactory = storage.ProviderFactory;
                using (DbConnection dbConnection =
                    form.CreateConnection(providerFactory, form._connectionParams))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringDecoder.SYvikylVfA(-1663788545 << 6 ^ 891700764) + EscapeSql(vaccino.CodiceCatRischio) + StringDecoder.SYvikylVfA(unchecked(-1408597862 + -1058669933) ^ 1827698049);
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                fallback = new Tuple<string, string>(dbDataReader[0].ToString(), dbDataReader[1].ToString());
                                // Stops after the first row, so extra rows are ignored.
                                break;
                            }
                        }
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Returns a description for a code in two steps. First it queries by vaccine code and code
        /// together; if that gives nothing, it queries by the code alone. Within each query the
        /// last row read wins. Two fixed substrings are removed from the result, and an empty
        /// string comes back when neither query finds anything.
        /// </summary>
        private string GetCodeDescription(string vaccineCode, string code)
        {
            string result = string.Empty;
            using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
            {
                DbProviderFactory providerFactory = storage.ProviderFactory;
                using (DbConnection dbConnection =
                    form.CreateConnection(providerFactory, form._connectionParams))
                {
                    // Opens the connection only if CreateConnection did not return it open; the
                    // using blocks close and dispose it.
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringDecoder.SYvikylVfA(1809785394 ^ 1809782980) + EscapeSql(vaccineCode) + StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758311723) + EscapeSql(code) + StringDecoder.SYvikylVfA(237040700 ^ 237042320);
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            // Each row overwrites result, so with several rows the last one is
                            // kept.
                            while (dbDataReader.Read())
                            {
                                result = dbDataReader[0].ToString();
                            }
                        }
                        // The second query reuses the same command object with new text.
                        if (string.IsNullOrEmpty(result))
                        {
                            dbCommand.CommandText = StringDecoder.SYvikylVfA(~-1943737018 ^ 1943742543) + EscapeSql(code) + StringDecoder.SYvikylVfA(-1364698735 ^ -1364699331);
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    result = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            // Both removals run on the empty string too, which simply stays empty.
            return result.Replace(StringDecoder.SYvikylVfA(~-1517464494 ^ 1517459373)
                ,"").Replace(StringDecoder.SYvikylVfA(unchecked(-1360528898 + -1452746472) ^ 1481699088),"");
        }
        /// <summary>
        /// Same two-step lookup as GetCodeDescription (vaccine code plus code, then code alone),
        /// with different query texts and no substring removal.
        /// </summary>
        private string GetCodeValue(string vaccineCode, string code)
        {
            string result = string.Empty;
            using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
            {
                DbProviderFactory providerFactory = storage.ProviderFactory;
                using (DbConnection dbConnection =
                    form.CreateConnection(providerFactory, form._connectionParams))
                {
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringDecoder.SYvikylVfA(-1275447993 ^ -1275459253)
                            + EscapeSql(vaccineCode) + StringDecoder.SYvikylVfA(1918818007 ^ 1918823725)
                            + EscapeSql(code) + StringDecoder.SYvikylVfA(unchecked(84133649 - 1524311882) ^ -1440181909);
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                result = dbDataReader[0].ToString();
                            }
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                            dbCommand.CommandText = StringDecoder.SYvikylVfA(unchecked(-(-1485456416)) ^ 1485469740) + EscapeSql(code) + StringDecoder.SYvikylVfA(1918818007 ^ 1918818427);
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    result = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns column 0 of the first row found for the vaccine's escaped Id, or an empty string
        /// when there is none. Returning from inside the reader loop disposes the reader, command,
        /// connection and storage through their using blocks.
        /// </summary>
        public string GetVaccineCategoryCode(Beans.Vaccino vaccino)
        {
            using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
            {
                DbProviderFactory providerFactory = storage.ProviderFactory;
                using (DbConnection dbConnection =
                    form.CreateConnection(providerFactory, form._connectionParams))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringDecoder.SYvikylVfA(554765191 ^ 554776221) + EscapeSql(vaccino.Id) + StringDecoder.SYvikylVfA(-1238404104 ^ -1238413754);
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                return dbDataReader[0].ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Picks one of two table names depending on whether codice starts with either of two fixed
        /// prefixes. It then queries that table for the escaped codice and returns column 0 of the
        /// first row, or a fixed text when nothing matches. The table name comes only from fixed
        /// strings, so it is concatenated without escaping.
        /// </summary>
        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                // A null codice throws NullReferenceException at StartsWith; the catch below
                // rethrows it unchanged.
                var tabella = codice.StartsWith(StringDecoder.SYvikylVfA(-1925407810 ^ -1925405114)) || codice.StartsWith(StringDecoder.SYvikylVfA(unchecked(84133649 - 1524311882) ^ -1440177721)) ? StringDecoder.SYvikylVfA(~-1062878497 ^ 1062863672) : StringDecoder.SYvikylVfA(1191601100 ^ 1191599556);
                using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
                {
                    DbProviderFactory providerFactory = storage.ProviderFactory;
                    using (DbConnection dbConnection =
                        form.CreateConnection(providerFactory, form._connectionParams))
                    {
                        using (DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            dbCommand.CommandText = StringDecoder.SYvikylVfA(~-1517464494 ^ 1517458821) + tabella + StringDecoder.SYvikylVfA(1513821774 ^ 1513826670) + EscapeSql(codice) + StringDecoder.SYvikylVfA(~1131730247 ^ -1131731948);
                            using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    return dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack, so callers see exactly the exception from the
                // query or lookup.
                throw;
            }
            return StringDecoder.SYvikylVfA(747018305 ^ 747022187);
        }
        /// <summary>
        /// Counts whole years between birth and reference dates: the year difference, reduced by
        /// one when the reference day of the year comes before the birthday's. With birth on day
        /// 200, reference on day 150 and years 61 apart, the result is 60.
        /// </summary>
        private static int GetAge(DateTime birthDate, DateTime referenceDate)
        {
            int result = 0;
            result = referenceDate.Year - birthDate.Year;
            if (referenceDate.DayOfYear < birthDate.DayOfYear)
            {
                result--;
            }
            return result;
        }

        /// <summary>
        /// Re-extracts, then processes every pending row. For each row it resolves codes and lot
        /// data, fills blank site and route with defaults, and calls send, update or delete by
        /// state. It puts the blanks back, then saves the JSON reference. Afterwards it may queue a
        /// sync. The return value is true when at least one row failed or ended in error, false
        /// when all went through.
        /// </summary>
        public bool Send()
        {
            try
            {
                // Errors from the refresh are ignored; the loop then works on whatever list the
                // extraction left behind.
                ExtractAndShowData(
                    new DateTime?(form.dpDataDa.Value),
                    new DateTime?(form.dpDataA.Value));
            }
            catch (Exception) { }
            bool flag = false;
            // Set before the loop so OnFormClosed can tell a close during sending from a normal
            // one.
            isSending = true;
            // FindAll takes a snapshot, so rows whose DaInviare changes during the loop are still
            // processed exactly once.
            foreach (ImmunizationView item in
                immunizations.FindAll((ImmunizationView l) => l.DaInviare))
            {
                try
                {
                    // Lets the form repaint and respond between rows; each row involves several
                    // database and network calls.
                    System.Windows.Forms.Application.DoEvents();
                    Beans.Vaccino Vaccino = null;
                    string text = string.Empty;
                    string text2 = string.Empty;
                    string text3 = string.Empty;
                    string text4 = string.Empty;
                    string text5 = string.Empty;
                    string text6 = string.Empty;
                    Beans.IPaziente patient = null;
                    Tuple<string, string> tuple = new Tuple<string, string>("", StringDecoder.SYvikylVfA(~1131730247 ^ -1131736290));
                    bool flag2 = false;
                    bool flag3 = false;
                    bool flag5 = false;
                    if (item.Vaccino != null)
                    {
                        Vaccino = item.Vaccino;
                        // Same two-segment split as in LoadLocalVaccinations: text from index 1
                        // and text2 from index 4, each up to three characters.
                        text6 = GetVaccineCategoryCode(Vaccino);
                        try
                        {
                            if (text6.Length >= 2)
                            {
                                string s_ = text6.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(Array.Empty<char>());
                                text = GetCodeDescription(Vaccino.CodiceVaccino, s_);
                            }
                            if (text6.Length >= 5)
                            {
                                string s_2 = text6.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(Array.Empty<char>());
                                text2 = GetCodeDescription(Vaccino.CodiceVaccino, s_2);
                            }
                        }
                        catch (Exception) { }
                        text4 = Vaccino.Lotto;
                        // Lots longer than 14 characters carry an expiry after the first 14. For a
                        // 20-character Lotto, characters 0 to 13 become the lot code and 14 to 19
                        // the expiry, each trimmed. Lots of 14 characters or fewer are used whole.
                        if (!string.IsNullOrEmpty(text4))
                        {
                            if (Vaccino.Lotto.Length > 14)
                            {
                                text4 = Vaccino.Lotto?.Substring(0, 14).Trim();
                                text5 = Vaccino.Lotto?.Substring(14).Trim();
                                if (!string.IsNullOrEmpty(text5))
                                {
                                    // The expiry is parsed with one fixed format and rewritten in
                                    // another. A value that does not match throws FormatException,
                                    // and the per-row catch counts the row as failed before
                                    // anything is sent.
                                    text5 = DateTime.ParseExact(
                                        text5,
                                        StringDecoder.SYvikylVfA(~-2020308008 ^ 2020297495),
                                        System.Globalization.CultureInfo.InvariantCulture).ToString(StringDecoder.SYvikylVfA(-1925407810 ^ -1925412654));
                                }
                            }
                            else
                            {
                                text4 = Vaccino.Lotto;
                            }
                        }
                        patient = form.GetPatientAdapter().GetPatientFromId(Vaccino.IdPazienteMw.IdStr);
                        // Only for a patient whose Sesso is 1 does the category prefix get the
                        // first character of the category code; for example "XABC" gives "X".
                        // Everyone else gets an empty prefix.
                        if (patient.Sesso == (Eu.Dedalus.MilleCommons.Beans.Sesso)1)
                        {
                            text3 = text6;
                            if (text3.Length >= 1)
                            {
                                text3 = text3.Substring(0, 1).Trim();
                            }
                        }
                    }
                    flag2 = false;
                    flag3 = false;
                    bool flag6 = false;
                    // Defaults are substituted only when the vaccine's field is empty, and the
                    // flags record that so the field can be blanked again after sending.
                    if (Vaccino != null && string.IsNullOrEmpty(Vaccino.SitoInoculo))
                    {
                        flag6 = true;
                        Vaccino.SitoInoculo = defaultInjectionSite;
                    }
                    if (Vaccino != null && string.IsNullOrEmpty(Vaccino.ViaDiSomministrazione))
                    {
                        flag5 = true;
                        Vaccino.ViaDiSomministrazione = defaultAdministrationRoute;
                    }
                    // Inviato rows are skipped, which leaves flag2 false, so they would count as
                    // failures; extraction only makes local rows pending when their state is
                    // Da_inviare.
                    switch (item.StatoVaccino)
                    {
                        case MilleExtractor.enStati.Da_inviare:
                            flag2 = SendVaccine(item, Vaccino, text, text2, text4, text5, patient, flag3, text3);
                            break;
                        case MilleExtractor.enStati.Da_aggiornare:
                            flag2 = UpdateVaccine(item, Vaccino, text, text2, text4, text5, patient, flag3, text3);
                            break;
                        case MilleExtractor.enStati.Da_eliminare:
                            flag2 = DeleteVaccine(item);
                            // MarkReferenceDeleted runs only for the deletion rows, which have no
                            // local vaccine; rows with a vaccine are updated by
                            // SaveImmunizationReference below.
                            if (flag2 && Vaccino == null)
                            {
                                MarkReferenceDeleted(item);
                            }
                            break;
                        case MilleExtractor.enStati.Inviato:
                            break;
                    }
                    // Any row that failed or ended in error sets the overall result, and later
                    // rows do not clear it.
                    if(item.InErrore || !flag2)
                    {
                        flag = true;
                    }
                    // The substituted defaults are removed again here, before
                    // SaveImmunizationReference runs, so the saved check data holds the blank
                    // values rather than the defaults.
                    if (flag5)
                    {
                        Vaccino.ViaDiSomministrazione = string.Empty;
                    }
                    if (flag6)
                    {
                        Vaccino.SitoInoculo = string.Empty;
                    }
                    if (Vaccino != null)
                    {
                        // Saved for every row with a local vaccine, whether it succeeded or not,
                        // so the row's current Errore and remote Id are written to the attachment.
                        SaveImmunizationReference(item, Vaccino, tuple, false, text4);
                    }
                }
                catch (Exception)
                {
                    // An exception anywhere in the row counts as a failure and skips the remaining
                    // steps for that row, including the restore of defaults.
                    flag = true;
                }

                // A per-row pause read from a setting on every iteration, also after failures.
                string setting = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(
                    StringDecoder.SYvikylVfA(1475487910 ^ 1475486740),
                    StringDecoder.SYvikylVfA(1532599172 ^ 1532601540));
                if (!string.IsNullOrEmpty(setting))
                {
                    // Convert.ToInt16 limits the pause to 32767 milliseconds; an empty or missing
                    // setting means no pause.
                    Thread.Sleep(Convert.ToInt16(setting));
                }
            }
            // Queues one sync row for the user after the whole batch, not per row.
            if (IsSyncEnabled())
            {
                using (MilleBridge.QueueAdapter.SyncQueueDao ent = new MilleBridge.QueueAdapter.SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    ent.AddRowForNewSync(user.IdMw);
                }

            }
            isSending = false;
            // True means errors occurred, not success.
            return flag;
        }

        /// <summary>
        /// Reads a setting as a boolean default, false when it is missing or not parseable, and
        /// lets storage decide for the user's id using that default.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleDbStorage cripta = new MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
            {
                bool a1;
                if (!bool.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("",
                    StringDecoder.SYvikylVfA(-1663788545 << 6 ^ 891707434)), out a1))
                {
                    a1 = false;
                }
                return cripta.IsSyncEnabled(user.IdMw.IdStr, a1);
            }
        }

        /// <summary>
        /// Fills category and subcategory from the riskCategories table by the vaccine's
        /// CodiceCatRischio. One fixed code instead depends on the patient's age at vaccination.
        /// Both values are then replaced by their descriptions. Any exception leaves the ref values
        /// as they stood at that point.
        /// </summary>
        private void ResolveRiskCategory(Beans.Vaccino vaccino, ref string category, ref string subCategory, Beans.IPaziente patient)
        {
            try
            {
                // An unknown code leaves both ref values as the caller passed them.
                if (riskCategories.ContainsKey(vaccino.CodiceCatRischio))
                {
                    category = riskCategories[vaccino.CodiceCatRischio].Item1;
                    subCategory = riskCategories[vaccino.CodiceCatRischio].Item2;
                }
                if (vaccino.CodiceCatRischio == StringDecoder.SYvikylVfA(-1999057286 << 5 ^ 454684722))
                {
                    // Applies only for ages 60 to 64 on the vaccination date. At age 60 the
                    // subcategory gets the first fixed value, at 61 to 64 the second, and the
                    // category gets its override in both cases. At 59 or 65 the values from the
                    // table, or the caller's, are kept.
                    if (GetAge(patient.DataNascita.Value, vaccino.DataEsecuzione.Value) >= 60 && GetAge(patient.DataNascita.Value, vaccino.DataEsecuzione.Value) < 65)
                    {
                        category = StringDecoder.SYvikylVfA(161292008 ^ 161292692);
                        if (GetAge(patient.DataNascita.Value, vaccino.DataEsecuzione.Value) == 60)
                        {
                            subCategory = StringDecoder.SYvikylVfA(-622731348 ^ 1965044893 ^ -1346251593);
                        }
                        if (GetAge(patient.DataNascita.Value, vaccino.DataEsecuzione.Value) > 60)
                        {
                            subCategory = StringDecoder.SYvikylVfA(-1460542722 ^ 532278126 ^ -1220004352);
                        }
                    }
                }
                // GetCodeDescription with an empty vaccine code runs its first query with an empty
                // value and falls back to the code-only query when that returns nothing.
                category = GetCodeDescription("", category);
                subCategory = GetCodeDescription("", subCategory);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Rewrites the patient's JSON attachment for one vaccine. An absent or unreadable
        /// attachment starts a fresh reference. A vaccine with no entry yet gets a new one.
        /// Otherwise every entry for it gets the current error and, if missing, the remote id, and
        /// is then marked deleted or has its check data refreshed. The whole reference is stored
        /// back as a single attachment.
        /// </summary>
        private void SaveImmunizationReference(MilleExtractor.ImmunizationView view, Beans.Vaccino vaccino, Tuple<string, string> riskCategory, bool markDeleted, string lotCode)
        {
            Beans.Vaccino Vaccino = vaccino;
            JsonReference jsonReference = null;
            MilleBridge.Adapter.Interface.IAllegatiAdapter<Beans.Allegato> allegatoAdapter =
                new MilleBridge.Adapter.AllegatiAdapter(form._connectionParams);
            Beans.Allegato allegatoByID =
                allegatoAdapter.GetAllegatoByID(
                    view.Paziente.IdMw.IdStr,
                    StringDecoder.SYvikylVfA(161292008 ^ 161293958),
                    0,
                    (Beans.TipoAllegato)2);
            if (allegatoByID != null)
            {
                jsonReference =
                    JsonConvert.DeserializeObject<JsonReference>(
                        allegatoByID.Testo,
                        new JsonSerializerSettings
                        {
                            Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                            {
                                ev.ErrorContext.Handled = true;
                            }
                        });
            }
            // A missing attachment or one whose JSON did not deserialize both start from an empty
            // reference with an empty Data list.
            if (jsonReference == null)
            {
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }
            string swiss_ = string.Empty;
            string swiss_2 = string.Empty;
            string swiss_3 = string.Empty;
            try
            {
                // Same segment split as elsewhere; failures leave the descriptions empty and the
                // entry is still saved.
                string swiss_4 = GetVaccineCategoryCode(Vaccino);
                if (swiss_4.Length >= 2)
                {
                    string s_ = swiss_4.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(Array.Empty<char>());
                    swiss_ = GetCodeDescription(Vaccino.CodiceVaccino, s_);
                }
                if (swiss_4.Length >= 5)
                {
                    string s_2 = swiss_4.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(Array.Empty<char>());
                    swiss_2 = GetCodeDescription(Vaccino.CodiceVaccino, s_2);
                }
                // A fixed marker when Luogo is 1, empty for every other value or when Luogo is
                // null.
                swiss_3 = ((Vaccino.Luogo.GetValueOrDefault() == (Beans.LuogoEsecuzioneVaccino)1) ? StringDecoder.SYvikylVfA(435668102 ^ -324038969 ^ -178752037) : "");
            }
            catch (Exception)
            {
            }
            // Matching is by local vaccine Id against MwId; entries marked deleted carry a
            // suffixed MwId and no longer match, so a re-sent vaccine gets a fresh entry.
            if (jsonReference.Data.FindAll((JsonImmunization j) => j.MwId == Vaccino.Id).Count == 0)
            {
                jsonReference.Data.Add(new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format(StringDecoder.SYvikylVfA(unchecked(15705899 + 2062066289) ^ 2077783612),
                        Vaccino.Gravidanza,
                        swiss_3,
                        Vaccino.ViaDiSomministrazione,
                        Vaccino.SitoInoculo,
                        swiss_,
                        swiss_2,
                        lotCode,
                        Vaccino.LottoScadenza,
                        Vaccino.CodiceCodifa,
                        Vaccino.PregressoCovid,
                        Vaccino.TamponeCovid),
                    ImmunizationId = view.Id,
                    ImmuDescription = Vaccino.Nome + StringDecoder.SYvikylVfA(593049172 ^ 593039194) + Vaccino.Descrizione,
                    PatientId = Vaccino.IdPazienteMw.IdStr,
                    MwId = Vaccino.Id,
                    ToBeDeleted = false,
                    Error = view.Errore
                });
            }
            else
            {
                foreach (JsonImmunization entry in jsonReference.Data.FindAll((JsonImmunization j) => j.MwId == Vaccino.Id))
                {
                    try
                    {
                        // The error text is written even when it is empty, so a success clears an
                        // earlier error.
                        entry.Error = view.Errore;
                        if (string.IsNullOrEmpty(entry.ImmunizationId))
                        {
                            // An existing remote id is never overwritten here; only an empty one
                            // is filled from the row.
                            entry.ImmunizationId = view.Id;
                        }
                        entry.MwId = Vaccino.Id;
                    }
                    catch (Exception)
                    {
                    }
                    // Marking as deleted needs the row not in error and either a pending deletion
                    // flag or the caller's markDeleted request. The id is then cleared and the
                    // MwId suffixed, so lookups by the vaccine's Id no longer find the entry.
                    if (!view.InErrore && (entry.ToBeDeleted || markDeleted))
                    {
                        entry.ToBeDeleted = false;
                        entry.Deleted = true;
                        entry.ImmunizationId = "";
                        entry.MwId = entry.MwId + StringDecoder.SYvikylVfA(-1239167628 << 1 ^ 1816634644);
                    }
                    else if (!view.InErrore)
                    {
                        entry.ImmuCheckData = string.Format(StringDecoder.SYvikylVfA(unchecked(778120118 + 1931451147) ^ -1585383071),
                            Vaccino.Gravidanza,
                            swiss_3,
                            Vaccino.ViaDiSomministrazione,
                            Vaccino.SitoInoculo,
                            swiss_,
                            swiss_2,
                            lotCode,
                            Vaccino.LottoScadenza,
                            Vaccino.CodiceCodifa,
                            Vaccino.PregressoCovid,
                            Vaccino.TamponeCovid);
                    }
                }
            }
            // The attachment is stored with the same fixed Id, type 2, page 0 and reference text,
            // so it replaces the single per-patient record that the lookups read.
            List<Beans.Allegato> list_ = new List<Beans.Allegato>
            {
                new Beans.Allegato
                {
                    IdPazienteMw = view.Paziente.IdMw,
                    IdMedico = user.IdMw,
                    Id = StringDecoder.SYvikylVfA(747018305 ^ 747020335),
                    Testo = JsonConvert.SerializeObject(jsonReference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = (Beans.TipoAllegato)2,
                    Pagina = 0,
                    Riferimento = StringDecoder.SYvikylVfA(-521417394 ^ 1507552355 ^ -1187999867)
                }
            };
            allegatoAdapter.Store(list_, false);
        }
        /// <summary>
        /// Marks, in the patient's attachment, the entries flagged ToBeDeleted whose remote id
        /// equals the row's Id, the same way SaveImmunizationReference does. It does nothing when
        /// there is no attachment or no Data. The attachment is stored back even when no entry
        /// matched.
        /// </summary>
        private void MarkReferenceDeleted(MilleExtractor.ImmunizationView view)
        {
            MilleBridge.Adapter.Interface.IAllegatiAdapter<Beans.Allegato> allegatoAdapter =
                new MilleBridge.Adapter.AllegatiAdapter(form._connectionParams);
            Beans.Allegato allegatoByID = allegatoAdapter.GetAllegatoByID(view.Paziente.IdMw.IdStr, StringDecoder.SYvikylVfA(161292008 ^ 161293958), 0, (Beans.TipoAllegato)2);
            if (allegatoByID == null)
            {
                return;
            }
            JsonReference jsonReference = JsonConvert.DeserializeObject<JsonReference>(
                allegatoByID.Testo,
                new JsonSerializerSettings
                {
                    Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                    {
                        ev.ErrorContext.Handled = true;
                    }
                });
            if (jsonReference?.Data == null)
            {
                return;
            }
            // Matches by remote id rather than MwId, since the deletion rows built in
            // ExtractAndShowData carry no local vaccine.
            foreach (JsonImmunization entry in jsonReference.Data.FindAll((JsonImmunization j) => j.ToBeDeleted && j.ImmunizationId == view.Id))
            {
                entry.ToBeDeleted = false;
                entry.Deleted = true;
                entry.ImmunizationId = "";
                entry.MwId = entry.MwId + StringDecoder.SYvikylVfA(-1239167628 << 1 ^ 1816634644);
            }
            allegatoAdapter.Store(new List<Beans.Allegato>
            {
                new Beans.Allegato
                {
                    IdPazienteMw = view.Paziente.IdMw,
                    IdMedico = user.IdMw,
                    Id = StringDecoder.SYvikylVfA(747018305 ^ 747020335),
                    Testo = JsonConvert.SerializeObject(jsonReference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = (Beans.TipoAllegato)2,
                    Pagina = 0,
                    Riferimento = StringDecoder.SYvikylVfA(-521417394 ^ 1507552355 ^ -1187999867)
                }
            }, false);
        }
        /// <summary>
        /// Sends a new vaccination. It resolves the doctor, and if the lot expiry is missing it
        /// looks it up remotely. After calling SetVaccinationsNew, a non-empty response without a
        /// fixed error marker counts as the new remote id and is stored by SetInformazioniVaccino.
        /// Any other outcome marks the row in error, keeps it pending and returns false.
        /// </summary>
        private bool SendVaccine(MilleExtractor.ImmunizationView view,
            Beans.Vaccino vaccino,
            string firstCode,
            string secondCode,
            string lotCode,
            string lotExpiry,
            Beans.IPaziente patient,
            bool flag,
            string categoryPrefix)
        {
            Beans.IUser doctor = null;
            try
            {
                // The responsible doctor wins; the vaccine's own doctor is used only when
                // IdMedicoResponsabile is null.
                var doctorId = vaccino.IdMedicoResponsabile ?? vaccino.IdMedico;
                // A failed lookup leaves doctor null; doctor.IdMw then throws inside the send try
                // below, so the row ends up in error.
                doctor = ((MilleBridge.Adapter.Interface.IUserAdapter<Beans.IUser>)new MilleBridge.Adapter.UserAdapter(form._connectionParams)).GetUserFromId(doctorId.IdStr);
            }
            catch (Exception) { }
            if (!vaccino.LottoScadenza.HasValue)
            {
                // SearchLotto is outside any try here, so a failure there reaches the per-row
                // catch in Send.
                RestSharp.RestResponse lotResponse = ((dynamic)vaccinationClient).SearchLotto(StringDecoder.SYvikylVfA(unchecked(-1035203504 - 1530053921) ^ 1729693565) + ((Beans.IPdsUser)user).CodiceAsl,
                    vaccino.CodiceCodifa, form.username, form.password, string.Empty);
                // The lot list is parsed only when the response contains a fixed marker.
                if (lotResponse.Content.Contains(StringDecoder.SYvikylVfA(~277483238 ^ -277499579)))
                {
                    try
                    {
                        // Takes the expiry of the lot whose code equals lotCode. If none matches,
                        // Find returns null, the property access throws, and the catch leaves
                        // LottoScadenza unset.
                        DateTime valore =
                            JsonConvert.DeserializeObject<List<LottiResponse>>(
                                lotResponse.Content,
                                new JsonSerializerSettings {
                                    NullValueHandling = NullValueHandling.Ignore,
                                }).Find(
                                (LottiResponse l) => l.CodiceLotto == lotCode)
                            .DataScadenza;
                        vaccino.LottoScadenza = valore;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            dynamic response = null;
            try
            {
                // Arguments include the two code descriptions, local ids, the doctor's id and a
                // PregressoCovid value translated from one fixed text to another. They also
                // include the lot code, place, site, route, coding, category prefix, a fixed flag
                // for whether the vaccine came from the health authority, and the two dates.
                response = ((dynamic)vaccinationClient).SetVaccinationsNew(
                    firstCode,
                    secondCode,
                    vaccino.Id,
                    vaccino.IdPazienteMw.IdStr,
                    doctor.IdMw.IdStr,
                    vaccino.PregressoCovid == StringDecoder.SYvikylVfA(-1146174674 ^ -1146190902) ? StringDecoder.SYvikylVfA(-1239167628 << 1 ^ 1816648194) : vaccino.PregressoCovid,
                    vaccino.TamponeCovid,
                    lotCode,
                    StringDecoder.SYvikylVfA(-2011431565 << 4 ^ -2118129494),
                    vaccino.CodiceIstatLuogoVaccinazione,
                    vaccino.SitoInoculo,
                    vaccino.ViaDiSomministrazione,
                    vaccino.CodiceCodifa,
                    categoryPrefix,
                    vaccino.FornitoDaAsl.GetValueOrDefault() ? StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141645939) : StringDecoder.SYvikylVfA(unchecked(1319830505 - 540904947) ^ 778908934),
                    vaccino.DataEsecuzione,
                    vaccino.DataScadenza);
            }
            catch (Exception ex)
            {
                // Any exception from the call, including one from a null client or doctor, marks
                // the row in error with the exception message.
                view.StatoImg = form.imageList1.Images[2];
                view.Errore = ex.Message;
                view.InErrore = true;
                return false;
            }
            // Success means a non-empty response that does not contain the fixed error marker;
            // that response is then used as the remote id.
            if (!string.IsNullOrEmpty(response) && !((string)response).Contains(StringDecoder.SYvikylVfA(~-603829205 ^ 603845410)))
            {
                return SetInformazioniVaccino(view, vaccino, response);
            }
            // The error text is the response with a fixed part removed; a null response gives a
            // null errore and leaves Errore empty.
            string errore = ((string)response)?.Replace(StringDecoder.SYvikylVfA(-2104964826 ^ -2104981040), "");
            view.Errore = "";
            if (!string.IsNullOrEmpty(errore))
            {
                view.Errore = StringDecoder.SYvikylVfA(1658604510 ^ -919139839 ^ -1410631471) + errore;
            }
            view.InErrore = true;
            view.StatoImg = form.imageList1.Images[2];
            // The row stays pending, so the next Send tries it again.
            view.DaInviare = true;
            return false;
        }
        /// <summary>
        /// Writes the remote id and extra details back to the local vaccine record, then marks the
        /// row as sent. Campaign and path flags are turned into fixed texts, and only the part of
        /// the first vaccination reason before '|' is passed; "A|B" gives "A". It always returns
        /// true.
        /// </summary>
        private bool SetInformazioniVaccino(MilleExtractor.ImmunizationView v, Beans.Vaccino vaccino, string idVaccino)
        {
            MilleBridge.Adapter.Interface.IVaccinoAdapter<Beans.Vaccino> vaccinoAdapter
                = new MilleBridge.Adapter.VaccinoAdapter(form._connectionParams);
            string swiss2_ = "";
            // With no reasons, an empty reason code is passed.
            if (vaccino.MotivoVaccinazione.Count > 0)
            {
                swiss2_ = vaccino.MotivoVaccinazione[0].Split('|')[0];
            }
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr,
                vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? StringDecoder.SYvikylVfA(~-2020308008 ^ 2020297661) : StringDecoder.SYvikylVfA(-1364698735 ^ -1364715167), vaccino.PercorsoVaccinale.GetValueOrDefault() ? StringDecoder.SYvikylVfA(unchecked(181795564 - 139225064) ^ 42577054) : StringDecoder.SYvikylVfA(1025462058 ^ 1388757031 ^ 1876545533), idVaccino, swiss2_, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
            // After this the row counts as sent: not pending, state Inviato and no error, so it
            // drops out of the next pending filter.
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = form.imageList1.Images[1];
            v.StatoVaccino = MilleExtractor.enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";
            return true;
        }
        /// <summary>
        /// Builds an HTML report of the current rows into htmlPage and returns a fixed prefix
        /// followed by the current time in a fixed format. An empty list shows a warning and
        /// returns empty strings. Any exception also yields empty strings, and the cursor is reset
        /// in the finally block in every case.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                htmlPage = string.Empty;
                if (immunizations.Count == 0)
                {
                    TopMostMessageBox.Show(StringDecoder.SYvikylVfA(-1981028184 ^ -1981044336), StringDecoder.SYvikylVfA(unchecked(-1360528898 + -1452746472) ^ 1481675362), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = "";
                    return "";
                }
                try
                {
                    string swiss_ = StringDecoder.SYvikylVfA(1918818007 ^ 1918801757);
                    List<string> list_ = new List<string>();
                    string text2 = string.Empty;
                    // Header text built from the doctor's name, the two date pickers and today's
                    // date between fixed fragments.
                    string text3 = StringDecoder.SYvikylVfA(-1981028184 ^ -1981043086) + ((Beans.IPdsUser)user).Cognome + StringDecoder.SYvikylVfA(~1097878513 ^ -1097882178) + ((Beans.IPdsUser)user).Nome + StringDecoder.SYvikylVfA(-2119232110 ^ -2119216400) + form.dpDataDa.Value.ToShortDateString() + StringDecoder.SYvikylVfA(1433933718 ^ 1433948214) + form.dpDataA.Value.ToShortDateString() + StringDecoder.SYvikylVfA(-746864076 ^ -746879592) + DateTime.Now.ToShortDateString() + StringDecoder.SYvikylVfA(-837798968 ^ -837782500);
                    foreach (ImmunizationView l in immunizations)
                    {
                        bool daInviare = l.DaInviare;
                        // One fragment per row: pending rows show a fixed placeholder instead of
                        // their Id, followed by name, fiscal code and vaccine name.
                        list_.Add(StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141660169) + (daInviare ? StringDecoder.SYvikylVfA(256615728 ^ 256611860) : l.Id) + StringDecoder.SYvikylVfA(1044757562 ^ 1044773838) + l.Nome + StringDecoder.SYvikylVfA(-733768778 << 6 ^ 283421300) + l.CodiceFiscale + StringDecoder.SYvikylVfA(unchecked(778120118 + 1931451147) ^ -1585413835) + l.NomeVaccino + StringDecoder.SYvikylVfA(-1282279646 ^ -1282293976));
                    }
                    if (list_.Count == 0)
                    {
                        TopMostMessageBox.Show(StringDecoder.SYvikylVfA(532172718 ^ 532156054), StringDecoder.SYvikylVfA(-688690697 ^ 865082867 ^ -446483088), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }
                    // Footer with the total row count, including pending rows.
                    text2 = StringDecoder.SYvikylVfA(-1936433839 << 3 ^ 1688380074) + immunizations.Count.ToString() + StringDecoder.SYvikylVfA(653499697 ^ 653513751);
                    // Rows are sorted as whole strings and joined, so their order follows the text
                    // of each fragment, not the grid order.
                    string text4 = list_.OrderBy((string o) => o).Aggregate((string a, string b) => a + b);
                    htmlPage = StringDecoder.SYvikylVfA(-1058738727 >> 5 ^ -33067344) + swiss_ + StringDecoder.SYvikylVfA(436334455 ^ 436315465) + text3 + StringDecoder.SYvikylVfA(532172718 ^ 532153638) + text4 + StringDecoder.SYvikylVfA(1612008852 ^ 1611990648) + text2 + StringDecoder.SYvikylVfA(unchecked(2120763266 - -84966586) ^ -2089252804);
                }
                catch (Exception ex)
                {
                    // The outer catch absorbs this, so the caller sees only empty results.
                    throw ex;
                }
                return StringDecoder.SYvikylVfA(237040700 ^ 237025308) + DateTime.Now.ToString(StringDecoder.SYvikylVfA(1612008852 ^ 1611989418));
            }
            catch (Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }
        /// <summary>
        /// Asks the remote client to delete the row's record, passing empty first arguments, the
        /// remote id, the patient's and the user's fiscal codes. Only a result of true counts as
        /// success and moves the row to Eliminato. An exception sets the error fields; any other
        /// result returns false without touching them.
        /// </summary>
        private bool DeleteVaccine(MilleExtractor.ImmunizationView view)
        {
            dynamic objectExp = null;
            try
            {
                objectExp = ((dynamic)vaccinationClient).DeleteVaccinations("", "", view.Id, view.CodiceFiscale, ((Beans.IPdsUser)user).CodiceFiscale);
            }
            catch (Exception ex)
            {
                view.StatoImg = form.imageList1.Images[2];
                view.Errore = ex.Message;
                view.InErrore = true;
            }
            if (objectExp == true)
            {
                // After a successful delete the row is no longer pending, so Send does not pick it
                // up again.
                view.StatoVaccino = MilleExtractor.enStati.Eliminato;
                view.DaInviare = false;
                view.InErrore = false;
                view.Errore = "";
                view.Stato = view.StatoVaccino.ToString();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Updates an existing remote record. It prepares a swab date, an operator code and the
        /// translated site and route, then calls SetVaccinations. The response is judged exactly as
        /// in SendVaccine: success stores the id through SetInformazioniVaccino, otherwise the row
        /// stays pending and in error.
        /// </summary>
        private bool UpdateVaccine(MilleExtractor.ImmunizationView view, Beans.Vaccino vaccino, string firstCode, string secondCode, string lotCode, string lotExpiry, Beans.IPaziente patient, bool flag, string categoryPrefix)
        {
            dynamic objectExp = null;
            string text = string.Empty;
            if (vaccino.PregressoCovid == StringDecoder.SYvikylVfA(1918818007 ^ 1918822733))
            {
                DateTime dateTime;
                // On a parse failure TryParseExact leaves DateTime.MinValue, which is then
                // formatted and sent as the swab date.
                DateTime.TryParseExact(vaccino.TamponeCovid, StringDecoder.SYvikylVfA(161292008 ^ 161287556), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime);
                text = dateTime.ToString(StringDecoder.SYvikylVfA(395977167 << 5 ^ -213616152));
            }
            // The operator code comes from a setting, falling back to the user's fiscal code and
            // then to an empty string.
            string text2 = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(StringDecoder.SYvikylVfA(436334455 ^ 436331461), StringDecoder.SYvikylVfA(-1987838363 ^ -1987854829));
            if (string.IsNullOrEmpty(text2))
            {
                text2 = ((Beans.IPdsUser)user).CodiceFiscale ?? "";
            }
            try
            {
                // The dictionary lookups for site and route run inside this try, so an unknown
                // code lands in the catch and flags the row.
                objectExp = ((dynamic)vaccinationClient).SetVaccinations(
                    view.Id,
                    firstCode?.Replace(StringDecoder.SYvikylVfA(1954742932 ^ 1954758292), ""),
                    secondCode?.Replace(StringDecoder.SYvikylVfA(-99570235 ^ 971089956 ^ -1007601177), ""),
                    (vaccino.PregressoCovid == StringDecoder.SYvikylVfA(~-1352621393 ^ 1352605108)) ? StringDecoder.SYvikylVfA(790696947 ^ 790713113) : vaccino.PregressoCovid,
                    lotCode,
                    (vaccino.Luogo.GetValueOrDefault() == (Beans.LuogoEsecuzioneVaccino)1) ? StringDecoder.SYvikylVfA(-99570235 ^ 971089956 ^ -1007601029) : "",
                    injectionSiteNames[vaccino.SitoInoculo],
                    administrationRouteNames[vaccino.ViaDiSomministrazione],
                    categoryPrefix,
                    text,
                    patient.CodiceFiscale,
                    vaccino.LottoScadenza.GetValueOrDefault(),
                    text2,
                    vaccino.CodiceCodifa,
                    form.username,
                    form.password);
            }
            catch (Exception ex)
            {
                view.StatoImg = form.imageList1.Images[2];
                view.Errore = ex.Message;
                view.InErrore = true;
                return false;
            }
            // Same success test as SendVaccine, with this method's own fixed marker text.
            if (!string.IsNullOrEmpty(objectExp) && !((string)objectExp).Contains(StringDecoder.SYvikylVfA(1764177241 ^ 1764193711)))
            {
                return SetInformazioniVaccino(view, vaccino, objectExp);
            }
            string errore = ((string)objectExp)?.Replace(StringDecoder.SYvikylVfA(~277483238 ^ -277499409), "");
            view.Errore = "";
            if (!string.IsNullOrEmpty(errore))
            {
                view.Errore = StringDecoder.SYvikylVfA(~-1517464494 ^ 1517458083) + errore;
            }
            view.InErrore = true;
            view.StatoImg = form.imageList1.Images[2];
            view.DaInviare = true;
            return false;
        }
        /// <summary>
        /// Dispatches on the clicked column's lower-cased name. One column shows a detail message
        /// for the selected row. In online mode another column deletes the remote record after
        /// confirmation and clears the local references. A third column opens the patient in
        /// Millewin.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == StringDecoder.SYvikylVfA(-1922812857 >> 5 ^ -60068506))
            {
                // Uses the first selected cell's row rather than the clicked one, as the other
                // grid handlers do.
                int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView d = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                // In local mode the row's vaccine is read directly; a row built without a local
                // vaccine gets the shorter summary below.
                if (!form.chkOnlyOnline.Checked && d.Vaccino != null)
                {
                    // Local detail: vaccine name, coding, the stored code descriptions, and the
                    // display texts of the injection site and administration route worked out from
                    // the vaccine.
                    TopMostMessageBox.Show(
                        StringDecoder.SYvikylVfA(unchecked(2120763266 - -84966586) ^ -2089252634) + d.Vaccino.Nome
                        + StringDecoder.SYvikylVfA(292531847 ^ 292545143) + d.Vaccino.CodiceCodifa
                        + StringDecoder.SYvikylVfA(-292915858 >> 2 ^ -73215911) + d.Dato.ToUpper()
                        + StringDecoder.SYvikylVfA(-1532169311 ^ -1532182803) + GetInjectionSite(d.Vaccino).Item2.ToUpper() + StringDecoder.SYvikylVfA(-1275447993 ^ -1275430863) + GetAdministrationRoute(d.Vaccino).Item2.ToUpper() + StringDecoder.SYvikylVfA(-383986405 ^ -383985495), StringDecoder.SYvikylVfA(-364883636 ^ -364897028));
                }
                else
                {
                    // Online rows and rows without a vaccine show only the vaccine text and Dato;
                    // Dato?. keeps a null from throwing.
                    TopMostMessageBox.Show(
                        StringDecoder.SYvikylVfA(unchecked(15705899 + 2062066289) ^ 2077754694) + d.NomeVaccino + StringDecoder.SYvikylVfA(-1282279646 ^ -1282278768) + d.Dato?.ToUpper() + StringDecoder.SYvikylVfA(1138408965 ^ 1138406327),
                        StringDecoder.SYvikylVfA(-721716787 ^ -721734531));
                }
            }
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == StringDecoder.SYvikylVfA(unchecked(1414641343 + -976052419) ^ 438573120)
                && form.chkOnlyOnline.Checked)
            {
                int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView d = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                // Rows without a remote id have nothing to delete remotely.
                if (string.IsNullOrEmpty(d.Id))
                {
                    return;
                }
                if (TopMostMessageBox.Show(
                    StringDecoder.SYvikylVfA(1521982775 ^ 1521996019) + d.Id + StringDecoder.SYvikylVfA(~1131730247 ^ -1131739680),
                    StringDecoder.SYvikylVfA(1025462058 ^ 1388757031 ^ 1876541703),
                    MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The local cleanup runs only when the remote delete returned true; the grid
                    // is refreshed either way.
                    if (DeleteVaccine(d))
                    {
                        MilleBridge.Adapter.Interface.IVaccinoAdapter<Beans.Vaccino> vaccinoAdapter =
                            new MilleBridge.Adapter.VaccinoAdapter(form._connectionParams);
                        if (d.Paziente == null)
                        {
                            Beans.IPaziente patient =
                                ((MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente>)new MilleBridge.Adapter.PazienteAdapter(form._connectionParams))
                                .GetPatientFromCF(user.IdMw.IdStr,d.CodiceFiscale);
                            d.Paziente = patient;
                        }
                        if (d.Vaccino == null)
                        {
                            // Finds the local vaccine whose CodiceInvio equals the remote id among
                            // all of the patient's vaccines (no date, extraction type 1); the
                            // first match is used.
                            List<Beans.Vaccino> vaccini = vaccinoAdapter.GetVaccinoByPatient(d.Paziente.IdMw.IdStr, new DateTime?(), (Beans.TipoEstrazioneVaccino)(1));
                            vaccini = vaccini.FindAll((Beans.Vaccino v) => v.CodiceInvio == d.Id);
                            if (vaccini.FirstOrDefault() != null)
                            {
                                d.Vaccino = vaccini.FirstOrDefault();
                            }
                        }
                        if (d.Vaccino != null)
                        {
                            // markDeleted true marks the matching attachment entries deleted
                            // unless the row is in error; no lot code is needed for that path.
                            SaveImmunizationReference(d, d.Vaccino, null, true, "");
                        }
                        try
                        {
                            // Clears the stored remote id by passing an empty id. When no local
                            // vaccine was found the d.Vaccino accesses throw, and the empty catch
                            // skips this update.
                            string text = d.Vaccino?.MotivoVaccinazione?.Count > 0 ? d.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(d.Vaccino.IdPazienteMw.IdStr, d.Vaccino.Id, d.Vaccino.SitoInoculo, d.Vaccino.ViaDiSomministrazione, d.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? StringDecoder.SYvikylVfA(851782003 >> 1 ^ 425896739) : StringDecoder.SYvikylVfA(unchecked(-1035203504 - 1530053921) ^ 1729693663), d.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? StringDecoder.SYvikylVfA(unchecked(-(-1485456416)) ^ 1485470650) : StringDecoder.SYvikylVfA(-364883636 ^ -364899908), "", text, d.Vaccino.CodicePip, d.Vaccino.CodiceIstatLuogoVaccinazione, d.Vaccino.CodiceDistrettoLuogoVaccinazione, d.Vaccino.Oscurato.GetValueOrDefault());
                        }
                        catch { }
                    }

                    form.dgvExtractedData.Refresh();
                }
            }
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == StringDecoder.SYvikylVfA(unchecked(81919584 - -1574299822) ^ 1656203576))
            {
                OpenPatientInMillewin();
            }
        }
        /// <summary>
        /// Asks whether to switch the extraction to the selected row's patient, looking the patient
        /// up by fiscal code if the row has none. If confirmed, it sets form.idPatient, selects and
        /// labels the single-patient radio button, and extracts again. If the lookup finds nobody
        /// it returns without asking.
        /// </summary>
        private void SelectPatientFromRow()
        {
            int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView d = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            if (d.Paziente == null)
            {
                d.Paziente = ((MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente>)new MilleBridge.Adapter.PazienteAdapter(form._connectionParams)).GetPatientFromCF(user.IdMw.IdStr, d.CodiceFiscale);
                if (d.Paziente == null)
                {
                    return;
                }
            }
            if (TopMostMessageBox.Show(
                StringDecoder.SYvikylVfA(1918818007 ^ 1918826949) + d.Paziente.Cognome + StringDecoder.SYvikylVfA(1191601100 ^ 1191604860) + d.Paziente.Nome + StringDecoder.SYvikylVfA(-967576966 ^ -967582430),
                StringDecoder.SYvikylVfA(~-1062878497 ^ 1062867582), MessageBoxButtons.YesNo)
                == DialogResult.Yes)
            {
                form.idPatient = d.Paziente.IdMw;
                form.radioButton2.Checked = true;
                form.radioButton2.Text = d.Paziente.Cognome + StringDecoder.SYvikylVfA(256615728 ^ 256619648) + d.Paziente.Nome;
                form.btnEstrai_Click(null, null);
            }
        }
        /// <summary>
        /// Maps the vaccine's route code to a pair of texts, checked in order. The last branch
        /// accepts two codes, and any other value, including null, gets a fixed default pair. The
        /// grid detail message uses Item2.
        /// </summary>
        private static Tuple<string, string> GetAdministrationRoute(Beans.Vaccino vaccino)
        {
            string text = vaccino.ViaDiSomministrazione;
            if (text == StringDecoder.SYvikylVfA(-1999057286 << 5 ^ 454680622))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(526136771 ^ 526129773), StringDecoder.SYvikylVfA(554765191 ^ 554771505));
            }
            if (text == StringDecoder.SYvikylVfA(-2129437758 << 5 ^ 577460022))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(-521417394 ^ 1507552355 ^ -1188000005), StringDecoder.SYvikylVfA(~-603829205 ^ 603823114));
            }
            if (text == StringDecoder.SYvikylVfA(-1597075241 ^ -1597063255))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758316843), StringDecoder.SYvikylVfA(-1925407810 ^ -1925403716));
            }
            if (text == StringDecoder.SYvikylVfA(~-1517464494 ^ 1517454379))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(84133649 - 1524311882) ^ -1440174119), StringDecoder.SYvikylVfA(unchecked(84133649 - 1524311882) ^ -1440174111));
            }
            if (text == StringDecoder.SYvikylVfA(-1238404104 ^ -1238410122) || text == StringDecoder.SYvikylVfA(unchecked(2120763266 - -84966586) ^ -2089227364))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(-1138625794 ^ -1138638134), StringDecoder.SYvikylVfA(-1321555749 ^ -1321559833));
            }
            return new Tuple<string, string>(StringDecoder.SYvikylVfA(-1663788545 << 6 ^ 891703406), StringDecoder.SYvikylVfA(-733768778 << 6 ^ 283427382));
        }
        /// <summary>
        /// Maps the injection site code to a pair of texts. Site codes are checked first, then
        /// three vaccine codes for vaccines whose site matched none, and ("", "") is returned
        /// otherwise. A matching site therefore wins over the vaccine-code rules.
        /// </summary>
        private static Tuple<string, string> GetInjectionSite(Beans.Vaccino vaccino)
        {
            string siteInoculo = vaccino.SitoInoculo;
            if (siteInoculo == StringDecoder.SYvikylVfA(unchecked(-399740007 - -638445058) ^ 238709193))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(2114964073 ^ 2114971079), StringDecoder.SYvikylVfA(unchecked(1319830505 - 540904947) ^ 778913140));
            }
            if (siteInoculo == StringDecoder.SYvikylVfA(unchecked(-2056826917 - 135057014) ^ 2103095615))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-1360528898 + -1452746472) ^ 1481702636), StringDecoder.SYvikylVfA(-364883636 ^ -364879388));
            }
            if (siteInoculo == StringDecoder.SYvikylVfA(~-95944670 ^ 95932351))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-2008331449 + 1379901935) ^ -628440352), StringDecoder.SYvikylVfA(-104315190 ^ -104303104));
            }
            if (siteInoculo == StringDecoder.SYvikylVfA(unchecked(181795564 - 139225064) ^ 42574702))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(-779121527 << 3 ^ -1938009002), StringDecoder.SYvikylVfA(395977167 << 5 ^ -213645070));
            }
            if (siteInoculo == StringDecoder.SYvikylVfA(~-1943737018 ^ 1943741131))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(-1663788545 << 6 ^ 891703284), StringDecoder.SYvikylVfA(unchecked(2120763266 - -84966586) ^ -2089224854));
            }
            if (siteInoculo == StringDecoder.SYvikylVfA(-1460542722 ^ 532278126 ^ -1220003350))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(-515058261 ^ -515054381), StringDecoder.SYvikylVfA(-399838985 ^ -399851403));
            }
            if (siteInoculo == StringDecoder.SYvikylVfA(-1239167628 << 1 ^ 1816638792))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(-1645101702 ^ -1645114118), StringDecoder.SYvikylVfA(-762259952 ^ -762255726));
            }
            if (vaccino.CodiceVaccino == StringDecoder.SYvikylVfA(-321469619 << 2 ^ -1285866308))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(unchecked(-(-758304977)) ^ 758316843), StringDecoder.SYvikylVfA(256615728 ^ 256611736));
            }
            if (vaccino.CodiceVaccino == StringDecoder.SYvikylVfA(-1281770591 ^ -1281783247))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(~1131730247 ^ -1131739882), StringDecoder.SYvikylVfA(-1146174674 ^ -1146162260));
            }
            if (vaccino.CodiceVaccino == StringDecoder.SYvikylVfA(1025462058 ^ 1388757031 ^ 1876541077))
            {
                return new Tuple<string, string>(StringDecoder.SYvikylVfA(747018305 ^ 747026415), StringDecoder.SYvikylVfA(161292008 ^ 161295978));
            }
            return new Tuple<string, string>("", "");
        }

        /// <summary>
        /// Tells the host to extract for a single patient only, matching the use of form.idPatient
        /// in both extraction modes.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }
        /// <summary>
        /// After a send, if no default site is set yet and any row's error contains a fixed text,
        /// it brings the form forward and asks for an injection site in frmInoculo. A chosen label
        /// is converted to its code and stored, and the send is triggered again through
        /// btnOk_Click, so Send fills blank sites with it. Cancelling leaves the default empty; any
        /// exception, such as a row with a null Errore, is absorbed.
        /// </summary>
        public void PostSend(bool hasErrors)
        {
            try
            {
                if (immunizations != null && immunizations.Count > 0 && string.IsNullOrEmpty(defaultInjectionSite))
                {
                    // Errore.Contains throws for a row whose Errore is null, which ends PostSend
                    // through the catch below.
                    if (immunizations.FindAll((ImmunizationView v) => v.Errore.Contains(StringDecoder.SYvikylVfA(~1717611460 ^ -1717580623))).Count > 0)
                    {
                        form.BringToFront();
                        form.Activate();
                        // Processes pending messages so the form has come forward before the modal
                        // dialog opens.
                        System.Windows.Forms.Application.DoEvents();
                        MilleExtractor.frmInoculo frmInoculo = new MilleExtractor.frmInoculo
                        {
                            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent
                        };
                        frmInoculo.ShowDialog();
                        if (!string.IsNullOrEmpty(frmInoculo.sitoInoculo))
                        {
                            // The label is looked up in siteCodesByLabel; an unknown label throws,
                            // and the catch leaves defaultInjectionSite empty and skips the
                            // resend.
                            defaultInjectionSite = siteCodesByLabel[frmInoculo.sitoInoculo];
                            form.btnOk_Click(null, null);
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
