/*
 * Holds one row of data for a generic record: its state as an enStati value with a matching image
 * and description, patient identification and contact fields, identifiers, a result, and image
 * slots for document actions.
 */
using Beans;
using System;
using System.Drawing;

namespace MilleExtractor
{
    class GenericView
    {
        public GenericView() { }
        public enStati Stato { get; set; }
        public Image StatoImg { get; set; }
        public string StatoDescrizione { get; set; }
        public string Nome { get; set; }

        public string Data { get; set; }

        public string CodiceFiscale { get; set; }

        public string Telefono { get; set; }

        public string Id { get; set; }

        public string IdSecondario { get; set; }

        public string PatientId { get; set; }

        public string Risultato { get; set; }


        public Image pdf { get; set; }

        public Image info { get; set; }

        public Image xml { get; set; }

        public bool DaInviare { get; set; }

        public Image Elimina { get; set; }

        public bool InErrore { get; set; }

        public string Errore { get; set; }
        /// <summary>
        /// Untyped, so whatever is stored here must be cast back by the code that reads it.
        /// </summary>
        public object Object { get; set; }

        public string Base64Doc { get; set; }

        public IPaziente Paziente { get; set; }
    }
}
