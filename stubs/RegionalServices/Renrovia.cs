// Stand-in for the Renrovia regional contact-data service (ZosterVaccinati): the client-credentials
// token endpoint and the contact resource api/importazioneDatiContatto. It keeps the tokens it gave
// and the contacts it received, one for each patient's fiscal code.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RegionalServices
{
    public class Renrovia : IServiceHandler
    {
        /// <summary>A contact as the service keeps it; Versione counts the writes (1 = created).</summary>
        public class Contatto
        {
            public string Id, CodiceFiscale, CodiceFiscaleMedico, Email, Mobile, ProprietarioEmail, ProprietarioCellulare;
            public int Versione;
        }

        /// <summary>The contacts received, by the patient's fiscal code.</summary>
        public static readonly ConcurrentDictionary<string, Contatto> Contatti = new ConcurrentDictionary<string, Contatto>(StringComparer.OrdinalIgnoreCase);
        private static readonly TokenStore tokens = new TokenStore(TimeSpan.FromMinutes(5));
        private static readonly string[] proprietari = { "assistito", "generico", "regionale" };

        public bool Handles(string method, string path) => path == "/renrovia/token" || path == "/renrovia/api/importazioneDatiContatto";

        public void Handle(Exchange x)
        {
            if (x.Path == "/renrovia/token")
            {
                Token(x);
                return;
            }
            if (!tokens.IsValid(x.BearerToken()))
            {
                x.Json(401, Problema(401, "Unauthorized", "Token di accesso mancante o non valido"));
                return;
            }
            if (x.Method != "POST" && x.Method != "PUT")
            {
                x.Json(405, Problema(405, "Method Not Allowed", x.Method));
                return;
            }

            var body = JObject.Parse(x.Body);
            var c = new Contatto
            {
                CodiceFiscale = (string)body["codice_fiscale"],
                CodiceFiscaleMedico = (string)body["codice_fiscale_medico"],
                Email = (string)body["email"],
                Mobile = (string)body["mobile"],
                ProprietarioEmail = (string)body["proprietario_email"]?["id"],
                ProprietarioCellulare = (string)body["proprietario_cellulare"]?["id"],
            };
            // The checks of the service's table: which column breaks one, as its database says it.
            string campo = !Regex.IsMatch(c.CodiceFiscale ?? "", "^[A-Za-z0-9]{16}$") ? "codice_fiscale"
                : string.IsNullOrEmpty(c.CodiceFiscaleMedico) ? "codice_fiscale_medico"
                : !Regex.IsMatch(c.Email ?? "", @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "email"
                : !Regex.IsMatch(c.Mobile ?? "", @"^\+?[0-9]{6,15}$") ? "mobile"
                : !proprietari.Contains(c.ProprietarioEmail) ? "proprietario_email"
                : !proprietari.Contains(c.ProprietarioCellulare) ? "proprietario_cellulare" : null;
            if (campo != null)
            {
                x.Json(400, Problema(400, "Bad Request", "CHECK constraint failed: per_prop_ss_reg." + campo));
                return;
            }

            lock (Contatti)
            {
                Contatti.TryGetValue(c.CodiceFiscale, out Contatto esistente);
                if (x.Method == "POST" && esistente != null)
                {
                    x.Json(409, Problema(409, "Conflict", "UNIQUE constraint failed: per_prop_ss_reg.codice_fiscale"));
                    return;
                }
                if (x.Method == "PUT" && esistente == null)
                {
                    x.Json(404, Problema(404, "Not Found", "Nessun contatto per il codice fiscale " + c.CodiceFiscale));
                    return;
                }
                c.Id = esistente?.Id ?? Guid.NewGuid().ToString();
                c.Versione = (esistente?.Versione ?? 0) + 1;
                Contatti[c.CodiceFiscale] = c;
                x.Json(x.Method == "POST" ? 201 : 200, new { id = c.Id, uuid_contatto = c.Id, esito = x.Method == "POST" ? "CREATO" : "AGGIORNATO" });
            }
        }

        /// <summary>OAuth2 client credentials: Basic id:secret of the client registered in the settings.</summary>
        private static void Token(Exchange x)
        {
            string atteso = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Utility.HostSettings.Get("RENROVIA_client_id") + ":" + Utility.HostSettings.Get("RENROVIA_client_secret")));
            if (x.Method != "POST" || x.Header("Authorization") != atteso)
            {
                x.Json(401, new { error = "invalid_client" });
                return;
            }
            if (!x.Form().TryGetValue("grant_type", out string grant) || grant != "client_credentials")
            {
                x.Json(400, new { error = "unsupported_grant_type" });
                return;
            }
            x.Json(200, new { access_token = tokens.Issue(), token_type = "Bearer", expires_in = 300 });
        }

        private static object Problema(int status, string title, string detail) =>
            new { type = "about:blank", title, status, detail, instance = "/api/importazioneDatiContatto" };
    }
}
