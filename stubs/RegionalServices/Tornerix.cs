// Stand-in for the Tornerix PPIP receiver (wsAsterReceiver) that TornerixPIPP calls: the token
// (auth/get_token) and the send of the doctor's PPIP services (prestazioniMillewin/create).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RegionalServices
{
    public sealed class TornerixPpip : IServiceHandler
    {
        private const string TokenPath = "/wsAsterReceiver/rest/auth/get_token";
        private const string SendPath = "/wsAsterReceiver/rest/prestazioniMillewin/create";

        private static readonly TokenStore tokens = new TokenStore();

        /// <summary>The requests received and accepted, as sent (Publ_Prestazioni).</summary>
        public static readonly List<JObject> Received = new List<JObject>();

        public bool Handles(string method, string path) => method == "POST" && (path == TokenPath || path == SendPath);

        public void Handle(Exchange exchange)
        {
            if (exchange.Path == TokenPath) Token(exchange);
            else Send(exchange);
        }

        /// <summary>
        /// The credentials the plug-in sends: those of TORNERIX_PPIP_ASTERCLOUD_OPTIONS (hex of
        /// "user|pwd") when it has two fields, else the plug-in's own defaults.
        /// </summary>
        private static string[] Credentials()
        {
            var fields = Utility.StringUtils.HexToString(Utility.HostSettings.Get("TORNERIX_PPIP_ASTERCLOUD_OPTIONS") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            return fields.Length >= 2 ? fields : new[] { "USER_MMG", "<PPIP_SERVICE_PASSWORD>" };
        }

        private static void Token(Exchange exchange)
        {
            var body = JObject.Parse(exchange.Body);
            var credentials = Credentials();
            if ((string)body["mw_dedalus_key"] != credentials[0] || (string)body["mw_dedalus_pwd"] != credentials[1])
            {
                exchange.Json(401, new { status = false, err_status_message = "Credenziali non valide", data = (object)null });
                return;
            }
            exchange.Json(200, new { status = true, err_status_message = (string)null, data = new { token = tokens.Issue() } });
        }

        private static void Send(Exchange exchange)
        {
            if (!tokens.IsValid(exchange.BearerToken()))
            {
                Refuse(exchange, 401, "AUTH", "Token assente o non valido");
                return;
            }
            var publ = JObject.Parse(exchange.Body)["Publ_Prestazioni"] as JObject;
            string missing = Missing(publ);
            if (missing != null)
            {
                Refuse(exchange, 400, "VALIDAZIONE", "Campo obbligatorio mancante: " + missing);
                return;
            }
            lock (Received) Received.Add(publ);
            int count = publ["ListaPrestazioni"]["Paziente"].Sum(p => p["prestazioni_paziente"].Count());
            exchange.Json(200, new { status = true, err_status_message = (object)null, data = new { prestazioni_ricevute = count } });
        }

        /// <summary>The first required field that is empty, as its JSON path, or null.</summary>
        private static string Missing(JObject publ)
        {
            var required = new List<string> { "Intestazione.id_destinatario", "Intestazione.data_trasmissione", "Intestazione.medico_inviante.codice_fiscale", "Intestazione.medico_inviante.email" };
            var pazienti = publ?["ListaPrestazioni"]?["Paziente"] as JArray;
            if (publ == null || pazienti == null || pazienti.Count == 0)
                return "ListaPrestazioni.Paziente";
            for (int i = 0; i < pazienti.Count; i++)
            {
                required.Add($"ListaPrestazioni.Paziente[{i}].id_paziente.codice_fiscale");
                var prestazioni = pazienti[i]["prestazioni_paziente"] as JArray;
                if (prestazioni == null || prestazioni.Count == 0)
                    return $"ListaPrestazioni.Paziente[{i}].prestazioni_paziente";
                for (int j = 0; j < prestazioni.Count; j++)
                    foreach (var field in new[] { "id_prestazione_mw", "data_esecuzione", "codice_mw_pip", "codice_mw_tipo_pip" })
                        required.Add($"ListaPrestazioni.Paziente[{i}].prestazioni_paziente[{j}].{field}");
            }
            return required.FirstOrDefault(path => string.IsNullOrEmpty((string)publ.SelectToken(path)));
        }

        private static void Refuse(Exchange exchange, int status, string code, string description) =>
            exchange.Json(status, new { status = false, err_status_message = new { code, description }, data = (object)null });
    }
}
