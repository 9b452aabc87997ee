/*
 * Sends one vaccination to the remote service through SetVaccinazione and records the outcome on
 * the view row imm. It resolves the doctor's tax code, builds the call from vaccine, patient and
 * current user, then reads the dynamic response. An OK status, or an ALREADY_EXISTS error carrying
 * an id, leads to MarkAsExported; other errors are gathered into imm.Errore and the row is flagged
 * for resending.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Net.Mail;
using System.Net.Mime;
using System.Drawing.Printing;
using Dedalus;
using Eu.Dedalus.MilleCommons.Utility;
using Microsoft.Win32;
using Beans;
using MilleBridge;
using System.Net.Security;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json.Linq;
using DAO.Interface;
using DAO;
using PDS.Contract.Interface.BusinessService.MMG;
using PDS.Contract.Impl.Service.MMG;
using PDS.Contract.Interface.BusinessService.MMG.payload;
using System.Security.Cryptography.X509Certificates;
using Eu.Dedalus.MilleCommons.Beans;

namespace ImmunizationExport
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        private bool ExportVaccination(MilleExtractor.ImmunizationView imm, Beans.Vaccino vac, string stringaLotto, string codAssociazione,
			string osservazioni, string datacreazione, Beans.IPaziente p, bool somministrazioneAutonoma = false, string codiceTipoEvento = "")
{
	// The current user's tax code is the fallback, kept if the lookup below throws.
	string codiceFiscaleMedico = ((Beans.IPdsUser) currentUser).CodiceFiscale;

	try 
	{
		// Any failure in this lookup is swallowed, so the fallback value stays.
		IUserAdapter<IUser> useradapter = new UserAdapter(extractorForm.wsUrl);
		codiceFiscaleMedico = ((Beans.IPdsUser) useradapter.GetUserFromId(vac.IdMedicoResponsabile.IdStr)).CodiceFiscale;
	}
	catch (Exception) {}

	dynamic addVaccinationReportEntryResponse = null;

	try
	{
		// "02008" is sent when the vaccine code starts with "DIARIO" or FornitoDaAsl is true, else
		// "02009". Phone and email go only with "DIARIO" codes.
		addVaccinationReportEntryResponse = extractorInstance.Service.SetVaccinazione(
			somministrazioneAutonoma,
			codAssociazione,
			vac.CodiceCodifa,
			p.CodiceFiscale,
			codiceFiscaleMedico,
			"ASL-" + ((Beans.IPdsUser) currentUser).CodiceAsl,
			stringaLotto,
			vac.DataEsecuzione==null ? null : vac.DataEsecuzione.Value.ToString("yyyy-MM-dd"),
			!vac.CodiceVaccino.StartsWith("DIARIO") ? ( vac.FornitoDaAsl.Value ? "02008" : "02009") : "02008",
			osservazioni,
			datacreazione,
			GetSiteCodes(vac).Item1,
			GetContractCode(),
			GetRouteCodes(vac).Item1,
			codiceTipoEvento,
			vac.Luogo == Beans.LuogoEsecuzioneVaccino.ASL ? "02004" : "02009",
			vac.CodiceVaccino.StartsWith("DIARIO") ? p.Cellulare : string.Empty,
			vac.CodiceVaccino.StartsWith("DIARIO") ? p.Email : string.Empty
		);
	} catch (Exception e) {
		// The response stays null here, so neither branch below runs and false is returned.
		imm.StatoImg = extractorForm.imageList1.Images[2];
		imm.Errore = e.Message;
		imm.InErrore=true;
	}

	if (addVaccinationReportEntryResponse?.value != null && addVaccinationReportEntryResponse.value.status == "OK")
	{
		return MarkAsExported(imm, vac, addVaccinationReportEntryResponse?.value?.id);
	}

	if (addVaccinationReportEntryResponse?.error != null && addVaccinationReportEntryResponse.error.Count > 0)
	{
		imm.Errore="";
		// The first ALREADY_EXISTS error with an id returns at once, so later descriptions are not
		// added.
		foreach (var er in addVaccinationReportEntryResponse.error ){
			imm.Errore = imm.Errore + "\n" + er.description;
			if (er.code == "ALREADY_EXISTS" && !string.IsNullOrEmpty(er.id))
			{
				return MarkAsExported(imm, vac, er.id);
			}
		}
		imm.InErrore=true;
		imm.StatoImg = extractorForm.imageList1.Images[2];
		imm.DaInviare = true;
	}

	return false;
}
    }
}
