/*
 * Fetches data through a PpipPrescrAdapter built from connection parameters parsed from the Mille
 * database connection string. LoadData runs the inherited GetPpip on a background task and blocks
 * until it finishes. GetData then returns the inherited Ppip value as the only element of a list,
 * so it should be read after LoadData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beans;
using Beans.Interface;
using MilleBridge.Adapter.Interface;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor.Plugin.Edotto;
using Utility;
using log4net;
using System.Security.Permissions;
using System.Windows.Forms;

namespace MilleExtractor.DataExtractors
{
    class EdottoExtractor : MillewinExtractor
    {
        private Utility.DBConnectionParams _connectionParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());

        private log4net.ILog Logger = LogManager.GetLogger(typeof(EdottoExtractor));

        public override List<object> GetData()
        {

            return new List<object>() {Ppip};
        }



        // Implementation standard  Extractor interface

        public override List<IIdMw> LoadData(IIdMw patientId, IUser Practitioner, DateTime dataInizio, DateTime dataFine)
        {
            List<IIdMw> returnIdMws = new List<IIdMw>();

            List<Visita> visite = new List<Visita>();


            IPpipPrescrAdapter<PPIP> ppipAdapter = new PpipPrescrAdapter(_connectionParams);

            // WaitAll makes the call synchronous, and an exception thrown inside GetPpip comes
            // back out here wrapped in an AggregateException.
            Task ppipTask = Task.Factory.StartNew(() => GetPpip(patientId, Practitioner, dataInizio, dataFine, ppipAdapter));

            Task.WaitAll(ppipTask);


             var extractedPatient = Ppip;

            returnIdMws = returnIdMws.Distinct().ToList();


            return returnIdMws; 
        }
    }
}
