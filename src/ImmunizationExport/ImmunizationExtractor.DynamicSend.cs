/*
 * Sends one immunization record to a remote service through late-bound calls and records the
 * result on the view object. SendImmunization builds a dynamic call site, reads the client from
 * extractorInstance through GetDynamicMember and passes it twenty arguments. When the response
 * reports success, it saves local data through a VaccinoAdapter and marks the view as sent.
 * Otherwise it appends each returned error message to the view. CreateArgumentInfo supplies binder
 * argument metadata for both call sites, and GetDynamicMember walks a chain of member names on any
 * object at run time.
 */
using Beans;
using Microsoft.CSharp.RuntimeBinder;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using System;
using System.Runtime.CompilerServices;
using Strings = StringResolver.StringResolver;

namespace ImmunizationExport
{
	internal partial class ImmunizationExtractor : IExtractor
	{
		/// <summary>
		/// Shape of the send call site: the site, the client, then nineteen typed values in the
		/// exact order the call passes them.
		/// </summary>
		internal delegate object SendCallTarget(CallSite site, object client, string immunizationId, bool isUpdate, string operation, string vaccineCode, string patientTaxCode, string userTaxCode, string userAsl, string facilityCode, string executionDate, string suppliedByAsl, string batchCode, string expiryDate, string siteCode, string contractCode, string routeCode, string doseCode, string place, string mobile, string email);

		/// <summary>
		/// Returns true only when a nested member of the response equals a resolved string. An
		/// exception or any other response returns false.
		/// </summary>
		private bool SendImmunization(ImmunizationView immunization, Vaccino vaccine, string facilityCode, string operation, string batchCode, string expiryDate, IPaziente patient, bool isUpdate, string doseCode)
		{
			object response = null;
			try
			{
				// Twenty binder arguments: index 0, the client, binds by its runtime type, and the
				// other nineteen bind by their compile-time types.
				CallSite<SendCallTarget> sendSite = CallSite<SendCallTarget>.Create(Binder.InvokeMember(CSharpBinderFlags.None, Strings.GetString(1954030555 ^ 1954041727), null, typeof(ImmunizationExtractor), CreateArgumentInfo(20, 0)));
				object client = GetDynamicMember(extractorInstance, Strings.GetString(858627333 ^ 858651399));
				// The ASL argument is a resolved prefix joined to the user's ASL code.
				// FornitoDaAsl.Value throws when it is null, which ends in the catch below. Mobile
				// and email go out only when CodiceVaccino starts with a resolved prefix, and are
				// empty strings otherwise.
				response = sendSite.Target(sendSite, client, immunization.Id, isUpdate, operation, vaccine.CodiceCodifa, patient.CodiceFiscale, currentUser.CodiceFiscale, Strings.GetString(580382967 ^ 580361463) + currentUser.CodiceAsl, facilityCode, vaccine.DataEsecuzione.HasValue ? vaccine.DataEsecuzione.Value.ToString(Strings.GetString(1629416063 ^ 1629419795)) : null, vaccine.FornitoDaAsl.Value ? Strings.GetString(-1438861100 ^ -1438869638) : Strings.GetString(573888952 ^ 573896302), batchCode, expiryDate, GetSiteCodes(vaccine).Item1, GetContractCode(), GetRouteCodes(vaccine).Item1, doseCode, (vaccine.Luogo == LuogoEsecuzioneVaccino.Ambulatoriale) ? Strings.GetString(~-277416437 ^ 277427822) : Strings.GetString(-1991980131 ^ -1991996563), vaccine.CodiceVaccino.StartsWith(Strings.GetString(-997296852 ^ -997320410)) ? patient.Cellulare : string.Empty, vaccine.CodiceVaccino.StartsWith(Strings.GetString(-45117833 >> 5 ^ -1437575)) ? patient.Email : string.Empty);
			}
			catch (Exception ex)
			{
				// Image index 2 marks an error, and index 1 marks a sent record.
				immunization.StatoImg = extractorForm.imageList1.Images[2];
				immunization.Errore = ex.Message;
				immunization.InErrore = true;
			}
			// If the call threw, response stays null, so both checks below are skipped and false
			// is returned with the exception message already stored.
			dynamic outcome = response == null ? null : GetDynamicMember(response, Strings.GetString(~-277416437 ^ 277442528));
			if (outcome != null && GetDynamicMember(response, Strings.GetString(1935524608 >> 5 ^ 60459020), Strings.GetString(unchecked(-611376462 - 1363522361) ^ -1974926483)) == Strings.GetString(2103731785 ^ 2103735295))
			{
				IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(extractorForm.connection);
				// Keeps the text before the first '|' of the first reason, so "X|Y" gives "X". An
				// empty list gives "".
				string reason = vaccine.MotivoVaccinazione.Count > 0 ? vaccine.MotivoVaccinazione[0].Split(new char[1] { '|' })[0] : "";
				// Thirteen arguments, where only index 7, the remote reference object, binds by
				// its runtime type. The call's result is discarded.
				CallSite<Action<CallSite, IVaccinoAdapter<Vaccino>, string, string, string, string, string, string, object, string, string, string, string, bool>> saveSite = CallSite<Action<CallSite, IVaccinoAdapter<Vaccino>, string, string, string, string, string, string, object, string, string, string, string, bool>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, Strings.GetString(-1438861100 ^ -1438854120), null, typeof(ImmunizationExtractor), CreateArgumentInfo(13, 7)));
				string patientId = vaccine.IdPazienteMw.IdStr;
				string vaccineId = vaccine.Id;
				string inoculationSite = vaccine.SitoInoculo;
				string administrationRoute = vaccine.ViaDiSomministrazione;
				string campaign = vaccine.CampagnaVaccinale.GetValueOrDefault() ? Strings.GetString(unchecked(-478931963 - 1729935532) ^ 2086102211) : Strings.GetString(-883683633 ^ -883667393);
				string pathway = vaccine.PercorsoVaccinale.GetValueOrDefault() ? Strings.GetString(327154757 ^ 327140319) : Strings.GetString(1510990980 << 2 ^ 1749013216);
				object remoteReference = GetDynamicMember(response, Strings.GetString(~395933013 ^ -395907906), Strings.GetString(~756386297 ^ -756412110));
				saveSite.Target(saveSite, vaccinoAdapter, patientId, vaccineId, inoculationSite, administrationRoute, campaign, pathway, remoteReference, reason, vaccine.CodicePip, vaccine.CodiceIstatLuogoVaccinazione, vaccine.CodiceDistrettoLuogoVaccinazione, vaccine.Oscurato.GetValueOrDefault());
				// Overwrites the local Id with a two-level member read from the response.
				immunization.Id = GetDynamicMember(response, Strings.GetString(~1609505630 ^ -1609530699), Strings.GetString(1510990980 << 2 ^ 1749021988));
				immunization.DaInviare = false;
				immunization.StatoImg = extractorForm.imageList1.Images[1];
				immunization.StatoVaccino = enStati.Inviato;
				immunization.InErrore = false;
				immunization.Errore = "";
				immunization.Stato = immunization.StatoVaccino.ToString();
				return true;
			}
			dynamic errors = response == null ? null : GetDynamicMember(response, Strings.GetString(1497177278 >> 1 ^ 748610173));
			// Messages are appended only when a nested member of the response compares greater
			// than zero.
			if (errors != null && GetDynamicMember(response, Strings.GetString(-271758216 ^ -271769510), Strings.GetString(858627333 ^ 858648887)) > 0)
			{
				foreach (object error in GetDynamicMember(response, Strings.GetString(unchecked(1454801194 - -1592764425) ^ -1247394543)))
				{
					// Each error adds a resolved separator and its message member to whatever
					// Errore already held, so text from earlier attempts stays.
					immunization.Errore = immunization.Errore + Strings.GetString(1951649075 << 4 ^ 1161620030) + GetDynamicMember(error, Strings.GetString(-1372807880 ^ -1372786310));
				}
				immunization.InErrore = true;
				immunization.StatoImg = extractorForm.imageList1.Images[2];
			}
			return false;
		}

		/// <summary>
		/// With count 3 and dynamicIndex 0, this gives None, UseCompileTimeType,
		/// UseCompileTimeType.
		/// </summary>
		private static CSharpArgumentInfo[] CreateArgumentInfo(int count, int dynamicIndex)
		{
			CSharpArgumentInfo[] argumentInfo = new CSharpArgumentInfo[count];
			for (int i = 0; i < count; i++)
			{
				argumentInfo[i] = CSharpArgumentInfo.Create(i == dynamicIndex ? CSharpArgumentInfoFlags.None : CSharpArgumentInfoFlags.UseCompileTimeType, null);
			}
			return argumentInfo;
		}

		/// <summary>
		/// Reads each name from the previous result, so ("A","B") returns target.A.B, and no names
		/// return target itself. A missing member throws RuntimeBinderException at run time.
		/// </summary>
		private static dynamic GetDynamicMember(object target, params string[] memberNames)
		{
			object value = target;
			foreach (string memberName in memberNames)
			{
				CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, memberName, typeof(ImmunizationExtractor), new CSharpArgumentInfo[1]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
				value = site.Target(site, value);
			}
			return value;
		}
	}
}
