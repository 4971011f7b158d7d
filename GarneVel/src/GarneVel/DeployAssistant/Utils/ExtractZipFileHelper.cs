/*
 * Unpacks a zip archive with System.IO.Compression, either whole or only the entries whose file
 * names appear in a list. Both methods create the target folder when needed. When the archive is
 * missing, they log and return. Any other failure is logged and not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.DeployAssistant.Utils
{
    internal static class ExtractZipFileHelper
    {
        public static void ExtractZipFile(string zipFilePath, string extractPath)
        {
            try
            {
                if (!File.Exists(zipFilePath))
                {
                    LogUtil.Logger.Error("ExtractZipFile failed, zipFilePath not exist: " + zipFilePath);
                    return;
                }

                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                // ExtractToDirectory does not overwrite, so a file already in extractPath makes it
                // throw; that is logged, and entries written before the throw stay on disk.
                ZipFile.ExtractToDirectory(zipFilePath, extractPath);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"ExtractZipFile failed, ex: {ex}");
            }
        }

        public static void ExtractFilesFromZipFile(string zipFilePath, List<string> fileList, string extractPath)
        {
            try
            {
                if (!File.Exists(zipFilePath))
                {
                    LogUtil.Logger.Error("ExtractFilesFromZipFile failed, zipFilePath not exist: " + zipFilePath);
                    return;
                }

                if (!Directory.Exists(extractPath))
                {
                    Directory.CreateDirectory(extractPath);
                }

                using (var archive = ZipFile.OpenRead(zipFilePath))
                {
                    // Matches on entry.Name, the file name without folders, so entries from any
                    // subfolder are written flat into extractPath. Same-named entries overwrite
                    // each other, and the later one wins.
                    archive.Entries.Where(entry => fileList.Contains(entry.Name)).ToList().ForEach(e =>
                    {
                        e.ExtractToFile(Path.Combine(extractPath, e.Name), true);
                    });
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"ExtractFilesFromZipFile failed, ex: {ex}");
            }
        }
    }
}
