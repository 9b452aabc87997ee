/*
 * Builds a grid of vaccinations for the vaccine groups the user checked, sends the pending ones
 * and records each outcome per patient. ShowData reads the extractor's data and filters it by
 * vaccine code. It resolves the patient and risk categories from tbl_attributi and the
 * cart_virtual extension, then compares each record with the patient's "vacpugl" JSON attachment
 * to choose a state. Send walks the shared list that ShowData filled, rebuilds the category keys
 * and dispatches on StatoVaccino, then AggiornaListaVacciniPaziente writes the attachment back.
 * ShowData must run before Send, and both must build the check string the same way.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json;

namespace MilleExtractor
{
    internal partial class TelbeliaImmunizations : IExtractor
    {
        private void ShowData(IMillewinExtractor extractor)
        {
            int i = 0;

            // Empties the grid source and the shared list so a repeated call starts from scratch;
            // Send later works only on rows added to list by this pass.
            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();

            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            // A record is kept only if its CodiceVaccino is in this list, so with no box checked
            // nothing is shown; a code added twice is harmless because only Contains is used.
            List<string> codiciVaccini = new List<string>();
            
            if(mainFrm.chkInfluenza.Checked)
                codiciVaccini.Add("0005");

            if (mainFrm.chkPneumo.Checked)
            {
                codiciVaccini.Add("001Q");
                codiciVaccini.Add("001G");
                codiciVaccini.Add("000Q");
                codiciVaccini.Add("001H");
                codiciVaccini.Add("PCV2");
                codiciVaccini.Add("PCV");
                codiciVaccini.Add("001H");
                codiciVaccini.Add("002S");
                codiciVaccini.Add("003S");
            }

            if (mainFrm.chkCovid.Checked)
            {
                codiciVaccini.Add("CO00");
                codiciVaccini.Add("CO01");
                codiciVaccini.Add("CO02");
                codiciVaccini.Add("CO03");
                codiciVaccini.Add("CO04");
                codiciVaccini.Add("CO05");
            }

            if (mainFrm.chkZoster.Checked)
            {
                codiciVaccini.Add("AHZ0");
            }

            if (mainFrm.chkRSV.Checked)
            {
                codiciVaccini.Add("RSV0");
            }

            // GetData yields mixed objects; only elements that are List<Vaccino> are processed and
            // anything else is ignored.
            foreach (object o in extractor.GetData())
            {
                if (o is List<Vaccino>)
                {

                    foreach (Vaccino data in (List<Vaccino>)o)
                    {
                        if (!codiciVaccini.Contains(data.CodiceVaccino))
                        {
                            continue;
                        }

                        IPaziente paziente = null;

                        // Any failure for one record, such as a null DataEsecuzione reaching
                        // .Value below, silently drops just that row and the loop moves on.
                        try
                        {
                            int imgIndex = 0;
                            bool inErrore = false;

                            string categoriaMW = string.Empty;
                            string categoriaAsl = string.Empty;

                            imgIndex = 0;
                            paziente = mainFrm.patientAdapter.GetPatientFromId(data.IdPazienteMw.IdStr);

                            string ext = string.Empty;
                            // Default category kept when the lookup finds no row or throws; its
                            // Item1 is then empty, so the keys fall back to "00" and "01".
                            Tuple<string, string> categoria = new Tuple<string, string>("", "Nessuna indicazione");
                            ext = GetVaccineExt(data);

                            try
                            {
                                categoria = GetCategoriaRischio(data, categoria);
                                // Item1 is read as one coded value: with "CS12" categoriaMW
                                // becomes "12" and categoriaAsl stays "01"; with "CR07"
                                // categoriaMW is "00" and categoriaAsl is "07". Replace removes
                                // every occurrence, not only the prefix.
                                categoriaMW = categoria.Item1.StartsWith("CS") ? categoria.Item1.Replace("CS", "") : "00";
                                categoriaAsl = categoria.Item1.StartsWith("CR") ? categoria.Item1.Replace("CR", "") : "01";
                            }
                            catch (Exception)
                            {
                            }

                            // The extension string overrides both values by position: for ext "F12
                            // 34", characters 1 to 3 give "12 " trimmed to "12", characters 4 to 6
                            // give "34", and each is turned into a description. A two-character
                            // ext such as "F1" pads "1" to "1  " and yields "1".
                            try
                            {
                                // Se abbiamo estensione telbelia, dovremmo aver accu categorie
                                if (ext.Length >= 2)
                                {
                                    string str = ext.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    categoriaMW = this.GetCategoriaRischioDescrizione(data.CodiceVaccino, str);
                                }
                                if (ext.Length >= 5)
                                {
                                    string str2 = ext.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    categoriaAsl = this.GetCategoriaRischioDescrizione(data.CodiceVaccino, str2);
                                }
                            }
                            catch (Exception) { }

                            JsonReference immuReference = null;
                            // The attachment with id "vacpugl", page 0, holds this patient's
                            // record of earlier sends as JSON.
                            IAllegatiAdapter<Allegato> aDao = new MilleBridge.Adapter.AllegatiAdapter(mainFrm._connectionParams);
                            Allegato allegatoNew = aDao.GetAllegatoByID(paziente.IdMw.IdStr, "vacpugl", 0, TipoAllegato.paziente);

                            if (allegatoNew != null)
                            {
                                // Every deserialization error is marked handled, so malformed JSON
                                // gives a partial or null object instead of an exception.
                                immuReference = JsonConvert.DeserializeObject<JsonReference>(allegatoNew.Testo,
                                 new JsonSerializerSettings
                                 {
                                     Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                     {
                                         ev.ErrorContext.Handled = true;
                                     }
                                 });
                            }

                            // Entries are matched on the Millewin vaccination Id; if several share
                            // it, the last one in the list wins.
                            JsonImmunization comparisonData = immuReference?.Data?.LastOrDefault(d => d.MwId == data.Id);

                            // No entry, or an entry without an ImmunizationId, means the record
                            // was never sent successfully; otherwise it counts as sent.
                            enStati statovac = string.IsNullOrEmpty(comparisonData?.ImmunizationId) ? enStati.Da_inviare : enStati.Inviato;

                            //se ho un immunizationid verifico se i parametri utilizzati per l'invio precedente sono cambiati
                            if(statovac == enStati.Inviato)
                            {
                                // The first entry with the same ImmunizationId is the one whose
                                // stored check string is compared.
                                JsonImmunization toUpdate = immuReference.Data.Find(d => d.ImmunizationId == comparisonData?.ImmunizationId);
                                if (allegatoNew != null)
                                {
                                    // The check string uses only categoria.Item1 from the table
                                    // lookup, not the extension override, and must match the
                                    // format in AggiornaListaVacciniPaziente.
                                    string toUpdateData = string.Format(
                                        @"{0}-{1}|{2}|{3}|{4}|{5}|{6}",
                                        data.DataEsecuzione,
                                        data.CodiceCodifa,
                                        categoria.Item1,
                                        data.FornitoDaAsl,
                                        data.Lotto,
                                        data.SitoInoculo,
                                        data.ViaDiSomministrazione);

                                    // Only a differing stored string switches the row to update;
                                    // if no entry is found the row stays Inviato. A stored null
                                    // also differs, so such an entry is flagged for update.
                                    if(toUpdate != null && toUpdate.ImmuCheckData != toUpdateData)
                                    {
                                        statovac = enStati.Da_aggiornare;
                                    }
                                }
                            }

                            // True for Da_inviare and Da_aggiornare rows; Send selects rows on
                            // this flag alone.
                            bool daInviare = string.IsNullOrEmpty(comparisonData?.ImmunizationId) || statovac == enStati.Da_aggiornare;

                            string errore = comparisonData?.Error;

                            // Rows to send show image 0 and every other state shows image 1; Dato
                            // shows the ASL category first, then the MW one.
                            list.Add(new ImmunizationView
                            {
                                StatoImg = statovac == enStati.Da_inviare ? mainFrm.imageList1.Images[imgIndex] : mainFrm.imageList1.Images[1],
                                DataVaccino = data.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = mainFrm.imageList1.Images[4],
                                Nome = paziente.Cognome + ' ' + paziente.Nome,
                                CodiceFiscale = paziente.CodiceFiscale,
                                NomeVaccino = data.Nome + " - " + data.Descrizione + " Lotto " + data.Lotto,
                                Dato = categoriaAsl + " - " + categoriaMW,
                                Id = comparisonData?.ImmunizationId,
                                Stato = statovac.ToString(),
                                DaInviare = daInviare,
                                Elimina = mainFrm.imageList1.Images[14],
                                InErrore = inErrore,
                                Errore = errore,
                                StatoVaccino = statovac,
                                Vaccino = data,
                                Paziente = paziente
                            });
                            i++;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Returns "4" when the practitioner's contract is SSN and "3" for any other contract.
        /// </summary>
        private string GetTipoErogatore()
        {
            if (practitioner.Contratto == TipoContratto.SSN)
            {
                return "4";
            }
            return "3";
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; Convert.ToString turns null into an empty string.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value)?.Replace("'", "''");
        }

        /// <summary>
        /// Looks up the vaccination's CodiceCatRischio and returns (valore, descrizione) from the
        /// first matching row; with no row the caller's tuple comes back unchanged.
        /// </summary>
        private Tuple<string, string> GetCategoriaRischio (Vaccino vac, Tuple<string, string> categoria)
        {
            using (MilleDbStorage dao = new MilleDbStorage(mainFrm._connectionParams))
            {
                DbProviderFactory factory = dao.ProviderFactory;
                using (DbConnection cn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                {
                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = $"SELECT valore, descrizione FROM tbl_attributi " +
                              $"WHERE tabella = 'categoria_rischio' AND attributo = 'cod_reg' AND regione='160' AND codice= '{EscapeSql(vac.CodiceCatRischio)}'";
                        using (DbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                categoria = new Tuple<string, string>($"{dr[0]}", $"{dr[1]}");
                                // Only the first row is used even if several match.
                                break;
                            }
                        }
                    }
                }
            }
            return categoria;
        }

        /// <summary>
        /// Resolves a category code in two steps: first the combined key vaccine code plus "_" plus
        /// category, e.g. '0005_12', then the category alone. If several rows match, the last one
        /// read wins, and an empty string means neither key was found.
        /// </summary>
        private string GetCategoriaRischio(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string toRet = string.Empty;
            using (MilleDbStorage dao = new MilleDbStorage(mainFrm._connectionParams))
            {
                DbProviderFactory factory = dao.ProviderFactory;
                using (DbConnection cn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                {
                    // The connection may be handed back closed, so it is opened here before the
                    // commands run.
                    if (cn.State != System.Data.ConnectionState.Open)
                        cn.Open();

                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        // prima guardo se trovo combo vaccino categoria
                        cmd.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + EscapeSql(mwCodiceVaccino) + "_" + EscapeSql(mwCategoriaRischio) + "'";
                        using (DbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                toRet = dr[0].ToString();
                            }
                        }

                        // poi categoria da sola
                        if (string.IsNullOrEmpty(toRet))
                        {
                            cmd.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + EscapeSql(mwCategoriaRischio) + "'";
                            using (DbDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    toRet = dr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            // All "CR" and "CS" substrings are stripped, so a stored "CS12" is returned as "12";
            // Send uses this bare code, while ShowData shows descriptions.
            return toRet.Replace("CR", "").Replace("CS", "");
        }

        /// <summary>
        /// Same two-step lookup as GetCategoriaRischio, but returns descrizione unchanged, for
        /// display in the grid.
        /// </summary>
        private string GetCategoriaRischioDescrizione(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string toRet = string.Empty;
            using (MilleDbStorage dao = new MilleDbStorage(mainFrm._connectionParams))
            {
                DbProviderFactory factory = dao.ProviderFactory;
                using (DbConnection cn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                {
                    if (cn.State != System.Data.ConnectionState.Open)
                        cn.Open();

                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        // prima guardo se trovo combo vaccino categoria
                        cmd.CommandText = "SELECT descrizione from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + EscapeSql(mwCodiceVaccino) + "_" + EscapeSql(mwCategoriaRischio) + "'";
                        using (DbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                toRet = dr[0].ToString();
                            }
                        }

                        // poi categoria da sola
                        if (string.IsNullOrEmpty(toRet))
                        {
                            cmd.CommandText = "SELECT descrizione from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + EscapeSql(mwCategoriaRischio) + "'";
                            using (DbDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    toRet = dr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            return toRet;
        }

        /// <summary>
        /// Returns the first valore stored in cart_virtual for this vaccination Id, or an empty
        /// string when there is none; callers slice it by character position.
        /// </summary>
        public string GetVaccineExt(Vaccino vac)
        {
            using (MilleDbStorage dao = new MilleDbStorage(mainFrm._connectionParams))
            {
                DbProviderFactory factory = dao.ProviderFactory;
                using (DbConnection cn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                {
                    using (DbCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = $"select valore from cart_virtual where item_id='vaccino_ext' AND virtual_sub_id='{EscapeSql(vac.Id)}' AND virtual_id='vaccino' ";
                        using (DbDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                return dr[0].ToString();
                            }
                        }
                    }
                }
            }
            return "";
        }


        /// <summary>
        /// A code starting with CS or CR is matched against the valore column and any other code
        /// against codice; it returns the first descrizione found, or "-" when nothing matches.
        /// </summary>
        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                string campo = (codice.StartsWith("CS") || codice.StartsWith("CR")) ? "valore" : "codice";
                using (MilleDbStorage dao = new MilleDbStorage(mainFrm._connectionParams))
                {
                    DbProviderFactory factory = dao.ProviderFactory;
                    using (DbConnection cn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                    {
                        using (DbCommand cmd = cn.CreateCommand())
                        {
                            cmd.CommandText = $"SELECT descrizione FROM tbl_attributi WHERE tabella = 'categoria_rischio' AND attributo = 'cod_reg' AND regione='160' AND {campo}= '{EscapeSql(codice)}'";
                            using (DbDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    return dr[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged; the catch adds no handling.
                throw;
            }

            return "-";
        }

        /// <summary>
        /// Returns true when any processed row threw, is flagged InErrore, or got false from its
        /// handler; it returns false when all handlers returned true or nothing was pending.
        /// </summary>
        public bool Send()
        {

            bool globalResult = false;

            // FindAll takes a snapshot of the rows ShowData marked DaInviare, so flags changed
            // during sending do not affect which rows are visited.
            foreach (MilleExtractor.ImmunizationView l in list.FindAll(delegate (MilleExtractor.ImmunizationView l) { return l.DaInviare; }))
            {
                try
                {
                    // Lets the form repaint and handle input between sends, since the loop runs on
                    // the UI thread.
                    Application.DoEvents();
                    Vaccino ataService_vaccino = null;

                    string categoriaKay = string.Empty;
                    string subcategoriaKey = string.Empty;
                    string lotto = string.Empty;
                    string gravidanza = string.Empty;
                    string assistenzaDomiciliare = string.Empty;
                    string notes = string.Empty;

                    IPaziente patienteData = null;
                    string ext = string.Empty;
                    Tuple<string, string> categoria = new Tuple<string, string>("", "Nessuna indicazione");

                    // A row without a Vaccino keeps empty keys, lot, notes and patient, and skips
                    // every lookup below.
                    if(l.Vaccino != null)
                    {
                        ataService_vaccino = l.Vaccino;
                        ext = GetVaccineExt(ataService_vaccino);

                        try
                        {
                            categoria = GetCategoriaRischio(ataService_vaccino, categoria);
                            // Same decoding as in ShowData; here the extension override below
                            // yields bare codes instead of descriptions.
                            categoriaKay = categoria.Item1.StartsWith("CS") ? categoria.Item1.Replace("CS", "") : "00";
                            subcategoriaKey = categoria.Item1.StartsWith("CR") ? categoria.Item1.Replace("CR", "") : "01";
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            // Se abbiamo estensione telbelia, dovremmo aver accu categorie
                            if (ext.Length >= 2)
                            {
                                string str = ext.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                categoriaKay = this.GetCategoriaRischio(ataService_vaccino.CodiceVaccino, str);
                            }
                            if (ext.Length >= 5)
                            {
                                string str2 = ext.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                subcategoriaKey = this.GetCategoriaRischio(ataService_vaccino.CodiceVaccino, str2);
                            }
                        }
                        catch (Exception) { }

                        // Lot and notes share one field: the first 14 characters, trimmed, are the
                        // lot, and the rest, trimmed, is the note. A 20-character value therefore
                        // gives a 14-character lot and a 6-character note.
                        lotto = ataService_vaccino.Lotto;

                        if (!string.IsNullOrEmpty(lotto))
                        {
                            if (ataService_vaccino.Lotto.Length > 14)
                            {
                                lotto = ataService_vaccino.Lotto?.Substring(0, 14).Trim();
                            }
                            else
                            {
                                lotto = ataService_vaccino.Lotto;
                            }
                        }


                        notes = ataService_vaccino.Lotto?.Length > 14 ? ataService_vaccino.Lotto.Substring(14).Trim() : null;


                        if (!string.IsNullOrEmpty(notes))
                        {
                            // The suffix must be a yyMMdd date and is rewritten as yyyy-MM-dd; any
                            // other text makes ParseExact throw, and the outer catch marks the row
                            // as failed.
                            notes = DateTime.ParseExact(notes, "yyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                        }

                        patienteData = mainFrm.patientAdapter.GetPatientFromId(ataService_vaccino.IdPazienteMw.IdStr);

                        // Only for female patients is the first character of the extension,
                        // trimmed, passed on as the pregnancy value; for others, or with an empty
                        // extension, it stays empty.
                        if (patienteData.Sesso == Sesso.F)
                        {
                            gravidanza = ext;
                            if (gravidanza.Length >= 1)
                            {
                                gravidanza = gravidanza.Substring(0, 1).Trim();
                            }
                        }
                    }

                    bool isEnabledNotify = false;
                    bool isToDelete = false;

                    // New records take the notify flag from GetOscuramentoFSE or from the
                    // vaccination's own Oscurato, where null counts as false; updates use
                    // GetOscuramentoFSE only; deletions need no vaccination data.
                    switch (l.StatoVaccino)
                    {
                        case enStati.Da_inviare:
                            isEnabledNotify = GetOscuramentoFSE(l, isEnabledNotify) || (ataService_vaccino.Oscurato ?? false);
                            isToDelete = InviaVaccino(l, ataService_vaccino, categoriaKay, subcategoriaKey, lotto, notes, patienteData, isEnabledNotify, gravidanza);
                            break;

                        case enStati.Da_aggiornare:
                            isEnabledNotify = GetOscuramentoFSE(l, isEnabledNotify);
                            isToDelete = AggiornaVaccino(l, ataService_vaccino, categoriaKay, subcategoriaKey, lotto, notes, patienteData, isEnabledNotify, gravidanza);
                            break;

                        case enStati.Da_eliminare:
                            isToDelete =  EliminaVaccino(l);
                            break;

                        default:
                            break;
                    }

                    // Any other state falls to default with isToDelete false, which also sets the
                    // result.
                    if (l.InErrore || !isToDelete)
                    {
                        globalResult = true;
                    }

                    // Runs after every handler, even a failed one, so the attachment records the
                    // row's current Errore and ImmunizationId.
                    AggiornaListaVacciniPaziente(l, ataService_vaccino, categoria);
                }
                catch (Exception ex)
                {
                    // A thrown exception marks the row failed with its message and skips the
                    // attachment update for this row.
                    l.InErrore = true;
                    l.Errore = ex.Message;
                    globalResult = true;
                }
            }
            return globalResult;
        }

        /// <summary>
        /// Merges one sent row into the patient's "vacpugl" JSON: it reads the attachment, starts
        /// an empty list if it is missing or unreadable, adds or updates the entries keyed by the
        /// row's Id, and stores the whole JSON again.
        /// </summary>
        private void AggiornaListaVacciniPaziente(MilleExtractor.ImmunizationView v, Vaccino vaccino, Tuple<string,string> categoria)
        {
            JsonReference immuReference = null;
            IAllegatiAdapter<Allegato> aDao = new MilleBridge.Adapter.AllegatiAdapter(mainFrm._connectionParams);
            Allegato allegatoNew = aDao.GetAllegatoByID(v.Paziente.IdMw.IdStr, "vacpugl", 0, TipoAllegato.paziente);

            if (allegatoNew != null)
            {
                immuReference = JsonConvert.DeserializeObject<JsonReference>(allegatoNew.Testo,
                    new JsonSerializerSettings
                    {
                        Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                        {
                            ev.ErrorContext.Handled = true;
                        }
                    });
            }

            //Se none del paziente inizializzo un nuovo json
            if (immuReference?.Data == null)
            {
                immuReference = new JsonReference();
                immuReference.Data = new List<JsonImmunization>();
            }

            // Must stay identical in format to the string built in ShowData, or sent records will
            // be flagged for update again. A pending deletion has no vaccination and needs none.
            string dataCheck = vaccino == null ? null : string.Format(
                @"{0}-{1}|{2}|{3}|{4}|{5}|{6}",
                vaccino.DataEsecuzione,
                vaccino.CodiceCodifa,
                categoria.Item1,
                vaccino.FornitoDaAsl,
                vaccino.Lotto,
                vaccino.SitoInoculo,
                vaccino.ViaDiSomministrazione);

            // Entries are keyed by ImmunizationId. When a send left v.Id null, this matches
            // entries whose id is also null; if there are none, an entry with a null id and the
            // error text is added, which ShowData later reads as still to send.
            if (immuReference.Data.FindAll(d => d.ImmunizationId == v.Id).Count == 0)
            {
                //Nuovo vaccinino
                immuReference.Data.Add(new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = dataCheck,
                    ImmunizationId = v.Id,
                    ImmuDescription = vaccino.Nome + " - " + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = vaccino.Id,
                    ToBeDeleted = false,
                    Error = v.Errore
                });
            }
            else
            {
                // Every entry with this ImmunizationId is updated, not only the first.
                foreach (JsonImmunization vac in immuReference.Data.FindAll(d => d.ImmunizationId == v.Id))
                {
                    // Copying MwId throws when the row has no Vaccino; the try lets deletion rows
                    // keep their stored MwId.
                    try
                    {
                        vac.Error = v.Errore;
                        vac.MwId = vaccino.Id;
                    }
                    catch (Exception)
                    {
                    }

                    // An entry waiting for deletion becomes Deleted only when the row finished
                    // without error; otherwise it stays pending for the next Send.
                    if (vac.ToBeDeleted)
                    {
                        if (!v.InErrore)
                        {
                            vac.ToBeDeleted = false;
                            vac.Deleted = true;
                        }
                    }
                    else
                    {
                        // Storing the fresh check string means the next ShowData compares equal
                        // and shows the record as sent rather than to update.
                        vac.ImmuCheckData = dataCheck;
                    }
                }
            }

            // The attachment is rebuilt in full from the merged JSON, and both the insert and
            // update times are set to now.
            List<Allegato> allegati = new List<Allegato>()
            {
                new Allegato()
                {
                    IdPazienteMw = v.Paziente.IdMw,
                    IdMedico = practitioner.IdMw,
                    Id = "vacpugl",
                    Testo = JsonConvert.SerializeObject(immuReference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.paziente,
                    Pagina = 0,
                    Riferimento = "paziente"
                }
            };

            aDao.Store(allegati, false);
        }
    }
}
