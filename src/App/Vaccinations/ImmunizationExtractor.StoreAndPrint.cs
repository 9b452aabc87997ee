/*
 * Records extra details for a stored vaccine and builds a printable HTML register of the selected
 * immunizations. SetInformazioniVaccino passes the vaccine's fields to a VaccinoAdapter, then
 * moves the matching ImmunizationView into the sent state with its new id. Stampa reads the
 * immunizations list and the form's date range and produces one table row per view. It returns a
 * report title and hands the page back through its out parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Linq;
using System.Net;

using log4net;
using log4net.Config;

using Beans;
using DAO;
using MilleBridge;
using MilleBridge.Constants;
using Eu.Dedalus.MilleCommons.Beans;
using Eu.Dedalus.MilleCommons.Utility;
using Millewin.Contract;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using System.Runtime.Serialization.Json;
using PDS.Contract;
using MilleBridge.Message;
using Newtonsoft.Json;
using MilleExtractor;

namespace App.Vaccinations
{
	internal partial class ImmunizationExtractor : IExtractor
	{
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino)
        {

            IVaccinoAdapter<Vaccino> adapter = new VaccinoAdapter(extractorForm.parameters);
            // The place code is the text before the first '|' of the first reason entry, so
            // "A12|x" gives "A12". With no entries it is an empty string.
            string codiceLuogo = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";

            adapter.SetInformazioniAggiuntiveVaccino(
                 vaccino.IdPazienteMw.IdStr,
                 vaccino.Id,
                 vaccino.SitoInoculo,
                 vaccino.ViaDiSomministrazione,
                 vaccino.CampagnaVaccinale.GetValueOrDefault() ? "SI" : "NI",
                 vaccino.PercorsoVaccinale.GetValueOrDefault() ? "SI" : "NI",
                 idVaccino,
                 codiceLuogo,
                 vaccino.CodicePip,
                 vaccino.CodiceIstatLuogoVaccinazione,
                 vaccino.CodiceDistrettoLuogoVaccinazione,
                 vaccino.Oscurato.GetValueOrDefault()
                );
            // After the adapter call the view is shown as sent and any earlier error is cleared,
            // so it no longer counts as pending.
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = extractorForm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = "";

            return true;
        }

		public string Stampa(out string htmlPage)
		{
			try
			{
				Cursor.Current = Cursors.WaitCursor;

				htmlPage = string.Empty;

				// With nothing selected the user is warned and both the title and the page stay
				// empty.
				if (immunizations.Count == 0)
				{
					TopMostMessageBox.Show("Non è stata selezionata nessuna vaccinazione.", "Stampa eCert - Centro vaccinale", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					htmlPage = string.Empty;
			
					return "";
				}

				try {
					string lowOrHigh = string.Empty;
					List<string> listaReg = new List<string>();

					lowOrHigh = "cert19Full_it_high";
					string header = "<h3>" + WebUtility.HtmlEncode((currentUser as IPdsUser).Cognome) + " " + WebUtility.HtmlEncode((currentUser as IPdsUser).Nome) + " - " +
						extractorForm.dtpDataDal.Value.ToShortDateString() + " - " + extractorForm.dtpDataAl.Value.ToShortDateString() + " - " +
                        DateTime.Now.ToShortDateString() + " - " +"</h3><br /><br />";

					foreach (ImmunizationView v in immunizations)
					{
						string nome = v.Paziente;

						bool isDaInviare = v.DaInviare;
						// Rows still waiting to be sent show an empty ID. All user values are
						// HTML-encoded before they are put into the attribute.
						listaReg.Add("\t<tr aria-label=\"" + "ID:" + (isDaInviare?"": WebUtility.HtmlEncode(v.Id)) + ", Nome:" + WebUtility.HtmlEncode(v.Nome) + " , Codice Fiscale:" + WebUtility.HtmlEncode(v.CodiceFiscale) + ", Vaccino:" + WebUtility.HtmlEncode(v.NomeVaccino) + " \"  onkeyup=\"logKey(this, event)\">");
					}
					if (listaReg.Count == 0)
					{
						TopMostMessageBox.Show("Non è possibile visualizzare la preview poiché non sono stati trovati vaccinazioni con gli attuali parametri di ricerca.", "Stampa eCert - Centro vaccinale", MessageBoxButtons.OK, MessageBoxIcon.Warning);

						return "";
					}

					string footer = "<p>ELENCO VACCINI INVIATI CON PIATTAFORMA eCERT PER " + immunizations.Count + " PAZIENTI</p>";

					// The rows are sorted as whole strings, so in effect they are ordered by the
					// ID text that comes first. Aggregate would throw on an empty list, and the
					// count check above avoids that.
					string righeConAzione = listaReg.OrderBy(riga => riga).Aggregate((current, next) => current + next);
					htmlPage = "<" + lowOrHigh + "><head><title>REGISTRO GIORNALIERO DELLE VACCINAZIONI GREEN PASS</title></head><body >" + header + "<table class=\"t02\"><thead><tr><th>ID</th><th>Nome</th><th>Codice Fiscale</th><th>Vaccino</th></tr></thead><tbody>" + righeConAzione + "\t</tbody></table>" + footer + "</body></html>";

				}
				catch (Exception gg)
				{
					// The rethrow reaches the outer catch, which returns empty results.
					throw gg;
				}


				return "Report del " + DateTime.Now.ToString("dd/MM/yyyy");
			}
			catch (Exception)
			{
				// Any failure leaves the caller with an empty page and an empty title.
				htmlPage = "";

				return "";
			}
			finally
			{
				// The wait cursor is reset on every exit path, including the early returns.
				Cursor.Current = Cursors.Default;
			}
		}
	}
}
