/*
 * Fills the form's immunization grid from one of two sources, chosen by the "only online"
 * checkbox. Without it, a report builder loads immunizations for the selected patient and day
 * range, then patient ids matched by fiscal code are read from the database and the JSON
 * attachment stored for each is turned into rows marked as already sent. With it, the list is
 * cleared and filled from the remote service's immunizations for the selected patient. Both paths
 * end by sorting the shared immunizations list, binding it to the grid and updating the buttons
 * and the total label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Beans;
using MilleExtractor;
using Newtonsoft.Json;

namespace ImmunizationExport
{
    partial class ImmunizationExtractor : IExtractor
    {
        public void ExtractAndShowData(DateTime? dtDa, DateTime? dtA)
        {
            // The offline branch reads dtDa.Value and dtA.Value, so both dates must have values
            // here; otherwise the access throws.
            if (!extractorForm.chkOnlyOnline.Checked)
            {
                // Rebuilding from year, month and day drops the time part, so the range works on
                // whole days: for example, 14:30 on a given day becomes midnight of that day.
                DateTime dateFrom = new DateTime(dtDa.Value.Year, dtDa.Value.Month, dtDa.Value.Day);
                DateTime dateTo = new DateTime(dtA.Value.Year, dtA.Value.Month, dtA.Value.Day);
                dataContext = new ImmunizationReportBuilder();
                dataContext.LoadImmunizations(extractorForm.Paziente, currentUser, dateFrom, dateTo);
                BuildImmunizationViews(dataContext);

                using (MilleBridge.MilleDbStorage db = new MilleBridge.MilleDbStorage(extractorForm.ConnectionInfo))
                {
                    System.Data.Common.DbProviderFactory providerFactory = db.ProviderFactory;
                    using (System.Data.Common.DbConnection connection = extractorForm.CreateConnection(providerFactory, extractorForm.ConnectionInfo))
                    {
                        using (System.Data.Common.DbCommand command = connection.CreateCommand())
                        {
                            // The fiscal code is passed as a parameter rather than joined into the
                            // SQL, and rows flagged DELETED are skipped.
                            command.CommandText = "select [PAZ_IDPAZIENTI] from [PAZIENTI] where [PAZ_CODICEFISCALE]=@codiceFiscale and [DELETED] = 0";
                            System.Data.Common.DbParameter parameter = command.CreateParameter();
                            parameter.ParameterName = "@codiceFiscale";
                            // A null id is sent as an empty string, not as a null parameter.
                            parameter.Value = currentUser.IdMw.IdStr ?? string.Empty;
                            command.Parameters.Add(parameter);
                            using (System.Data.Common.DbDataReader dr = command.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    JsonReference jsInfo = null;
                                    // For each matched patient id, the JSON attachment is fetched
                                    // through the attachments adapter.
                                    Allegato esame = ((MilleBridge.Adapter.Interface.IAllegatiAdapter<Allegato>) new MilleBridge.Adapter.AllegatiAdapter(extractorForm.ConnectionInfo)).GetAllegatoByID(dr[0].ToString(), "1", 0, TipoAllegato.Json);
                                    if (esame != null)
                                    {
                                        // The Error handler marks every error as handled, so bad
                                        // JSON does not throw here. Parsing carries on past faulty
                                        // parts, which may leave the result null or partly filled.
                                        jsInfo = JsonConvert.DeserializeObject<JsonReference> (esame.Testo, new JsonSerializerSettings
                                        {
                                            Error = delegate (System.Object c, Newtonsoft.Json.Serialization.ErrorEventArgs d)
                                            {
                                                d.ErrorContext.Handled = true;
                                            },
                                        });
                                    }
                                    // Patients with no attachment, with text that could not be
                                    // parsed, or with no Data list add no rows.
                                    if (jsInfo == null || jsInfo.Data == null)
                                    {
                                        continue;
                                    }

                                    // The predicate always returns true, so FindAll returns a new
                                    // list holding every entry of Data.
                                    List<JsonImmunization> jsCmd = jsInfo.Data.FindAll(delegate (JsonImmunization f) {
                                        return true;
                                    });
                                    foreach (var item in jsCmd)
                                    {
                                        // The patient is looked up again for every item, although
                                        // the id is the same for the whole row.
                                        IPaziente pz = extractorForm.GetPazientiAdapter().GetPatientFromId(dr[0].ToString());
                                        // Rows from stored attachments get DaInviare true and the
                                        // Da_eliminare state, which puts them first after the
                                        // final sort.
                                        immunizations.Add (new ImmunizationView()
                                        {
                                            StatoImg = extractorForm.imageList1.Images[3],
                                            DataVaccino = "",
                                            Dettaglio = null,
                                            Nome = pz.Cognome + " " + pz.Nome,
                                            CodiceFiscale = pz.CodiceFiscale,
                                            NomeVaccino = item.ImmuDescription,
                                            Id = item.ImmunizationId,
                                            Stato = "Già inviato",
                                            DaInviare = true,
                                            Elimina = extractorForm.imageList1.Images[14],
                                            InErrore = false,
                                            StatoVaccino = enStati.Da_eliminare,
                                            Paziente = pz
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
                // Unlike the offline branch, this one clears the binding source and the shared
                // list before loading, then binds the grid to the binding source again.
                extractorForm.bindingSource.Clear();
                extractorForm.bindingSource.ResumeBinding();
                immunizations.Clear();
                extractorForm.dgList.DataSource = extractorForm.bindingSource;

                IPaziente eq = extractorForm.GetPazientiAdapter().GetPatientFromId(extractorForm.Paziente.IdStr);
                // The service is reached through dynamic, so its members are resolved only at run
                // time. A missing member or a changed signature throws there rather than failing
                // the build.
                dynamic result = ((dynamic)extractorInstance).Service.GetImmunizations(eq.CodiceFiscale, ((IPdsUser)currentUser).CodiceFiscale, GetContractCode());
                foreach (var item in result.Data)
                {
                    try
                    {
                        // DoEvents lets the form handle pending messages between rows, so the UI
                        // keeps responding during a long load.
                        Application.DoEvents();
                        // eu is never changed, so rows from the service always have InErrore
                        // false.
                        bool eu = false;
                        immunizations.Add (new ImmunizationView()
                        {
                            StatoImg = extractorForm.imageList1.Images[1],
                            DataVaccino = item.referraldate,
                            Dettaglio = extractorForm.imageList1.Images[4],
                            Nome = eq.Cognome + " " + eq.Nome,
                            CodiceFiscale = eq.CodiceFiscale,
                            NomeVaccino = string.Format("{0} - {1}", item.description, item.practitionerDescription),
                            Dato = string.Format("{0}, dr {1}.", FormatDescription("" + item.description), FormatPractitioner("" + item.practitionerSurname)),
                            Id = item.referralid,
                            Stato = "Da inviare",
                            DaInviare = false,
                            Elimina = extractorForm.imageList1.Images[14],
                            InErrore = eu,
                        });

                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Rows to send come first, then rows in error, then rows by DataVaccino as text. The
            // date strings are compared as text, not parsed as dates.
            immunizations = immunizations.OrderByDescending(f => f.DaInviare).ThenByDescending(f => f.InErrore).ThenBy(f => f.DataVaccino).ToList();
            extractorForm.bindingSource.DataSource = immunizations;
            // Send and Print are enabled only when at least one row was loaded.
            extractorForm.btnSend.Enabled = immunizations.Count > 0;
            extractorForm.lblTotali.Text = "Visite totali: " + immunizations.Count().ToString();
            extractorForm.btnStampa.Enabled = immunizations.Count > 0;
        }
    }
}
