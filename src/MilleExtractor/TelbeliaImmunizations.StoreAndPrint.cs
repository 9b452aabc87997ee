/*
 * Records the extra details of a vaccination once it has an id, and builds an HTML summary of the
 * extracted vaccinations. SetInformazioniVaccino passes the vaccine's extra fields and the new id
 * to a VaccinoAdapter built from the main form's connection parameters. It then resets the
 * matching view row to the Inviato state. Stampa reads the shared list, the practitioner and the
 * main form's date pickers, returns the page through its out parameter and returns a time-stamped
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Beans;

namespace MilleExtractor
{
    partial class TelbeliaImmunizations : IExtractor
    {
        /// <summary>
        /// Always returns true when it returns at all; an exception from the adapter reaches the
        /// caller before the row is changed, so the row keeps its old state.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
        {
            IVaccinoAdapter<Vaccino> adapterStoricizzazione = new VaccinoAdapter(mainFrm._connectionParams);
            string motivoVaccinoPerRichiamo = "";
            if (vaccino.MotivoVaccinazione.Count > 0)
            {
                // Only the first reason is used, cut at its first '|': "A|B" gives "A". With no
                // reasons the value stays "".
                motivoVaccinoPerRichiamo = vaccino.MotivoVaccinazione[0].Split('|')[0];
            }
            // Unset nullable flags count as false, so a null campaign or path is sent as "0" and a
            // null Oscurato as false.
            adapterStoricizzazione.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? "1" : "0", vaccino.PercorsoVaccinale.GetValueOrDefault() ? "1" : "0", idVaccino, motivoVaccinoPerRichiamo, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
            v.Id = idVaccino;
            v.DaInviare = false;
            // Image index 1 of the main form's image list is the icon shown together with the
            // Inviato state.
            v.StatoImg = mainFrm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            // Clearing the error text together with InErrore keeps an earlier failure from still
            // showing on a row that is now sent.
            v.Errore = "";
            return true;
        }
       /// <summary>
       /// The result is the page name "VACCINAZIONI_" plus the current time as yyyyMMdd_HHmm. An
       /// empty string means there is no page, either because the list is empty or because building
       /// failed.
       /// </summary>
       public string Stampa(out string htmlPage)
        
        { 
            try
            {
                // The finally block restores the cursor on every path, early returns included.
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;
                // With an empty list, the user sees a warning, and both the page and the name come
                // back empty.
                if (list.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    htmlPage = string.Empty;
                    return "";
                }
                try
                {
                    string head1 = @"<style type=""text/css"">
                                      
                                        .tftable {font-size:12px;color:#333333;width:100%;border-width: 1px;border-color: #729ea5;border-collapse: collapse;}
                                        .tftable th {font-size:12px;background-color:#acc8cc;border-width: 1px;padding: 8px;border-style: solid;border-color: #729ea5;text-align:left;}
                                        .tftable tr {background-color:#ffffff;}
                                        .tftable td {font-size:10px;border-width: 1px;padding: 4px;border-style: solid;border-color: #729ea5;}
                                    </style>";
                    List<string> lineList = new List<string>();
					// Dates use the current culture's short format. The range comes from the main
					// form's pickers; the extraction date is today.
					string headInfo = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">" +
                           "Dott. " + practitioner.Cognome + " " + practitioner.Nome + "<br>" + "Riepilogo estrazione dal " + mainFrm.dpDataDa.Value.ToShortDateString() + " al " + mainFrm.dpDataA.Value.ToShortDateString() + " - " +
                                "Estrazione del " + DateTime.Now.ToShortDateString() + "</p>";
                    // Riga contenente una singola vaccinazione
                    foreach (ImmunizationView v in list)
                    {
                        // Rows still to be sent have no id yet, so the placeholder "DaInviare"
                        // takes its place.
                        bool daInviare = v.DaInviare;
                        lineList.Add("<tr><td>" + (daInviare ? "DaInviare" : v.Id) + "</td><td>" + v.Nome + "</td><td>" + v.CodiceFiscale + "</td>" + "<td>" + v.NomeVaccino + "</td></tr>");
                    }
                    if (lineList.Count == 0)
                    {
                        TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }

                    // The total counts every list entry, whether sent or still pending.
                    string headTotali = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">" +
                           "Totali: <br/>" +
                                "</p>" +

                                "<table class=\"tftable\" border=\"1\">" +
                                "<tr><td>" + "VACCINI: " + list.Count.ToString() + "</td>" + "<td></td>" + "<td></td>" + "<td></td>" + "</tr>" +
                                "<tr><td></td>" + "<td></td>" + "<td></td>" + "<td></td>" + "</tr>" +

                                "</table>";
                         
                     

                    // Ordino la lista e concateno
                    string lines = lineList.OrderBy(o => o).Aggregate((a, b) => a + b);

                    //Creo file html
                    htmlPage = "<html>" + "<head>" + "<title>" +"Elenco vaccinazioni" + "</title>"
                                + head1 + "</head>" + "<body style=\"margin: 10px;\">" +
                                headInfo +
                                "<table class=\"tftable\" border=\"1\">" +
                                "<tr>" +
                                "<th width=\"50px\">Codice Invio</th>" + "<th width=\"170px\">Paziente</th>" + "<th  width=\"130px\">Codice Fiscale</th>" + "<th width=\"110px\">Vaccino</th>" +
                                "</tr>" + lines +
                                "</table>" + 
                                headTotali +
                                "</body></html>";

                 }
                catch (Exception ex)
                {
                    // The rethrown exception is caught by the outer handler, so build errors never
                    // reach the caller and end as an empty result.
                    throw ex;
                }
                return "VACCINAZIONI_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            }
            catch (Exception)
            {
                // No message is shown on this path; the caller only sees the empty name and page.
                htmlPage = ""; return ""; ;
            }
            finally
            {
                // Restoring the default cursor here covers the success path, both early returns
                // and the failure path.
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
