/*
 * Holds one exported service row as a mutable set of properties: patient identity strings, service
 * details, two flags, an arbitrary tag and a patient reference. Every property is a plain get/set
 * over its own private field, with no validation, conversion or syncing between fields, so callers
 * may fill and read them in any order. Construction only creates a grid image column kept in a
 * private field.
 */
using Beans;
using System.Windows.Forms;

namespace HealthRecords.Export
{
    /// <summary>
    /// Declared without an access modifier, so the class is internal and usable only inside its own
    /// assembly.
    /// </summary>
    class ServiceExportRecord
    {
        private DataGridViewColumn imageColumn;

        /// <summary>
        /// Each instance gets its own new DataGridViewImageColumn, while every string field starts
        /// as null and both flags start as false.
        /// </summary>
        public ServiceExportRecord()
        {
            this.imageColumn = new DataGridViewImageColumn();
        }

        private string nome;

        
        public string Nome
        {
            get
            {
                return this.nome;
            }
            set
            {
                this.nome = value;
            }
        }

        /// <summary>
        /// The birth date is kept as text, so no date parsing happens here: whatever format the
        /// caller supplies, including null or empty, is returned unchanged.
        /// </summary>
        private string dataNascita;

        public string DataNascita
        {
            get
            {
                return this.dataNascita;
            }
            set
            {
                this.dataNascita = value;
            }
        }

        private string sesso;

        public string Sesso
        {
            get
            {
                return this.sesso;
            }
            set
            {
                this.sesso = value;
            }
        }

        private string codiceFiscale;

        public string CodiceFiscale
        {
            get
            {
                return this.codiceFiscale;
            }
            set
            {
                this.codiceFiscale = value;
            }
        }

        private string comuneNascita;

        public string ComuneNascita
        {
            get
            {
                return this.comuneNascita;
            }
            set
            {
                this.comuneNascita = value;
            }
        }

        private string pai;

        public string PAI
        {
            get
            {
                return this.pai;
            }
            set
            {
                this.pai = value;
            }
        }

        /// <summary>
        /// Like the birth date, this date is stored as a string with no format check, so callers
        /// that compare or sort it must parse it themselves.
        /// </summary>
        private string dataEffettuazione;

        public string DataEffettuazione
        {
            get
            {
                return this.dataEffettuazione;
            }
            set
            {
                this.dataEffettuazione = value;
            }
        }

        private string prestazione;

        public string Prestazione
        {
            get
            {
                return this.prestazione;
            }
            set
            {
                this.prestazione = value;
            }
        }

        private string ward;

        public string Ward
        {
            get
            {
                return this.ward;
            }
            set
            {
                this.ward = value;
            }
        }

        /// <summary>
        /// The quantity is a string rather than a number, so there is no range or overflow check,
        /// and any arithmetic needs the caller to parse it first.
        /// </summary>
        private string quantita;

        public string Quantita
        {
            get
            {
                return this.quantita;
            }
            set
            {
                this.quantita = value;
            }
        }

        private string nota;

        public string Nota
        {
            get
            {
                return this.nota;
            }
            set
            {
                this.nota = value;
            }
        }

        private string outcome;

        public string Outcome
        {
            get
            {
                return this.outcome;
            }
            set
            {
                this.outcome = value;
            }
        }

        private string dettaglio;

        public string Dettaglio
        {
            get
            {
                return this.dettaglio;
            }
            set
            {
                this.dettaglio = value;
            }
        }

        /// <summary>
        /// Both flags stay false until set, and the class never derives one from the other, so
        /// sending and confirmation are tracked independently.
        /// </summary>
        private bool daInviare;

        public bool DaInviare
        {
            get
            {
                return this.daInviare;
            }
            set
            {
                this.daInviare = value;
            }
        }

        private bool confirmed;

        public bool Confirmed
        {
            get
            {
                return this.confirmed;
            }
            set
            {
                this.confirmed = value;
            }
        }

        /// <summary>
        /// Accepts any object, null included, and returns it as object, so readers must cast to the
        /// type they stored.
        /// </summary>
        private object tag;

        public object Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }

        /// <summary>
        /// The patient reference is separate from the string fields: assigning it does not fill
        /// Nome, CodiceFiscale or the other patient strings, and changing those strings does not
        /// update it.
        /// </summary>
        private IPaziente paziente;

        public IPaziente Paziente
        {
            get
            {
                return this.paziente;
            }
            set
            {
                this.paziente = value;
            }
        }
    }
}
