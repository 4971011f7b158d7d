/*
 * Checks whether the machine's trusted root store holds any certificate whose thumbprint is in a
 * fixed list. The check can run synchronously, or start in the background with
 * CheckRootCertValidTask. The background result is collected later through
 * GetRootCertCheckResultAsync, which runs a synchronous check when nothing was started.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.DeployAssistant.Utils
{
    public class RootCertDetector
    {
        /// <summary>
        /// Has a public setter, and the pending task lives on the instance, so replacing Instance
        /// drops any pending result.
        /// </summary>
        public static RootCertDetector Instance { get; set; } = new RootCertDetector();

        private static readonly List<string> ValidRootThumbPrints = new List<string>()
        {
            "0563B8630D62D75ABBC8AB1E4BDFB5A899B24D43", //Microsoft code signing
            "5FB7EE0633E259DBAD0C4C9AE6D38F1A61C7DC25",  //Comodo code signing
            "A14B48D943EE0A0E40904F3CE0A4C09193515D3F", //Comodo RSA certificate
            "7E04DE896A3E666D00E687D33FFAD93BE83D349E",  //USERTrust
            "DDFB16CD4931C973A2037D3FC83A4D7D775D05E4",//Digi cert
            "843573112A3B319344E5E4ECABC9F26C7CD54D07",
            "5EEED86FA37C675230642F55C84DDBF67CD33C80" //Hotfix
        };

        private Task<bool> _rootCertCheckTask;

        public static bool CheckRootCertValid()
        {
            Logger.Info("ShellPerformanceLog: CheckRootCert Start");
            var valid = false;

            try
            {
                var x509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

                x509Store.Open(OpenFlags.ReadOnly);
                var x509CertEnumerator = x509Store.Certificates.GetEnumerator();

                while (x509CertEnumerator.MoveNext())
                {
                    var xcert = x509CertEnumerator.Current;

                    // Thumbprints are upper-cased to match the list. A certificate without a
                    // thumbprint yields null, which Contains does not find.
                    if (ValidRootThumbPrints.Contains(xcert.Thumbprint?.ToUpperInvariant()))
                    {
                        valid = true;
                        break;
                    }
                }

                x509Store.Close();

                Logger.Info($"CheckRootCertValid() Valid: {valid}");
            }
            catch (Exception ex)
            {
                // An error leaves valid as it was: false unless a match had already been found.
                Logger.Error("Exception while CheckRootCertValid. Message: " + ex.Message);
            }

            Logger.Info("ShellPerformanceLog: CheckRootCert End");
            return valid;
        }

        public void CheckRootCertValidTask()
        {
            _rootCertCheckTask = Task.Run(async () => await CheckRootCertValidAsync());
        }

        public async Task<bool> GetRootCertCheckResultAsync()
        {
            if (_rootCertCheckTask != null)
            {
                bool ret = await _rootCertCheckTask;
                // The task is cleared after one read, so a second call runs a new synchronous
                // check.
                _rootCertCheckTask = null;
                return ret;
            }

            Logger.Info("GetRootCertCheckResultAsync() call sync method to check root cert");
            return CheckRootCertValid();
        }

        private static async Task<bool> CheckRootCertValidAsync()
        {
            return await Task.Run(() => CheckRootCertValid());
        }
    }
}
