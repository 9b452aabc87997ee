/*
 * Carries one person's name, tax code, contacts and birth date. It also holds IdMwPatient
 * references to related people: father, mother, two guardians and a caregiver. It has no logic of
 * its own.
 */
using System;
using Beans;

namespace MilleExtractor.app
{
    public class Contatti
    {
        public IdMwPatient IdMw
        {
            get;
            set;
        }
    
        public string Cognome
        {
            get;
            set;
        }
    
        public string Nome
        {
            get;
            set;
        }
    
        public string CodiceFiscale
        {
            get;
            set;
        }

        public string Email
        {
            get;
            set;
        }

        public string Cellulare
        {
            get;
            set;
        }

        /// <summary>
        /// DateTime is not nullable, so an unset birth date reads as DateTime.MinValue, not null.
        /// </summary>
        public DateTime DataNascita
        {
            get;
            set;
        }

        /// <summary>
        /// These relatives are stored as patient identifiers, not names, and stay null when not
        /// set.
        /// </summary>
        public IdMwPatient Padre
        {
            get;
            set;
        }

        public IdMwPatient Madre
        {
            get;
            set;
        }

        public IdMwPatient Tutore
        {
            get;
            set;
        }

        public IdMwPatient Tutore2
        {
            get;
            set;
        }

        public IdMwPatient CareGiver
        {
            get;
            set;
        }
    }
}
