/*
 * Switches an immunization record to Eliminato, clearing its send and error flags and message; it
 * always returns true.
 */
using MilleExtractor;

namespace App.Vaccinations
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        private static bool MarkAsDeleted(
            MilleExtractor.ImmunizationView immunization)
        {
            immunization.StatoVaccino = enStati.Eliminato;
            immunization.DaInviare = false;
            immunization.InErrore = false;
            immunization.Errore = "";
            // Must follow the StatoVaccino assignment, so Stato holds the new state's enum name.
            immunization.Stato = immunization.StatoVaccino.ToString();
            return true;
        }
    }
}
