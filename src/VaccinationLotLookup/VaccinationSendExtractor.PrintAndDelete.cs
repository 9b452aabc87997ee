/*
 * Builds a printable HTML summary of the extracted immunization views, and deletes one vaccination
 * through the caller context while updating that view's status fields. Stampa reads the shared
 * immunizationViews list, the current user and the date range on extractorForm. ProcessRecord
 * writes results back onto the view it receives, so the view's status, error text and image
 * reflect the outcome of each deletion.
 */
using System;
using System.Linq;
using DAO;
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json.Linq;
using DAO_BASE;
using Eu.Teltaza.MilleCommons.Beans;
using Millewin.Contract;

namespace VaccinationLotLookup
{
    internal partial class VaccinationSendExtractor : MilleExtractor.IExtractor
    {

        /// <summary>
        /// Returns a title of "Vaccinazioni" plus a newline and the current date-time in general
        /// format, with the page in htmlPage; any failure is caught by the outer handler, which
        /// returns empty strings for both.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                htmlPage = string.Empty;
                if (immunizationViews.Count == 0)
                {
                    TopMostMessageBox.Show("Non ci sono vaccinazioni come richiesto ", "Attenzione", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    htmlPage = string.Empty;
                    return string.Empty;
                }
                else
                {
                    try
                    {
                        var intestazione = "Vaccinazioni Inviate";
                        var righeDati = new System.Collections.Generic.List<string>();
                        var htmlEs = string.Empty;
                        var intestazioneDati = "Operatore: " + ((Beans.IPdsUser)currentUser).Cognome + " " + ((Beans.IPdsUser)currentUser).Nome + " - Dal " + extractorForm.dpDataDa.Value.ToShortDateString() + " al " + extractorForm.dpDataA.Value.ToShortDateString() + " - Data esecuzione: " + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();
                        foreach (var v in immunizationViews)
                        {
                            _ = v.Paziente;
                            var im = v.DaInviare;
                            // The Id cell is left blank for views still flagged DaInviare, so only
                            // records no longer pending show their id.
                            righeDati.Add("<tr><td>" + (im ? "" : v.Id) + "</td><td>" + v.Nome + "</td><td>" + v.CodiceFiscale + "</td><td>" + v.NomeVaccino + "</td></tr>");
                        }
                        if (righeDati.Count == 0)
                        {
                            TopMostMessageBox.Show("Le vaccinazioni non sono state inviate...le vaccinazioni potrebbero essere state gia inviate", "Attenzione", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                            return string.Empty;
                        }
                        // The total counts every view, whether or not its Id cell was shown.
                        var Subtitle = "Tot " + immunizationViews.Count.ToString() + " Vaccinazioni";
                        // Rows sort as whole HTML strings, so they order by the Id cell text and
                        // rows with a blank Id come first; Aggregate then joins them with no
                        // separator.
                        var datiTab = righeDati.OrderBy(x => x).Aggregate((a, b) => a + b);
                        htmlEs = "<html>" + intestazione + "<br><hr>" + intestazioneDati + "<table>" + datiTab + "</table><hr>" + Subtitle + "</html>";
                        htmlPage = htmlEs;
                    }
                    catch (System.Exception gg)
                    {
                        // The rethrown exception reaches the outer catch, which blanks the page.
                        throw gg;
                    }
                    return "Vaccinazioni\n" + System.DateTime.Now.ToString("G");
                }
            }
            catch (System.Exception)
            {
                htmlPage = string.Empty;
                return string.Empty;
            }
            finally
            {
                // Runs on every path, including the early returns, so the wait cursor is always
                // reset.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Returns true only when the remote delete reports true; on an exception the view is
        /// flagged in error with image 2 and the message, and false is returned.
        /// </summary>
        private bool ProcessRecord(MilleExtractor.ImmunizationView a)
        {
            dynamic result = null;
            try
            {
                // Resolved at runtime; passes two empty strings, the record id, the patient's
                // fiscal code and the operator's fiscal code.
                result = ((dynamic)callerContext).DeleteVaccinations("", "", a.Id, a.CodiceFiscale, ((Beans.IPdsUser)currentUser).CodiceFiscale);
            }
            catch (System.Exception k)
            {
                a.StatoImg = extractorForm.imageList1.Images[2];
                a.Errore = k.Message;
                a.InErrore = true;
            }

            // After an exception result is still null, so this comparison is false.
            if (result == true)
            {
                a.StatoVaccino = MilleExtractor.enStati.Eliminato;
                a.DaInviare = false;
                a.InErrore = false;
                a.Errore = "";
                a.Stato = a.StatoVaccino.ToString();
                return true;
            }
            else return false;
        }
    }
}
