// Stand-in for SistTelbelia.dll's vaccination services (regional vaccination registry): Servizi
// GetVaccinazioni, SetVaccinazione, UpdateVaccinazione, DeleteVaccinazione. The registry's records
// are kept in SistTelbelia.vaccinazioni.json beside this dll; answers are built from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SistTelbelia
{
    public class Errore
    {
        public string codice, descrizione, idVaccinazione;
    }

    public class Esito
    {
        public string esito, idVaccinazione;
    }

    public class RispostaVaccinazione
    {
        public Esito successo;
        public Errore[] errore;
    }

    public class RispostaElenco
    {
        public Vaccinazione[] successo;
        public Errore[] errore;
    }

    /// <summary>A vaccination held by the registry.</summary>
    public class Vaccinazione
    {
        public string idVaccinazione, codiceFiscaleAssistito, codiceFiscaleMedico, struttura, codiceAic, nomeFarmaco, dataSomministrazione, numeroLotto, dataScadenza;
        public string categoriaRischio, condizioneRischio, fornitura, sitoInoculo, tipoErogatore, viaSomministrazione, gravidanza, territorio, telefono, email;
        public bool oscurato, cancellata;
    }

    public partial class Servizi
    {
        // CodeBase: the dll's own folder, also when the test runner runs a shadow copy of it.
        private static string Archivio => Path.Combine(Path.GetDirectoryName(new Uri(typeof(Servizi).Assembly.CodeBase).LocalPath), "SistTelbelia.vaccinazioni.json");

        private static List<Vaccinazione> Leggi() =>
            File.Exists(Archivio) ? JsonConvert.DeserializeObject<List<Vaccinazione>>(File.ReadAllText(Archivio)) : new List<Vaccinazione>();

        private static void Scrivi(List<Vaccinazione> vaccinazioni) => File.WriteAllText(Archivio, JsonConvert.SerializeObject(vaccinazioni, Formatting.Indented));

        private static Errore Err(string codice, string descrizione, string id = null) => new Errore { codice = codice, descrizione = descrizione, idVaccinazione = id };

        private static bool Cf(string cf) => cf != null && cf.Length == 16;

        private static bool Data(string data, bool obbligatoria) =>
            string.IsNullOrEmpty(data) ? !obbligatoria : DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        /// <summary>The patient's vaccinations that the registry holds.</summary>
        public RispostaElenco GetVaccinazioni(string codiceFiscaleAssistito, string codiceFiscaleMedico, string tipoErogatore)
        {
            _ = Medico;
            if (!Cf(codiceFiscaleAssistito) || !Cf(codiceFiscaleMedico))
                return new RispostaElenco { errore = new[] { Err("L00001", "Codice fiscale non valido") } };
            return new RispostaElenco
            {
                successo = Leggi().Where(v => !v.cancellata && v.codiceFiscaleAssistito == codiceFiscaleAssistito.ToUpperInvariant())
                    .OrderBy(v => v.dataSomministrazione).ToArray()
            };
        }

        /// <summary>Records a vaccination; one already held (patient, AIC, date, lot) gets L00010 with its id.</summary>
        public RispostaVaccinazione SetVaccinazione(bool oscurato, string categoriaRischio, string codiceAic, string codiceFiscaleAssistito, string codiceFiscaleMedico, string struttura,
            string condizioneRischio, string dataSomministrazione, string fornitura, string lotto, string dataScadenza, string sitoInoculo, string tipoErogatore,
            string viaSomministrazione, string gravidanza, string territorio, string telefono, string email)
        {
            var v = new Vaccinazione();
            var errori = Compila(v, oscurato, categoriaRischio, codiceAic, codiceFiscaleAssistito, codiceFiscaleMedico, struttura, condizioneRischio, dataSomministrazione, fornitura,
                lotto, dataScadenza, sitoInoculo, tipoErogatore, viaSomministrazione, gravidanza, territorio, telefono, email);
            if (errori.Count > 0)
                return new RispostaVaccinazione { errore = errori.ToArray() };
            var archivio = Leggi();
            var presente = archivio.FirstOrDefault(a => !a.cancellata && a.codiceFiscaleAssistito == v.codiceFiscaleAssistito && a.codiceAic == v.codiceAic
                && a.dataSomministrazione == v.dataSomministrazione && a.numeroLotto == v.numeroLotto);
            if (presente != null)
                return new RispostaVaccinazione { errore = new[] { Err("L00010", "Vaccinazione già presente", presente.idVaccinazione) } };
            v.idVaccinazione = "VAC" + (archivio.Count + 1).ToString("D8");
            archivio.Add(v);
            Scrivi(archivio);
            return new RispostaVaccinazione { successo = new Esito { esito = "OK", idVaccinazione = v.idVaccinazione } };
        }

        /// <summary>Replaces a held vaccination of the same patient.</summary>
        public RispostaVaccinazione UpdateVaccinazione(string idVaccinazione, bool oscurato, string categoriaRischio, string codiceAic, string codiceFiscaleAssistito, string codiceFiscaleMedico,
            string struttura, string condizioneRischio, string dataSomministrazione, string fornitura, string lotto, string dataScadenza, string sitoInoculo, string tipoErogatore,
            string viaSomministrazione, string gravidanza, string territorio, string telefono, string email)
        {
            var archivio = Leggi();
            int i = archivio.FindIndex(a => a.idVaccinazione == idVaccinazione && !a.cancellata);
            if (i < 0)
                return new RispostaVaccinazione { errore = new[] { Err("L00004", "Vaccinazione non trovata", idVaccinazione) } };
            var v = new Vaccinazione { idVaccinazione = idVaccinazione };
            var errori = Compila(v, oscurato, categoriaRischio, codiceAic, codiceFiscaleAssistito, codiceFiscaleMedico, struttura, condizioneRischio, dataSomministrazione, fornitura,
                lotto, dataScadenza, sitoInoculo, tipoErogatore, viaSomministrazione, gravidanza, territorio, telefono, email);
            if (errori.Count == 0 && v.codiceFiscaleAssistito != archivio[i].codiceFiscaleAssistito)
                errori.Add(Err("L00005", "La vaccinazione è di un altro assistito", idVaccinazione));
            if (errori.Count > 0)
                return new RispostaVaccinazione { errore = errori.ToArray() };
            archivio[i] = v;
            Scrivi(archivio);
            return new RispostaVaccinazione { successo = new Esito { esito = "OK", idVaccinazione = idVaccinazione } };
        }

        /// <summary>Cancels a held vaccination; one already cancelled gets L00008.</summary>
        public RispostaVaccinazione DeleteVaccinazione(string codiceFiscaleMedico, string idVaccinazione)
        {
            if (!string.Equals(codiceFiscaleMedico, Medico, StringComparison.OrdinalIgnoreCase))
                return new RispostaVaccinazione { errore = new[] { Err("L00009", "Medico non autorizzato", idVaccinazione) } };
            var archivio = Leggi();
            var v = archivio.FirstOrDefault(a => a.idVaccinazione == idVaccinazione);
            if (v == null)
                return new RispostaVaccinazione { errore = new[] { Err("L00004", "Vaccinazione non trovata", idVaccinazione) } };
            if (v.cancellata)
                return new RispostaVaccinazione { errore = new[] { Err("L00008", "Vaccinazione già cancellata", idVaccinazione) } };
            v.cancellata = true;
            Scrivi(archivio);
            return new RispostaVaccinazione { successo = new Esito { esito = "OK", idVaccinazione = idVaccinazione } };
        }

        /// <summary>Checks a send or update as the registry does and fills the record; the errors found.</summary>
        private List<Errore> Compila(Vaccinazione v, bool oscurato, string categoriaRischio, string codiceAic, string codiceFiscaleAssistito, string codiceFiscaleMedico, string struttura,
            string condizioneRischio, string dataSomministrazione, string fornitura, string lotto, string dataScadenza, string sitoInoculo, string tipoErogatore,
            string viaSomministrazione, string gravidanza, string territorio, string telefono, string email)
        {
            _ = Medico;
            var errori = new List<Errore>();
            if (!Cf(codiceFiscaleAssistito) || !Cf(codiceFiscaleMedico))
                errori.Add(Err("L00001", "Codice fiscale non valido"));
            if (struttura != "160" + CodiceAslMedico)
                errori.Add(Err("L00002", "Struttura " + struttura + " non della ASL del medico"));
            if (string.IsNullOrEmpty(codiceAic))
                errori.Add(Err("L00003", "Codice AIC obbligatorio"));
            if (!Data(dataSomministrazione, true) || string.CompareOrdinal(dataSomministrazione, DateTime.Today.ToString("yyyy-MM-dd")) > 0)
                errori.Add(Err("L00006", "Data di somministrazione non valida"));
            if (!Data(dataScadenza, false))
                errori.Add(Err("L00006", "Data di scadenza del lotto non valida"));
            if (string.IsNullOrEmpty(lotto))
                errori.Add(Err("L00003", "Lotto obbligatorio"));
            if (fornitura != "01" && fornitura != "03")
                errori.Add(Err("L00007", "Tipo di fornitura non valido"));
            if (!new[] { "01", "02", "03", "04", "05", "06", "07" }.Contains(sitoInoculo))
                errori.Add(Err("L00007", "Sito di inoculo non valido"));
            if (!new[] { "01", "02", "03", "04", "05" }.Contains(viaSomministrazione))
                errori.Add(Err("L00007", "Via di somministrazione non valida"));
            if (tipoErogatore != "3" && tipoErogatore != "4")
                errori.Add(Err("L00007", "Tipo di erogatore non valido"));
            if (territorio != "0" && territorio != "1")
                errori.Add(Err("L00007", "Luogo di somministrazione non valido"));
            v.oscurato = oscurato; v.categoriaRischio = categoriaRischio; v.codiceAic = codiceAic; v.nomeFarmaco = "AIC " + codiceAic;
            v.codiceFiscaleAssistito = codiceFiscaleAssistito?.ToUpperInvariant(); v.codiceFiscaleMedico = codiceFiscaleMedico?.ToUpperInvariant(); v.struttura = struttura;
            v.condizioneRischio = condizioneRischio; v.dataSomministrazione = dataSomministrazione; v.fornitura = fornitura; v.numeroLotto = lotto; v.dataScadenza = dataScadenza;
            v.sitoInoculo = sitoInoculo; v.tipoErogatore = tipoErogatore; v.viaSomministrazione = viaSomministrazione; v.gravidanza = gravidanza; v.territorio = territorio;
            v.telefono = telefono; v.email = email;
            return errori;
        }
    }
}
