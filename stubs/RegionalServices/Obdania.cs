// Stand-in for the OBDANIA gateway of Campania's HCV screening (CampaniaHCV): the client-credentials
// token, the doctor's screening cards (held in obdania-schede.json) and the enrolment and refusal
// receipts, whose body must carry the X-Signature-Payload made with the doctor's certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegionalServices
{
    public sealed class Obdania : IServiceHandler
    {
        private const string Root = "/obdania";
        private const string Lista = Root + "/scrhcv/v1/query/lista-schede/";
        private const string Arruolamento = Root + "/scrhcv/v1/cmd/stampa-ricevuta-arruolamento";
        private const string Rinuncia = Root + "/scrhcv/v1/query/stampa-ricevuta-rinuncia";

        private static readonly TokenStore tokens = new TokenStore();
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The cards the gateway holds, each with its doctor's fiscal code (cfMedico).</summary>
        private static List<JObject> Schede() => JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(Path.Combine(Dir, "obdania-schede.json")));

        public bool Handles(string method, string path) => path.StartsWith(Root + "/");

        public void Handle(Exchange x)
        {
            if (x.Method == "POST" && x.Path == Root + "/auth/token")
            {
                tokens.AnswerClientCredentials(x, "OBDANIA_client_id", "OBDANIA_secret");
                return;
            }
            if (!tokens.IsValid(x.BearerToken()))
                x.Json(401, new { error = "invalid_token" });
            else if (x.Method == "GET" && x.Path.StartsWith(Lista))
            {
                var cfMedico = x.Path.Substring(Lista.Length);
                x.Json(200, Schede().Where(s => (string)s["cfMedico"] == cfMedico).Select(s => { var c = (JObject)s.DeepClone(); c.Remove("cfMedico"); return c; }).ToList());
            }
            else if (x.Method == "POST" && (x.Path == Arruolamento || x.Path == Rinuncia))
                Ricevuta(x, x.Path == Rinuncia);
            else
                x.Json(404, new { error = "not found", path = x.Path });
        }

        /// <summary>Checks the signature over the exact body, then the card, and answers the receipt PDF.</summary>
        private static void Ricevuta(Exchange x, bool rinuncia)
        {
            var cer = Utility.HostSettings.Get("OBDANIA_public_certificate") ?? Path.Combine(Dir, "campania_prod.cer");
            if (!x.SignedWith(cer))
            {
                x.Json(403, new { error = "firma non valida" });
                return;
            }
            var req = JObject.Parse(x.Body);
            if ((string)req["ruolo"] != "mmg" || (string)req["idProgramma"] != "220")
            {
                x.Json(400, new { error = "ruolo o programma non ammessi" });
                return;
            }
            var scheda = Schede().FirstOrDefault(s => (string)s["idSchedaScreening"] == (string)req["idSchedaScreening"]
                && (string)s["idAssistito"] == (string)req["idAssistito"] && (string)s["cfMedico"] == (string)req["cfUtente"]);
            if (scheda == null || rinuncia != ((string)scheda["descrizioneStato"] ?? "").Contains("Rinuncia"))
            {
                x.Json(404, new { error = "scheda non trovata o in altro stato" });
                return;
            }
            var righe = new[]
            {
                rinuncia ? "Ricevuta di rinuncia allo screening HCV" : "Ricevuta di arruolamento allo screening HCV",
                "Scheda: " + scheda["idSchedaScreening"] + "  Programma: " + scheda["descrizioneProgramma"],
                "Assistito: " + scheda["idAssistito"],
                "Stato: " + scheda["descrizioneStato"] + "  Data arruolamento: " + scheda["dataArruolamento"],
                "Medico: " + req["cfUtente"],
                "Rilasciata il " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            };
            x.Json(200, new { pdf = Convert.ToBase64String(StandIns.Pdf.Make(righe)), idSchedaScreening = (string)scheda["idSchedaScreening"] });
        }
    }
}
