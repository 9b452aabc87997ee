/*
 * Handles clicks on the extracted-data grid of the immunization extractor and supplies the helpers
 * those clicks use. A click is routed by the lowercased name of the clicked column. "dedalus"
 * shows an informational message. "elimina" works only when the only-online checkbox is checked:
 * it deletes the row's immunization after confirmation and then writes its additional data through
 * a vaccine adapter. "visualizza pz" switches the form to that patient and re-runs extraction.
 * Route and site codes map to pairs of display texts, and a stored-procedure query reports whether
 * an immunization belongs to the current user.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge;
using System.Data.Common;
using System.ComponentModel.DataAnnotations;
using MilleExtractor;

namespace ImmunizationExport
{
    partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// The argument a is used only as a column index; every branch finds the row through the
        /// first selected cell. The three checks are separate ifs, but the column names differ, so
        /// at most one matches a click.
        /// </summary>
        public void GridCellClick(int a)
        {
            if (extractorForm.dgvExtractedData.Columns[a].Name.ToLower() == "dedalus")
            {
                // Requires at least one selected cell in the grid.
                int rowIndex = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
                var immunization = (ImmunizationView)extractorForm.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                // The message uses the second element of the site and route pairs. Unmapped codes
                // give empty strings there, not an error.
                if(!extractorForm.chkOnlyOnline.Checked)
                    TopMostMessageBox.Show("Questa vaccinazione di " + immunization.Vaccino.Nome + " codice: " + immunization.Vaccino.CodiceCodifa + " in data " + immunization.Dato.ToUpper() + " eseguita con " + GetSiteCodes(immunization.Vaccino).Item2.ToUpper() + " per " + GetRouteCodes(immunization.Vaccino).Item2.ToUpper() + " deve essere gestita all'interno di Dedalus", "MilleGateway");
                else
                {
                    TopMostMessageBox.Show("Vaccinazione di " + immunization.NomeVaccino + " in data " + immunization.Dato.ToUpper() + " non più presente", "MilleGateway");

                }                
            }
            // Deletion is offered only in only-online mode; in any other mode a click in this
            // column does nothing.
            if (extractorForm.dgvExtractedData.Columns[a].Name.ToLower() == "elimina" && extractorForm.chkOnlyOnline.Checked)// elimina vaccinazione
            {
                int rowIndex = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
                var immunization = (ImmunizationView)extractorForm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

                // A row without an Id is left alone, and no confirmation is asked.
                if (string.IsNullOrEmpty(immunization.Id))
                    return;

                if (TopMostMessageBox.Show("Eliminare la vaccinazione con id " + immunization.Id + "?", "Attenzione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The deletion runs first; the additional-info write below starts only after
                    // it returns.
                    EliminaVaccinazione(immunization);

                    // Any exception from building the adapter or writing the data is caught and
                    // ignored, so the grid is refreshed either way.
                    try
                    {
                        IVaccinoAdapter<Vaccino> vaccinoAdapter = new MilleBridge.Adapter.VaccinoAdapter(extractorForm._connectionParams);
                        // Keeps the text before the first '|' of the first reason, so
                        // "A12|descrizione" gives "A12". An empty reason list gives "".
                        string motivo = immunization.Vaccino.MotivoVaccinazione.Count > 0 ? immunization.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                        // CampagnaVaccinale and PercorsoVaccinale become "1" or "0", with null
                        // counting as "0". A null Oscurato is passed as false, and the seventh
                        // argument is always an empty string.
                        vaccinoAdapter.SetInformazioniAggiuntiveVaccino(immunization.Vaccino.IdPazienteMw.IdStr,
                            immunization.Vaccino.Id,
                            immunization.Vaccino.SitoInoculo,
                            immunization.Vaccino.ViaDiSomministrazione,
                            immunization.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? "1" : "0",
                            immunization.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? "1" : "0", "", motivo,
                            immunization.Vaccino.CodicePip,
                            immunization.Vaccino.CodiceIstatLuogoVaccinazione,
                            immunization.Vaccino.CodiceDistrettoLuogoVaccinazione,
                            immunization.Vaccino.Oscurato.GetValueOrDefault());
                    }
                    catch (Exception)
                    {
                    }

                    // Repaints the grid from its current bound items; it does not reload them.
                    extractorForm.dgvExtractedData.Refresh();
                }
            }

            if (extractorForm.dgvExtractedData.Columns[a].Name.ToLower() == "visualizza pz")
            {
                int rowIndex = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
                var immunization = (ImmunizationView)extractorForm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

                if (TopMostMessageBox.Show("Visualizzare il paziente " + immunization.Paziente.Cognome + " " + immunization.Paziente.Nome + "?", "Attenzione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Selects radioButton2 and labels it with the patient's name (two spaces
                    // between surname and name). The extraction handler is then called directly,
                    // with null sender and event arguments.
                    extractorForm.idPatient = immunization.Paziente.IdMw;
                    extractorForm.radioButton2.Checked = true;
                    extractorForm.radioButton2.Text = immunization.Paziente.Cognome + "  " + immunization.Paziente.Nome;
                    extractorForm.btnEstrai_Click(null, null);

                }

            }
        }

        /// <summary>
        /// Runs the query for the row's patient and the current user. If the query returns no rows,
        /// the passed-in alreadySent comes back unchanged. Otherwise the first column of the last
        /// row decides: "1" gives true, anything else false.
        /// </summary>
        bool IsAlreadySent(ImmunizationView ord, bool alreadySent)
        {
            using (var storage = new MilleDbStorage(extractorForm._connectionParams))
            {
                DbConnection connection;
                DbProviderFactory factory = storage.ProviderFactory;

                using (connection = extractorForm.CreateConnection(factory, extractorForm._connectionParams))
                {
                    using (var command = connection.CreateCommand())
                    {
                        // The procedure name and its named parameters are sent as command text;
                        // the command type is left at its default.
                        command.CommandText = "IsImmunizationForCurrentUser @idPaziente, @idUtente";

                        DbParameter idPaziente = command.CreateParameter();
                        idPaziente.ParameterName = "@idPaziente";
                        idPaziente.Value = ord.Paziente.IdMw.IdStr;
                        command.Parameters.Add(idPaziente);

                        DbParameter idUtente = command.CreateParameter();
                        idUtente.ParameterName = "@idUtente";
                        idUtente.Value = currentUser.IdMw.IdStr;
                        command.Parameters.Add(idUtente);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                alreadySent = reader[0].ToString() == "1" ? true : false;
                            }
                        }
                    }
                }
            }

            return alreadySent;
        }

        /// <summary>
        /// Returns the full route name and a short body word. "SC" and "SQ" share one result, and
        /// any other code, null included, gives two empty strings.
        /// </summary>
        static Tuple<string, string> GetRouteCodes(Vaccino vac)
        {
            switch (vac.ViaDiSomministrazione)
            {
                case "OS":
                    return new Tuple<string, string>("Orale", "bocca");
                case "ID":
                    return new Tuple<string, string>("Intracutanea", "cute");
                case "IM":
                    return new Tuple<string, string>("Intramuscolo", "muscolo");
                case "SC":
                case "SQ":
                    return new Tuple<string, string>("Sottocuteana", "sottocute");
                default:
                    return new Tuple<string, string>("", "");

            }
        }
        /// <summary>
        /// The site code is checked first. For example, "AD" returns ("Deltoide Destro", "Asse
        /// sinistro-destro") whatever the vaccine code is. Only when no site code matches do
        /// specific vaccine codes choose the result.
        /// </summary>
        static Tuple<string, string> GetSiteCodes(Vaccino vac)
        {
            switch (vac.SitoInoculo)
            {
                case "AD":
                    return new Tuple<string, string>("Deltoide Destro", "Asse sinistro-destro");
                case "AS":
                    return new Tuple<string, string>("Deltoide Sinistro", "Asse sinistro-destro");
                case "AT":
                    return new Tuple<string, string>("Torace", "Asse cranio-caudale");
                case "AG":
                    return new Tuple<string, string>("Gluteo Sinistro", "Asse sinistro-destro");
                case "AO":
                    return new Tuple<string, string>("Gluteo Destro", "Asse sinistro-destro");
                case "ED":
                    return new Tuple<string, string>("Avambraccio Destro", "Asse sinistro-destro");
                default:
                    break;
            }

            if (vac.CodiceVaccino == "VAX-3049003/DH.AREX")
                return new Tuple<string, string>("Mano Destra", "Asse prossimale-distale");
            else if (vac.CodiceVaccino == "VAX-302244006/DH.AREX")
                return new Tuple<string, string>("Mano Sinistro", "Asse prossimale-distale");
            else if (vac.CodiceVaccino == "C772109/SAN.AREX")
                return new Tuple<string, string>("Tricipite Brachiale Destro", "Lunghezza braccio");
            // A separate if rather than an else-if, but every earlier branch returns, so the
            // result is the same. Any vaccine code not listed gives two empty strings.
            if (vac.CodiceVaccino == "33271/AIC.AREX")
                return new Tuple<string, string>("Glutei", "Lunghezza coscia");           
            else
                return new Tuple<string, string>("", "");

        }

        /// <summary>
        /// Tells the caller this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType() => enRetrieveType.OnlySinglePAtient;

        /// <summary>
        /// Nothing is done after sending.
        /// </summary>
        public void PostSend(bool inInvio)
        {
        }
        public ImmunizationExtractor()
        {

            // Starts with an empty list so later code can add rows without a null check.
            immunizations = new List<ImmunizationView>();
        }
    }
}
