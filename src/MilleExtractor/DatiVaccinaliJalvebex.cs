/*
 * Plain data holders with auto-properties and no logic. DatiVaccinaliJalvebex carries one record's
 * fields, almost all as strings, and nests a list of VaccinazioniJalvebex.
 * DatiVaccinaliExportJalvebex wraps a list of those records with a Success flag and a Message.
 * Nothing here validates or links the values, so callers fill and read them directly.
 */
using System.Collections.Generic;

namespace MilleExtractor
{
    public class DatiVaccinaliJalvebex
    {
        public string CodiceAssociazione { get; set; }
        public string DescrizioneAssociazione { get; set; }
        public string CodiceAVNAssociazione { get; set; }
        /// <summary>
        /// Held as a string, while NumeroDoseVaccinazione in VaccinazioniJalvebex is an int, so
        /// comparing the two needs a conversion.
        /// </summary>
        public string NumeroDoseAssociazione { get; set; }
        /// <summary>
        /// Dates and times in this class are strings, so no format is enforced and ordering them
        /// needs parsing first.
        /// </summary>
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
        public string ADomicilio { get; set; }
        public string Gravidanza { get; set; }

        public string InfezionePregressaCovid { get; set; }
        public string DataPrimoTamponePositivoCovid { get; set; }
        /// <summary>
        /// These two flags are the only bool properties and read false when never set.
        /// </summary>
        public bool Scaduta { get; set; }
        public bool Presunta { get; set; }


        public string IdAssociazione { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null until assigned; check before iterating.
        /// </summary>
        public List<VaccinazioniJalvebex> Vaccinazioni { get; set; }
    }

    public class DatiVaccinaliExportJalvebex
    {
        /// <summary>
        /// Nothing ties Success to DatiVaccinali: a false Success can still come with a list, and a
        /// true one with null.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<DatiVaccinaliJalvebex> DatiVaccinali { get; set; }
    }
}
