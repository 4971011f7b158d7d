/*
 * Registers one add-in's catalog file in the system catalog store once the file passes the trust
 * check. The stored catalog is named after the add-in's folder, so same-named catalogs from
 * different add-ins get different store names. Failures are logged and never thrown.
 */
using System;
using System.IO;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.DeployAssistant.Utils
{
    internal class AddinCatalogHelper
    {
        public static void InstallAddinCatalog(FileInfo fileInfo)
        {
            try
            {
                if (!FileTrustValidator.IsAssemblyTrusted(fileInfo.FullName, null))
                {
                    LogUtil.Logger.Warn("File " + fileInfo.FullName + " is not trusted, cancel install catalog");
                    return;
                }

                var catStoreName = CreateAddinCatStoreName(fileInfo);

                LogUtil.Logger.Trace(CatalogFileUtil.AddCatalog(fileInfo.FullName, catStoreName)
                    ? "Add " + catStoreName + " catalog file success!"
                    : "Add " + catStoreName + " catalog file failed!");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("First install " + fileInfo.Name + " cat file error" + e.Message);
            }
        }

        private static string CreateAddinCatStoreName(FileInfo fileInfo)
        {
            var addinDirectoryName = fileInfo.Directory?.Name;
            // For example Addins\Foo\XAddin.cat becomes XAddin_Foo.cat; a null directory gives
            // XAddin_.cat.
            return fileInfo.Name.Replace(".cat", "_" + addinDirectoryName + ".cat");
        }
    }
}
