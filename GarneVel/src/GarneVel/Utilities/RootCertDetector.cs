/*
 * Reports whether the local machine's trusted root store holds any certificate whose thumbprint is
 * in a fixed list. A caller can start the check early on a background task through the shared
 * Instance and collect the result once later with GetRootCertCheckResultAsync. If no task is
 * pending, the check runs synchronously instead. Exceptions are logged and reported as false.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace GarneVel.Utilities
{
    public class RootCertDetector
    {
        public static RootCertDetector Instance { get; set; } = new RootCertDetector();

        /// <summary>
        /// Holds the pending background check. It is set by CheckRootCertValidTask and cleared
        /// after its result is awaited, so the next call checks again.
        /// </summary>
        private Task<bool> _rootCertCheckTask;

        /// <summary>
        /// Certificate thumbprints are uppercased before comparison, so entries here must be
        /// uppercase hex.
        /// </summary>
        private static readonly List<string> ValidRootThumbPrints = new List<string> { "0563B8630D62D75ABBC8AB1E4BDFB5A899B24D43", "5FB7EE0633E259DBAD0C4C9AE6D38F1A61C7DC25", "A14B48D943EE0A0E40904F3CE0A4C09193515D3F", "7E04DE896A3E666D00E687D33FFAD93BE83D349E", "DDFB16CD4931C973A2037D3FC83A4D7D775D05E4", "843573112A3B319344E5E4ECABC9F26C7CD54D07", "5EEED86FA37C675230642F55C84DDBF67CD33C80" };
        public static bool CheckRootCertValid()
        {
            LogUtil.Logger.Info("ShellPerformanceLog: CheckRootCert Start");
            bool isValidCert = false;

            try
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 certificate in store.Certificates)
                {

                    // A null thumbprint passes null to Contains, which finds no match.
                    if (ValidRootThumbPrints.Contains(certificate.Thumbprint?.ToUpperInvariant()))
                    {
                        isValidCert = true;
                        break;
                    }
                }

                store.Close();
                LogUtil.Logger.Info($"CheckRootCertValid() Valid: {isValidCert}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while CheckRootCertValid. Message: " + ex.Message);
            }

            LogUtil.Logger.Info("ShellPerformanceLog: CheckRootCert End");

            return isValidCert;
        }

        public void CheckRootCertValidTask()
        {
            // Calling this again replaces the stored task. The earlier task keeps running, but its
            // result is never read.
            _rootCertCheckTask = Task.Run(async () => await CheckRootCertValidAsync());
        }

        public async Task<bool> GetRootCertCheckResultAsync()
        {
            if (_rootCertCheckTask != null)
            {
                // The stored task is awaited once and then cleared, so a second call falls through
                // to the synchronous check.
                bool result = await _rootCertCheckTask;
                _rootCertCheckTask = null;
                return result;
            }

            LogUtil.Logger.Info("GetRootCertCheckResultAsync() call sync method to check root cert");
            return CheckRootCertValid();
        }

        private static async Task<bool> CheckRootCertValidAsync()
        {
            return await Task.Run(() => CheckRootCertValid());
        }
    }
}
