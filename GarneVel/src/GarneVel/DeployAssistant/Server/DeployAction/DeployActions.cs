/*
 * Base for deployment strategies: GetDeploymentType inspects machine state to pick a
 * DeploymentType, CreateDeployAction maps it to a concrete action, and Deploy runs it. Subclasses
 * share the time limits and the service readiness check.
 */
using System;
using Evritra.VantageService.Utilities.Contract.Setup;
using GarneVel.DeployAssistant.Server.Agents;
using GarneVel.DeployAssistant.Utils;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.DeployAssistant.Server.DeployAction
{
    public abstract class DeployActions
    {
        protected static TimeSpan MaxTimeout => TimeSpan.FromMinutes(20);
        protected static TimeSpan MaxWv2RunTimeout => TimeSpan.FromMinutes(2);
        protected static TimeSpan MaxRootCertTimeout => TimeSpan.FromMinutes(2);

        public abstract bool Deploy();

        /// <summary>
        /// Only ManualSetup and AutoUpgrade map to actions; any other value yields null, so callers
        /// must check.
        /// </summary>
        public static DeployActions CreateDeployAction(DeploymentType deploymentType)
        {
            switch (deploymentType)
            {
                case DeploymentType.ManualSetup:
                    return new ManualInstall();
                case DeploymentType.AutoUpgrade:
                    return new AutoUpdate();
                default:
                    return null;
            }
        }

        /// <summary>
        /// A missing root cert or WebView2 runtime forces ManualSetup; AutoUpgrade is chosen only
        /// when both are present and the installer helper answers GetStatus with error code 0 or
        /// its process is running.
        /// </summary>
        public static DeploymentType GetDeploymentType()
        {
            if (!Utils.RootCertDetector.CheckRootCertValid())
            {
                return DeploymentType.ManualSetup;
            }
            if (!WebView2RuntimeDetector.CheckWebView2Runtime())
            {
                return DeploymentType.ManualSetup;
            }

            if (InstallerHelperAgent.IsUpgrading())
            {
                return DeploymentType.AutoUpgrade;
            }

            return DeploymentType.ManualSetup;
        }

        protected bool IsInstallSucceed()
        {
            return ServiceAgent.IsInstallSucceed();
        }
    }
}
