// Stand-in for the SORESA regional services of Campania: the client-credentials token (also used by
// the rapid-test service) and the therapy-plan services for ranolazine and diabetic supplies (list,
// PDF view, renewal). Plans come from soresa_piani.json beside the program; renewals are kept in
// memory and listed from then on. Every plan request needs a token given here and an
// X-Signature-Payload that verifies over the exact body with the public half of
// cert/<SORESA_certificate name>.cer (made by stubs/certs/soresa.sh).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RegionalServices
{
    public sealed class Soresa : IServiceHandler
    {
        public sealed class Piano
        {
            public string servizio, codiceFiscaleMedico, codiceFiscaleAssistito, numProtocollo, dataInizioValidita, dataFineValidita, argomento, stato;
        }

        private static readonly TokenStore tokens = new TokenStore(TimeSpan.FromMinutes(5));
        private static readonly object pianiLock = new object();
        private static List<Piano> piani;

        private static List<Piano> Piani
        {
            get
            {
                lock (pianiLock)
                    return piani ?? (piani = JsonConvert.DeserializeObject<List<Piano>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "soresa_piani.json"))));
            }
        }

        /// <summary>True for a token given by this service and not yet expired.</summary>
        public static bool IsValidToken(string token)
        {
            return tokens.IsValid(token);
        }

        public bool Handles(string method, string path) => method == "POST" && path.StartsWith("/soresa/");

        public void Handle(Exchange x)
        {
            if (x.Path == "/soresa/auth/token")
            {
                tokens.AnswerClientCredentials(x, "SORESA_client_id", "SORESA_secret");
                return;
            }
            if (!IsValidToken(x.BearerToken())) { Errore(x, 401, "Token assente o scaduto"); return; }
            if (!Firmato(x)) { Errore(x, 401, "X-Signature-Payload non valida per il corpo ricevuto"); return; }
            var b = JObject.Parse(x.Body);
            switch (x.Path)
            {
                case "/soresa/ranolazina/v1/elenco":
                    Elenco(x, "ranolazina", (string)b["codiceFiscaleMedico"], (string)b["codiceAsl"], (string)b["codiceFiscaleAssistito"], (string)b["tipoRicerca"], (string)b["dataInizio"], (string)b["dataFine"]);
                    break;
                case "/soresa/ausili-diabetici/v1/elenco":
                    Elenco(x, "ausili-diabetici", (string)b["idMedico"], (string)b["codiceAsl"], (string)b["idAssistito"], (string)b["tipo"], (string)b["dataInizio"], (string)b["dataFine"]);
                    break;
                case "/soresa/ranolazina/v1/visualizzazione":
                    Visualizza(x, Trova("ranolazina", (string)b["codiceFiscaleMedico"], (string)b["codiceFiscalePaziente"], (string)b["numeroProtocollo"]));
                    break;
                case "/soresa/ausili-diabetici/v1/visualizzazione":
                    Visualizza(x, Trova("ausili-diabetici", (string)b["idMedico"], (string)b["idAssistito"], (string)b["numProtocollo"]));
                    break;
                case "/soresa/ausili-diabetici/v1/rinnovoPtDiabete":
                    Rinnova(x, Trova("ausili-diabetici", (string)b["idMedico"], (string)b["idAssistito"], (string)b["numProtocollo"]), (string)b["giorni"]);
                    break;
                default:
                    Errore(x, 404, "Servizio sconosciuto: " + x.Path);
                    break;
            }
        }

        /// <summary>The signature of the body with the caller's certificate (RSA, SHA-256).</summary>
        private static bool Firmato(Exchange x)
        {
            string pfx = Utility.HostSettings.Get("SORESA_certificate") ?? "campania_prod.pfx";
            return x.SignedWith(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cert", Path.ChangeExtension(pfx, ".cer")));
        }

        private static void Elenco(Exchange x, string servizio, string medico, string asl, string assistito, string tipo, string dataInizio, string dataFine)
        {
            if (string.IsNullOrEmpty(medico) || string.IsNullOrEmpty(asl) || string.IsNullOrEmpty(assistito)) { Errore(x, 400, "Medico, ASL e assistito sono obbligatori"); return; }
            List<Piano> lista;
            lock (pianiLock)
                lista = Piani.Where(p => p.servizio == servizio && p.codiceFiscaleMedico == medico && p.codiceFiscaleAssistito == assistito).OrderByDescending(p => p.dataFineValidita).ToList();
            switch (tipo)
            {
                case "ULTIMO": lista = lista.Take(1).ToList(); break;
                case "TUTTI": break;
                case "PERIODO":
                    if (!Giorno(dataInizio, out string da) || !Giorno(dataFine, out string a)) { Errore(x, 400, "dataInizio e dataFine sono obbligatorie per la ricerca nel periodo"); return; }
                    lista = lista.Where(p => string.CompareOrdinal(p.dataInizioValidita, a) <= 0 && string.CompareOrdinal(p.dataFineValidita, da) >= 0).ToList();
                    break;
                default: Errore(x, 400, "Tipo di ricerca non valido: " + tipo); return;
            }
            x.Json(200, new
            {
                protocolloTransazione = Guid.NewGuid().ToString(),
                timestamp = DateTime.Now.ToString("s"),
                listaProtocolli = lista.Select(p => new { p.numProtocollo, p.dataInizioValidita, p.dataFineValidita, p.argomento, p.stato })
            });
        }

        /// <summary>An ISO date-time sent by the client, as the local day yyyyMMdd.</summary>
        private static bool Giorno(string iso, out string giorno)
        {
            bool ok = DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d);
            giorno = ok ? d.ToLocalTime().ToString("yyyyMMdd") : null;
            return ok;
        }

        private static Piano Trova(string servizio, string medico, string assistito, string protocollo)
        {
            lock (pianiLock)
                return Piani.FirstOrDefault(p => p.servizio == servizio && p.codiceFiscaleMedico == medico && p.codiceFiscaleAssistito == assistito && p.numProtocollo == protocollo);
        }

        private static void Visualizza(Exchange x, Piano p)
        {
            if (p == null) { Errore(x, 404, "Piano terapeutico non trovato"); return; }
            x.Json(200, new
            {
                protocolloTransazione = Guid.NewGuid().ToString(),
                pdf = Convert.ToBase64String(StandIns.Pdf.Make("Piano terapeutico n. " + p.numProtocollo, "Assistito: " + p.codiceFiscaleAssistito, "Medico: " + p.codiceFiscaleMedico, p.argomento,
                    "Validita: dal " + p.dataInizioValidita + " al " + p.dataFineValidita, "Stato: " + p.stato))
            });
        }

        /// <summary>A renewal is a new plan of the same subject that follows the old one (or starts today).</summary>
        private static void Rinnova(Exchange x, Piano p, string giorni)
        {
            if (p == null) { Errore(x, 404, "Piano terapeutico non trovato: impossibile rinnovarlo"); return; }
            if (!int.TryParse(giorni, out int g) || g <= 0 || g % 30 != 0) { Errore(x, 400, "La durata del rinnovo deve essere un multiplo di 30 giorni: " + giorni); return; }
            DateTime inizio = DateTime.ParseExact(p.dataFineValidita, "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(1);
            if (inizio < DateTime.Today) inizio = DateTime.Today;
            Piano nuovo;
            lock (pianiLock)
            {
                nuovo = new Piano
                {
                    servizio = p.servizio, codiceFiscaleMedico = p.codiceFiscaleMedico, codiceFiscaleAssistito = p.codiceFiscaleAssistito, argomento = p.argomento, stato = "VALIDO",
                    numProtocollo = "150DIA" + DateTime.Today.Year + (Piani.Count + 1).ToString("D6"),
                    dataInizioValidita = inizio.ToString("yyyyMMdd"), dataFineValidita = inizio.AddDays(g - 1).ToString("yyyyMMdd")
                };
                Piani.Add(nuovo);
            }
            x.Json(200, new { protocolloTransazione = Guid.NewGuid().ToString(), numProtocollo = nuovo.numProtocollo });
        }

        private static void Errore(Exchange x, int status, string messaggio) =>
            x.Json(status, new { apierror = new { statusCode = status.ToString(), message = "Richiesta non valida", timestamp = DateTime.Now.ToString("s"), debugMessage = messaggio } });
    }
}
