/*
 * Checks MillewinExtractor.ReadAll, which maps the rows of a DbDataReader onto objects of a given
 * type. It runs a real query on the database named by the settings. QueueRow is the target: its
 * properties match the columns only when case is ignored, and q_status reaches Stato only through
 * the rename map.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MilleExtractor.DataExtractors;
using Utility;
using Xunit;

namespace MilleExtractor.Tests
{
    public class MillewinExtractorTests
    {
        public class QueueRow
        {
            public string Q_userid { get; set; }
            public DateTime Date_ins { get; set; }
            public string Stato { get; set; }
            /// <summary>
            /// Nullable, so the SQL NULL column can map to null.
            /// </summary>
            public int? Vuoto { get; set; }
        }

        [Fact]
        public void ReadAll_maps_the_rows_of_a_query_by_column_name_ignoring_case_and_renames_columns()
        {
            var p = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            using (DbConnection conn = MillewinExtractor.CreateConnection(p.ConnectionString()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The uppercase alias tests case-insensitive matching, and senza_proprieta has
                    // no property, so ReadAll must skip it. Ordering by date_ins makes rows[0] the
                    // oldest.
                    cmd.CommandText = "SELECT q_userid AS \"Q_USERID\", date_ins, q_status, NULL::int AS vuoto, 'x' AS senza_proprieta FROM app_queue_c WHERE q_userid = 'DR01' ORDER BY date_ins";
                    using (var reader = cmd.ExecuteReader())
                    {
                        List<QueueRow> rows = MillewinExtractor.ReadAll<QueueRow>(reader, new Dictionary<string, string> { { "q_status", "Stato" } });

                        Assert.Equal(4, rows.Count);
                        Assert.All(rows, r => Assert.Equal("DR01", r.Q_userid));
                        Assert.All(rows, r => Assert.Null(r.Vuoto));
                        Assert.Equal(DateTime.Today.AddDays(-40), rows[0].Date_ins);
                        Assert.Equal("S", rows[0].Stato);
                    }
                }
            }
        }
    }
}
