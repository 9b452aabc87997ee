// Stand-in for the regional REST services: an HttpListener on 127.0.0.1 that hands each request to
// the handler (a class implementing IServiceHandler, one file a service) that takes it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace RegionalServices
{
    /// <summary>One regional service: says which requests are its own and answers them.</summary>
    public interface IServiceHandler
    {
        bool Handles(string method, string path);
        void Handle(Exchange exchange);
    }

    /// <summary>The tokens a service gave out; each stays valid for its lifetime (none: for good).</summary>
    public sealed class TokenStore
    {
        private readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly TimeSpan? life;

        public TokenStore(TimeSpan? life = null) { this.life = life; }

        public string Issue()
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = life == null ? DateTime.MaxValue : DateTime.UtcNow + life.Value;
            return token;
        }

        public bool IsValid(string token) => token != null && tokens.TryGetValue(token, out DateTime until) && until > DateTime.UtcNow;

        /// <summary>
        /// The OAuth2 client-credentials grant of a form body: a token for the client id and secret of
        /// the settings given, 401 invalid_client otherwise.
        /// </summary>
        public void AnswerClientCredentials(Exchange x, string clientIdSetting, string secretSetting)
        {
            var form = x.Form();
            form.TryGetValue("grant_type", out string grant);
            form.TryGetValue("client_id", out string id);
            form.TryGetValue("client_secret", out string secret);
            if (grant != "client_credentials" || id == null || id != Utility.HostSettings.Get(clientIdSetting) || secret != Utility.HostSettings.Get(secretSetting))
                x.Json(401, new { error = "invalid_client" });
            else
                x.Json(200, new { access_token = Issue(), token_type = "Bearer", expires_in = 300 });
        }
    }

    /// <summary>A request with its whole body, and the ways to answer it.</summary>
    public sealed class Exchange
    {
        public Exchange(HttpListenerContext context)
        {
            Context = context;
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                Body = reader.ReadToEnd();
        }

        public HttpListenerContext Context { get; }
        public string Method => Context.Request.HttpMethod;
        public string Path => Context.Request.Url.AbsolutePath;
        public string Body { get; }
        public string Header(string name) => Context.Request.Headers[name];
        public string Query(string name) => Context.Request.QueryString[name];

        /// <summary>The body read as a form (application/x-www-form-urlencoded).</summary>
        public Dictionary<string, string> Form()
        {
            // Not System.Web's HttpUtility: on Mono, loading System.Web replaces the configuration system,
            // and the App.config's DbProviderFactories (Npgsql) are lost for the rest of the process.
            return (Body ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .GroupBy(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')))
                .ToDictionary(g => g.Key, g => g.First().Length > 1 ? Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')) : "");
        }

        /// <summary>The bearer token of the Authorization header, or null.</summary>
        public string BearerToken()
        {
            var auth = Header("Authorization") ?? "";
            return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
        }

        /// <summary>True when X-Signature-Payload is the RSA-SHA256 (PKCS#1) signature of the exact body with the certificate's key.</summary>
        public bool SignedWith(string certificatePath)
        {
            byte[] firma;
            try { firma = Convert.FromBase64String(Header("X-Signature-Payload") ?? ""); }
            catch (FormatException) { return false; }
            if (firma.Length == 0) return false;
            using (var rsa = new X509Certificate2(certificatePath).GetRSAPublicKey())
                return rsa.VerifyData(Encoding.UTF8.GetBytes(Body), firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public void Json(int status, object value) => Text(status, value is string s ? s : JsonConvert.SerializeObject(value), "application/json");

        public void Text(int status, string text, string contentType = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            Context.Response.StatusCode = status;
            Context.Response.ContentType = contentType + "; charset=utf-8";
            Context.Response.ContentLength64 = bytes.Length;
            Context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            Context.Response.OutputStream.Close();
        }
    }

    public static class Server
    {
        private static HttpListener listener;
        private static List<IServiceHandler> handlers;

        /// <summary>The port of the settings file's "services_port" (8786 when it has none).</summary>
        public static int ConfiguredPort => int.TryParse(Utility.HostSettings.Get("services_port"), out int port) ? port : 8786;

        /// <summary>Starts listening on 127.0.0.1 (once); requests are served on a background thread.</summary>
        public static void Start(int port)
        {
            lock (typeof(Server))
            {
                if (listener != null) return;
                handlers = typeof(Server).Assembly.GetTypes()
                    .Where(t => typeof(IServiceHandler).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                    .Select(t => (IServiceHandler)Activator.CreateInstance(t)).ToList();
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                new Thread(Serve) { IsBackground = true, Name = "RegionalServices" }.Start();
            }
        }

        private static void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Dispatch(context));
            }
        }

        private static void Dispatch(HttpListenerContext context)
        {
            Exchange exchange = null;
            try
            {
                exchange = new Exchange(context);
                var handler = handlers.FirstOrDefault(h => h.Handles(exchange.Method, exchange.Path));
                if (handler == null)
                    exchange.Json(404, new { error = "not found", path = exchange.Path });
                else
                    handler.Handle(exchange);
            }
            catch (Exception ex)
            {
                try { exchange?.Json(500, new { error = ex.Message }); } catch (Exception) { }
            }
        }
    }

    static class Program
    {
        /// <summary>Runs the stand-in services until the process is stopped: RegionalServices.exe [port].</summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : Server.ConfiguredPort;
            Server.Start(port);
            Console.WriteLine($"regional services stand-in on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
