/*
 * Sends the agent's version to the gateway query MD_AGENT_CHECK_VERSION and stores the returned
 * RESULT value in updateUrl.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FssAgent
{
    public class VersionChecker
    {
        public const string version = "1.0.1";
        // Server check
        public string updateUrl = "";
        public async Task Check()
        {
            var param = new JsonObject();
            param["VERSION_NOM"] = version;
            var res = await Program.gwApi.Query("MD_AGENT_CHECK_VERSION", param);

            updateUrl = (string)(res["RESULT"] as JsonValue);
        }
    }
}
