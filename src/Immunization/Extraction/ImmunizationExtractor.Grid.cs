/*
 * Sends single vaccinations to a registry and handles clicks on the extracted-data grid, recording
 * the outcome on the bound ImmunizationView rows. SendVaccinationRecord turns a vaccine bean into
 * registry parameters, calls dynamicContext.ModificaVaccinazioneCore and passes an accepted reply
 * on to SetInformazioniVaccino. GridCellClick dispatches on the clicked column's name: "dettaglio"
 * shows vaccine details and, when chkEstrai is checked, offers to resend the row, while "cf" opens
 * the patient. SelectPatientForExtraction narrows extraction to one patient and starts it. All of
 * these read the grid's selected row and shared state on extractorForm and currentUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MilleExtractor;
using DAO.Millewin;
using System.Net.Http;
using DAO;
using log4net;
using Eu.Dedalus.PDS.Client;
using Eu.Dedalus.PDS.Util;
using Eu.Dedalus.MilleCommons.Utility;
using Newtonsoft.Json;
using Millewin.Exceptions;
using RestSharp;
using System.Globalization;

namespace Immunization.Extraction
{
    partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Sends one vaccination to the registry. An accepted reply is handed to SetInformazioniVaccino, whose
        /// result is returned. Any other outcome, including an exception, returns false with the
        /// row flagged in error and marked to be sent again.
        /// </summary>
        private bool SendVaccinationRecord(ImmunizationView a, Beans.Vaccino b, string c, string d, string e, string g, Beans.IPaziente l, bool o, string p)
        {
            dynamic response = null;
            string tamponeDate = string.Empty;
            if (b.PregressoCovid == "S")
            {
                DateTime tampone;
                // The stored swab date is yyyyMMdd and is reformatted with dashes, e.g. "20210315"
                // becomes "2021-03-15".
                DateTime.TryParseExact(b.TamponeCovid, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tampone);
                tamponeDate = tampone.ToString("yyyy-MM-dd");
            }
            // The configured administration code is used when present. Otherwise the current
            // user's fiscal code is used, or an empty string if that is null.
            string codAmm = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("sistema.TS.codAmmRer", "RER");
            if (String.IsNullOrEmpty(codAmm))
            {
                codAmm = ((Beans.IPdsUser)currentUser).CodiceFiscale ?? "";
            }
            try
            {
                // Dashes are stripped from c and d, and PregressoCovid "N" is sent as "0". A null
                // Luogo counts as 0, and only ALTRA_REGIONE sends "false". Site and route are
                // translated through the two code maps, and a missing key throws into the catch
                // below. A null LottoScadenza is sent as default(DateTime).
                response = dynamicContext.ModificaVaccinazioneCore(a.Id, c?.Replace("-", ""), d?.Replace("-", ""), (b.PregressoCovid == "N" ? "0" : b.PregressoCovid), e, ((b.Luogo ?? 0) == Beans.LuogoEsecuzioneVaccino.ALTRA_REGIONE ? "false" : ""), VaccineCodeMapOne[b.SitoInoculo], VaccineCodeMapTwo[b.ViaDiSomministrazione], p, tamponeDate, ((Beans.Interface.IPazienteBase)l).CodiceFiscale, b.LottoScadenza ?? new System.DateTime(), codAmm, b.CodiceCodifa, extractorForm.username, extractorForm.password);
            }
            catch (Exception ev)
            {
                // Image index 2 is the error icon. response stays null, so control falls through
                // to the failure branch below.
                a.StatoImg = extractorForm.imageList1.Images[2];
                a.Errore = ev.Message;
                a.InErrore = true;
            }
            // A reply counts as accepted only if it is non-empty and lacks the validation-refusal
            // text.
            if (!string.IsNullOrEmpty(response) && !((string)response).Contains("Parametro Validazione non permesso"))
            {
                return SetInformazioniVaccino(a, b, response);
            }
            // The "MilleExtractor:" prefix is removed before display, e.g. "MilleExtractor: lotto"
            // becomes "Dati Inviati:  lotto".
            string err = ((string)response)?.Replace("MilleExtractor:", "");
            a.Errore = "";
            if (!string.IsNullOrEmpty(err))
            {
                a.Errore = "Dati Inviati: " + err;
            }
            a.InErrore = true;
            a.StatoImg = extractorForm.imageList1.Images[2];
            // Failed rows stay flagged so that a later send picks them up again.
            a.DaInviare = true;
            return false;
        }

        /// <summary>
        /// a is the clicked column index, but the row always comes from the first selected cell.
        /// </summary>
        public void GridCellClick(int a)
        {
            if (extractorForm.dgvExtractedData.Columns[a].Name.ToLower() == "dettaglio")
            {
                int b = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView c = (ImmunizationView)extractorForm.dgvExtractedData.Rows[b].DataBoundItem;
                // Outside extraction mode, the message shows the second item of the GetSiteInfo
                // and GetRouteInfo results.
                if (!extractorForm.chkEstrai.Checked)
                {
                    TopMostMessageBox.Show("Vaccino: " + c.Vaccino.Nome + "\nCodice Vaccino: " + c.Vaccino.CodiceCodifa + "\nDose: " + c.Dato.ToUpper()
                        + "\nValutazione aic: " + GetSiteInfo(c.Vaccino).Item2.ToUpper() + "\nData ultima valutazione: " + GetRouteInfo(c.Vaccino).Item2.ToUpper() + "\n", "DETTAGLIO"
                        );
                }
                else
                {
                    TopMostMessageBox.Show("Vaccino: " + c.NomeVaccino + "\nDose: " + c.Dato.ToUpper() + "\n", "DETTAGLIO");
                }
            }
            // In extraction mode, this block runs right after the short detail box above, so the
            // user sees both dialogs in turn.
            if (extractorForm.dgvExtractedData.Columns[a].Name.ToLower() == "dettaglio" && extractorForm.chkEstrai.Checked)
            {
                int c = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunization = (ImmunizationView)extractorForm.dgvExtractedData.Rows[c].DataBoundItem;
                // Rows without an Id are never offered for resending.
                if (String.IsNullOrEmpty(immunization.Id))
                {
                    return;
                }
                if (TopMostMessageBox.Show(
                    "Il paziente " + immunization.Id + " esiste ma con cognome e nome diversi. Vuoi inviarlo?",
                    "Attenzione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The row is rebuilt and stored only when TryMarkEliminated succeeds. The grid
                    // refresh below happens either way.
                    if (TryMarkEliminated(immunization))
                    {
                        MilleBridge.Adapter.Interface.IVaccinoAdapter<Beans.Vaccino> vz = new MilleBridge.Adapter.VaccinoAdapter(extractorForm._connectionParams);
                        // A missing patient is reloaded by fiscal code within the current user's
                        // scope.
                        if (immunization.Paziente == null)
                        {
                            Beans.IPaziente szu = ((MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente>)new MilleBridge.Adapter.PazienteAdapter(extractorForm._connectionParams)).GetPatientFromCF(currentUser.IdMw.IdStr, immunization.CodiceFiscale);
                            immunization.Paziente = szu;
                        }
                        if (immunization.Vaccino == null)
                        {
                            // Candidates are to-send vaccines of this patient that have the same
                            // vaccination date and assignment id. The first match is taken.
                            List<Beans.Vaccino> vaccines = vz.GetVaccinoByPatient(
                                    ((Beans.Interface.IPazienteBase)immunization.Paziente).IdMw.IdStr, null, Beans.TipoEstrazioneVaccino.DA_INVIARE
                                    ).FindAll(vaccine =>
                                    {
                                        return
                                         (vaccine.DataVaccinazione == immunization.DataVaccinazione && vaccine.Assegnazione.IdAssegnazioneVaccino == immunization.IdAssegnazioneVaccino);
                                    }
                                );
                            if (vaccines.FirstOrDefault() != null)
                            {
                                immunization.Vaccino = vaccines.FirstOrDefault();
                            }
                        }
                        if (immunization.Vaccino != null)
                        {
                            StoreImmunizationRecord(immunization, immunization.Vaccino, null, true, "");
                        }
                        // Every exception is swallowed, including the null reference raised when
                        // no vaccine was resolved, so the click always finishes.
                        try
                        {
                            // Only the code before the first '|' of the first reason is sent, e.g.
                            // "R01|Richiamo" gives "R01".
                            string motivo = (immunization.Vaccino?.MotivoVaccinazione?.Count ?? 0) > 0 ? immunization.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                            // The campaign flag passes through as "true" or "false", but the
                            // pathway flag is inverted: true sends "false", and false or null
                            // sends "true".
                            vz.SetInformazioniAggiuntiveVaccino(
                                immunization.Vaccino.IdPazienteMw.IdStr
                                , immunization.Vaccino.Id
                                , immunization.Vaccino.SitoInoculo
                                , immunization.Vaccino.ViaDiSomministrazione
                                , (immunization.Vaccino.CampagnaVaccinale ?? false) ? "true" : "false"
                                , (immunization.Vaccino.PercorsoVaccinale ?? false) ? "false" : "true"
                                , "", motivo, immunization.Vaccino.CodicePip
                                , immunization.Vaccino.CodiceIstatLuogoVaccinazione, immunization.Vaccino.CodiceDistrettoLuogoVaccinazione
                                , immunization.Vaccino.Oscurato ?? false
                                );
                        }
                        catch (Exception)
                        {
                        }
                    }
                    extractorForm.dgvExtractedData.Refresh();
                }
            }
            if (extractorForm.dgvExtractedData.Columns[a].Name.ToLower() == "cf")
            {
                // Clicking the fiscal-code column opens the selected patient.
                OpenSelectedPatient();
            }
        }

        /// <summary>
        /// On confirmation, the form switches to single-patient extraction for the selected row's
        /// patient. The extraction runs immediately.
        /// </summary>
        private void SelectPatientForExtraction()
        {
            int a = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView b = (ImmunizationView)extractorForm.dgvExtractedData.Rows[a].DataBoundItem;
            if (TopMostMessageBox.Show("Vuoi estrarre le vaccinazioni del paziente " + ((Beans.Interface.IPazienteBase)b.Paziente).Cognome + " " + ((Beans.Interface.IPazienteBase)b.Paziente).Nome + "?",
                "Conferma", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The patient id, radio selection and label are set before btnEstrai_Click is
                // invoked, so they are already in place when that handler runs.
                extractorForm.idPatient = ((Beans.Interface.IPazienteBase)b.Paziente).IdMw;
                extractorForm.radioButton2.Checked = true;
                extractorForm.radioButton2.Text = ((Beans.Interface.IPazienteBase)b.Paziente).Cognome + " " + ((Beans.Interface.IPazienteBase)b.Paziente).Nome;
                extractorForm.btnEstrai_Click(null, null);
            }
        }
    }
}
