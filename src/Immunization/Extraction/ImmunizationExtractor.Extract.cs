/*
 * Fills the immunization grid from one of two sources, chosen by the chkEstrai checkbox, then
 * sorts the rows and updates the send button, the print button and the totals label. When the box
 * is clear, a VaccinationExtractor2 search over the date range feeds PopulateViews, which builds
 * one row per Vaccino and matches it against JSON held in a patient attachment. Entries from
 * attachments of the queried document type that were created within the range are then added as
 * rows to delete. When the box is checked, the rows come from an export result read through
 * dynamicContext. Both paths clear and refill the shared immunizations list, which bindingSource
 * then shows.
 */
using Beans;
using Eu.Dedalus.MilleCommons.Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor;
using Newtonsoft.Json;
using PatientSearchContracts;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using VaccinationExtraction;

namespace Immunization.Extraction
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Both dates must have values when chkEstrai is clear, because .Value on an empty nullable
        /// throws; retriveData is not read by this method.
        /// </summary>
        public void ExtractAndShowData(DateTime? dtfrom, DateTime? dtTo, bool retriveData = true)
        {
            if (! this.extractorForm.chkEstrai.Checked)
            {
                // Only the calendar day is kept, so a range from 5 March 14:30 to 7 March 09:00
                // becomes 5 March 00:00 to 7 March 00:00 before the search and the filter that
                // follows.
                DateTime dalData = new DateTime(dtfrom.Value.Year, dtfrom.Value.Month, dtfrom.Value.Day);
                DateTime alData = new DateTime(dtTo.Value.Year, dtTo.Value.Month, dtTo.Value.Day);
                extractorData = new VaccinationExtractor2();
                extractorData.SearchPatients(this.extractorForm.patientId, currentUser, dalData, alData);
                // PopulateViews clears the grid and the list first, so the delete rows added below
                // come after the search rows.
                PopulateViews(extractorData);

                using (var storage = new MilleDbStorage(this.extractorForm.connectionString))
                {
                    var dbp = storage.ProviderFactory;
                    using (System.Data.Common.DbConnection conn = this.extractorForm.CreateConnection(dbp, this.extractorForm.connectionString))
                    {
                        using (System.Data.Common.DbCommand dCmd = conn.CreateCommand())
                        {
                            // The reader is used only for the idpaziente column, rdr[0], which is
                            // passed on to GetAllegatoByID for each matching attachment record.
                            dCmd.CommandText = "Select idpaziente,idallegato, allegato[3] AS Testo from allegati_paziente where (idtipodoc = '1.2.380.1.1008.1.999.2.2' AND idpaziente=@idpaziente)";
                            DbParameter idParam = dCmd.CreateParameter();
                            idParam.ParameterName = "@idpaziente";
                            // The parameter is bound to the current user's id, not to the form's
                            // patientId; a null IdStr is sent as DBNull.
                            idParam.Value = (object)currentUser.IdMw.IdStr ?? DBNull.Value;
                            dCmd.Parameters.Add(idParam);
                            using (System.Data.Common.DbDataReader rdr = dCmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                   
                                    JsonReference reference=null;
                                    var allegatoConsenso = new MilleBridge.Adapter.AllegatiAdapter(this.extractorForm.connectionString).GetAllegatoByID(rdr[0].ToString() , "document_type", 0, Beans.TipoAllegato.Testo);
                                    if (allegatoConsenso != null)
                                    {
                                        // The Error handler marks every deserialization error as
                                        // handled, so malformed JSON gives a partial object or
                                        // null instead of an exception.
                                        reference=JsonConvert.DeserializeObject<JsonReference>(allegatoConsenso.Testo, new JsonSerializerSettings
                                        {
                                            Error = (sender, errorArgs) =>
                                            {
                                                errorArgs.ErrorContext.Handled = true;
                                            }
                                        });
                                    }
                                    // Records with no attachment, unreadable JSON or no Data list
                                    // are skipped.
                                    if (reference?.Data == null)
                                        continue;
                                    // The filter compares dates only and includes both ends, so an
                                    // entry created at 23:59 on the last day is still kept.
                                    foreach (JsonImmunization ti in reference.Data.FindAll(x =>x.CreatedOn.Date>=dalData.Date && x.CreatedOn.Date<=alData.Date ))
                                    {
                                        // The patient is read again for each matching entry; all
                                        // entries from one record use the same id.
                                        var paz = this.extractorForm.GetPatientProvider().GetPatientFromId(rdr[0].ToString());
                                        // These rows are marked for deletion: DaInviare is true,
                                        // StatoVaccino is Da_eliminare, and DataVaccino holds
                                        // today's date rather than a date from the entry.
                                        immunizations.Add(new ImmunizationView
                                        {
                                            StatoImg = this.extractorForm.imageList1.Images[3],
                                            DataVaccino = DateTime.Now.ToShortDateString(),
                                            Dettaglio = null,
                                            Nome = paz.Cognome + " " + paz.Nome,
                                            CodiceFiscale = paz.CodiceFiscale,
                                            NomeVaccino = ti.ImmuDescription,
                                            Id = ti.ImmunizationId,
                                            Stato = "Cancellato",
                                            DaInviare = true,
                                            Elimina = this.extractorForm.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = enStati.Da_eliminare,
                                            Paziente=paz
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
                // The same reset PopulateViews performs: empty the binding source, resume binding
                // in case it was suspended, clear the list and reattach the grid.
                extractorForm.bindingSource.Clear();
                extractorForm.bindingSource.ResumeBinding();
                immunizations.Clear();
                extractorForm.dgvImmunizations.DataSource = extractorForm.bindingSource;
                var pazData = extractorForm.GetPatientProvider().GetPatientFromId(extractorForm.patientId.IdStr);
                // The result is dynamic, so the IsNullOrEmpty check below is bound at run time and
                // expects a string.
                dynamic rslt = dynamicContext.RetrieveExportCalsavioResult(pazData.CodiceFiscale, currentUser.CodiceFiscale, currentUser.CodiceFiscale, "");

                if (!string.IsNullOrEmpty(rslt))
                {
                    DatiVaccinaliExportCalsavio esportazione = JsonConvert.DeserializeObject<DatiVaccinaliExportCalsavio>(rslt, new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
                    // The foreach sits outside the per-row try, so a failure while enumerating
                    // DatiVaccinali is not caught here.
                    foreach (DatiVaccinaliCalsavio v in esportazione.DatiVaccinali)
                    {
                        // An exception while building one row drops only that row. For example, an
                        // empty Vaccinazioni list throws on index 0, while a null list just gives
                        // an empty description through ?. and string concatenation.
                        try
                        {
                            // Lets the form process pending window messages between rows during a
                            // long loop.
                            Application.DoEvents();
                            bool inErrore = false;
                            immunizations.Add(new ImmunizationView
                            {
                                StatoImg = this.extractorForm.imageList1.Images[1],
                                DataVaccino = v.DataEffettuazione,
                                Dettaglio = this.extractorForm.imageList1.Images[4],
                                Nome = pazData.Cognome + " " + pazData.Nome,
                                CodiceFiscale = pazData.CodiceFiscale,
                                NomeVaccino = v.Vaccinazioni?[0]?.DescrizioneVaccinazione + " - " + v.DescrizioneNomeCommerciale + " - Lotto " + v.CodiceLotto,
                                Dato = "",
                                Id = v.IdAssociazione,
                                Stato="Pushato",
                                DaInviare = false,
                                Elimina = this.extractorForm.imageList1.Images[14],
                                InErrore = inErrore
                            });
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            // A bool sorts false before true, so the descending keys put rows in error first, then
            // Da_aggiornare rows, then rows to send. DataVaccino is a string and sorts as text, so
            // "10/01/2024" comes before "02/03/2024".
            immunizations = immunizations.OrderByDescending(x => x.InErrore).ThenByDescending(x => x.StatoVaccino == enStati.Da_aggiornare)
                                 .ThenByDescending(x => x.DaInviare)
                                 .ThenBy(x => x.CodiceFiscale)
                                 .ThenBy(x => x.DataVaccino)
                                 .ToList();
            // The sort builds a new list, so the binding source must be pointed at it again.
            extractorForm.bindingSource.DataSource = immunizations;
            extractorForm.btnSend.Enabled = immunizations.Count > 0;
            // The three figures are the total row count, the rows whose StatoVaccino is not
            // Sucesso, and the rows marked Da_eliminare.
            extractorForm.lblTotali.Text = string.Format("Vaccini da inviare: {0}. Di cui inviabili: {1} di cui i cancellati: {2}", immunizations.Count().ToString(), immunizations.Count(x => x.StatoVaccino != enStati.Sucesso), immunizations.Count(x => x.StatoVaccino == enStati.Da_eliminare));
            extractorForm.btnStampa.Enabled = immunizations.Count > 0;
        }

        /// <summary>
        /// Builds one row per Vaccino found in the search results. Items that are not
        /// List&lt;Vaccino&gt; are ignored, and a vaccine whose processing throws gets a row in error.
        /// </summary>
        private void PopulateViews(IPatientSearchService jvp)
        {
            int cnt = 0;
            extractorForm.bindingSource.Clear();
            extractorForm.bindingSource.ResumeBinding();
            immunizations.Clear();
            extractorForm.dgvImmunizations.DataSource = extractorForm.bindingSource;
            foreach (var v in jvp.GetPatientsAsObjects())
            {
                // Other items from GetPatientsAsObjects are skipped without a row.
                if (v is List<Vaccino>)
                {
                    foreach (var vac in (List<Vaccino>)v)
                    {
                        try
                        {
                            int i;
                            bool valError = false;
                            i = 0;
                            // Any exception from here to the end of the row, such as a null
                            // DataEsecuzione, is handled by the outer catch, which adds an error
                            // row.
                            var paz = extractorForm.GetPatientProvider().GetPatientFromId(vac.IdPazienteMw.IdStr);
                            string lastSentDose = string.Empty;
                            // The returned code is read by position: the dose after the first
                            // character and, when long enough, a second dose starting at the fifth
                            // character.
                            lastSentDose = GetVaccineCode(vac);

                            string lastSt = string.Empty, penSt = string.Empty;
                            // A failing lookup leaves lastSt or penSt as it was, so the row is
                            // still built with an empty part in Dato.
                            try
                            {
                                if (lastSentDose.Length >= 2)
                                {
                                    // Takes up to three characters after the first and trims
                                    // trailing spaces: "A12B34" gives "12B", and "A1" gives "1".
                                    string lastDose = lastSentDose.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    lastSt = LookupDescription(vac.CodiceVaccino, lastDose);
                                }
                                if (lastSentDose.Length >= 5)
                                {
                                    // Same rule from the fifth character onward: "A12B34" gives
                                    // "34", padded to "34 " and trimmed back.
                                    string penDose = lastSentDose.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    penSt = LookupDescription(vac.CodiceVaccino, penDose);
                                }
                            }
                            catch (Exception)
                            {
                            }

                            // The attachment is looked up by the patient read for this vaccine,
                            // and its JSON is parsed with every error marked as handled, as in
                            // ExtractAndShowData.
                            var allegatoConsenso = new MilleBridge.Adapter.AllegatiAdapter(this.extractorForm.connectionString).GetAllegatoByID(paz.IdMw.IdStr, "document_type", 0, Beans.TipoAllegato.Testo);
                            JsonReference reference = null;
                            if (allegatoConsenso != null)
                            {
                                reference = JsonConvert.DeserializeObject<JsonReference>(allegatoConsenso.Testo, new JsonSerializerSettings
                                {
                                    Error = (sender, errorArgs) =>
                                    {
                                        errorArgs.ErrorContext.Handled = true;
                                    }
                                });
                            }
                            
                            // Picks the last attachment entry whose description starts with the
                            // vaccine name and whose VaccineId equals a hash of the user's
                            // IdentificativoSanitario and the vaccine's date in yyyy-MM-dd, lot
                            // and code. A null ImmuDescription or Nome throws, and the outer catch
                            // handles it.
                            var lastId = reference?.Data?.LastOrDefault(x => x.ImmuDescription.StartsWith(vac.Nome) && GenerateVaccineHash(currentUser.IdentificativoSanitario, new DatiVaccinali
                            {
                                 DataEffettuazione = vac.DataEsecuzione.Value.ToString("yyyy-MM-dd"),
                                CodiceLotto=vac.Lotto,
                                Vaccinazioni= new List<Vaccinazioni>{new Vaccinazioni  {
                                    CodiceVaccinazione = vac.CodiceVaccino,
                                    DataEffettuazione = vac.DataEsecuzione.Value.ToString("yyyy-MM-dd"),
                                    CodiceLotto=vac.Lotto,
}}
                                }) == x.VaccineId);

                            // Either an ImmunizationId on the matched entry or an IdEsterno on the
                            // vaccine counts as already known, which gives Da_aggiornare;
                            // otherwise the state is Mancante.
                            bool hasId = !string.IsNullOrEmpty(lastId?.ImmunizationId) || !string.IsNullOrEmpty(vac.IdEsterno);
                            var _stato = hasId ? enStati.Da_aggiornare : enStati.Mancante;
                            bool esiste = !(hasId && _stato != enStati.Da_aggiornare);

                            // The error text comes from the matched attachment entry and is null
                            // when nothing matched.
                            string error = lastId?.Error;
                            var statozzo = _stato.ToString();
                            if (esiste == false)
                            {
                                valError = false;
                                error = string.Empty;
                            }
                            // Dato joins the second and first dose descriptions, so "X" and "Y"
                            // give "Y - X", and Id takes IdEsterno even when the match came from
                            // the attachment.
                            immunizations.Add(new ImmunizationView
                            {
                                StatoImg = _stato == enStati.Mancante ?  this.extractorForm.imageList1.Images[i] :this. extractorForm.imageList1.Images[1],
                                DataVaccino = vac.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = this.extractorForm.imageList1.Images[4],
                                Nome = paz.Cognome + " " + paz.Nome,
                                CodiceFiscale = paz.CodiceFiscale,
                                NomeVaccino = vac.Nome +" - " +vac.Descrizione + " - Lotto " + vac.Lotto,
                                Dato = penSt + " - " + lastSt,
                                Id = vac.IdEsterno,
                                Stato = statozzo,
                                DaInviare = esiste,
                                Elimina = this.extractorForm.imageList1.Images[14],
                                InErrore = valError,
                                Errore = error,
                                StatoVaccino = _stato,
                                Vaccino = vac,
                                Paziente =paz
                            });
                            cnt++;
                        }
                        catch (Exception ex)
                        {
                            // A vaccine that cannot be read is still shown, in error, rather than
                            // left out of the grid without a word.
                            immunizations.Add(new ImmunizationView
                            {
                                NomeVaccino = vac.Nome,
                                Stato = enStati.Mancante.ToString(),
                                DaInviare = false,
                                InErrore = true,
                                Errore = ex.Message,
                                StatoVaccino = enStati.Mancante,
                                Vaccino = vac
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the user's contract to a label: "Comune Premium" only for TipoContratto.Premium,
        /// and "Base" for any other value.
        /// </summary>
        private string GetContractCode()
        {
            if( this.currentUser.Contratto.Equals(TipoContratto.Premium))
            {
                return "Comune Premium";
            }
            else
                return "Base";
        }
    }
}
