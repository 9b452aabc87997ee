/*
 * Models a vaccination export in mostly textual form: DatiVaccinaliExportCalsavio wraps a Success
 * flag, a Message and a list of DatiVaccinaliCalsavio records, each of which holds a list of
 * VaccinazioniCalsavio. Apart from Scaduta and Presunta, every record field is a string, including
 * dose number, dates and yes/no flags. Any conversion to the typed fields of DatiVaccinali must
 * therefore parse that text and handle values that don't parse.
 */
using System.Collections.Generic;

namespace MilleExtractor
{
    public class DatiVaccinaliCalsavio
    {
        public string CodiceAssociazione { get; set; }
        public string DescrizioneAssociazione { get; set; }
        public string CodiceAVNAssociazione { get; set; }
        /// <summary>
        /// A string here, so text that isn't a number still fits, and mapping it to the int? of
        /// DatiVaccinali has to cope with that.
        /// </summary>
        public string NumeroDoseAssociazione { get; set; }
        public string DataEffettuazione { get; set; }
        public string CodiceUsl { get; set; }
        public string CodiceCentroVaccinale { get; set; }
        public string DescrizioneCentroVaccinale { get; set; }
        public string MnemonicoUnitaErogatrice { get; set; }
        public string DescrizioneUnitaErogatrice { get; set; }
        public string DataOraRegistrazione { get; set; }
        public string CodiceLotto { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public string DescrizioneNomeCommerciale { get; set; }
        public string CodiceAic { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string DescrizioneSitoInoculazione { get; set; }
        public string CodiceAVNSitoInoculazione { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string DescrizioneViaSomministrazione { get; set; }
        public string CodiceAVNViaSomministrazione { get; set; }
        public string CodiceComuneEffettuazione { get; set; }
        public string DescrizioneComuneEffettuazione { get; set; }
        public string CodiceISTATComuneEffettuazione { get; set; }
        public string CodiceFiscaleVaccinatore { get; set; }
        public string NominativoVaccinatore { get; set; }
        public string CodiceStruttura { get; set; }
        public string LuogoSomministrazione { get; set; }
        /// <summary>
        /// Text rather than bool, so whatever form the flag takes is kept as is.
        /// </summary>
        public string ADomicilio { get; set; }
        public string Gravidanza { get; set; }
        public string InfezionePregressaCovid { get; set; }
        public string DataPrimoTamponePositivoCovid { get; set; }
        /// <summary>
        /// Scaduta and Presunta are the only non-string record fields, and they read false when
        /// never set.
        /// </summary>
        public bool  Scaduta { get; set; }
        public bool  Presunta { get; set; }
        public string IdAssociazione { get; set; }
        /// <summary>
        /// No initializer, so it is null until set, as is the DatiVaccinali list of the export
        /// wrapper.
        /// </summary>
        public List<VaccinazioniCalsavio> Vaccinazioni {get;set;}
    }
    public class DatiVaccinaliExportCalsavio
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<DatiVaccinaliCalsavio> DatiVaccinali { get; set; }
    }

    public class VaccinazioniCalsavio
    {
        public string CodiceVaccinazione { get; set; }
        public string DescrizioneVaccinazione { get; set; }
        public string CodiceAVNVaccinazione { get; set; }
        public int NumeroDoseVaccinazione { get; set; }
        /// <summary>
        /// Typed as object, so these condition fields accept a value of any shape, and readers must
        /// check its runtime type.
        /// </summary>
        public object CodiceCondizioneSanitaria { get; set; }
        public object DescrizioneCondizioneSanitaria { get; set; }
        public object CodiceAVNCondizioneSanitaria { get; set; }
        public object CodiceCondizioneRischio { get; set; }
        public object DescrizioneCondizioneRischio { get; set; }
        public object CodiceAVNCondizioneRischio { get; set; }
    }
}
