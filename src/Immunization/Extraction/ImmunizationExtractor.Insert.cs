/*
 * Sends one vaccination to a remote service through dynamicContext and, if the reply is accepted,
 * stores extra vaccination details through a local adapter and marks the view row as sent.
 * SendVaccination finds the doctor's user, fills in a missing lot expiry from a lot search, then
 * calls InsertVaccinazione. A non-empty reply without "ERROR" is passed to SetInformazioniVaccino
 * as the new id. Any other reply leaves the row in error and still to send. Row state is shown
 * with imageList1 images: index 1 means sent and index 2 means error.
 */
using DAO.Millewin;
using log4net;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Immunization.Extraction
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Returns true only when the remote insert is accepted and SetInformazioniVaccino
        /// finishes.
        /// </summary>
        private bool SendVaccination(ImmunizationView immunizationView, Beans.Vaccino v, string username, string password, string idVaccino, string paziente, Beans.IPaziente _paziente, bool idealisPlugin, string tipoVaccinoFornito)

        {

            Beans.IUser mw1 = null;



            try
            {

                // Uses the responsible doctor's id if there is one, otherwise the executing
                // doctor's. If the lookup throws, mw1 stays null, so the insert call below fails
                // into its catch block and the row is marked in error.
                Beans.Interface.IIdMw mw = v.IdMedicoResponsabile ?? v.IdMedico;

                mw1 = ((MilleBridge.Adapter.Interface.IUserAdapter<Beans.IUser>)new MilleBridge.Adapter.UserAdapter(extractorForm._connectionParams)).GetUserFromId(mw.IdStr);

            }

            catch (Exception ex)
            {

            }

            if (v.LottoScadenza == null)
            {

                RestResponse response = null;
                // The lot list is fetched only when the expiry is missing. The reply is read only
                // if its body contains "success".
                response = dynamicContext.SearchLotti(((Beans.IPdsUser)currentUser).CodiceAsl, v.CodiceCodifa, extractorForm.username, extractorForm.password, string.Empty);

                if (response.Content.Contains("success"))
                {
                    try
                    {
                        // Find returns null when no lot code equals idVaccino. The exception that
                        // follows is caught, and LottoScadenza stays null.
                        DateTime scadenzaLotto = JsonConvert.DeserializeObject<List<LottiResponse>>(response.Content, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })
                           .Find(x => x.CodiceLotto == idVaccino).DataScadenza;
                        v.LottoScadenza = scadenzaLotto;
                    }
                    catch (Exception ex)
                    {

                    }
                }

                ;
            }

            dynamic qw = null;

            try
            {
                qw = dynamicContext.InsertVaccinazione(username, password, v.Id, v.IdPazienteMw.IdStr, mw1.IdMw.IdStr, v.PregressoCovid == "S" ? "S" : v.PregressoCovid, v.TamponeCovid,
                idVaccino, "IT", v.CodiceIstatLuogoVaccinazione, v.SitoInoculo, v.ViaDiSomministrazione, v.CodiceCodifa, tipoVaccinoFornito, v.FornitoDaAsl == true ? "S" : "N", v.DataEsecuzione, v.DataScadenza
                );
            }
            catch (Exception exc)
            {
                immunizationView.StatoImg = extractorForm.imageList1.Images[2];
                immunizationView.Errore = exc.Message;
                immunizationView.InErrore = true;
            }

            // qw is dynamic. A reply counts as accepted when it is non-empty and has no "ERROR";
            // that reply string becomes the record's id.
            if (!string.IsNullOrEmpty(qw) && !((string)qw).Contains("ERROR"))
            {

                return SetInformazioniVaccino(immunizationView, v, qw);
            }
            else
            {
                // If qw is null because the call threw, the exception message set above is kept.
                // Otherwise Errore is cleared and then filled from the reply with "ERROR" removed,
                // so "ERROR lotto" shows as "Errore: lotto".
                var errore = ((string)qw)?.Replace("ERROR", "");
                if (qw != null)
                    immunizationView.Errore = "";
                if (!String.IsNullOrEmpty(errore))
                    immunizationView.Errore = "Errore:" + errore;
                immunizationView.InErrore = true;
                immunizationView.StatoImg = extractorForm.imageList1.Images[2];
                // Keeps the row pending so it can be sent again.
                immunizationView.DaInviare = true;
                return false;
            }

        }

        private bool SetInformazioniVaccino(ImmunizationView v, Beans.Vaccino vaccino, string idVaccino)
        {
            MilleBridge.Adapter.Interface.IVaccinoAdapter<Beans.Vaccino> adapter = new MilleBridge.Adapter.VaccinoAdapter(extractorForm._connectionParams);
            // Only the first motivation is sent, cut at its first '|'. An empty list sends "".
            var motivazione = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";

            // Flags are sent as "S" only when they are true and "N" otherwise. Oscurato is passed
            // as true only when it is true.
            adapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione,
                vaccino.CampagnaVaccinale == true ? "S" : "N", vaccino.PercorsoVaccinale == true ? "S" : "N", idVaccino, motivazione,
                vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato == true);
            // The row takes the id returned by the remote insert, moves to the sent state, and has
            // its error cleared.
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = extractorForm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = string.Empty;

            return true;

        }
    }

}
