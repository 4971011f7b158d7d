/*
 * Deploys through the installer helper. It first reports 50 percent through DeployCommandHandler,
 * so any waiting GetResult caller sees it. It then starts the install, blocks until the helper
 * exits, and returns the base class's success check.
 */
using GarneVel.DeployAssistant.Server.Agents;
using Evritra.VantageService.Utilities.Contract.Setup;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ProgressReport = Evritra.VantageService.Utilities.Contract.Setup.ProgressReport;

namespace GarneVel.DeployAssistant.Server.DeployAction
{
    class AutoUpdate : DeployActions
    {
        public override bool Deploy()
        {
            DeployCommandHandler.ReportProgress(new ProgressReport
            {
                Percentage = 50,
                StepName = "Triggering AutoUpdate"
            }.ToJson(), null);

            InstallerHelperAgent.TriggerInstall();
            InstallerHelperAgent.WaitExit();
            
            return IsInstallSucceed();
        }
    }
}
