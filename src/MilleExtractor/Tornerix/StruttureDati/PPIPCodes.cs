/*
 * One entry of the PPIP transcode table. TornerixTranscoder picks among entries by Type, "M" or
 * "P", and skips an entry with an empty Code when listing codes.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace MilleExtractor.Tornerix.StruttureDati
{
    public class PPIPCodes
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("codeMW_trasmesso")]
        public string CodeMW_trasmesso { get; set; }

        [JsonProperty("valore")]
        public string Valore { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }


    }
}
