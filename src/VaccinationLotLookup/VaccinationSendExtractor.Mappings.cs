using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Millennium.Millewin.Contract;
using Beans;
using Newtonsoft.Json;
using Eu.Dedalus.MilleCommons.Beans;
using MilleExtractor;

namespace VaccinationLotLookup
{
    partial class VaccinationSendExtractor : IExtractor
    {
        /// <summary>
        /// Sets up the state that the other methods share. The views list starts empty. The route
        /// default is fixed. The injection-site default starts empty, and PostSend only offers its
        /// prompt while that value is still empty.
        /// </summary>
        public VaccinationSendExtractor()
        {
            immunizationViews = new List<ImmunizationView>();
            millewinClient = new DAO.Millewin.Millewin();
            defaultAdministrationRoute = "68wKai";
            defaultInjectionSite = "";
            // Each key maps to a pair of strings. Several keys share one pair: "mpr_nvl" and
            // "rosolia-parotite-vmr-kmp" both map to ("14","25609000"). A collection initializer
            // calls Add for each entry, so a repeated key would throw ArgumentException when the
            // constructor runs.
            codeMap = new Dictionary<string, Tuple<string, string>> {
                {"hep_b_vid", new Tuple<string, string>("14","25556700") },
                {"meningo_b_nuv", new Tuple<string, string>("14","25483200") },
                {"mpr_vid", new Tuple<string, string>("14","25477700") },
                {"hpv9_vid", new Tuple<string, string>("10","25627900") },
                {"pert_ac_uad", new Tuple<string, string>("14","25454100") },
                {"esavalente_sds", new Tuple<string, string>("420","25554300") },
                {"mpr_nvl", new Tuple<string, string>("14","25609000") },
                {"men_c_mnc", new Tuple<string, string>("422","25632000") },
                {"men_c_mcc", new Tuple<string, string>("421","25389100") },
                {"varicella_vvt", new Tuple<string, string>("14","25432000") },
                {"rosolia-parotite-vmr-kmp", new Tuple<string, string>("14","25609000") },
                {"anti-papillomavirus-ucpss-vus2hpv", new Tuple<string, string>("425","25627900") },
                {"tetano-difterite-ads-reducedt", new Tuple<string, string>("419","25459200") },
                {"menacwy-fri-gsk", new Tuple<string, string>("422","25632000") },
                {"meningococco-b-ucpss-status-b", new Tuple<string, string>("14","25483200") },
                {"meningococco-b-fhbp-nvlebmenb", new Tuple<string, string>("14","25483200") },
                {"meningococco-c-mnc", new Tuple<string, string>("422","25632000") },
                {"difterite-tetano-pertosse-acellulare-ipv-sds-vdpai", new Tuple<string, string>("14","25454100") },
                {"tetano-difterite-pertosse-acellulare-hib-epatitebvaccinazione-sds-vdhepre", new Tuple<string, string>("391","25422400") },
                {"pneumococco-sds-cps", new Tuple<string, string>("420","25554300") },
                {"menacwy-mcc", new Tuple<string, string>("421","25389100") },
                {"varicella-svs-vivorifr", new Tuple<string, string>("14","25432000") },
                {"influenza", new Tuple<string, string>("7","25428600") },
            };
        }

        /// <summary>
        /// Tells the caller that this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Recupera la via di somministrazione dal vaccino
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private static Tuple<string, string> GetAdministrationRoute(Vaccino a)
        {
            // Matching is exact and case-sensitive, so "I.M.-left arm" or extra spaces fall
            // through to the default.
            switch (a.ViaDiSomministrazione)
            {
                case "i.m.-left arm": return new Tuple<string, string>("6", "368208006");
                case "i.m.-left gluteal": return new Tuple<string, string>("19", "255560000");
                case "i.m.-left thigh": return new Tuple<string, string>("35", "68367000");
                // The right-arm routes share one result whether intramuscular or subcutaneous.
                case "i.m.-right arm":
                case "s.c.-right arm": return new Tuple<string, string>("6", "18454000");
                // "oral" and every unmatched value, including null, give the same pair ("9","3").
                case "oral": return new Tuple<string, string>("9", "3");
                default: return new Tuple<string, string>("9", "3");
            }
        }
        /// <summary>
        /// Recupera il sito di inoculo dal vaccino
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private static Tuple<string, string> GetInjectionSite(Vaccino a)
        {
            // The site string is tried first. Only when it matches no case does the vaccine code
            // get checked. For example, SitoInoculo "IM" returns ("10","6850000") whatever the
            // code is.
            switch (a.SitoInoculo)
            {
                case "IM":
                    return new Tuple<string, string>("10", "6850000");
                case "SC":
                    return new Tuple<string, string>("11", "34206005");
                case "CUT":
                    return new Tuple<string, string>("12", "16857009");
                case "ENT-INF(2BG)":
                    return new Tuple<string, string>("5", "UCM-ENUM-360971");
                case "OS(LIQ-SIR)":
                    return new Tuple<string, string>("16", "20949006");

                case "M1(ULSU)":
                    return new Tuple<string, string>("10", "787635002");

                case "M1(LLSU)":
                    return new Tuple<string, string>("10", "766990002");
            }
            // These fallbacks run only for vaccines whose site string is unrecognised or null.
            if (a.CodiceVaccino == "127530125A")
            {
                return new Tuple<string, string>("11", "34206005");
            }
            if (a.CodiceVaccino == "106040210B")
            {
                return new Tuple<string, string>("10", "6850000");
            }
            if (a.CodiceVaccino == "105570131A")
            {
                return new Tuple<string, string>("10", "6850000");
            }

            // No site was found. An empty pair is returned rather than null, so callers can read
            // Item1 and Item2 without a null check.
            return new Tuple<string, string>("", "");
        }

        /// <summary>
        /// Dopo l'invio, se necessario, chiede il sito di inoculo e ripete l'invio
        /// </summary>
        /// <param name="a"></param>
        public void PostSend(bool a)
        {
            // Any exception raised by the dialog, the label lookup or the repeated send is
            // swallowed, and the method simply returns.
            try
            {
                // The prompt is offered only when there are views to send and no injection site
                // has been chosen yet. Once a site is stored, later calls skip all of this.
                if (immunizationViews != null && immunizationViews.Count > 0 && string.IsNullOrEmpty(defaultInjectionSite))
                {
                    // One view whose observation value code is still null is enough to ask the
                    // user.
                    if (immunizationViews.FindAll(x => x.ObservationValueCode == null).Count > 0)
                    {
                        // The extractor window is brought forward and pending window messages are
                        // processed, so the modal dialog appears over it.
                        extractorForm.BringToFront();
                        extractorForm.Activate();
                        Application.DoEvents();
                        frmInoculo frm = new frmInoculo();
                        frm.StartPosition = FormStartPosition.CenterParent;
                        frm.ShowDialog();
                        // If the dialog returns no choice, for example when it is closed, nothing
                        // is stored and the send is not repeated.
                        if (!string.IsNullOrEmpty(frm.sitoInoculo))
                        {
                            // The user's choice is turned into the stored value through
                            // DoseLabels. A choice that is not a key there throws and ends in the
                            // catch below.
                            defaultInjectionSite = DoseLabels[frm.sitoInoculo];
                            // Runs the OK handler again so the send repeats with the chosen
                            // default site now set.
                            extractorForm.btnOk_Click(null, null);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
