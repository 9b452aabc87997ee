/*
 * Builds a list of assessment records (Accertamento) for a doctor and returns it, doing nothing
 * for visits, PPIP prescriptions or vaccinations. GetAccertamenti chooses region codes from the
 * user's region, fetches the doctor's records through the adapter for the date range, and
 * optionally narrows them to one patient. It then drops records whose ValoreNormale first line has
 * a prefix matching a decoded constant, using GetLine to pick that line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter.Interface;

internal class PrescriptionExtractor : PrescriptionExtractorBase
{
	internal override List<Accertamento> GetAccertamenti(IIdMw ipaziente, IUser utente, DateTime Da, DateTime A, IAccertamentoPrescrAdapter<Accertamento> adapter)
	{
		// Returns one region code when the user's region equals a decoded constant, otherwise two;
		// the cast throws if utente is not an IPdsUser.
		List<string> GetRegionCodes()
		{
			if (((IPdsUser)utente).CodiceRegione == StringTable.StringDecoder.Resolve(1936924145 ^ 1936953237))
			{
				return new List<string> { StringTable.StringDecoder.Resolve(1105909686 << 5 ^ 1029322030) };
			}
			return new List<string> { StringTable.StringDecoder.Resolve(554513230 ^ 554561696), StringTable.StringDecoder.Resolve(-581153663 ^ -581136517) };
		}

		List<Accertamento> list = adapter.GetAccertamentiFromMedico(utente.IdMw.IdStr, GetRegionCodes(), Da, A);
		// A null patient keeps every record of the doctor; otherwise records are matched by IdStr.
		if (ipaziente != null)
		{
			list = list.FindAll((Accertamento x) => x.IdPazienteMw.IdStr == ipaziente.IdStr);
		}
		list.RemoveAll(delegate (Accertamento x)
		{
			try
			{
				string valoreNormale = x.ValoreNormale;
				string prefisso = string.Empty;
				if (!string.IsNullOrEmpty(valoreNormale))
				{
					string primaRiga = GetLine(valoreNormale, 1);
					// If the separator is absent, IndexOf returns -1 and Substring throws, so the
					// catch below keeps the record.
					prefisso = primaRiga?.Substring(0, primaRiga.IndexOf(StringTable.StringDecoder.Resolve(165365042 ^ 165348636)));
				}
				return prefisso == StringTable.StringDecoder.Resolve(5608043 << 1 ^ 11265802);
			}
			catch (Exception)
			{
				// Any exception keeps the record in the list rather than removing it.
				return false;
			}
		});
		return list;
	}

	/// <summary>
	/// Returns the 1-based line riga of stringa, or "" if there is no such line; for example,
	/// GetLine("a\nb", 2) gives "b", while riga 0 or 3 gives "".
	/// </summary>
	public static string GetLine(string stringa, int riga)
	{
		int num = 0;
		using (StringReader stringReader = new StringReader(stringa))
		{
			string text;
			while ((text = stringReader.ReadLine()) != null)
			{
				num++;
				if (riga.Equals(num))
				{
					return text;
				}
			}
		}
		return "";
	}

	public override void SaveVisite(List<Visita> _visite)
	{
	}

	public override void SavePpipPrescriptions(IIdMw ipaziente, IUser utente, DateTime Da, DateTime A, IPpipPrescrAdapter<PPIP> adapter)
	{
	}

	public override void RemovePpipPrescriptions(IIdMw ipaziente, IUser utente, DateTime Da, DateTime A, IPpipPrescrAdapter<PPIP> adapter)
	{
	}

	public override List<Visita> GetVisite(IIdMw ipaziente, IUser utente, DateTime Da, DateTime A, IVisitaAdapter<Visita> adapter)
	{
		return null;
	}

	public override void RemoveVisite(List<Visita> visite)
	{
	}

	public override void SaveVaccinations(IIdMw ipaziente, IUser utente, DateTime Da, DateTime A, IVaccinoAdapter<Vaccino> adapter)
	{
	}
}
