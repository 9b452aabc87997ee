// Stand-in for SistTelbelia.dll's services of the regional home-care and PPIP system (EDOTTO): the list of
// home-care plans (PAI) of a district, a plan's intervention for the GP, the GP's additional services
// (PPIP) and the home accesses done on a plan. What is sent is kept in the PaiStore.
using System;
using System.Globalization;
using System.Linq;

namespace SistTelbelia
{
    public partial class Servizi
    {
        /// <summary>The district's plans in force for part of the period (dates dd/MM/yyyy).</summary>
        public ElencoPAIDomiciliareResponse GetElencoPAIDomiciliare(string codiceAsl, string dataFine, string dataInizio, string distretto)
        {
            _ = Medico;
            DateTime da = Data(dataInizio), a = Data(dataFine);
            if (da > a) throw new ArgumentException("Periodo non valido: " + dataInizio + " - " + dataFine);
            int d = int.Parse(distretto);
            var elenco = PaiStore.Load().Pai.Where(p => p.codiceAsl == codiceAsl && p.distretto == d && Data(p.dataInizioRiferimento) <= a && Data(p.dataFineRiferimento) >= da);
            return new ElencoPAIDomiciliareResponse { @return = new ElencoPAIDomiciliare { elencoPAIDomiciliari = elenco.ToArray() } };
        }

        /// <summary>The plan's intervention for the GP (operator category MMG), with the accesses done so far; null if it has none.</summary>
        public InterventoPai GetPianoAssistenzialeDomiciliare(string idPAI)
        {
            _ = Medico;
            var store = PaiStore.Load();
            var pai = store.Pai.FirstOrDefault(p => p.idPAI.ToString() == idPAI) ?? throw new ArgumentException("PAI inesistente: " + idPAI);
            var mmg = pai.interventi.FirstOrDefault(i => i.categoriaOperatore == "MMG");
            if (mmg != null)
                mmg.numeroAccessi = store.Accessi.Count(x => x.IdentificativoIntervento == mmg.identificativoIntervento).ToString();
            return mmg;
        }

        /// <summary>Records a PPIP of the doctor: three-digit regional code, quantity, date dd/MM/yyyy, patient's fiscal code.</summary>
        public bool SetInsertPrestazioneAggiuntivaMedicoBase(string codicePrestazione, string quantita, string dataPrestazione, string codiceFiscale)
        {
            string medico = Medico;
            if (codicePrestazione?.Length != 3 || !int.TryParse(codicePrestazione, out int codice) || codice <= 0)
                throw new ArgumentException("Codice prestazione non valido: " + codicePrestazione);
            if (!int.TryParse(quantita, out int q) || q <= 0)
                throw new ArgumentException("Quantità non valida: " + quantita);
            DateTime data = Data(dataPrestazione);
            if (data > DateTime.Today)
                throw new ArgumentException("Data prestazione futura: " + dataPrestazione);
            if (codiceFiscale?.Length != 16)
                throw new ArgumentException("Codice fiscale non valido: " + codiceFiscale);
            PaiStore.Update(s => s.Prestazioni.Add(new PrestazioneAggiuntiva { Medico = medico, Codice = codicePrestazione, Quantita = q, Data = data, CodiceFiscale = codiceFiscale.ToUpperInvariant() }));
            return true;
        }

        /// <summary>Records a home access on the plan's intervention; false if that access (date and time) is already there.</summary>
        public bool SetAccessoDomiciliare(DateTime data, string nota, string identificativoIntervento, int[] elencoPrestazioni, string orario)
        {
            string medico = Medico;
            bool nuovo = false;
            PaiStore.Update(s =>
            {
                var pai = s.Pai.FirstOrDefault(p => p.interventi.Any(i => i.identificativoIntervento == identificativoIntervento))
                    ?? throw new ArgumentException("Intervento PAI inesistente: " + identificativoIntervento);
                if (!pai.elencoMediciResponsabili.Contains(CodiceRegionaleMedico))
                    throw new ArgumentException("Il medico non è responsabile del PAI " + pai.idPAI);
                if (data.Date < Data(pai.dataInizioRiferimento) || data.Date > Data(pai.dataFineRiferimento))
                    throw new ArgumentException("Data fuori dal periodo del PAI: " + data.ToString("dd/MM/yyyy"));
                var previste = pai.interventi.First(i => i.identificativoIntervento == identificativoIntervento).elencoPrestazioni;
                if (elencoPrestazioni == null || elencoPrestazioni.Length == 0 || elencoPrestazioni.Except(previste).Any())
                    throw new ArgumentException("Prestazioni non previste dall'intervento");
                if (!TimeSpan.TryParse(orario, CultureInfo.InvariantCulture, out TimeSpan ora))
                    throw new ArgumentException("Orario non valido: " + orario);
                if (s.Accessi.Any(x => x.IdentificativoIntervento == identificativoIntervento && x.Data == data.Date + ora))
                    return;
                s.Accessi.Add(new AccessoDomiciliare { Medico = medico, IdentificativoIntervento = identificativoIntervento, Data = data.Date + ora, Nota = nota, Prestazioni = elencoPrestazioni });
                nuovo = true;
            });
            return nuovo;
        }

        private static DateTime Data(string data) => DateTime.ParseExact(data ?? "", "dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    public class ElencoPAIDomiciliareResponse
    {
        public ElencoPAIDomiciliare @return;
    }

    public class ElencoPAIDomiciliare
    {
        public PaiDomiciliare[] elencoPAIDomiciliari;
    }

    /// <summary>A home-care plan as the region lists it (dates dd/MM/yyyy).</summary>
    public class PaiDomiciliare
    {
        public int idPAI, idDocumentoFirmato, distretto, tipologiaAssistenzaAutorizzata;
        public string codiceAsl, codiceFiscale, cognomeAssistito, nomeAssistito, dataAutorizzazione, dataConcessioneAutorizzazione, dataInizioRiferimento, dataFineRiferimento;
        public string[] elencoMediciResponsabili;
        public InterventoPai[] interventi;
    }

    /// <summary>One intervention of a plan, for one operator category.</summary>
    public class InterventoPai
    {
        public string categoriaOperatore, tipoFrequenza, tipoIntervento, identificativoIntervento, numeroAccessi;
        public int[] elencoPrestazioni;
    }
}
