/*
 * Sends one vaccination to a remote regional service and records the result on its view row. The
 * responsible doctor's fiscal code is looked up first, and the practitioner's is kept if that
 * fails. The request is built from vaccine and patient fields. An OK answer, or an L00010 error
 * carrying an id, hands the returned id to SetInformazioniVaccino; other errors mark the row as
 * failed and to be sent again.
 */
namespace MilleExtractor {
    using Beans;
    using Beans.Interface;
    using MilleBridge.Adapter;
    using MilleBridge.Adapter.Interface;
    using System;
    using System.Data.OleDb;
    using System.Windows.Forms;
    /// <summary>
    /// Classe per l'estrazione delle vaccinazioni organizzata sulla base delle specifiche della Regione Telbelia
    /// </summary>
    internal partial class TelbeliaImmunizations : IExtractor {
        /// <summary>
        /// Returns true only when SetInformazioniVaccino accepts an id taken from the response.
        /// </summary>
        private bool InviaVaccino(ImmunizationView v, Vaccino vaccino, string condizioneRischio, string categoriaRischio, string lotto, string expdate, IPaziente paziente, bool oscurato, string gravidanza) {
            string codiceFiscaleMedico = practitioner.CodiceFiscale;
            dynamic responso = null;
            try {
                // Any failure in the lookup or the cast leaves the practitioner's fiscal code in
                // place.
                codiceFiscaleMedico = (((IUserAdapter<IUser>)new UserAdapter(mainFrm._connectionParams)).GetUserFromId(vaccino.IdMedicoResponsabile.IdStr) as IPdsUser).CodiceFiscale;
            } catch (Exception) { }
            try {

                // Codes starting with CO0 always send "01" plus the patient's mobile and email;
                // other codes send "01" if FornitoDaAsl is true, else "03".
                responso = sist.Servizi.SetVaccinazione(
                        oscurato,
                        categoriaRischio,
                        vaccino.CodiceCodifa,
                        paziente.CodiceFiscale,
                        codiceFiscaleMedico,
                        "160" + practitioner.CodiceAsl,
                        condizioneRischio,
                        vaccino.DataEsecuzione == null ? null : vaccino.DataEsecuzione.Value.ToString("yyyy-MM-dd"),
                        vaccino.CodiceVaccino.StartsWith("CO0") ? "01" : (vaccino.FornitoDaAsl.Value ? "01" : "03"),
                        lotto,
                        expdate,
                        GetInoculo(vaccino).Item1,
                        GetTipoErogatore(),
                        GetViaDiSomministrazione(vaccino).Item1,
                        gravidanza,
                        vaccino.Luogo == LuogoEsecuzioneVaccino.Territorio ? "1" : "0",
                        vaccino.CodiceVaccino.StartsWith("CO0") ? paziente.Cellulare : string.Empty,
                        vaccino.CodiceVaccino.StartsWith("CO0") ? paziente.Email : string.Empty);
            } catch (Exception e) {
                // After an exception responso stays null, so neither branch below runs, DaInviare
                // is not set and the method returns false.
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = e.Message;
                v.InErrore = true;
            }
            if (responso != null && responso.successo != null && responso.successo.esito == "OK") {
                if (SetInformazioniVaccino(v, vaccino, responso.successo.idVaccinazione))
                    return true;
            }
            else if (responso != null && responso.errore != null && responso.errore.Length > 0) {
                // Descriptions are concatenated, so two errors "A" and "B" give " - A - B".
                v.Errore = "";
                foreach (var errore in responso.errore) {
                    v.Errore += " - " + errore.descrizione;
                    // Returning here skips any later error descriptions and leaves InErrore unset.
                    if (errore.codice == "L00010" && errore.idVaccinazione != null && errore.idVaccinazione.Length > 0)
                        return SetInformazioniVaccino(v, vaccino, errore.idVaccinazione);
                }
                v.InErrore = true;
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.DaInviare = true;
            }
            // Also reached when the response has neither success nor errors, or when
            // SetInformazioniVaccino refuses an OK id.
            return false;
        }
    }
}
