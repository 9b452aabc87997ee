/*
 * Turns a batch of contact items into grid rows of vaccinations, then sends the rows that are due.
 * BuildImmunizationViews keeps only vaccinations whose code belongs to a checked category. For
 * each one it loads the patient, derives two display values from database lookups, and compares
 * against the stored JSON attachment to set the row to Da_inviare, Inviato or Da_aggiornare. Send
 * reads the same immunizations list, so it depends on a prior build. It recomputes the values,
 * dispatches by row status to the export, update or delete call, and saves each row. Each database
 * helper opens its own storage and connection.
 */
namespace ImmunizationExport
{
    using Beans;
    using DAO_BASE;
    using Eu.Dedalus.MilleCommons.Beans;
    using MilleBridge;
    using MilleBridge.Adapter;
    using MilleExtractor;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO.Compression;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Data.Common;
    using Millewin.Contract;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Sockets;
    using System.Diagnostics.CodeAnalysis;
    using eyvvL699Z98FrJabUPk;
    using StringResolver;
    
    internal partial class ImmunizationExtractor : IExtractor
    {
        private void BuildImmunizationViews(ContactBatch batch)
        {
            // Empties the binding source and the row list before anything is added, so each build
            // replaces the previous result rather than appending to it.
            this.extractorForm.source.Clear();
            this.extractorForm.source.ResumeBinding();
            this.immunizations.Clear();
            this.extractorForm.dgvExtractedData.DataSource = this.extractorForm.source;
            // Holds the accepted vaccine codes. Each checked category box adds its codes. With no
            // box checked the list stays empty, Contains never matches, and no row is produced.
            var list = new List<string>();
            if (this.extractorForm.chkInfluenza.Checked)
            {
                list.Add(StringResolver.sRMGQ1pKmy(-125306390 + -1178595595 ^ -1303877381));
            }
            if (this.extractorForm.chkPneumo.Checked)
            {
                list.Add(StringResolver.sRMGQ1pKmy(1627563395 ^ 1627571635));
                list.Add(StringResolver.sRMGQ1pKmy(unchecked(1796943045 + 461049484) ^ -2036966547));
                list.Add(StringResolver.sRMGQ1pKmy(-891141850 ^ -891149970));
                list.Add(StringResolver.sRMGQ1pKmy(655622322 ^ 655646950));
                list.Add(StringResolver.sRMGQ1pKmy(unchecked(979136954 + 1621460100) ^ -1694394786));
                list.Add(StringResolver.sRMGQ1pKmy(-1255354279 ^ -1255362507));
                list.Add(StringResolver.sRMGQ1pKmy(-376902056 ^ -376926708));
                list.Add(StringResolver.sRMGQ1pKmy(2084847941 << 2 ^ -250518174));
                list.Add(StringResolver.sRMGQ1pKmy(273417397 ^ -725025508 ^ -997942997));
            }
            if (this.extractorForm.chkCovid.Checked)
            {
                list.Add(StringResolver.sRMGQ1pKmy(573888952 ^ 573880630));
                list.Add(StringResolver.sRMGQ1pKmy(-1744259849 ^ -1744251795));
                list.Add(StringResolver.sRMGQ1pKmy(-123233525 ^ -123208787));
                list.Add(StringResolver.sRMGQ1pKmy(1733638379 ^ 75241854 ^ 1663648039));
                list.Add(StringResolver.sRMGQ1pKmy(810947639 << 4 ^ 90252238));
            }
            if (this.extractorForm.chkZoster.Checked)
            {
                list.Add(StringResolver.sRMGQ1pKmy(240238457 ^ 240246707));
            }
            // The batch mixes item types; only items that are List<Beans.Vaccino> are read, and
            // all others are skipped.
            foreach (var q in batch.GetItems())
            {
                if (q is List<Beans.Vaccino>)
                {
                    foreach (var str in (List<Beans.Vaccino>)q)
                    {
                        // A fresh matcher per vaccination; its MatchesVaccineId predicate later
                        // picks this vaccination's entry out of the JSON attachment.
                        VaccineMatcher matcher = new VaccineMatcher();
                        matcher.vaccine = str;
                        // The match is by exact, case-sensitive string equality on CodiceVaccino.
                        if (list.Contains(matcher.vaccine.CodiceVaccino))
                        {
                            // Declared outside the try so the catch can still attach the patient;
                            // it stays null if the patient lookup itself throws.
                            Beans.IPaziente paziente = null;
                            try
                            {
                                var state = new ImmunizationState();
                                // num and flag are never changed, so a successful row always uses
                                // image 0 when it is to be sent and has InErrore false.
                                var num = 0;
                                var flag = false;
                                var text = string.Empty;
                                var text2 = string.Empty;
                                // Default tuple. When LoadRiskDescription finds no row it returns
                                // this unchanged.
                                var text3 = new Tuple<string, string>("", StringResolver.sRMGQ1pKmy(-887219973 ^ -887217827));
                                paziente = this.extractorForm.GetPatientAdapter().GetPatientFromId(matcher.vaccine.IdPazienteMw.IdStr);
                                var recordCode = this.GetVaccineRecordCode(matcher.vaccine);
                                try
                                {
                                    // Any failure here is swallowed and leaves text and text2
                                    // empty.
                                    text3 = this.LoadRiskDescription(matcher.vaccine, text3);
                                    // When Item1 starts with the first marker, text is Item1 with
                                    // every occurrence of a resolved substring removed; otherwise
                                    // it is a fixed resolved string. text2 below follows the same
                                    // rule with its own marker.
                                    text = (text3.Item1.StartsWith(StringResolver.sRMGQ1pKmy(1497177278 >> 1 ^ 748598183))) ? text3.Item1.Replace(StringResolver.sRMGQ1pKmy(1935524608 >> 5 ^ 60478432), "") : StringResolver.sRMGQ1pKmy(2006433124 ^ 2006440476);
                                    text2 = (text3.Item1.StartsWith(StringResolver.sRMGQ1pKmy(1308319352 << 4 ^ -541730432))) ? text3.Item1.Replace(StringResolver.sRMGQ1pKmy(-269553829 ^ -269561509), "") : StringResolver.sRMGQ1pKmy(~395933013 ^ -395926268);
                                }
                                catch (Exception ex)
                                {
                                }
                                try
                                {
                                    // Characters 1-3 of the record code select the first lookup
                                    // key and characters 4-6 the second. For "XABCDEF" the keys
                                    // are "ABC" and "DEF". For "XABCD" they are "ABC" and "D",
                                    // because PadRight(3) lets Substring(0,3) succeed and TrimEnd
                                    // drops the padding. A code shorter than 2 keeps the
                                    // risk-derived text.
                                    if (recordCode.Length >= 2)
                                    {
                                        var textCodice = recordCode.Substring(1).PadRight(3).Substring(0, 3).TrimEnd();
                                        // When a lookup runs, its result replaces the risk-derived
                                        // value, even when that result is an empty string. Send
                                        // uses LookupVaccineCode instead, which also strips two
                                        // substrings from the result.
                                        text = this.LookupDatabaseValue(matcher.vaccine.CodiceVaccino, textCodice);
                                    }
                                    if (recordCode.Length >= 5)
                                    {
                                        var textCodice2 = recordCode.Substring(4).PadRight(3).Substring(0, 3).TrimEnd();
                                        text2 = this.LookupDatabaseValue(matcher.vaccine.CodiceVaccino, textCodice2);
                                    }
                                }
                                catch (Exception ex2)
                                {
                                }
                                JsonReference jsonReference = null;
                                // Fetches the patient's attachment of type ImmMillewin at index 0.
                                // A null paziente throws here, and the outer catch then records an
                                // error row.
                                var allegato = ((MilleBridge.Adapter.Interface.IAllegatiAdapter<Beans.Allegato>)new AllegatiAdapter(this.extractorForm._connectionParams)).GetAllegatoByID(paziente.IdMw.IdStr, StringResolver.sRMGQ1pKmy(~-197174105 ^ 197183126), 0, Beans.TipoAllegato.ImmMillewin);
                                if (allegato != null)
                                {
                                    // The JSON error handler delegate is created on first use and
                                    // then reused through CallbackCache.
                                    jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings
                                    {
                                        Error = CallbackCache.JsonErrorHandler ?? (CallbackCache.JsonErrorHandler = CallbackCache.Instance.MarkJsonErrorHandled)
                                    });
                                }
                                // When several entries match, the last one wins. The result is
                                // null when there is no attachment, no Data, or no match.
                                state.jsonRecord = jsonReference?.Data?.LastOrDefault(matcher.MatchesVaccineId);
                                // An entry with an ImmunizationId counts as already sent; a
                                // missing entry or an empty id means it is still to be sent.
                                var status = string.IsNullOrEmpty(state.jsonRecord?.ImmunizationId) ? enStati.Da_inviare : enStati.Inviato;
                                if (status == enStati.Inviato)
                                {
                                    // jsonReference cannot be null here, because Inviato requires
                                    // a non-null jsonRecord, and that in turn requires
                                    // jsonReference.Data.
                                    var jsonImmunization = jsonReference.Data.Find(state.MatchesJsonRecord);
                                    if (allegato != null)
                                    {
                                        // Builds a fingerprint from the date, code, risk text,
                                        // supplier flag, lot, site and route. If any of these
                                        // differs from the ImmuCheckData stored at send time, for
                                        // example a changed lot, the row becomes Da_aggiornare.
                                        var text4 = string.Format(StringResolver.sRMGQ1pKmy(-362033921 ^ -362042497), matcher.vaccine.DataEsecuzione, matcher.vaccine.CodiceCodifa, text3.Item1, matcher.vaccine.FornitoDaAsl, matcher.vaccine.Lotto, matcher.vaccine.SitoInoculo, matcher.vaccine.ViaDiSomministrazione);
                                        if (jsonImmunization != null && jsonImmunization.ImmuCheckData != text4)
                                        {
                                            status = enStati.Da_aggiornare;
                                        }
                                    }
                                }
                                // This reduces to "no id, or needs update". Da_inviare and
                                // Da_aggiornare rows are marked to send, and an unchanged Inviato
                                // row is not.
                                var flag2 = !(!string.IsNullOrEmpty(state.jsonRecord?.ImmunizationId) && status != enStati.Da_aggiornare);
                                var text5 = state.jsonRecord?.Error;
                                var text6 = status.ToString();
                                this.immunizations.Add(new ImmunizationView
                                {
                                    StatoImg = ((status == enStati.Da_inviare) ? this.extractorForm.imageList1.Images[num] : this.extractorForm.imageList1.Images[1]),
                                    DataVaccino = ((DateTime)matcher.vaccine.DataEsecuzione).ToShortDateString(),
                                    Dettaglio = this.extractorForm.imageList1.Images[4],
                                    Nome = $"{paziente.Cognome}{StringResolver.sRMGQ1pKmy(unchecked(1454801194 - -1592764425) ^ -1247397757)}{paziente.Nome}",
                                    CodiceFiscale = paziente.CodiceFiscale,
                                    NomeVaccino = $"{matcher.vaccine.Nome}{StringResolver.sRMGQ1pKmy(unchecked(-(-2127193522)) ^ 2127191228)}{matcher.vaccine.Descrizione}{StringResolver.sRMGQ1pKmy(-780919367 ^ -780917599)}{matcher.vaccine.Lotto}",
                                    Dato = $"{text2}{StringResolver.sRMGQ1pKmy(-1991980131 ^ -1991970157)}{text}",
                                    Id = state.jsonRecord?.ImmunizationId,
                                    Stato = text6,
                                    DaInviare = flag2,
                                    Elimina = this.extractorForm.imageList1.Images[14],
                                    InErrore = flag,
                                    Errore = text5,
                                    StatoVaccino = status,
                                    Vaccino = matcher.vaccine,
                                    Paziente = paziente
                                });
                            }
                            catch (Exception ex3)
                            {
                                // The fallback row carries the exception message, InErrore true
                                // and DaInviare false, with its status recorded as Da_inviare.
                                this.immunizations.Add(new ImmunizationView
                                {
                                    NomeVaccino = matcher.vaccine.Nome,
                                    Stato = enStati.Da_inviare.ToString(),
                                    DaInviare = false,
                                    InErrore = true,
                                    Errore = ex3.Message,
                                    StatoVaccino = enStati.Da_inviare,
                                    Vaccino = matcher.vaccine,
                                    Paziente = paziente
                                });
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Picks between two resolved contract codes, one for MMG contracts and one for all others;
        /// the export passes the result as the contract argument.
        /// </summary>
        private string GetContractCode()
        {
            if (this.currentUser.Contratto == Eu.Dedalus.MilleCommons.Beans.TipoContratto.MMG)
            {
                return StringResolver.sRMGQ1pKmy(~395933013 ^ -395922566);
            }
            return StringResolver.sRMGQ1pKmy(-780919367 ^ -780917649);
        }
        
        /// <summary>
        /// Looks up the risk category of the vaccination and returns columns 0 and 1 of the first
        /// row. The result argument is the fallback, returned untouched when no row comes back.
        /// </summary>
        private Tuple<string, string> LoadRiskDescription(Beans.Vaccino vaccino, Tuple<string, string> result)
        {
            using (var milleDbStorage = new MilleDbStorage(this.extractorForm._connectionParams))
            {
                var providerFactory = milleDbStorage.ProviderFactory;
                using (var dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm._connectionParams))
                {
                    using (var dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringResolver.sRMGQ1pKmy(-1869868204 ^ -1869843218) + vaccino.CodiceCatRischio + StringResolver.sRMGQ1pKmy(246330673 ^ 246332317);
                        using (var dbDataReader = dbCommand.ExecuteReader())
                        {
                            // Returns on the first row, so any later rows are ignored.
                            while (dbDataReader.Read())
                            {
                                result = new Tuple<string, string>(dbDataReader[0].ToString(), dbDataReader[1].ToString());
                                return result;
                            }
                        }
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Resolves a code in two steps. The first query uses both the vaccine code and the code.
        /// Only if that yields nothing or an empty value does a second query use the code alone. In
        /// both queries the last row read wins.
        /// </summary>
        private string LookupVaccineCode(string vaccineCode, string code)
        {
            var text = string.Empty;
            using (var milleDbStorage = new MilleDbStorage(this.extractorForm._connectionParams))
            {
                var providerFactory = milleDbStorage.ProviderFactory;
                using (var dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm._connectionParams))
                {
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (var dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringResolver.sRMGQ1pKmy(unchecked(-(1970949014)) ^ -1970938690) + vaccineCode + StringResolver.sRMGQ1pKmy(~-1210095853 ^ 1210098454) + code + StringResolver.sRMGQ1pKmy(-891141850 ^ -891138166);
                        // This reader is disposed by its using block before the command text
                        // changes, so only one reader is open on the connection at a time.
                        using (var dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                text = dbDataReader[0].ToString();
                            }
                        }
                        if (string.IsNullOrEmpty(text))
                        {
                            dbCommand.CommandText = StringResolver.sRMGQ1pKmy(1677462100 ^ 1677484672) + code + StringResolver.sRMGQ1pKmy(unchecked(2078128984 - 386895782) ^ 1691231518);
                            using (var dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    text = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            // Removes two resolved substrings from whichever value was found. An empty result
            // stays empty.
            return text.Replace(StringResolver.sRMGQ1pKmy(1055561179 >> 2 ^ 263887734), "").Replace(StringResolver.sRMGQ1pKmy(682134250 ^ 682145554), "");
        }
        
        /// <summary>
        /// Same two-step lookup as LookupVaccineCode, with its own command fragments and no
        /// substring stripping. BuildImmunizationViews uses it for the grid text.
        /// </summary>
        private string LookupDatabaseValue(string vaccineCode, string code)
        {
            var text = string.Empty;
            using (var milleDbStorage = new MilleDbStorage(this.extractorForm._connectionParams))
            {
                var providerFactory = milleDbStorage.ProviderFactory;
                using (var dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm._connectionParams))
                {
                    if (dbConnection.State != ConnectionState.Open)
                    {
                        dbConnection.Open();
                    }
                    using (var dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringResolver.sRMGQ1pKmy(-891141850 ^ -891148034) + vaccineCode + StringResolver.sRMGQ1pKmy(-1509325709 ^ -1509310583) + code + StringResolver.sRMGQ1pKmy(2059527615 ^ 2059528979);
                        using (var dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                text = dbDataReader[0].ToString();
                            }
                        }
                        if (string.IsNullOrEmpty(text))
                        {
                            dbCommand.CommandText = StringResolver.sRMGQ1pKmy(1551237014 ^ 1551210062) + code + StringResolver.sRMGQ1pKmy(-1401104822 ^ -1401104154);
                            using (var dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    text = dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            return text;
        }
        
        /// <summary>
        /// Returns column 0 of the first row found for the vaccination Id, or "" when there is
        /// none. An empty code skips both key lookups in the callers.
        /// </summary>
        public string GetVaccineRecordCode(Beans.Vaccino vaccino)
        {
            using (var milleDbStorage = new MilleDbStorage(this.extractorForm._connectionParams))
            {
                var providerFactory = milleDbStorage.ProviderFactory;
                using (var dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm._connectionParams))
                {
                    using (var dbCommand = dbConnection.CreateCommand())
                    {
                        dbCommand.CommandText = StringResolver.sRMGQ1pKmy(~395933013 ^ -395921488) + vaccino.Id + StringResolver.sRMGQ1pKmy(unchecked(1454801194 - -1592764425) ^ -1247406963);
                        using (var dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                return dbDataReader[0].ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }
        
        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                // Chooses one of two resolved fragments for the query, depending on whether codice
                // starts with either of two prefixes.
                var text = (codice.StartsWith(StringResolver.sRMGQ1pKmy(~977695626 ^ -977686131)) || codice.StartsWith(StringResolver.sRMGQ1pKmy(-1668498821 ^ -1668512645)))
                    ? StringResolver.sRMGQ1pKmy(-269553829 ^ -269561533)
                    : StringResolver.sRMGQ1pKmy(-482898957 ^ -482888197);
                using (var milleDbStorage = new MilleDbStorage(this.extractorForm._connectionParams))
                {
                    var providerFactory = milleDbStorage.ProviderFactory;
                    using (var dbConnection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm._connectionParams))
                    {
                        using (var dbCommand = dbConnection.CreateCommand())
                        {
                            dbCommand.CommandText = StringResolver.sRMGQ1pKmy(~-428416983 ^ 428438832) + text + StringResolver.sRMGQ1pKmy(240238457 ^ 240222297) + codice + StringResolver.sRMGQ1pKmy(1571959056 ^ 1571962812);
                            using (var dbDataReader = dbCommand.ExecuteReader())
                            {
                                while (dbDataReader.Read())
                                {
                                    // The first row's value is returned. With no rows, the method
                                    // falls through to a fixed resolved string.
                                    return dbDataReader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows the original exception unchanged, keeping its stack trace.
                throw;
            }
            return StringResolver.sRMGQ1pKmy(-686535010 << 4 ^ 1900336842);
        }
        
        public bool Send()
        {
            var flag = false;
            // FindAll builds a separate list, so changing row properties inside the loop does not
            // disturb the iteration.
            foreach (var i in this.immunizations.FindAll(CallbackCache.ToSendPredicate ?? (CallbackCache.ToSendPredicate = CallbackCache.Instance.IsReadyToSend)))
            {
                try
                {
                    // Pumps pending window messages between records so the form keeps responding
                    // during a long send.
                    Application.DoEvents();
                    Beans.Vaccino vaccino = null;
                    var text = string.Empty;
                    var text2 = string.Empty;
                    var text3 = string.Empty;
                    var text4 = string.Empty;
                    var text5 = string.Empty;
                    var text6 = string.Empty;
                    Beans.IPaziente paziente = null;
                    var text7 = new Tuple<string, string>("", StringResolver.sRMGQ1pKmy(-2065598741 << 3 ^ 655068926));
                    // Without a vaccination, every derived string stays empty and paziente stays
                    // null before the dispatch below.
                    if (i.Vaccino != null)
                    {
                        vaccino = i.Vaccino;
                        text6 = this.GetVaccineRecordCode(vaccino);
                        try
                        {
                            text7 = this.LoadRiskDescription(vaccino, text7);
                            // Same derivation as the grid build, so the sent values start from the
                            // same risk description.
                            text = (text7.Item1.StartsWith(StringResolver.sRMGQ1pKmy(1985492787 ^ 824282553 ^ 1199146866))) ? text7.Item1.Replace(StringResolver.sRMGQ1pKmy(unchecked(-478931963 - 1729935532) ^ 2086102689), "") : StringResolver.sRMGQ1pKmy(-269553829 ^ -269580253);
                            text2 = (text7.Item1.StartsWith(StringResolver.sRMGQ1pKmy(~-428416983 ^ 428417494))) ? text7.Item1.Replace(StringResolver.sRMGQ1pKmy(655622322 ^ 655638194), "") : StringResolver.sRMGQ1pKmy(-1520118454 ^ 1025101006 ^ -1736624598);
                        }
                        catch (Exception ex)
                        {
                        }
                        try
                        {
                            if (text6.Length >= 2)
                            {
                                var textCodice = text6.Substring(1).PadRight(3).Substring(0, 3).TrimEnd();
                                // Unlike the grid build, this path uses LookupVaccineCode, so the
                                // sent codes have the two substrings stripped.
                                text = this.LookupVaccineCode(vaccino.CodiceVaccino, textCodice);
                            }
                            if (text6.Length >= 5)
                            {
                                var textCodice2 = text6.Substring(4).PadRight(3).Substring(0, 3).TrimEnd();
                                text2 = this.LookupVaccineCode(vaccino.CodiceVaccino, textCodice2);
                            }
                        }
                        catch (Exception ex2)
                        {
                        }
                        // Splits Lotto at 14 characters. A 20-character value gives a lot of its
                        // first 14 characters, trimmed, and a 6-character remainder, trimmed. A
                        // value of 14 characters or fewer is used whole and leaves the remainder
                        // empty.
                        text4 = vaccino.Lotto;
                        if (!string.IsNullOrEmpty(text4))
                        {
                            if (vaccino.Lotto.Length > 14)
                            {
                                text4 = vaccino.Lotto?.Substring(0, 14).Trim();
                            }
                            else
                            {
                                text4 = vaccino.Lotto;
                            }
                        }
                        text5 = (vaccino.Lotto != null && vaccino.Lotto.Length > 14) ? vaccino.Lotto.Substring(14).Trim() : string.Empty;
                        if (!string.IsNullOrEmpty(text5))
                        {
                            // The remainder is parsed with a fixed format and rewritten in
                            // another. A remainder that does not match throws, and the outer catch
                            // marks the row as failed, so the row is neither sent nor saved.
                            text5 = DateTime.ParseExact(text5, StringResolver.sRMGQ1pKmy(-382918965 ^ -382918149), CultureInfo.InvariantCulture).ToString(StringResolver.sRMGQ1pKmy(-1520118454 ^ 1025101006 ^ -1736635672));
                        }
                        paziente = this.extractorForm.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        // Only for female patients, the first character of the record code,
                        // trimmed, is passed as the event type. For "XABC" that is "X"; all other
                        // patients get an empty string.
                        if (paziente.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.F)
                        {
                            text3 = text6;
                            if (text3.Length >= 1)
                            {
                                text3 = text3.Substring(0, 1).Trim();
                            }
                        }
                    }
                    var flag2 = false;
                    var flag3 = false;
                    switch (i.StatoVaccino)
                    {
                        case enStati.Da_inviare:
                            // For new records, the autonomous flag is set when IsAlreadySent
                            // reports true or the vaccination is obscured, with a null Oscurato
                            // counting as false. Updates consider only IsAlreadySent.
                            flag3 = (this.IsAlreadySent(i, flag3) || vaccino.Oscurato.GetValueOrDefault());
                            flag2 = this.ExportVaccination(i, vaccino, text, text2, text4, text5, paziente, flag3, text3);
                            break;
                        case enStati.Da_aggiornare:
                            flag3 = this.IsAlreadySent(i, flag3);
                            flag2 = this.SendImmunization(i, vaccino, text, text2, text4, text5, paziente, flag3, text3);
                            break;
                        case enStati.Da_eliminare:
                            // Rows in the delete state take their result from
                            // CheckImmunizationStatus and use none of the derived strings.
                            flag2 = this.CheckImmunizationStatus(i);
                            break;
                        case enStati.Inviato:
                            break;
                    }
                    // Any row left in error, or any call that did not return true, marks the whole
                    // send as having failures.
                    if (i.InErrore || !flag2)
                    {
                        flag = true;
                    }
                    // Saving runs after every iteration that did not throw, including failed ones,
                    // and stores the risk tuple with the row.
                    this.SaveImmunization(i, vaccino, text7);
                }
                catch (Exception ex3)
                {
                    // The exception is recorded on the row and the loop moves on, so one bad
                    // record does not stop the others.
                    i.InErrore = true;
                    i.Errore = ex3.Message;
                    flag = true;
                }
            }
            // true means at least one row failed or raised an exception, not that the send
            // succeeded.
            return flag;
        }
    }
}
