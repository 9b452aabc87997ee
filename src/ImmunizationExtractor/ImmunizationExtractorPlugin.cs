/*
 * Loads vaccination records into grid rows, decides for each row whether to send, update or delete
 * it in a remote vaccination registry, and pushes those changes through a converter object created
 * by reflection. Init connects the IMillewin object and creates the converter. SetGUI builds the
 * grid and hooks form events, and OnFormShown then runs extraction and, when any row is pending,
 * the send. ExtractAndShowData and LoadVaccinations refill the shared immunizations list bound to
 * the grid; Send walks its pending rows and dispatches on StatoVaccino. After each row,
 * UpdateSentReference rewrites a per-patient JSON attachment holding registry ids and check data,
 * which the next load reads back to choose each row's state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Beans;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Millennium.Millewin.Contract;
using Newtonsoft.Json;
using RestSharp;
using Utility;
using VaccinationRecords;

namespace ImmunizationExtractor
{
    internal class ImmunizationExtractorPlugin : IExtractor
    {
        /// <summary>
        /// Created in CreateDataConverter and used only through dynamic calls, so every converter
        /// method here is bound at run time. A wrong name or argument list surfaces as an exception
        /// at the call. If creation failed the field stays null, and each call on it throws where
        /// it is made.
        /// </summary>
        private dynamic dataConverter;

        /// <summary>
        /// The hosting form. This class reads its date pickers, check boxes, image list and
        /// connection parameters, and calls its button handlers directly with null arguments.
        /// </summary>
        private frmExtractor form;

        /// <summary>
        /// Holds the batch from the last local extraction. It is replaced by a new instance on
        /// every run.
        /// </summary>
        private VaccinationBatch vaccinationBatch;

        private IUser user;

        /// <summary>
        /// Rows bound to the grid through form.source. ExtractAndShowData swaps in a newly sorted
        /// list each time, so anything that must see current rows reads this field again rather
        /// than keeping an earlier list.
        /// </summary>
        private List<ImmunizationView> immunizations;

        /// <summary>
        /// Created here and connected in Init. OnFormClosed disconnects it, and so does the
        /// finalizer, so Disconnetti can run twice on one instance.
        /// </summary>
        private IMillewin millewin;

        /// <summary>
        /// Written into a vaccination with no route only for the length of one row's send in Send,
        /// then cleared back to empty.
        /// </summary>
        private string defaultAdministrationRoute;

        /// <summary>
        /// Starts empty. PostSend fills it from the user's choice in the site dialog, and Send
        /// applies it to vaccinations with no injection site. While it is empty, PostSend may
        /// prompt.
        /// </summary>
        private string defaultInjectionSite;

        /// <summary>
        /// Maps a risk category code to a pair of flag values that ApplyRiskCategory copies into
        /// its two ref arguments. Built per instance in the constructor.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> riskCategoryFlags;

        /// <summary>
        /// True only between the start and end of Send's loop. OnFormClosed reads it to pick which
        /// notice to show.
        /// </summary>
        private bool sending;

        /// <summary>
        /// Indexed by the vaccination's injection site in UpdateImmunization. A site that is not a
        /// key makes the indexer throw KeyNotFoundException, which that method catches and records
        /// as a row error.
        /// </summary>
        public static Dictionary<string, string> injectionSiteCodes;

        /// <summary>
        /// Indexed by the vaccination's route in UpdateImmunization, with the same
        /// KeyNotFoundException behaviour as injectionSiteCodes for a route that is not a key.
        /// </summary>
        public static Dictionary<string, string> administrationRouteCodes;

        /// <summary>
        /// Translates the code returned by the site dialog in PostSend into the value stored in
        /// defaultInjectionSite.
        /// </summary>
        public static Dictionary<string, string> injectionSiteByCode;

        /// <summary>
        /// Runs once, before first use of the type, and fills the three shared tables. Because
        /// Dictionary.Add throws on a repeated key, a duplicate entry here makes the type fail to
        /// initialise.
        /// </summary>
        static ImmunizationExtractorPlugin()
        {
            Dictionary<string, string> siteCodes = new Dictionary<string, string>();
            siteCodes.Add(StringDecoder.sHsvP2KDFm(1370852750 << 6 ^ 1835225814), StringDecoder.sHsvP2KDFm(unchecked(976488451 + 209414172) ^ 1185882557));
            siteCodes.Add(StringDecoder.sHsvP2KDFm(-1004881004 << 1 ^ -2009774498), StringDecoder.sHsvP2KDFm(-999847915 ^ -999827015));
            siteCodes.Add(StringDecoder.sHsvP2KDFm(unchecked(1135871705 + 57605989 ^ 1193490264)), StringDecoder.sHsvP2KDFm(unchecked(-426900481 - 1167428815 ^ -1594349946)));
            siteCodes.Add(StringDecoder.sHsvP2KDFm(-156258355 >> 1 ^ -78125384), StringDecoder.sHsvP2KDFm(-1004881004 << 1 ^ -2009782552));
            siteCodes.Add(StringDecoder.sHsvP2KDFm(960964647 ^ 960960857), StringDecoder.sHsvP2KDFm(-936591395 ^ -936579561));
            siteCodes.Add(StringDecoder.sHsvP2KDFm(-210223391 ^ 327891827 ^ -520932100), StringDecoder.sHsvP2KDFm(-1768980890 ^ -1769001038));
            siteCodes.Add(StringDecoder.sHsvP2KDFm(-1207829633 ^ -1207841829), StringDecoder.sHsvP2KDFm(-1920017914 ^ -1920013662));
            injectionSiteCodes = siteCodes;

            Dictionary<string, string> routeCodes = new Dictionary<string, string>();
            routeCodes.Add(StringDecoder.sHsvP2KDFm(-453274197 ^ -453270063), StringDecoder.sHsvP2KDFm(-465199612 ^ -465195394));
            routeCodes.Add(StringDecoder.sHsvP2KDFm(-465199612 ^ -465195402), StringDecoder.sHsvP2KDFm(486035333 << 1 ^ 972074872));
            routeCodes.Add(StringDecoder.sHsvP2KDFm(-1323986669 >> 5 ^ -41378814), StringDecoder.sHsvP2KDFm(unchecked(-(615955474)) ^ -615968208));
            routeCodes.Add(StringDecoder.sHsvP2KDFm(-2093574616 ^ -2093570390), StringDecoder.sHsvP2KDFm(-1701876425 ^ -1701888815));
            routeCodes.Add(StringDecoder.sHsvP2KDFm(504101642 ^ 504089518), StringDecoder.sHsvP2KDFm(1988820495 >> 3 ^ 248581679));
            administrationRouteCodes = routeCodes;

            Dictionary<string, string> siteByCode = new Dictionary<string, string>();
            siteByCode.Add(StringDecoder.sHsvP2KDFm(74693195 ^ 74680559), StringDecoder.sHsvP2KDFm(-112510524 ^ -112523118));
            siteByCode.Add(StringDecoder.sHsvP2KDFm(-71817448 ^ -71821912), StringDecoder.sHsvP2KDFm(~346996850 ^ -347009285));
            siteByCode.Add(StringDecoder.sHsvP2KDFm(1988820495 >> 3 ^ 248606075), StringDecoder.sHsvP2KDFm(-1893963762 >> 6 ^ -29605690));
            siteByCode.Add(StringDecoder.sHsvP2KDFm(-176267473 ^ -176263701), StringDecoder.sHsvP2KDFm(-303684217 ^ -1256365334 ^ 1492874803));
            siteByCode.Add(StringDecoder.sHsvP2KDFm(-1242352008 ^ -886959132 ^ 2127632204), StringDecoder.sHsvP2KDFm(-1627995931 ^ -1627983461));
            siteByCode.Add(StringDecoder.sHsvP2KDFm(1132436097 ^ 1132439643), StringDecoder.sHsvP2KDFm(1132436097 ^ 1132440559));
            siteByCode.Add(StringDecoder.sHsvP2KDFm(960964647 ^ 960960643), StringDecoder.sHsvP2KDFm(-722510958 ^ -722506954));
            injectionSiteByCode = siteByCode;
        }

        public ImmunizationExtractorPlugin()
        {
            immunizations = new List<ImmunizationView>();
            millewin = new DAO.Millewin.Millewin();
            defaultAdministrationRoute = StringDecoder.sHsvP2KDFm(-795574300 ^ -795586666);
            defaultInjectionSite = "";
            // Each entry pairs a risk category key with a (first flag, second flag) tuple. Add
            // throws if two keys are equal, so keys must stay distinct.
            Dictionary<string, Tuple<string, string>> flags = new Dictionary<string, Tuple<string, string>>();
            flags.Add(StringDecoder.sHsvP2KDFm(1337229070 ^ -1485726328 ^ -389698096), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-1502219583 - -620583054) ^ -881652785), StringDecoder.sHsvP2KDFm(-722510958 ^ -722529038)));
            flags.Add(StringDecoder.sHsvP2KDFm(-1470585010 ^ -1470568402), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1337229070 ^ -1485726328 ^ -389701114), StringDecoder.sHsvP2KDFm(-1291547086 >> 1 ^ -645789575)));
            flags.Add(StringDecoder.sHsvP2KDFm(unchecked(-(-442028371) ^ 442015291)), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(-933721327) ^ 933704815)), StringDecoder.sHsvP2KDFm(1337229070 ^ -1485726328 ^ -389698060)));
            flags.Add(StringDecoder.sHsvP2KDFm(486035333 << 1 ^ 972083318), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(486035333 << 1 ^ 972087178), StringDecoder.sHsvP2KDFm(-1864798938 >> 4 ^ -116532908)));
            flags.Add(StringDecoder.sHsvP2KDFm(-453274197 ^ -453256645), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(123626737)) ^ -123610225), StringDecoder.sHsvP2KDFm(-1893963762 >> 6 ^ -29606342)));
            flags.Add(StringDecoder.sHsvP2KDFm(-1803400629 >> 1 ^ -901682559), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1566129381 ^ 1566145637), StringDecoder.sHsvP2KDFm(1688643434 ^ 1688660164)));
            flags.Add(StringDecoder.sHsvP2KDFm(1080703045 ^ 1080719357), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-210223391 ^ 327891827 ^ -520927982), StringDecoder.sHsvP2KDFm(2115849896 ^ 1060176763 ^ 1093403153)));
            flags.Add(StringDecoder.sHsvP2KDFm(-1666535187 ^ -1666515167), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(~-1925681295 ^ 1925697550), StringDecoder.sHsvP2KDFm(1957539149 ^ 1957552795)));
            flags.Add(StringDecoder.sHsvP2KDFm(unchecked(-(-933721327) ^ 933706511)), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-453274197 ^ -453257941), StringDecoder.sHsvP2KDFm(unchecked(-(934784476) ^ -934797874))));
            flags.Add(StringDecoder.sHsvP2KDFm(-1701876425 ^ -1701895485), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-790056584 ^ -790040072), StringDecoder.sHsvP2KDFm(-1490141007 ^ -1490153649)));
            flags.Add(StringDecoder.sHsvP2KDFm(486035333 << 1 ^ 972082946), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(~380325514 ^ -380313241), StringDecoder.sHsvP2KDFm(unchecked(-2091440493 - 1672165665) ^ 531341964)));
            flags.Add(StringDecoder.sHsvP2KDFm(unchecked(309295014 - 2114002496) ^ -1804727942), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-1291547086 >> 1 ^ -645785793), StringDecoder.sHsvP2KDFm(~380325514 ^ -380305781)));
            flags.Add(StringDecoder.sHsvP2KDFm(1522152839 << 1 ^ -1250673858), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(1107381931) ^ -1107369617)), StringDecoder.sHsvP2KDFm(unchecked(-(-2112783544) ^ 2112801606))));
            flags.Add(StringDecoder.sHsvP2KDFm(-69971845 >> 4 ^ -4385469), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(-2142456358)) ^ 2142444136), StringDecoder.sHsvP2KDFm(454813581 ^ 454797427)));
            flags.Add(StringDecoder.sHsvP2KDFm(-1289184312 ^ -1289172080), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1370852750 << 6 ^ 1835217890), StringDecoder.sHsvP2KDFm(2079070093 ^ 2079086707)));
            flags.Add(StringDecoder.sHsvP2KDFm(960964647 ^ 960985163), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-321956685 ^ -321977147), StringDecoder.sHsvP2KDFm(1132436097 ^ 1132451199)));
            flags.Add(StringDecoder.sHsvP2KDFm(-1124873653 << 1 ^ 2045232150), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-1207829633 ^ -1207849995), StringDecoder.sHsvP2KDFm(1665544123 ^ 1665556549)));
            flags.Add(StringDecoder.sHsvP2KDFm(460434175 ^ 460454507), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-465199612 ^ -465187174), StringDecoder.sHsvP2KDFm(1409089641 >> 1 ^ 704565194)));
            flags.Add(StringDecoder.sHsvP2KDFm(-71817448 ^ -71796816), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-2044572575 >> 3 ^ -255583938), StringDecoder.sHsvP2KDFm(-481170554 ^ -481188744)));
            flags.Add(StringDecoder.sHsvP2KDFm(unchecked(-(-933721327) ^ 933700691)), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-426900481 - 1167428815 ^ -1594349802)), StringDecoder.sHsvP2KDFm(unchecked(309295014 - 2114002496 ^ -1804724584))));
            flags.Add(StringDecoder.sHsvP2KDFm(460434175 ^ 460454457), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-176267473 ^ -176287939), StringDecoder.sHsvP2KDFm(unchecked(-(1880485130)) ^ -1880466168)));
            flags.Add(StringDecoder.sHsvP2KDFm(-234167692 ^ -234179932), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(~-1310762372 ^ 1310782809), StringDecoder.sHsvP2KDFm(~-467347878 ^ 467363419)));
            flags.Add(StringDecoder.sHsvP2KDFm(-1291547086 >> 1 ^ -645785603), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-1502219583 - -620583054) ^ -881648735), StringDecoder.sHsvP2KDFm(-1289184312 ^ -1289169866)));
            flags.Add(StringDecoder.sHsvP2KDFm(688613879 ^ 688601359), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1080703045 ^ 1080715391), StringDecoder.sHsvP2KDFm(unchecked(-426900481 - 1167428815) ^ -1594345266)));
            flags.Add(StringDecoder.sHsvP2KDFm(-453274197 ^ -453262167), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(-933721327) ^ 933701091)), StringDecoder.sHsvP2KDFm(unchecked(-(-2142456358) ^ 2142438872))));
            flags.Add(StringDecoder.sHsvP2KDFm(unchecked(-(1880485130)) ^ -1880472608), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1080703045 ^ 1080715621), StringDecoder.sHsvP2KDFm(-244182849 ^ -244162751)));
            flags.Add(StringDecoder.sHsvP2KDFm(~321027857 ^ -321007164), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1358775289 ^ 1358762701), StringDecoder.sHsvP2KDFm(-1027080065 ^ -1027059839)));
            flags.Add(StringDecoder.sHsvP2KDFm(unchecked(-(-1918106894)) ^ 1918086192), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(708217342 << 6 ^ -1918751032), StringDecoder.sHsvP2KDFm(-1325856171 ^ -1325840981)));
            flags.Add(StringDecoder.sHsvP2KDFm(-321956685 ^ -321976863), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(~-1310762372 ^ 1310782945), StringDecoder.sHsvP2KDFm(-2088072795 ^ -2088057253)));
            flags.Add(StringDecoder.sHsvP2KDFm(-722510958 ^ -722531634), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(-1238774054) ^ 1238786408)), StringDecoder.sHsvP2KDFm(unchecked(1135871705 + 57605989 ^ 1193494976))));
            flags.Add(StringDecoder.sHsvP2KDFm(-547476394 ^ -547455696), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1665544123 ^ 1665564363), StringDecoder.sHsvP2KDFm(-1124873653 << 1 ^ 2045238120)));
            flags.Add(StringDecoder.sHsvP2KDFm(965899550 ^ 965878884), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(123626737) ^ -123614581)), StringDecoder.sHsvP2KDFm(unchecked(-426900481 - 1167428815 ^ -1594345266))));
            flags.Add(StringDecoder.sHsvP2KDFm(1342731671 ^ 1342710809), new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(92459490)) ^ -92442978), StringDecoder.sHsvP2KDFm(1566129381 ^ 1566141821)));
            riskCategoryFlags = flags;
        }

        /// <summary>
        /// Must run before SetGUI and any extraction, because every other member relies on user,
        /// form and the connected IMillewin object.
        /// </summary>
        public void Init(IUser currentUser, frmExtractor extractorForm)
        {
            this.user = currentUser;
            this.form = extractorForm;
            try
            {
                // A failure here is swallowed, leaving dataConverter null. Extraction in remote
                // mode and every send, update or delete will then fail at the dynamic call.
                this.CreateDataConverter();
            }
            catch(Exception)
            {
            }
            // The cast to IPdsUser throws InvalidCastException for a user of another type. The
            // connection uses that user's username and password.
            this.millewin.Connetti("MilleCore_NI", string.Empty, ((IPdsUser)currentUser).Username, ((IPdsUser)currentUser).Password, null);
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread at an unpredictable time, after the
        /// form may already have disconnected the same object.
        /// </summary>
        ~ImmunizationExtractorPlugin()
        {
            this.millewin.Disconnetti();
        }

        private void CreateDataConverter()
        {
            try
            {
                // LoadFrom resolves a relative path against the process's current directory. If
                // the type name is not found, GetType returns null, CreateInstance then throws
                // ArgumentNullException, and the catch below swallows it.
                Type type = Assembly.LoadFrom("Beans.dll").GetType("Beans.Utility.DataConverter");
                this.dataConverter = Activator.CreateInstance(type);
            }
            catch(Exception)
            {
            }
        }

        public void SetGUI()
        {
            // Each column binds by DataPropertyName to an ImmunizationView property. GridCellClick
            // matches the lower-cased Name ("dettaglio", "button2"), so renaming a column changes
            // which clicks are handled.
            this.form.dgvExtractedData.Columns.Add(new DataGridViewImageColumn
            {
                DataPropertyName = "StatoImg",
                Name = "",
                Width = 50
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "DataVaccino",
                Name = "Data",
                Width = 70
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewLinkColumn
            {
                DataPropertyName = "Dettaglio",
                Name = "Dettaglio",
                Width = 160
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Nome",
                Name = "Nome",
                Width = 120
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "NomeVaccino",
                Name = "Vaccino",
                Width = 430
            });
            // Bound to StatoVaccino but hidden, so the state stays on the row without being
            // displayed.
            this.form.dgvExtractedData.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "StatoVaccino",
                Name = "Stato",
                Width = 200,
                Visible = false
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewImageColumn
            {
                DataPropertyName = "Elimina",
                Name = "Button2",
                Width = 50
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "InvioDesc",
                Name = "Invio",
                Width = 70
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewLinkColumn
            {
                DataPropertyName = "CodiceFiscale",
                Name = "Codice Fiscale",
                Width = 120
            });
            this.form.dgvExtractedData.Columns.Add(new DataGridViewCheckBoxColumn
            {
                DataPropertyName = "InErrore",
                Name = "Errore",
                Width = 70
            });
            // Shows the Errore text in red beside the Errore check box column, which binds
            // InErrore.
            this.form.dgvExtractedData.Columns.Add(new DataGridViewTextBoxColumn
            {
                DefaultCellStyle = 
                {
                    ForeColor = Color.Red
                },
                DataPropertyName = "Errore",
                Name = "Desc Errore",
                Width = 450
            });
            // Handlers are added each time SetGUI runs. A second call would attach them twice and
            // double every double-click and close action.
            this.form.dgvExtractedData.CellDoubleClick += this.OnGridCellDoubleClick;
            this.form.FormClosed += this.OnFormClosed;
            // The default range runs from the start of the current season, as computed by
            // GetSeasonStart, to now.
            this.form.dpDataDa.Value = this.GetSeasonStart();
            this.form.dpDataA.Value = DateTime.Now;
            this.form.Text = "Antipneumococco - Antinfluenzale - Anticovid";
            this.form.chkZoster.Checked = false;
            this.form.chkCovid.Checked = false;
            this.form.chkZoster.Visible = false;
            this.form.chkCovid.Visible = false;
            this.form.chkInfluenza.Visible = false;
            this.form.chkPneumo.Visible = false;
            this.form.lblVaccino.Visible = false;
            this.form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            this.form.msgError = "C'è stato un errore durante l'estrazione dei dati";
            // Hooking Shown makes extraction, and possibly an automatic send, start as soon as the
            // form first appears.
            this.form.Shown += this.OnFormShown;
        }

        private DateTime GetSeasonStart()
        {
            // The season starts on 1 September. In month 10 of year Y this returns 1 September of
            // Y; in month 3 of Y it returns 1 September of Y−1, because only months 9 to 12 count
            // as the current year.
            return new DateTime((DateTime.Now.Month > 8) ? DateTime.Now.Year : (DateTime.Now.Year - 1), 9, 1);
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            // Runs the form's extract handler with null sender and arguments, so it must not
            // depend on them.
            this.form.btnEstrai_Click(null, null);
            List<ImmunizationView> list = this.immunizations;
            bool readyToSend;
            if(list == null)
            {
                readyToSend = false;
            }
            else
            {
                // FindAll returns a list, so Count > 0 decides. A null from the lifted comparison
                // would also read as false. Only rows still to send and not already in error
                // trigger the automatic send.
                readyToSend = list.FindAll((ImmunizationView l) => l.DaInviare && !l.InErrore)?.Count > 0;
            }
            if(readyToSend)
            {
                // Sends straight away, without a further prompt from this class, once a pending
                // row exists.
                this.form.btnOk_Click(null, null);
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // While a send is running, closing reports it as finished. With no send running but
            // pending rows left, the else branch reports the send as cancelled.
            if(sending)
            {
                TopMostMessageBox.Show("Invio terminato.", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if(this.immunizations.FindAll((ImmunizationView l) => l.DaInviare)?.Count > 0)
            {
                TopMostMessageBox.Show("Invio annullato.", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

            if (IsSyncQueueEnabled())
            {
                // Adds a sync request for the current user only when IsSyncQueueEnabled, which
                // opens its own storage, says sync is on.
                using (SyncQueueDao syncQueueDao = new SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    syncQueueDao.AddRowForNewSync(user.IdMw);
                }
            }

            if(this.millewin != null)
            {
                this.millewin.Disconnetti();
            }
        }

        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Acts only on a data row (RowIndex of −1 is the header) and only while a process
            // whose name contains the given text is running.
            if(IsProcessRunning("TitleInterpret") && this.millewin != null && e.RowIndex >= 0)
            {
                this.ConfirmOpenPatient();
            }
        }

        private void OpenPatientInMillewin()
        {
            // Requires at least one selected cell; the row comes from the first selected cell, not
            // from the clicked one.
            int rowIndex = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView immunizationView = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            if(immunizationView.Paziente == null)
            {
                // A row built without a patient, such as a remote one, resolves its patient from
                // the tax code here and keeps it on the row for later clicks.
                IPatientAdapter<IPaziente> patientAdapter = new PazienteAdapter(this.form._connectionParams);
                immunizationView.Paziente = patientAdapter.GetPatientFromCF(this.user.IdMw.IdStr, immunizationView.CodiceFiscale);
            }
            string patientId = immunizationView.Paziente.IdMw.IdStr;
            // A patient with no id stops here with a message, before the window is minimised.
            if(string.IsNullOrWhiteSpace(patientId))
            {
                TopMostMessageBox.Show(StringDecoder.sHsvP2KDFm(-1291547086 >> 1 ^ -645764055) + Environment.NewLine + Environment.NewLine + StringDecoder.sHsvP2KDFm(-2128271432 ^ -2128278334), this.form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The form is minimised before the call, so the patient screen can come to the front.
            this.form.WindowState = FormWindowState.Minimized;
            int result = this.millewin.SetCurrentPatient(new IdMwPatient(patientId), StringDecoder.sHsvP2KDFm(960964647 ^ 960962319));
            // SetCurrentPatient returns 0 or −1 on failure, each with its own message. Any other
            // value is taken as success and nothing more is shown.
            if(result == 0)
            {
                TopMostMessageBox.Show(StringDecoder.sHsvP2KDFm(unchecked(1135871705 + 57605989) ^ 1193488654) + Environment.NewLine + Environment.NewLine + StringDecoder.sHsvP2KDFm(-1428718551 ^ -1428730959), this.form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            if(result == -1)
            {
                TopMostMessageBox.Show(StringDecoder.sHsvP2KDFm(-1470585010 ^ -1470590850) + Environment.NewLine + Environment.NewLine + StringDecoder.sHsvP2KDFm(-1803400629 >> 1 ^ -901702213), this.form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        internal static bool IsProcessRunning(string processName)
        {
            foreach(Process process in Process.GetProcesses())
            {
                // Both names are lower-cased and compared as substrings, so "abc" matches a
                // process named "XAbcY". The first match returns without scanning the rest.
                if(process.ProcessName.ToLower().Contains(processName.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        public void ExtractAndShowData(DateTime? From, DateTime? To, bool Persist = true)
        {
            // Unchecked chkEstrai means local mode, which reads vaccinations from the local
            // database. Checked means remote mode, which reads from the registry for one patient.
            // Local mode dereferences From and To, so both must have values there.
            if(!this.form.chkEstrai.Checked)
            {
                // Both bounds drop their time part, so the range covers whole days.
                DateTime from = new DateTime(From.Value.Year, From.Value.Month, From.Value.Day);
                DateTime to = new DateTime(To.Value.Year, To.Value.Month, To.Value.Day);
                this.vaccinationBatch = new OFtGgfBpUAmycgG6l1A.VacciniExtractor();
                this.vaccinationBatch.LoadData(this.form.idPatient, this.user, from, to);
                // LoadVaccinations clears and refills immunizations. The deletion rows found below
                // are appended after them.
                this.LoadVaccinations(this.vaccinationBatch);
                using(MilleDbStorage storage = new MilleDbStorage(this.form._connectionParams))
                {
                    DbProviderFactory providerFactory = ((BaseDao)storage).ProviderFactory;
                    using(DbConnection connection = this.form.CreateConnection(providerFactory, this.form._connectionParams))
                    {
                        using(DbCommand dbCommand = connection.CreateCommand())
                        {
                            // EscapeSql doubles any quote in the user id before it goes into the
                            // quoted literal. Each returned ID is then used as a patient id for
                            // the attachment and patient lookups below.
                            dbCommand.CommandText = "SELECT ID FROM ALLEGXMEDICO WHERE RIFERIMENTO='NETVAXALLERGY' AND ID_MEDICO='" + EscapeSql(this.user.IdMw.IdStr) + "'";
                            using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while(dbDataReader.Read())
                                {
                                    JsonReference reference = null;
                                    IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.form._connectionParams);
                                    // Reads this patient's JSON attachment, the same one
                                    // UpdateSentReference writes after every send.
                                    Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(dbDataReader[0].ToString(), "NETVAXALLERGY", 0, TipoAllegato.JsonData);
                                    if(allegatoByID != null)
                                    {
                                        // Marking every error as handled lets a malformed document
                                        // yield a partly filled object, or null, instead of
                                        // throwing.
                                        reference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                                        {
                                            Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                            {
                                                ev.ErrorContext.Handled = true;
                                            }
                                        });
                                    }
                                    // Patients with no attachment, or with JSON that gives
                                    // nothing, add no rows.
                                    if(reference == null)
                                    {
                                        continue;
                                    }
                                    // Only entries flagged ToBeDeleted that still carry a registry
                                    // id become rows. An entry with an empty id cannot be deleted
                                    // remotely.
                                    foreach(JsonImmunization current in reference.Data.FindAll((JsonImmunization d) => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)))
                                    {
                                        // Looked up again for each matching entry, although the id
                                        // from the reader does not change inside this loop.
                                        IPaziente patientFromId = this.form.GetPatientAdapter().GetPatientFromId(dbDataReader[0].ToString());
                                        // A deletion row has no Vaccino, is dated today, and has
                                        // StatoVaccino Da_eliminare with DaInviare true, so Send
                                        // routes it to DeleteImmunization.
                                        this.immunizations.Add(new ImmunizationView
                                        {
                                            StatoImg = this.form.imageList1.Images[3],
                                            DataVaccino = DateTime.Now.ToShortDateString(),
                                            Dettaglio = null,
                                            Nome = patientFromId.Cognome + " " + patientFromId.Nome,
                                            CodiceFiscale = patientFromId.CodiceFiscale,
                                            NomeVaccino = current.ImmuDescription,
                                            Id = current.ImmunizationId,
                                            Stato = "Da eliminare",
                                            DaInviare = true,
                                            Elimina = this.form.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = enStati.Da_eliminare,
                                            Paziente = patientFromId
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
                // ResumeBinding undoes any binding suspension left on the source before the grid
                // is pointed at it again.
                this.form.source.Clear();
                this.form.source.ResumeBinding();
                this.immunizations.Clear();
                this.form.dgvExtractedData.DataSource = this.form.source;
                IPaziente patient = this.form.GetPatientAdapter().GetPatientFromId(this.form.idPatient.IdStr);
                // Asks the converter for the patient's records in the registry, passing the user's
                // tax code in two argument positions. The result is dynamic and is expected to be
                // a JSON string.
                dynamic exportResult = this.dataConverter.iYYYc4KdxyZSxiq9avCe(patient.CodiceFiscale, this.user.CodiceFiscale, this.user.CodiceFiscale, "");
                // Because exportResult is dynamic, this call binds at run time. A non-string value
                // would throw here rather than compare.
                if(!string.IsNullOrEmpty(exportResult))
                {
                    DatiVaccinaliExportCalsavio datiVaccinaliExportCalsavio = JsonConvert.DeserializeObject<DatiVaccinaliExportCalsavio>(exportResult, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    // Each registry entry becomes a row that is already sent and not pending. An
                    // entry that throws while being built, for example when indexing an empty
                    // Vaccinazioni list with [0], is left out.
                    foreach(DatiVaccinaliCalsavio d in datiVaccinaliExportCalsavio.DatiVaccinali)
                    {
                        try
                        {
                            // Lets the UI process queued messages between rows, so other handlers
                            // can run while this loop is in progress.
                            Application.DoEvents();
                            bool inError = false;
                            this.immunizations.Add(new ImmunizationView
                            {
                                StatoImg = this.form.imageList1.Images[1],
                                DataVaccino = d.DataEffettuazione,
                                Dettaglio = this.form.imageList1.Images[4],
                                Nome = patient.Cognome + " " + patient.Nome,
                                CodiceFiscale = patient.CodiceFiscale,
                                NomeVaccino = d.Vaccinazioni?[0]?.DescrizioneVaccinazione + " - " + d.DescrizioneNomeCommerciale + "-" + d.CodiceLotto,
                                Dato = "",
                                Id = d.IdAssociazione,
                                Stato = "Inviato",
                                DaInviare = false,
                                Elimina = this.form.imageList1.Images[14],
                                InErrore = inError,
                                Paziente = patient
                            });
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
            }
            // Rows in error come first, then rows to update, then rows to send, then the rest,
            // each group ordered by tax code and then by DataVaccino. DataVaccino is a short date
            // string, so it sorts as text.
            this.immunizations = (from ord in this.immunizations
                                  orderby ord.InErrore descending, ord.StatoVaccino == enStati.Da_aggiornare descending, ord.DaInviare descending, ord.CodiceFiscale, ord.DataVaccino
                                  select ord).ToList<ImmunizationView>();
            // Rebinding to the new list is required, because the sort produced a new instance.
            this.form.source.DataSource = this.immunizations;
            this.form.btnSend.Enabled = (this.immunizations.Count > 0);
            // The "Da inviare" figure counts rows whose DaInviare is true, and the "Inviati"
            // figure counts the others.
            this.form.lblTotali.Text = string.Format("Tot {0} - Da inviare {1} - Inviati {2}", this.immunizations.Count().ToString(),
                (from v in this.immunizations
                 where v.DaInviare
                 select v).Count<ImmunizationView>(),
                (from v in this.immunizations
                 where !v.DaInviare
                 select v).Count<ImmunizationView>());
            // Printing, like sending, needs at least one row.
            this.form.btnStampa.Enabled = (this.immunizations.Count > 0);
        }

        private void LoadVaccinations(VaccinationBatch batch)
        {
            // Clears the source and the list before refilling, so the grid never shows rows from
            // an earlier extraction.
            this.form.source.Clear();
            this.form.source.ResumeBinding();
            this.immunizations.Clear();
            this.form.dgvExtractedData.DataSource = this.form.source;
            foreach(object current in batch.GetData())
            {
                // GetData yields objects of several types. Only lists of Vaccino are read, and
                // anything else is skipped.
                if(current is List<Vaccino>)
                {
                    foreach(Vaccino vaccino in (List<Vaccino>)current)
                    {
                        IPaziente paziente = null;
                        try
                        {
                            int imageIndex = 0;
                            bool inError = false;
                            string firstCode = string.Empty;
                            string secondCode = string.Empty;
                            // A missing patient makes the lines that follow throw, and the catch
                            // below turns the vaccination into an error row.
                            paziente = this.form.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                            // The flow code supplies two three-character codes. For "A12345",
                            // characters 1–3 give "123" and characters 4–6 give "45 ", which trims
                            // to "45". Each is translated through GetAttachmentCode.
                            string flowCode = this.QueryVaccinationCode(vaccino);
                            try
                            {
                                if(flowCode.Length >= 2)
                                {
                                    // PadRight plus Substring(0, 3) takes at most three characters
                                    // even when fewer remain. TrimEnd with an empty array removes
                                    // trailing white space.
                                    string text = flowCode.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                                    firstCode = this.GetAttachmentCode(vaccino.CodiceVaccino, text);
                                }
                                if(flowCode.Length >= 5)
                                {
                                    string text2 = flowCode.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                                    secondCode = this.GetAttachmentCode(vaccino.CodiceVaccino, text2);
                                }
                            }
                            catch(Exception)
                            {
                            }
                            // The attachment is read separately for every vaccination, even when
                            // several belong to the same patient.
                            JsonReference jsonReference = null;
                            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.form._connectionParams);
                            Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(paziente.IdMw.IdStr, "NETVAXALLERGY", 0, TipoAllegato.JsonData);
                            if(allegatoByID != null)
                            {
                                jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                                {
                                    Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                    {
                                        ev.ErrorContext.Handled = true;
                                    }
                                });
                            }
                            // When several stored entries share the same vaccination id, the last
                            // one in the list wins.
                            JsonImmunization jsonImmunization = (jsonReference != null) ? jsonReference.Data?.LastOrDefault((JsonImmunization d) => d.MwId == vaccino.Id) : null;
                            bool alreadySent = !string.IsNullOrEmpty(jsonImmunization?.ImmunizationId) || !string.IsNullOrEmpty(vaccino.IdEsterno);
                            // A vaccination counts as already sent when the attachment holds a
                            // registry id for it or the vaccination has an IdEsterno. Such rows
                            // are updated, and the others are sent as new.
                            enStati state = alreadySent ? enStati.Da_aggiornare : enStati.Da_inviare;
                            bool daInviare = !(alreadySent && state != enStati.Da_aggiornare);
                            // The error saved from the previous attempt is shown again on the row
                            // until a later send succeeds.
                            string errore = jsonImmunization?.Error;
                            string stato = state.ToString();
                            if(!daInviare)
                            {
                                inError = false;
                                errore = string.Empty;
                            }
                            // DataEsecuzione.Value throws when the date is missing, which sends
                            // the vaccination to the catch below. The Dato field shows the second
                            // code before the first.
                            this.immunizations.Add(new ImmunizationView
                            {
                                StatoImg = (state == enStati.Da_inviare) ? this.form.imageList1.Images[imageIndex] : this.form.imageList1.Images[1],
                                DataVaccino = vaccino.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = this.form.imageList1.Images[4],
                                Nome = paziente.Cognome + " " + paziente.Nome,
                                CodiceFiscale = paziente.CodiceFiscale,
                                NomeVaccino = vaccino.Nome + " " + vaccino.Descrizione + "-" + vaccino.Lotto,
                                Dato = secondCode + "-" + firstCode,
                                Id = vaccino.IdEsterno,
                                Stato = stato,
                                DaInviare = daInviare,
                                Elimina = this.form.imageList1.Images[14],
                                InErrore = inError,
                                Errore = errore,
                                StatoVaccino = state,
                                Vaccino = vaccino,
                                Paziente = paziente
                            });
                        }
                        catch(Exception ex)
                        {
                            // A vaccination that cannot be read (no execution date, or no patient
                            // found) is still shown, in error and not to send, rather than left
                            // out of the list without a word.
                            this.immunizations.Add(new ImmunizationView
                            {
                                StatoImg = this.form.imageList1.Images[2],
                                DataVaccino = vaccino.DataEsecuzione?.ToShortDateString(),
                                Nome = paziente?.Cognome + " " + paziente?.Nome,
                                CodiceFiscale = paziente?.CodiceFiscale,
                                NomeVaccino = vaccino.Nome + " " + vaccino.Descrizione + "-" + vaccino.Lotto,
                                Dato = string.Empty,
                                Stato = enStati.Non_inviabile.ToString(),
                                DaInviare = false,
                                InErrore = true,
                                Errore = ex.Message,
                                StatoVaccino = enStati.Non_inviabile,
                                Vaccino = vaccino,
                                Paziente = paziente
                            });
                        }
                    }
                }
            }
        }

        private string GetContractCode()
        {
            // Aziendale contracts give "01", and every other contract type gives "02".
            if(this.user.Contratto == TipoContratto.Aziendale)
            {
                return "01";
            }
            return "02";
        }

        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; "a'b"
            // becomes "a''b". A null stays null and concatenates as empty text.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns the default it was given unless a category row matches. In that case it returns
        /// the first row's code and its sex flag, both as text.
        /// </summary>
        private Tuple<string, string> GetRiskCategory(Vaccino vaccino, Tuple<string, string> riskCategory)
        {
            using(MilleDbStorage storage = new MilleDbStorage(this.form._connectionParams))
            {
                DbProviderFactory providerFactory = ((BaseDao)storage).ProviderFactory;
                using(DbConnection dbConnection = this.form.CreateConnection(providerFactory, this.form._connectionParams))
                {
                    using(DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        // The vaccination's risk category code goes into the literal through
                        // EscapeSql.
                        dbCommand.CommandText = "select codice,flag_sesso from categoria_rischio where codice='" + EscapeSql(vaccino.CodiceCatRischio) + "'";
                        using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            if(dbDataReader.Read())
                            {
                                riskCategory = new Tuple<string, string>(dbDataReader[0].ToString(), dbDataReader[1].ToString());
                            }
                        }
                    }
                }
            }
            return riskCategory;
        }

        private string GetAttachmentCode(string internalCode, string externalCode)
        {
            // Two lookups run in order: first the exact pair of internal and external code, then,
            // if that gives nothing, the external code alone. In both, the last row read wins.
            string result = string.Empty;
            using(MilleDbStorage storage = new MilleDbStorage(this.form._connectionParams))
            {
                DbProviderFactory providerFactory = ((BaseDao)storage).ProviderFactory;
                using(DbConnection dbConnection = this.form.CreateConnection(providerFactory, this.form._connectionParams))
                {
                    // The connection is opened here only when CreateConnection did not already
                    // open it.
                    if(dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using(DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = "Select valore_interfaccia from codifica_allegato where id_codifica_esterno_interno = '" + EscapeSql(internalCode) + "' and id_codifica_esterno_esterno ='" + EscapeSql(externalCode) + "' and numero_allegato = '1'";
                        using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while(dbDataReader.Read())
                            {
                                result = dbDataReader[0].ToString();
                            }
                        }
                        // The fallback ignores the internal code. ApplyRiskCategory passes an
                        // empty internal code, so for its flags the fallback is what usually
                        // supplies a value.
                        if(string.IsNullOrEmpty(result))
                        {
                            dbCommand.CommandText = "Select valore_esterno from codifica_allegato where id_codifica_esterno_esterno ='" + EscapeSql(externalCode) + "' and numero_allegato = '1'";
                            using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while(dbDataReader.Read())
                                {
                                    result = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            // Removes the text "', A = '" and then every remaining single quote. A stored value
            // X', A = 'Y becomes XY.
            return result.Replace("', A = '", "").Replace("'", "");
        }

        private string GetCodeDefinition(string outputCode, string codeSetId)
        {
            // The first query returns inputcode for an exact outputcode match. If it finds
            // nothing, the fallback returns the outputcode of the last row in the code set.
            string result = string.Empty;
            using(MilleDbStorage storage = new MilleDbStorage(this.form._connectionParams))
            {
                DbProviderFactory providerFactory = ((BaseDao)storage).ProviderFactory;
                using(DbConnection dbConnection = this.form.CreateConnection(providerFactory, this.form._connectionParams))
                {
                    if(dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using(DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = "Select inputcode from codedefinition where outputcode = '" + EscapeSql(outputCode) + "' and codesetid = '" + EscapeSql(codeSetId) + "'";
                        using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while(dbDataReader.Read())
                            {
                                result = dbDataReader[0].ToString();
                            }
                        }
                        if(string.IsNullOrEmpty(result))
                        {
                            dbCommand.CommandText = "Select outputcode from codedefinition where codesetid = '" + EscapeSql(codeSetId) + "'";
                            using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while(dbDataReader.Read())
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

        public string QueryVaccinationCode(Vaccino vaccino)
        {
            // Returns the FLUSSODIRETTO value of the first matching row. It returns an empty
            // string when no row matches, and also when the value is database null, since
            // DBNull.ToString() yields "".
            using(MilleDbStorage storage = new MilleDbStorage(this.form._connectionParams))
            {
                DbProviderFactory providerFactory = ((BaseDao)storage).ProviderFactory;
                using(DbConnection dbConnection = this.form.CreateConnection(providerFactory, this.form._connectionParams))
                {
                    using(DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = "Select t.FLUSSODIRETTO from ANAGRAVAC t where t.ID_ANAGR ='" + EscapeSql(vaccino.Id) + "'";
                        using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while(dbDataReader.Read())
                            {
                                return dbDataReader[0].ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }

        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                // The input code is chosen by prefix. "0012" and "9105" give "000167", and "1234"
                // gives "000166". A null code throws here, and the catch rethrows it.
                string text = ((codice.StartsWith("00") || codice.StartsWith("91")) ? "000167" : "000166");
                using(MilleDbStorage storage = new MilleDbStorage(this.form._connectionParams))
                {
                    DbProviderFactory providerFactory = ((BaseDao)storage).ProviderFactory;
                    using(DbConnection dbConnection = this.form.CreateConnection(providerFactory, this.form._connectionParams))
                    {
                        using(DbCommand dbCommand = dbConnection.CreateCommand())
                        {
                            dbCommand.CommandText = string.Concat(new string[]
                                                    {
                                                        "Select outputcode from codedefinition where inputcode = '",
                                                        text,
                                                        "' and codesetid = '",
                                                        EscapeSql(codice),
                                                        "'"
                                                    });
                            using(DbDataReader dbDataReader = dbCommand.ExecuteReader())
                            {
                                while(dbDataReader.Read())
                                {
                                    // The first matching row decides the result. With no rows, the
                                    // method falls through to "000168".
                                    return dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }
            return "000168";
        }

        private static int GetAge(DateTime birthDate, DateTime referenceDate)
        {
            int age = 0;
            age = referenceDate.Year - birthDate.Year;
            // Takes one year off when the reference day of year comes before the birthday's day of
            // year. With 65 years between them, birthday on day 200 and reference on day 150, the
            // result is 64.
            if(referenceDate.DayOfYear < birthDate.DayOfYear)
            {
                age--;
            }
            return age;
        }

        public bool Send()
        {
            try
            {
                // Refreshes the rows from the current date range before sending. Extraction errors
                // are swallowed, and the send continues with whatever rows the list then holds.
                this.ExtractAndShowData(new DateTime?(this.form.dpDataDa.Value), new DateTime?(this.form.dpDataA.Value), true);
            } catch (Exception){ }

            // The result means that problems occurred. It becomes true as soon as one row fails,
            // ends in error, or throws.
            bool result = false;
            sending = true;
            // FindAll takes a snapshot, so rows whose DaInviare changes during the loop are not
            // added to or removed from this pass.
            foreach(ImmunizationView immunizationView in this.immunizations.FindAll((ImmunizationView l) => l.DaInviare))
            {
                string sleepTime;
                try
                {
                    Application.DoEvents();

                    Vaccino vaccino = null;
                    string firstCode = string.Empty;
                    string secondCode = string.Empty;
                    string sexCode = string.Empty;
                    string lotCode = string.Empty;
                    string lotExpiry = string.Empty;
                    string flowCode = string.Empty;
                    IPaziente paziente = null;
                    Tuple<string, string> riskCategory = new Tuple<string, string>("", "");

                    // A deletion row has no Vaccino, so the codes, lot and patient keep their
                    // empty defaults.
                    if(immunizationView.Vaccino != null)
                    {
                        vaccino = immunizationView.Vaccino;
                        flowCode = QueryVaccinationCode(vaccino);
                        try
                        {
                            if(flowCode.Length >= 2)
                            {
                                string text7 = flowCode.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                                firstCode = GetAttachmentCode(vaccino.CodiceVaccino, text7);
                            }
                            if(flowCode.Length >= 5)
                            {
                                string text8 = flowCode.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                                secondCode = GetAttachmentCode(vaccino.CodiceVaccino, text8);
                            }
                        }
                        catch(Exception)
                        {
                        }
                        // A lot value longer than 14 characters is split. The first 14 characters,
                        // trimmed, are the lot code, and the rest is an expiry in ddMMyyyy turned
                        // into yyyy-MM-dd. Any other expiry format makes ParseExact throw, and the
                        // row's catch marks the run as failed.
                        lotCode = vaccino.Lotto;
                        if(!string.IsNullOrEmpty(lotCode))
                        {
                            if(vaccino.Lotto.Length > 14)
                            {
                                lotCode = vaccino.Lotto?.Substring(0, 14).Trim();
                                lotExpiry = vaccino.Lotto?.Substring(14).Trim();
                                if(!string.IsNullOrEmpty(lotExpiry))
                                {
                                    lotExpiry = DateTime.ParseExact(lotExpiry, "ddMMyyyy", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                                }
                            }
                            else
                            {
                                lotCode = vaccino.Lotto;
                            }
                        }
                        // The patient is read again from the vaccination's patient id, not taken
                        // from the row.
                        paziente = this.form.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        // The first character of the flow code is passed as sexCode only for female
                        // patients. For anyone else it stays empty.
                        if(paziente.Sesso == Sesso.Femminile)
                        {
                            sexCode = flowCode;
                            if(sexCode.Length >= 1)
                            {
                                sexCode = sexCode.Substring(0, 1).Trim();
                            }
                        }
                    }
                    bool success = false;
                    bool keepToSend = false;
                    bool siteDefaulted = false;
                    bool routeDefaulted = false;
                    // vaccino is only set when the row carries a Vaccino. A deletion row built
                    // from an attachment has none, and needs no site or route.
                    if(vaccino != null && string.IsNullOrEmpty(vaccino.SitoInoculo))
                    {
                        // A missing site or route is filled with the default only for this
                        // dispatch. The flags below restore empty values afterwards, so the
                        // Vaccino shown in the grid does not keep the defaults.
                        siteDefaulted = true;
                        vaccino.SitoInoculo = this.defaultInjectionSite;
                    }
                    if(vaccino != null && string.IsNullOrEmpty(vaccino.ViaDiSomministrazione))
                    {
                        routeDefaulted = true;
                        vaccino.ViaDiSomministrazione = this.defaultAdministrationRoute;
                    }
                    // State selects the remote call. Rows in Inviato, or in any state not listed,
                    // keep success false and so count as failures in the result.
                    switch(immunizationView.StatoVaccino)
                    {
                        case enStati.Da_inviare:
                            success = SendImmunization(immunizationView, vaccino, firstCode, secondCode, lotCode, lotExpiry, paziente, keepToSend, sexCode);
                            break;

                        case enStati.Da_aggiornare:
                            success = UpdateImmunization(immunizationView, vaccino, firstCode, secondCode, lotCode, lotExpiry, paziente, keepToSend, sexCode);
                            break;

                        case enStati.Da_eliminare:
                            success = DeleteImmunization(immunizationView);
                            break;

                        case enStati.Inviato:
                            break;
                    }
                    if(immunizationView.InErrore || !success)
                    {
                        result = true;
                    }
                    // The restore happens before UpdateSentReference, so the check data stored
                    // there holds the vaccination's own empty site or route, not the default.
                    if(routeDefaulted)
                    {
                        vaccino.ViaDiSomministrazione = string.Empty;
                    }
                    if(siteDefaulted)
                    {
                        vaccino.SitoInoculo = string.Empty;
                    }
                    // Runs after every dispatch, whether it succeeded or not, so the attachment
                    // also records the latest error text for the row.
                    UpdateSentReference(immunizationView, vaccino, riskCategory, false, lotCode);
                }
                catch(Exception)
                {
                    result = true;
                }
                // The pause between rows is read again for each row and applies even after a
                // failed one. The value is taken as milliseconds and must fit in a 16-bit integer.
                sleepTime = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("SLEEPTIMEWHILESINGLESEND", "MilleBridge.DLL");
                if(!string.IsNullOrEmpty(sleepTime))
                {
                    System.Threading.Thread.Sleep((int)Convert.ToInt16(sleepTime));
                }
            }

            // A sync request is queued after the whole loop when the user's sync setting is on, as
            // it is on close.
            if (IsSyncQueueEnabled())
            {
                using (SyncQueueDao syncQueueDao = new SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    syncQueueDao.AddRowForNewSync(this.user.IdMw);
                }
            }
            // Cleared only on this normal exit from the loop.
            sending = false;
            return result;
        }

        private bool IsSyncQueueEnabled() {
            using (MilleDbStorage storage = new MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()))) {
                // The ad hoc switch comes from a resource. A missing value, or one that is not
                // "true" or "false", counts as false.
                var adHocSetting = (string)ManagerProxy
                    .getInstance()
                    .PropertiesManager
                    .getResourceForNation(
                        "",
                        "ENABLESYNCQUEUEADHOC");

                if (!bool.TryParse(adHocSetting, out bool adHoc))
                {
                    adHoc = false;
                }

                // The storage decides from the user's id and the ad hoc switch whether a sync is
                // queued.
                return storage.IsSyncEnabled(user.IdMw.IdStr, adHoc);
            }
        }

        private void ApplyRiskCategory(Vaccino vaccino, ref string firstFlag, ref string secondFlag, IPaziente paziente)
        {
            try
            {
                // Looks up the two flags for the vaccination's risk category. A null code makes
                // ContainsKey throw, which the catch at the end swallows, leaving both flags
                // unchanged.
                if(riskCategoryFlags.ContainsKey(vaccino.CodiceCatRischio))
                {
                    firstFlag = riskCategoryFlags[vaccino.CodiceCatRischio].Item1;
                    secondFlag = riskCategoryFlags[vaccino.CodiceCatRischio].Item2;
                }
                // Category "0" is overridden by age at vaccination. At 60 the result is ("-1",
                // "0"), from 61 to 64 it is ("-1", "1"), and under 60 or from 65 the flags stay as
                // the table left them.
                if(vaccino.CodiceCatRischio == "0")
                {
                    if(GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) >= 60)
                    {
                        if(GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) < 65)
                        {
                            firstFlag = "-1";
                            if(GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) == 60)
                            {
                                secondFlag = "0";
                            }
                            if(GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) > 60)
                            {
                                secondFlag = "1";
                            }
                        }
                    }
                }
                // Both flags are translated through GetAttachmentCode with no internal code, so
                // only its external-code fallback can match. If anything above throws, the flags
                // keep the values set before the failure.
                firstFlag = this.GetAttachmentCode("", firstFlag);
                secondFlag = this.GetAttachmentCode("", secondFlag);
            }
            catch(Exception)
            {
            }
        }

        private void UpdateSentReference(ImmunizationView immunizationView, Vaccino vaccino, Tuple<string, string> riskCategory, bool deleted, string lotCode)
        {
            // Reads the patient's whole list of entries, changes it, and stores it back as one
            // attachment. Every send for that patient therefore rewrites the full list.
            JsonReference jsonReference = null;
            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.form._connectionParams);
            Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(immunizationView.Paziente.IdMw.IdStr, "NETVAXALLERGY", 0, TipoAllegato.JsonData);
            if(allegatoByID != null)
            {
                jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                {
                    Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                    {
                        ev.ErrorContext.Handled = true;
                    }
                });
            }
            // A patient with no attachment, or with one that will not parse, starts a new empty
            // list.
            if(jsonReference == null)
            {
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }
            string value = string.Empty;
            string value2 = string.Empty;
            string text = string.Empty;
            try
            {
                // The two codes are recomputed the same way as in Send, so the stored check data
                // matches what was sent. Failures, such as a null vaccino on a deletion row, leave
                // them empty.
                string s = QueryVaccinationCode(vaccino);
                if(s.Length >= 2)
                {
                    string text2 = s.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                    value = GetAttachmentCode(vaccino.CodiceVaccino, text2);
                }
                if(s.Length >= 5)
                {
                    string text3 = s.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(new char[0]);
                    value2 = GetAttachmentCode(vaccino.CodiceVaccino, text3);
                }
                // "1" marks a vaccination given at home, and any other place gives an empty field.
                text = (vaccino.Luogo == LuogoEsecuzioneVaccino.ADomicilio ? "1" : "");
            }
            catch(Exception)
            {
            }
            // A vaccination with no stored entry yet gets a new one. Otherwise every entry with
            // the same MwId is refreshed; a deletion row, which has no vaccination, refreshes the
            // entry of its registry id.
            Predicate<JsonImmunization> sameVaccination = d => vaccino == null ? d.ImmunizationId == immunizationView.Id : d.MwId == vaccino.Id;
            // With no matching entry, a new one is added, built from the vaccination and the row's
            // registry id and error.
            if(jsonReference.Data.FindAll(sameVaccination).Count == 0)
            {
                // ImmuCheckData joins eleven vaccination fields with '|' in a fixed order. Readers
                // of this data rely on both the order and the count.
                JsonImmunization item = new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", new object[]
                                      {
                                      vaccino.Gravidanza,
                                      text,
                                      vaccino.ViaDiSomministrazione,
                                      vaccino.SitoInoculo,
                                      value,
                                      value2,
                                      lotCode,
                                      vaccino.LottoScadenza,
                                      vaccino.CodiceCodifa,
                                      vaccino.PregressoCovid,
                                      vaccino.TamponeCovid
                                      }),
                    ImmunizationId = immunizationView.Id,
                    ImmuDescription = vaccino.Nome + " " + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = vaccino.Id,
                    ToBeDeleted = false,
                    Error = immunizationView.Errore
                };
                jsonReference.Data.Add(item);
            }
            else
            {
                // Every matching entry is refreshed, not only the last one. LoadVaccinations, by
                // contrast, reads only the last match.
                foreach(JsonImmunization stored in jsonReference.Data.FindAll(sameVaccination))
                {
                    try
                    {
                        stored.Error = immunizationView.Errore;
                        // An existing registry id is kept, and the row's id is copied only into an
                        // entry that has none.
                        if(string.IsNullOrEmpty(stored.ImmunizationId))
                        {
                            stored.ImmunizationId = immunizationView.Id;
                        }
                        // On a deletion row vaccino is null, so this throws and the catch skips
                        // it. The error and id changes above remain in place.
                        stored.MwId = vaccino.Id;
                    }
                    catch(Exception)
                    {
                    }
                    // Entries are not marked deleted, and their check data is not updated, while
                    // the row is in error.
                    if(!immunizationView.InErrore)
                    {
                        // The non-short-circuit | evaluates both flags. An entry waiting for
                        // deletion, or a call from a confirmed delete, is turned into a deleted
                        // record.
                        if(stored.ToBeDeleted | deleted)
                        {
                            stored.ToBeDeleted = false;
                            stored.Deleted = true;
                            stored.ImmunizationId = "";
                            // The suffix stops the entry from matching its vaccination id, so
                            // "123" becomes "123_del". A later send of the same vaccination finds
                            // no match and adds a new entry.
                            stored.MwId += "_del";
                        }
                        else
                        {
                            // For a normal resend, only the check data is refreshed, with the
                            // current vaccination fields.
                            stored.ImmuCheckData = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", new object[]
                                              {
                                              vaccino.Gravidanza,
                                              text,
                                              vaccino.ViaDiSomministrazione,
                                              vaccino.SitoInoculo,
                                              value,
                                              value2,
                                              lotCode,
                                              vaccino.LottoScadenza,
                                              vaccino.CodiceCodifa,
                                              vaccino.PregressoCovid,
                                              vaccino.TamponeCovid
                                              });
                        }
                    }
                }
            }
            // The attachment is written under the fixed id "NETVAXALLERGY" on page 0 as JSON data,
            // the same key that loading and deletion read.
            List<Allegato> attachments = new List<Allegato>
            {
                new Allegato
                {
                    IdPazienteMw = immunizationView.Paziente.IdMw,
                    IdMedico = this.user.IdMw,
                    Id = "NETVAXALLERGY",
                    Testo = JsonConvert.SerializeObject(jsonReference),
                    DataInserimento = new DateTime?(DateTime.Now),
                    DataAggiornamento = new DateTime?(DateTime.Now),
                    Tipo = new TipoAllegato?(TipoAllegato.JsonData),
                    Pagina = 0,
                    Riferimento = "Riferimento"
                }
            };
            allegatiAdapter.Store(attachments, false);
        }

        private bool SendImmunization(ImmunizationView immunizationView, Vaccino vaccino, string firstCode, string secondCode, string lotCode, string lotExpiry, IPaziente paziente, bool keepToSend, string sexCode)
        {
            IUser doctor = null;
            try
            {
                // The responsible doctor is used when set, otherwise the vaccination's doctor. If
                // the lookup fails, doctor stays null, and the insert below throws and marks the
                // row in error.
                IIdMw doctorId = vaccino.IdMedicoResponsabile;
                if(doctorId == null)
                {
                    doctorId = vaccino.IdMedico;
                }
                IUserAdapter<IUser> userAdapter = new UserAdapter(this.form._connectionParams);
                doctor = userAdapter.GetUserFromId(doctorId.IdStr);
            }
            catch(Exception)
            {
            }
            // Only a vaccination with no lot expiry asks the converter for the lot list and takes
            // the expiry of the lot whose code equals lotCode.
            if(!vaccino.LottoScadenza.HasValue)
            {
                RestResponse restResponse = this.dataConverter.SearchLotti(StringDecoder.sHsvP2KDFm(unchecked(652229558 + -196510894) ^ 455734878) + this.user.CodiceAsl, vaccino.CodiceCodifa, this.form.username, this.form.password, string.Empty);
                // Success of the lot search is recognised only by the text "SUCCESS" in the
                // response body.
                if(restResponse.Content.Contains("SUCCESS"))
                {
                    try
                    {
                        // If no lot matches, Find returns null and reading DataScadenza throws.
                        // The catch leaves LottoScadenza empty.
                        DateTime expiry = JsonConvert.DeserializeObject<List<LottiResponse>>(restResponse.Content, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        }).Find((LottiResponse l) => l.CodiceLotto == lotCode).DataScadenza;
                        vaccino.LottoScadenza = new DateTime?(expiry);
                    }
                    catch(Exception)
                    {
                    }
                }
            }
            dynamic result = null;
            try
            {
                // An empty PregressoCovid is sent as "0". Any other value, null included, goes
                // through unchanged. Execution and expiry dates pass as nullable values.
                result = this.dataConverter.InsertVaccinazione(firstCode, secondCode, vaccino.Id, vaccino.IdPazienteMw.IdStr, doctor.IdMw.IdStr,
                    (vaccino.PregressoCovid == "") ? "0" : vaccino.PregressoCovid, vaccino.TamponeCovid, lotCode,
                    StringDecoder.sHsvP2KDFm(588088629 ^ 588105131), vaccino.CodiceIstatLuogoVaccinazione, vaccino.SitoInoculo,
                    vaccino.ViaDiSomministrazione, vaccino.CodiceCodifa, sexCode,
                    vaccino.FornitoDaAsl.GetValueOrDefault() ? StringDecoder.sHsvP2KDFm(-936591395 ^ -936575165) : StringDecoder.sHsvP2KDFm(-1768980890 ^ -1768996974),
                    vaccino.DataEsecuzione, vaccino.DataScadenza);
            }
            catch(Exception ex)
            {
                immunizationView.StatoImg = this.form.imageList1.Images[2];
                immunizationView.Errore = ex.Message;
                immunizationView.InErrore = true;
            }
            // A non-empty reply without the "ERRORI" key counts as success, and the reply is used
            // as the new registry id.
            if(!string.IsNullOrEmpty(result) && !((string)result).Contains("\"ERRORI\":"))
            {
                return SetInformazioniVaccino(immunizationView, vaccino, result);
            }
            // On failure, any "--" sequences are removed from the reply and the rest is shown
            // after an "Avviso : " prefix. The row stays in error and still pending, so the next
            // send retries it.
            string error = ((string)result)?.Replace("--", "");
            immunizationView.Errore = "";
            if(!string.IsNullOrEmpty(error))
            {
                immunizationView.Errore = "Avviso : " + error;
            }
            immunizationView.InErrore = true;
            immunizationView.StatoImg = this.form.imageList1.Images[2];
            immunizationView.DaInviare = true;
            return false;
        }

        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
        {
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(this.form._connectionParams);
            // Only the first reason is kept, cut at the first '|', so "X|Y" gives "X". With no
            // reasons, an empty string is passed.
            string text = (vaccino.MotivoVaccinazione.Count > 0) ? vaccino.MotivoVaccinazione[0].Split(new char[]
            {
                '|'
            })[0] : "";
            // Saves site, route, campaign and path flags (as "S" or "N") and the new registry id
            // on the local vaccination, so a later load sees it as already sent.
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? "S" : "N", vaccino.PercorsoVaccinale.GetValueOrDefault() ? "S" : "N", idVaccino, text, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
            // The row then reads as sent: the registry id is stored, it is no longer pending, and
            // any error is cleared.
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = this.form.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";
            return true;
        }

        public string Stampa(out string htmlPage)
        {
            var sb = new StringBuilder();

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;
                // With no rows, the user is told nothing will be exported, and both return values
                // are empty.
                if(this.immunizations.Count == 0)
                {
                    TopMostMessageBox.Show("Attenzione!\n\nEsportazione annullata.\nNessun dato da esportare.", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }
                try
                {
                    List<string> list = new List<string>();

                    // Fixed page header and styles sized for an A4 sheet. The report body is
                    // appended after it.
                    var html = @"<!DOCTYPE html>
                      <html lang=""en"">
                      <head>
                      <style>
                      * {
                          box-sizing: border-box;
                      }

                      body {
                          margin: 0;
                          font-family: Arial, Helvetica, sans-serif;
                          width: 210mm;
                    height: 297mm; 
                      }

                      .header {
                          text-align: center;
                          padding: 20px;
                      }
                      </style>
                      </head>
                     <body>";
                    string chiusura = "</body></html>";

                    // The header shows the user's name, the selected date range and the print
                    // date.
                    string header = html + "<div class=\"header\">" + this.user.Cognome
                               + " " + this.user.Nome + "<br> Periodo : " + this.form.dpDataDa.Value.ToShortDateString() + " - "
                               + this.form.dpDataA.Value.ToShortDateString() + "<br> Stampato il :" + DateTime.Now.ToShortDateString() + "</div>";

                    sb.Append(header);

                    foreach (ImmunizationView immunizationView in this.immunizations)
                    {
                        bool daInviare = immunizationView.DaInviare;

                        // Pending rows show ":" in place of a registry id in the first cell.
                        string row = "<tr>" + "<td style=width:4.93cm;border: 1pt solid #c8c8c8>" + (daInviare ? ":" : immunizationView.Id) + "</td>" + "<td style=width:4.93cm;border: 1pt solid #c8c8c8>"
                                   + immunizationView.Nome + "</td>" + "<td style width:3.34cm;border: 1pt solid #c8c8c8>" + immunizationView.CodiceFiscale + "</td>" + "<td style width:5.12cm;border: 1pt solid #c8c8c8>"
                                   + immunizationView.NomeVaccino + "</td>" + "</tr>";

                        list.Add(row);
                    }
                    if(list.Count == 0)
                    {
                        TopMostMessageBox.Show("Attenzione!\n\nEsportazione annullata.\nNessun dato da esportare.", "Avviso", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }
                    // The total counts every row in the list, pending and sent alike.
                    string totaliHtml = "<div style=\"padding: 20px;padding-right: 4cm;text-align:right;\"> Eff : " + this.immunizations.Count.ToString() + "</div>";
                    string tblTop = "<div style=\"padding: 20px;margin: auto; align-items: center; text-align: center\"><table style=\"border:1 solid;\">";
                    string tblDown = "</table></div>";

                    sb.Append(tblTop);
                    // Rows are ordered by their whole markup as text, which in practice orders
                    // them by the first cell's text.
                    foreach (string item in from o in list orderby o select o)
                    {
                        sb.Append(item);
                    }
                    sb.Append(tblDown);
                    sb.Append(totaliHtml);
                    sb.Append(chiusura);
                    htmlPage = sb.ToString();
                }
                catch(Exception ex)
                {
                    throw ex;
                }
                // The returned caption carries the print date in day/month/year form, and the page
                // comes back through htmlPage.
                return "Stampato il : " + DateTime.Now.ToString("dd/MM/yyyy");
            }
            catch(Exception)
            {
                // Any failure while building the page returns empty text for both the caption and
                // the page.
                htmlPage = "";
                return "";
            }
            finally
            {
                // Restores the cursor on every path, including the early returns.
                Cursor.Current = Cursors.Default;
            }
        }

        private bool DeleteImmunization(ImmunizationView immunizationView)
        {
            dynamic result = null;
            try
            {
                // Removes the record by registry id, passing the patient's and the user's tax
                // codes.
                result = this.dataConverter.CancellaVaccinazioneCore("", "", immunizationView.Id, immunizationView.CodiceFiscale, this.user.CodiceFiscale);
            } catch(Exception ex)
            {
                immunizationView.StatoImg = this.form.imageList1.Images[2];
                immunizationView.Errore = ex.Message;
                immunizationView.InErrore = true;
            }
            // Only a result equal to true counts as success. A null result after an exception, or
            // any other value, returns false with the row unchanged apart from the error set in
            // the catch.
            if(result == true)
            {
                immunizationView.StatoVaccino = enStati.Eliminato;
                immunizationView.DaInviare = false;
                immunizationView.InErrore = false;
                immunizationView.Errore = "";
                immunizationView.Stato = immunizationView.StatoVaccino.ToString();
                return true;
            }
            return false;
        }

        private bool UpdateImmunization(ImmunizationView immunizationView, Vaccino vaccino, string firstCode, string secondCode, string lotCode, string lotExpiry, IPaziente paziente, bool keepToSend, string sexCode)
        {
            dynamic result = null;
            string swabDate = string.Empty;
            // A swab date is sent only when PregressoCovid is "S". If the text does not match
            // dMMyyyy, TryParseExact leaves DateTime.MinValue, which formats as "00010101".
            if(vaccino.PregressoCovid == "S")
            {
                DateTime dateTime;
                DateTime.TryParseExact(vaccino.TamponeCovid, "dMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
                swabDate = dateTime.ToString("yyyyMMdd");
            }
            // The operator code comes from a resource when it is set. Otherwise the user's tax
            // code is used, or an empty string if that is null.
            string operatorCode = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("MULTI_USER", "MilleBridge.DLL");
            if(string.IsNullOrEmpty(operatorCode))
            {
                operatorCode = this.user.CodiceFiscale ?? "";
            }
            try
            {
                // Dashes are removed from both codes. Site and route go through the shared tables,
                // and a value missing from either throws KeyNotFoundException, which the catch
                // records on the row.
                result = this.dataConverter.ModificaVaccinazioneCore(immunizationView.Id, firstCode?.Replace("-", ""), secondCode?.Replace("-", ""), vaccino.PregressoCovid == "" ? "0" : vaccino.PregressoCovid, lotCode, (vaccino.Luogo == LuogoEsecuzioneVaccino.ADomicilio) ? "S" : "", injectionSiteCodes[vaccino.SitoInoculo], administrationRouteCodes[vaccino.ViaDiSomministrazione], sexCode, swabDate, paziente.CodiceFiscale, vaccino.LottoScadenza.GetValueOrDefault(), operatorCode, vaccino.CodiceCodifa, this.form.username, this.form.password);
            }
            catch(Exception ex)
            {
                immunizationView.StatoImg = this.form.imageList1.Images[2];
                immunizationView.Errore = ex.Message;
                immunizationView.InErrore = true;
            }
            if(!string.IsNullOrEmpty(result) && !((string)result).Contains(StringDecoder.sHsvP2KDFm(unchecked(-(-442028371)) ^ 442011817)))
            {
                return SetInformazioniVaccino(immunizationView, vaccino, result);
            }

            // Failure handling matches SendImmunization, except for the "Errore : " prefix.
            string error = ((string)result)?.Replace("--", "");
            immunizationView.Errore = "";
            if(!string.IsNullOrEmpty(error))
            {
                immunizationView.Errore = "Errore : " + error;
            }
            immunizationView.InErrore = true;
            immunizationView.StatoImg = this.form.imageList1.Images[2];
            immunizationView.DaInviare = true;
            return false;
        }

        public void GridCellClick(int columnIndex)
        {
            // Which action runs depends on the column's lower-cased name, not on its index.
            if(this.form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "dettaglio")
            {
                int rowIndex = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunizationView = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                // In local mode the row has a Vaccino and the message describes it. In remote mode
                // only the registry text and the Dato field are shown.
                if(!this.form.chkEstrai.Checked)
                {
                    TopMostMessageBox.Show(string.Concat(new string[]
                                           {
                                               "Vaccinazione : ",
                                               immunizationView.Vaccino.Nome,
                                               " CodiceCodifa : ",
                                               immunizationView.Vaccino.CodiceCodifa,
                                               " ",
                                               immunizationView.Dato.ToUpper(),
                                               " Sito :",
                                               GetInjectionSite(immunizationView.Vaccino).Item2.ToUpper(),
                                               " Via :",
                                               GetAdministrationRoute(immunizationView.Vaccino).Item2.ToUpper(),
                                               StringDecoder.sHsvP2KDFm(1524563618 + 158308688 ^ 1682872644)
                                           }), "Informazioni");
                }
                else
                {
                    TopMostMessageBox.Show("Stato : " + immunizationView.NomeVaccino + " Id : " + immunizationView.Dato.ToUpper() + StringDecoder.sHsvP2KDFm(~-918264273 ^ 918263654), "Informazioni");
                }
            }
            // Deletion from the grid is offered only in remote mode, on the column named Button2.
            if(this.form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "button2" && this.form.chkEstrai.Checked)
            {
                int rowIndex2 = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunization = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex2].DataBoundItem;
                // A row with no registry id has nothing to delete and is ignored.
                if(string.IsNullOrEmpty(immunization.Id))
                {
                    return;
                }
                if(TopMostMessageBox.Show("Confermi l'eliminazione dal fascicolo sanitario della vaccinazione dell'Id " + immunization.Id + "?", "Richiesta conferma", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    if(this.DeleteImmunization(immunization))
                    {
                        IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(this.form._connectionParams);
                        // After a successful delete, the patient is resolved from the tax code
                        // when the row lacks one, because the attachment and local record are
                        // keyed by patient.
                        if(immunization.Paziente == null)
                        {
                            IPatientAdapter<IPaziente> patientAdapter = new PazienteAdapter(this.form._connectionParams);
                            IPaziente paziente = patientAdapter.GetPatientFromCF(this.user.IdMw.IdStr, immunization.CodiceFiscale);
                            immunization.Paziente = paziente;
                        }
                        if(immunization.Vaccino == null)
                        {
                            // The local vaccination is found by matching its CodiceInvio to the
                            // deleted registry id, and the first match is used.
                            List<Vaccino> list = vaccinoAdapter.GetVaccinoByPatient(immunization.Paziente.IdMw.IdStr, null, TipoEstrazioneVaccino.Database).FindAll((Vaccino v) => v.CodiceInvio == immunization.Id);
                            if(list.FirstOrDefault<Vaccino>() != null)
                            {
                                immunization.Vaccino = list.FirstOrDefault<Vaccino>();
                            }
                        }
                        if(immunization.Vaccino != null)
                        {
                            // deleted true marks the matching stored entries as deleted. This
                            // happens only when the row is not in error, which a successful delete
                            // has just ensured.
                            this.UpdateSentReference(immunization, immunization.Vaccino, null, true, "");
                        }
                        try
                        {
                            string reason = (immunization.Vaccino?.MotivoVaccinazione?.Count > 0) ? immunization.Vaccino.MotivoVaccinazione[0].Split(new char[]
                            {
                                '|'
                            })[0] : "";
                            // Passing an empty registry id clears it on the local vaccination.
                            // Failures here, such as a row with no Vaccino, are swallowed.
                            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(immunization.Vaccino.IdPazienteMw.IdStr, immunization.Vaccino.Id, immunization.Vaccino.SitoInoculo, immunization.Vaccino.ViaDiSomministrazione, immunization.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? "S" : "N", immunization.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? "S" : "N", "", reason, immunization.Vaccino.CodicePip, immunization.Vaccino.CodiceIstatLuogoVaccinazione, immunization.Vaccino.CodiceDistrettoLuogoVaccinazione, immunization.Vaccino.Oscurato.GetValueOrDefault());
                        }
                        catch(Exception)
                        {
                        }
                    }
                    // Repaints the grid so the changed state of the row shows.
                    this.form.dgvExtractedData.Refresh();
                }
            }
            if(this.form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "link")
            {
                this.OpenPatientInMillewin();
            }
        }

        private void ConfirmOpenPatient()
        {
            int rowIndex = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView immunizationView = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            // Asks before switching, then makes the chosen row's patient the form's current
            // patient and extracts again for that patient only.
            if(TopMostMessageBox.Show("Chiama il Title Interpret per " + immunizationView.Paziente.Cognome + " " + immunizationView.Paziente.Nome + "?", "Richiesta conferma", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                this.form.idPatient = immunizationView.Paziente.IdMw;
                this.form.radioButton2.Checked = true;
                this.form.radioButton2.Text = immunizationView.Paziente.Cognome + " " + immunizationView.Paziente.Nome;
                this.form.btnEstrai_Click(null, null);
            }
        }

        private static Tuple<string, string> GetAdministrationRoute(Vaccino vaccino)
        {
            // Maps the route to a (code, description) pair. A null or unknown route ends at
            // ("9919", "Non disponibile").
            string route = vaccino.ViaDiSomministrazione;
            if(route == StringDecoder.sHsvP2KDFm(-1046928844 ^ -1046932922))
            {
                return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-(123626737)) ^ -123622467), StringDecoder.sHsvP2KDFm(446207830 << 2 ^ 1784835554));
            }
            if(route == StringDecoder.sHsvP2KDFm(unchecked(-(1107381931)) ^ -1107394257))
            {
                return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-2044572575 >> 3 ^ -255559338), StringDecoder.sHsvP2KDFm(-770233442 ^ -770237572));
            }
            if(route == StringDecoder.sHsvP2KDFm(unchecked(-1978909646 + -186881037) ^ 2129172647))
            {
                return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-957203253 ^ -957215691), StringDecoder.sHsvP2KDFm(-303684217 ^ -1256365334 ^ 1492874859));
            }
            if(route == StringDecoder.sHsvP2KDFm(1826652860 << 5 ^ -1676646646))
            {
                return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(-1242352008 ^ -886959132 ^ 2127631550), StringDecoder.sHsvP2KDFm(446207830 << 2 ^ 1784835186));
            }
            // "IM" and "SC" both map to ("0014", "Iniezione").
            if(route == "IM" || route == "SC")
            {
                return new Tuple<string, string>("0014", "Iniezione");
            }
            return new Tuple<string, string>("9919", "Non disponibile");
        }

        private static Tuple<string, string> GetInjectionSite(Vaccino vaccino)
        {
            string site = vaccino.SitoInoculo;
            // A null site skips every site comparison and goes straight to the choice by vaccine
            // code below.
            if(site != null)
            {
                if(site == "LD")
                {
                    return new Tuple<string, string>("6800", "Gamba sx");
                }
                if(site == StringDecoder.sHsvP2KDFm(-1803400629 >> 1 ^ -901704581))
                {
                    return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(unchecked(-1502219583 - -620583054) ^ -881624143), StringDecoder.sHsvP2KDFm(~-1980100968 ^ 1980088523));
                }
                if(site == "LT")
                {
                    return new Tuple<string, string>("6022", "Coscia sx");
                }
                if(site == "RT")
                {
                    return new Tuple<string, string>("6021", "Coscia dx");
                }
                if(site == "LG")
                {
                    return new Tuple<string, string>("6013", "Gluteo sx");
                }
                if(site == "RG")
                {
                    return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(215750425 ^ 215754085), StringDecoder.sHsvP2KDFm(unchecked(1360053487 + -1027726180) ^ 332322829));
                }
                if(site == StringDecoder.sHsvP2KDFm(-1470585010 ^ -1470588950))
                {
                    return new Tuple<string, string>(StringDecoder.sHsvP2KDFm(1867104384 ^ 1867117060), StringDecoder.sHsvP2KDFm(unchecked(-(123626737)) ^ -123622775));
                }
            }
            // When the site gives no match, vaccine code "74" or "70" gives ("6012", "Gluteo"),
            // "71" gives ("5300", "B.Superiore dx"), and any other code gives a pair of empty
            // strings.
            if(vaccino.CodiceVaccino == "74")
            {
                return new Tuple<string, string>("6012", "Gluteo");
            }
            if(vaccino.CodiceVaccino == "71")
            {
                return new Tuple<string, string>("5300", "B.Superiore dx");
            }
            if(vaccino.CodiceVaccino == "70")
            {
                return new Tuple<string, string>("6012", "Gluteo");
            }
            return new Tuple<string, string>("", "");
        }

        public enRetrieveType GetRetrieveType()
        {
            // Returns the single-patient retrieval mode whatever the state of the instance.
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool ok)
        {
            try
            {
                // Prompts only while no default site has been chosen. Once defaultInjectionSite
                // holds a non-empty value, later calls skip the dialog.
                if(this.immunizations != null && this.immunizations.Count > 0 && string.IsNullOrEmpty(this.defaultInjectionSite))
                {
                    // Looks for rows whose error text mentions "Vaccino:". A row with a null
                    // Errore makes Contains throw, and the outer catch then skips the whole
                    // prompt.
                    if(this.immunizations.FindAll((ImmunizationView l) => l.Errore.Contains("Vaccino:")).Count > 0)
                    {
                        this.form.BringToFront();
                        this.form.Activate();
                        Application.DoEvents();
                        // The site dialog opens modally, centred on its parent, after the
                        // extractor form is brought to the front.
                        frmInoculo inoculoForm = new frmInoculo();
                        inoculoForm.StartPosition = FormStartPosition.CenterParent;
                        inoculoForm.ShowDialog();
                        if(!string.IsNullOrEmpty(inoculoForm.sitoInoculo))
                        {
                            // The chosen code is turned into the default site through
                            // injectionSiteByCode, and then the send runs again. A code that is
                            // not a key throws, and the catch swallows it, leaving no default and
                            // no resend.
                            this.defaultInjectionSite = injectionSiteByCode[inoculoForm.sitoInoculo];
                            this.form.btnOk_Click(null, null);
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
        }
    }
}
