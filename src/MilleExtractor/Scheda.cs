/*
 * Flattens one screening record of a patient into strings: name and patient id, first-level fields
 * (programme, state, contact mode, enrolment, result, suggested lab, exam date and service), then
 * second-level fields of the same kind, then the record and programme ids. Every date is held as
 * text, so no date format is enforced.
 */
namespace MilleExtractor
{
    public class Scheda
    {
        public string nome { get; set; }
        public string idAssistito { get; set; }

        #region PRIMO LIVELLO
        public string descrizioneProgramma { get; set; }
        public string descrizioneStato { get; set; }
        public string descrizioneModalitaContatto { get; set; }
        public string dataArruolamento { get; set; }
        public string descrizioneEsitoILivello { get; set; }
        public string descrizioneLaboratorioSuggeritoILivello { get; set; }
        public string dataEsecuzioneEsameILivello { get; set; }
        public string descrizionePrestazioneILivello { get; set; }
        #endregion

        #region SECONDO LIVELLO
        public string dataArruolamentoIILivello { get; set; }
        public string descrizionePrestazioneIILivello { get; set; }
        public string descrizioneEsitoIILivello { get; set; }
        public string descrizioneLaboratorioSuggeritoIILivello { get; set; }
        public string dataEsecuzioneEsameIILivello { get; set; }
        #endregion
        /// <summary>
        /// idSchedaScreening and idProgramma match the fields of the same names in RicevutaRequest.
        /// </summary>
        public string idSchedaScreening { get; set; }
        public string idProgramma { get; set; }
    }
}
