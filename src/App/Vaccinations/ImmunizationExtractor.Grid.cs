/*
 * Handles clicks on the immunization grid and supplies the helpers and interface members the
 * extractor needs. A click on the dose column shows the dose details. In extraction mode, a click
 * on the edit column sends the row's immunization and writes its extra vaccine data back to the
 * database. A click on the extract column starts an extraction for that row's patient. Static
 * mappers turn the vaccine's route and site codes into code pairs, and a database lookup reads a
 * flag for a patient and user pair.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Eu.Dedalus.MilleCommons.Utility;
using Millewin.Contract;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using PDS.Contract;
using Newtonsoft.Json;

namespace App.Vaccinations
{
   internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {

        /// <summary>
        /// e is a column index. Each branch tests the column name case-insensitively, and each
        /// reads the row from the first selected cell, not from the click itself.
        /// </summary>
        public void GridCellClick(int e)
        {
            if (extractorForm.dataGridView1.Columns[e].Name.ToLower() == "dose")
            {
                int _R = extractorForm.dataGridView1.SelectedCells[0].RowIndex;
                var ds = (MilleExtractor.ImmunizationView)extractorForm.dataGridView1.Rows[_R].DataBoundItem;
                // With extraction off, the message shows the second item of each mapped code pair.
                // With extraction on, it shows only the vaccine name and the dose.
                if (!extractorForm.chkEstrai.Checked)
                    TopMostMessageBox.Show("Vaccino " + ds.Vaccino.Nome + " codice de " + ds.Vaccino.CodiceCodifa +
                                           " Dose " + ds.Dato.ToUpper() + " dosi Cod ASL  "
                                           + MapInoculationSite(ds.Vaccino).Item2.ToUpper() + " Cod Codifa " + MapAdministrationRoute(ds.Vaccino).Item2.ToUpper() + "", "Dosi");
                else
                    TopMostMessageBox.Show("Vaccino " + ds.NomeVaccino + " Dose " + ds.Dato.ToUpper() + "", "Dosi");

            }
            // This branch runs only while the extract checkbox is ticked.
            if (extractorForm.dataGridView1.Columns[e].Name.ToLower() == "modifica" && extractorForm.chkEstrai.Checked)
            {
                int _R = extractorForm.dataGridView1.SelectedCells[0].RowIndex;
                var ds = (MilleExtractor.ImmunizationView)extractorForm.dataGridView1.Rows[_R].DataBoundItem;
                // Rows with no Id are ignored without a prompt.
                if (string.IsNullOrEmpty(ds.Id))
                    return;
                if (TopMostMessageBox.Show("Sei sicuro di voler cancellare la vaccinazione dI " + ds.Id +"?" , "CUP", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The send runs first, and only after it are the additional vaccine details
                    // saved through the adapter.
                    InviaImmunizzazioneToFSE(ds);


                    try
                    {
                        var vaccineAdapter = new VaccinoAdapter(extractorForm._connectionStr) as IVaccinoAdapter<Vaccino>;
                        var motiviVacc = ds.Vaccino.MotivoVaccinazione;
                        // Only the text before the first '|' of the first reason is kept, so
                        // "ABC|text" gives "ABC". An empty list gives "".
                        string mot = motiviVacc.Count > 0 ? motiviVacc[0].Split('|')[0] : "";
                        // The two boolean flags are stored as "X" when true and "" otherwise.
                        // Oscurato is passed as true only when it equals true.
                        vaccineAdapter.SetInformazioniAggiuntiveVaccino(ds.Vaccino.IdPazienteMw.IdStr, ds.Vaccino.Id, ds.Vaccino.SitoInoculo, ds.Vaccino.ViaDiSomministrazione, ds.Vaccino.CampagnaVaccinale == true ? "X" : "", ds.Vaccino.PercorsoVaccinale == true ? "X" : "", "", mot, ds.Vaccino.CodicePip, ds.Vaccino.CodiceIstatLuogoVaccinazione, ds.Vaccino.CodiceDistrettoLuogoVaccinazione, ds.Vaccino.Oscurato == true);
                    }
                    catch (Exception)
                    {

                    }


                    extractorForm.dataGridView1.Refresh();
                }


            }
            if (extractorForm.dataGridView1.Columns[e].Name.ToLower() == "estrai")
            {
                int _R = extractorForm.dataGridView1.SelectedCells[0].RowIndex;
                var ds = (MilleExtractor.ImmunizationView)extractorForm.dataGridView1.Rows[_R].DataBoundItem;
                // On Yes, the row's patient becomes the extraction target, the single-patient
                // option is selected and labelled with the patient's name, and the extract button
                // handler is called directly with null arguments.
                if (TopMostMessageBox.Show("Sei sicuro di voler Creare un messaggio IHE per il paziente " + ds.Paziente.Cognome + " " + ds.Paziente.Nome + "?", "CUP", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    extractorForm._PID = ds.Paziente.IdMw;
                    extractorForm.radioButton2.Checked = true;
                    extractorForm.radioButton2.Text = ds.Paziente.Cognome + " " + ds.Paziente.Nome;
                    extractorForm.btnEstrai_Click(null, null);
                }
            }

        }


        /// <summary>
        /// Returns whether the first column of the last row read equals "1". If no rows match, the
        /// incoming sign value is returned unchanged.
        /// </summary>
        private bool HasExistingRecord(MilleExtractor.ImmunizationView listView, bool sign)
        {
            using (MilleDbStorage provider = new MilleDbStorage(extractorForm._connectionStr))
            {
                var fact = provider.ProviderFactory;
                using (DbConnection conn = extractorForm.CreateConnection(fact, extractorForm._connectionStr))
                {
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        // Both ids go through the same database function, and the query matches
                        // its results with IN.
                        cmd.CommandText = "select * from mmg_esenzione with(nolock) where id_paziente in (SPLIT_SOC_COOP_CF(@idPaziente)) and id_soc_coop_firma in (SPLIT_SOC_COOP_CF(@idUtente)) option(maxrecursion 32767)";

                        DbParameter patientParam = cmd.CreateParameter();
                        patientParam.ParameterName = "@idPaziente";
                        // A null id is sent as DBNull.
                        patientParam.Value = (object)listView.Paziente.IdMw.IdStr ?? DBNull.Value;
                        cmd.Parameters.Add(patientParam);

                        DbParameter userParam = cmd.CreateParameter();
                        userParam.ParameterName = "@idUtente";
                        userParam.Value = (object)currentUser.IdMw.IdStr ?? DBNull.Value;
                        cmd.Parameters.Add(userParam);

                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each row overwrites sign, so with rows "1" and then "0" the
                                // result is false.
                                sign = reader[0].ToString() == "1" ? true : false;

                            }
                        }
                    }
                }
            }
            return sign;
        }
        /// <summary>
        /// Maps the route code to a pair of codes. "EN" and "NAS" share a pair, and any unlisted
        /// route gets the same pair as "IC".
        /// </summary>
        static Tuple<string, string> MapAdministrationRoute(Beans.Vaccino e)
        {
            switch (e.ViaDiSomministrazione)
            {
                case "IC":
                    return new Tuple<string, string>("E86", "2033");

                case "IN":
                    return new Tuple<string, string>("E53", "2003");

                case "O":
                    return new Tuple<string, string>("E74", "2026");

                case "EN":
                case "NAS":
                    return new Tuple<string, string>("E48", "2015");

                case "IP":
                    return new Tuple<string, string>("E47", "2002");

                default:
                    return new Tuple<string, string>("E86", "2033");
            }

        }

        /// <summary>
        /// The site code is checked first. If it matches no case, the vaccine code is tried, and
        /// otherwise an empty pair is returned. For example, an unknown site with vaccine code
        /// "263" gives the same pair as "D1", and "DELTD" also equals "D1".
        /// </summary>
        static Tuple<string, string> MapInoculationSite(Beans.Vaccino e)
        {
            switch (e.SitoInoculo)
            {
                case "D1":
                    return new Tuple<string, string>("E6", "2025");
                case "D2":
                    return new Tuple<string, string>("E7", "2033");
                case "T1":
                    return new Tuple<string, string>("E53", "2004");
                case "T2":
                    return new Tuple<string, string>("E58", "2004");
                case "G1":
                    return new Tuple<string, string>("E33", "2003");
                case "G2":
                    return new Tuple<string, string>("E35", "2013");
                case "DELTD":
                    return new Tuple<string, string>("E6", "2025");
            }
            if (e.CodiceVaccino == "263")
                return new Tuple<string, string>("E6", "2025");
            if (e.CodiceVaccino == "617")
                return new Tuple<string, string>("E7", "2033");
            if (e.CodiceVaccino == "369")
                return new Tuple<string, string>("E4", "2011");

            return new Tuple<string, string>("", "");
        }
       
        /// <summary>
        /// This extractor works on one patient at a time only.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Nothing happens after sending, whatever the result.
        /// </summary>
        public void PostSend(bool success)
        {

        }

        /// <summary>
        /// The list starts empty, so the immunizations list is not null once the object is built.
        /// </summary>
        public ImmunizationExtractor()
        {
            immunizations = new List<MilleExtractor.ImmunizationView>();
        }

    }
}
