/*
 * Reports single-patient retrieval, maps a vaccine's route of administration (and, in a finer
 * version, its inoculation site) to a pair of code strings, and after a send may ask the user for
 * an inoculation site. PostSend reads the class's immunizations list and currentCode field; it
 * shows the site dialog only when a flu-vaccine entry is present and no code is chosen yet. It
 * then stores the mapped code in currentCode and calls the extractor form's OK handler. The
 * constructor gives the list and the Millewin DAO their starting values.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Net.Http;
using System.Linq;
using Millennium.Millewin.Contract;
using System.Collections.Generic;
using Eu.Dedalus.MilleCommons.Beans;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge.Utility;
using PDS.Contract.Core.Immunizations.Beans;
using MilleExtractor.Settings.Immunizzazioni;
using MilleExtractor;


namespace Immunization.Extraction
{
    partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Always returns the same constant, whatever the class's state.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(Boolean result)
        {
            // Any exception raised below is caught and discarded, so PostSend never throws to its
            // caller and leaves currentCode as it was at the failure.
            try
            {
                // Requiring currentCode to be empty makes the prompt one-shot: once a code is
                // stored, later PostSend calls skip the dialog.
                if (immunizations != null && immunizations.Count > 0 && String.IsNullOrEmpty(currentCode))
                {
                    // Keeps only entries with a property whose Codice is "MEDICINALE" and whose
                    // Valore is "VACCINO INFLUENZALE", compared exactly and case-sensitively. A
                    // null Proprieta collection would throw here and end in the catch.
                    List<ImmunizationView> filteredList = immunizations.FindAll(i => i.immunization.Proprieta.Any(proprieta => proprieta.Codice == "MEDICINALE" && proprieta.Valore == "VACCINO INFLUENZALE"));
                    if (filteredList.Count > 0)
                    {
                        // The extractor form is raised and pending window messages are processed
                        // before the modal dialog opens, so the dialog centres over a visible,
                        // active parent.
                        extractorForm.BringToFront();
                        extractorForm.Activate();
                        Application.DoEvents();
                        frmInoculo infoInoculo = new frmInoculo();
                        infoInoculo.StartPosition = FormStartPosition.CenterParent;
                        // ShowDialog blocks until the user closes the dialog, and the chosen site
                        // is then read from sitoInoculo; an empty value means nothing is done.
                        infoInoculo.ShowDialog();
                        if (!String.IsNullOrEmpty(infoInoculo.sitoInoculo))
                        {
                            // The dictionary indexer throws KeyNotFoundException for a site that
                            // is not a key. That exception is swallowed by the catch, so
                            // currentCode stays empty and the OK handler is not called.
                            currentCode = VaccineCodeMapThree[infoInoculo.sitoInoculo];
                            // The handler is invoked directly with null sender and event
                            // arguments, so it must not depend on either.
                            extractorForm.btnOk_Click(null, null);
                        }
                    }
                }
            }
            catch(Exception ex)
            {

            }
        }

        /// <summary>
        /// Maps on the route alone, and every path returns a non-empty pair. "Endovenoso", "Orale"
        /// and any unrecognised or null route all give ("LMSSTZMU", "SXDa"). "Sottocute" and
        /// "Sottocute profondo" both give ("G2", "LFar").
        /// </summary>
        private static Tuple<string, string> GetRouteInfo(Beans.Vaccino vaccino)
        {
            if (vaccino.ViaDiSomministrazione == "Endovenoso")
            {
                return new Tuple<string, string>("LMSSTZMU", "SXDa");
            }
            else if (vaccino.ViaDiSomministrazione == "Intramuscolo")
            {
                return new Tuple<string, string>("SXDb", "LFbr");
            }
            else if (vaccino.ViaDiSomministrazione == "Orale")
            {
                return new Tuple<string, string>("LMSSTZMU", "SXDa");
            }
            else if (vaccino.ViaDiSomministrazione == "Sottocute" || vaccino.ViaDiSomministrazione == "Sottocute profondo")
            {
                return new Tuple<string, string>("G2", "LFar");
            }
            else
            {
                return new Tuple<string, string>("LMSSTZMU", "SXDa");
            }
        }

        private static Tuple<string, string> GetSiteInfo(Beans.Vaccino vaccino)
        {
            // Site codes the switch compares against: IN_ names are checked under "Intramuscolo",
            // IM_ names under "Sottocute", and OS_ names under "Sottocute profondo".
            string IN_GLUTEALE = "IN_GLUTEALE";
            string IN_BICIPITALE_DX = "IN_BICIPITALE_DX";
            string IN_BICIPITALE_SX = "IN_BICIPITALE_SX";
            string IN_delToIDE_DX = "IN_DELTOIDE_DX";
            string IN_DELTOIDE_SX = "IN_DELTOIDE_SX";
            string IN_VASTO_LAT_DX = "IN_VASTO_LAT_DX";
            string IN_VASTO_LAT_SX = "IN_VASTO_LAT_SX";
            string IM_ANGOLARE_INF_DX = "IM_ANGOLARE_INF_DX";
            string IM_ANGOLARE_INF_SX = "IM_ANGOLARE_INF_SX";
            string IM_ANGOLARE_SUP_DX = "IM_ANGOLARE_SUP_DX";
            string IM_ANGOLARE_SUP_SX = "IM_ANGOLARE_SUP_SX";
            string IM_DELTOIDE_DX = "IM_DELTOIDE_DX";
            string IM_DELTOIDE_SX = "IM_DELTOIDE_SX";
            string IM_DORSOGLUTEA_DX = "IM_DORSOGLUTEA_DX";
            string IM_DORSOGLUTEA_SX = "IM_DORSOGLUTEA_SX";
            string IM_FEMORE_DX = "IM_FEMORE_DX";
            string IM_FEMORE_SX = "IM_FEMORE_SX";
            string IM_GLUTEALE_DX = "IM_GLUTEALE_DX";
            string IM_GLUTEALE_SX = "IM_GLUTEALE_SX";
            string IM_VASTO_LAT_DX = "IM_VASTO_LAT_DX";
            string IM_VASTO_LAT_SX = "IM_VASTO_LAT_SX";
            string OS_BRACCHIO_DX = "OS_BRACCHIO_DX";
            string OS_BRACCHIO_SX = "OS_BRACCHIO_SX";
            string OS_CAVITO_DX = "OS_CAVITO_DX";
            string OS_CAVITO_SX = "OS_CAVITO_SX";
            string OS_GLUTEO_DX = "OS_GLUTEO_DX";
            string OS_GLUTEO_SX = "OS_GLUTEO_SX";

            var viaSomm = vaccino.ViaDiSomministrazione;
            var sitoInoculo = vaccino.SitoInoculo;
            // Default result: an unknown or null route, or a site not matched within its route,
            // returns this empty pair, unlike GetRouteInfo.
            var siscommi = new Tuple<string, string>("", "");

            // A null route matches no case and falls through to the empty default.
            switch (viaSomm)
            {
                case "Endovenoso":
                    siscommi = new Tuple<string, string>("LMSSTZMU", "SXDa");
                    break;
                case "Intramuscolo":
                    // For example, "Intramuscolo" with "IN_BICIPITALE_SX" gives ("SXIb", "LFal"),
                    // while "Intramuscolo" with an IM_ site matches nothing and returns ("", "").
                    if (sitoInoculo == IN_GLUTEALE)
                        siscommi = new Tuple<string, string>("LMSSRAST", "LMSSTZMU");
                    else if (sitoInoculo == IN_BICIPITALE_DX)
                        siscommi = new Tuple<string, string>("SXDb", "LFbr");
                    else if (sitoInoculo == IN_BICIPITALE_SX)
                        siscommi = new Tuple<string, string>("SXIb", "LFal");
                    else if (sitoInoculo == IN_delToIDE_DX)
                        siscommi = new Tuple<string, string>("DXDb", "LFar");
                    else if (sitoInoculo == IN_DELTOIDE_SX)
                        siscommi = new Tuple<string, string>("DXIa", "LMSCDUSW");
                    else if (sitoInoculo == IN_VASTO_LAT_DX)
                        siscommi = new Tuple<string, string>("LMSSTZMU", "SXDa");
                    else if (sitoInoculo == IN_VASTO_LAT_SX)
                        siscommi = new Tuple<string, string>("SXDb", "LFbr");
                    break;
                case "Orale":
                    siscommi = new Tuple<string, string>("LMSSTZMU", "SXDa");
                    break;
                case "Sottocute":
                    // Several sites share a pair regardless of side; for example, IM_FEMORE_DX and
                    // IM_FEMORE_SX both give ("LMSCDUSW", "SXIa").
                    if (sitoInoculo == IM_ANGOLARE_INF_DX)
                        siscommi = new Tuple<string, string>("G2", "LFar");
                    else if (sitoInoculo == IM_ANGOLARE_INF_SX)
                        siscommi = new Tuple<string, string>("G1", "LFal");
                    else if (sitoInoculo == IM_ANGOLARE_SUP_DX)
                        siscommi = new Tuple<string, string>("G3", "LFbr");
                    else if (sitoInoculo == IM_ANGOLARE_SUP_SX)
                        siscommi = new Tuple<string, string>("G0", "LFal");
                    else if (sitoInoculo == IM_DELTOIDE_DX)
                        siscommi = new Tuple<string, string>("LMSSTZMU", "SXDa");
                    else if (sitoInoculo == IM_DELTOIDE_SX)
                        siscommi = new Tuple<string, string>("LMSSTZMU", "SXDa");
                    else if (sitoInoculo == IM_DORSOGLUTEA_DX)
                        siscommi = new Tuple<string, string>("G5", "LFbr");
                    else if (sitoInoculo == IM_DORSOGLUTEA_SX)
                        siscommi = new Tuple<string, string>("G4", "LFal");
                    else if (sitoInoculo == IM_FEMORE_DX)
                        siscommi = new Tuple<string, string>("LMSCDUSW", "SXIa");
                    else if (sitoInoculo == IM_FEMORE_SX)
                        siscommi = new Tuple<string, string>("LMSCDUSW", "SXIa");
                    else if (sitoInoculo == IM_GLUTEALE_DX)
                        siscommi = new Tuple<string, string>("G6", "G5");
                    else if (sitoInoculo == IM_GLUTEALE_SX)
                        siscommi = new Tuple<string, string>("G6", "G5");
                    else if (sitoInoculo == IM_VASTO_LAT_DX)
                        siscommi = new Tuple<string, string>("LMSCDUSW", "SXIa");
                    else if (sitoInoculo == IM_VASTO_LAT_SX)
                        siscommi = new Tuple<string, string>("LMSCDUSW", "SXIa");
                    break;
                case "Sottocute profondo":
                    // The right and left variants of each site map to the same pair here, so the
                    // side does not affect the result.
                    if (sitoInoculo == OS_BRACCHIO_DX)
                        siscommi = new Tuple<string, string>("SSDC", "SSIC");
                    else if (sitoInoculo == OS_BRACCHIO_SX)
                        siscommi = new Tuple<string, string>("SSDC", "SSIC");
                    else if (sitoInoculo == OS_CAVITO_DX)
                        siscommi = new Tuple<string, string>("SSDP", "SSIP");
                    else if (sitoInoculo == OS_CAVITO_SX)
                        siscommi = new Tuple<string, string>("SSDP", "SSIP");
                    else if (sitoInoculo == OS_GLUTEO_DX)
                        siscommi = new Tuple<string, string>("SSDP", "SSIP");
                    else if (sitoInoculo == OS_GLUTEO_SX)
                        siscommi = new Tuple<string, string>("SSDP", "SSIP");
                    break;
            }
            return siscommi;
        }

        /// <summary>
        /// Starts with an empty list, so PostSend's guard skips the prompt until immunizations are
        /// added.
        /// </summary>
        public ImmunizationExtractor()
        {
            immunizations = new List<ImmunizationView>();
            millewin = new DAO.Millewin.Millewin();
        }
    }
}
