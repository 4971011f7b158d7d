/*
 * Deploys a discovery component. It takes the installation path from BaiyingInstallationHelper,
 * clears any earlier copy under the common application data folder, unpacks the discovery archive
 * there and copies two font files from a shared-assets archive into its fonts folder. Unless a
 * hypothesis flag read from ServiceAgent says to hide it, it then creates an all-users Start Menu
 * shortcut. DeployDiscovery runs these steps in one try block, so the first exception is logged
 * and every later step is skipped. CreateShortcut relies on extraction having already put the icon
 * into DiscoveryFolder.
 */
using IWshRuntimeLibrary;
using GarneVel.DeployAssistant.Server.Agents;
using GarneVel.DeployAssistant.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GarneVel.DeployAssistant.Server
{
    internal class DiscoveryInstaller
    {
        private static readonly string ExtractPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "baiying");

        /// <summary>
        /// The folder the discovery archive is expected to unpack into beneath ExtractPath.
        /// DeployDiscovery deletes it before extracting, and CreateShortcut reads its icon and
        /// working directory from it.
        /// </summary>
        private static readonly string DiscoveryFolder = Path.Combine(ExtractPath, "smb-discovery");

        public static void DeployDiscovery()
        {
            try
            {
                LogUtil.Logger.Info("Start to extract discovery files.");

                var baiyingPath = BaiyingInstallationHelper.BaiyingInstallationPath;
                LogUtil.Logger.Info("Baiying installation path: " + baiyingPath);

                // An invalid path only logs and returns, so nothing is extracted and no shortcut
                // is made, and the caller gets no signal.
                if (string.IsNullOrEmpty(baiyingPath) || !Directory.Exists(baiyingPath))
                {
                    LogUtil.Logger.Error("Baiying installation path is invalid.");
                    return;
                }

                // Extract discovery.zip
                var zipPath = Path.Combine(baiyingPath, "offline", "smb-discovery.zip");

                // The recursive delete keeps files from an earlier deployment from mixing with the
                // new archive's contents.
                if (Directory.Exists(DiscoveryFolder))
                {
                    LogUtil.Logger.Info("smb-discovery folder already exists, delete it first.");
                    Directory.Delete(DiscoveryFolder, true);
                    LogUtil.Logger.Info("smb-discovery folder deleted.");
                }

                LogUtil.Logger.Info($"Extracting {zipPath} to {ExtractPath}");
                ExtractZipFileHelper.ExtractZipFile(zipPath, ExtractPath);
                LogUtil.Logger.Info("smb-discovery.zip extracted successfully.");

                // Extract selected asset files from smb-sharedassets.zip
                LogUtil.Logger.Info("Start to extract shared assets.");

                var assetsZipPath = Path.Combine(baiyingPath, "offline", "smb-sharedassets.zip");
                var fileNames = new List<string> { "SourceHanSansCN-Bold.otf", "SourceHanSansCN-Regular.otf" };

                // The fonts go inside the folder that was just extracted, so this step must follow
                // the first extraction.
                var targetDir = Path.Combine(DiscoveryFolder, @"assets\fonts");

                LogUtil.Logger.Info($"Extracting {string.Join(",", fileNames)} from {assetsZipPath} to {targetDir}");
                ExtractZipFileHelper.ExtractFilesFromZipFile(assetsZipPath, fileNames, targetDir);
                // Once the fonts are in place, IsHideDiscovery decides whether a shortcut is made.
                // A true result, including its timeout and error fallback, ends deployment with
                // files extracted but no shortcut.
                LogUtil.Logger.Info("Shared assets extracted successfully.");

                // HideDiscovery Hypothesis Check
                if (IsHideDiscovery())
                {
                    /* Exit directly when HideDiscovery is enabled */
                    return;
                }

                // Create shortcut
                CreateShortcut();
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception is not rethrown.
                LogUtil.Logger.Error("ExtractDiscoveryFiles failed, error: " + ex.Message);
            }
        }
        /// <summary>
        /// Polls ServiceAgent for the hypothesis. A failed query waits 2 seconds and retries. A
        /// successful query with an empty value means show, so it returns false. Otherwise the
        /// result is true only if bool.TryParse accepts the value as true, which it does
        /// case-insensitively, so "TRUE" gives true and "yes" gives false. If time runs out or an
        /// exception occurs, it returns true, so no shortcut is created.
        /// </summary>
        private static bool IsHideDiscovery()
        {
            int i = 0;
            int timeoutMs = 30000; // 总超时 30 秒
            DateTime start = DateTime.Now;
            try
            {
                // Elapsed time is checked before each attempt. With 2-second sleeps, that allows
                // about 15 attempts in 30 seconds, and fewer if each query is slow.
                while ((DateTime.Now - start) < TimeSpan.FromMilliseconds(timeoutMs))
                {
                    if (!ServiceAgent.GetHypothesisValue("ITDM_HideDiscovery", out var hideDiscoveryValue))
                    {
                        i++;
                        LogUtil.Logger.Info($"GetHypothesisValue failed, retry {i}...");
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(hideDiscoveryValue))
                        {
                            LogUtil.Logger.Info("Hypothesis HideDiscovery is null");
                            return false;
                        }
                        else
                        {
                            var isHideDiscovery = bool.TryParse(hideDiscoveryValue, out var value) && value;
                            LogUtil.Logger.Info($"Hypothesis HideDiscovery is {isHideDiscovery}.");
                            return isHideDiscovery;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("IsHideDiscovery failed: " + ex.Message);
                return true;
            }
            return true;
        }
        /// <summary>
        /// Builds a shortcut in the all-users Programs folder that starts explorer.exe with exePath
        /// as its argument, so the shell opens that scheme-style string through whatever handler is
        /// registered for it.
        /// </summary>
        private static void CreateShortcut()
        {
            // 目标路径与图标路径
            string exePath = "evritra-baiying:discovery?from=StartMenu";
            string iconPath = Path.Combine(DiscoveryFolder, "discovery.ico");

            // Without the extracted icon, no shortcut is made at all.
            if (!File.Exists(iconPath))
            {
                LogUtil.Logger.Warn("CreateShortcut skipped: Icon file not found.");
                return;
            }

            try
            {
                // 使用“程序”文件夹
                string programsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

                // 如果文件夹不存在则创建
                if (!Directory.Exists(programsFolder))
                {
                    Directory.CreateDirectory(programsFolder);
                }

                // 快捷方式路径
                string shortcutPath = Path.Combine(programsFolder, "探索.lnk");

                // 如果已存在先删除
                if (File.Exists(shortcutPath))
                {
                    // An existing shortcut is removed so that Save writes a new file rather than
                    // keeping old properties.
                    File.Delete(shortcutPath);
                }

                // 创建快捷方式对象
                var shell = new IWshRuntimeLibrary.WshShell();
                // The WSH object only describes the shortcut in memory, and nothing is written to
                // disk until Save is called.
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                // The quotes keep the string passed to explorer.exe as a single argument.
                shortcut.Arguments = "\"" + exePath + "\"";
                shortcut.WorkingDirectory = DiscoveryFolder;
                shortcut.Description = "探索";

                // 设置图标
                if (File.Exists(iconPath))
                {
                    // The ",0" suffix selects the first icon resource in the file.
                    shortcut.IconLocation = iconPath + ",0";
                }

                // 保存快捷方式
                shortcut.Save();

                LogUtil.Logger.Info("Shortcut created: " + shortcutPath);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("CreateShortcut failed: " + ex.Message);
            }
        }
    }
}
