/*
 * Sends one immunization record through a dynamically bound caller context and shows the outcome
 * on its bound grid row. It also handles clicks on the grid's errore, override and sblinda
 * columns. SubmitVaccination normalizes codes and dates and calls SendVaccination. On an
 * exception, or on an empty reply or one containing "Message", it marks the row as errored and
 * still to send; otherwise it hands the reply to HandleSendResult. GridCellClick takes its row
 * from the first selected cell, so a cell must be selected when it runs.
 */
using System;
using MilleConsole.typeDef;
using System.Collections.Generic;
using System.Linq;
using Eu.Dedalus.MilleCommons.Pon.Ec;
using Eu.Dedalus.MilleCommons.Common;
using Eu.Dedalus.MilleCommons.Utility;
using Beans;
using DAO_BASE;
using DAO;
using DAO.Millewin;
using DAO.Millewin.OBJ;
using Eu.Dedalus.MilleCommons.Beans;
using MilleBridge.RestServiceClient;
using MilleBridge.InputModels;
using MilleBridge.OutputModels;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.Client;
using Newtonsoft.Json;
using Eu.Dedalus.MilleCommons.Beans.Utility;
using RestSharp;
using Eu.Dedalus.MilleCommons.Beans.Utility.DAO;
using Eu.Dedalus.MilleCommons.Pon.Ec.SacConnector;
using Eu.Dedalus.MilleCommons.Pon.Ec.SacConnector.Model;
using System.Windows.Forms;
using Eu.Dedalus.MilleCommons.Pon.Pds;
using Eu.Dedalus.MilleCommons.Pon.Pds.DemogDataService;
using MilleExtractor;
using System.Net.Http;
using Eu.Dedalus.MilleCommons.Pon.Pds.LegacyDataService;
using System.Globalization;
using PDS.Contract;


namespace VaccinationLotLookup
{ 
    internal partial class VaccinationSendExtractor : IExtractor
    {

        /// <summary>
        /// Returns whatever HandleSendResult returns for a successful reply, and false whenever the
        /// call throws or the reply is treated as an error.
        /// </summary>
        private bool SubmitVaccination(ImmunizationView immunization, Vaccino vaccino, string codiceuserinvio, string codicestrutturainvio, string dosenumero, string dosestato
            , IPaziente paziente, bool aggiorna, string codicesitoinocolo)
        {
            dynamic result = null;
            string dataTampone = string.Empty;
            // Only the exact value "SI" triggers the swab date conversion; for example, "20210315"
            // becomes "15/03/2021".
            if (vaccino.PregressoCovid == "SI")
            {
                DateTime ddate;
                // If TamponeCovid is not a yyyyMMdd date, dataTampone stays empty.
                if (DateTime.TryParseExact(vaccino.TamponeCovid, "yyyyMMdd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out ddate))
                    dataTampone = ddate.ToString("dd/MM/yyyy");

            }
            // Reads the source structure code from the nation-specific property. If it is empty,
            // it falls back to the current user's CodiceFiscale, or to "" when that is null.
            string codicestrutturasorgente = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(MilleCategories.codiceStrutturaPaAdempimenti, "");
            if (string.IsNullOrEmpty(codicestrutturasorgente))
                codicestrutturasorgente = currentUser.CodiceFiscale ?? "";


            try
            {
                // Replace removes every "ADC" or "LC" in the codes, not only a leading one.
                // PregressoCovid "SI" is sent as "CO" and other values pass unchanged. A home
                // location is sent as "4", anything else as "". A null LottoScadenza becomes
                // default(DateTime). The site and route name lookups run inside the try, so a
                // failed lookup is reported like a failed send.
                result = ((dynamic)callerContext).SendVaccination(immunization.Id, codiceuserinvio?.Replace("ADC", "")
                            , codicestrutturainvio?.Replace("LC", "")
                            , vaccino.PregressoCovid == "SI" ? "CO" : vaccino.PregressoCovid
                            , dosenumero, vaccino.Luogo == LuogoEsecuzioneVaccino.Domicilio ? "4" : ""
                            , InjectionSiteNames[vaccino.SitoInoculo], AdministrationRouteNames[vaccino.ViaDiSomministrazione], codicesitoinocolo
                            , dataTampone
                            , paziente.CodiceFiscale, vaccino.LottoScadenza.GetValueOrDefault(), codicestrutturasorgente, vaccino.CodiceCodifa
                            , extractorForm.username, extractorForm.password);

            }
            catch (Exception ex)
            {
                // Image index 2 is the error status icon. DaInviare stays true so the record is
                // still offered for sending.
                immunization.StatoImg = extractorForm.imageList1.Images[2];
                immunization.Errore = ex.Message;
                immunization.InErrore = true; ;
                immunization.DaInviare = true;
                return false;
            }


            // A non-empty reply that does not contain "Message" counts as success.
            if (!string.IsNullOrEmpty(result) && !((string)result).Contains("Message"))
            {
                return HandleSendResult(immunization, vaccino, result);
            }
            else
            {
                // The error text is the reply with every "Message" removed. A null reply leaves
                // Errore empty but still flags the row as errored.
                string errore = ((string)result)?.Replace("Message", "");
                immunization.Errore = "";
                if (!string.IsNullOrEmpty(errore))
                    immunization.Errore = "Errore: " + errore;
                immunization.InErrore = true;
                immunization.StatoImg = extractorForm.imageList1.Images[2];
                immunization.DaInviare = true;
                return false;
            }



        }


        public void GridCellClick(int column)
        {
            // Column names are compared in lower case, so the header's casing does not matter. The
            // row comes from SelectedCells[0], which throws if no cell is selected.
            if (extractorForm.dataGridView1.Columns[column].Name.ToLower() == "errore")
            {
                var rowIndex = extractorForm.dataGridView1.SelectedCells[0].RowIndex;
                var viewrow = (ImmunizationView)extractorForm.dataGridView1.Rows[rowIndex].DataBoundItem;

                // Outside extraction mode, the row's Vaccino is read for the full detail text. In
                // extraction mode, only the view's name and dose are shown.
                if (!extractorForm.chkEstrai.Checked)
                {
                    TopMostMessageBox.Show("Vaccino: " + viewrow.Vaccino.Nome + "\r" +
                        "Codice: " + viewrow.Vaccino.CodiceCodifa + "\r" +
                        "Dose: " + viewrow.Dato.ToUpper() + "\r" +
                        "ViaSomm: " + GetInjectionSite(viewrow.Vaccino).Item2.ToUpper() + "\r" +
                        "SitoInoculo: " + GetAdministrationRoute(viewrow.Vaccino).Item2.ToUpper() +
                        "\r Nota: Il campo HASH attualmente non e' alimentato"
                        , "Informazioni vaccino");
                }
                else
                {
                    TopMostMessageBox.Show("Vaccino: " + viewrow.NomeVaccino + "\r" +
                        "Dose: " + viewrow.Dato.ToUpper() + "\r", "Informazioni vaccino");
                }
            }

            // Resending is offered only while chkEstrai is checked.
            if (extractorForm.dataGridView1.Columns[column].Name.ToLower() == "override" && extractorForm.chkEstrai.Checked)
            {

                var selection = new RowSelection();

                var selectedRow = extractorForm.dataGridView1.SelectedCells[0].RowIndex;
                selection.SourceImmunization = (ImmunizationView)extractorForm.dataGridView1.Rows[selectedRow].DataBoundItem;

                // Rows without an event Id are ignored silently.
                if (string.IsNullOrEmpty(selection.SourceImmunization.Id))
                    return;

                if (TopMostMessageBox.Show("Vuoi reinviare l'evento " + selection.SourceImmunization.Id + " ?", "Attenzione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The lookups, save and extra-info update run only when ProcessRecord returns
                    // true. The grid refresh runs after any confirmed resend.
                    if (ProcessRecord(selection.SourceImmunization))
                    {
                        IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(extractorForm.serviceClient);
                        // A missing patient is loaded by fiscal code under the current user's id
                        // before the vaccine lookup, which needs the patient's id.
                        if (selection.SourceImmunization.Paziente == null)
                        {
                            IPaziente paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(extractorForm.serviceClient))
                                .GetPatientFromCF(currentUser.IdMw.IdStr, selection.SourceImmunization.CodiceFiscale);
                            selection.SourceImmunization.Paziente = paziente;
                        }


                        if (selection.SourceImmunization.Vaccino == null)
                        {
                            // All of the patient's vaccines are loaded and filtered with
                            // MatchesSentImmunization. Only the first match is attached to the
                            // row.
                            List<Vaccino> vaccini = vaccinoAdapter.GetVaccinoByPatient(selection.SourceImmunization.Paziente.IdMw.IdStr, null, TipoEstrazioneVaccino.Tutti).FindAll(selection.MatchesSentImmunization);
                            if (vaccini.FirstOrDefault() != null)
                            {
                                selection.SourceImmunization.Vaccino = vaccini.FirstOrDefault();
                            }
                        }

                        if (selection.SourceImmunization.Vaccino != null)
                        {
                            // The report is saved only when a vaccine was found.
                            SaveImmunizationReport(selection.SourceImmunization, selection.SourceImmunization.Vaccino, null, true,"");
                        }
                        try
                        {
                            // The reason code is the text before the first '|' of the first
                            // MotivoVaccinazione entry. For example, "07|Other" gives "07". It is
                            // "" when the list is null or empty.
                            var codmotivo = selection.SourceImmunization.Vaccino?.MotivoVaccinazione?.Count > 0 ? 
                            selection.SourceImmunization.Vaccino.MotivoVaccinazione[0].Split('|')[0] :
                            "";
                            // Nullable flags are sent as "Si" or "No", with null counted as false.
                            // Any exception from this call or from building its arguments is
                            // discarded, so the refresh below still runs.
                            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(selection.SourceImmunization.Vaccino.IdPazienteMw.IdStr, selection.SourceImmunization.Vaccino.Id, selection.SourceImmunization.Vaccino.SitoInoculo,
                                selection.SourceImmunization.Vaccino.ViaDiSomministrazione, selection.SourceImmunization.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? "Si" : "No",
                                selection.SourceImmunization.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? "Si" : "No", "", codmotivo, selection.SourceImmunization.Vaccino.CodicePip,
                                selection.SourceImmunization.Vaccino.CodiceIstatLuogoVaccinazione, selection.SourceImmunization.Vaccino.CodiceDistrettoLuogoVaccinazione,
                                selection.SourceImmunization.Vaccino.Oscurato.GetValueOrDefault());
                        }
                        catch (Exception) { }

                    }
                    // Repaints the grid so changes made to the bound view rows become visible.
                    extractorForm.dataGridView1.Refresh();
                }


            }

            // Clicking the sblinda column hands control to SelectCurrentPatient, whatever the
            // extraction mode.
            if (extractorForm.dataGridView1.Columns[column].Name.ToLower() == "sblinda")
            {
                SelectCurrentPatient();
            }

        }



        /// <summary>
        /// After a Yes, the selected row's patient becomes the single extraction target, and
        /// extraction starts by calling the button handler directly with null sender and arguments.
        /// </summary>
        private void SelectPatientFromRow()
        {
            var rowIndex = extractorForm.dataGridView1.SelectedCells[0].RowIndex;
            var viewrow = (ImmunizationView)extractorForm.dataGridView1.Rows[rowIndex].DataBoundItem;

            var result = TopMostMessageBox.Show("Vuoi effettuare l'estrazione per il paziente "
                + viewrow.Paziente.Cognome + " " + viewrow.Paziente.Nome + " ?", "Attenzione", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                // The patient id and the radio button state are set before btnEstrai_Click is
                // invoked.
                extractorForm.selectedPatientId = viewrow.Paziente.IdMw;
                extractorForm.radioButton2.Checked = true;
                extractorForm.radioButton2.Text = viewrow.Paziente.Cognome + " " + viewrow.Paziente.Nome;
                extractorForm.btnEstrai_Click(null, null);
            }
        }
    }
}
