/*
 * Loads patient rows from the Mille database into an in-memory list of PatientRecord objects and
 * hands that list out wrapped in an object list. The constructor resolves connection parameters
 * from the Mille DSN string. FindPatients opens a SQL Server connection with them, runs a query
 * filtered by the user's change_user value and optionally one patient id, and adds each mapped row
 * to the shared patients list. ToObjectList only exposes what FindPatients has already added, so
 * FindPatients must run first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;
using Millewin.Contract;
using MilleBridge.Adapter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Common2;
using PatientModels;
using Utility;

namespace PatientImport
{
    class PatientLoader : BaseRepository
    {
        #region Private FIelds
        /// <summary>
        /// Set once in the constructor and reused by FindPatients for both the storage object and
        /// the connection string.
        /// </summary>
        private DBConnectionParams connectionParams;

        /// <summary>
        /// Accumulates records across every FindPatients call, and nothing in this class clears it,
        /// so running FindPatients twice with the same filter adds each row twice.
        /// </summary>
        private List<PatientRecord> patients;
        #endregion


        #region Public Methods
        /// <summary>
        /// Returns a one-element list whose only item is the patients list itself, not its records.
        /// After three patients are loaded, the result has Count 1 and element 0 is the list of
        /// three.
        /// </summary>
        public List<Object> ToObjectList()
        {
            // Object that will be returned as result
            List<Object> pazienti = new List<Object>() { patients };

            return pazienti;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Gets the connection from the provider factory registered under the SqlClient invariant
        /// name and sets its connection string. The connection comes back unopened, so callers must
        /// call Open.
        /// </summary>
        static DbConnection CreateConnection(string connectionString)
        {
            DbConnection con = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection();
            con.ConnectionString = connectionString;
            return con;
        }
        #endregion


        #region Ctor

        /// <summary>
        /// Both fields are set here, so FindPatients can rely on connectionParams and patients
        /// existing before rows are added.
        /// </summary>
        public PatientLoader()
        {
            connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            patients = new List<PatientRecord>();
        }
        #endregion

        #region legacy code
        public List<Beans.Interface.IIdMw> FindPatients(Beans.Interface.IIdMw fkPatient, Beans.IUser user, DateTime from, DateTime to)
        {
            PazienteAdapter _pazienteAdapter = new PazienteAdapter(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()));
            using (MilleBridge.MilleDbStorage mw = new MilleBridge.MilleDbStorage(connectionParams))
            {
                var factory = mw.ProviderFactory;
                using (DbConnection cnn = CreateConnection(connectionParams.ConnectionString()))
                {
                    cnn.Open();
                    using (DbCommand q = cnn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder(1349);
                        sb.AppendLine("SELECT");
                        sb.AppendLine("1) Paziente");
                        sb.AppendLine("2) Medico");
                        sb.AppendLine("3) comuni di nascita");
                        sb.AppendLine("4) comune di residenza");
                        sb.AppendLine("5) comune di domicilio");
                        sb.AppendLine("6)altra_naz_appart");
                        sb.AppendLine("7)naz_nascita---	");
                        sb.AppendLine("8)stato civile");
                        sb.AppendLine("9)fk comune di nascita(Patient)");
                        sb.AppendLine("10)fk comune di residenza");
                        sb.AppendLine("11)fk comune di domicilio");
                        sb.AppendLine("12)fk_paziente(Patient)");
                        sb.AppendLine("13)fk_medico(Doctor)");
                        sb.AppendLine("14)fk comune di nascita(Town)");
                        sb.AppendLine("15)fk comune di residenza");
                        sb.AppendLine("16)fk comune di domicilio");
                        sb.AppendLine("17)fk naz_nascita-");
                        sb.AppendLine("18)fk stato civile");
                        sb.AppendLine("FROM Paziente LEFT JOIN Medico ON (Paziente.fk_medico = Medico.id AND Paziente.change_user = Medico.change_user)");
                        sb.AppendLine("----LEFT JOIN(Town) on (Paziente.comune_of_birth = Town.id AND Paziente.change_user=Town.change_user)");
                        sb.AppendLine("----LEFT JOIN(Town) on (Paziente.comune_of_birth = Town.id AND Paziente.change_user=Town.change_user)");
                        sb.AppendLine("----LEFT JOIN(Town) on (Paziente.comune_ds = Town.id AND Paziente.change_user=Town.change_user)");
                        sb.AppendLine("----LEFT JOIN(Town) on (Paziente.comune_res = Town.id AND Paziente.change_user=Town.change_user)");
                        sb.AppendLine("----	LEFT JOIN (Nationality) ON(Paziente.naz_nascita = Nationality.id AND Paziente.change_user = Nationality.change_user)");
                        sb.AppendLine("----	left JOIN (CivilStatus) ON(Paziente.stato_civile = CivilStatus.id AND Paziente.change_user = CivilStatus.change_user)");
                        sb.AppendLine("-----where Paziente.change_user = 'MILLE'");
                        sb.AppendLine("Paziente.change_user = @changeUser");
                        DbParameter changeUser = q.CreateParameter();
                        changeUser.ParameterName = "@changeUser";
                        // When the user's id string is null, the parameter gets an empty string,
                        // so the filter binds a value rather than null.
                        changeUser.Value = (object)user.IdMw.IdStr ?? string.Empty;
                        q.Parameters.Add(changeUser);
                        // The id condition and its parameter are added only when fkPatient is
                        // non-null and its IdStr is non-empty. Otherwise every row matching the
                        // change_user filter is read.
                        if (!String.IsNullOrEmpty(fkPatient?.IdStr))
                        {
                            sb.AppendLine("and Paziente.id = @patientId");
                            DbParameter patientId = q.CreateParameter();
                            patientId.ParameterName = "@patientId";
                            patientId.Value = fkPatient?.IdStr;
                            q.Parameters.Add(patientId);
                        }
                        // The text is assigned only after the optional patient condition, so both
                        // parameter references are in the command before it runs.
                        q.CommandText = sb.ToString();
                        using (DbDataReader reader = q.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Any exception while mapping one row discards only that row, and
                                // the loop moves on to the next. For example, a DBNull in
                                // date_of_birth fails the DateTime cast.
                                try
                                {
                                    PatientRecord paziente = new PatientRecord();
                                    paziente.SetId(new Beans.IdMwPatient(reader["id"].ToString()));
                                    paziente.Nome = reader["nome"].ToString();
                                    paziente.Cognome = reader["cognome"].ToString();
                                    paziente.CodiceFiscale = reader["cod_fiscale"].ToString();
                                    paziente.Email = reader["email"].ToString();
                                    paziente.Cellulare = reader["cellulare"].ToString();
                                    paziente.DataNascita = (DateTime)reader["date_of_birth"];
                                    // Each optional foreign key becomes null when the column is
                                    // DBNull. Otherwise its value is turned into a string and
                                    // wrapped in an IdMwPatient id. The same pattern repeats for
                                    // residence, domicile, birth nation and civil status.
                                    paziente.SetBirthTown(reader["fk_comune_of_birth"] == DBNull.Value ? null : new Beans.IdMwPatient(reader["fk_comune_of_birth"].ToString()));
                                    paziente.SetResidenceTown((reader["fk_comune_res"] == DBNull.Value) ? null : new Beans.IdMwPatient(reader["fk_comune_res"].ToString()));
                                    paziente.SetDomicileTown((reader["fk_comune_ds"] == DBNull.Value) ? null : new Beans.IdMwPatient((reader["fk_comune_ds"]).ToString()));
                                    paziente.SetBirthNation((reader["fk_naz_nascita"]) == DBNull.Value ? null : new Beans.IdMwPatient(reader["fk_naz_nascita"].ToString()));
                                    paziente.SetCivilStatus((reader["fk_stato_civile"]) == DBNull.Value ? null : new Beans.IdMwPatient(reader["fk_stato_civile"].ToString()));
                                    // The record is added only after every field is set, so a row
                                    // that fails partway never reaches the list.
                                    patients.Add(paziente);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            // Callers get null here and read the loaded records through ToObjectList instead.
            return null;
        }
        #endregion

    }
}
