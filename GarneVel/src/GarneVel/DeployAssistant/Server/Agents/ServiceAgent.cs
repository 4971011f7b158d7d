using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using GarneVel.DeployAssistant.Contract;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System;

namespace GarneVel.DeployAssistant.Server.Agents
{
    // This is a class that delegate building and sending request to communicate with VantageService for
    // request relate to VantageService installing
    internal static class ServiceAgent
    {
        /// <summary>
        /// The GUID identifies the service's RPC endpoint and must match what the service listens
        /// on.
        /// </summary>
        private static readonly RpcClient RpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        // method to check the payload of the response to determine if such event is successful
        public static bool IsInstallSucceed()
        {
            try
            {
                var requestJson = new Request
                {
                    Contract = DependencyContract.Contract,
                    Command = DependencyContract.IsReady,
                }.ToJson();

                var isReady = DependencyContract.DependencyIsReadyResponse.FromJson(Response.FromJson(RpcClient.MakeRequest(requestJson)).Payload);
                if (!isReady.IsReady)
                {
                    LogUtil.Logger.Info("IsInstallSucceed: IsReady: false");
                    return false;
                }

                if (new Version(isReady.InstalledSvcVersion) < new Version("3.13.43.0"))
                {
                    LogUtil.Logger.Info($"IsInstallSucceed: service version {isReady.InstalledSvcVersion} < 3.13.43.0");
                    return false;
                }
                LogUtil.Logger.Info("IsInstallSucceed: IsReady: true");
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while IsInstallSucceed, ErrMsg: {e.Message}");
                return false;
            }
        }
    }
}
