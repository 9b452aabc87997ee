// Stand-in for the OBDANIA gateway of Campania's HCV screening (CampaniaHCV): the client-credentials
// token, the doctor's screening cards (held in obdania-schede.json) and the enrolment and refusal
// receipts, whose body must carry the X-Signature-Payload made with the doctor's certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

        private static readonly HashSet<string> tokens = new HashSet<string>();
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The cards the gateway holds, each with its doctor's fiscal code (cfMedico).</summary>
        private static List<JObject> Schede() => JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(Path.Combine(Dir, "obdania-schede.json")));

        public bool Handles(string method, string path) => path.StartsWith(Root + "/");

        public void Handle(Exchange x)
        {
            if (x.Method == "POST" && x.Path == Root + "/auth/token")
            {
                var form = x.Form();
                form.TryGetValue("grant_type", out var grant);
                form.TryGetValue("client_id", out var id);
                form.TryGetValue("client_secret", out var secret);
                if (grant != "client_credentials" || id == null || id != Utility.HostSettings.Get("OBDANIA_client_id") || secret != Utility.HostSettings.Get("OBDANIA_secret"))
                {
                    x.Json(401, new { error = "invalid_client" });
                    return;
                }
                var token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens.Add(token);
                x.Json(200, new { access_token = token, token_type = "Bearer", expires_in = 300 });
                return;
            }
            bool valid;
            lock (tokens) valid = x.BearerToken() != null && tokens.Contains(x.BearerToken());
            if (!valid)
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
            byte[] firma;
            try { firma = Convert.FromBase64String(x.Header("X-Signature-Payload") ?? ""); }
            catch (FormatException) { firma = new byte[0]; }
            var cer = Utility.HostSettings.Get("OBDANIA_public_certificate") ?? Path.Combine(Dir, "campania_prod.cer");
            using (var rsa = new X509Certificate2(cer).GetRSAPublicKey())
                if (firma.Length == 0 || !rsa.VerifyData(Encoding.UTF8.GetBytes(x.Body), firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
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
            x.Json(200, new { pdf = Convert.ToBase64String(Exchange.Pdf(righe)), idSchedaScreening = (string)scheda["idSchedaScreening"] });
        }
    }
}
