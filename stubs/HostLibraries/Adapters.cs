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
    public class BaseAdapter : IDisposable
    {
        protected readonly DBConnectionParams connectionParams;
        public BaseAdapter(DBConnectionParams connectionParams) { this.connectionParams = connectionParams; }
        public void Dispose() { }
    }

    public class PazienteAdapter : BaseAdapter, IPazienteAdapter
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

    public class UserAdapter : BaseAdapter, IUserAdapter<IUser>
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

    public class AllegatiAdapter : BaseAdapter, IAllegatiAdapter<Allegato>
    {
        public AllegatiAdapter(DBConnectionParams p) : base(p) { }
        public Allegato GetAllegatoByID(string idPaziente, string id, int pagina = 0, TipoAllegato tipo = TipoAllegato.paziente) => throw new NotImplementedException();
        public void Store(List<Allegato> allegati, bool sovrascrivi = false) => throw new NotImplementedException();
        public List<Allegato> GetAllegatiByIDAccertamento(string idPaziente, string idAccertamento) => throw new NotImplementedException();
        public void Delete(List<Allegato> allegati, IIdMw idMedico, bool cancellaFile) => throw new NotImplementedException();
    }

    public class VaccinoAdapter : BaseAdapter, IVaccinoAdapter<Vaccino>, IVaccinoAdapter
    {
        public VaccinoAdapter(DBConnectionParams p) : base(p) { }
        public List<Vaccino> GetVaccini(List<IIdMw> pazienti, string idMedico, DateTime? dataDa, DateTime? dataRegistrazione, DateTime? dataA, TipoEstrazioneVaccino tipo, List<string> codici) => throw new NotImplementedException();
        public List<Vaccino> GetVaccinoByPatient(string idPaziente, List<string> codici, TipoEstrazioneVaccino tipo) => throw new NotImplementedException();
        public void SetInformazioniAggiuntiveVaccino(string idPaziente, string idVaccino, string sitoInoculo, string viaDiSomministrazione, string campagnaVaccinale, string percorsoVaccinale, string idEsterno, string motivoVaccinazione, string codicePip, string codiceIstatLuogo, string codiceDistrettoLuogo, bool oscurato) => throw new NotImplementedException();
    }

    public class VisitaAdapter : BaseAdapter, IVisitaAdapter<Visita>
    {
        public VisitaAdapter(DBConnectionParams p) : base(p) { }
        public List<Visita> GetVisiteByPatient(string idMedico, string idPaziente, List<string> codici, DateTime dataDa, DateTime dataA) => throw new NotImplementedException();
    }

    public class PpipPrescrAdapter : BaseAdapter, IPpipPrescrAdapter<PPIP>
    {
        public PpipPrescrAdapter(DBConnectionParams p) : base(p) { }
        public List<PPIP> GetPpip(List<string> pazienti, List<string> codici, string idMedico, DateTime dataDa, DateTime dataA, List<string> stati, string filtro) => throw new NotImplementedException();
        public List<PpipPrescrizione> GetPPIPPrescr(IIdMw idPaziente, IUser medico, DateTime dataDa, DateTime dataA) => throw new NotImplementedException();
        public PPIP GetPpipByID(IIdMw idPaziente, string idPrestazione) => throw new NotImplementedException();
        public void Insert(List<PPIP> ppip, bool nuovo) => throw new NotImplementedException();
        public void UpdateCommentoPPIP(IIdMw idPaziente, string idPrestazione, string commento) => throw new NotImplementedException();
    }

    public class AccertamentoPrescrAdapter : BaseAdapter, IAccertamentoPrescrAdapter<Accertamento>
    {
        public AccertamentoPrescrAdapter(DBConnectionParams p) : base(p) { }
        public List<Accertamento> GetAccertamenti(List<IIdMw> pazienti, string idMedico, DateTime dataDa, DateTime dataA, List<string> codici, string filtro, bool a, bool b, bool c, bool d) => throw new NotImplementedException();
        public List<Accertamento> GetAccertamentiFromMedico(string idMedico, List<string> codici, DateTime dataDa, DateTime dataA) => throw new NotImplementedException();
    }

    /// <summary>Values kept in the host's cart_virtual table.</summary>
    public class CartVirtualAdapter : BaseAdapter
    {
        public CartVirtualAdapter(DBConnectionParams p) : base(p) { }
        public List<ValoreVirtual> GetValoreFromId(MilleDbStorage storage, string virtualId, string virtualSubId, string rowId, string itemId, string filtro) => throw new NotImplementedException();
    }

    public class ValoreVirtual
    {
        public string valore { get; set; }
    }
}
