/*
 * A modal picker for one injection-site code. It lists the keys of
 * JalvebexImmunizations.SitoDiInoculoMw with readable labels and bound values, and leaves the
 * user's choice in sitoInoculo, with DialogResult telling OK from cancel.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MilleExtractor
{
    /// <summary>
    /// Chiede il sito di inoculo da usare per le vaccinazioni che ne sono prive.
    /// </summary>
    public partial class frmInoculo : Form
    {
        // Codice scelto (chiave di JalvebexImmunizations.SitoDiInoculoMw); null se annullato.
        public string sitoInoculo;

        /// <summary>
        /// Labels for known codes. A key of SitoDiInoculoMw with no entry here is shown as its raw
        /// code, and an entry whose code is not a key there is never offered.
        /// </summary>
        private static readonly Dictionary<string, string> descrizioni = new Dictionary<string, string>
        {
            { "DELS", "Deltoide sinistro" },
            { "GLS", "Gluteo sinistro" },
            { "COS", "Coscia sinistra" },
            { "DELD", "Deltoide destro" },
            { "GLD", "Gluteo destro" },
            { "COD", "Coscia destra" },
            { "ALTRO", "Altro" },
        };

        public frmInoculo()
        {
            InitializeComponent();
            // DisplayMember and ValueMember are set before DataSource, so binding happens once
            // with the wanted members.
            List<KeyValuePair<string, string>> siti = new List<KeyValuePair<string, string>>();
            foreach (string codice in JalvebexImmunizations.SitoDiInoculoMw.Keys)
                siti.Add(new KeyValuePair<string, string>(codice, descrizioni.TryGetValue(codice, out string d) ? d : codice));
            cmbSito.DisplayMember = "Value";
            cmbSito.ValueMember = "Key";
            cmbSito.DataSource = siti;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // SelectedValue is the chosen pair's Key. With an empty list it is null, even after
            // OK.
            sitoInoculo = (string)cmbSito.SelectedValue;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnAnnulla_Click(object sender, EventArgs e)
        {
            // Esc also lands here through CancelButton.
            sitoInoculo = null;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
