/*
 * Marks an immunization view as deleted and clears its send and error flags so it is neither
 * queued nor flagged.
 */
using Beans;
using DAO;


namespace MilleExtractor
{
    partial class TelbeliaImmunizations : IExtractor
    {
        private static bool SetAsDeleted(ImmunizationView v)
        {
            v.StatoVaccino = enStati.Eliminato;
            v.DaInviare = false;
            v.InErrore = false;
            v.Errore = "";
            // This runs after StatoVaccino is assigned, so Stato holds the enum name of the
            // deleted state.
            v.Stato = v.StatoVaccino.ToString();
            return true;
        }
    }
}
