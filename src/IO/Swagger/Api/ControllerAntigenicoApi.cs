/*
 * Posts one input object as JSON to "/antigenici" and turns the reply into an AntigeniciOutput.
 * All four public send methods end in SendAntigeniciUsingPOSTAsyncWithHttpInfo. The synchronous
 * ones block on it, and the ones without "WithHttpInfo" keep only Data. Configuration supplies the
 * base path, timeout, user agent, default headers and bearer token. ExceptionFactory decides which
 * responses turn into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using IO.Swagger.Client;
using IO.Swagger.Model;

namespace IO.Swagger.Api
{
    /// <summary>
    /// Represents a collection of functions to interact with the API endpoints
    /// </summary>
    public partial class ControllerAntigenicoApi : IControllerAntigenicoApi
    {
        public ControllerAntigenicoApi(Configuration configuration = null)
        {
            this.Configuration = configuration ?? Configuration.Default;
            // The default factory returns an exception when the status is 400 or more, or when the
            // transfer did not complete, and otherwise returns null. Its message falls back to
            // ErrorMessage when there is no Content.
            ExceptionFactory = (methodName, response) =>
                (int)response.StatusCode >= 400 || response.ResponseStatus != ResponseStatus.Completed
                    ? new Exception($"Error calling {methodName}: {(int)response.StatusCode} {response.Content ?? response.ErrorMessage}")
                    : null;
        }

        public Configuration Configuration { get; set; }

        public ExceptionFactory ExceptionFactory { get; set; }

        public String GetBasePath()
        {
            return this.Configuration.BasePath;
        }

        /// <summary>
        /// Invia un test antigenico. Restituisce il protocollo assegnato.
        /// </summary>
        public AntigeniciOutput SendAntigeniciUsingPOST(AntigeniciInput input)
        {
            return SendAntigeniciUsingPOSTWithHttpInfo(input).Data;
        }

        public ApiResponse<AntigeniciOutput> SendAntigeniciUsingPOSTWithHttpInfo(AntigeniciInput input)
        {
            // Blocks until the async call finishes; the ConfigureAwait(false) below is what lets
            // this wait return.
            return SendAntigeniciUsingPOSTAsyncWithHttpInfo(input).GetAwaiter().GetResult();
        }

        public async Task<AntigeniciOutput> SendAntigeniciUsingPOSTAsync(AntigeniciInput input)
        {
            return (await SendAntigeniciUsingPOSTAsyncWithHttpInfo(input)).Data;
        }

        public async Task<ApiResponse<AntigeniciOutput>> SendAntigeniciUsingPOSTAsyncWithHttpInfo(AntigeniciInput input)
        {
            // verify the required parameter 'input' is set
            if (input == null)
                throw new ArgumentNullException(nameof(input), "Missing required parameter 'input' when calling ControllerAntigenicoApi->SendAntigeniciUsingPOST");

            // A new client is built for each call, and Configuration.Timeout is read as
            // milliseconds.
            var client = new RestClient(new RestClientOptions(GetBasePath()) { Timeout = TimeSpan.FromMilliseconds(Configuration.Timeout), UserAgent = Configuration.UserAgent });
            var request = new RestRequest("/antigenici", Method.Post);
            // Content-Type is skipped here because AddStringBody below sets it to
            // application/json.
            foreach (var header in Configuration.DefaultHeader.Where(h => h.Key != "Content-Type"))
                request.AddHeader(header.Key, header.Value);
            // An empty or null token sends no Authorization header.
            if (!String.IsNullOrEmpty(Configuration.AccessToken))
                request.AddHeader("Authorization", "Bearer " + Configuration.AccessToken);
            request.AddStringBody(JsonConvert.SerializeObject(input), "application/json");

            // Not back on the caller's (UI) thread: the synchronous call waits on it.
            RestResponse response = await client.ExecuteAsync(request).ConfigureAwait(false);

            // ExceptionFactory is settable and may be null, in which case no response throws and
            // error bodies are still deserialized.
            Exception exception = ExceptionFactory?.Invoke("SendAntigeniciUsingPOST", response);
            if (exception != null) throw exception;

            // Header values are turned into strings, and a missing header list becomes an empty
            // dictionary.
            return new ApiResponse<AntigeniciOutput>((int)response.StatusCode,
                response.Headers?.ToDictionary(h => h.Name, h => h.Value?.ToString()) ?? new Dictionary<string, string>(),
                JsonConvert.DeserializeObject<AntigeniciOutput>(response.Content));
        }
    }
}
