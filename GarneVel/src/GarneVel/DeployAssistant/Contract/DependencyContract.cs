/*
 * Names the RPC contract and command strings and the JSON shape of the readiness reply, which the
 * service agent deserializes to read the ready flag and the installed service version.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.DeployAssistant.Contract
{
    public static class DependencyContract
    {
        public const string Contract = "Dependency";
        public const string IsReady = "Is-Ready";

        public class DependencyIsReadyResponse : Serialization<DependencyIsReadyResponse>
        {
            [JsonProperty("isReady")]
            public bool IsReady { get; set; }

            [JsonProperty("installedSvcVersion")]
            public string InstalledSvcVersion { get; set; }
        }
    }
}
