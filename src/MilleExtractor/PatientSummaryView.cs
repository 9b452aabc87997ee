/*
 * Holds one patient summary row as plain strings, from DataIns to Errore, with no logic.
 */
using Beans;

namespace MilleExtractor
{
    class PatientSummaryView
    {
        public PatientSummaryView() { }
        public string DataIns { get; set; }

        public string Nome { get; set; }

        public string CodiceFiscale { get; set; }

        public string Visibility { get; set; }

        public string Stato { get; set; }

        public string Id { get; set; }
        public string Errore { get; set; }
    }
}
