// Stand-in helper: parameterised queries on the stand-in host database (PostgreSQL, Npgsql).
using System;
using System.Collections.Generic;
using Npgsql;
using Utility;

namespace MilleBridge
{
    internal static class HostDb
    {
        /// <summary>Runs a query; each row comes back as column name → value (DBNull as null).</summary>
        public static List<Dictionary<string, object>> Query(DBConnectionParams p, string sql, params (string name, object value)[] parameters) =>
            Run(p, sql, parameters, cmd =>
            {
                var rows = new List<Dictionary<string, object>>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(row);
                    }
                return rows;
            });

        public static int Execute(DBConnectionParams p, string sql, params (string name, object value)[] parameters) =>
            Run(p, sql, parameters, cmd => cmd.ExecuteNonQuery());

        private static T Run<T>(DBConnectionParams p, string sql, (string name, object value)[] parameters, Func<NpgsqlCommand, T> run)
        {
            using (var conn = new NpgsqlConnection(p.ConnectionString()))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    foreach (var (name, value) in parameters)
                        cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                    return run(cmd);
                }
            }
        }

        public static string Text(this Dictionary<string, object> row, string column) =>
            row.TryGetValue(column, out var v) && v != null ? Convert.ToString(v) : null;
    }
}
