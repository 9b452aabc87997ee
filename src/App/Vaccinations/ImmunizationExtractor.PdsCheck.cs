/*
 * Queries PDS for one immunization row and returns MarkAsDeleted's result when the response has
 * code GIA_PRESENTE or an AX235 trace; otherwise it marks errors on the row and returns false.
 */
using System;
using Beans;
using MilleExtractor;

namespace App.Vaccinations
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		private bool CheckImmunizationOnPds(ImmunizationView riga)
		{
			dynamic pdsResult = null;
			try
			{
				pdsResult = extractorInstance.PdsClient.GetVaccinazione(((IPdsUser)currentUser).CodiceFiscale, riga.Id);
			}
			catch (Exception ex)
			{
				// A thrown call leaves pdsResult null, so both checks below are skipped.
				riga.StatoImg = extractorForm.imageList1.Images[2];
				riga.Errore = ex.Message;
				riga.InErrore = true;
			}

			if (pdsResult?.Esito != null && pdsResult.Esito.Codice == "GIA_PRESENTE")
			{
				return this.MarkAsDeleted(riga);
			}

			if (pdsResult?.Errori != null && pdsResult.Errori.Count > 0)
			{
				foreach (dynamic item in pdsResult.Errori)
				{
					var riga2 = riga;
					// Descriptions accumulate, e.g. " - A - B" after two errors.
					riga2.Errore = riga.Errore + " - " + item.Descrizione;
					if (item.IdTrace == "AX235")
					{
						return this.MarkAsDeleted(riga);
					}
				}

				riga.InErrore = true;
				riga.StatoImg = extractorForm.imageList1.Images[2];
			}

			return false;
		}
	}
}
