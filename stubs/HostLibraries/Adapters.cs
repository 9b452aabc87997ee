// Stand-in for the host program's data adapters (namespaces MilleBridge.Adapter and
// MilleBridge.Adapter.Interface): they read and write the stand-in PostgreSQL database.
using System;
using System.Collections.Generic;
using System.Linq;
using Eu.Teltaza.MilleCommons.Beans;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter.Interface;
using Utility;

namespace MilleBridge.Adapter.Interface
{
    public interface IPatientAdapter<T>
    {
        T GetPatientFromId(string id);
        T GetPatientFromCF(string idMedico, string codiceFiscale);
        List<T> GetPatientFromIdLst(List<string> ids);
    }

    public interface IPazienteAdapter : IPatientAdapter<IPaziente> { }

    public interface IUserAdapter<T>
    {
        T GetUserFromId(string id);
    }

    public interface IAllegatiAdapter<T>
    {
        T GetAllegatoByID(string idPaziente, string id, int pagina = 0, TipoAllegato tipo = TipoAllegato.paziente);
        void Store(List<T> allegati, bool sovrascrivi = false);
    }

    public interface IVaccinoAdapter<T>
    {
        List<T> GetVaccini(List<IIdMw> pazienti, string idMedico, DateTime? dataDa, DateTime? dataRegistrazione, DateTime? dataA, TipoEstrazioneVaccino tipo, List<string> codici);
        List<T> GetVaccinoByPatient(string idPaziente, List<string> codici, TipoEstrazioneVaccino tipo);
        void SetInformazioniAggiuntiveVaccino(string idPaziente, string idVaccino, string sitoInoculo, string viaDiSomministrazione, string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione, string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato);
    }

    public interface IVaccinoAdapter { }

    public interface IVisitaAdapter<T>
    {
        List<T> GetVisiteByPatient(string idMedico, string idPaziente, List<string> codici, DateTime dataDa, DateTime dataA);
    }

    public interface IPpipPrescrAdapter<T>
    {
        List<T> GetPpip(List<string> pazienti, List<string> codici, string idMedico, DateTime dataDa, DateTime dataA, List<string> stati, string filtro);
        List<PpipPrescrizione> GetPPIPPrescr(IIdMw idPaziente, IUser medico, DateTime dataDa, DateTime dataA);
    }

    public interface IAccertamentoPrescrAdapter<T>
    {
        List<T> GetAccertamenti(List<IIdMw> pazienti, string idMedico, DateTime dataDa, DateTime dataA, List<string> codici, string filtro, bool a, bool b, bool c, bool d);
        List<T> GetAccertamentiFromMedico(string idMedico, List<string> codici, DateTime dataDa, DateTime dataA);
    }
}

namespace MilleBridge.Adapter
{
    public partial class BaseAdapter : IDisposable
    {
        protected readonly DBConnectionParams connectionParams;
        public BaseAdapter(DBConnectionParams connectionParams) { this.connectionParams = connectionParams; }
        public void Dispose() { }
    }

    public partial class PazienteAdapter : BaseAdapter, IPazienteAdapter
    {
        public PazienteAdapter(DBConnectionParams p) : base(p) { }

        internal const string Select = "SELECT p.*, n.pa_medi, n.email, n.tel_cell FROM pazienti p LEFT JOIN nos_002 n ON n.codice = p.codice ";

        public IPaziente GetPatientFromId(string id) =>
            HostDb.Query(connectionParams, Select + "WHERE p.codice = @id", ("id", id)).Select(ToPaziente).FirstOrDefault();

        /// <summary>The patient with this fiscal code among the doctor's patients.</summary>
        public IPaziente GetPatientFromCF(string idMedico, string codiceFiscale) =>
            HostDb.Query(connectionParams, Select + "WHERE upper(p.codice_fiscale) = upper(@cf) AND n.pa_medi = @medico", ("cf", codiceFiscale), ("medico", idMedico)).Select(ToPaziente).FirstOrDefault();

        public List<IPaziente> GetPatientFromIdLst(List<string> ids) =>
            HostDb.Query(connectionParams, Select + "WHERE p.codice = ANY(@ids) ORDER BY p.cognome, p.nome", ("ids", ids.ToArray())).Select(ToPaziente).ToList();

        internal static IPaziente ToPaziente(Dictionary<string, object> r) => new Paziente
        {
            IdMw = new IdMwPatient(r.Text("codice")),
            Nome = r.Text("nome"),
            Cognome = r.Text("cognome"),
            CodiceFiscale = r.Text("codice_fiscale"),
            DataNascita = r["nascita"] as DateTime?,
            Sesso = r.Text("sesso") == "M" ? Sesso.Maschio : Sesso.F,
            ComuneNascita = r.Text("comune_nascita"),
            Telefono = r.Text("telefono"),
            Email = r.Text("email"),
            Cellulare = r.Text("tel_cell"),
            IDTitolare = r.Text("pa_medi") == null ? null : new IdMwUser(r.Text("pa_medi")),
            TipoConvenzione = (Convenzione)Enum.Parse(typeof(Convenzione), r.Text("convenzione") ?? "T00"),
        };
    }

    public partial class UserAdapter : BaseAdapter, IUserAdapter<IUser>
    {
        public UserAdapter(DBConnectionParams p) : base(p) { }

        /// <summary>The doctor with this id (table utenti), or null.</summary>
        public IUser GetUserFromId(string id) =>
            HostDb.Query(connectionParams, "SELECT * FROM utenti WHERE id = @id", ("id", id)).Select(r => (IUser)new PdsUser
            {
                IdMw = new IdMwUser(r.Text("id")),
                Username = r.Text("username"),
                Password = r.Text("password"),
                Nome = r.Text("nome"),
                Cognome = r.Text("cognome"),
                CodiceFiscale = r.Text("codice_fiscale"),
                CodiceAsl = r.Text("codice_asl"),
                CodiceRegione = r.Text("codice_regione"),
                CodiceRegionale = r.Text("codice_regionale"),
                Contratto = (TipoContratto)Enum.Parse(typeof(TipoContratto), r.Text("contratto")),
                Email = r.Text("email"),
                CodiceDistretto = r.Text("codice_distretto"),
            }).FirstOrDefault();
    }

    public partial class AllegatiAdapter : BaseAdapter, IAllegatiAdapter<Allegato>
    {
        public AllegatiAdapter(DBConnectionParams p) : base(p) { }

        /// <summary>The patient's document with this id, page and kind (table cart_immagini), or null.</summary>
        public Allegato GetAllegatoByID(string idPaziente, string id, int pagina = 0, TipoAllegato tipo = TipoAllegato.paziente) =>
            HostDb.Query(connectionParams, "SELECT * FROM cart_immagini WHERE codice = @codice AND rowid = @rowid AND pagina = @pagina AND tipo = @tipo",
                ("codice", idPaziente), ("rowid", id), ("pagina", pagina), ("tipo", tipo.ToString())).Select(ToAllegato).FirstOrDefault();

        /// <summary>Writes each document, replacing the one with the same patient, id, page and kind.</summary>
        public void Store(List<Allegato> allegati, bool sovrascrivi = false)
        {
            foreach (var a in allegati)
                HostDb.Execute(connectionParams,
                    "INSERT INTO cart_immagini (codice, userid, rowid, pagina, tipo, testo, data_ins, data_agg, riferimento, nome_file, full_path, nome_directory, annotazione) " +
                    "VALUES (@codice, @userid, @rowid, @pagina, @tipo, @testo, @data_ins, @data_agg, @riferimento, @nome_file, @full_path, @nome_directory, @annotazione) " +
                    "ON CONFLICT (codice, rowid, pagina, tipo) DO UPDATE SET userid = EXCLUDED.userid, testo = EXCLUDED.testo, data_agg = EXCLUDED.data_agg, riferimento = EXCLUDED.riferimento, " +
                    "nome_file = EXCLUDED.nome_file, full_path = EXCLUDED.full_path, nome_directory = EXCLUDED.nome_directory, annotazione = EXCLUDED.annotazione",
                    ("codice", a.IdPazienteMw?.IdStr), ("userid", a.IdMedico?.IdStr), ("rowid", a.Id), ("pagina", a.Pagina), ("tipo", a.Tipo.ToString()),
                    ("testo", a.Testo), ("data_ins", a.DataInserimento), ("data_agg", a.DataAggiornamento), ("riferimento", a.Riferimento),
                    ("nome_file", a.NomeFile), ("full_path", a.FullPathName), ("nome_directory", a.NomeDirectory), ("annotazione", a.Annotazione));
        }

        /// <summary>The documents attached to one of the patient's tests (riferimento cart_accert).</summary>
        public List<Allegato> GetAllegatiByIDAccertamento(string idPaziente, string idAccertamento) =>
            HostDb.Query(connectionParams, "SELECT * FROM cart_immagini WHERE codice = @codice AND rowid = @rowid AND riferimento = 'cart_accert'",
                ("codice", idPaziente), ("rowid", idAccertamento)).Select(ToAllegato).ToList();

        /// <summary>Removes the documents and, when asked, their files.</summary>
        public void Delete(List<Allegato> allegati, IIdMw idMedico, bool cancellaFile)
        {
            foreach (var a in allegati)
            {
                HostDb.Execute(connectionParams, "DELETE FROM cart_immagini WHERE codice = @codice AND rowid = @rowid AND pagina = @pagina AND tipo = @tipo",
                    ("codice", a.IdPazienteMw?.IdStr), ("rowid", a.Id), ("pagina", a.Pagina), ("tipo", a.Tipo.ToString()));
                if (cancellaFile && !string.IsNullOrEmpty(a.FullPathName) && System.IO.File.Exists(a.FullPathName))
                    System.IO.File.Delete(a.FullPathName);
            }
        }

        private static Allegato ToAllegato(Dictionary<string, object> r) => new Allegato
        {
            IdPazienteMw = new IdMwPatient(r.Text("codice")),
            IdMedico = r.Text("userid") == null ? null : new IdMwUser(r.Text("userid")),
            Id = r.Text("rowid"),
            Pagina = Convert.ToInt32(r["pagina"]),
            Tipo = (TipoAllegato)Enum.Parse(typeof(TipoAllegato), r.Text("tipo")),
            Testo = r.Text("testo"),
            DataInserimento = r["data_ins"] as DateTime? ?? DateTime.MinValue,
            DataAggiornamento = r["data_agg"] as DateTime? ?? DateTime.MinValue,
            Riferimento = r.Text("riferimento"),
            NomeFile = r.Text("nome_file"),
            FullPathName = r.Text("full_path"),
            NomeDirectory = r.Text("nome_directory"),
            Annotazione = r.Text("annotazione"),
        };
    }

    public partial class VaccinoAdapter : BaseAdapter, IVaccinoAdapter<Vaccino>, IVaccinoAdapter
    {
        public VaccinoAdapter(DBConnectionParams p) : base(p) { }

        /// <summary>
        /// Vaccinations of the patients given (all when null) done between the dates; soloMedico keeps
        /// those the doctor recorded; codici, when given, keeps those vaccines.
        /// </summary>
        public List<Vaccino> GetVaccini(List<IIdMw> pazienti, string idMedico, DateTime? dataDa, DateTime? dataRegistrazione, DateTime? dataA, TipoEstrazioneVaccino tipo, List<string> codici) =>
            HostDb.Query(connectionParams,
                "SELECT * FROM vaccini WHERE (@pazienti::text[] IS NULL OR codice = ANY(@pazienti)) AND (@solo_medico = false OR userid = @medico) " +
                "AND (@da::timestamp IS NULL OR data_esecuzione >= @da) AND (@a::timestamp IS NULL OR data_esecuzione <= @a) AND (@codici::text[] IS NULL OR codice_vaccino = ANY(@codici)) ORDER BY data_esecuzione, id",
                ("pazienti", pazienti?.Select(p => p.IdStr).ToArray()), ("solo_medico", tipo == TipoEstrazioneVaccino.soloMedico), ("medico", idMedico ?? ""),
                ("da", (object)dataDa ?? DBNull.Value), ("a", (object)dataA ?? DBNull.Value), ("codici", codici?.ToArray())).Select(ToVaccino).ToList();

        /// <summary>Every vaccination of the patient (of the vaccines given, when given).</summary>
        public List<Vaccino> GetVaccinoByPatient(string idPaziente, List<string> codici, TipoEstrazioneVaccino tipo) =>
            GetVaccini(new List<IIdMw> { new IdMwPatient(idPaziente) }, null, null, null, null, tipo == TipoEstrazioneVaccino.soloMedico ? TipoEstrazioneVaccino.TutteLeDoseDelVaccino : tipo, codici);

        /// <summary>Stores the details of a vaccination that the registry needs, and the id the registry gave it.</summary>
        public void SetInformazioniAggiuntiveVaccino(string idPaziente, string idVaccino, string sitoInoculo, string viaDiSomministrazione, string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione, string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato) =>
            HostDb.Execute(connectionParams,
                "UPDATE vaccini SET sito_inoculo = @sito, via_somministrazione = @via, campagna_vaccinale = @campagna, percorso_vaccinale = @percorso, id_esterno = @esterno, " +
                "motivo_vaccinazione = @motivo, codice_pip = @pip, codice_istat_luogo = @istat, codice_distretto_luogo = @distretto, oscurato = @oscurato WHERE codice = @codice AND id = @id",
                ("sito", sitoInoculo), ("via", viaDiSomministrazione), ("campagna", campagnaVaccinale == "1"), ("percorso", percorsoVaccinale == "1"), ("esterno", idEsterno),
                ("motivo", motivoVaccinazione), ("pip", codicePip), ("istat", codiceIstatLuogo), ("distretto", codiceDistrettoLuogo), ("oscurato", oscurato),
                ("codice", idPaziente), ("id", idVaccino));

        private static Vaccino ToVaccino(Dictionary<string, object> r) => new Vaccino
        {
            Id = r.Text("id"),
            IdPazienteMw = new IdMwPatient(r.Text("codice")),
            IdMedico = r.Text("userid") == null ? null : new IdMwUser(r.Text("userid")),
            IdMedicoResponsabile = r.Text("medico_responsabile") == null ? null : new IdMwUser(r.Text("medico_responsabile")),
            IdEsterno = r.Text("id_esterno"),
            CodiceInvio = r.Text("codice_invio") ?? r.Text("id_esterno"),
            CodiceVaccino = r.Text("codice_vaccino"),
            Nome = r.Text("nome"),
            Descrizione = r.Text("descrizione"),
            DataEsecuzione = r["data_esecuzione"] as DateTime?,
            Lotto = r.Text("lotto"),
            LottoScadenza = r["lotto_scadenza"] as DateTime?,
            Luogo = r.Text("luogo") == null ? (LuogoEsecuzioneVaccino?)null : (LuogoEsecuzioneVaccino)Enum.Parse(typeof(LuogoEsecuzioneVaccino), r.Text("luogo")),
            CodiceIstatLuogoVaccinazione = r.Text("codice_istat_luogo"),
            CodiceDistrettoLuogoVaccinazione = r.Text("codice_distretto_luogo"),
            CodicePip = r.Text("codice_pip"),
            CodiceCodifa = r.Text("codice_codifa"),
            CodiceCatRischio = r.Text("codice_cat_rischio"),
            SitoInoculo = r.Text("sito_inoculo"),
            ViaDiSomministrazione = r.Text("via_somministrazione"),
            CampagnaVaccinale = r["campagna_vaccinale"] as bool?,
            PercorsoVaccinale = r["percorso_vaccinale"] as bool?,
            Oscurato = r["oscurato"] as bool?,
            FornitoDaAsl = r["fornito_da_asl"] as bool?,
            Gravidanza = r.Text("gravidanza"),
            PregressoCovid = r.Text("pregresso_covid"),
            TamponeCovid = r.Text("tampone_covid"),
            MotivoVaccinazione = string.IsNullOrEmpty(r.Text("motivo_vaccinazione")) ? new List<string>() : new List<string> { r.Text("motivo_vaccinazione") },
        };
    }

    public partial class VisitaAdapter : BaseAdapter, IVisitaAdapter<Visita>
    {
        public VisitaAdapter(DBConnectionParams p) : base(p) { }
        public List<Visita> GetVisiteByPatient(string idMedico, string idPaziente, List<string> codici, DateTime dataDa, DateTime dataA) => throw new NotImplementedException();
    }

    public partial class PpipPrescrAdapter : BaseAdapter, IPpipPrescrAdapter<PPIP>
    {
        public PpipPrescrAdapter(DBConnectionParams p) : base(p) { }

        /// <summary>Services of the patients given (all when null) done after dataDa's day and before dataA's (both bound days left out), of the codes given when given.</summary>
        public List<PPIP> GetPpip(List<string> pazienti, List<string> codici, string idMedico, DateTime dataDa, DateTime dataA, List<string> stati, string filtro) =>
            HostDb.Query(connectionParams,
                "SELECT * FROM ppip WHERE (@pazienti::text[] IS NULL OR codice = ANY(@pazienti)) AND (@codici::text[] IS NULL OR id_prestazione = ANY(@codici)) " +
                "AND (@medico::text IS NULL OR esecutore = @medico) AND data_effettuazione::date > @da::date AND data_effettuazione::date < @a::date ORDER BY data_effettuazione, id",
                ("pazienti", pazienti?.ToArray()), ("codici", codici?.ToArray()), ("medico", idMedico), ("da", dataDa), ("a", dataA)).Select(ToPpip).ToList();

        /// <summary>The PPIP prescriptions with a regional id: none are kept by the stand-in.</summary>
        public List<PpipPrescrizione> GetPPIPPrescr(IIdMw idPaziente, IUser medico, DateTime dataDa, DateTime dataA) => new List<PpipPrescrizione>();

        public PPIP GetPpipByID(IIdMw idPaziente, string idPrestazione) =>
            HostDb.Query(connectionParams, "SELECT * FROM ppip WHERE codice = @codice AND id = @id", ("codice", idPaziente?.IdStr), ("id", idPrestazione)).Select(ToPpip).FirstOrDefault();

        /// <summary>Writes the services, replacing those with the same id.</summary>
        public void Insert(List<PPIP> ppip, bool nuovo)
        {
            foreach (var p in ppip)
                HostDb.Execute(connectionParams,
                    "INSERT INTO ppip (id, codice, esecutore, id_prestazione, descrizione, data_effettuazione, nota, stato, tipo_contatto) VALUES (@id, @codice, @esecutore, @prest, @descr, @data, @nota, @stato, @tipo) " +
                    "ON CONFLICT (id) DO UPDATE SET codice = EXCLUDED.codice, esecutore = EXCLUDED.esecutore, id_prestazione = EXCLUDED.id_prestazione, descrizione = EXCLUDED.descrizione, " +
                    "data_effettuazione = EXCLUDED.data_effettuazione, nota = EXCLUDED.nota, stato = EXCLUDED.stato, tipo_contatto = EXCLUDED.tipo_contatto",
                    ("id", p.Id), ("codice", p.IdPaziente?.IdStr), ("esecutore", p.Esecutore), ("prest", p.IdPrestazioneOvisita), ("descr", p.Descrizione),
                    ("data", p.DataEffettuazione), ("nota", p.Nota), ("stato", p.Stato), ("tipo", p.TipoContatto));
        }

        /// <summary>Keeps the outcome of the service's reporting (its Stato).</summary>
        public void UpdateCommentoPPIP(IIdMw idPaziente, string idPrestazione, string commento) =>
            HostDb.Execute(connectionParams, "UPDATE ppip SET stato = @stato WHERE codice = @codice AND id = @id", ("stato", commento), ("codice", idPaziente?.IdStr), ("id", idPrestazione));

        private static PPIP ToPpip(Dictionary<string, object> r) => new PPIP
        {
            Id = r.Text("id"),
            IdPaziente = new IdMwPatient(r.Text("codice")),
            Esecutore = r.Text("esecutore"),
            IdPrestazioneOvisita = r.Text("id_prestazione"),
            Descrizione = r.Text("descrizione"),
            DataEffettuazione = (DateTime)r["data_effettuazione"],
            Nota = r.Text("nota"),
            Stato = r.Text("stato"),
            TipoContatto = r.Text("tipo_contatto"),
        };
    }

    public partial class AccertamentoPrescrAdapter : BaseAdapter, IAccertamentoPrescrAdapter<Accertamento>
    {
        public AccertamentoPrescrAdapter(DBConnectionParams p) : base(p) { }
        public List<Accertamento> GetAccertamenti(List<IIdMw> pazienti, string idMedico, DateTime dataDa, DateTime dataA, List<string> codici, string filtro, bool a, bool b, bool c, bool d) => throw new NotImplementedException();
    }

    /// <summary>Values kept in the host's cart_virtual table.</summary>
    public partial class CartVirtualAdapter : BaseAdapter
    {
        public CartVirtualAdapter(DBConnectionParams p) : base(p) { }
    }

    public partial class ValoreVirtual
    {
        public string valore { get; set; }
    }
}
