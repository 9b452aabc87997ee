// Stand-in for Jalvebex.FSE.dll's JalvebexVaccinazioni, the client of the regional vaccination
// registry that JalvebexImmunizations loads by reflection: list, new, delete and change of a
// patient's vaccinations, kept in the store of Registro.cs. Errors come back as "[ERROR] ..." text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Jalvebex.FSE
{
    public class JalvebexVaccinazioni
    {
        private const string Errore = "[ERROR] Salvataggio non effettuato. Sono stati rilevati i seguenti errori: ";

        /// <summary>The patient's vaccinations as JSON { Success, Message, DatiVaccinali }.</summary>
        public string RecuperoDatiVaccinali(string codiceFiscalePaziente, string codiceFiscaleMedico, string codiceFiscaleOperatore, string filtro)
        {
            if (string.IsNullOrEmpty(codiceFiscalePaziente) || string.IsNullOrEmpty(codiceFiscaleOperatore))
                return JsonConvert.SerializeObject(new { Success = false, Message = "Codice fiscale del paziente e dell'operatore obbligatori" });
            var dati = Registro.Leggi().Where(r => r.CodiceFiscalePaziente == codiceFiscalePaziente.ToUpperInvariant()).ToList();
            return JsonConvert.SerializeObject(new { Success = true, Message = "", DatiVaccinali = dati });
        }

        /// <summary>Registers a vaccination; gives its new id, or the errors found.</summary>
        public string NuovaVaccinazioneCore(string codiceFiscalePaziente, string idMedico, string idTitolare, string codiceAic, string dataEffettuazione,
            string codiceIstatComune, string fornitoDaAsl, string gravidanza, string dose, string viaSomministrazione, string sitoInoculazione,
            string condizioneRischio, string categoriaRischio, string lotto, string scadenzaLotto, string pregressoCovid, string tamponeCovid)
        {
            var errori = new List<string>();
            if (string.IsNullOrEmpty(codiceFiscalePaziente)) errori.Add("CodiceFiscalePaziente obbligatorio");
            if (string.IsNullOrEmpty(codiceAic)) errori.Add("CodiceAic obbligatorio");
            if (!DateTime.TryParseExact(dataEffettuazione, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data))
                errori.Add("DataEffettuazione non valida");
            if (string.IsNullOrEmpty(viaSomministrazione)) errori.Add("CodiceViaSomministrazione obbligatorio");
            if (string.IsNullOrEmpty(sitoInoculazione)) errori.Add("CodiceSitoInoculazione obbligatorio");
            if (errori.Count > 0)
                return Errore + string.Join("; ", errori);

            var registro = Registro.Leggi();
            string cf = codiceFiscalePaziente.ToUpperInvariant(), giorno = data.ToString("yyyy-MM-dd");
            if (registro.Any(r => r.CodiceFiscalePaziente == cf && r.CodiceAic == codiceAic && r.DataEffettuazione == giorno))
                return Errore + "la vaccinazione con l'associazione specificata è già stata registrata al paziente, nella stessa data";

            var nuova = new Registrazione
            {
                IdAssociazione = "JLV" + (registro.Select(r => int.Parse(r.IdAssociazione.Substring(3))).DefaultIfEmpty(0).Max() + 1).ToString("D6"),
                CodiceFiscalePaziente = cf,
                CodiceFiscaleVaccinatore = idMedico,
                CodiceAic = codiceAic,
                DataEffettuazione = giorno,
                CodiceISTATComuneEffettuazione = codiceIstatComune,
                Gravidanza = gravidanza,
                NumeroDoseAssociazione = dose,
                CodiceViaSomministrazione = viaSomministrazione,
                CodiceSitoInoculazione = sitoInoculazione,
                CodiceLotto = lotto,
                InfezionePregressaCovid = pregressoCovid,
                DataPrimoTamponePositivoCovid = tamponeCovid,
                Vaccinazioni = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "CodiceCondizioneRischio", condizioneRischio }, { "CodiceCondizioneSanitaria", categoriaRischio } } },
            };
            registro.Add(nuova);
            Registro.Scrivi(registro);
            return nuova.IdAssociazione;
        }

        /// <summary>Removes the patient's vaccination with this id; false when there is none.</summary>
        public bool CancellaVaccinazioneCore(string codiceUsl, string codiceCentro, string idAssociazione, string codiceFiscalePaziente, string codiceFiscaleOperatore)
        {
            var registro = Registro.Leggi();
            int tolte = registro.RemoveAll(r => r.IdAssociazione == idAssociazione && r.CodiceFiscalePaziente == codiceFiscalePaziente?.ToUpperInvariant());
            if (tolte > 0)
                Registro.Scrivi(registro);
            return tolte > 0;
        }

        /// <summary>Changes the patient's vaccination with this id; gives the id, or the errors found.</summary>
        public string ModificaVaccinazioneCore(string idAssociazione, string condizioneRischio, string categoriaRischio, string pregressoCovid, string lotto,
            string altraAsl, string sitoInoculazione, string viaSomministrazione, string gravidanza, string tamponeCovid, string codiceFiscalePaziente,
            DateTime scadenzaLotto, string codiceFiscaleUnitaErogatrice, string codiceAic, string username, string password)
        {
            var registro = Registro.Leggi();
            var r = registro.FirstOrDefault(x => x.IdAssociazione == idAssociazione && x.CodiceFiscalePaziente == codiceFiscalePaziente?.ToUpperInvariant());
            if (r == null)
                return Errore + "vaccinazione " + idAssociazione + " non trovata";
            if (string.IsNullOrEmpty(sitoInoculazione))
                return Errore + "CodiceSitoInoculazione obbligatorio";
            r.CodiceSitoInoculazione = sitoInoculazione;
            r.CodiceViaSomministrazione = viaSomministrazione;
            r.CodiceLotto = lotto;
            r.CodiceAic = codiceAic;
            r.Gravidanza = gravidanza;
            r.InfezionePregressaCovid = pregressoCovid;
            r.DataPrimoTamponePositivoCovid = tamponeCovid;
            r.Vaccinazioni = new List<Dictionary<string, string>> { new Dictionary<string, string> { { "CodiceCondizioneRischio", condizioneRischio }, { "CodiceCondizioneSanitaria", categoriaRischio } } };
            Registro.Scrivi(registro);
            return r.IdAssociazione;
        }
    }
}
