/*
 * Deletes one vaccination through the service for the practitioner's tax code and updates the
 * view: success or error code L00008 marks it deleted, and other returned errors flag it with
 * image 2.
 */
namespace MilleExtractor
{
    using System;
    using System.Windows.Forms;

    internal partial class TelbeliaImmunizations
    {
        // Methods
        private bool EliminaVaccino(ImmunizationView v)
        {
            // Stays null if the call throws, so both checks below are skipped and false is
            // returned.
            dynamic obj2 = null;
            try
            {
                obj2 = sist.Servizi.DeleteVaccinazione(((Beans.IPdsUser)practitioner).CodiceFiscale, v.Id);
            }
            catch (Exception exception)
            {
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = exception.Message;
                v.InErrore = true;
            }
            if (obj2?.successo != null && obj2.successo.esito == "OK")
            {
                return SetAsDeleted(v);
            }
            if (obj2?.errore != null && obj2.errore.Length > 0)
            {
                foreach (dynamic current in obj2.errore)
                {
                    ImmunizationView view2 = v;
                    // Each description is appended to the existing error text.
                    view2.Errore = view2.Errore + " - " + current.descrizione;
                    if (current.codice == "L00008")
                    {
                        // Stops at the first L00008 entry.
                        return SetAsDeleted(v);
                    }
                }
                v.InErrore = true;
                v.StatoImg = mainFrm.imageList1.Images[2];
            }
            return false;
        }
    }
}
