/*
 * Holds one vaccination record for a patient in typed form: the vaccine-patient association with
 * its dose, dates, place, product, inoculation site, route, vaccinator and COVID details, plus the
 * single vaccinations it covers. It has every field of DatiVaccinaliCalsavio plus Visibilita, but
 * dose number, dates and yes/no flags are int?, DateTime and bool instead of strings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MilleExtractor
{
    public class DatiVaccinali
    {
        // campi per l’associazione vaccino-paziente
        public string CodiceAssociazione { get; set; }
        public string DescrizioneAssociazione { get; set; }
        public string CodiceAVNAssociazione { get; set; }
        /// <summary>
        /// Nullable, so a record with no dose number stays distinct from dose 0.
        /// </summary>
        public int? NumeroDoseAssociazione { get; set; }
        /// <summary>
        /// Non-nullable: if never set it holds DateTime.MinValue rather than null, unlike
        /// DataPrimoTamponePositivoCovid.
        /// </summary>
        public DateTime DataEffettuazione { get; set; }
        public string CodiceUsl { get; set; }
        public string CodiceCentroVaccinale { get; set; }
        public string DescrizioneCentroVaccinale { get; set; }
        public string MnemonicoUnitaErogatrice { get; set; }
        public string DescrizioneUnitaErogatrice { get; set; }
        public DateTime DataOraRegistrazione { get; set; }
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
        public bool ADomicilio { get; set; }
        public bool Gravidanza { get; set; }
        /// <summary>
        /// Kept as text, not bool like ADomicilio and Gravidanza.
        /// </summary>
        public string InfezionePregressaCovid { get; set; }
        public DateTime? DataPrimoTamponePositivoCovid { get; set; }

        public bool Scaduta { get; set; }
        public bool Presunta { get; set; }

        public string IdAssociazione { get; set; }
        public bool Visibilita { get; set; }

        /// <summary>
        /// Has no initializer, so it is null until assigned and readers must check for null before
        /// iterating.
        /// </summary>
        public List<Vaccinazioni> Vaccinazioni { get; set; }


    }

    // Vaccinazioni
    public class Vaccinazioni
    {
        public string CodiceVaccinazione { get; set; }
        public string DescrizioneVaccinazione { get; set; }
        public string CodiceAVNVaccinazione { get; set; }
        /// <summary>
        /// Non-nullable, so an unset dose reads as 0, while the association-level dose above is
        /// int?.
        /// </summary>
        public int NumeroDoseVaccinazione { get; set; }
    }
}
