// Stand-in for the host members the rapid-test jobs use: the doctor's recorded tests (table
// cart_accert) and the credentials for the national and regional services the host keeps for him
// (table credenziali_servizi).
using System;
using System.Collections.Generic;
using System.Linq;
using Beans;

namespace MilleBridge.Adapter
{
    public partial class AccertamentoPrescrAdapter
    {
        /// <summary>The tests the doctor recorded on the days from dataDa to dataA, of the codes given when given.</summary>
        public List<Accertamento> GetAccertamentiFromMedico(string idMedico, List<string> codici, DateTime dataDa, DateTime dataA) =>
            HostDb.Query(connectionParams,
                "SELECT * FROM cart_accert WHERE userid = @medico AND (@codici::text[] IS NULL OR codice_accertamento = ANY(@codici)) " +
                "AND data_registrazione::date BETWEEN @da::date AND @a::date ORDER BY data_registrazione, id",
                ("medico", idMedico), ("codici", codici?.ToArray()), ("da", dataDa), ("a", dataA))
            .Select(r => new Accertamento
            {
                Id = r.Text("id"),
                IdPazienteMw = new IdMwPatient(r.Text("codice")),
                CodiceAccertamento = r.Text("codice_accertamento"),
                DataRegistrazione = r["data_registrazione"] as DateTime?,
                ValoreNormale = r.Text("valore_normale"),
                CodiceMwRisultatoFuoriNorma = r.Text("risultato_fuori_norma"),
            }).ToList();
    }
}

namespace DAO
{
    public static partial class EncryptedCredentialsWrapper
    {
        /// <summary>The doctor's credentials for the service; a locked password comes back empty, to be asked again.</summary>
        public static Credenziali GetCredenziali(string servizio, bool isPds, string idMedico, out System.Security.Cryptography.X509Certificates.X509Certificate2 certificato, string suffisso)
        {
            certificato = null;
            return MilleBridge.HostDb.Query(Connessione, "SELECT * FROM credenziali_servizi WHERE userid = @medico AND servizio = @servizio", ("medico", idMedico), ("servizio", servizio))
                .Select(r => new Credenziali
                {
                    Username = MilleBridge.HostDb.Text(r, "username"),
                    Password = (bool)r["bloccata"] ? null : MilleBridge.HostDb.Text(r, "password"),
                    Pincode = MilleBridge.HostDb.Text(r, "pincode"),
                }).FirstOrDefault() ?? new Credenziali();
        }

        /// <summary>Forgets the doctor's PIN for the service.</summary>
        public static void DeletePin(string servizio, string codiceFiscale, Beans.IUser medico) =>
            MilleBridge.HostDb.Execute(Connessione, "UPDATE credenziali_servizi SET pincode = NULL WHERE userid = @medico AND servizio = @servizio", ("medico", medico.IdMw.IdStr), ("servizio", servizio));

        /// <summary>Locks the doctor's password for the service, until he enters it again.</summary>
        public static void LockPassword(string servizio, string codiceFiscale, Beans.IUser medico) =>
            MilleBridge.HostDb.Execute(Connessione, "UPDATE credenziali_servizi SET bloccata = true WHERE userid = @medico AND servizio = @servizio", ("medico", medico.IdMw.IdStr), ("servizio", servizio));

        private static global::Utility.DBConnectionParams Connessione => global::Utility.GenericUtils.GetParamsFromMillePs_dsn(global::Utility.GenericUtils.MilleDbCnnString());
    }
}
