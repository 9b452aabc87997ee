/*
 * Reads patient records from the Mille SQL Server database, limited to patients whose grid row
 * names the current user's id as doctor or delegate, and optionally to one patient id. The
 * constructor loads the connection parameters from the Mille DSN and creates an empty patients
 * list. SearchPatients opens its own connection from those parameters, builds the SQL text and
 * binds its parameters. It then maps each result row to a PatientRecord and appends it to that
 * list. GetPatientsAsObjects hands out the same list, so it shows rows only after a search has
 * run.
 */
using Beans;
using Beans.Interface;
using PatientSearchContracts;
using MilleBridge;
using MilleBridge.Adapter;
using MsOeZJIBnOkS1MShb9c;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Utility;

namespace PatientRepository
{
	internal class PatientSearchService : IPatientSearchService
	{
        /// <summary>
        /// Set once in the constructor; SearchPatients builds its connection from the connection
        /// string these parameters produce.
        /// </summary>
        private DBConnectionParams connectionParams;

        /// <summary>
        /// Rows read by SearchPatients are appended here and never cleared in the shown code, so
        /// repeated searches on one instance accumulate records, duplicates included.
        /// </summary>
        private List<PatientRecord> patients;

		/// <summary>
		/// Returns a one-element list whose single element is the patients list itself, not one
		/// entry per record.
		/// </summary>
		public List<object> GetPatientsAsObjects()
		{
			return new List<object>
			{
				patients
			};
		}

		/// <summary>
		/// Resolves the provider registered under the "System.Data.SqlClient" invariant name, so
		/// that provider must be registered; the connection comes back unopened, and the caller
		/// opens and disposes it.
		/// </summary>
		private static DbConnection CreateConnection(string connectionString)
        {
            DbConnection dbConnection = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection();
            dbConnection.ConnectionString = connectionString;
            return dbConnection;
        }

        public List<IIdMw> SearchPatients(IIdMw idMw, IUser user, DateTime dateFrom, DateTime dateTo)
        {
            PazienteAdapter pazienteAdapter = new PazienteAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(connectionParams))
            {
                DbProviderFactory providerFactory_ = milleDbStorage.ProviderFactory;
                using (DbConnection dbConnection = CreateConnection(connectionParams.ConnectionString()))
                {
                    dbConnection.Open();
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        // The WHERE clause joins the grid and registry tables on ID_MW. It keeps
                        // only registry rows with ID_MW_PAZIENTE_DATI_ANAGRAFICI = 0 and both
                        // NonUtilizzare columns null, where the user is the row's doctor or its
                        // delegate.
                        StringBuilder stringBuilder = new StringBuilder(1349);
                        stringBuilder.AppendLine("SELECT");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW AS 'ID_MW',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.DataNascita AS 'DataNascita',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.Sesso AS 'Sesso',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.Cognome AS 'Cognome',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.Nome AS 'Nome',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.CodFiscale AS 'CodiceFiscale',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.Email AS 'Email',");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente.Cellulare AS 'Cellulare',");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW_MEDICO AS 'ID_MW_MEDICO',");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW_PAZIENTE AS 'ID_MW_PAZIENTE',");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW_IMPORTANZA AS 'ID_MW_IMPORTANZA',");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW_GRUPPO AS 'ID_MW_GRUPPO',");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW_LOCALE AS 'ID_MW_LOCALE'");
                        stringBuilder.AppendLine("FROM");
                        stringBuilder.AppendLine("	P4GrigliaPaziente,");
                        stringBuilder.AppendLine("	P4DatiAnagraficiPaziente");
                        stringBuilder.AppendLine("WHERE");
                        stringBuilder.AppendLine("	P4GrigliaPaziente.ID_MW = P4DatiAnagraficiPaziente.ID_MW");
                        stringBuilder.AppendLine("	AND P4DatiAnagraficiPaziente.ID_MW_PAZIENTE_DATI_ANAGRAFICI = 0");
                        stringBuilder.AppendLine("	AND P4DatiAnagraficiPaziente.CognomeNonUtilizzare IS NULL");
                        stringBuilder.AppendLine("	AND P4DatiAnagraficiPaziente.NomeNonUtilizzare IS NULL");
                        stringBuilder.AppendLine("	AND (P4GrigliaPaziente.ID_MW_MEDICO = @idMedico OR P4GrigliaPaziente.ID_MW_PAZIENTE_DELEGATO = @idMedico)");
                        DbParameter medicoParameter = dbCommand.CreateParameter();
                        medicoParameter.ParameterName = "@idMedico";
                        // A null IdStr is sent as DBNull; under standard SQL null comparison both
                        // @idMedico tests are then unknown, so no rows match.
                        medicoParameter.Value = (object)user.IdMw.IdStr ?? DBNull.Value;
                        dbCommand.Parameters.Add(medicoParameter);
                        // The extra filter is appended only for a non-empty id, and before
                        // CommandText is assigned below; the preceding AppendLine supplies the
                        // line break, so the AND starts on its own line.
                        if (!string.IsNullOrEmpty(idMw?.IdStr))
                        {
                            stringBuilder.AppendLine("AND P4GrigliaPaziente.ID_MW = @idMw ");
                            DbParameter idMwParameter = dbCommand.CreateParameter();
                            idMwParameter.ParameterName = "@idMw";
                            idMwParameter.Value = idMw?.IdStr;
                            dbCommand.Parameters.Add(idMwParameter);
                        }
                        dbCommand.CommandText = stringBuilder.ToString();
                        // Columns are read by the aliases given in the SELECT, so renaming an
                        // alias means changing the matching indexer here.
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                try
                                {
                                    PatientRecord item = new PatientRecord();
                                    item.SetIdMw(new IdMwPatient(dbDataReader["ID_MW"].ToString()));
                                    // DBNull.ToString() returns an empty string, so missing text
                                    // columns become "" rather than null.
                                    item.Nome = dbDataReader["Nome"].ToString();
                                    item.Cognome = dbDataReader["Cognome"].ToString();
                                    item.CodiceFiscale = dbDataReader["CodiceFiscale"].ToString();
                                    item.Email = dbDataReader["Email"].ToString();
                                    item.Cellulare = dbDataReader["Cellulare"].ToString();
                                    // A DBNull birth date makes this cast throw, so that row goes
                                    // to the catch and is never added.
                                    item.DataNascita = (DateTime)dbDataReader["DataNascita"];
                                    // Each optional id becomes null when the column is DBNull;
                                    // otherwise it becomes an IdMwPatient built from the column's
                                    // string form.
                                    item.SetIdGruppo((dbDataReader["ID_MW_GRUPPO"] == null || dbDataReader["ID_MW_GRUPPO"] == DBNull.Value) ? null : new IdMwPatient(dbDataReader["ID_MW_GRUPPO"].ToString()));
                                    item.SetIdPaziente((dbDataReader["ID_MW_PAZIENTE"] == null || dbDataReader["ID_MW_PAZIENTE"] == DBNull.Value) ? null : new IdMwPatient(dbDataReader["ID_MW_PAZIENTE"].ToString()));
                                    item.SetIdImportanza((dbDataReader["ID_MW_IMPORTANZA"] == null || dbDataReader["ID_MW_IMPORTANZA"] == DBNull.Value) ? null : new IdMwPatient(dbDataReader["ID_MW_IMPORTANZA"].ToString()));
                                    item.SetIdMedico((dbDataReader["ID_MW_MEDICO"] == null || dbDataReader["ID_MW_MEDICO"] == DBNull.Value) ? null : new IdMwPatient(dbDataReader["ID_MW_MEDICO"].ToString()));
                                    item.SetIdLocale((dbDataReader["ID_MW_LOCALE"] == null || dbDataReader["ID_MW_LOCALE"] == DBNull.Value) ? null : new IdMwPatient(dbDataReader["ID_MW_LOCALE"].ToString()));
                                    // Reached only after every field is set, so a row that throws
                                    // partway is never partly added.
                                    patients.Add(item);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each instance reads the DSN-derived parameters once and gets its own empty patients
        /// list.
        /// </summary>
        public PatientSearchService()
		{
            connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            patients = new List<PatientRecord>();
		}
	}
}
