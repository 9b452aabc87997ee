/*
 * Puts an immunization record in the enStati.Eliminato state and clears its pending-send flag and
 * error fields.
 */
using MilleExtractor;

namespace ImmunizationExport
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		private static bool ResetRecord(ImmunizationView immunization)
		{
			immunization.StatoVaccino = enStati.Eliminato;
			immunization.DaInviare = false;
			immunization.InErrore = false;
			immunization.Errore = "";
			// Stato copies the enum's name as text, so it must follow the StatoVaccino assignment.
			immunization.Stato = immunization.StatoVaccino.ToString();
			return true;
		}
	}
}
