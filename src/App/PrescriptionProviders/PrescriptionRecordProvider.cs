/*
 * Narrows the base collector to PPIP prescriptions. It loads them through the base LoadPpips on
 * one task, then keeps only those whose service code the transcoder maps to a non-empty
 * transmitted code for the doctor's ASL and contract. The filtered list stays in the base class's
 * PPIP field, and Get_Entita_ResultList returns it as its single entry.
 */
using Beans;
using Beans.Interface;
using Clinical.Collection;
using log4net;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor.Tornerix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utility;

namespace App.PrescriptionProviders
{
    class PrescriptionRecordProvider : ClinicalRecordCollector
    {
        private readonly DBConnectionParams _milleDbParams;
        TornerixTranscoder _transcoder;
        private readonly ILog _logger;

        public PrescriptionRecordProvider()
        {
            _milleDbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            _logger = LogManager.GetLogger(typeof(PrescriptionRecordProvider));
        }

        public override List<object> Get_Entita_ResultList()
        {
            return new List<object>
            {
                GetPpipResults()
            };
        }

        public override List<IIdMw> Estrai_Tutti_Pazienti(IIdMw paziente, IUser medico, DateTime dataDa, DateTime dataA)
        {
            List<IIdMw> pazienti = new List<IIdMw>();
            var visite = new List<Visita>();
            // A new transcoder is made on each call and shared with GetTransmittedCode through the
            // field, so GetTransmittedCode works only after this method has run.
            _transcoder = new TornerixTranscoder();
            var ppipPrescrAdapter = new PpipPrescrAdapter(_milleDbParams);
            var t1 = Task.Factory.StartNew(() => LoadPpips(paziente, medico, dataDa, dataA, ppipPrescrAdapter));
            Task.WaitAll(t1);
            // A PPIP whose transmitted code is null or empty is dropped, and that includes codes
            // lost to an exception caught in GetTransmittedCode.
            if (GetPpipResults() != null)
                SetPpipResults(GetPpipResults().Where(p => !string.IsNullOrEmpty(this.GetTransmittedCode(p.IdPrestazioneOvisita, medico))).ToList());
            pazienti = pazienti.Distinct().ToList();
            return pazienti;
        }

        public string GetTransmittedCode(string codiceProtocollo, IUser user)
        {
            string result = null;
            try
            {
                // A missing mapping gives null through ?. here. A user that is not an IPdsUser, or
                // a transcoder not yet created, throws into the catch below, so the result is null
                // then too.
                result = _transcoder.GetCodicePPIP(codiceProtocollo, ((IPdsUser)user).CodiceAsl, user.Contratto)?.CodeMW_trasmesso;
            }
            catch (System.Exception e)
            {
                _logger.Error(e.Message, e.InnerException);
            }
            return result;
        }
    }
}
