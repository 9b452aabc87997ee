// Stand-in for the host desktop program itself (IMillewin: connection, current patient, active
// projects), its property and debug-log managers and its message boxes.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Beans.Interface;

namespace Millennium.Millewin.Contract
{
    public interface IMillewin
    {
        int Connetti(string applicazione, string chiave, string username, string password, object opzioni = null);
        void Disconnetti();
        int SetCurrentPatient(IIdMw idPaziente, string modalita);
        List<string> GetListaProgettiAttivi(string codiceFiscaleMedico);
    }
}

namespace Millennium.PDS.Contract
{
    /// <summary>What the host calls on a plug-in when one of its events is raised.</summary>
    public interface IPdsNotification
    {
        string Notification(string evento, string datiXml, string custom);
    }
}

namespace DAO.Millewin
{
    /// <summary>
    /// Plain stand-in for the running host program: a connection checked against the doctors of
    /// the stand-in database, the patient whose chart it would open, and the projects active for a
    /// doctor (table progetti_attivi).
    /// </summary>
    public partial class Millewin : Millennium.Millewin.Contract.IMillewin
    {
        private readonly global::Utility.DBConnectionParams connectionParams = global::Utility.GenericUtils.GetParamsFromMillePs_dsn(global::Utility.GenericUtils.MilleDbCnnString());

        /// <summary>The doctor connected, null before Connetti or after Disconnetti.</summary>
        public string IdMedicoConnesso { get; private set; }

        /// <summary>The patient whose chart the host was asked to open.</summary>
        public IIdMw PazienteCorrente { get; private set; }

        /// <summary>1 when the user and password are a doctor's, else 0.</summary>
        public int Connetti(string applicazione, string chiave, string username, string password, object opzioni = null)
        {
            var rows = MilleBridge.HostDb.Query(connectionParams, "SELECT id FROM utenti WHERE username = @u AND password = @p", ("u", username), ("p", password));
            IdMedicoConnesso = rows.Count == 1 ? MilleBridge.HostDb.Text(rows[0], "id") : null;
            return IdMedicoConnesso == null ? 0 : 1;
        }

        public void Disconnetti()
        {
            IdMedicoConnesso = null;
            PazienteCorrente = null;
        }

        /// <summary>-1 when no doctor is connected; 1 when the chart is opened.</summary>
        public int SetCurrentPatient(IIdMw idPaziente, string modalita)
        {
            if (IdMedicoConnesso == null) return -1;
            PazienteCorrente = idPaziente;
            return 1;
        }

        public List<string> GetListaProgettiAttivi(string codiceFiscaleMedico) =>
            MilleBridge.HostDb.Query(connectionParams, "SELECT a.progetto FROM progetti_attivi a JOIN utenti u ON u.id = a.userid WHERE u.codice_fiscale = @cf", ("cf", codiceFiscaleMedico))
                .ConvertAll(r => MilleBridge.HostDb.Text(r, "progetto"));
    }

    public partial class ManagerProxy
    {
        private static readonly ManagerProxy instance = new ManagerProxy();
        public static ManagerProxy getInstance() => instance;
        public PropertiesManager PropertiesManager { get; } = new PropertiesManager();
        public DebugLogManager DebugLogManager { get; } = new DebugLogManager();
    }

    public partial class PropertiesManager
    {
        /// <summary>A setting of the stand-in's settings file, or the default when it has none.</summary>
        public object getResourceForRegion(string section, string key, string defaultValue = "") => global::Utility.HostSettings.Get(key) ?? defaultValue;
        public object getResourceForNation(string section, string key, string defaultValue = "") => global::Utility.HostSettings.Get(key) ?? defaultValue;
    }

    public partial class DebugLogManager
    {
        public void LogRequest(string text, string area, string operation, string extension = "", bool append = false) { }
        public void LogResponse(string text, string area, string operation, string extension = "", bool append = false) { }
    }

    public static partial class DaoTools
    {
        public enum ContactAddressType { EMAIL, MOBILE_PHONE, Email, Mobile }

        public enum Silent { Nothing }

        /// <summary>One person the contact picker offers, with his addresses.</summary>
        public partial class Contact
        {
            public Dictionary<ContactAddressType, string> contactAddresses { get; set; }
            public string fullName { get; set; }
            public string idMw { get; set; }
            public bool isUnderage { get; set; }
            public string role { get; set; }
        }
    }
}

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>Message boxes that stay above the host's windows.</summary>
    public static partial class TopMostMessageBox
    {
        public static DialogResult Show(string text) => MessageBox.Show(text);
        public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(text, caption, buttons);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(text, caption, buttons, icon);
    }
}

namespace MilleBridge
{
    public partial class BaseDao : IDisposable
    {
        protected readonly global::Utility.DBConnectionParams connectionParams;
        public BaseDao(global::Utility.DBConnectionParams p) { connectionParams = p; }
        public System.Data.Common.DbProviderFactory ProviderFactory => Npgsql.NpgsqlFactory.Instance;
        public void Dispose() { }
    }

    public partial class MilleDbStorage : BaseDao
    {
        public MilleDbStorage(global::Utility.DBConnectionParams p) : base(p) { }
        /// <summary>Whether the host synchronises the doctor's data: the national setting, or the doctor's own (table sync_abilitati).</summary>
        public bool IsSyncEnabled(string idMedico, bool abilitatoDalPs) =>
            abilitatoDalPs || HostDb.Query(connectionParams, "SELECT 1 FROM sync_abilitati WHERE userid = @id", ("id", idMedico)).Count > 0;
    }
}

namespace MilleBridge.QueueAdapter
{
    public partial class SyncQueueDao : IDisposable
    {
        private readonly global::Utility.DBConnectionParams connectionParams;
        public SyncQueueDao(global::Utility.DBConnectionParams p) { connectionParams = p; }

        /// <summary>Asks the host to synchronise the doctor's data (table sync_queue).</summary>
        public void AddRowForNewSync(IIdMw idMedico) =>
            MilleBridge.HostDb.Execute(connectionParams, "INSERT INTO sync_queue (userid) VALUES (@id)", ("id", idMedico.IdStr));
        public void Dispose() { }
    }
}

namespace MilleBridge.Queue
{
    public partial class AdoQueueDao : IDisposable
    {
        private readonly global::Utility.DBConnectionParams connectionParams;
        public AdoQueueDao(global::Utility.DBConnectionParams p) { connectionParams = p; }

        /// <summary>Patients whose surname, name and fiscal code begin with the given ones (empty ones match all).</summary>
        public List<global::Beans.Paziente> GetPazienti(string cognome, string nome, string codiceFiscale, string sesso) =>
            MilleBridge.HostDb.Query(connectionParams, MilleBridge.Adapter.PazienteAdapter.Select +
                "WHERE p.cognome ILIKE @cognome || '%' AND p.nome ILIKE @nome || '%' AND p.codice_fiscale ILIKE @cf || '%' AND (@sesso = '' OR p.sesso = @sesso) ORDER BY p.cognome, p.nome",
                ("cognome", cognome ?? ""), ("nome", nome ?? ""), ("cf", codiceFiscale ?? ""), ("sesso", sesso ?? ""))
                .ConvertAll(r => (global::Beans.Paziente)MilleBridge.Adapter.PazienteAdapter.ToPaziente(r));

        public void Dispose() { }
    }
}

namespace Millennium.PDS.Contract
{
    /// <summary>The host's second back-end; here the same stand-in database.</summary>
    public static partial class GlobalsPds
    {
        public static BackEndSettings BackEnd { get; } = new BackEndSettings();
    }

    public partial class BackEndSettings
    {
        public global::Utility.DBConnectionParams CloneToDbConnectionParams() =>
            global::Utility.GenericUtils.GetParamsFromMillePs_dsn(global::Utility.GenericUtils.MilleDbCnnString());
    }
}

namespace DAO
{
    public static partial class Tools
    {
        /// <summary>The path itself when free, else the path with " (n)" before the extension.</summary>
        public static string GetUniqueFilename(string path)
        {
            string dir = System.IO.Path.GetDirectoryName(path), name = System.IO.Path.GetFileNameWithoutExtension(path), ext = System.IO.Path.GetExtension(path);
            string candidate = path;
            for (int i = 1; System.IO.File.Exists(candidate); i++)
                candidate = System.IO.Path.Combine(dir, $"{name} ({i}){ext}");
            return candidate;
        }
    }

    public partial class Credenziali
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pincode { get; set; }
    }

    /// <summary>The doctor's credentials for the regional services, kept by the host.</summary>
    public static partial class EncryptedCredentialsWrapper
    {
    }

    public static partial class MillepatPorting
    {
        public static System.Net.IWebProxy GetProxy(global::Utility.DBConnectionParams p) => null;
    }
}

namespace Eu.Teltaza.MilleCommons.Beans.Beans
{
    public enum MefErrorType { BLOCCATO, PASSWORD_SCADUTA, PIN_SCADUTO, ALTRO }

    /// <summary>An error of the national (MEF) services' client libraries.</summary>
    public partial class MefException : Exception
    {
        public MefException(string message, MefErrorType errorType) : base(message) { ErrorType = errorType; }
        public MefErrorType ErrorType { get; }
    }
}
