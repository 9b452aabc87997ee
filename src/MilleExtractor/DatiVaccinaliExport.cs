/*
 * Holds the JSON reply of an export: a success flag, a message and a list of DatiVaccinali
 * records.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MilleExtractor
{
    public class DatiVaccinaliExport
    {
        [JsonProperty("Success")]
        public bool Success { get; set; }
        [JsonProperty("Message")]
        public string Message { get; set; }
        [JsonProperty("DatiVaccinali")]
        public List<DatiVaccinali> DatiVaccinali { get; set; }

    }
}
