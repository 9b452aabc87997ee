/*
 * Reads patient contact rows from a SQL Server database and keeps them in a list owned by the
 * extractor. The constructor resolves the connection parameters once and creates the empty list.
 * LoadData queries for patients whose CIMYUTENTE column contains the user's id, optionally
 * narrowed to one patient, and appends one PatientContact per readable row. Because the list is
 * never cleared, each call to LoadData adds to the rows of earlier calls, and GetData returns
 * nothing useful until LoadData has run.
 */
using System;
using System.Collections.Generic;
using TxV7akd5HfQhXDNTpkp;
using Utility;
using MilleBridge;
using MilleBridge.Adapter;
using X0vVjjcNYCTqKDp0rgK;
using System.Text;
using Beans;
using Beans.Interface;

namespace PatientContacts
{
	/// <summary>
	/// Collects the patients assigned to a user into a list held across calls; the results are
	/// exposed through GetData rather than through LoadData's return value.
	/// </summary>
	class PatientContactsExtractor : IMillewinExtractor
	{
		/// <summary>
		/// Filled once in the constructor; LoadData uses it both for the storage object and for the
		/// SQL connection string.
		/// </summary>
		DBConnectionParams connectionParams;
		/// <summary>
		/// Created empty in the constructor and only appended to by LoadData, so rows from repeated
		/// loads accumulate, duplicates included.
		/// </summary>
		List<PatientContact> patients;
        public List<object> GetData()
        {
            // The result holds exactly one element, the whole patient list, rather than one
            // element per patient; since it is the same list instance, later LoadData calls also
            // change what an earlier GetData result contains.
            return new List<object> { patients };
        }
		/// <summary>
		/// GetFactory looks the provider up by its invariant name and throws if
		/// System.Data.SqlClient is not registered; the connection comes back unopened, so the
		/// caller opens and disposes it.
		/// </summary>
		private static System.Data.Common.DbConnection CreateConnection(string connectionString)
		{
			var connection = System.Data.Common.DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection();
			connection.ConnectionString = connectionString;
			return connection;
		}
		public List<Beans.Interface.IIdMw> LoadData(Beans.Interface.IIdMw patientId, Beans.IUser user, DateTime from, DateTime to)
		{
            var adapter = new MilleBridge.Adapter.PazienteAdapter(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString()));
            using (var storage = new MilleBridge.MilleDbStorage(connectionParams))
            {
                var factory = storage.ProviderFactory;
                using (var connection = CreateConnection(connectionParams.ConnectionString()))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // The capacity is only an initial size; the builder grows if the text is
                        // longer.
                        var query = new StringBuilder(1349);
                        query.AppendLine("SELECT ");
                        // These aliases are the keys the reader loop below uses, so renaming one
                        // means changing the matching reader lookup too.
                        query.AppendLine("[P].[IDPAZIENTE] AS [IdPaziente], ");
                        query.AppendLine("[P].[NOME] AS [Nome], ");
                        query.AppendLine("[P].[COGNOME] AS [Cognome], ");
                        query.AppendLine("[P].[CODFISC] AS [CodiceFiscale], ");
                        query.AppendLine("[P].[EMAIL] AS [Email], ");
                        query.AppendLine("[P].[CELLULARE] AS [Cellulare], ");
                        query.AppendLine("[P].[DATANASCITA] AS [DataNascita], ");
                        query.AppendLine("[P].[CIMYUTENTE] AS [MedicoCurante], ");
                        query.AppendLine("[P].[CIMYUTENTE_ISS] AS [MedicoCuranteISS], ");
                        query.AppendLine("[P].[CIMYUTENTE_MONIT] AS [MedicoDiMonitoraggio], ");
                        query.AppendLine("[P].[CIMYUTENTE_MONIT_ISS] AS [MedicoDiMonitoraggioISS], ");
                        query.AppendLine("[P].[MYUTENTE_PED] AS [PedRisultati], ");
                        query.AppendLine("[P].[MYUTENTE_PED_ISS] AS [PedRisultatiISS] ");
                        query.AppendLine("FROM");
                        query.AppendLine("pupaziente AS P");
                        query.AppendLine("LEFT OUTER JOIN pupdati AS PD ON Ltrim(INSTR_P1, '<PI>0</PI>' )");
                        query.AppendLine("WHERE       ");
                        // Both sides of the user id get a % wildcard, so this is a substring
                        // match: an id of "12" also matches "312" and "120".
                        query.AppendLine("P.CIMYUTENTE like @idUtente");
                        var userParameter = command.CreateParameter();
                        userParameter.ParameterName = "@idUtente";
                        userParameter.Value = "%" + user.IdMw.IdStr + "%";
                        command.Parameters.Add(userParameter);
                        // With a null patientId or an empty IdStr, no patient filter is added and
                        // every matching patient of the user is returned.
                        if (!string.IsNullOrEmpty(patientId?.IdStr))
                        {
                            query.AppendLine("AND P.IDPAZIENTE = @idPaziente");
                            var patientParameter = command.CreateParameter();
                            patientParameter.ParameterName = "@idPaziente";
                            patientParameter.Value = patientId.IdStr;
                            command.Parameters.Add(patientParameter);
                        }
                        // CommandText is set only after the optional AND clause may have been
                        // appended, so the filter is part of the executed text.
                        command.CommandText = query.ToString();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    var patient = new PatientContact();
                                    patient.SetIdMw(new IdMwPatient(reader[$"IdPaziente"].ToString()));
                                    patient.Nome = reader["Nome"].ToString();
                                    patient.Cognome = reader["Cognome"].ToString();
                                    patient.CodiceFiscale = reader["CodiceFiscale"].ToString();
                                    patient.Email = reader["Email"].ToString();
                                    patient.Cellulare = reader["Cellulare"].ToString();
                                    // A direct cast, so a NULL birth date throws
                                    // InvalidCastException and the catch below drops the whole
                                    // row.
                                    patient.DataNascita = (DateTime)reader["DataNascita"];
                                    // A DBNull column becomes a null reference; any other value is
                                    // turned into an id from its string form.
                                    patient.SetMedicoCurante(reader["MedicoCurante"] is DBNull ? null : new Beans.IdMwPatient(reader["MedicoCurante"].ToString()));
                                    patient.SetMedicoCuranteIss(reader["MedicoCuranteISS"] is DBNull ? null : new Beans.IdMwPatient(reader["MedicoCuranteISS"].ToString()));
                                    patient.SetMedicoDiMonitoraggio(reader["MedicoDiMonitoraggio"] is DBNull ? null : new Beans.IdMwPatient(reader["MedicoDiMonitoraggio"].ToString()));
                                    patient.SetMedicoDiMonitoraggioIss(reader["MedicoDiMonitoraggioISS"] is DBNull ? null : new Beans.IdMwPatient(reader["MedicoDiMonitoraggioISS"].ToString()));
                                    patient.SetPedRisultati(reader["PedRisultati"] is DBNull ? null : new Beans.IdMwPatient(reader["PedRisultati"].ToString()));
                                    // The patient is added only after every field has been set, so
                                    // a row that fails partway is never added half-filled.
                                    patients.Add(patient);

                                }
                                catch (Exception _)
                                {
                                    // Any exception while mapping a row skips just that row;
                                    // exceptions from Read itself are not caught here.
                                    continue;
                                }
                            }
                            // The method always returns null; callers get the patients through
                            // GetData.
                            return null;
                        }
                    }
                }
            }
        }
		public PatientContactsExtractor()
		{
            xx4KAiYH10DQE12eqhS.EwEprFYI3cHvhieIPyY.YCHCPo7VZX();
			// LoadData reuses these parameters; they are not re-read on later calls.
			connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
			patients = new List<PatientContact>();
		}
	}
}
