using System.IO;

namespace GarneVel.DeployAssistant.Utilities
{
    public static class FileHelper
    {
        /// <summary>
        /// Copies a folder with its subfolders, replacing files that are there.
        /// </summary>
        public static void CopyFiles(string sourceFolder, string destFolder)
        {
            Directory.CreateDirectory(destFolder);
            foreach (var file in Directory.GetFiles(sourceFolder))
            {
                File.Copy(file, Path.Combine(destFolder, Path.GetFileName(file)), true);
            }
            foreach (var folder in Directory.GetDirectories(sourceFolder))
            {
                CopyFiles(folder, Path.Combine(destFolder, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// Puts the library upgrade service's files in the upgrade folder.
        /// </summary>
        public static void CopyToUpgrade(string installServicePath, string upgradePath) => CopyFiles(installServicePath, upgradePath);
    }
}
