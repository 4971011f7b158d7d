using System;
using System.IO;

namespace Evritra.VantageService.Utilities
{
    public static class VantageConfigUtil
    {
        /// <summary>
        /// The folder that holds the logs and working files of the Vantage programs.
        /// </summary>
        public static string ConfigurationRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Vantage");
    }
}
