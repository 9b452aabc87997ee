/*
 * Declares the JSON shapes kept in patient attachments and the row models for immunizations and
 * contacts. JsonReference and JsonGenericReference each wrap a Data list. Notifications reads them
 * from an attachment's text, flags entries by MwId and writes the whole object back. The two view
 * classes pair a record's status, as an enStati value and an image, with patient fields, action
 * images, send and error flags and the IPaziente it belongs to.
 */
using Beans;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MilleExtractor
{
    /// <summary>
    /// Shape of a vaccination attachment, stored under the event's row id. Data can come back null
    /// from bad JSON, and Notifications replaces it with an empty list.
    /// </summary>
    public class JsonReference
    {
        public List<JsonImmunization> Data { get; set; }
    }
    /// <summary>
    /// Shape of the "covid19" attachment text, handled the same way as JsonReference.
    /// </summary>
    public class JsonGenericReference
    {
        public List<JsonGeneric> Data { get; set; }
    }
    public class JsonImmunization
    {
        public string ImmunizationId { get; set; }
        public string MwId { get; set; }
        public string ImmuCheckData { get; set; }
        public string ImmuDescription { get; set; }
        public string PatientId { get; set; }

        /// <summary>
        /// Notifications sets this true and Deleted false together when a delete event names the
        /// entry's MwId.
        /// </summary>
        public bool ToBeDeleted { get; set; }

        public bool Deleted { get; set; }

        public string Error { get; set; }
    }
    public class JsonGeneric
    {
        public string Id { get; set; }
        public string IdCustom { get; set; }
        public string MwId { get; set; }
        public string CheckData { get; set; }
        public string CustomData { get; set; }
        public string PatientId { get; set; }

        public bool ToBeDeleted { get; set; }

        public bool Deleted { get; set; }

        public string Error { get; set; }

    }

    public class ImmunizationView
    {
        public ImmunizationView() { }
        /// <summary>
        /// The record's state as an enum; Stato below is a separate string.
        /// </summary>
        public enStati StatoVaccino { get; set; }
        public Image StatoImg { get; set; }
        public Image Dettaglio { get; set; }

        public string Nome { get; set; }

        public string DataVaccino { get; set; }

        public string CodiceFiscale { get; set; }

        public string NomeVaccino { get; set; }

        public string Dato { get; set; }


        public string Id { get; set; }

        public string Stato { get; set; }

        public string PatientId { get; set; }

        public string BundleUrl { get; set; }

        public Image pdf { get; set; }

        public Image info { get; set; }

        public Image xml { get; set; }

        public bool DaInviare { get; set; }

        public Image Elimina { get; set; }

        public bool InErrore { get; set; }

        public string Errore { get; set; }

        public Vaccino Vaccino { get; set; }

        public IPaziente Paziente { get; set; }
    }

    public class ContactsView
    {
        public ContactsView() { }
        public enStati StatoContatto { get; set; }
        public Image StatoImg { get; set; }
        public Image Dettaglio { get; set; }

        public string Nome { get; set; }

        public string CodiceFiscale { get; set; }

        public string Email { get; set; }

        public string ProprietarioEmail { get; set; }


        public string Cellulare { get; set; }

        public string ProprietarioCellulare { get; set; }
        public DateTime DataNascita { get; set; }

        public string Id { get; set; }

        public string Stato { get; set; }

        public string PatientId { get; set; }

        public Image pdf { get; set; }

        public Image info { get; set; }

        public Image xml { get; set; }

        public bool DaInviare { get; set; }

        public Image Elimina { get; set; }

        public bool InErrore { get; set; }

        public string Errore { get; set; }

        public IPaziente Paziente { get; set; }
        /// <summary>
        /// These five are held only as IdMwPatient values, not as an IPaziente like Paziente above.
        /// </summary>
        public IdMwPatient Padre { get; set; }
        public IdMwPatient Madre { get; set; }
        public IdMwPatient Tutore { get; set; }
        public IdMwPatient Tutore2 { get; set; }
        public IdMwPatient CareGiver { get; set; }
    }
}
