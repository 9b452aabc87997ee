// Stand-in for the regional home-care and PPIP system's records (EDOTTO): the district plans (PAI) and what
// the doctors send to it, kept in SistTelbelia_pai.json next to the program. A new store starts with the
// demo plans of the demo doctor (regional code 777001, ASL 160116, district 3).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SistTelbelia
{
    public class PrestazioneAggiuntiva
    {
        public string Medico, Codice, CodiceFiscale;
        public int Quantita;
        public DateTime Data;
    }

    public class AccessoDomiciliare
    {
        public string Medico, IdentificativoIntervento, Nota;
        public DateTime Data;
        public int[] Prestazioni;
    }

    public class PaiStore
    {
        public List<PaiDomiciliare> Pai = new List<PaiDomiciliare>();
        public List<PrestazioneAggiuntiva> Prestazioni = new List<PrestazioneAggiuntiva>();
        public List<AccessoDomiciliare> Accessi = new List<AccessoDomiciliare>();

        public static string Path => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SistTelbelia_pai.json");

        public static PaiStore Load()
        {
            lock (typeof(PaiStore))
                return File.Exists(Path) ? JsonConvert.DeserializeObject<PaiStore>(File.ReadAllText(Path)) : Demo();
        }

        public static void Update(Action<PaiStore> change)
        {
            lock (typeof(PaiStore))
            {
                var store = Load();
                change(store);
                File.WriteAllText(Path, JsonConvert.SerializeObject(store, Formatting.Indented));
            }
        }

        // Plans in force from three months ago to six months ahead.
        private static PaiStore Demo()
        {
            var inizio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-3);
            PaiDomiciliare Pai(int id, string cf, string cognome, string nome, string medico) => new PaiDomiciliare
            {
                idPAI = id, idDocumentoFirmato = id + 90000, distretto = 3, tipologiaAssistenzaAutorizzata = 1, codiceAsl = "160116",
                codiceFiscale = cf, cognomeAssistito = cognome, nomeAssistito = nome, elencoMediciResponsabili = new[] { medico },
                dataAutorizzazione = inizio.AddDays(-5).ToString("dd/MM/yyyy"), dataConcessioneAutorizzazione = inizio.AddDays(-2).ToString("dd/MM/yyyy"),
                dataInizioRiferimento = inizio.ToString("dd/MM/yyyy"), dataFineRiferimento = inizio.AddMonths(9).AddDays(-1).ToString("dd/MM/yyyy"),
                interventi = new[]
                {
                    new InterventoPai { categoriaOperatore = "MMG", tipoFrequenza = "Settimanale", tipoIntervento = "ADI", identificativoIntervento = "INT" + id + "-MMG", elencoPrestazioni = new[] { 105, 108 } },
                    new InterventoPai { categoriaOperatore = "INF", tipoFrequenza = "Giornaliera", tipoIntervento = "ADI", identificativoIntervento = "INT" + id + "-INF", elencoPrestazioni = new[] { 201 } },
                },
            };
            return new PaiStore
            {
                Pai =
                {
                    Pai(7001, "SPSNNA40A41A662B", "ESPOSITO", "ANNA", "777001"),
                    Pai(7002, "CLMLNE38D50A662K", "COLOMBO", "ELENA", "888002"),
                    Pai(7003, "DMRGNN35E12A662T", "DE MARCO", "GIOVANNI", "888002"),
                },
            };
        }
    }
}
