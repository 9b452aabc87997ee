/*
 * Sends one vaccination record through the extractor client and writes the outcome onto its view
 * row. The doctor's tax code starts as the current user's and is replaced by the one for the
 * vaccine's responsible doctor when that lookup succeeds. Vaccine and patient fields are mapped
 * into the RecordVaccination arguments. An OK response, or an error entry carrying an id, is
 * passed to ProcessResult; otherwise the errors are put on the view and false is returned.
 */
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;
using Beans;
using Beans.Interface;
using Eu.Dedalus.MilleCommons.Beans;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter;
using Eu.Dedalus.MilleCommons.Utility;
using MilleExtractor;
using PDS.Contract;

namespace App.Vaccinations
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        private Boolean SendVaccination(ImmunizationView view, Vaccino vaccine, String firstCode, String secondCode, String thirdCode, String fourthCode, IPaziente patient, Boolean flag, String extraCode)
        {
            // Fallback value, kept if the lookup below throws.
            String doctorTaxCode = ((IPdsUser)currentUser).CodiceFiscale;
            dynamic response;


            try
            {
                IIdMw doctorId = vaccine.IdMedicoResponsabile;
                doctorTaxCode = ((IPdsUser)((IUserAdapter<IUser>)new UserAdapter(extractorForm.Connection)).GetUserFromId(doctorId.IdStr)).CodiceFiscale;
            }
            catch (Exception)
            {

            }

            // With a null response both result checks below are skipped, so a thrown call ends in
            // a false return.
            response = null;
            try
            {
                // For vaccine codes starting with "VM" the supply flag is always "F", and the
                // patient's mobile and email are sent; other codes send empty contact fields.
                response = extractorInstance.Client.RecordVaccination
                (
                    flag,
                    secondCode,
                    vaccine.CodiceCodifa,
                    ((IPazienteBase)patient).CodiceFiscale,
                    doctorTaxCode,
                    "095"+((IPdsUser)currentUser).CodiceAsl,
                    firstCode,
                    vaccine.DataEsecuzione?.ToString("yyyyMMdd"),
                    (vaccine.CodiceVaccino.StartsWith("VM") ? "F" : (vaccine.FornitoDaAsl.Value ? "F" : "E")),
                    thirdCode,
                    fourthCode,
                    MapInoculationSite(vaccine).Item1,
                    GetOriginCode(),
                    MapAdministrationRoute(vaccine).Item1,
                    extraCode,
                    vaccine.Luogo == LuogoEsecuzioneVaccino.VV ? "V" : "A",
                    vaccine.CodiceVaccino.StartsWith("VM") ? ((IPazienteBase)patient).Cellulare : String.Empty,
                    vaccine.CodiceVaccino.StartsWith("VM") ? ((IPazienteBase)patient).Email : String.Empty
                );

            }
            catch (Exception ex)
            {
                view.StatoImg = extractorForm.imageList1.Images[2];
                view.Errore = ex.Message;
                view.InErrore = true;
            }

            // The response is dynamic, so Data, Status and Result are resolved at run time.
            if (response?.Data != null && response.Data.Status == "OK")
            {
                return ProcessResult(view, vaccine, response?.Data?.Id);
            }

            if (response?.Result != null && response.Result.Count > 0)
            {
                view.Errore = "";
                // Each error code is appended on its own line; the first "Minsan con qta 1" entry
                // with an id stops the loop and is treated as a result.
                foreach (var error in response.Result)
                {
                    view.Errore += "\r\n" + error.Code;

                    if (error.Message == "Minsan con qta 1" && !string.IsNullOrEmpty(error.Id))
                    {
                        return ProcessResult(view, vaccine, error.Id);
                    }
                }

                // Only this path also sets DaInviare; the exception path does not.
                view.InErrore = true;
                view.StatoImg = extractorForm.imageList1.Images[2];
                view.DaInviare = true;
            }
            return false;
        }
    }
}
