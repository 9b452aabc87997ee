/*
 * Runs a prescription extraction against the Mille store database on top of PpipPrescrExtractor.
 * The constructor resolves connection parameters once, FetchPrescriptions builds an adapter on
 * them and blocks until extraction ends, and CollectResultObjects wraps the extraction outcome in
 * a one-item list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

using System.ComponentModel.DataAnnotations;

using Beans;
using Beans.Interface;

using log4net;
using System.Windows.Forms;
using MilleBridge.Adapter.Interface;
using MilleBridge.Adapter;

namespace PrescriptionReports
{
    class PrescriptionReportProvider : PpipPrescrExtractor
    {
        private Utility.DBConnectionParams DBConnection_0020_MilleStore;
        private ILog logger;

        public PrescriptionReportProvider()
        {
            // Parameters come from the Mille DSN string at construction, so every adapter this
            // instance creates shares them.
            DBConnection_0020_MilleStore = GenericUtils.GetParamsFromMillePs_dsn(
                GenericUtils.MilleDbCnnString());
            logger = LogManager.GetLogger(typeof(PrescriptionReportProvider));
        }

        public override List<Object> CollectResultObjects()
        {
            List<Object> o = new List<Object>();
            o.Add(GetExtractionOutcome());
            return o;
        }

        public override List<IIdMw> FetchPrescriptions(IIdMw Job, IUser user, DateTime startDate, DateTime endDate)
        {
            List<IIdMw> l = new List<IIdMw>();
            IPpipPrescrAdapter<PPIP> adapter = new PpipPrescrAdapter(DBConnection_0020_MilleStore);

            var t1 = Task.Factory.StartNew(() =>
            {
                ExecuteExtraction(Job, user, startDate, endDate, adapter);
            });

            // Waiting makes the call synchronous; a fault in the extraction surfaces here as an
            // AggregateException.
            Task.WaitAll(new[] { t1 });

            GetExtractionOutcome();
            l = l.Distinct().ToList();

            return l;
        }
    }
}
