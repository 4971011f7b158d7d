/*
 * Starts an upgrade through the service agent and polls once a second until the install succeeds
 * or time runs out; the last check decides the result.
 */
using System;
using System.Threading;
using GarneVel.DeployAssistant.Server.Agents;
using Evritra.VantageService.Utilities;

namespace GarneVel.DeployAssistant.Server.DeployAction
{
    class SilentUpgrade: DeployActions
    {
        override public bool Deploy()
        {
            try
            {
                var userChoice = ServiceAgent.TriggerUpgrade();
                // A result of 300 returns true without polling.
                if (userChoice == 300)
                {
                    return true;
                }

                // The token cancels after MaxTimeout, which makes WaitOne return true and ends the
                // loop.
                using (var cts = new CancellationTokenSource(MaxTimeout))
                {
                    do
                    {
                        if (IsInstallSucceed())
                            break;
                    } while (!cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)));
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the check below still decides the result.
                LogUtil.Logger.Warn(ex.Message);
            }

            return IsInstallSucceed();
        }
    }
}
