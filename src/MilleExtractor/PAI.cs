/*
 * Holds one PAI record as settable properties with no behavior; identifiers are ints, while dates
 * and names are strings.
 */
namespace MilleExtractor
{
    public class PAI
    {

        /// <summary>
        /// Unset int properties read 0, so 0 cannot be told apart from a missing value.
        /// </summary>
        public int IdPAI { get; set; }

        public string DataAutorizzazione { get; set; }

        public int IdDocumentoFirmato { get; set; }

        public int Distretto { get; set; }

        public string CodiceFiscale { get; set; }

        public string CognomeAssistito { get; set; }

        public string NomeAssistito { get; set; }

        public int TipologiaAssistenzaAutorizzata { get; set; }

        public string DataConcessioneAutorizzazione { get; set; }

        public string DataInizioRiferimento { get; set; }

        public string DataFineRiferimento { get; set; }

        /// <summary>
        /// Null until assigned; check before enumerating.
        /// </summary>
        public string[] ElencoMediciResponsabili { get; set; }

    }
}
