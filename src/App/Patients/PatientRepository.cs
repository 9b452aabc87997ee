/*
 * Runs a patient query against a database and collects the resulting rows in memory. The
 * constructor reads connection parameters and creates an empty patient list. SearchPatients opens
 * a connection through CreateConnection and builds the query text line by line, inlining the
 * user's id and an optional primary id as quoted literals escaped by EscapeSqlLiteral. It then
 * maps each row to a PatientRecord and appends it to the shared patients list. GetRecords hands
 * that same list to callers, so they see every row gathered by earlier searches.
 */
namespace App.Patients {
    using MilleBridge;
    using MilleBridge.Adapter;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Text;
    using Utility;

    /// <summary>
    /// Keeps connection settings and accumulated patient rows for one instance; SearchPatients
    /// fills the list and GetRecords exposes it.
    /// </summary>
    class PatientRepository : RepositoryBase {
        #region Tables
        /// <summary>
        /// Set once in the constructor and used both to build the storage object and to supply the
        /// connection string in SearchPatients.
        /// </summary>
        private DBConnectionParams connectionParams;
        /// <summary>
        /// Grows on every SearchPatients call; nothing shown clears it, so two searches returning 3
        /// rows each leave 6 records.
        /// </summary>
        private List<PatientRecord> patients;
        #endregion

        /// <summary>
        /// The returned list has a single element, the patients list itself rather than a copy, so
        /// later searches also change what an earlier caller holds.
        /// </summary>
        public List<object> GetRecords() {
            return new List<object>() {
                patients
            };
        }

        #region Database operations methods
        /// <summary>
        /// Looks up a provider factory by its registered invariant name and returns a connection
        /// that is not yet open; the caller owns opening and disposing it.
        /// </summary>
        private static DbConnection CreateConnection(string connectionString) {
            DbConnection conn = DbProviderFactories.GetFactory(StringDecoder.SYvikylVfA(-321469619 << 2 ^ -1285877572)).CreateConnection();
            conn.ConnectionString = connectionString;
            return conn;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, for example
        /// O'Brien becomes O''Brien; a null input returns null.
        /// </summary>
        private static string EscapeSqlLiteral(string value) {
            return value?.Replace("'", "''");
        }
        #endregion

        /// <summary>
        /// Results are not returned: each mapped row is appended to the patients field and must be
        /// read back through GetRecords.
        /// </summary>
        public List<IIdentifier> SearchPatients(IIdentifier primario, Beans.IUser user, DateTime dtFrom, DateTime dtTo) {
            PazienteAdapter milleAdapter = new PazienteAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));

            using (MilleDbStorage millePsDao = new MilleDbStorage(connectionParams)) {
                _ = millePsDao.ProviderFactory;
                // The using blocks close the connection and dispose the storage object even if the
                // query or reading throws.
                using (DbConnection conn = CreateConnection(connectionParams.ConnectionString())) {
                    conn.Open();
                    using (DbCommand cmd = conn.CreateCommand()) {

                        // The capacity only spares regrowth; the fragments below are appended in a
                        // fixed order, each followed by a newline, and that order forms the query
                        // text.
                        StringBuilder sb = new StringBuilder(1349);
                        sb.AppendLine(StringDecoder.SYvikylVfA(-1321555749 ^ -1321584289));
                        sb.AppendLine(StringDecoder.SYvikylVfA(~-1943737018 ^ 1943764995));
                        sb.AppendLine(StringDecoder.SYvikylVfA(532172718 ^ 532208996));
                        sb.AppendLine(StringDecoder.SYvikylVfA(790696947 ^ 790724849));
                        sb.AppendLine(StringDecoder.SYvikylVfA(824009685 ^ 824045737));
                        sb.AppendLine(StringDecoder.SYvikylVfA(435668102 ^ -324038969 ^ -178726661));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1837869252 ^ 1837841166));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1757801662 ^ 840790187 ^ 1524107295));
                        sb.AppendLine(StringDecoder.SYvikylVfA(121130950 ^ 121166734));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-363059476 ^ -363023764));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-572261032 ^ 910713288 ^ -341112792));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1433933718 ^ 1433961706));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-1271163916 ^ -1271201458));
                        sb.AppendLine(StringDecoder.SYvikylVfA(~1131730247 ^ -1131693710));
                        sb.AppendLine(StringDecoder.SYvikylVfA(112295488 ^ 112323146));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1176239622 ^ 1176201806));
                        sb.AppendLine(StringDecoder.SYvikylVfA(~-1672898100 ^ 1672934113));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1918818007 ^ 1918780381));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-1532169311 ^ -1532206883));
                        sb.AppendLine(StringDecoder.SYvikylVfA(unchecked(1474389690 + -332744913) ^ 1141673811));
                        sb.AppendLine(StringDecoder.SYvikylVfA(unchecked(2120763266 - -84966586) ^ -2089265162));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-1058738727 >> 5 ^ -33049756));
                        sb.AppendLine(StringDecoder.SYvikylVfA(554765191 ^ 554803151));
                        sb.AppendLine(StringDecoder.SYvikylVfA(445698692 << 3 ^ -729415420));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-1485456416 * -1 ^ 1485492606));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-688690697 ^ 865082867 ^ -446437512));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-2119232110 ^ -2119203032));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-1058738727 >> 5 ^ -33049436));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1918818007 ^ 1918780125));
                        sb.AppendLine(StringDecoder.SYvikylVfA(unchecked(-1035203504 - 1530053921) ^ 1729745767));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1025462058 ^ 1388757031 ^ 1876499063));
                        sb.AppendLine(StringDecoder.SYvikylVfA(-2129437758 << 5 ^ 577498614));
                        sb.AppendLine(StringDecoder.SYvikylVfA(747018305 ^ 746982205));
                        sb.AppendLine(StringDecoder.SYvikylVfA(637136483 ^ 637107417));
                        sb.AppendLine(StringDecoder.SYvikylVfA(unchecked(1319830505 - 540904947) ^ 778954300));
                        sb.AppendLine(StringDecoder.SYvikylVfA(2114964073 ^ 2114936419));
                        sb.AppendLine(StringDecoder.SYvikylVfA(391566775 ^ 391528959));
                        sb.AppendLine(StringDecoder.SYvikylVfA(251978285 << 2 ^ 1007885664));
                        sb.AppendLine(StringDecoder.SYvikylVfA(121130950 ^ 121166288));
                        sb.AppendLine(StringDecoder.SYvikylVfA(1350004268 ^ 1350039572));
                        // The user's id is inlined between two fixed fragments after escaping; a
                        // null user or IdMw throws here, before any query runs.
                        sb.AppendLine(StringDecoder.SYvikylVfA(1513821774 ^ 1513849058) + EscapeSqlLiteral(user.IdMw.IdStr) + StringDecoder.SYvikylVfA(~1097878513 ^ -1097915684));
                        // The extra filter line is added only when primario and its IdStr are both
                        // present; a null primario, or an empty or null id, leaves the query
                        // unfiltered by it.
                        if (!String.IsNullOrEmpty(primario?.IdStr)) {
                            sb.AppendLine(StringDecoder.SYvikylVfA(-1108623280 ^ -1108650112) + EscapeSqlLiteral(primario?.IdStr) + StringDecoder.SYvikylVfA(436334455 ^ 436330971));
                        }
                        // Once assigned, the text is sent as a single command with no parameters,
                        // since both ids are already part of the string.
                        cmd.CommandText = sb.ToString();

                        using (DbDataReader rdr = cmd.ExecuteReader()) {
                            // Each row is mapped inside its own try, so one row that fails to
                            // convert does not stop the rest.
                            while (rdr.Read()) {
                                try {

                                    var paziente = new PatientRecord();
                                    // ToString turns a DBNull value into an empty string, so the
                                    // text fields below become empty instead of null.
                                    paziente.SetIdMw(new Beans.IdMwPatient(rdr[StringDecoder.SYvikylVfA(256615728 ^ 256613176)].ToString()));
                                    paziente.Nome = rdr[StringDecoder.SYvikylVfA(1288099149 ^ 1288096897)].ToString();
                                    paziente.Cognome = rdr[StringDecoder.SYvikylVfA(-521417394 ^ 1507552355 ^ -1188021969)].ToString();
                                    paziente.CodiceFiscale = rdr[StringDecoder.SYvikylVfA(-1058738727 >> 5 ^ -33046662)].ToString();
                                    paziente.Email = rdr[StringDecoder.SYvikylVfA(2078622210 ^ 2078610418)].ToString();
                                    paziente.Cellulare = rdr[StringDecoder.SYvikylVfA(-1999057286 << 5 ^ 454645620)].ToString();
                                    // A DBNull birth date makes this cast throw; the empty catch
                                    // then drops the whole row, not just this field.
                                    paziente.DataNascita = (DateTime)rdr[StringDecoder.SYvikylVfA(1513821774 ^ 1513852422)];
                                    // Each of these five optional ids is null when the checked
                                    // column is DBNull, and otherwise is built from the text of a
                                    // column value.
                                    paziente.bPp4Pd478E(Convert.IsDBNull(rdr[StringDecoder.SYvikylVfA(unchecked(81919584 - -1574299822) ^ 1656211890)]) ? null : new Beans.IdMwPatient(rdr[StringDecoder.SYvikylVfA(710250571 >> 6 ^ 11106557)].ToString()));
                                    paziente.lcy4mNtOHA(Convert.IsDBNull(rdr[StringDecoder.SYvikylVfA(1764177241 ^ 1764170643)]) ? null : new Beans.IdMwPatient(rdr[StringDecoder.SYvikylVfA(-292915858 >> 2 ^ -73223279)].ToString()));
                                    paziente.CeZ4VisBPy(Convert.IsDBNull(rdr[StringDecoder.SYvikylVfA(-383986405 ^ -383976509)]) ? null : new Beans.IdMwPatient(rdr[StringDecoder.SYvikylVfA(-1936433839 << 3 ^ 1688388688)].ToString()));
                                    paziente.nsD4XKYxoH(Convert.IsDBNull(rdr[StringDecoder.SYvikylVfA(unchecked(778120118 + 1931451147) ^ -1585387479)]) ? null : new Beans.IdMwPatient(rdr[StringDecoder.SYvikylVfA(-733768778 << 6 ^ 283427688)].ToString()));
                                    paziente.WQR4TEwnFn(Convert.IsDBNull(rdr[StringDecoder.SYvikylVfA(-967576966 ^ -967582592)]) ? null : new Beans.IdMwPatient(rdr[StringDecoder.SYvikylVfA(unchecked(-1360528898 + -1452746472) ^ 1481702892)].ToString()));
                                    // Reached only after all fields mapped without throwing, so a
                                    // partly filled record is never added.
                                    patients.Add(paziente);
                                } catch (Exception) {
                                }
                            }
                        }
                    }
                }                
            }
            // Callers always get null here and must use GetRecords for the rows gathered by this
            // call.
            return null;
        }

        public PatientRepository() {

            // Reads the connection parameters once, so a later change to the connection source is
            // not seen by this instance.
            connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            patients = new List<PatientRecord>();
        }
    }
}
