/*
 * RestSharp deserializer that parses each response body with Json.NET into the requested type.
 */
using RestSharp;
using RestSharp.Deserializers;
using Newtonsoft.Json;

namespace tesla_windows_service.TeslaApi
{
    class JsonDeserializer : IDeserializer
    {
        /// <summary>
        /// Required by IDeserializer; Deserialize reads none of these three properties.
        /// </summary>
        public string DateFormat { get; set; }
        public string Namespace { get; set; }
        public string RootElement { get; set; }

        T IDeserializer.Deserialize<T>(IRestResponse response)
        {
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
