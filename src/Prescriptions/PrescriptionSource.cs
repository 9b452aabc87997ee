/*
 * Loads a doctor's test records for a date range through an adapter, optionally keeps only one
 * patient's records, and removes records whose normal-value text starts with a particular prefix.
 * GetLine pulls the first line of that text for the prefix check. The visit, PPIP and vaccine
 * overrides do nothing, and GetVisits returns null.
 */
using Beans;
using Beans.Interface;
using MilleBridge.Adapter.Interface;
using System;
using System.Collections.Generic;
using ResourceStrings;

namespace Prescriptions
{
    class PrescriptionSource : PrescriptionProviderBase
    {
        internal override List<Accertamento> GetAccertamenti(IIdMw idMW, IUser user, DateTime _dataDa, DateTime _dataA, IAccertamentoPrescrAdapter<Accertamento> DataAdapter)
        {
            // The adapter is queried by the user's own id. One code is passed when the user's
            // region code matches the decoded value, and two codes otherwise.
            List<Accertamento> accertamenti = DataAdapter.GetAccertamentiFromMedico(user.IdMw.IdStr, new List<string>(user.CodiceRegione == StringDecoder.Decode(28394) ? new string[] { StringDecoder.Decode(39132) } :
                                                                                                                                                                         new string[] { StringDecoder.Decode(39132), StringDecoder.Decode(39144) }), _dataDa, _dataA);
            // A null idMW keeps every record. Otherwise only records whose patient id string
            // equals idMW.IdStr are kept.
            if (idMW != null) accertamenti = accertamenti.FindAll(a => a.IdPazienteMw.IdStr == idMW.IdStr);
            accertamenti.RemoveAll(a =>
            {
                try
                {
                    string str = a.ValoreNormale;
                    string val = string.Empty;
                    if (!string.IsNullOrEmpty(str))
                    {
                        string text = GetLine(str, 1);
                        // The prefix is the text before the first separator on line one. If the
                        // line lacks the separator, IndexOf gives -1 and Substring throws. The
                        // catch then keeps the record.
                        val = text?.Substring(0, text.IndexOf(StringDecoder.Decode(16170)));
                    }
                    // A record is dropped only when its prefix exactly equals the decoded value.
                    if (val == StringDecoder.Decode(39114)) return true;
                    return false;
                }
                catch (Exception) { return false; }
            });
            return accertamenti;
        }

        /// <summary>
        /// Line numbers are 1-based, so GetLine("a\nb", 2) returns "b". A number below 1 or past
        /// the last line returns "".
        /// </summary>
        public static string GetLine(string _text, int _linea)
        {
            int contLinee = 0;
            using (System.IO.StringReader reader = new System.IO.StringReader(_text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    contLinee++;
                    if (_linea.Equals(contLinee))
                    {
                        return line;
                    }
                }
            }
            return "";
        }


        public override void ProcessVisits(List<Visita> visite)
        {
        }

        public override void ImportPpipPrescriptions(IIdMw idMW, IUser user, DateTime _dataDa, DateTime _dataA, IPpipPrescrAdapter<PPIP> DataAdapter)
        {
        }

        public override void ExportPpipPrescriptions(IIdMw idMW, IUser user, DateTime _dataDa, DateTime _dataA, IPpipPrescrAdapter<PPIP> DataAdapter)
        {
        }

        public override List<Visita> GetVisits(IIdMw idMW, IUser user, DateTime _dataDa, DateTime _dataA, IVisitaAdapter<Visita> DataAdapter)
        {
            // Returns null rather than an empty list, so callers must check for null.
            return null;
        }

        public override void SaveVisits(List<Visita> visite)
        {
        }

        public override void ImportVaccines(IIdMw idMW, IUser user, DateTime _dataDa, DateTime _dataA, IVaccinoAdapter<Vaccino> DataAdapter)
        {
        }
    }
}
