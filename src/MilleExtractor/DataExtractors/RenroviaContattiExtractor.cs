/*
 * Reads contact details for one practitioner's patients from the Mille PostgreSQL database and
 * keeps them for later retrieval. LoadData opens an Npgsql connection and runs one query that
 * joins pazienti with nos_002. The query also pulls the e-mail and the padre, madre, tutore,
 * tutore2 and care_giver codes from cart_virtual. Each row becomes a Contatti appended to
 * listaContatti. GetData exposes that list. LoadData itself returns null, so callers must run
 * LoadData first and then read GetData.
 */
using Beans;
using Beans.Interface;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using RestSharp;
using MilleExtractor.app;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text;
using Utility;

namespace MilleExtractor.DataExtractors
{
    class RenroviaContattiExtractor : IMillewinExtractor
    {
        /// <summary>
        /// State shared by LoadData (writer) and GetData (reader); it is never cleared, so calling
        /// LoadData twice appends the same patients again.
        /// </summary>
        private List<Contatti> listaContatti = new List<Contatti>();

        #region Interface implementation

        /// <summary>
        /// Returns the list itself wrapped as the single element, so rows added by a later LoadData
        /// show up through a list obtained earlier.
        /// </summary>
        public List<object> GetData()
        {
            return new List<object>() {listaContatti};
        }

        #endregion
        /// <summary>
        /// Computed once per instance when the object is created, from the Mille connection string.
        /// </summary>
        private Utility.DBConnectionParams _connectionParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());

        /// <summary>
        /// GetFactory throws ArgumentException if no provider is registered under the invariant
        /// name "Npgsql"; the connection comes back unopened and the caller owns opening and
        /// disposing it.
        /// </summary>
        private static DbConnection CreateConnection(string _connectionString)
        {
            DbProviderFactory _factory = DbProviderFactories.GetFactory("Npgsql");
            var _connection = _factory.CreateConnection();
            _connection.ConnectionString = _connectionString;
            return _connection;
        }

        public List<IIdMw> LoadData(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine)
        {
            IPazienteAdapter isPresent =new PazienteAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));

            // The storage object is held for the duration of the read and disposed afterwards; the
            // query itself runs on the separate connection created just below.
            using (var mDao = new MilleDbStorage(_connectionParams))
            {
                var _provider = mDao.ProviderFactory;
                using (DbConnection defConnection = CreateConnection(_connectionParams.ConnectionString()))
                {

                    // The connection must be open before ExecuteReader; commands created from a
                    // closed connection fail at execution.
                    defConnection.Open();

                    using (DbCommand cmd = defConnection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        // The email column prefers the first cart_virtual value for this patient
                        // whose rowid is '171209E' (a LIKE with no wildcard acts as equality) and
                        // falls back to n.email when there is none.
                        sql.AppendLine("SELECT pazienti.nascita, pazienti.codice, pazienti.nome, pazienti.cognome, pazienti.codice_fiscale, n.pa_tel, coalesce((select valore from cart_virtual v");
                        sql.AppendLine("where ");
                        sql.AppendLine("v.rowid like '171209E' AND");
                        sql.AppendLine("v.codice = n.codice limit 1),n.email) as email, n.tel_cell,");
                        // Each of the five scalar subselects yields NULL when the item is missing;
                        // PostgreSQL raises an error if one returns more than one row, so at most
                        // one matching cart_virtual row per patient and item_id is expected.
                        sql.AppendLine("(select v.valore  from cart_virtual v");
                        sql.AppendLine("where ");
                        sql.AppendLine("v.codice = pazienti.codice AND");
                        sql.AppendLine("v.virtual_id='sys_option' AND");
                        sql.AppendLine("v.virtual_sub_id='sys' AND");
                        sql.AppendLine("v.item_id = 'codice_padre'");
                        sql.AppendLine(") as padre,");

                        sql.AppendLine("(select v.valore  from cart_virtual v");
                        sql.AppendLine("where ");
                        sql.AppendLine("v.codice = pazienti.codice AND");
                        sql.AppendLine("v.virtual_id='sys_option' AND");
                        sql.AppendLine("v.virtual_sub_id='sys' AND");
                        sql.AppendLine("v.item_id = 'codice_madre'");
                        sql.AppendLine(") as madre,");

                        sql.AppendLine("(select v.valore  from cart_virtual v");
                        sql.AppendLine("where ");
                        sql.AppendLine("v.codice = pazienti.codice AND");
                        sql.AppendLine("v.virtual_id='sys_option' AND");
                        sql.AppendLine("v.virtual_sub_id='sys' AND");
                        sql.AppendLine("v.item_id = 'codice_tutore'");
                        sql.AppendLine(") as tutore,");

                        sql.AppendLine("(select v.valore  from cart_virtual v");
                        sql.AppendLine("where ");
                        sql.AppendLine("v.codice = pazienti.codice AND");
                        sql.AppendLine("v.virtual_id='sys_option' AND");
                        sql.AppendLine("v.virtual_sub_id='sys' AND");
                        sql.AppendLine("v.item_id = 'codice_tutore2'");
                        sql.AppendLine(") as tutore2,");

                        sql.AppendLine("(select v.valore  from cart_virtual v");
                        sql.AppendLine("where ");
                        sql.AppendLine("v.codice = pazienti.codice AND");
                        sql.AppendLine("v.virtual_id='sys_option' AND");
                        sql.AppendLine("v.virtual_sub_id='sys' AND");
                        sql.AppendLine("v.item_id = 'codice_care_giver'");
                        sql.AppendLine(") as care_giver");

                        // Only patients assigned to this practitioner are kept: alive, with
                        // pa_convenzione 'S', and with pa_drevoca null or not before today (a null
                        // date is coalesced to current_date and passes; yesterday's date is
                        // excluded).
                        sql.AppendLine("FROM pazienti join nos_002 n ON n.codice=pazienti.codice");
                        sql.AppendLine("WHERE n.pa_medi=@pa_medi AND (pazienti.decesso IS NULL) AND (pazienti.pa_convenzione='S') AND (coalesce(n.pa_drevoca,current_date) >= current_date) ");

                        DbParameter medicoParam = cmd.CreateParameter();
                        medicoParam.ParameterName = "@pa_medi";
                        // A null IdStr becomes an empty string, so the query then matches only
                        // rows whose pa_medi is empty; a null Practitioner or IdMw throws before
                        // any query runs.
                        medicoParam.Value = Practitioner.IdMw.IdStr ?? string.Empty;
                        cmd.Parameters.Add(medicoParam);

                         // The optional patient filter is appended after the WHERE line, so it
                         // narrows the same conditions; a null patientId or empty IdStr returns
                         // every patient of the practitioner.
                         if( !String.IsNullOrEmpty(patientId?.IdStr)  )
                          {
                              sql.AppendLine(" AND pazienti.codice = @codice");

                              DbParameter pazienteParam = cmd.CreateParameter();
                              pazienteParam.ParameterName = "@codice";
                              pazienteParam.Value = patientId.IdStr;
                              cmd.Parameters.Add(pazienteParam);
                          }

                        // Set only after every optional clause has been appended, since later
                        // appends to the builder would not reach the command.
                        cmd.CommandText = sql.ToString();

                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each row is converted independently; a row that throws, for
                                // example a NULL nascita failing the DateTime cast, is skipped and
                                // the loop goes on.
                                try
                                {
                                    var contatto = new Contatti();
                                    // ToString on a DBNull value gives an empty string, so missing
                                    // text columns arrive as "" rather than null.
                                    contatto.IdMw = new IdMwPatient(reader["codice"].ToString());
                                    contatto.Nome = reader["nome"].ToString();
                                    contatto.Cognome = reader["cognome"].ToString();
                                    contatto.CodiceFiscale = reader["codice_fiscale"].ToString();
                                    contatto.Email = reader["email"].ToString();
                                    contatto.Cellulare = reader["tel_cell"].ToString();
                                    contatto.DataNascita = (DateTime)reader["nascita"];
                                    // Related-person codes stay null when absent, unlike the text
                                    // fields above, so callers can test them directly for null.
                                    contatto.Padre = reader["padre"] is DBNull ? null : new IdMwPatient(reader["padre"].ToString());
                                    contatto.Madre = reader["madre"] is DBNull ? null : new IdMwPatient(reader["madre"].ToString());
                                    contatto.Tutore = reader["tutore"] is DBNull ? null : new IdMwPatient(reader["tutore"].ToString());
                                    contatto.Tutore2 = reader["tutore2"] is DBNull ? null : new IdMwPatient(reader["tutore2"].ToString());
                                    contatto.CareGiver = reader["care_giver"] is DBNull ? null : new IdMwPatient(reader["care_giver"].ToString());

                                    listaContatti.Add(contatto);
                                }
                                catch (Exception) { }

                            }
                        }
                    }
                }
            }
            // Results are available only through GetData; the return value carries no ids.
            return null;
        }
    }
}
