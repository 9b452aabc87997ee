/*
 * Plain data holder with five string properties and one list of integers, each backed by a private
 * field; the constructor sets every string to empty and the list to a new empty list, so a fresh
 * instance has no null member until a setter assigns one.
 */
using System.Collections.Generic;
namespace MilleExtractor.DataExtractors
{
    public class InterventoPAI
    {
        private string categoriaOperatore;

        private string tipoFrequenza;

        private string tipoIntervento;

        private string identificativoIntervento;

        /// <summary>
        /// Kept as a string, not a number, so nothing here parses or range-checks it; any text a
        /// caller sets is stored as is.
        /// </summary>
        private string numeroAccessi;

        public string CategoriaOperatore
        {
            get
            {
                return categoriaOperatore;
            }
            set
            {
                categoriaOperatore = value;
            }
        }

        public string TipoFrequenza
        {
            get
            {
                return tipoFrequenza;
            }
            set
            {
                tipoFrequenza = value;
            }
        }

        public string TipoIntervento
        {
            get
            {
                return tipoIntervento;
            }
            set
            {
                tipoIntervento = value;
            }
        }

        public string IdentificativoIntervento
        {
            get
            {
                return identificativoIntervento;
            }
            set
            {
                identificativoIntervento = value;
            }
        }

        public string NumeroAccessi
        {
            get
            {
                return numeroAccessi;
            }
            set
            {
                numeroAccessi = value;
            }
        }

        /// <summary>
        /// The setter stores the caller's list object itself, so later changes to that list show
        /// through this property, and assigning null is accepted.
        /// </summary>
        public List<int> ElencoPrestazioni
        {
            get
            {
                return elencoPrestazioni;
            }
            set
            {
                elencoPrestazioni = value;
            }
        }

        /// <summary>
        /// The field initialiser and the constructor both create a list; the constructor runs later
        /// and replaces it.
        /// </summary>
        private List<int> elencoPrestazioni = new List<int>();

        public InterventoPAI()
        {
            categoriaOperatore = string.Empty;
            tipoFrequenza = string.Empty;
            tipoIntervento = string.Empty;
            identificativoIntervento = string.Empty;
            numeroAccessi = string.Empty;
            elencoPrestazioni = new List<int>();
        }
    }
}
