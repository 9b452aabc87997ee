// Stand-in for the host program's Utility library: connection settings of the host database,
// read from the stand-in's settings file.
using System;
using System.IO;

namespace Utility
{
    /// <summary>Where the host database is.</summary>
    public partial class DBConnectionParams
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public string ConnectionString()
        {
            return $"Host={Host};Port={Port};Database={Database};Username={User};Password={Password}";
        }
    }

    public static partial class GenericUtils
    {
        /// <summary>The host's DSN: the value "dsn" of the stand-in's settings file.</summary>
        public static string MilleDbCnnString()
        {
            return HostSettings.Get("dsn");
        }

        /// <summary>Reads a DSN of the form host=..;port=..;dbname=..;user=..;password=...</summary>
        public static DBConnectionParams GetParamsFromMillePs_dsn(string dsn)
        {
            var p = new DBConnectionParams { Host = "127.0.0.1", Port = 5432 };
            foreach (var part in (dsn ?? "").Split(';', ' '))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant(), value = part.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "host": p.Host = value; break;
                    case "port": p.Port = int.Parse(value); break;
                    case "dbname": case "database": p.Database = value; break;
                    case "user": case "username": p.User = value; break;
                    case "password": p.Password = value; break;
                }
            }
            return p;
        }
    }

    public static partial class GenericUtils
    {
        /// <summary>The folder of the host's attached documents: setting "dir_immagini".</summary>
        public static string GetDirImmagini() => HostSettings.Get("dir_immagini") ?? System.IO.Path.GetTempPath();

        /// <summary>True for a JWT (three parts) whose "exp" is still ahead.</summary>
        public static bool IsValidJwt(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3) return false;
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var json = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                var exp = json.Value<long?>("exp");
                return exp == null || DateTimeOffset.FromUnixTimeSeconds(exp.Value) > DateTimeOffset.UtcNow;
            }
            catch (Exception) { return false; }
        }
    }

    public static partial class StringUtils
    {
        /// <summary>Each character as two hex digits: "AB" gives "4142".</summary>
        public static string StringToHex(this string text)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in text ?? "") sb.Append(((int)c).ToString("X2"));
            return sb.ToString();
        }

        /// <summary>Two hex digits become one character: "4142" gives "AB".</summary>
        public static string HexToString(this string hex)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i + 1 < (hex ?? "").Length; i += 2) sb.Append((char)Convert.ToInt32(hex.Substring(i, 2), 16));
            return sb.ToString();
        }
    }

    /// <summary>
    /// The stand-in's settings file: lines "key=value" (or "section:key=value"), '#' starts a
    /// comment. Its path is MILLE_SETTINGS, else host.settings beside the program.
    /// </summary>
    public static partial class HostSettings
    {
        public static string FilePath =>
            Environment.GetEnvironmentVariable("MILLE_SETTINGS")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.settings");

        public static string Get(string key)
        {
            if (!File.Exists(FilePath)) return null;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var l = line.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                int eq = l.IndexOf('=');
                if (eq > 0 && l.Substring(0, eq).Trim() == key) return l.Substring(eq + 1).Trim();
            }
            return null;
        }
    }
}
