using System;
using Beans;

namespace PatientRecords
{
    /// <summary>
    /// Plain holder: no validation, no copying, no defaults beyond the language's; string
    /// properties start null and DataNascita starts at DateTime.MinValue until a caller sets them.
    /// </summary>
    internal class PatientRecord
    {
        /// <summary>
        /// The six IdMwPatient slots are independent: setting one never touches another, and any of
        /// them may stay null.
        /// </summary>
        private IdMwPatient patient;
        private IdMwPatient linkedPatient;
        private IdMwPatient referencePatient;
        private IdMwPatient secondaryPatient;
        private IdMwPatient tertiaryPatient;
        private IdMwPatient quaternaryPatient;

        internal IdMwPatient GetPatient()
        {
            return patient;
        }

        /// <summary>
        /// Stores the reference as given; null is accepted and later returned by GetPatient.
        /// </summary>
        internal void SetPatient(IdMwPatient value)
        {
            patient = value;
        }
    
        internal string Cognome
        {
            get;
            set;
        }
    
        internal string Nome
        {
            get;
            set;
        }
    
        internal string CodiceFiscale
        {
            get;
            set;
        }

        internal string Email
        {
            get;
            set;
        }

        internal string Cellulare
        {
            get;
            set;
        }

        /// <summary>
        /// A DateTime, not nullable, so an unknown birth date cannot be told apart from MinValue
        /// here.
        /// </summary>
        internal DateTime DataNascita
        {
            get;
            set;
        }

        internal IdMwPatient GetLinkedPatient()
        {
            return linkedPatient;
        }

        internal void SetLinkedPatient(IdMwPatient value)
        {
            linkedPatient = value;
        }

        internal IdMwPatient GetReferencePatient()
        {
            return referencePatient;
        }

        internal void SetReferencePatient(IdMwPatient value)
        {
            referencePatient = value;
        }

        internal IdMwPatient GetSecondaryPatient()
        {
            return secondaryPatient;
        }

        internal void SetSecondaryPatient(IdMwPatient value)
        {
            secondaryPatient = value;
        }

        internal IdMwPatient GetTertiaryPatient()
        {
            return tertiaryPatient;
        }

        internal void SetTertiaryPatient(IdMwPatient value)
        {
            tertiaryPatient = value;
        }

        internal IdMwPatient GetQuaternaryPatient()
        {
            return quaternaryPatient;
        }

        internal void SetQuaternaryPatient(IdMwPatient value)
        {
            quaternaryPatient = value;
        }
    }
}
