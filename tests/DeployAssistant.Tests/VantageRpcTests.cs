/*
 * Runs an RpcServer on a fresh endpoint stored in the endpoint local setting and checks that
 * MakeRpcRequest returns the decoded payload, or null when the response carries an error code. The
 * handler echoes contract/command as Msg and sets ErrorCode 5 for the fail command.
 */
using System;
using DeployAssistant;
using Evritra.VantageService.Utilities.Contract;
using Windows.Storage;
using Xunit;

namespace DeployAssistant.Tests
{
    public class VantageRpcTests
    {
        public VantageRpcTests() => AppEnvironment.Ensure();

        [Fact]
        public void PayloadIsDecodedAndAnErrorGivesNull()
        {
            var endpoint = "DeployAssistant.Tests." + Guid.NewGuid();
            ApplicationData.Current.LocalSettings.Values["endpoint"] = endpoint;
            var peer = new RpcServer(endpoint);
            Assert.True(peer.Start((string request, out string response, uint pid) =>
            {
                var req = Request.FromJson(request);
                response = new Response
                {
                    ErrorCode = req.Command == "fail" ? 5 : 0,
                    Payload = "{\"Msg\":\"" + req.Contract + "/" + req.Command + "\"}"
                }.ToJson();
                return true;
            }));
            try
            {
                var ok = VantageRpcRequest.MakeRpcRequest<UpdateResponse>(new RpcRequest { contract = "UwpDirect", command = "StartCalenderService" });
                Assert.Equal("UwpDirect/StartCalenderService", ok.Msg);
                Assert.Null(VantageRpcRequest.MakeRpcRequest<UpdateResponse>(new RpcRequest { contract = "UwpDirect", command = "fail" }));
            }
            finally
            {
                // Stops the server and removes the setting even when an assertion fails.
                peer.Stop();
                ApplicationData.Current.LocalSettings.Values.Remove("endpoint");
            }
        }
    }
}
