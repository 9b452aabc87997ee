using Eu.Teltaza.MilleCommons.Utility;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MilleExtractor.Tornerix.StruttureDati
{
    /// <summary>
    /// Root of TornerixPPIPCode.json: one map per ASL section, keyed by the id passed to
    /// GetCodicePPIP. A section absent from the file stays null.
    /// </summary>
    public class TornerixTranscode
    {
        [JsonProperty("201")]
        public Dictionary<string, PPIPCodes[]> Asl201 { get; set; }
        [JsonProperty("202")]
        public Dictionary<string, PPIPCodes[]> Asl202 { get; set; }
        [JsonProperty("203")]
        public Dictionary<string, PPIPCodes[]> Asl203 { get; set; }
        [JsonProperty("test")]
        public Dictionary<string, PPIPCodes[]> test { get; set; }

        [JsonProperty("versione")]
        public string Versione { get; set; }

    }
}
