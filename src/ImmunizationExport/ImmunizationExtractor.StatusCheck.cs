/*
 * Queries the service for one immunization record and, on an OK answer in faults or any measure,
 * returns ResetRecord's result; otherwise it marks the view as failed and returns false.
 */
using System;
using Beans;
using MilleExtractor;

namespace ImmunizationExport
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        private bool CheckImmunizationStatus(ImmunizationView iv)
        {
            // Stays null if the call throws, so both later checks skip and false is returned.
            dynamic response = null;
            try
            {
                response = extractorInstance.Service.CheckImmunization(((IPdsUser)currentUser).CodiceFiscale, iv.Id);
            }
            catch (Exception e)
            {
                iv.StatoImg = extractorForm.imageList1.Images[2];
                iv.Errore = e.Message;
                iv.InErrore = true;
            }
            if (response?.faults != null && response.faults.code == "OK")
            {
                return ResetRecord(iv);
            }
            if (response?.measures != null && response.measures.Count > 0)
            {
                foreach (var measure in response.measures)
                {
                    // Each measure's text is appended before its code is checked, so an OK measure
                    // keeps earlier texts.
                    iv.Errore = iv.Errore + "\n" + measure.text_it;
                    if (measure.code == "OK")
                    {
                        return ResetRecord(iv);
                    }
                }
                // Reached only when no measure had code OK.
                iv.InErrore = true;
                iv.StatoImg = extractorForm.imageList1.Images[2];
            }
            return false;
        }
    }
}
