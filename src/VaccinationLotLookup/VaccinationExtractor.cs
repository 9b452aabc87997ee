/*
 * Builds the rows of a vaccination grid on the extractor form and sets the totals label and the
 * send and print buttons from them. With the extract box unchecked, vaccines come from a data
 * session through LoadVaccinations, each row classed by an IMMUNIZATIONLIST JSON attachment;
 * entries flagged for deletion in those attachments are then added as rows of their own. With the
 * box checked, rows are built from the JSON string a dynamic call on callerContext returns. Both
 * paths fill the shared immunizationViews list, which is then sorted and bound to the form's
 * binding source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using MilleBridge.Adapter;
using Beans;
using DataAccess;
using ilssBBwqnsyBcPtRLwI;
using MilleBridge;
using MilleExtractor;

namespace VaccinationLotLookup
{
    internal partial class VaccinationExtractor : IExtractor
    {
        /// <summary>
        /// Rebuilds immunizationViews from the source's data; any other list it holds is added to
        /// by ExtractAndShowData, so that method must call this first.
        /// </summary>
        void LoadVaccinations(VaccineSource a)
        {
            // The binding source is emptied and rebound before the list is refilled, so the grid
            // shows no rows from an earlier run.
            extractorForm.source.Clear();
            extractorForm.source.ResumeBinding();
            immunizationViews.Clear();
            extractorForm.dgvExtractedData.DataSource = extractorForm.source;
            // GetData may yield items of any type; only lists of Beans.Vaccino are read, and
            // anything else is skipped.
            foreach (var b in a.GetData())
            {

                if (b is List<Beans.Vaccino>)
                {
                    foreach (var v in (List<Beans.Vaccino>)b)
                    {
                        // Any exception thrown while building a row sends the record to the catch
                        // below, so one bad vaccine does not stop the loop.
                        try
                        {
                            var o = 0;
                            var p = false;
                            Beans.IPaziente l = null;
                            l = extractorForm.GetPatientAdapter().GetPatientFromId(v.IdPazienteMw.IdStr);
                            var bl = string.Empty;
                            var dato1 = string.Empty;
                            var dato2 = string.Empty;

                            // The code string is split into fixed three-character fields. For bl =
                            // "X12 3": chars 1–3 give "12 ", trimmed to "12"; from index 4 only
                            // "3" is left, padded to "3  " so Substring(0, 3) cannot throw, then
                            // trimmed to "3".
                            bl = GetVaccineCodeById(v);
                            // A failure here, including a null code string, leaves both
                            // descriptions empty instead of failing the record.
                            try
                            {
                                if (bl.Length >= 2)
                                {
                                    var text = bl.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd(null);
                                    dato1 = GetCodeDescription(v.CodiceVaccino, text);
                                }
                                if (bl.Length >= 5)
                                {
                                    var text2 = bl.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd(null);
                                    dato2 = GetCodeDescription(v.CodiceVaccino, text2);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            JsonReference r4 = null;
                            // The attachment is fetched again for every vaccine, keyed by the
                            // patient id and the IMMUNIZATIONLIST name.
                            var allegato = new MilleBridge.Adapter.AllegatiAdapter(extractorForm._connectionParams).GetAllegatoByID(l.IdMw.IdStr, "IMMUNIZATIONLIST", 0, TipoAllegato.JSON);
                            if (allegato != null)
                            {
                                // The error handler here does not set Handled, so malformed JSON
                                // can still throw. It is then caught by the per-record catch, and
                                // the record is shown in error.
                                r4 = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings
                                {
                                    Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
                                    {
                                    }
                                });
                            }
                            // An attachment entry matches when its description equals the AIC
                            // code, name, description and lot joined by single spaces;
                            // LastOrDefault takes the last such entry in list order when there are
                            // duplicates.
                            var z4 = r4?.Data?.LastOrDefault(a0 => a0.ImmuDescription == v.CodiceAic + " " + v.Nome + " " + v.Descrizione + " " + v.Lotto);
                            // The vaccine counts as already sent if the matched entry has an
                            // immunization id or the vaccine carries an external id; it is then
                            // marked Da_aggiornare, otherwise Da_inviare.
                            var giaPresente = !string.IsNullOrEmpty(z4?.ImmunizationId) || !string.IsNullOrEmpty(v.IdEsterno);
                            var text3 = giaPresente ? enStati.Da_aggiornare : enStati.Da_inviare;
                            var num29 = (giaPresente && (text3 != enStati.Da_aggiornare)) ? 0 : 1;
                            var flag21 = num29 != 0;
                            var text4 = z4?.Error;
                            var text5 = text3.ToString();
                            if (!flag21)
                            {
                                p = false;
                                text4 = string.Empty;
                            }
                            immunizationViews.Add(new ImmunizationView
                            {
                                StatoImg = ((text3 == enStati.Da_inviare) ? extractorForm.imageList1.Images[o] : extractorForm.imageList1.Images[1]),
                                DataVaccino = v.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = extractorForm.imageList1.Images[4],
                                Nome = l.Cognome + " " + l.Nome,
                                CodiceFiscale = l.CodiceFiscale,
                                NomeVaccino = string.Concat(new[]
          {
                                    v.Nome,
                                    " ",
                                    v.Descrizione,
                                    " ",
                                    v.Lotto
                                }),
                                Dato = string.Concat(new[]
          {
                                    dato2,
                                    " ",
                                    dato1
                                }),
                                Id = v.IdEsterno,
                                Stato = text5,
                                DaInviare = flag21,
                                Elimina = extractorForm.imageList1.Images[14],
                                InErrore = p,
                                Errore = text4,
                                StatoVaccino = text3,
                                Vaccino = v,
                                Paziente = l
                            });
                        }
                        catch (Exception ex)
                        {
                            // A record that cannot be read is still shown, in error, rather than
                            // left out of the grid without a word.
                            immunizationViews.Add(new ImmunizationView
                            {
                                NomeVaccino = v.Nome,
                                Stato = enStati.Da_inviare.ToString(),
                                DaInviare = false,
                                InErrore = true,
                                Errore = ex.Message,
                                StatoVaccino = enStati.Da_inviare,
                                Vaccino = v
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks one of two fixed contract codes from the current user's contract type; only MIA
        /// gets the first.
        /// </summary>
        string GetContractCode()
        {
            return this.currentUser.Contratto == Eu.Dedalus.MilleCommons.Beans.TipoContratto.MIA ? "0092602" : "0009999";
        }

        /// <summary>
        /// The dates are taken as non-null on the unchecked path, where .Value throws otherwise.
        /// </summary>
        public void ExtractAndShowData(DateTime? a, DateTime? b, bool c = true)
        {
            // The state of chkEstrai picks the source: unchecked reads local data and attachments,
            // checked reads what callerContext returns.
            if (!extractorForm.chkEstrai.Checked)
            {
                this.dataSession = new NullPrescriptionExtractor();
                // The time of day is dropped, so a 15:30 value becomes midnight of the same day
                // before the data is loaded.
                this.dataSession.LoadData(extractorForm.idPatient, this.currentUser, new DateTime(a.Value.Year, a.Value.Month, a.Value.Day), new DateTime(b.Value.Year, b.Value.Month, b.Value.Day));
                // Fills immunizationViews first; the deletion rows found below are appended after
                // them.
                this.LoadVaccinations(this.dataSession);
                using (MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm._connectionParams))
                {
                    var providerFactory = ((BaseDao)milleDbStorage).ProviderFactory;
                    using (var dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm._connectionParams))
                    {
                        using (var dbCommand = dbConnection.CreateCommand())
                        {
                            // The patient key is passed as a parameter, not spliced into the SQL
                            // text, and comes from currentUser.
                            dbCommand.CommandText = "select json_extract(testo, '$.data') from all_allegato where allegatoid = 'IMMUNIZATIONLIST' and kpazienteid = @kpazienteid" + "";
                            var idParameter = dbCommand.CreateParameter();
                            idParameter.ParameterName = "@kpazienteid";
                            idParameter.Value = currentUser.IdMw.IdStr;
                            dbCommand.Parameters.Add(idParameter);

                            using (var dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    JsonReference result = null;
                                    // The first column's text is used as the patient id both for
                                    // reloading the attachment and for the patient lookup below.
                                    var allegato = new MilleBridge.Adapter.AllegatiAdapter(extractorForm._connectionParams).GetAllegatoByID(dbDataReader[0].ToString(), "IMMUNIZATIONLIST", 0, TipoAllegato.JSON);
                                    if (allegato != null)
                                    {
                                        result = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings
                                        {
                                            Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
                                            {
                                                // Unlike LoadVaccinations, errors are marked
                                                // handled, so malformed JSON gives a partial or null
                                                // result instead of an exception; there is no catch
                                                // around this loop.
                                                args.ErrorContext.Handled = true;
                                            }
                                        });

                                    }
                                    // Rows whose attachment is missing or has no data list add
                                    // nothing.
                                    if (result?.Data == null)
                                    {
                                        continue;
                                    }
                                    // Only entries flagged ToBeDeleted that also have an
                                    // immunization id become Da_eliminare rows, dated today and
                                    // ready to send.
                                    foreach (var item in result.Data.FindAll(a0 => a0.ToBeDeleted && !string.IsNullOrEmpty(a0.ImmunizationId)))
                                    {
                                        var paziente = extractorForm.GetPatientAdapter().GetPatientFromId(dbDataReader[0].ToString());
                                        immunizationViews.Add(new ImmunizationView
                                        {
                                            StatoImg = extractorForm.imageList1.Images[3],
                                            DataVaccino = DateTime.Now.ToShortDateString(),
                                            Dettaglio = null,
                                            Nome = paziente.Cognome + " " + paziente.Nome,
                                            CodiceFiscale = paziente.CodiceFiscale,
                                            NomeVaccino = item.ImmuDescription,
                                            Id = item.ImmunizationId,
                                            Stato = "Da cancellare",
                                            DaInviare = true,
                                            Elimina = extractorForm.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = enStati.Da_eliminare,
                                            Paziente = paziente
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
                // The same reset LoadVaccinations does, needed here because this path does not
                // call it.
                extractorForm.source.Clear();
                extractorForm.source.ResumeBinding();
                immunizationViews.Clear();
                extractorForm.dgvExtractedData.DataSource = extractorForm.source;
                var paziente1 = extractorForm.GetPatientAdapter().GetPatientFromId(extractorForm.idPatient.IdStr);
                // The call is bound at run time, so a member missing on callerContext fails only
                // when this line runs, and that failure is not caught here; a null or empty answer
                // leaves the list empty.
                var user = ((dynamic)callerContext).Pair4IdMedicoUser(paziente1.CodiceFiscale, currentUser.CodiceFiscale, currentUser.CodiceFiscale, "");
                if (!string.IsNullOrEmpty(user))
                {
                    // Null JSON values are skipped, so those properties keep their default values.
                    DatiVaccinaliExportCalsavio datiVaccinali = JsonConvert.DeserializeObject<DatiVaccinaliExportCalsavio>(user, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    foreach (var item in datiVaccinali.DatiVaccinali)
                    {
                        try
                        {
                            // Lets the form handle pending window messages between rows, so it
                            // keeps responding during a long list.
                            System.Windows.Forms.Application.DoEvents();
                            bool flag = false;

                            this.immunizationViews.Add(new ImmunizationView
                            {
                                StatoImg = extractorForm.imageList1.Images[1],
                                DataVaccino = item.DataEffettuazione,
                                Dettaglio = extractorForm.imageList1.Images[4],
                                Nome = paziente1.Cognome + " " + paziente1.Nome,
                                CodiceFiscale = paziente1.CodiceFiscale,
                                NomeVaccino = item.Vaccinazioni?[0]?.DescrizioneVaccinazione + " " + item.DescrizioneNomeCommerciale + " lotto: " + item.CodiceLotto,
                                Dato = "",
                                Id = item.IdAssociazione,
                                Stato = "Presente",
                                DaInviare = false,
                                Elimina = extractorForm.imageList1.Images[14],
                                InErrore = flag,

                            });

                        }
                        catch (Exception)
                        {

                        }

                    }
                }
            }
            // Rows in error come first, then Da_aggiornare rows, then rows to send, then by tax
            // code; DataVaccino is a string, so the last key compares date text, not dates.
            immunizationViews = immunizationViews.OrderByDescending(s => s.InErrore).ThenByDescending(s => s.StatoVaccino == enStati.Da_aggiornare).ThenByDescending(s => s.DaInviare).ThenBy(s => s.CodiceFiscale).ThenBy(s => s.DataVaccino).ToList();
            extractorForm.source.DataSource = immunizationViews;
            // Sending and printing are enabled only when at least one row exists, whatever state
            // the rows are in.
            extractorForm.btnSend.Enabled = immunizationViews.Count > 0;
            // The total counts every row, deletion and error rows included, while the two other
            // figures count only rows in the Da_inviare and Da_aggiornare states.
            extractorForm.lblTotali.Text = string.Format("Totale vaccinazioni elaborabili da inviare: {0}       Da inviare: {1}          Da Aggiornare: {2}", immunizationViews.Count().ToString(), immunizationViews.Count(s => s.StatoVaccino == enStati.Da_inviare), immunizationViews.Count(s => s.StatoVaccino == enStati.Da_aggiornare));
            extractorForm.btnStampa.Enabled = immunizationViews.Count > 0;
        }
    }
}
