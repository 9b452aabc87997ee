// Stand-in for the regional REST services: an HttpListener on 127.0.0.1 that hands each request to
// the handler (a class implementing IServiceHandler, one file a service) that takes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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

        /// <summary>A one-page PDF with the given lines of text (Helvetica).</summary>
        public static byte[] Pdf(params string[] righe)
        {
            var testo = "BT /F1 12 Tf 50 790 Td 16 TL " + string.Concat(righe.Select(r => "(" + r.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* ")) + "ET";
            var oggetti = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + testo.Length + " >>\nstream\n" + testo + "\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < oggetti.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(oggetti[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(oggetti.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(oggetti.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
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
