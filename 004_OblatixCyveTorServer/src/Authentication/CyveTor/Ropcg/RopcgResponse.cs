/*
 * JSON body of the token endpoint. Null properties are left out of the output, so a failure
 * serializes as just {"error":"invalid_grant"} and a success as just {"token":"..."}.
 */
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgResponse
    {
        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }

        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; set; }

        [JsonProperty("error_description", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorDescription { get; set; }
    }
}
