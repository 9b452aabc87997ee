// Stand-in for the host program's record beans (namespace Beans): vaccinations, visits,
// prescriptions, PPIP services, attachments and queue rows, as the host database holds them.
using System;
using System.Collections.Generic;
using Beans.Interface;

namespace Beans
{
    public enum LuogoEsecuzioneVaccino { Territorio, AltraASL, ESTERO }

    public partial class Vaccino
    {
        public string Id { get; set; }
        public IdMwPatient IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public IIdMw IdMedicoResponsabile { get; set; }
        public string IdEsterno { get; set; }
        public string CodiceInvio { get; set; }
        public string CodiceVaccino { get; set; }
        public string Nome { get; set; }
        public string Descrizione { get; set; }
        public DateTime? DataEsecuzione { get; set; }
        public string Lotto { get; set; }
        public DateTime? LottoScadenza { get; set; }
        public LuogoEsecuzioneVaccino? Luogo { get; set; }
        public string CodiceIstatLuogoVaccinazione { get; set; }
        public string CodiceDistrettoLuogoVaccinazione { get; set; }
        public string CodicePip { get; set; }
        public string CodiceCodifa { get; set; }
        public string CodiceCatRischio { get; set; }
        public string SitoInoculo { get; set; }
        public string ViaDiSomministrazione { get; set; }
        public bool? CampagnaVaccinale { get; set; }
        public bool? PercorsoVaccinale { get; set; }
        public bool? Oscurato { get; set; }
        public bool? FornitoDaAsl { get; set; }
        public string Gravidanza { get; set; }
        public string PregressoCovid { get; set; }
        public string TamponeCovid { get; set; }
        public List<string> MotivoVaccinazione { get; set; }
    }

    public partial class Visita
    {
        public string Id { get; set; }
        public IdMwPatient IdPaziente { get; set; }
        public string IdPrestazioneOvisita { get; set; }
    }

    public partial class PPIP : Visita
    {
        public string Descrizione { get; set; }
        public string Esecutore { get; set; }
        public DateTime DataEffettuazione { get; set; }
        public string Nota { get; set; }
        public string Stato { get; set; }
        public string TipoContatto { get; set; }
    }

    public partial class Accertamento
    {
        public string Id { get; set; }
        public IdMwPatient IdPazienteMw { get; set; }
        public string CodiceAccertamento { get; set; }
        public DateTime? DataRegistrazione { get; set; }
        public string ValoreNormale { get; set; }
        public string CodiceMwRisultatoFuoriNorma { get; set; }
    }

    /// <summary>A document kept for a patient (table cart_immagini).</summary>
    public partial class Allegato
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public IIdMw IdMedico { get; set; }
        public string Testo { get; set; }
        public DateTime DataInserimento { get; set; }
        public DateTime DataAggiornamento { get; set; }
        public TipoAllegato Tipo { get; set; }
        public int Pagina { get; set; }
        public string Riferimento { get; set; }
        public string NomeFile { get; set; }
        public string FullPathName { get; set; }
        public string NomeDirectory { get; set; }
        public string Annotazione { get; set; }
    }

    /// <summary>A PPIP prescription of the host.</summary>
    public partial class PpipPrescrizione
    {
        public string IdRegionale { get; set; }
        public IIdMw IdMwPaziente { get; set; }
    }

    /// <summary>A row of the host's outgoing queue (table app_queue_c).</summary>
    public partial class QueueCRow
    {
        public string Q_userid { get; set; }
        public DateTime Date_ins { get; set; }
        public string Q_project_name { get; set; }
        public string Q_cerificate_name { get; set; }
        public string Q_data_send { get; set; }
        public string Q_status { get; set; }
        public string Q_response { get; set; }
    }
}
