/*
 * Downloads and validates the service's JSON configuration. Get checks that the given root is an
 * absolute https URI and fetches assets/data/appConfig.json under it. It then deserializes the
 * five opt-in properties, and Json.NET throws if any of them is missing or null because each is
 * Required.Always. Finally the API URI must be absolute https, so every failing step reaches the
 * caller as an exception.
 */
using Frontend.ExtensionMethods;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Frontend
{
    [JsonObject(MemberSerialization.OptIn)]
    public class WebsignConfig
    {
        [JsonProperty(PropertyName = "authorizationServerUrl", Required = Required.Always)]
        public Uri AuthServerUri { get; private set; }
        [JsonProperty(PropertyName = "apiUrl", Required = Required.Always)]
        public Uri ApiUri { get; private set; }
        [JsonProperty(PropertyName = "clientId", Required = Required.Always)]
        public Guid ClientId { get; private set; }
        [JsonProperty(PropertyName = "redirectUri", Required = Required.Always)]
        public Uri RedirectUri { get; private set; }
        [JsonProperty(PropertyName = "webSignApiResourceId", Required = Required.Always)]
        public Guid ApiResourceId { get; private set; }

        public static async Task<WebsignConfig> Get(string rootUriString)
        {
            Uri dataUri = ConvertToRootUri(rootUriString).AppendPath("assets/data/appConfig.json");
            App.Log($"requesting websign config from \"{dataUri}\"");
            string jsonString = await App.GetStringAsync(dataUri);
            App.Log("got websign config" + Environment.NewLine + jsonString);

            // OptIn means only members marked JsonProperty are read, and that attribute also lets
            // Json.NET use the private setters.
            WebsignConfig config = JsonConvert.DeserializeObject<WebsignConfig>(jsonString);
            config.ValidateApiUri();

            return config;
        }

        private static Uri ConvertToRootUri(string uriString)
        {
            App.Log($"uriString: \"{uriString}\"");

            var rootUri = new Uri(uriString, UriKind.Absolute);
            // A root using the http scheme, for example, is rejected here before any request is
            // made.
            if (rootUri.Scheme != "https")
            {
                throw new ArgumentException("rootUri is invalid");
            }

            return rootUri;
        }

        private void ValidateApiUri()
        {
            if (!(ApiUri.IsAbsoluteUri && (ApiUri.Scheme == "https")))
            {
                throw new InvalidOperationException("ApiUri is invalid");
            }
        }
    }
}
