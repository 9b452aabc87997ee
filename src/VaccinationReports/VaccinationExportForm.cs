/*
 * Builds a grid of Covid-19 test rows for the current practitioner and posts rows still to send to
 * a remote antigen-test API. ExtractAndShowData reads either local tests (through LoadRecords,
 * plus rows for stored online entries marked for deletion) or studies fetched with
 * servizi.GetStudies when "Leggi da Online" is ticked. Both paths fill the inherited list of
 * VaccinationRow objects, which is then sorted and bound to ReportForm.source. Send runs
 * base.Send, then builds an AntigeniciInput for each selected row, using RequestAccessToken for
 * the bearer token and GetParameterValue and GetLine to read codes and dates. SetGUI must run
 * before extraction, because it creates the grid columns the rows bind to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using MilleExtractor;
using Accertamento = Beans.Accertamento;
using JsonGeneric = MilleExtractor.JsonGeneric;

namespace VaccinationReports
{
    /// <summary>
    /// A report over ReportBase. It keeps its rows in the inherited list and works through the
    /// controls exposed by ReportForm.
    /// </summary>
    internal class VaccinationExportForm : ReportBase
    {
        /// <summary>
        /// Sets process-wide HTTP settings, adds the grid columns, sets the date range to run from
        /// the first of the current month to now, and hides the vaccine-type checkboxes.
        /// </summary>
        public override void SetGUI()
        {
            // Replaces any validation callback set earlier for the whole process. A server
            // certificate is accepted only when there are no SSL policy errors. Send sets the same
            // callback again.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
            // Lets outgoing connections negotiate TLS 1.0, 1.1 or 1.2. This holds for every later
            // request in the process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ReportForm.chkOnlyOnline.Text = "Leggi da Online";

            // Each column binds by DataPropertyName to a VaccinationRow property, and the order of
            // the Add calls fixes the display order. The two image columns have an empty header
            // name.
            System.Windows.Forms.DataGridViewColumn cl1 = new System.Windows.Forms.DataGridViewImageColumn();
            cl1.DataPropertyName = "StatoImg";
            cl1.Name = "";
            cl1.Width = 50;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            cl1.DataPropertyName = "Data";
            cl1.Name = "Data";
            cl1.Width = 70;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewLinkColumn();
            cl1.DataPropertyName = "Nome";
            cl1.Name = "Nome";
            cl1.Width = 160;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            cl1.DataPropertyName = "CodiceFiscale";
            cl1.Name = "CodiceFiscale";
            cl1.Width = 120;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            cl1.DataPropertyName = "Telefono";
            cl1.Name = "Telefono";
            cl1.Width = 120;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            cl1.DataPropertyName = "Risultato";
            cl1.Name = "Risultato";
            cl1.Width = 120;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            // The row's Id property is shown under the header "Identificativo".
            cl1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            cl1.DataPropertyName = "Id";
            cl1.Name = "Identificativo";
            cl1.Width = 70;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewLinkColumn();
            cl1.DataPropertyName = "IdSecondario";
            cl1.Name = "Id Online";
            cl1.Width = 130;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewLinkColumn();
            cl1.DataPropertyName = "StatoDescrizione";
            cl1.Name = "Stato";
            cl1.Width = 130;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            cl1 = new System.Windows.Forms.DataGridViewImageColumn();
            cl1.DataPropertyName = "pdf";
            cl1.Name = "";
            cl1.Width = 50;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            // The Invia checkbox edits DaInviare. Send only considers rows whose DaInviare is
            // true.
            cl1 = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            cl1.DataPropertyName = "DaInviare";
            cl1.Name = "Invia";
            cl1.Width = 70;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            // Errore text is drawn in red, so rows with a message stand out.
            cl1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            cl1.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            cl1.DataPropertyName = "Errore";
            cl1.Name = "Errore";
            cl1.Width = 300;
            ReportForm.dgvExtractedData.Columns.Add(cl1);

            // For example, run on the 17th, the range goes from midnight on the 1st of that month
            // to the current time.
            ReportForm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            ReportForm.dpDataA.Value = DateTime.Now;
            ReportForm.Text = "Studies for Covid-19";

            ReportForm.chkInfluenza.Visible = false;
            ReportForm.chkPneumo.Visible = false;
            ReportForm.chkCovid.Visible = false;
            ReportForm.chkZoster.Visible = false;
            ReportForm.lblVaccino.Visible = false;
        }

        /// <summary>
        /// dataDa and dataA are read through .Value on both paths, so neither may be null.
        /// </summary>
        public override void ExtractAndShowData(DateTime? dataDa, DateTime? dataA, bool ExtractSingle = true)
        {
            // Local path: tests come from the practice database, and deletion rows are added
            // afterwards.
            if (ReportForm.chkOnlyOnline.Checked == false)
            {
                // Time of day is dropped, so 15:30 on a given day becomes midnight of that day
                // before LoadData gets it.
                DateTime dda = new DateTime(dataDa.Value.Year, dataDa.Value.Month, dataDa.Value.Day);
                DateTime ddA = new DateTime(dataA.Value.Year, dataA.Value.Month, dataA.Value.Day);

                dataExtractor = new ExtractionRequest();
                dataExtractor.LoadData(ReportForm.idPatient, practitioner, dda, ddA);

                // LoadRecords clears the list, so it must run before the deletion rows below are
                // appended.
                LoadRecords(dataExtractor);

                //Aggiunto 16/12/2020
                //Per le righe cancellate in database devo cancellare da online se già non è stato fatto
                using (var mw = new MilleBridge.MilleDbStorage(ReportForm._connectionParams))
                {
                    var factory = mw.ProviderFactory;
                    using (var conn = ReportForm.CreateConnection(factory, ReportForm._connectionParams))
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            // Selects this practitioner's patients whose latest request (the one
                            // with the highest DATACARICO for that IDUnive) has a result equal to
                            // a value stored under COVID-19_RISULTATO_POSITIVO. The patient must
                            // also have an EXA_PROTOCOLLI entry with non-null Eta and a non-empty
                            // IDPaziente. Single quotes in the practitioner id are doubled.
                            cmd.CommandText = @"select IDUnive, risultato from EXA_RICHIESTE a
                                where IDMedico='" + practitioner.IdMw.IdStr?.Replace("'", "''") + @"' and
                                risultato in(select valore from PARAMETRIGEN where UPPER(PARAMETRO)='COVID-19_RISULTATO_POSITIVO')
                                AND IDUnive in(select IDAna from EXA_PROTOCOLLI where Eta is not null)
                                AND IDPaziente<>'' and
                                DATACARICO=(SELECT MAX(DATACARICO) from EXA_RICHIESTE b where a.IDUNIVE = b.idunive)";
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // Loads the stored online references for the patient and keeps
                                    // only the entries flagged ToBeDeleted.
                                    var jvmGetById = GetJsonReference(rdr[0].ToString());
                                    var jsonElements = jvmGetById.Data.FindAll(d => d.ToBeDeleted);
                                    foreach (var jsonGeneric in jsonElements)
                                    {
                                        // An entry whose error text contains "400 (Bad Request)"
                                        // gets no row at all.
                                        if (jsonGeneric?.Error != null && jsonGeneric?.Error?.Contains("400 (Bad Request)") == true)
                                            continue;
                                        string paz = rdr[0].ToString();
                                        // With no patient selected (null or empty id), every
                                        // patient returned by the query is shown; otherwise only
                                        // the selected one is.
                                        if (string.IsNullOrEmpty(ReportForm.idPatient?.IdStr) || ReportForm.idPatient.IdStr == paz)
                                        {
                                            var pp = ReportForm.GetPatientAdapter().GetPatientFromId(paz);
                                            // Deletion rows have an empty date, are ticked for
                                            // sending, and take the phone number from the entry's
                                            // CustomData.
                                            var element = new VaccinationRow()
                                            {
                                                StatoImg = ReportForm.imageList1.Images[3],
                                                Data = "",
                                                Telefono = ReportBase.GetNumbers(jsonGeneric.CustomData),
                                                Nome = pp.Cognome + " " + pp.Nome,
                                                CodiceFiscale = pp.CodiceFiscale,
                                                Risultato = jsonGeneric.CheckData,
                                                Id = jsonGeneric.Id,
                                                pdf = ReportForm.imageList1.Images[0x10],
                                                StatoDescrizione = "Da Eliminare",
                                                DaInviare = true
                                            };

                                            element.SetElimina(ReportForm.imageList1.Images[0xe]);
                                            element.SetInErrore(false);
                                            element.Errore = jsonGeneric.Error;
                                            element.Stato = enStati.Da_eliminare;
                                            element.Paziente = pp;
                                            list.Add(element);

                                            // For an error starting with "410", a note is appended
                                            // and the patient's rapid-test list is updated with no
                                            // test object.
                                            if (jsonGeneric?.Error != null && jsonGeneric?.Error?.StartsWith("410") == true)
                                            {
                                                element.Errore = element.Errore + " L'elemento non esiste gia in Poliba";
                                                AggiornaListaTestRapidiPaziente(element, null);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Resets the binding source and the list the same way LoadRecords does, so earlier
                // rows never mix with online ones.
                ReportForm.source.Clear();
                ReportForm.source.ResumeBinding();
                list.Clear();
                ReportForm.dgvExtractedData.DataSource = ReportForm.source;

                // The dates are sent as yyyy-MM-dd, and the practitioner's CodiceFiscale is passed
                // twice. The cast sits outside the per-item try, so a result of another type
                // throws out of this method.
                foreach (var lItem in (List<Dictionary<string, string>>)servizi.GetStudies(dataDa.Value.ToString("yyyy-MM-dd"), dataA.Value.ToString("yyyy-MM-dd"), practitioner.CodiceFiscale, practitioner.CodiceFiscale))
                {
                    // A missing dictionary key throws KeyNotFoundException here, and that study is
                    // skipped without any message.
                    try
                    {
                        // Pumps pending window messages so the form stays responsive while a long
                        // result set is processed.
                        System.Windows.Forms.Application.DoEvents();
                        bool salvato = false;
                        // Online rows start in state Inviato and are not ticked. They carry no
                        // test object and no patient, and Id comes from OrderRegionProvince.
                        var element = new VaccinationRow()
                        {
                            StatoImg = ReportForm.imageList1.Images[1],
                            Data = lItem["AccessionedTimeframeStart"],
                            Nome = lItem["PatientLastName"].Trim() + " " + lItem["PatientFirstName"].Trim(),
                            CodiceFiscale = lItem["FiscalCode"],
                            Telefono = ReportBase.GetNumbers(lItem["ForwardingPhone"]),
                            Risultato = lItem["CovidResult"],
                            Id = lItem["OrderRegionProvince"],
                            pdf = ReportForm.imageList1.Images[0x10],
                            StatoDescrizione = "",
                            DaInviare = false
                        };

                        element.SetElimina(ReportForm.imageList1.Images[0xe]);
                        // salvato is false at this point, so online rows start out not in error.
                        element.SetInErrore(salvato);
                        element.Errore = "";
                        element.Stato = enStati.Inviato;
                        element.SetObject(null);
                        element.Paziente = null;
                        list.Add(element);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // Sorted by GetInErrore descending, then rows to send first, then by name. The sort
            // builds a new list, so the binding source must be pointed at it afterwards.
            list = list.OrderByDescending(ord => ord.GetInErrore()).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();
            ReportForm.source.DataSource = list;

            // Send and print stay disabled when no row was found, and the label shows the row
            // count.
            ReportForm.btnSend.Enabled = list.Count > 0;
            ReportForm.lblTotali.Text = "Totali: " + list.Count().ToString();
            ReportForm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// Resets the grid and list, then makes one row per local test. Only
        /// List&lt;Accertamento&gt; items from GetData are used, and only tests with a non-empty
        /// CodiceMwRisultatoFuoriNorma become rows.
        /// </summary>
        internal override void LoadRecords(RecordSource source)
        {
            int i = 0;

            ReportForm.source.Clear();
            ReportForm.source.ResumeBinding();
            list.Clear();
            ReportForm.dgvExtractedData.DataSource = ReportForm.source;

            foreach (var res in source.GetData())
            {
                if (res is List<Beans.Accertamento>)
                {
                    var accertamenti = res as List<Beans.Accertamento>;
                    if (accertamenti != null)
                    {
                        foreach (var acc in accertamenti)
                        {
                            if (!string.IsNullOrEmpty(acc.CodiceMwRisultatoFuoriNorma))
                            {
                                Beans.IPaziente pp = null;
                                try
                                {
                                    // tCtrl stays false, so each row built here starts out not in
                                    // error.
                                    var tCtrl = false;

                                    // i is reset to 0 for each test and is the image index used
                                    // for rows still to send.
                                    i = 0;

                                    // A patient that is not found gives a null pp; the exception
                                    // this raises below is caught, and the test is reported in a
                                    // message box.
                                    pp = ReportForm.GetPatientAdapter().GetPatientFromId(acc.IdPazienteMw.IdStr);

                                    var jvmja = GetJsonReference(acc.IdPazienteMw.IdStr);
                                    // Takes the last stored online entry whose MwId equals this
                                    // test's id. If there is none, jnn is null.
                                    var jnn = jvmja?.Data?.LastOrDefault(d => d.MwId == acc.Id);

                                    // State is Da_inviare when there is no online Id and Inviato
                                    // otherwise, so here it is never Da_aggiornare.
                                    var stL = string.IsNullOrEmpty(jnn?.Id) ? enStati.Da_inviare : enStati.Inviato;
                                    // Risultato is "Positivo" only for code "3"; any other code
                                    // gives "Negativo". DataRegistrazione must have a value. Sent
                                    // rows take the phone from the online CustomData, the others
                                    // from the patient record. DaInviare traces as follows: with
                                    // no entry, true; with Id and IdCustom and not deleted, false;
                                    // with Id but empty IdCustom and Deleted false, true; with
                                    // Deleted true, false.
                                    var element = new VaccinationRow()
                                    {
                                        StatoImg = stL == enStati.Da_inviare ? ReportForm.imageList1.Images[i] : ReportForm.imageList1.Images[1],
                                        Data = acc.DataRegistrazione.Value.ToString("dd/MM/yyyy"),
                                        Nome = pp.Cognome.Trim() + " - " + pp.Nome.Trim(),
                                        CodiceFiscale = pp.CodiceFiscale,
                                        Telefono = stL == enStati.Inviato ? ReportBase.GetNumbers(jnn?.CustomData) : ReportBase.GetNumbers(pp.Telefono),
                                        Risultato = acc.CodiceMwRisultatoFuoriNorma == "3" ? "Positivo" : "Negativo",
                                        Id = jnn?.Id,
                                        IdSecondario = jnn?.IdCustom,
                                        pdf = string.IsNullOrEmpty(jnn?.Id) ? ReportForm.imageList1.Images[0x10] : ReportForm.imageList1.Images[12],
                                        StatoDescrizione = stL.ToString(),
                                        DaInviare = (string.IsNullOrEmpty(jnn?.Id) || string.IsNullOrEmpty(jnn?.IdCustom) || stL == enStati.Da_aggiornare) && (jnn?.Deleted == false || jnn == null)
                                    };

                                    element.SetElimina(ReportForm.imageList1.Images[0xe]);
                                    element.SetInErrore(tCtrl);
                                    // The stored error is shown only when IdCustom is empty or
                                    // equals that one fixed value; otherwise Errore is blank.
                                    element.Errore = string.IsNullOrEmpty(jnn?.IdCustom) || jnn?.IdCustom == "13451234" ? jnn?.Error : "";
                                    element.Stato = stL;
                                    // Send later reads this object back with GetObject and casts
                                    // it to Accertamento.
                                    element.SetObject(acc);
                                    element.Paziente = pp;
                                    list.Add(element);
                                }
                                catch (Exception ex)
                                {
                                    // One failing test shows a message with its id and its patient
                                    // id, and the loop goes on with the next test.
                                    MessageBox.Show("Accertamento " + acc.Id + " (paziente " + acc.IdPazienteMw?.IdStr + "): " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
        }


        public VaccinationExportForm(string name) : base(name)
        { }

        /// <summary>
        /// Returns false when base.Send fails or any post below throws; otherwise it returns the
        /// result of base.Send.
        /// </summary>
        public override bool Send()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The base send runs first, and its result is kept as the starting value of Res.
            var Res = base.Send();

            var AllRep = new MilleBridge.Adapter.AllegatiAdapter(ReportForm._connectionParams);

            // Only rows in state Inviato that are ticked, and among them only those with an empty
            // IdSecondario, are posted.
            foreach (var o in list.FindAll(l => (l.Stato == enStati.Inviato && l.DaInviare)))
            {
                if (string.IsNullOrEmpty(o.IdSecondario))
                {
                    // The row must carry the Accertamento stored by LoadRecords through SetObject.
                    var o1 = (Beans.Accertamento)o.GetObject();

                    try
                    {
                        string vn = o1.ValoreNormale;
                        string c = string.Empty;
                        string t = string.Empty;
                        string dd = string.Empty;
                        if (!string.IsNullOrEmpty(vn))
                        {
                            // ValoreNormale is read as two lines. Line 1 gives the code before its
                            // first "-". Line 2 gives the text before its first "-" and the date
                            // after it. For example, "10/30-20201216" gives t = "10/30" and dd =
                            // "20201216". A missing line, or one without "-", leaves its part
                            // empty, to take the default below.
                            string line = GetLine(vn, 1);
                            c = line.IndexOf("-") >= 0 ? line.Substring(0, line.IndexOf("-")) : "";
                            string lss = GetLine(vn, 2);
                            t = lss.IndexOf("-") >= 0 ? lss.Substring(0, lss.IndexOf("-")) : "";
                            dd = lss?.Substring(lss.IndexOf("-") + 1);
                        }
                        // Defaults: the code becomes "IgM", the text becomes the row's date, and
                        // the date becomes the registration date as yyyyMMdd, for example 5 March
                        // 2021 giving "20210305".
                        if (string.IsNullOrEmpty(c))
                            c = "IgM";
                        if (string.IsNullOrEmpty(t))
                            t = o.Data;
                        if (string.IsNullOrEmpty(dd))
                            dd = o1.DataRegistrazione.Value.ToString("yyyyMMdd");

                        // A test with no attachments for this patient is not posted; its row is
                        // set to Eliminato instead.
                        var al = AllRep.GetAllegatiByIDAccertamento(o.Paziente.IdMw.IdStr, o1.Id);
                        var msg = string.Empty;

                        if (al.Count > 0)
                        {
                            if (c == "-")
                            {
                                o.IdSecondario = "Da Eliminare";
                                o.SetInErrore(false);
                                o.Errore = "Risultati non trovati";
                            }
                            else
                            {
                                msg = "";
                                // A new token is requested for every posted row. When the token
                                // request fails, RequestAccessToken returns an empty string or
                                // null.
                                var Api = new IO.Swagger.Api.ControllerAntigenicoApi(
                                    new IO.Swagger.Client.Configuration
                                    {
                                        AccessToken = RequestAccessToken()
                                    }
                                );
                                // The ASL enum comes from the last character of the practitioner's
                                // CodiceAsl: a code ending in "3" gives enum value 3, and a
                                // non-digit throws FormatException. Slashes in t become dashes, so
                                // "10/30" becomes "10-30". "Negativo" maps to Item1 and every
                                // other result to Item2. The last argument is the PARAMETRIGEN
                                // value named by c, converted to int; a missing parameter yields
                                // "" and that conversion throws. Any of these exceptions is caught
                                // below.
                                var b = new IO.Swagger.Model.AntigeniciInput(
                                         (IO.Swagger.Model.AntigeniciInput.AslOperatoreEnum)Convert.ToInt32(((Beans.IPdsUser)practitioner).CodiceAsl.Substring(((Beans.IPdsUser)practitioner).CodiceAsl.Length - 1)),
                                         null,
                                         o.Paziente.CodiceFiscale,
                                         ((Beans.IPdsUser)practitioner).CodiceFiscale,
                                         null,
                                         o.Data,
                                         t.Replace("/", "-"),
                                         null,
                                         null,
                                         ((Beans.IPdsUser)practitioner).CodiceFiscale,
                                         null,
                                         null,
                                         o.Id,
                                         dd,
                                         o1.DataRegistrazione.Value.ToShortTimeString(),
                                         msg,
                                         o.Id,
                                         o.Risultato == "Negativo" ? IO.Swagger.Model.AntigeniciInput.RisultatoEnum.Item1 : IO.Swagger.Model.AntigeniciInput.RisultatoEnum.Item2,
                                         null,
                                         null,
                                         null,
                                         IO.Swagger.Model.AntigeniciInput.SoggettoOperatoreEnum.Medicopressostudio,
                                         o.Telefono,
                                         Convert.ToInt32(GetParameterValue(c))
                                    );

                                // The response Message is stored as IdSecondario, which keeps the
                                // row out of later sends in this loop's filter.
                                var Result = Api.SendAntigeniciUsingPOST(b);
                                o.IdSecondario = Result.Message;
                                o.SetInErrore(false);
                                o.Errore = "";
                            }
                        }
                        else
                        {
                            o.Stato = MilleExtractor.enStati.Eliminato;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the row shows the error images. A "400 (Bad Request)" message
                        // is reported as an existing record and anything else as a send error, and
                        // the whole Send returns false.
                        o.pdf = ReportForm.imageList1.Images[0x10];
                        o.StatoImg = ReportForm.imageList1.Images[2];
                        if (ex.Message.Contains("400 (Bad Request)"))
                        { o.Errore = "Record già esistente"; }
                        else
                        { o.Errore = "Errore Nell'invio"; }
                        o.SetInErrore(true);
                        Res = false;
                    }

                    // Runs for every processed row, whether the post succeeded, failed or was
                    // skipped for missing attachments.
                    AggiornaListaTestRapidiPaziente(o, o1);
                }
            }

            return Res;
        }


        /// <summary>
        /// Returns VALORE of the first PARAMETRIGEN row whose PARAMETRO matches exactly, or "" when
        /// none does. Quotes are doubled, and a null parameter becomes an empty string in the
        /// query. Database errors are rethrown unchanged.
        /// </summary>
        private string GetParameterValue(string parameter)
        {
            try
            {
                using (var mw = new MilleBridge.MilleDbStorage(ReportForm._connectionParams))
                {
                    var factory = mw.ProviderFactory;
                    using (var conn = ReportForm.CreateConnection(factory, ReportForm._connectionParams))
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT VALORE from PARAMETRIGEN WHERE PARAMETRO='" + parameter?.Replace("'", "''") + "'";
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // Returning from inside the loop still disposes the reader,
                                    // command, connection and storage through their using blocks.
                                    return rdr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return "";
        }


        /// <summary>
        /// estraggo il valore
        /// </summary>
        /// <param name="text">Il testo da cercare</param>
        /// <param name="lineNumber">numero di riga</param>
        /// <returns></returns>
        public static string GetLine(string text, int lineNumber)
        {
            // Line numbers are 1-based: GetLine("a\nb", 2) returns "b". Zero, a negative number,
            // or one past the last line returns "". ReadLine splits on \r\n, \n or \r. A null text
            // makes StringReader throw ArgumentNullException.
            var currentLineNumber = 0;
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    currentLineNumber++;
                    if (lineNumber.Equals(currentLineNumber))
                    {
                        return line;
                    }
                }
            }
            return "";
        }


        /// <summary>
        /// Posts a form-encoded login and returns the access_token field of the JSON reply. An
        /// empty token gives null, and any failure while parsing the reply gives "".
        /// </summary>
        private string RequestAccessToken()
        {
            // The endpoint comes from the regional properties, and the built-in address is used
            // only when that value is empty.
            string url = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("CediTrasferimentoRestUrl", "URLDiTest", "");
            if (string.IsNullOrEmpty(url))
            {
                url = "https://ws.labservice.example/apilab";
            }

            string Bo = $"CLINICADEMO";

            // The configured values replace the built-in defaults only when they are non-empty.
            string MF = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("CassettiercomankeyUser", "PstLdtrgtUserName", "");
            if (!string.IsNullOrEmpty(MF))
            {
                Bo = MF;
            }
            string User = "rest";
            string EI = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("CassettiercomankeyUser", "PstLdtrgtUserTemporaryPwd", "");
            if (!string.IsNullOrEmpty(EI))
            {
                User = EI;
            }

            var client = new RestSharp.RestClient(url);
            var request = new RestSharp.RestRequest();

            // The parameters are sent as form fields, with the third argument set so that
            // RestSharp URL-encodes each value.
            request.Method = RestSharp.Method.Post;
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded; charset=UTF-8");
            request.AddHeader("PC", "sdsdsdsd");
            request.AddParameter("accessphisicaladdress", Bo, true);
            request.AddParameter("username", User, true);
            request.AddParameter("azure_user", "YOUR_AZURE_USER", true);

            // Execute reports HTTP and network failures in the response rather than throwing, so a
            // failed call shows up as missing or non-JSON Content below.
            var Result2 = client.Execute(request);

            string gho = Result2.Content;
            try
            {
                // The debug log records fixed placeholder text, not the real request or the token.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "45", $@"client_id=YOUR_CLIENT_ID&grant_type=password&username=YOUR_USERNAME&password=***&", "POST", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse("***", "200", "OK", $@"Accesstoken", false);

                // Content that is null or not JSON, or a reply without an access_token key, throws
                // here; the exception is swallowed and the method returns "".
                var Token = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(gho)["access_token"].ToString();
                return Token.Length > 0 ? Token : null;
            }
            catch (Exception ex)
            {
            }

            return "";
        }
    }
}
