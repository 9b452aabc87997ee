/*
 * Holds one performance row for a patient: personal data and the performance's date, name, code,
 * quantity, note and time, all as strings. It also carries send and error flags, the IPaziente and
 * an untyped Object.
 */
using Beans;
using System;
using System.Windows.Forms;

namespace MilleExtractor
{
    class PPIPView
    {
        DataGridViewColumn column = new DataGridViewImageColumn();
        public PPIPView() { }
        public string Nome { get; set; }

        public string DataNascita { get; set; }

        public string Sesso { get; set; }

        public string CodiceFiscale { get; set; }

        public string ComuneNascita { get; set; }

        public string PAI { get; set; }

        public string DataEffettuazione { get; set; }

        public string Prestazione { get; set; }

        public string CodicePrestazione { get; set; }

        public string Quantita { get; set; }

        public string Nota { get; set; }

        public string Orario { get; set; }


        public string Dettaglio { get; set; }

        public bool DaInviare { get; set; }

        public bool InErrore { get; set; }

        /// <summary>
        /// Its type is object, so readers must cast it back to whatever was stored.
        /// </summary>
        public Object Object { get; set; }

        public IPaziente Paziente { get; set; }
    }
}
