/*
 * Reads the installed WebView2 runtime version and reports whether it is at least 122.0.2365.46. A
 * missing runtime or any exception yields null and therefore false.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities;
using System;
using Microsoft.Web.WebView2.Core;

namespace GarneVel.Utilities
{
    public class WebView2RuntimeDetector
    {

        public static bool CheckWebView2Runtime()
        {
            string version = GetWebView2RuntimeVersion();
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            // A negative comparison means the installed version is older. For example,
            // 121.0.2277.128 gives false and exactly 122.0.2365.46 gives true.
            return CoreWebView2Environment.CompareBrowserVersions(version, "122.0.2365.46") >= 0;
        }

        public static string GetWebView2RuntimeVersion()
        {
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while GetWebView2RuntimeVersion. ErrMsg: " + ex.Message);
                return null;
            }
        }
    }
}
