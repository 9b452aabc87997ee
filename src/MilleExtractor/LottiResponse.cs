/*
 * Holds one JSON record's five values, each read from the property of the same name.
 */
using Newtonsoft.Json;
using System;

namespace MilleExtractor
{
    // Lotti
    public class LottiResponse
    {
        [JsonProperty("CodiceLotto")]
        public string CodiceLotto { get; set; }
        /// <summary>
        /// A JSON record without DataScadenza leaves this at DateTime.MinValue.
        /// </summary>
        [JsonProperty("DataScadenza")]
        public DateTime DataScadenza { get; set; }
        [JsonProperty("CodiceAIC")]
        public string CodiceAIC { get; set; }
        [JsonProperty("CodiceNomeCommerciale")]
        public string CodiceNomeCommerciale { get; set; }
        [JsonProperty("CodiceAssociazione")]
        public string CodiceAssociazione { get; set; }
    }
}
