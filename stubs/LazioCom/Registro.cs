// Stand-in for the rapid-test registry behind LazioCom.dll and LACN.2.0.dll (built into both, each in
// its own namespace): its accounts and the tests received, kept in <library>.store.json in the
// program's folder (made from <library>.accounts.json on first use), and the report PDF it gives back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Newtonsoft.Json;

#if LACN
namespace LACN
#else
namespace LazioCom
#endif
{
    /// <summary>The registry's answer to an insertion or a cancellation.</summary>
    public class Esito
    {
        public string esito { get; set; }
        public string descrizioneEsito { get; set; }
        public string protocolloTransazione { get; set; }
        public byte[] pdfReferto { get; set; }
    }

    /// <summary>The calls of both libraries; each logs in its own way (LACN also with the PIN).</summary>
    public abstract class ServizioTestRapidi
    {
        protected string Username, Pin;
        protected abstract string Nome { get; }
        protected abstract bool ConPin { get; }

        /// <summary>The callers set "_BLOCKED" to stop every later call.</summary>
        public string Password { get; set; }

        public List<Dictionary<string, string>> ElencoTestSierologici(string dataDa, string dataA, string cfMedico, string cfUtente)
        {
            var r = Registro.Apri(Nome);
            r.Accedi(Username, Password, Pin, ConPin);
            return r.Elenco(dataDa, dataA, cfMedico);
        }

        public Esito InserimentoTestSierologico(string risultato, string telefono, string cfMedico, string cfUtente, string cfAssistito, string dataTest, string oraTest, string codice, string dataOraEsito, string email, string codiceTest)
        {
            var r = Registro.Apri(Nome);
            r.Accedi(Username, Password, Pin, ConPin);
            return r.Inserisci(ConPin ? "TS" : "LZ", new Registro.Test { Risultato = risultato, Telefono = telefono, CfMedico = cfMedico, CfAssistito = cfAssistito, DataTest = dataTest, OraTest = oraTest, Codice = codice, DataOraEsito = dataOraEsito, Email = email, CodiceTest = codiceTest });
        }

        public Esito CancellazioneTestSierologico(string protocollo, string cfMedico, string cfUtente, string cfAssistito)
        {
            var r = Registro.Apri(Nome);
            r.Accedi(Username, Password, Pin, ConPin);
            return r.Cancella(protocollo, cfMedico, cfAssistito);
        }
    }

    internal sealed class Registro
    {
        public class Account { public string Username, Password, Pin; public DateTime Scadenza; public int Tentativi; }
        public class Test { public string Protocollo, CfMedico, CfAssistito, Risultato, Telefono, DataTest, OraTest, Codice, DataOraEsito, Email, CodiceTest; public bool Cancellato; }

        public List<Account> Accounts = new List<Account>();
        public List<Test> Tests = new List<Test>();
        private string file;

        public static Registro Apri(string nome)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory, file = Path.Combine(dir, nome + ".store.json");
            var r = File.Exists(file) ? JsonConvert.DeserializeObject<Registro>(File.ReadAllText(file))
                : new Registro { Accounts = JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(Path.Combine(dir, nome + ".accounts.json"))) };
            r.file = file;
            return r;
        }

        private void Salva() => File.WriteAllText(file, JsonConvert.SerializeObject(this, Formatting.Indented));

        /// <summary>
        /// Checks the caller's account: "_BLOCKED" is the caller's own stop; three wrong passwords lock
        /// the account; an expired password or a wrong PIN (when asked) is refused.
        /// </summary>
        public Account Accedi(string username, string password, string pin, bool conPin)
        {
            if (password == "_BLOCKED") throw new MefException("Utenza bloccata: inserire di nuovo le credenziali", MefErrorType.BLOCCATO);
            var a = Accounts.Find(x => x.Username == username);
            if (a == null || a.Tentativi >= 3) throw new MefException(a == null ? "Utente sconosciuto" : "Utenza bloccata", a == null ? MefErrorType.ALTRO : MefErrorType.BLOCCATO);
            if (a.Password != password)
            {
                a.Tentativi++;
                Salva();
                throw new MefException(a.Tentativi >= 3 ? "Utenza bloccata" : "Password errata", a.Tentativi >= 3 ? MefErrorType.BLOCCATO : MefErrorType.ALTRO);
            }
            if (a.Scadenza < DateTime.Today) throw new MefException("Password scaduta il " + a.Scadenza.ToString("dd/MM/yyyy"), MefErrorType.PASSWORD_SCADUTA);
            if (conPin && a.Pin != pin) throw new MefException("PIN errato", MefErrorType.ALTRO);
            a.Tentativi = 0;
            return a;
        }

        private static bool Data(string text, string format) => DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        public Esito Inserisci(string prefisso, Test t)
        {
            string errore = t.Risultato != "P" && t.Risultato != "N" ? "01 Risultato non valido"
                : !Regex.IsMatch(t.CfAssistito ?? "", "^[A-Z0-9]{16}$") ? "02 Codice fiscale dell'assistito non valido"
                : !Data(t.DataTest, "yyyy/MM/dd") || !Data(t.OraTest, "HH:mm") ? "03 Data o ora del test non valida"
                : !Data(t.DataOraEsito, "yyyy/MM/dd HH:mm") ? "04 Data e ora dell'esito non valide"
                : null;
            var doppio = Tests.Find(x => !x.Cancellato && x.CfAssistito == t.CfAssistito && x.DataTest == t.DataTest && x.OraTest == t.OraTest);
            if (errore == null && doppio != null) errore = "56 Test gia' presente con protocollo " + doppio.Protocollo;
            if (errore != null) return new Esito { esito = errore.Substring(0, 2), descrizioneEsito = errore.Substring(3) };
            t.Protocollo = prefisso + DateTime.Now.ToString("yyyyMMdd") + (Tests.Count + 1).ToString("D6");
            Tests.Add(t);
            Salva();
            return new Esito { esito = "00", descrizioneEsito = "Test registrato", protocolloTransazione = t.Protocollo, pdfReferto = Referto(t) };
        }

        public Esito Cancella(string protocollo, string cfMedico, string cfAssistito)
        {
            var t = Tests.Find(x => x.Protocollo == protocollo && x.CfMedico == cfMedico && x.CfAssistito == cfAssistito);
            if (t == null) return new Esito { esito = "76", descrizioneEsito = "Protocollo inesistente" };
            if (t.Cancellato) return new Esito { esito = "75", descrizioneEsito = "Test gia' cancellato" };
            t.Cancellato = true;
            Salva();
            return new Esito { esito = "00", descrizioneEsito = "Test cancellato", protocolloTransazione = protocollo };
        }

        /// <summary>The doctor's tests (not cancelled) done from dataDa to dataA (yyyy/MM/dd).</summary>
        public List<Dictionary<string, string>> Elenco(string dataDa, string dataA, string cfMedico) =>
            Tests.Where(t => !t.Cancellato && t.CfMedico == cfMedico && string.CompareOrdinal(t.DataTest, dataDa) >= 0 && string.CompareOrdinal(t.DataTest, dataA) <= 0)
                .Select(t => new Dictionary<string, string>
                {
                    ["dataTest"] = t.DataTest, ["cognomeAssistito"] = "", ["nomeAssistito"] = "", ["cfAssistito"] = t.CfAssistito,
                    ["telefono"] = t.Telefono, ["risultato"] = t.Risultato == "P" ? "POSITIVO" : "NEGATIVO", ["protocolloTransazione"] = t.Protocollo,
                }).ToList();

        /// <summary>A one-page PDF that reports the test.</summary>
        private static byte[] Referto(Test t) =>
            StandIns.Pdf.Make($"Referto test rapido {t.Protocollo}: {t.CfAssistito} {t.DataTest} {t.OraTest} esito {(t.Risultato == "P" ? "POSITIVO" : "NEGATIVO")}");
    }
}
