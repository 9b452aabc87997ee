/*
 * Implements every extractor operation as a no-op. GetAccertamenti yields a new empty list,
 * GetVisite yields null, and the save and remove methods ignore their arguments. It stands in
 * wherever an extractor is required but nothing should be read or written.
 */
using System;
using System.Collections.Generic;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter.Interface;

internal class NullPrescriptionExtractor : PrescriptionExtractorBase
{
	internal override List<Accertamento> GetAccertamenti(IIdMw ipaziente, IUser utente, DateTime Da, DateTime A, IAccertamentoPrescrAdapter<Accertamento> adapter)
	{
		return new List<Accertamento>();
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
		// Unlike GetAccertamenti, this returns null rather than an empty list, so callers must
		// check for null before iterating.
		return null;
	}

	public override void RemoveVisite(List<Visita> visite)
	{
	}
}
