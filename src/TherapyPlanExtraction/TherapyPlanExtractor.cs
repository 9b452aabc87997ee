/*
 * Lists a patient's therapy plans in a grid on the extractor form and opens a selected plan's
 * document. Init loads the user, the form and the patient, and SetGUI then reshapes the form and
 * wires its events. The form's Shown event starts an extraction, and ExtractAndShowData calls
 * ElencoPianiTerapeuticiRanolazina, which gets a token through GetAccessToken, posts a JSON body
 * signed by SignWithCertificate and returns the raw reply for the protocols list. GridCellClick
 * follows the same token-and-signature pattern through bytesDocumentoStampaCf to download a
 * document, write it to a temp file and open it. Closing the form queues a sync row when
 * IsSyncEnabled allows it.
 */
namespace TherapyPlanExtraction
{


    using MilleBridge;
    using MilleBridge.Adapter;
    using Utility;
    using System;
    using System.Windows.Forms;
    using System.Net;
    using System.Text;
    using System.Linq;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using PDS.PersistentData.Domain;
    using System.Net.Security;
    using System.IO;
    using Microsoft.CSharp.RuntimeBinder;
    using Newtonsoft.Json.Serialization;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Data.Common;
    using MilleBridge.QueueAdapter;
    using Millewin.Contract;
    using Millewin.Contract.Beans;
    using DAO.Millewin;
    using DAO;
    using Beans;
    using RestSharp;
    using Beans.Interface;

    /// <summary>
    /// The host must call Init before SetGUI, because SetGUI and the grid formatting both read the
    /// patient loaded in Init.
    /// </summary>
    internal class TherapyPlanExtractor : MilleExtractor.IExtractor
    {
        ///<editor-fold desc = "Fields" >
        private MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente> patientAdapter;
        /// <summary>
        /// The host form whose grid, labels, radio buttons and binding source this class drives;
        /// set in Init.
        /// </summary>
        private MilleExtractor.frmExtractor form;
        private Beans.IUser user;
        /// <summary>
        /// Patient looked up in Init from the form's PatientId; SetGUI and Grid_CellFormatting read
        /// its names and CodiceFiscale, so it must be set before they run.
        /// </summary>
        private Beans.IPaziente patient;
        /// <summary>
        /// Protocols bound to the grid; created empty in the constructor so that ExtractAndShowData
        /// can call Clear on the first run, then replaced by each extraction.
        /// </summary>
        List<MilleExtractor.ListaProtocolli> protocols;
        /// <summary>
        /// Token stored by Init; it keeps its previous value when token retrieval throws there.
        /// </summary>
        string token;
        /// <summary>
        /// Connection parameters built in the constructor from the same DSN helper that
        /// IsSyncEnabled and Form_FormClosed use.
        /// </summary>
        Utility.DBConnectionParams dbParams;
        private bool flag;
        ///</editor-fold>

        #region Init and SetGUI

        ///<summary>
        /// Initialize the extractor
        ///</summary>
        public void Init(Beans.IUser user, MilleExtractor.frmExtractor frm)
        {
            // The form is stored first because the adapter and the patient lookup below read its
            // DbParams and PatientId.
            this.form = frm;
            this.patientAdapter = new MilleBridge.Adapter.PazienteAdapter(this.form.DbParams);
            this.user = user;
            patient = patientAdapter.GetPatientFromId(this.form.PatientId.IdStr);

            // Any exception from the token call is swallowed, so Init still completes.
            try
            {
                token = GetAccessToken(); 
            }
            catch (Exception)
            {
            }
        }

        ///<summary>
        /// Extractor's destructor
        ///</summary>
        ~TherapyPlanExtractor()
        {
        }

        /// <summary>
        /// Maps a protocol filter to the code sent as tipoTerapia in the list request; a value
        /// outside the three handled cases yields an empty string.
        /// </summary>
        public static String RetrieveTypeCode(ExtractionEnums.ProtocolFilter tipo)
        {
            switch (tipo)
            {
                case ExtractionEnums.ProtocolFilter.Primo:
                    return StringTable.StringDecoder.Decode(1375196670 >> 6 ^ 21495785);
                case ExtractionEnums.ProtocolFilter.Aggiornamento:
                    return StringTable.StringDecoder.Decode(~-1073011920 ^ 1073019905);
                case ExtractionEnums.ProtocolFilter.Completo:
                    return StringTable.StringDecoder.Decode(~-732874631 ^ 732882778);
            }

            return "";
        }

        /// <summary>
        /// Gets an access token by posting credentials as form parameters to a configurable
        /// endpoint. The base URL, username and password each come from regional properties and
        /// fall back to built-in values when the property is empty. The result is one member of the
        /// JSON reply. It is null when that member is an empty string, and an empty string when the
        /// reply cannot be parsed, lacks the member, holds null there, or logging throws.
        /// </summary>
        private string GetAccessToken()
        {
            string baseUrl = (string)
                ManagerProxy
                .getInstance()
                .PropertiesManager
                .getResourceForRegion
                    (StringTable.StringDecoder.Decode(-1398151926 << 4 ^ -895591146), StringTable.StringDecoder.Decode(-498383592 ^ -498377398), "");
            // An empty or missing property selects the default URL instead of failing.
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = StringTable.StringDecoder.Decode(1537419340 ^ 1537421362);
            }

            var username = StringTable.StringDecoder.Decode(unchecked(-1102362926 + 374596532) ^ -727764042);
            var username2 = (string)
                        ManagerProxy
                        .getInstance()
                        .PropertiesManager
                        .getResourceForRegion
                            (StringTable.StringDecoder.Decode(-338235742 ^ -338238700), StringTable.StringDecoder.Decode(438980980 ^ 438978614), "");
            // The property overrides the default only when it is non-empty.
            if (!string.IsNullOrEmpty(username2))
            {
                username = username2;
            }
            var password = StringTable.StringDecoder.Decode(1537419340 ^ 1537421610);
            var password2 = (string)
                        ManagerProxy
                        .getInstance()
                        .PropertiesManager
                        .getResourceForRegion
                            (StringTable.StringDecoder.Decode(-1866504221 ^ -1866503595), StringTable.StringDecoder.Decode(-1990394552 ^ -1990400774), "");
            if (!string.IsNullOrEmpty(password2))
            {
                password = password2;
            }

            var client = new RestClient(baseUrl);
            var request = new RestRequest { Method = Method.Post };
            
            request.AddHeader(StringTable.StringDecoder.Decode(-1986797557 ^ -1986791931), 
                StringTable.StringDecoder.Decode(-1494859724 ^ -1494855454));
            request.AddHeader(StringTable.StringDecoder.Decode(772927796 << 6 ^ -2072226608), 
                StringTable.StringDecoder.Decode(-1653987059 ^ -1653985055));
            // The third argument asks RestSharp to URL-encode the value; with a POST and no JSON
            // body these parameters travel as form fields.
            request.AddParameter(StringTable.StringDecoder.Decode(unchecked(1000031695 - 160050089) ^ 839974932), username, true);
            request.AddParameter(StringTable.StringDecoder.Decode(771822605 >> 4 ^ 48237320), password, true);
            request.AddParameter(StringTable.StringDecoder.Decode(1730329892 ^ 1730324290), 
                StringTable.StringDecoder.Decode(unchecked(1000031695 - 160050089) ^ 839975000), 
                true);

            // The status code is only logged, never checked; the content is parsed whatever it
            // holds.
            var response = client.Execute(request);
            var content = response.Content;
            try
            {
                // LOG DELLA RISPOSTA
                ManagerProxy.getInstance().DebugLogManager.LogRequest
                    (baseUrl, StringTable.StringDecoder.Decode(-(-161140364) ^ 161136690)
                    , StringTable.StringDecoder.Decode(1596223600 + -1886800297 ^ -290571167), StringTable.StringDecoder.Decode(-51088162 ^ -51086804), false);
                // Only the status code of the token reply is logged, not its body.
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), StringTable.StringDecoder.Decode(-498383592 ^ -498381914), 
                    StringTable.StringDecoder.Decode(-72803957 << 3 ^ -582428930), StringTable.StringDecoder.Decode(-1183187909 ^ -1183190327), false);

                // Deserializes into a loose dictionary and indexes one key; a missing key throws
                // KeyNotFoundException and a null value throws on ToString, and both cases end in
                // the empty-string return.
                var tokenjson = 
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(content)[
                        StringTable.StringDecoder.Decode(-1866504221 ^ -1866498729)]
                    .ToString();

                // An empty token value gives null, while a failed parse gives an empty string at
                // the end; callers concatenate either one into a header.
                if (tokenjson.Length > 0)
                    return tokenjson;
                else
                    return null;
            }
            catch (Exception) { }

            return "";
        }

        ///<summary>
        /// Shows GUI components specific to the extractor
        ///</summary>
        public void SetGUI()
        {
            // Builds six grid columns in display order, with widths 240, 120, 120, 120, 250 and
            // 50. The variable is first created as an image column but is replaced at once, so
            // only the last column added is an image column.
            System.Windows.Forms.DataGridViewColumn colPsx = new System.Windows.Forms.DataGridViewImageColumn();
            colPsx = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colPsx.DataPropertyName = StringTable.StringDecoder.Decode(unchecked(-847341173 - 583313857) ^ -1430653670);
            colPsx.Name = StringTable.StringDecoder.Decode(-502491934 << 3 ^ 275037644);
            colPsx.Width = 240;
            // Grid_CellFormatting and GridCellClick match a column by its Name, while
            // DataPropertyName binds the column to a member of the bound protocol objects.
            form.dgvResults.Columns.Add(colPsx);

            colPsx = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colPsx.DataPropertyName = StringTable.StringDecoder.Decode(unchecked(-(-166958380)) ^ 166957012);
            colPsx.Name = StringTable.StringDecoder.Decode(1618904545 ^ 1618910963);
            colPsx.Width = 120;
            form.dgvResults.Columns.Add(colPsx);

            colPsx = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colPsx.DataPropertyName = StringTable.StringDecoder.Decode(-1057428957 ^ -1057427183);
            colPsx.Name = StringTable.StringDecoder.Decode(-1267131714 >> 4 ^ -79197455);
            colPsx.Width = 120;
            form.dgvResults.Columns.Add(colPsx);

            colPsx = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colPsx.DataPropertyName = StringTable.StringDecoder.Decode(unchecked(1596223600 + -1886800297) ^ -290570817);
            colPsx.Name = StringTable.StringDecoder.Decode(-498383592 ^ -498377084);
            colPsx.Width = 120;
            form.dgvResults.Columns.Add(colPsx);

            colPsx = new System.Windows.Forms.DataGridViewTextBoxColumn();
            colPsx.DataPropertyName = StringTable.StringDecoder.Decode(~1043896393 ^ -1043891188);
            colPsx.Name = StringTable.StringDecoder.Decode(-860472782 << 5 ^ -1765319272);
            colPsx.Width = 250;
            form.dgvResults.Columns.Add(colPsx);

            // The only image column; Grid_CellFormatting can replace its value with an image from
            // the form's image list.
            colPsx = new System.Windows.Forms.DataGridViewImageColumn();
            colPsx.DataPropertyName = StringTable.StringDecoder.Decode(-426536550 ^ -426538390);
            colPsx.Name = StringTable.StringDecoder.Decode(-1176808982 ^ -1176810992);
            colPsx.Width = 50;
            form.dgvResults.Columns.Add(colPsx);

            // Handlers are attached here, so calling SetGUI twice would attach them twice and each
            // would run twice per event.
            form.dgvResults.CellDoubleClick += new DataGridViewCellEventHandler(Grid_CellDoubleClick);
            form.dgvResults.CellFormatting += new DataGridViewCellFormattingEventHandler(Grid_CellFormatting);
            form.FormClosed += new FormClosedEventHandler(Form_FormClosed);

            // Date range controls start hidden; RadioButton3_CheckedChanged shows them only while
            // the third option is selected.
            form.dtpFrom.Visible = false;
            form.dtpTo.Visible = false;
            form.lDataDa.Visible = false;
            form.lblAl.Visible = false;
            form.lblVaccino.Visible = false;
            form.Text = StringTable.StringDecoder.Decode(unchecked(1000031695 - 160050089) ^ 839990388);
            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;
            form.radioButton1.Text = StringTable.StringDecoder.Decode(-670476427 ^ -670479609);
            form.radioButton2.Text = StringTable.StringDecoder.Decode(-51088162 ^ -51091370);
            form.radioButton3.Text = StringTable.StringDecoder.Decode(-910943865 ^ -910949081);
            form.radioButton3.Visible = true;
            // radioButton3 corresponds to the Completo filter in ExtractAndShowData, the only
            // filter that sends dates.
            form.radioButton3.CheckedChanged += new EventHandler(RadioButton3_CheckedChanged);
            // Reads patient, so Init must have loaded it first; a null patient throws here.
            form.lblPaz.Text = patient.Cognome + StringTable.StringDecoder.Decode(-295485321 ^ -295480637) + patient.Nome;
            // Wrapping plus automatic row height let long text in the wide columns show in full.
            form.dgvResults.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            form.dgvResults.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            form.msgError = StringTable.StringDecoder.Decode(691070832 ^ 691076026);
            form.chkEstrai.Visible = false;
            form.lblTotali.Text = StringTable.StringDecoder.Decode(unchecked(-(-123347733)) ^ 123354443);
            form.btnSend.Visible = false;
            form.btnStampa.Visible = false;
            // Hooking Shown makes the first extraction run automatically once the form is
            // displayed.
            form.Shown += new EventHandler(Form_Shown);
         }

        /// <summary>
        /// Shows the date range inputs exactly while the third radio button is checked, in line
        /// with ExtractAndShowData sending a date range only for Completo.
        /// </summary>
        private void RadioButton3_CheckedChanged(object a, EventArgs b)
        {
            form.dtpFrom.Visible = form.radioButton3.Checked;
            form.dtpTo.Visible = form.radioButton3.Checked;
            form.lDataDa.Visible = form.radioButton3.Checked;
            form.lblAl.Visible = form.radioButton3.Checked;
        }

        /// <summary>
        /// Overrides displayed values by column name, whatever the bound data holds: one column
        /// shows image 12 of the form's image list, one shows the patient's surname and name joined
        /// by a separator, and one shows the patient's CodiceFiscale. The three checks are
        /// independent, so each cell is tested against all three names.
        /// </summary>
        private void Grid_CellFormatting(object a, DataGridViewCellFormattingEventArgs b)
        {
            if (form.dgvResults.Columns[b.ColumnIndex].Name == StringTable.StringDecoder.Decode(-1986797557 ^ -1986790415))
                b.Value = form.imageList1.Images[12];
            if (form.dgvResults.Columns[b.ColumnIndex].Name == StringTable.StringDecoder.Decode(840567472 ^ 840568940))
                b.Value = patient.Cognome + StringTable.StringDecoder.Decode(-864258460 ^ -864262960) + patient.Nome;
            if (form.dgvResults.Columns[b.ColumnIndex].Name == StringTable.StringDecoder.Decode(-1155637380 ^ -1155644306))
                b.Value = patient.CodiceFiscale;
        }

        /// <summary>
        /// Creates a connection from a named provider factory but does not open it; the argument
        /// becomes the connection string despite its name, and the caller owns and disposes the
        /// connection.
        /// </summary>
        private static DbConnection CreateConnection(string baseUrl)
        {
            var factory = DbProviderFactories.GetFactory(StringTable.StringDecoder.Decode(-426536550 ^ -426537194));
            var conn = factory.CreateConnection();
            conn.ConnectionString = baseUrl;
            return conn;
        }

        /// <summary>
        /// Invokes the form's extract button handler with null arguments, so an extraction runs as
        /// soon as the window appears.
        /// </summary>
        private void Form_Shown(object a, EventArgs b)
        {
            form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// On close, adds a sync-queue row for the current user when IsSyncEnabled returns true;
        /// the using block disposes the DAO.
        /// </summary>
        private void Form_FormClosed(object a, FormClosedEventArgs b)
        {
            if (IsSyncEnabled())
            {
                using (SyncQueueDao syncDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    syncDao.AddRowForNewSync(user.IdMw);
                }
            }
        }

        /// <summary>
        /// Double-clicks do nothing; opening a document goes through GridCellClick.
        /// </summary>
        private void Grid_CellDoubleClick(object a, DataGridViewCellEventArgs b)
        {
        }

        #endregion

        ///<summary>
        /// Extract and show data on the GUI
        ///</summary>
        public void ExtractAndShowData(DateTime? dataInizio, DateTime? dataFine, bool backdate = true)
        {
            // Resets the grid before each extraction by emptying the binding source and the
            // protocol list, so a failed or empty reply leaves an empty grid and a total of zero
            // instead of stale rows.
            form.bindingSource.Clear();
            form.bindingSource.ResumeBinding();
            protocols.Clear();
            form.dgvResults.DataSource = form.bindingSource;

            // The filter defaults to Primo; radioButton2 selects Aggiornamento and radioButton3
            // selects Completo, and radioButton2 wins if both are checked.
            var tipo = ExtractionEnums.ProtocolFilter.Primo;
            if (form.radioButton2.Checked)
            {
                tipo = ExtractionEnums.ProtocolFilter.Aggiornamento;
            }
            else if (form.radioButton3.Checked)
            {
                tipo = ExtractionEnums.ProtocolFilter.Completo;
            }

            var codFisMedico = user.CodiceFiscale;
            var codAsl = user.CodiceAsl;
            var codFisAssistito = patient.CodiceFiscale;
            var typeSearch = tipo;
            // dataInizio and dataFine are forwarded only for Completo; for the other filters both
            // become null and the body carries null dates.
            var jsonString = ElencoPianiTerapeuticiRanolazina
                (codFisMedico, codAsl, codFisAssistito, typeSearch, tipo == ExtractionEnums.ProtocolFilter.Completo ? dataInizio : null, tipo == ExtractionEnums.ProtocolFilter.Completo ? dataFine : null);
            // A null or empty reply skips parsing and leaves the list empty.
            if (!string.IsNullOrEmpty(jsonString))
            {
                try
                {
                    // Null members in the reply are ignored. Malformed JSON raises JsonException,
                    // which is caught, so the grid stays empty.
                    var elenco =
                                JsonConvert.DeserializeObject<MilleExtractor.ElencoResponse>(jsonString, new Newtonsoft.Json.JsonSerializerSettings()
                                {
                                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                                });
                    // The list is replaced only when the reply holds a non-null listaProtocolli;
                    // otherwise the emptied list is kept.
                    if (elenco != null && elenco.listaProtocolli != null)
                    {
                        protocols = elenco.listaProtocolli;
                    }
                }
                catch (JsonException) { }
            }
            // Sorts newest first by dataFineValidita, so if plan A ends later than plan B, A is
            // listed above B. OrderByDescending builds a new list, so the field now refers to a
            // different object.
            protocols = protocols.OrderByDescending(ord => ord.dataFineValidita).ToList();
            // Binding to the new list refreshes the grid.
            form.bindingSource.DataSource = protocols;

            // Places the count between two fixed text fragments; three protocols, for example,
            // show the prefix, then "3", then the suffix.
            form.lblTotali.Text = StringTable.StringDecoder.Decode(-1360666824 ^ -1360674396) + protocols.Count().ToString() + StringTable.StringDecoder.Decode(-1176808982 ^ -1176812706);
        }

        /// <summary>
        /// Sends the list request for one doctor, codiceAsl and patient and returns the raw reply
        /// body, whatever the HTTP status. Each call fetches a fresh token and reloads the signing
        /// certificate from disk.
        /// </summary>
        public string ElencoPianiTerapeuticiRanolazina
            (string codicefiscaleMedico
            , string codiceAsl
            , string codiceFiscaleAssistito
            , ExtractionEnums.ProtocolFilter tipo
            , DateTime? dataInizio
            , DateTime? dataFine)
        {
            // Sets the protocols used process-wide by ServicePointManager-based connections, so
            // this also affects other HTTP calls in the same process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                       | SecurityProtocolType.Tls11
                                       | SecurityProtocolType.Tls12;
            string baseUrl = (string)
                ManagerProxy
                .getInstance()
                .PropertiesManager
                .getResourceForRegion
                    (StringTable.StringDecoder.Decode(-1990394552 ^ -1990397698), StringTable.StringDecoder.Decode(unchecked(-1014579212 + -1692229225) ^ 1588152069), "");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = StringTable.StringDecoder.Decode(-915300359 >> 1 ^ -457643722);
            }
            var client = new RestClient(baseUrl);
            var request = new RestRequest { Method = Method.Post };

            request.AddHeader(StringTable.StringDecoder.Decode(242701505 ^ 242696911), 
                StringTable.StringDecoder.Decode(unchecked(1215191230 + -1184792210) ^ 30395130));
            // The value is a fixed prefix followed by a new token from GetAccessToken; if that
            // returns null or an empty string, only the prefix is sent.
            request.AddHeader(StringTable.StringDecoder.Decode(-2051844639 ^ -1096664998 ^ 991000677), 
                StringTable.StringDecoder.Decode(524277083 ^ 524274391) + GetAccessToken());
            // The property names of this anonymous object become the JSON field names, so renaming
            // one changes both the request and the signed content. The dates are converted from
            // local time to UTC and then formatted with a fixed format string.
            var body = new
            {
                codiceFiscaleMedico = codicefiscaleMedico,
                codiceASLAssistza = codiceAsl,
                codiceFiscaleAssistito = codiceFiscaleAssistito,
                tipoTerapia = RetrieveTypeCode(tipo),
                dataInizioValidita = dataInizio.HasValue ? dataInizio.Value.ToUniversalTime().ToString(StringTable.StringDecoder.Decode(1618904545 ^ 1618909823)) : null,
                dataFineValidita = dataFine.HasValue ? dataFine.Value.ToUniversalTime().ToString(StringTable.StringDecoder.Decode(615259211 << 2 ^ -1833931086)) : null
            };
            // RestSharp serializes this body itself; the signature below is computed separately,
            // from Newtonsoft's compact serialization of the same object.
            request.AddJsonBody(body);

            // The certificate path comes from regional properties with a built-in fallback and is
            // joined to a fixed prefix by plain concatenation.
            var path = (string)
                ManagerProxy
                .getInstance()
                .PropertiesManager
                .getResourceForRegion
                    (StringTable.StringDecoder.Decode(-1317211446 << 4 ^ 399450390), StringTable.StringDecoder.Decode(233852313 >> 2 ^ 58461364), "");
            if (string.IsNullOrEmpty(path))
            {
                path = StringTable.StringDecoder.Decode(unchecked(1157305729 - 1025439778) ^ 131859109);
            }
            // Loads the certificate and its private key from file with a fixed password; a missing
            // file or a wrong password throws, and this method does not catch it.
            var certificate =
                new X509Certificate2(
                    StringTable.StringDecoder.Decode(unchecked(1157305729 - 1025439778) ^ 131874175) + path, StringTable.StringDecoder.Decode(-1368542156 ^ -1368550374));
            // Signs the UTF-8 bytes of the compact JSON; SignWithCertificate hashes them with
            // SHA-256 before signing.
            var signature = SignWithCertificate(Encoding.UTF8.GetBytes
                (JsonConvert.SerializeObject(body, Formatting.None))
                , certificate);
            // The signature travels Base64-encoded in a header of its own.
            request.AddHeader(StringTable.StringDecoder.Decode(~1043896393 ^ -1043904528), Convert.ToBase64String(signature, Base64FormattingOptions.None));
            var response = client.Execute(request);
            var content = response.Content;
            // Logging is wrapped so that a logging failure cannot stop the content from being
            // returned.
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest
                    (JsonConvert.SerializeObject(body, Formatting.None), StringTable.StringDecoder.Decode(-1176808982 ^ -1176805548)
                    , StringTable.StringDecoder.Decode(1921545476 ^ -977677791 ^ -1221492637), StringTable.StringDecoder.Decode(-1704840163 << 3 ^ -753816038), false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + StringTable.StringDecoder.Decode(~762126675 ^ -762130406) + response.Content, StringTable.StringDecoder.Decode(-1317211446 << 4 ^ 399450654), 
                    StringTable.StringDecoder.Decode(1537419340 ^ 1537412874), StringTable.StringDecoder.Decode(-295485321 ^ -295481723), false);
            }
            catch (Exception) { }
            // Returned unparsed; ExtractAndShowData does the deserialization.
            return content;
        }

        /// <summary>
        /// Always reports success; this extractor sends nothing.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Decides whether closing the form should queue a sync. The automatic-sync switch is a
        /// nation-level property read with bool.TryParse, so "true" in any letter case enables it,
        /// and anything else, including an empty or missing value, counts as false. The switch and
        /// the user's id go to the storage, whose answer is returned.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleDbStorage storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                var paramAbilitaSyncAutomatico = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", StringTable.StringDecoder.Decode(-749447522 ^ -749439376));
                bool abilitaSyncAutomatico;
                if (!bool.TryParse(paramAbilitaSyncAutomatico, out abilitaSyncAutomatico))
                {
                    abilitaSyncAutomatico = false;
                }

                return storage.IsSyncEnabled(user.IdMw.IdStr, abilitaSyncAutomatico);
            }
        }

        /// <summary>
        /// Produces no printout; both the return value and htmlPage are empty strings.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Opens the document for the current row when the clicked column's lower-cased name
        /// matches one fixed name and a row is selected. Two cells of that row, read by column
        /// name, supply numeroRicetta and cfDecifrante, and the current user's CodiceFiscale goes
        /// in as the prescriber.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (form.dgvResults.Columns[columnIndex].Name.ToLower() == StringTable.StringDecoder.Decode(1972381117 ^ 1972387405) && form.dgvResults.CurrentRow != null)
            {
                try
                {
                    // The wait cursor is restored in finally, even when the download or the
                    // opening fails.
                    Cursor.Current = Cursors.WaitCursor;
                    // FormattedValue is used, so any value substituted by Grid_CellFormatting is
                    // what gets sent.
                    var numeroRicetta = form.dgvResults.CurrentRow.Cells[StringTable.StringDecoder.Decode(unchecked(-1913579393 - 2055556253) ^ 325832944)].FormattedValue.ToString();
                    var cfDecifrante = form.dgvResults.CurrentRow.Cells[StringTable.StringDecoder.Decode(unchecked(-(-166958380)) ^ 166956788)].FormattedValue.ToString();
                    var bytesDocumentoStampa = bytesDocumentoStampaCf(form.CurrentUser.CodiceFiscale, numeroRicetta, cfDecifrante);
                    // A GUID file name in the temp folder keeps successive opens from colliding;
                    // the fixed extension decides which program opens the file.
                    var tempFile = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + StringTable.StringDecoder.Decode(1743385612 >> 6 ^ 27231962);

                    // If the download returned null, WriteAllBytes throws ArgumentNullException
                    // and the catch below ends the click silently.
                    File.WriteAllBytes(tempFile, bytesDocumentoStampa);

                    // Opens the file with the program associated with its extension; the temp file
                    // stays on disk afterwards.
                    System.Diagnostics.Process.Start(tempFile);

                }
                catch (Exception)
                {

                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Downloads a document as bytes, following the same pattern as
        /// ElencoPianiTerapeuticiRanolazina: a fresh token, a JSON body, an RSA signature over
        /// SHA-256 in a header, and logging of request and response. Bytes are extracted from a
        /// nested member of the reply only when the reply text contains a marker string; otherwise
        /// the result is null.
        /// </summary>
        private byte[] bytesDocumentoStampaCf(string cfMedicoPrescrittore, string numeroRicetta, string cfDecifrante)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                       | SecurityProtocolType.Tls11
                                       | SecurityProtocolType.Tls12;

            string responseContent = string.Empty;
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            string baseUrl = (string)
                ManagerProxy
                .getInstance()
                .PropertiesManager
                .getResourceForRegion
                    (StringTable.StringDecoder.Decode(unchecked(-(-161140364)) ^ 161137466), StringTable.StringDecoder.Decode(2035174542 ^ 2035182340), "");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = StringTable.StringDecoder.Decode(-1295402605 ^ -1295409571);
            }
            var client = new RestClient(baseUrl);

            var request = new RestRequest { Method = Method.Post };
            request.AddHeader(StringTable.StringDecoder.Decode(1563656691 ^ 1563662333), 
                StringTable.StringDecoder.Decode(789254158 ^ 789250264));
            request.AddHeader(StringTable.StringDecoder.Decode(-670476427 ^ -670481749), 
                StringTable.StringDecoder.Decode(-922949875 ^ 1290735435 ^ -2079066166) + GetAccessToken());
            var body = new
            {
                cfMedicoPrescrittore = cfMedicoPrescrittore,
                codiceDPC = numeroRicetta,
                cfDecifrante = cfDecifrante
            };

            request.AddJsonBody(body);

            var path = (string)
                ManagerProxy
                .getInstance()
                .PropertiesManager
                .getResourceForRegion
                    (StringTable.StringDecoder.Decode(1096039166 ^ 1096038216), StringTable.StringDecoder.Decode(-51088162 ^ -51090676), "");
            if (string.IsNullOrEmpty(path))
            {
                path = StringTable.StringDecoder.Decode(unchecked(-847341173 - 583313857) ^ -1430654928);
            }
            var certificate =
                new X509Certificate2(
                    StringTable.StringDecoder.Decode(-1653987059 ^ -1653995219) + path, StringTable.StringDecoder.Decode(-200188827 ^ -200180661));

            // The JSON is kept in jsonCnt so that the signed text and the logged text are the same
            // string.
            var jsonCnt = JsonConvert.SerializeObject(body, Formatting.None);
            var signature = SignWithCertificate(Encoding.UTF8.GetBytes
                (jsonCnt)
                , certificate);
            request.AddHeader(StringTable.StringDecoder.Decode(unchecked(-2112601524 + -590888610) ^ 1591485420), Convert.ToBase64String(signature, Base64FormattingOptions.None));
            var response = client.Execute(request);
            var content = response.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(jsonCnt, StringTable.StringDecoder.Decode(1244546803 ^ 1244547149)
                    , StringTable.StringDecoder.Decode(840567472 ^ 840573676), StringTable.StringDecoder.Decode(-1816930743 << 5 ^ 1987758034), false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + StringTable.StringDecoder.Decode(615259211 << 2 ^ -1833926758) + response.Content, StringTable.StringDecoder.Decode(-1866504221 ^ -1866503843), 
                    StringTable.StringDecoder.Decode(-1816930743 << 5 ^ 1987764604), StringTable.StringDecoder.Decode(-347106751 ^ -347104077), false);
            }
            catch (Exception) { }
            responseContent = content;
            // This is a substring test on the raw text, not a JSON check; a reply that contains
            // the marker but is not valid JSON makes the parse below throw, and this method does
            // not catch it.
            if (responseContent != null && responseContent.Contains(StringTable.StringDecoder.Decode(-1940078821 ^ -1940085525)))
            {
                // Untyped deserialization yields Json.NET token objects, which the dynamic helpers
                // below walk by member name.
                var obj = JsonConvert.DeserializeObject(responseContent, jsonSerializerSettings);
                // Two nested member lookups; an absent member makes a later step throw.
                var outer = GetDynamicMember(obj, StringTable.StringDecoder.Decode(242701505 ^ 242700081));
                var inner = GetDynamicMember(outer, StringTable.StringDecoder.Decode(137943714 ^ 137952416));
                // Calls a static Convert method named by a string, with the overload chosen at run
                // time, and then casts the result to byte[].
                var converted = InvokeConvertMethod(StringTable.StringDecoder.Decode(unchecked(1596223600 + -1886800297) ^ -290585831), inner);
                return ConvertToBytes(converted);
            }
            return null;
        }

        /// <summary>
        /// Acts like reading target.memberName on a dynamic value: a new call site is built on
        /// every call, and the runtime binder resolves the member against the object's actual type,
        /// throwing RuntimeBinderException when it cannot.
        /// </summary>
        private static object GetDynamicMember(object target, string memberName)
        {
            var site = CallSite<Func<CallSite, object, object>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(TherapyPlanExtractor),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Acts like the dynamic call Convert.methodName(argument): the IsStaticType flag marks the
        /// first argument as the type whose static method is invoked, and the overload is chosen
        /// from the argument's run-time type.
        /// </summary>
        private static object InvokeConvertMethod(string methodName, object argument)
        {
            var site = CallSite<Func<CallSite, Type, object, object>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(TherapyPlanExtractor),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            return site.Target(site, typeof(Convert), argument);
        }

        /// <summary>
        /// Applies a dynamic conversion to byte[], like an implicit cast of a dynamic value; a
        /// value that cannot be converted throws RuntimeBinderException.
        /// </summary>
        private static byte[] ConvertToBytes(object value)
        {
            var site = CallSite<Func<CallSite, object, byte[]>>.Create(
                Microsoft.CSharp.RuntimeBinder.Binder.Convert(CSharpBinderFlags.None, typeof(byte[]), typeof(TherapyPlanExtractor)));
            return site.Target(site, value);
        }

        /// <summary>
        /// Signs data with the certificate's RSA private key. Despite its parameter name, the input
        /// is the raw message: it is hashed here with SHA-256, and SignHash then signs that digest
        /// under the algorithm identifier looked up through CryptoConfig.
        /// </summary>
        public byte[] SignWithCertificate(byte[] hash, X509Certificate2 cert)
        {
			// The cast needs the key to be an RSACryptoServiceProvider; a key of another RSA type
			// makes the cast throw InvalidCastException.
			RSACryptoServiceProvider rsaPrivate = (RSACryptoServiceProvider)cert.PrivateKey;
			if (rsaPrivate == null)
			{
				// Thrown for a certificate without a private key; ElencoPianiTerapeuticiRanolazina
				// lets it propagate, while the catch in GridCellClick absorbs it.
				throw new Exception(StringTable.StringDecoder.Decode(unchecked(1069545214 + 908612375) ^ 1978166277));
			}
			SHA256Managed managedSHA256 = new SHA256Managed();
			byte[] hashMessage = managedSHA256.ComputeHash(hash);
			// RSACryptoServiceProvider.SignHash produces a PKCS#1 v1.5 signature of the
			// precomputed digest.
			return rsaPrivate.SignHash(hashMessage, CryptoConfig.MapNameToOID(StringTable.StringDecoder.Decode(1899132466 ^ 1899122800)));
		}

        ///<summary>
        /// Retrieve type
        ///</summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            // Tells the host that this extractor works on one patient at a time, the one loaded in
            // Init.
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Nothing runs after sending, since Send does no work.
        /// </summary>
        public void PostSend(bool retValue)
        {
        }

        ///<summary>
        /// Extractor constructor
        ///</summary>
        public TherapyPlanExtractor()
        {
            // The list exists from construction on, so ExtractAndShowData can clear it before any
            // reply has arrived.
            protocols = new List<MilleExtractor.ListaProtocolli>();
            dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }
    }

}
