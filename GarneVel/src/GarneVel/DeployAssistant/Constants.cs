/*
 * Holds string constants keyed by library edition, most with a _PST2 and a _LES4 variant. They
 * cover registry AppIds, installer and data file paths relative to the executable's folder,
 * service, process and pipe names, window lookup values and prompt texts. The two folder paths are
 * static readonly rather than const because Environment.GetFolderPath computes them at run time.
 */
using System;
using System.IO;

namespace GarneVel.DeployAssistant
{
    /// <summary>
    /// Names the assistant shares with the packaged app, the library installers and the services.
    /// </summary>
    public static class Constants
    {
        public const string APP_SERVICE_NAME = "GarneVel.DeployAssistant.AppService";

        // Inno Setup AppIds of the two library editions; the uninstall key is "<AppId>_is1".
        public const string AppId_PST2 = "{6D3A1B52-2F4E-4C8A-9B7D-5E1F0A2C3B41}";
        public const string AppId_LES4 = "{8B4C2D63-3A5F-4D9B-AC8E-6F2A1B3D4C52}";

        // The installers ship beside the exe, each edition in its folder.
        public const string InstallerFolder_PST2 = "PST2";
        public const string InstallerFolder_LES4 = "LES4";
        /// <summary>
        /// These paths use backslashes; AppVersionHelper.GetVersionByPath swaps them for the
        /// platform separator before reading a version.
        /// </summary>
        public const string InstallerName_PST2 = @"PST2\Library.Setup.exe";
        public const string InstallerName_LES4 = @"LES4\Library.Setup.exe";
        public const string SupportFunctionRegFile_PST2 = @"PST2\SupportFunction.reg";
        public const string SupportFunctionRegFile_LES4 = @"LES4\SupportFunction.reg";
        /// <summary>
        /// Unlike the installer paths, these carry no edition folder, so both editions use the same
        /// file names.
        /// </summary>
        public const string InstallCommandXml_PST2 = "InstallCommand.xml";
        public const string InstallCommandXml_LES4 = "InstallCommand.xml";
        public const string UpgrdeXml_PST2 = "Upgrade.xml";
        public const string UpgrdeXml_LES4 = "Upgrade.xml";

        /// <summary>
        /// Same folder name as the last part of UpgradePath.
        /// </summary>
        public const string InstallServicePath = "LibraryUpgrade";
        /// <summary>
        /// Under the machine-wide application data folder, shared by all users.
        /// </summary>
        public static readonly string UpgradePath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LibraryUpgrade");
        public const string InstallPipeName = "LibraryUpgrade.Install";

        public const string InstallerServiceName = "SettingsUpgradeService";
        public const string CaltetixFramworkServiceName = "CaltetixFrameworkService";
        public const string SettingsServiceName = "SettingsService";
        public const string SettingsDependencyProName = "SettingsDependency";
        public const string DATACOLLECTNOTIFIER_PROCESS_NAME = "DataCollectNotifier";
        /// <summary>
        /// Like UpgradePath, this is computed once when the class is first used.
        /// </summary>
        public static readonly string ImControllerCoreDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CALTETIX", "ImController");

        // The packaged app's top-level window.
        public const string Window_Class_Name_PST2 = "ApplicationFrameWindow";
        /// <summary>
        /// Both editions share this class name; only the titles differ.
        /// </summary>
        public const string Window_Class_Name_LES4 = "ApplicationFrameWindow";
        public const string Title_Name_PST2 = "PST2";
        public const string Title_Name_LES4 = "LES4";

        /// <summary>
        /// The ReInstall2 messages report damaged installation information and the ReInstall
        /// messages report a service that is not working; each caption pairs with the content of
        /// the same name.
        /// </summary>
        public const string Msg_Caption_ReInstall2_Prompt_PST2 = "PST2 needs repair";
        public const string Msg_Caption_ReInstall2_Prompt_LES4 = "LES4 needs repair";
        public const string Msg_Content_ReInstall2_Prompt_PST2 = "The installation information of PST2 is damaged. Please reinstall PST2.";
        public const string Msg_Content_ReInstall2_Prompt_LES4 = "The installation information of LES4 is damaged. Please reinstall LES4.";
        public const string Msg_Caption_ReInstall_Prompt_PST2 = "Reinstall the PST2 library";
        public const string Msg_Caption_ReInstall_Prompt_LES4 = "Reinstall the LES4 library";
        public const string Msg_Content_ReInstall_Prompt_PST2 = "The service that PST2 needs is not working. Reinstall the library now?";
        public const string Msg_Content_ReInstall_Prompt_LES4 = "The service that LES4 needs is not working. Reinstall the library now?";
        public const string Msg_Caption_Version_Update_Prompt_PST2 = "PST2 update";
        public const string Msg_Caption_Version_Update_Prompt_LES4 = "LES4 update";
        /// <summary>
        /// Each prompt text names its edition directly instead of being formatted at run time.
        /// </summary>
        public const string Msg_Content_Version_Update_Prompt_PST2 = "A new version of the PST2 library is ready. Update now?";
        public const string Msg_Content_Version_Update_Prompt_LES4 = "A new version of the LES4 library is ready. Update now?";
    }
}
