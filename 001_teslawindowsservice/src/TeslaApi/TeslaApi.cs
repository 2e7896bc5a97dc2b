/*
 * Thin REST client for the portal API. The constructor picks a base URL from teslaEnvironment
 * unless teslaApiUrl overrides it, and each call builds a fresh RestClient with Json.NET
 * deserializers. SetState PUTs the state and returns the Machine reply, and SetLog POSTs a log
 * under that machine's id. Errors are only traced, so callers get whatever the response's Data
 * holds.
 */
using System;
using System.Net;
using RestSharp;
using System.Configuration;
using System.Diagnostics;

namespace tesla_windows_service.TeslaApi
{
    class TeslaApi
    {
        private string BaseUrl = "";

        public TeslaApi()
        {
            switch(ConfigurationManager.AppSettings["teslaEnvironment"])
            {
                case "production":
                    BaseUrl = "https://power-portal.example/v1";
                    break;
                case "preproduction":
                    BaseUrl = "https://pre.power-portal.example:8448/v1";
                    break;
                case "development":
                    BaseUrl = "https://dev.power-portal.example/v1";
                    break;
                default:
                    break;
            }

            string apiUrl = ConfigurationManager.AppSettings["teslaApiUrl"];
            // A non-empty teslaApiUrl wins over the environment default. With neither, BaseUrl
            // stays empty and new Uri in Execute throws.
            if (!string.IsNullOrEmpty(apiUrl))
            {
                BaseUrl = apiUrl;
            }
        }

        public T Execute<T>(RestRequest request) where T : new()
        {
            var client = new RestClient();
            // Only the two JSON content types are handled, and both go to the Json.NET
            // deserializer.
            client.ClearHandlers();
            client.AddHandler("application/json", new JsonDeserializer());
            client.AddHandler("text/json", new JsonDeserializer());
            client.BaseUrl = new System.Uri(BaseUrl);
            var response = client.Execute<T>(request);

            if (response.ErrorException != null)
            {
                Trace.WriteLine("[TESLA] API - Error! " + response.ErrorMessage);
            }

            // Data is returned even when ErrorException is set; no exception reaches the caller
            // from a failed request.
            return response.Data;
        }

        public Machine SetState(State state)
        {
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/json");
            request.Resource = "machines";
            // JsonDeserializer never reads RootElement, so the whole response body is parsed as a
            // Machine.
            request.RootElement = "State";
            request.AddJsonBody(state);

            return Execute<Machine>(request);
        }

        public void SetLog(Log log, int machine_id)
        {
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            // For example, machine_id 42 gives the resource "machines/42/logs" under BaseUrl.
            request.Resource = "machines/" + machine_id + "/logs";
            request.RootElement = "Log";
            request.AddJsonBody(log);

            Execute<Log>(request);
        }
    }
}
