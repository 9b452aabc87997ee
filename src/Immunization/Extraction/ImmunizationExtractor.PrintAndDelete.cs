/*
 * Builds an HTML report of the loaded immunizations and marks single immunizations as eliminated
 * through a late-bound call. Stampa reads the immunizations list, the current user and the two
 * date pickers on extractorForm, and joins them with decoded string pieces into a page returned
 * through its out parameter. TryMarkEliminated invokes a member resolved at run time on
 * dynamicContext. It caches the binder call site in a static field shared by all instances. On
 * success it rewrites the view's state fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Eu.Dedalus.MilleCommons.Utility;
using Newtonsoft.Json;
using Millewin.Contract;
using Beans;

using MilleExtractor; 

namespace Immunization.Extraction
{  
    partial class ImmunizationExtractor: MilleExtractor.IExtractor
    {
        /// <summary>
        /// Created on the first call of TryMarkEliminated and reused afterwards. It takes the
        /// receiver plus five strings and returns an untyped result.
        /// </summary>
        private static CallSite<Func<CallSite, object, string, string, string, string, string, object>> eliminateCallSite;

        /// <summary>
        /// Returns an empty string when there is nothing to print or on any failure. Otherwise it
        /// returns a decoded prefix plus the current time, and the page is in htmlPage.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                // The finally block restores the default cursor on every path out of the method.
                System.Windows.Forms.Cursor.Current=System.Windows.Forms.Cursors.WaitCursor;
              
                htmlPage=string.Empty;
                if(immunizations.Count==0)
                {
                    Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-1183187909 ^ -1183203833), StringTable.StringDecoder.sSH5BmdGME(unchecked(1215191230 + -1184792210) ^ 30382164), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    htmlPage=string.Empty;
                    return "";
                }
                try
                {
                    string pageHeader=StringTable.StringDecoder.sSH5BmdGME(-510528081 ^ -626273262 ^ 993682227);
                    List<string> headers=new List<string>();
                    string reportInfo=StringTable.StringDecoder.sSH5BmdGME(-1532300214 ^ -1532316780) + ((Beans.IPdsUser)currentUser).Cognome + StringTable.StringDecoder.sSH5BmdGME(1899132466 ^ 1899127942) + ((Beans.IPdsUser)currentUser).Nome + StringTable.StringDecoder.sSH5BmdGME(~1630092244 ^ -1630106547) + extractorForm.dpDataDa.Value.ToShortDateString() + StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870234412) + extractorForm.dpDataA.Value.ToShortDateString() + StringTable.StringDecoder.sSH5BmdGME(1899132466 ^ 1899118210) + System.DateTime.Now.ToShortDateString() + StringTable.StringDecoder.sSH5BmdGME(1563656691 ^ 1563674923);
                    string rows,footer;
                    foreach(MilleExtractor.ImmunizationView v in immunizations)
                    {
                        bool daInviare=v.DaInviare;
                        // Rows flagged DaInviare show a fixed decoded text in place of their Id.
                        headers.Add(StringTable.StringDecoder.sSH5BmdGME(691070832 ^ 691056532) + (daInviare?StringTable.StringDecoder.sSH5BmdGME(772927796 << 6 ^ -2072217304):v.Id) + StringTable.StringDecoder.sSH5BmdGME(-915300359 >> 1 ^ -457668860) + v.Nome + StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295388309) + v.CodiceFiscale + StringTable.StringDecoder.sSH5BmdGME(-1398151926 << 4 ^ -895608744) + v.NomeVaccino + StringTable.StringDecoder.sSH5BmdGME(unchecked(1069545214 + 908612375) ^ 1978139419));
                    }
                    // Aggregate without a seed throws on an empty sequence, so this check must
                    // stay ahead of the join.
                    if(headers.Count==0)
                    {
                        Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-1704840163 << 3 ^ -753802540), StringTable.StringDecoder.sSH5BmdGME(-51088162 ^ -51104090), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        return "";
                    }
                    // The footer counts the whole immunizations list, which here equals the number
                    // of rows.
                    footer=StringTable.StringDecoder.sSH5BmdGME(738611228 << 3 ^ 1613941190) + immunizations.Count.ToString() + StringTable.StringDecoder.sSH5BmdGME(unchecked(1260715047 + -1881866393) ^ -621170268);
                    // Rows are sorted as whole strings with the default comparer. Their order
                    // therefore follows the text after the common prefix, the Id or its
                    // replacement first, not the order of the list.
                    rows=headers.OrderBy(e=>e).Aggregate((r,e)=>r+e);
                    htmlPage=StringTable.StringDecoder.sSH5BmdGME(-72803957 << 3 ^ -582449478) + pageHeader + StringTable.StringDecoder.sSH5BmdGME(-1267131714 >> 4 ^ -79176983) + reportInfo + StringTable.StringDecoder.sSH5BmdGME(-318663267 ^ -318644719) + rows + StringTable.StringDecoder.sSH5BmdGME(unchecked(494862345 - -133011110) ^ 627890783) + footer + StringTable.StringDecoder.sSH5BmdGME(1749130929 ^ 1749144501);
                }
                catch(Exception ex)
                {
                    // The outer handler catches this, clears htmlPage and returns an empty string.
                    throw ex;
                }
                return StringTable.StringDecoder.sSH5BmdGME(unchecked(1000031695 - 160050089) ^ 839997186) + System.DateTime.Now.ToString(StringTable.StringDecoder.sSH5BmdGME(1718180230 ^ 1718162628));
            }
            catch(Exception)
            {
                htmlPage="";
                return "";
            }
            finally {System.Windows.Forms.Cursor.Current=System.Windows.Forms.Cursors.Default;}
        }

        bool TryMarkEliminated(MilleExtractor.ImmunizationView immunization)
        {
            dynamic rawResult=null;
            try
            {
                // Built once. The first two arguments are marked constant, and every argument
                // after the receiver uses its compile-time type.
                if(eliminateCallSite==null)
                {
                    eliminateCallSite=CallSite<Func<CallSite, object, string, string, string, string, string, object>>.Create(
                        Microsoft.CSharp.RuntimeBinder.Binder.InvokeMember(
                            CSharpBinderFlags.None,
                            StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1260913478)) ^ 1260932646),
                            null,
                            typeof(ImmunizationExtractor),
                            new[]
                            {
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                            }));
                }
                // Passes two empty strings, then the immunization's Id and CodiceFiscale, then the
                // current user's CodiceFiscale.
                rawResult=eliminateCallSite.Target(eliminateCallSite, dynamicContext, "", "", immunization.Id, immunization.CodiceFiscale, ((Beans.IPdsUser)currentUser).CodiceFiscale);
            }
            catch (Exception ex)
            {
                // Here rawResult stays null, so the check below fails and the method returns false
                // with the error kept on the view.
                immunization.StatoImg = extractorForm.imageList1.Images[2];
                immunization.Errore = ex.Message;
                immunization.InErrore = true;
            }
            // Only a result equal to true counts as success. Any other result without an exception
            // returns false and leaves the view unchanged.
            if(rawResult==true)
            {
                immunization.StatoVaccino=MilleExtractor.enStati.Eliminato;
                immunization.DaInviare=false;
                immunization.InErrore=false;
                immunization.Errore="";
                // Stato copies the enum name, so it must be set after StatoVaccino.
                immunization.Stato=immunization.StatoVaccino.ToString();
                return true;
            }
            return false;
        }
    }
}
