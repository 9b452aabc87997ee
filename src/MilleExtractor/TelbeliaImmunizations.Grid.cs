/*
 * Handles clicks on the extracted immunization grid and turns stored vaccine codes into code/label
 * pairs. GridCellClick reads the clicked column name and the bound ImmunizationView of the
 * selected row, then shows details, deletes the record and writes its extra data back, or filters
 * the list on one patient and reruns extraction on the main form. GetInoculo and
 * GetViaDiSomministrazione feed the detail box. GetOscuramentoFSE reads a per-patient, per-user
 * flag from the autorizzazioni table. All of it works through the shared mainFrm instance, its
 * grid, its checkboxes and its connection parameters.
 */
using Beans;

using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using static MilleBridge.Adapter.BaseAdapter;
using Eu.Teltaza.MilleCommons.Utility;

namespace MilleExtractor
{
    partial class TelbeliaImmunizations : IExtractor
    {
        private List<ImmunizationView> list = new List<ImmunizationView>();

        /// <summary>
        /// The three column checks are independent ifs on the lowercased column name, so
        /// "Dettaglio" and "DETTAGLIO" both match. The row always comes from the first selected
        /// cell, not from columnIndex.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if ((mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower()) == "dettaglio")
            {

                // SelectedCells[0] needs at least one selected cell; with none it throws.
                var selected = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                var im = (ImmunizationView)mainFrm.dgvExtractedData.Rows[selected].DataBoundItem;
                // When chkEstrai is unchecked, the view wraps a full Vaccino (but for a pending
                // deletion) and the site and route can be decoded; otherwise only the name and
                // Dato are shown.
                if (!mainFrm.chkEstrai.Checked && im.Vaccino != null)
                    TopMostMessageBox.Show("Vaccino: " + im.Vaccino.Nome + "\r\n" +
                    "AIC: " + im.Vaccino.CodiceCodifa + "\r\n" +
                    "Categoria/Condizione di rischio: " + im.Dato.ToUpper() + "\r\n" +
                    "Sito di inoculo: " + GetInoculo(im.Vaccino).Item2.ToUpper() + "\r\n" +
                    "Via di somministrazione: " + GetViaDiSomministrazione(im.Vaccino).Item2.ToUpper() + "\r\n", "INFO");
                else
                    TopMostMessageBox.Show("Vaccino: " + im.NomeVaccino + "\r\n" +
                    im.Dato?.ToUpper() + "\r\n", "INFO");
            }

            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "id" && mainFrm.chkEstrai.Checked)
            {
                var selected = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                var im = (ImmunizationView)mainFrm.dgvExtractedData.Rows[selected].DataBoundItem;

                // Rows whose Id is null or empty are ignored, and no prompt is shown.
                if (string.IsNullOrEmpty(im.Id)) return;
                if (TopMostMessageBox.Show("Eliminare la vaccinazione con ID " + im.Id + "?", "Elimina vaccinazione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The vaccination is deleted first, and only once the registry has deleted it
                    // is its extra data written back from the in-memory view, which still holds
                    // the full record.
                    if (EliminaVaccino(im))
                    try
                    {
                        IVaccinoAdapter<Vaccino> adaper = new VaccinoAdapter(mainFrm._connectionParams);
                        // Only the text before the first pipe of the first reason is kept. For
                        // example, "R1|Rischio" gives "R1", and an empty list gives "".
                        string motivo = im.Vaccino.MotivoVaccinazione.Count > 0 ? im.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                        // Nullable flags become "1" or "0", and a null flag counts as "0". A null
                        // Oscurato counts as false. Any exception thrown here is caught, and the
                        // grid still refreshes.
                        adaper.SetInformazioniAggiuntiveVaccino(im.Vaccino.IdPazienteMw.IdStr, im.Vaccino.Id, im.Vaccino.SitoInoculo,
                                                                im.Vaccino.ViaDiSomministrazione, im.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? "1" : "0",
                                                                im.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? "1" : "0", string.Empty, motivo,
                                                                im.Vaccino.CodicePip, im.Vaccino.CodiceIstatLuogoVaccinazione,
                                                                im.Vaccino.CodiceDistrettoLuogoVaccinazione, im.Vaccino.Oscurato.GetValueOrDefault());
                    }
                    catch (Exception)
                    {

                    }
                    // Runs whenever the user answers Yes, whether or not EliminaVaccino returned
                    // true.
                    mainFrm.dgvExtractedData.Refresh();
                }
            }
            if ((mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower()) == "cognome nome")
            {
                var selected = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                var im = (ImmunizationView)mainFrm.dgvExtractedData.Rows[selected].DataBoundItem;
                // On Yes, the patient's IdMw becomes the filter, radioButton2 is selected and
                // labelled with the name, and btnEstrai_Click is called with null arguments to
                // rerun extraction.
                if (TopMostMessageBox.Show("Filtrare la lista sull'assistito " + im.Paziente.Cognome + " " + im.Paziente.Nome + "?", "Filtro", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    mainFrm.idPatient = im.Paziente.IdMw;
                    mainFrm.radioButton2.Checked = true;
                    mainFrm.radioButton2.Text = im.Paziente.Cognome + " " + im.Paziente.Nome;
                    mainFrm.btnEstrai_Click(null, null);
                    return;
                }
            }


        }

        /// <summary>
        /// Runs a parameterized query on tipo 'TELBELIA_fse_2' for this patient and practitioner.
        /// The oscurato argument is the result when no row matches. Each row overwrites it, so with
        /// several rows the last one wins. Only the text "1" gives true. For example, no rows and
        /// oscurato=true returns true, and one row "0" returns false.
        /// </summary>
        private bool GetOscuramentoFSE(ImmunizationView v, bool oscurato)
        {

            using (MilleDbStorage mdbs = new MilleDbStorage(mainFrm._connectionParams))
            {
                var factory = mdbs.ProviderFactory;
                using (var connection = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT attivata FROM autorizzazioni where tipo like 'TELBELIA_fse_2' and  codice = @codice and userid = @userid";
                        var codice = command.CreateParameter();
                        codice.ParameterName = "@codice";
                        // The cast to object lets ?? substitute DBNull.Value when IdStr is null.
                        codice.Value = (object)v.Paziente.IdMw.IdStr ?? DBNull.Value;
                        command.Parameters.Add(codice);
                        var userid = command.CreateParameter();
                        userid.ParameterName = "@userid";
                        userid.Value = (object)practitioner.IdMw.IdStr ?? DBNull.Value;
                        command.Parameters.Add(userid);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                oscurato = reader[0].ToString() == "1" ? true : false;
                            }
                        }
                    }
                }
            }
            return oscurato;
        }

        /// <summary>
        /// Returns the numeric code in Item1 and the Italian label in Item2. NASINHL and ALTRO
        /// share "05". Null or unknown values fall to the default, which gives the same pair as IM.
        /// </summary>
        private static Tuple<string, string> GetViaDiSomministrazione(Vaccino vaccino)
        {
            switch (vaccino.ViaDiSomministrazione)
            {
                case "IM":
                    return new Tuple<string, string>("01", "Intramuscolare");
                case "ID":
                    return new Tuple<string, string>("02", "Intradermica");
                case "SQ":
                    return new Tuple<string, string>("03", "Sottocutanea");
                case "PO":
                    return new Tuple<string, string>("04", "Orale");
                case "NASINHL":
                case "ALTRO":
                    return new Tuple<string, string>("05", "Altra via");
                default:
                    return new Tuple<string, string>("01", "Intramuscolare");
            }
        }

        /// <summary>
        /// Known site codes map to "01" to "07". For any other SitoInoculo, including null, the
        /// site is chosen from CodiceVaccino: "ai" gives "02", and "ap" or "az" give "01".
        /// </summary>
        private static Tuple<string, string> GetInoculo(Vaccino vaccino)
        {

            switch (vaccino.SitoInoculo)
            {
                case "LD":
                    return new Tuple<string, string>("01", "deltoide sinistro");
                case "RD":
                    return new Tuple<string, string>("02", "deltoide destro");
                case "LT":
                    return new Tuple<string, string>("03", "quadricipite della coscia sinistra");
                case "RT":
                    return new Tuple<string, string>("04", "quadricipite della coscia destra");
                case "LG":
                    return new Tuple<string, string>("05", "gluteo sinistro");
                case "RG":
                    return new Tuple<string, string>("06", "gluteo destro");
                case "ALTRO":
                    return new Tuple<string, string>("07", "deltoide sinistro");
                default:
                    if (vaccino.CodiceVaccino == "ai")
                        return new Tuple<string, string>("02", "deltoide destro");
                    else if (vaccino.CodiceVaccino == "ap")
                        return new Tuple<string, string>("01", "deltoide sinistro");
                    else if (vaccino.CodiceVaccino == "az")
                        return new Tuple<string, string>("01", "deltoide sinistro");
                    // Any other vaccine yields two empty strings, so the detail box shows an empty
                    // site line.
                    return new Tuple<string, string>("", "");
            }
        }

        /// <summary>
        /// Always reports OnlySinglePAtient, whatever the form's state.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// The errors flag is not used, and the method has no effect.
        /// </summary>
        public void PostSend(bool errors)
        {

        }
    }
}
