/*
 * Holds one entry of the Vaccinazioni list in DatiVaccinaliJalvebex, as settable properties with
 * no behavior.
 */
namespace MilleExtractor
{
    public class VaccinazioniJalvebex
    {
        public string CodiceVaccinazione { get; set; }
        public string DescrizioneVaccinazione { get; set; }
        public string CodiceAVNVaccinazione { get; set; }
        public int NumeroDoseVaccinazione { get; set; }
        /// <summary>
        /// These six properties are typed object, so any value fits; check the runtime type before
        /// using one.
        /// </summary>
        public object CodiceCondizioneSanitaria { get; set; }
        public object DescrizioneCondizioneSanitaria { get; set; }
        public object CodiceAVNCondizioneSanitaria { get; set; }
        public object CodiceCondizioneRischio { get; set; }
        public object DescrizioneCondizioneRischio { get; set; }
        public object CodiceAVNCondizioneRischio { get; set; }
    }
}
