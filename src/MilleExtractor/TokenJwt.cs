/*
 * Obtains an access token by posting a client-credentials grant, with HTTP Basic credentials, to
 * an endpoint URL read from configuration. The username and password are fixed at construction.
 * Get delegates to CallJwtService, which sends the request synchronously, takes access_token from
 * the JSON reply and writes the rest of the reply to a debug log. Any failure is logged by its
 * message and rethrown, so no token is returned on error.
 */
using DAO.Millewin;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;

namespace MilleExtractor
{
    public class TokenJwt
    {
        /// <summary>
        /// Holds the last token returned by CallJwtService; Get overwrites it on every call.
        /// </summary>
        private String Token { get; set; }

        public String Username { get; }
        public String Password { get; }


        public TokenJwt(String username, String password)
        {
            this.Username = username;
            this.Password = password;
        }


        public String Get()
        {

            // Clearing Token first makes the empty check below always pass, so each call requests
            // a fresh token from the service.
            Token = "";

            if(String.IsNullOrEmpty(Token))
            {
                Token = CallJwtService(Username, Password);
            }
            else if(!Utility.GenericUtils.IsValidJwt(Token))
            {
                Token = "";
                return Get();
            }
            return Token;
        }


        public String CallJwtService(string username, string password)
        {

            String token = String.Empty;
            // This setting is process-wide, so TLS 1.0, 1.1 and 1.2 stay enabled for later
            // connections too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                var url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "RENROVIA_dati_contatto_url_token", "100");
                var handler = new HttpClientHandler();
                var client = new HttpClient(handler);
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);
                // For example, username "a" and password "b" give "a:b", which Base64-encodes to
                // "YTpi".
                var authBytes = Encoding.ASCII.GetBytes(username + ":" + password);

                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));

                httpRequestMessage.Content = new StringContent($"grant_type=client_credentials");
                httpRequestMessage.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // Blocks on the async calls; a non-success status makes EnsureSuccessStatusCode
                // throw into the catch below.
                var getTokenResponse = client.SendAsync(httpRequestMessage).Result;
                getTokenResponse.EnsureSuccessStatusCode();
                string content = getTokenResponse.Content.ReadAsStringAsync().Result;
                var responseObject = JObject.Parse(content);
                // A reply without access_token yields null here.
                token = (string)responseObject["access_token"];
                // The token is removed before logging, so the debug log holds the rest of the
                // reply without it.
                responseObject.Remove("access_token");
                ManagerProxy.getInstance().DebugLogManager.LogResponse(responseObject.ToString(), "RENROVIA", "Token_JWT_full", ".xml", false);
            }
            catch (Exception ex)
            {
                ManagerProxy.getInstance().DebugLogManager.LogResponse(ex.Message, "EVRALIA", "Token_JWT", ".xml", false);
                throw;
            }

            return token;
        }



        /// <summary>
        /// Pads a string with '=' to a length that is a multiple of four; for example, 10
        /// characters leave remainder 2, so two '=' are appended to reach 12.
        /// </summary>
        private string AtoB(String str)
        {
            int padding = str.Length % 4; //Base64 Strings SHOULD be a length divisible by 4
            if (padding > 0)
            {
                str += new string('=', 4 - padding);
            }
            return str;
        }
    }
}
