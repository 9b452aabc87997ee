// Stand-in for Campania's Sinfonia service of rapid (antigen) tests, POST /antigenici (the Swagger
// client's base path): it takes an AntigeniciInput with a SORESA token (Soresa.cs), checks its
// required fields, keeps the test and answers AntigeniciOutput with the protocol it gives; a test
// of the same patient, day and type already received is refused as a duplicate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegionalServices
{
    public sealed class Sinfonia : IServiceHandler
    {
        /// <summary>The tests received, each with the "protocollo" given.</summary>
        public static readonly List<JObject> Ricevuti = new List<JObject>();

        public bool Handles(string method, string path) => method == "POST" && path == "/antigenici";

        public void Handle(Exchange x)
        {
            if (!Soresa.IsValidToken(x.BearerToken())) { x.Json(401, new { message = "Token assente o scaduto" }); return; }
            JObject t;
            try { t = JObject.Parse(x.Body); }
            catch (JsonException) { x.Json(400, new { message = "Corpo non valido" }); return; }
            var errori = Validate(t);
            if (errori.Count > 0) { x.Json(400, new { message = string.Join("; ", errori) }); return; }
            lock (Ricevuti)
            {
                if (Ricevuti.Any(r => new[] { "cfAssistito", "dataEsecuzioneTestSierologico", "tipologiaTest" }.All(k => JToken.DeepEquals(r[k], t[k]))))
                {
                    x.Json(409, new { message = "Tampone esistente salvato nei duplicati" });
                    return;
                }
                t["protocollo"] = "SINF" + DateTime.Now.ToString("yyyyMMdd") + (Ricevuti.Count + 1).ToString("D5");
                Ricevuti.Add(t);
            }
            x.Json(200, new { message = (string)t["protocollo"] });
        }

        /// <summary>The service's rules on AntigeniciInput: required fields, dates yyyy/MM/dd, the enumerations' values.</summary>
        private static List<string> Validate(JObject t)
        {
            var errori = new[] { "cfAssistito", "cfMedicoTitolare", "dataEsecuzioneTestSierologico", "dataEsitazioneTest", "idUtenteRichiedente", "oraEsitazioneTest", "orarioTest" }
                .Where(k => string.IsNullOrWhiteSpace((string)t[k])).Select(k => k + " obbligatorio").ToList();
            foreach (var k in new[] { "dataEsecuzioneTestSierologico", "dataEsitazioneTest" })
                if (!string.IsNullOrWhiteSpace((string)t[k]) && !DateTime.TryParseExact((string)t[k], "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    errori.Add(k + " non valida: " + t[k]);
            if (!new[] { "P", "N", "NV" }.Contains((string)t["risultato"])) errori.Add("risultato non valido");
            if (!new[] { "Medico presso studio", "Medico presso altro", "Farmacia", "MedicinaUrgenzaTerritoriale", "Laboratorio" }.Contains((string)t["soggettoOperatore"])) errori.Add("soggettoOperatore non valido");
            if (t["aslOperatore"] != null && !new[] { "201", "202", "203", "204", "205", "206", "207" }.Contains((string)t["aslOperatore"])) errori.Add("aslOperatore non valida");
            if (t["tipologiaTest"]?.Type != JTokenType.Integer || (long)t["tipologiaTest"] <= 0) errori.Add("tipologiaTest obbligatoria");
            return errori;
        }
    }
}
