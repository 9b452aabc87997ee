/*
 * Sends an update for an already registered vaccination to the remote service, then syncs the
 * local record and the on-screen row with the result. The ImmunizationView row is changed in
 * place: image 1 of the main form's image list marks it as sent and image 2 marks it as in error.
 * Extra vaccine details are written locally only after the service answers OK.
 */
using Beans;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Forms;

namespace MilleExtractor
{
    internal partial class TelbeliaImmunizations : IExtractor
    {
        /// <summary>
        /// Returns true only when the service reports esito "OK". An exception, an error list or
        /// any other response returns false.
        /// </summary>
        private bool AggiornaVaccino(ImmunizationView v, Beans.Vaccino vaccino, string condizioneRischio, string categoriaRischio, string lotto, string expdate, Beans.IPaziente paziente, bool oscurato, string gravidanza)
        {
            // Stays null if the call throws, so neither result branch below runs and the method
            // returns false.
            dynamic response = null;
            try
            {
                // Date-only execution date; contact details are sent only for codes starting
                // "CO0". If FornitoDaAsl has no value, reading .Value throws, and the row is
                // marked as failed by the catch.
                response = sist.Servizi.UpdateVaccinazione(
                                    v.Id,
                                    oscurato,
                                    categoriaRischio,
                                    vaccino.CodiceCodifa,
                                    paziente.CodiceFiscale,
                                    practitioner.CodiceFiscale,
                                    "160" + practitioner.CodiceAsl,
                                    condizioneRischio,
                                    vaccino.DataEsecuzione?.ToString("yyyy-MM-dd"),
                                    vaccino.FornitoDaAsl.Value ? "01" : "03",
                                    lotto,
                                    expdate,
                                    GetInoculo(vaccino).Item1,
                                    GetTipoErogatore(),
                                    GetViaDiSomministrazione(vaccino).Item1,
                                    gravidanza,
                                    (vaccino.Luogo == LuogoEsecuzioneVaccino.Territorio) ? "1" : "0",
                                    vaccino.CodiceVaccino.StartsWith("CO0") ? paziente.Cellulare : string.Empty, 
                                    vaccino.CodiceVaccino.StartsWith("CO0") ? paziente.Email : string.Empty);
            }
            catch (Exception ex)
            {
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = ex.Message;
                v.InErrore = true;
            }

            // The null-conditional guard covers both a thrown call and a response without a
            // successo part.
            if (response?.successo != null && response.successo.esito == "OK")
            {
                IVaccinoAdapter<Beans.Vaccino> adapter = new VaccinoAdapter(mainFrm._connectionParams);
                // Keeps the text before the first '|' of the first reason, so "A|desc" becomes
                // "A"; with an empty list it is "".
                var motivoTmp = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";

                //Inserimento dati aggiuntivi vaccino
                adapter.SetInformazioniAggiuntiveVaccino(
                    vaccino.IdPazienteMw.IdStr,
                    vaccino.Id,
                    vaccino.SitoInoculo,
                    vaccino.ViaDiSomministrazione,
                    vaccino.CampagnaVaccinale.GetValueOrDefault() ? "1" : "0",
                    vaccino.PercorsoVaccinale.GetValueOrDefault() ? "1" : "0",
                    response.successo.idVaccinazione,
                    motivoTmp,
                    vaccino.CodicePip,
                    vaccino.CodiceIstatLuogoVaccinazione,
                    vaccino.CodiceDistrettoLuogoVaccinazione,
                    vaccino.Oscurato.GetValueOrDefault()
                );

                // The row's Id is replaced by the id the service returns.
                v.Id = (string)response.successo.idVaccinazione;
                v.DaInviare = false;
                v.StatoImg = mainFrm.imageList1.Images[1];
                v.StatoVaccino = enStati.Inviato;
                v.InErrore = false;
                v.Errore = "";
                v.Stato = v.StatoVaccino.ToString();

                return true;
            }
            else if (response?.errore != null && response.errore.Length > 0)
            {
                foreach (var err in response.errore)
                {
                    // Appends to any existing message, so an empty one becomes " - d1 - d2".
                    v.Errore = v.Errore + " - " + err.descrizione;
                }
                v.InErrore = true;
                v.StatoImg = mainFrm.imageList1.Images[2];
            }

            // A response with neither an OK result nor errors leaves the row unchanged.
            return false;
        }
    }
}
