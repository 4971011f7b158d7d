/*
 * Reports whether an installed WebView2 runtime meets the minimum version 122.0.2365.46. The
 * version comes from the pv value under the runtime's client key, machine-wide first and then per
 * user. An empty value, an unparsable value or a lower version all count as no usable runtime.
 */
using System;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GarneVel.DeployAssistant.Utils
{
    public class WebView2RuntimeDetector
    {
        // WebView2 Runtime key path - https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/distribution#detect-if-a-webview2-runtime-is-already-installed
        private const string Webview2RuntimeKeyPath =
            "Software\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public static bool CheckWebView2Runtime()
        {
            var version = GetWebView2RuntimeVersion();

            if (string.IsNullOrEmpty(version))
            {
                Logger.Info("CheckWebView2Runtime: no available WV2 runtime");
                return false;
            }

            if (!Version.TryParse(version, out var ver))
            {
                return false;

            }
            
            Logger.Info($"CheckWebView2Runtime: {ver}");
            return ver >= new Version("122.0.2365.46");
        }


        public static string GetWebView2RuntimeVersion()
        {
            try
            {
                var registry = new RegistryHelper();
                var version = registry.QueryValue("HKEY_LOCAL_MACHINE\\" + Webview2RuntimeKeyPath, "pv", false);

                if (!string.IsNullOrEmpty(version))
                {
                    return version;
                }

                version = registry.QueryValue("HKEY_CURRENT_USER\\" + Webview2RuntimeKeyPath, "pv", false);

                if (!string.IsNullOrEmpty(version))
                {
                    return version;
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Exception while GetWebView2RuntimeVersion. ErrMsg: {ex.Message}");
            }

            // Empty when neither hive has a value or the read threw; CheckWebView2Runtime tests
            // this with IsNullOrEmpty.
            return string.Empty;
        }
    }
}
