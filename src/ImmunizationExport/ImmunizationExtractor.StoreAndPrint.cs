/*
 * Records a vaccination's extra details through a vaccine adapter and marks its row as sent, and
 * builds an HTML print page of the loaded immunizations. SetInformazioniVaccino takes a view row,
 * its Vaccino and the id it was assigned, passes the vaccine fields on, then flips the row's
 * status fields, which Stampa later reads through DaInviare to decide whether the tracking id is
 * printed. Stampa reads the shared immunizations list, the form's date pickers and the current
 * user, and hands the markup back through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Eu.Dedalus.MilleCommons.Utility;
using Beans;
using MilleExtractor;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter;
using System.Linq;

namespace ImmunizationExport
{
    partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Passes the vaccine's extra fields to the adapter and then marks the view row as sent
        /// with idVaccino as its id; it returns true on every path that reaches the end.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
        {
           

            // The adapter is built over the form's TplpaeinumCollection each time this method is
            // called.
            IVaccinoAdapter<Vaccino> vacAdpt = new VaccinoAdapter(extractorForm.TplpaeinumCollection);
            // Takes the text before the first '|' of the first MotivoVaccinazione entry, so
            // "123|abc" gives "123"; with no entries an empty string is passed.
            string id_int_paziente = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
            // The nullable flags are flattened: null or false gives "0", true gives "1", and a
            // null Oscurato is sent as false.
            vacAdpt.SetInformazioniAggiuntiveVaccino(
                                                               vaccino.IdPazienteMw.IdStr,
                                                               vaccino.Id,              
                                                               vaccino.SitoInoculo,
                                                               vaccino.ViaDiSomministrazione,
                                                                vaccino.CampagnaVaccinale == null || vaccino.CampagnaVaccinale == false ? "0" : "1",
                                                                vaccino.PercorsoVaccinale == null || vaccino.PercorsoVaccinale == false ? "0" : "1",
                                                               idVaccino,
                                                               id_int_paziente,
                                                            vaccino.CodicePip,
                                                            vaccino.CodiceIstatLuogoVaccinazione,
                                                            vaccino.CodiceDistrettoLuogoVaccinazione,
                                                            vaccino.Oscurato == null ? false : (bool)vaccino.Oscurato
                );
            // These assignments run only after the adapter call returns, so an exception there
            // leaves the row unchanged and still pending.
            v.Id = idVaccino;
            v.DaInviare = false;
            // Image index 1 of the form's image list is the icon used for the sent state.
            v.StatoImg = extractorForm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";

            return true;
        }

 
        /// <summary>
        /// Returns a caption such as "Risultato del 05.03.2024" and fills htmlPage with the page;
        /// on an empty list or any exception it returns "" with htmlPage empty.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                // htmlPage must be assigned before any return because it is an out parameter.
                htmlPage = string.Empty;

                if (immunizations.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun vaccino stampabile.",
                      "Stampabile",
                      MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }

                try
                {
                    // The page header, the report title rows and the operator name cast from
                    // currentUser to IPdsUser are concatenated as raw HTML without encoding.
                    string htmlForPrint = "<html>"
                        + "<head>"
                        + "<title>Stampa dei Vaccini</title>"
                        + "</head>"
                        + "<body> ";

                    string resHtml = "<table width='600px' align=\"center\"><col width=\"600px\"><tr style=\"height:45px\"><td  align=\"center\" colspan=\"2\"><Font size='3' face='Arial'><b>PREVENTIVO DELL'INSIEME DI   VACCINI DA RITIRARE</b></Font></td></tr>"
                                        + "<tr style=\"height:25px\"><td  align=\"center\" colspan=\"2\"> <Font size='2' face='Arial'> <b>" + "Operatore: " + ((IPdsUser)currentUser).Cognome + " " + ((IPdsUser)currentUser).Nome + "</b> </Font> </td> </tr>"
                                        + "<tr style=\"height:25px\"><td  align=\"center\" colspan=\"2\"><Font size='2' face='Arial'>  <b>" + " Erogati dal :" + extractorForm.DataInzioCors.Value.ToShortDateString() + "   al  :" + extractorForm.DataFineCors.Value.ToShortDateString() + "</b> </Font> </td></tr>"
                                        + "<tr style=\"height:25px\"><td  align=\"center\" colspan=\"2\"><Font size='2' face='Arial'> <b>" + " di  " + DateTime.Now.ToShortDateString() + "</b> </Font> </td></tr>";
                    List<string> dm = new List<String>();

                    foreach (ImmunizationView imm in immunizations)
                    {
                        // Rows still waiting to be sent print an empty tracking cell; sent rows
                        // show their Id.
                        var daInviare = imm.DaInviare;

                        dm.Add("<tr style=\"width:600px;\">" +
                                                                 "<td align=\"left\" style=\"width:150px;\" ><Font size='2' face='Arial'> " +(daInviare ? "" :imm.Id) + "</Font></td>" +
                                                                 "<td align=\"left\" style=\"width:450px;\" ><Font size='2' face='Arial'>" + imm.Nome + "</Font></td>" +
                                                                 "<td align=\"left\" style=\"width:100px;\" ><Font size='2' face='Arial'>" + imm.CodiceFiscale + "</Font></td>" +
                                                                 "<td align=\"left\" style=\"width:100px;\" ><Font size='2' face='Arial'>" + imm.NomeVaccino + "</Font></td>" +
                                                                 "</tr>"
                                   );
                    }


                    // Stops with a message and an empty result when no rows were collected.
                    if (dm.Count == 0)
                    {
                        TopMostMessageBox.Show("Non ci sono vaccini da stampare!",
                                  "Stampa delle vaccinazioni",
                                  MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }

                    var tr_risultati = "<tr style=\"border: 1px solid pink; background-color: lavender \"><td align=\"left\" style=\"width:200px;\"><Font size='2' face='Arial'><b> Tracking</b></Font></td>" +
                                                                                 "<td align=\"left\" style=\"width:200px;\"><Font size='2' face='Arial'><b> Paziente</b></Font></td>" +
                                                                                 "<td align=\"left\" style=\"width:100px;\"><Font size='2' face='Arial'><b> Codice Fiscale</b></Font></td>" +
                                                                                 "<td align=\"left\" style=\"width:300px;\"><Font size='2' face='Arial'><b> Vaccino</b></Font></td>" +
                                                                                "</tr>";
                    // The total counts every loaded immunization, whether or not it was sent; the
                    // string closes the cell that the final concatenation opens.
                    string tr_tot = " Vaccinazioni Erogate: " + immunizations.Count.ToString() + " </td></tr>";

                    // Rows are sorted by their full markup, which starts with the tracking cell,
                    // and Aggregate joins them with "<br />"; Aggregate needs at least one row,
                    // which the checks above ensure.
                    var stampabile = String.Join("\n", dm.OrderBy(m => m.ToString()).Aggregate((m, n) => m + "<br />" + n));

                    htmlPage = htmlForPrint + resHtml + tr_risultati + stampabile
                        + "<tr><td align=\"left\" colspan=\"4\"><Font size='2' face='Arial'>" + tr_tot
                        + "</table></body></html>";
                }
                catch (Exception ex)
                {
                    // The rethrown exception is caught by the outer handler, so callers only see
                    // an empty result, never the exception.
                    throw ex;
                }

                return "Risultato del " + DateTime.Now.ToString("dd.MM.yyyy");
            }
            catch (System.Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                // Restores the normal cursor on every exit path, including the early returns.
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
