/*
 * Pulls records for one practitioner over a date range from the Millewin database, optionally for
 * a single patient, through adapters or direct SQL. The base class starts one task per record
 * kind, waits for all of them, and returns the distinct patient ids found. Each fetch result is
 * kept in an instance field so that GetData, called after LoadData, can return it. Subclasses
 * override fetch steps with empty bodies or null results to keep only the kinds they need, and the
 * null checks in LoadData skip whatever stayed null. ReadAll maps raw reader rows onto objects by
 * property name.
 */
using Beans;
using Beans.Interface;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor.Tornerix;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Utility;

namespace MilleExtractor.DataExtractors
{
    /// <summary>
    /// Reads queue rows with hand-built SQL instead of adapters; LoadData must run before GetData,
    /// which otherwise hands back a list holding null.
    /// </summary>
    class QueueConsumerExtractor : MillewinExtractor
    {
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        /// <summary>
        /// Filled only by LoadData and handed out unchanged by GetData.
        /// </summary>
        private List<QueueCRow> queueCRows { get; set; }

        /// <summary>
        /// Appended raw after the WHERE conditions, so it must begin with a connector such as AND
        /// and is not parameterised.
        /// </summary>
        internal string ExtraClauses { get; set; }

        /// <summary>
        /// Returns null rather than patient ids; the rows go to queueCRows and are read back
        /// through GetData.
        /// </summary>
        public override List<IIdMw> LoadData(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine)
        {
            using (MilleDbStorage storage = new MilleDbStorage(_connectionParams))
            {
                using (var connection = CreateConnection(_connectionParams.ConnectionString()))
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        System.Text.StringBuilder sql = new System.Text.StringBuilder();

                        sql.AppendLine("SELECT q.* ");
                        sql.AppendLine("FROM app_queue_c q ");
                        if (!String.IsNullOrEmpty(patientId?.IdStr))
                        {
                            // Decodes q_cerificate_name from hex to UTF-8 text so it can be
                            // compared with the patient code; the join is added only when a
                            // patient id is given, matching the @codice filter added further down.
                            sql.AppendLine("join pazienti p on convert_from(decode(q.q_cerificate_name, 'hex'), 'UTF8') = p.codice ");
                        }
                        sql.AppendLine("WHERE q.q_userid=@userid ");
                        var userIdParam = cmd.CreateParameter();
                        userIdParam.ParameterName = "@userid";
                        // The user id is bound as a string parameter built from IdEsa.
                        userIdParam.Value = Convert.ToString((object)Practitioner.IdMw.IdEsa);
                        cmd.Parameters.Add(userIdParam);
                        // The start is formatted as a date only, so the range begins at midnight
                        // of that day, while the end keeps its time of day; both are written into
                        // the SQL text rather than bound as parameters.
                        sql.AppendLine(String.Format("AND q.date_ins BETWEEN '{0:yyyy-MM-dd}' AND '{1:yyyy-MM-dd HH:mm:ss}' ", dataInizio, dataFine));

                        if (!string.IsNullOrWhiteSpace(ExtraClauses))
                        {
                            sql.AppendLine(ExtraClauses + " ");
                        }

                        if (!String.IsNullOrEmpty(patientId?.IdStr))
                        {
                            sql.AppendLine("AND p.codice =@codice ");
                            var codiceParam = cmd.CreateParameter();
                            codiceParam.ParameterName = "@codice";
                            codiceParam.Value = patientId.IdStr;
                            cmd.Parameters.Add(codiceParam);
                        }
                        // Set only after every optional clause and parameter has been added, so
                        // the text and the parameter list agree.
                        cmd.CommandText = sql.ToString();

                        using (var reader = cmd.ExecuteReader())
                        {
                            // ReadAll fills QueueCRow properties whose names match the selected
                            // columns, ignoring case.
                            queueCRows = ReadAll<QueueCRow>(reader);
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The whole row list is wrapped as one element.
        /// </summary>
        public override List<object> GetData()
        {
            return new List<object> { queueCRows };
        }
    }
    /// <summary>
    /// Loads only PPIP records and keeps those whose code has a Tornerix transcoding for the
    /// practitioner's ASL and contract.
    /// </summary>
    class TornerixPPIPExtractor : MillewinExtractor
    {
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        TornerixTranscoder transTornerix;
        private log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(TornerixPPIPExtractor));

        public override List<object> GetData()
        {
            return new List<object> { (object)Ppip };
        }

        /// <summary>
        /// The returned list is never filled, so callers get an empty list; the filtered records
        /// are reached through GetData.
        /// </summary>
        public override List<IIdMw> LoadData(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine)
        {
            List<IIdMw> listIdPaziente = new List<IIdMw>();

            // The transcoder must exist before getPippCodeFromMwCode runs in the filter below.
            transTornerix = new TornerixTranscoder();

            IPpipPrescrAdapter<PPIP> ppipAdapter = new PpipPrescrAdapter(_connectionParams);

            Task TaskPpip = Task.Factory.StartNew(() =>
            {
                GetPpip(patientId, Practitioner, dataInizio, dataFine, ppipAdapter);
            });

            // The inherited GetPpip sets Ppip, so it is read only after the task ends.
            Task.WaitAll(new Task[] { TaskPpip });

            if (Ppip != null)
            {
                // Drops each record whose code transcodes to null or empty, including lookups that
                // threw.
                Ppip = Ppip.Where(p => !String.IsNullOrEmpty(getPippCodeFromMwCode(p.IdPrestazioneOvisita, Practitioner))).ToList();
            }
            listIdPaziente = listIdPaziente.Distinct().ToList();
            return listIdPaziente;
        }

        /// <summary>
        /// Returns the transmitted MW code from the Tornerix lookup, or null when nothing is found
        /// or the lookup throws.
        /// </summary>
        public string getPippCodeFromMwCode(string mw_code, IUser Practitioner)
        {
            string pippCodeMw = null;
            try
            {
                pippCodeMw = transTornerix.GetCodicePPIP(mw_code, Practitioner.CodiceAsl, Practitioner.Contratto)?.CodeMW_trasmesso;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, leaving null, which the caller treats as
                // no code.
                Logger.Error(ex.Message, ex.InnerException);
            }
            return pippCodeMw;
        }
    }

    /// <summary>
    /// Default extractor fetching tests, visits, PPIP and vaccines; the record lists stay null
    /// until their fetch step assigns them.
    /// </summary>
    class MillewinExtractor : IMillewinExtractor
    {
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        List<Accertamento> Accertamenti = new List<Accertamento>();
        List<PPIP> AdiAdp { get; set; }
        List<Visita> Accessi { get; set; }

        List<Vaccino> Vaccini { get; set; }
        /// <summary>
        /// Protected so subclasses can read and filter what GetPpip stored.
        /// </summary>
        protected List<PPIP> Ppip { get; set; }

        List<Visita> VisiteDomiciliari { get; set; }

        List<Accertamento> Ricoveri { get; set; }
        List<Accertamento> BilanciSalute { get; set; }

        /// <summary>
        /// Each fetch runs on its own task; Accessi and home visits are derived from the shared
        /// visit list, so their tasks wait for TaskVisite first, otherwise they would read the
        /// empty initial list.
        /// </summary>
        public virtual List<IIdMw> LoadData(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine)
        {
            List<IIdMw> listIdPaziente = new List<IIdMw>();

            var listVisiteMw = new List<Visita>();

            IAccertamentoPrescrAdapter<Accertamento> accAdapter = new AccertamentoPrescrAdapter(_connectionParams);
            IVisitaAdapter<Visita> visitaAdapter = new VisitaAdapter(_connectionParams);
            IPpipPrescrAdapter<PPIP> ppipAdapter = new PpipPrescrAdapter(_connectionParams);
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(_connectionParams);

            Task TaskAcc = Task.Factory.StartNew(() =>
            {
                Accertamenti = GetAccertamenti(patientId, Practitioner, dataInizio, dataFine, accAdapter);
            });

            Task TaskVisite = Task.Factory.StartNew(() =>
            {
                listVisiteMw = GetVisite(patientId, Practitioner, dataInizio, dataFine, visitaAdapter);
            });

            Task TaskAdiAdp = Task.Factory.StartNew(() =>
            {
                // GetAdiAdp has an empty body here, so AdiAdp stays null unless a subclass sets
                // it.
                GetAdiAdp(patientId, Practitioner, dataInizio, dataFine, ppipAdapter);
            });

            Task taskAccessi = Task.Factory.StartNew(() =>
            {
                TaskVisite.Wait();
                GetAccessi(listVisiteMw);
            });

            Task TaskVaccino = Task.Factory.StartNew(() =>
            {
                GetVaccini(patientId, Practitioner, dataInizio, dataFine, vaccinoAdapter);
            });

            Task TaskPpip = Task.Factory.StartNew(() =>
            {
                GetPpip(patientId, Practitioner, dataInizio, dataFine, ppipAdapter);
            });

            // Also waits on TaskAdiAdp before splitting out home visits.
            Task TaskVisDom = Task.Factory.StartNew(() =>
            {
                TaskVisite.Wait();
                TaskAdiAdp.Wait();
                GetVisiteDomiciliari(listVisiteMw);
            });

            // Every field read below is assigned only inside these tasks, so this wait must come
            // first.
            Task.WaitAll(new Task[] { TaskAcc, TaskVisite, taskAccessi, TaskAdiAdp, TaskVisDom, TaskPpip, TaskVaccino });

            // Lists still null are skipped; BilanciSalute and Ricoveri are never assigned in this
            // class, so they are always skipped here.
            if (Accertamenti != null)
            {
                listIdPaziente.AddRange(Accertamenti.Select(r => r.IdPazienteMw).Distinct());
            }
            if (Vaccini != null)
            {
                listIdPaziente.AddRange(Vaccini.Select(r => r.IdPazienteMw).Distinct());
            }
            if (BilanciSalute != null)
            {
                listIdPaziente.AddRange(BilanciSalute.Select(r => r.IdPazienteMw).Distinct());
            }
            if (Ppip != null)
            {
                listIdPaziente.AddRange(Ppip.Select(r => r.IdPaziente).Distinct());
            }
            if (VisiteDomiciliari != null)
            {
                listIdPaziente.AddRange(VisiteDomiciliari.Select(r => r.IdPaziente).Distinct());
            }
            if (AdiAdp != null)
            {
                listIdPaziente.AddRange(AdiAdp.Select(r => r.IdPaziente).Distinct());
            }
            if (Accessi != null)
            {
                listIdPaziente.AddRange(Accessi.Select(r => r.IdPaziente).Distinct());
            }
            if (Ricoveri != null)
            {
                listIdPaziente.AddRange(Ricoveri.Select(r => r.IdPazienteMw).Distinct());
            }
            // A patient appearing in several record kinds is reduced by Distinct, which relies on
            // the equality defined for IIdMw.
            listIdPaziente = listIdPaziente.Distinct().ToList();
            return listIdPaziente;
        }

        public virtual void GetVisiteDomiciliari(List<Visita> mwVisite)
        {
            // Keeps only visits coded dd; the same code is excluded from Accessi.
            this.VisiteDomiciliari = mwVisite.FindAll(vs => vs.IdPrestazioneOvisita == "dd");
        }

        public virtual void GetPpip(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IPpipPrescrAdapter<PPIP> ppipAdapter)
        {
            // No patient filter is passed when the id is empty, and the date window is widened by
            // one day on each side; for example a range from the 10th to the 12th asks for the 9th
            // to the 13th.
            this.Ppip = ppipAdapter.GetPpip(
                                        string.IsNullOrEmpty(patientId?.IdStr) ? null : new List<string> { patientId?.IdStr },
                                        null, null, dataInizio.AddDays(-1),
                                        dataFine.AddDays(1),
                                        null,
                                        "");
            // Keeps only records whose executor equals the practitioner's id string; records with
            // a null executor are dropped.
            this.Ppip = this.Ppip.Where(p => p.Esecutore != null && p.Esecutore.Equals(Practitioner.IdMw.IdStr)).ToList();
        }

        public virtual void GetVaccini(IIdMw patientId, IUser Practitioner,  DateTime dataInizio, DateTime dataFine, IVaccinoAdapter<Vaccino> vaccinoAdapter)
        {
            this.Vaccini = vaccinoAdapter.GetVaccini(
                                                    string.IsNullOrEmpty(patientId?.IdStr) ? null : new List<IIdMw>() { patientId },
                                                    Practitioner.IdMw.IdStr,
                                                    dataInizio,
                                                    null,
                                                    dataFine,
                                                    TipoEstrazioneVaccino.soloMedico,
                                                    null);
            // Vaccines with no place recorded are removed.
            this.Vaccini.RemoveAll(vac => vac.Luogo == null);
        }

        public virtual void GetAccessi(List<Visita> mwVisite)
        {
            // Excludes codes av and dd, so an av visit lands in neither Accessi nor
            // VisiteDomiciliari.
            this.Accessi = mwVisite.FindAll(vs => vs.IdPrestazioneOvisita != "av" && vs.IdPrestazioneOvisita != "dd");
        }

        public virtual void GetAdiAdp(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IPpipPrescrAdapter<PPIP> ppipAdapter)
        {
        }

        public virtual List<Visita> GetVisite(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IVisitaAdapter<Visita> visitaAdapter)
        {
            // Unlike the other fetches, this reads patientId.IdStr without a null-conditional
            // operator.
            return visitaAdapter.GetVisiteByPatient(Practitioner.IdMw.IdStr, patientId.IdStr, null, dataInizio, dataFine);
        }

        internal virtual List<Accertamento> GetAccertamenti(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IAccertamentoPrescrAdapter<Accertamento> accAdapter)
        {
            List<Accertamento> accertamenti;
            // With a patient id, asks for that patient with a one-day-wider window; otherwise asks
            // for everything by the practitioner within the exact range.
            if (!String.IsNullOrEmpty(patientId.IdStr))
            {
                accertamenti = accAdapter.GetAccertamenti(new List<IIdMw> { patientId }, Practitioner.IdMw.IdStr, dataInizio.AddDays(-1), dataFine.AddDays(1), null, null, true, false, true, false);
            }
            else
            {
                accertamenti = accAdapter.GetAccertamentiFromMedico(Practitioner.IdMw.IdStr, null, dataInizio, dataFine);
            }
            return accertamenti;
        }

        public virtual List<object> GetData()
        {
            // Returns the tests first and the vaccines second; other lists filled by LoadData are
            // not included.
            return new List<object> { Accertamenti, Vaccini };
        }

        internal static DbConnection CreateConnection(string _connectionString)
        {
            // Relies on a provider registered under the invariant name Npgsql; the connection is
            // returned unopened.
            DbProviderFactory factory = DbProviderFactories.GetFactory("Npgsql");
            var connection = factory.CreateConnection();
            connection.ConnectionString = _connectionString;
            return connection;
        }
        /// <summary>
        /// Builds one T per row by matching column names, or names remapped through
        /// mappingColumnToProperty, to writable public instance properties without regard to case;
        /// columns with no matching property are skipped.
        /// </summary>
        public static List<T> ReadAll<T>
        (
            DbDataReader r,
            IDictionary<string, string> mappingColumnToProperty = null
        ) where T : new()
        {
            // Case-insensitive lookup, so a column named Q_USERID fills a property named q_userid.
            var props = typeof(T)
                .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            // mappa indice colonna -> nome della proprietà target
            var cols = Enumerable.Range(0, r.FieldCount)
                .Select(i => new { i, dbName = r.GetName(i) })
                .Select(c =>
                {
                    string prop;
                    return new
                    {
                        c.i,
                        propName = (mappingColumnToProperty != null
                                   && mappingColumnToProperty.TryGetValue(c.dbName, out prop))
                                   ? prop : c.dbName
                    };
                })
                .Where(x => props.ContainsKey(x.propName))
                .ToArray();

            var results = new List<T>();
            while (r.Read())
            {
                var item = new T();
                foreach (var c in cols)
                {
                    // DBNull becomes plain null before conversion.
                    object value = r.IsDBNull(c.i) ? null : r.GetValue(c.i);
                    var prop = props[c.propName];
                    // For a Nullable property the conversion targets the underlying type, so an
                    // int? property receives an int.
                    var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

                    if (value == null)
                    {
                        prop.SetValue(item, null);
                        continue;
                    }

                    // caso speciale per BYTEA -> byte[]
                    if (targetType == typeof(byte[]))
                    {
                        // Byte arrays are assigned directly, bypassing ChangeType.
                        prop.SetValue(item, (byte[])value);
                        continue;
                    }

                    // conversioni generiche
                    object converted = targetType.IsEnum
                        ? Enum.ToObject(targetType, value)
                        : Convert.ChangeType(value, targetType);

                    // The value converted above uses Enum.ToObject for enums and
                    // Convert.ChangeType otherwise; a long 42 read into an int property becomes
                    // 42, while a value too large for int makes ChangeType throw and stops the
                    // whole read.
                    prop.SetValue(item, converted);
                }
                results.Add(item);
            }
            return results;
        }
    }

    /// <summary>
    /// Fetches only the test prescriptions listed below; every other fetch step is overridden to do
    /// nothing, so only Accertamenti is filled and GetData returns it with a null vaccine list.
    /// </summary>
    class CovidTestExtractor : MillewinExtractor
    {
        internal override List<Accertamento> GetAccertamenti(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IAccertamentoPrescrAdapter<Accertamento> accAdapter)
        {
            // prescrizioni 7135 e 7143
            List<string> prescrizioniDaRicercare;
            // For region code 120 only 7135 is searched; any other region searches both codes.
            if (Practitioner.CodiceRegione == "120")
            {
                prescrizioniDaRicercare = new List<string> { "7135" };
            }
            else
            {
                prescrizioniDaRicercare = new List<string> { "7135", "7143" };
            }

            var accertamenti = accAdapter.GetAccertamentiFromMedico(Practitioner.IdMw.IdStr, prescrizioniDaRicercare, dataInizio, dataFine);
            // The practitioner-wide result is narrowed to the patient afterwards, by comparing id
            // strings.
            if (!String.IsNullOrEmpty(patientId?.IdStr))
            {
                accertamenti = accertamenti.FindAll(a => a.IdPazienteMw.IdStr == patientId.IdStr);
            }
            // esclusi gli esami con codice ASL 9999999 nella prima riga del valore normale

            accertamenti.RemoveAll(a =>
            {
                try
                {
                    var valNorm = a.ValoreNormale;
                    string campoCodiceAsl = string.Empty;

                    if (!String.IsNullOrEmpty(valNorm))
                    {

                        string codiceAsl = GetLine(valNorm, 1);
                        campoCodiceAsl = codiceAsl?.Substring(0, codiceAsl.IndexOf("-"));
                    }
                    if (campoCodiceAsl == "9999999")
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception)
                {
                    // A first line without a dash makes Substring throw, and such records are
                    // kept.
                    return false;
                }
            });

            return accertamenti;

        }

        /// <summary>
        /// Line numbers start at 1; if the text has fewer lines than asked for, an empty string is
        /// returned.
        /// </summary>
        public static string GetLine(string text, int lineNumber)
        {
            int lineCount = 0;
            using (System.IO.StringReader reader = new System.IO.StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lineCount++;
                    if (lineNumber.Equals(lineCount))
                    {
                        return line;
                    }
                }

            }
            return "";
        }

        public override void GetAccessi(List<Visita> mwVisite)
        {
        }

        public override void GetAdiAdp(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IPpipPrescrAdapter<PPIP> ppipAdapter)
        {
        }

        public override void GetPpip(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IPpipPrescrAdapter<PPIP> ppipAdapter)
        {
        }

        /// <summary>
        /// The null list is harmless because GetAccessi and GetVisiteDomiciliari are also no-ops
        /// here.
        /// </summary>
        public override List<Visita> GetVisite(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IVisitaAdapter<Visita> visitaAdapter)
        {
            return null;
        }

        public override void GetVisiteDomiciliari(List<Visita> mwVisite)
        {
        }

        public override void GetVaccini(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IVaccinoAdapter<Vaccino> vaccinoAdapter)
        {
        }
    }
    /// <summary>
    /// Keeps only the inherited vaccine fetch; tests come back as an empty list and visits as null,
    /// which the emptied visit steps never touch.
    /// </summary>
    class VacciniExtractor : MillewinExtractor
    {
        internal override List<Accertamento> GetAccertamenti(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IAccertamentoPrescrAdapter<Accertamento> accAdapter)
        {
            // An empty list, not null, so LoadData adds no ids from tests and GetData returns an
            // empty first element.
            return new List<Accertamento>();
        }

        public override void GetAccessi(List<Visita> mwVisite)
        {
        }

        public override void GetAdiAdp(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IPpipPrescrAdapter<PPIP> ppipAdapter)
        {
        }

        public override void GetPpip(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IPpipPrescrAdapter<PPIP> ppipAdapter)
        {
        }

        public override List<Visita> GetVisite(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine, IVisitaAdapter<Visita> visitaAdapter)
        {
            return null;
        }

        public override void GetVisiteDomiciliari(List<Visita> mwVisite)
        {
        }
    }
}
