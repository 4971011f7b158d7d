/*
 * Runs the deployment assistant as a WPF process. At startup it registers handlers for app-service
 * requests, sets up a named pipe and starts monitoring. The first check request it receives
 * decides whether the packaged library should be installed, reinstalled or upgraded, or whether
 * the main page can show. An install copies the packaged installer to the temp folder and checks
 * its signature. It then passes the install to the upgrade service over RPC and the install pipe,
 * or runs it elevated, and polls registry and process state until it finishes. The chosen page
 * state is kept in a field that later requests read back.
 */
using AppService;
using GarneVel.DeployAssistant;
using GarneVel.DeployAssistant.IPC;
using GarneVel.DeployAssistant.LibraryUpgrade;
using GarneVel.DeployAssistant.Security;
using GarneVel.DeployAssistant.Utilities;
using GarneVel.DeployAssistant.View;
using Newtonsoft.Json;
using CALTETIX.Modern.Utilities.Assistant.Logging;
using CALTETIX.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Net.Security;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;
using static CALTETIX.VantageService.Utilities.SettingsClientDeclaration;

namespace DeployAssistant
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Wraps the UWP client's top-level window once AssociateUWPWindow finds it; its handle
        /// becomes the owner of every dialog, and App_Exit releases it.
        /// </summary>
        private NativeWindow uwpWnd;
        /// <summary>
        /// Set from the first check request; chooses between the PST2 and LES4 constants (app id,
        /// installer, window class and title, messages, registry file) everywhere below.
        /// </summary>
        private bool pstFlag;

        // secondary flag, the service is work 
        // - true, the service is work, should check update of library
        // - false, the service is not work, should reinstall library
        private bool serviceFlag;

        /// <summary>
        /// Result of the package check, serialized back to the client in the RES_LOAD_INFO and
        /// RQ_CHECK_INFO replies; CheckPackageVersion sets it to NotShow2 first and changes it on
        /// the paths that decide otherwise.
        /// </summary>
        private MainPageType showMainPage;

        /// <summary>
        /// Static handle to the running instance so AppExit, raised from the IPC helpers, can reach
        /// OnExit on it.
        /// </summary>
        private static App thisAPP;

        /// <summary>
        /// Becomes true on the first RQ_CHECK_INFO request so the package check runs at most once
        /// per process.
        /// </summary>
        private bool invoked;

        /// <summary>
        /// Explicit entry point; WPF needs an STA thread, and InitializeComponent loads the
        /// App.xaml resources before Run starts the dispatcher loop.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        /// <summary>
        /// Logging must be set up before anything else in OnStartup writes a log entry.
        /// </summary>
        private void Init()
        {
            Logger.Setup(LogSeverity.Information, "DeployAssistant", true);
        }

        /// <summary>
        /// Sends two fire-and-forget RPC requests on pool threads so startup does not wait on them.
        /// The first asks for a restart only when no process with the given name is running.
        /// Failures of either are swallowed.
        /// </summary>
        private void StartCalenderService()
        {
            Task.Run(() =>
            {
                try
                {
                    if(Process.GetProcessesByName("SmartChargePlus").Length == 0)
                    {
                        RpcRequest request = new RpcRequest
                        {
                            command = "RestartSmartChargePlus",
                            contract = "UwpDirect"
                        };
                        VantageRpcRequest.MakeRpcRequest<UpdateResponse>(request);
                    }

                }
                catch (Exception)
                {

                }
            });
            Task.Run(() =>
            {
                try
                {
                    RpcRequest request = new RpcRequest
                    {
                        command = "StartCalenderService",
                        contract = "UwpDirect"
                    };
                    VantageRpcRequest.MakeRpcRequest<UpdateResponse>(request);
                }
                catch (Exception)
                {

                }
            });


        }

        /// <summary>
        /// Order matters: the static instance is set before any handler can call AppExit. Logging
        /// is set up before the first log call, and the app-service connection is initialized
        /// before handlers are registered. Any exception is logged and startup ends without the
        /// remaining steps.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
           
            thisAPP = this;

            try
            {
                Init();

                StartCalenderService();

                Logger.Log(LogSeverity.Information, "App.OnStartup finish Init operation");

                // Each request key is routed to one handler; the RES_ keys and RQ_CHECK_INFO reply
                // under the same key they arrived with.
                AppServiceHelper.Instance.Initialize();
                AppServiceHelper.Instance.RegisterHandler("RES_UPGRADE_INFO", RetriveLibraryInfo);
                AppServiceHelper.Instance.RegisterHandler("RES_RESTART", Restart);
                AppServiceHelper.Instance.RegisterHandler("RQ_CHECK_INFO", CheckPackageInfo);
                AppServiceHelper.Instance.RegisterHandler("RES_LOAD_INFO", RetriveLoadInfo);
                AppServiceHelper.Instance.RegisterHandler("RES_MERGE_INFO", RetriveMergeInfo);
                AppServiceHelper.Instance.AppExithandle += new AppService.AppExitHandleDelegate(AppExit);


                // The pipe helper can also end the process, so its exit event is tied to the same
                // AppExit as the app-service helper's.
                NamedPipeHelper.Instance.Initialize();
                NamedPipeHelper.Instance.AppExithandle += new GarneVel.DeployAssistant.IPC.AppExitHandleDelegate(AppExit);
                ViewHelper.Instance.RegisterView();

                MonitorStateController.Instance.Initialize();
            }
            catch (Exception exception)
            {
                Logger.Log(LogSeverity.Critical, string.Format("App.OnStartup exception: {0}", exception.Message));
            }
            finally
            {
                Logger.Log(LogSeverity.Information, "### App.OnStartup end");
            }
        }

        /// <summary>
        /// Releasing the handle detaches the NativeWindow from the UWP window before the process is
        /// killed; errors here are ignored so exit continues.
        /// </summary>
        private void App_Exit()
        {
            try
            {
                uwpWnd?.ReleaseHandle();  //<--Make sure do Release when exit
                Logger.Log(LogSeverity.Information, "###  uwpWnd?.ReleaseHandle()...");
            }
            catch
            {

            }
           
        }

        /// <summary>
        /// Replies with the current page state without running the check, so the value depends on
        /// whether RQ_CHECK_INFO has already been handled.
        /// </summary>
        private async void RetriveLoadInfo(AppServiceRequest request, object parameter)
        {
            Logger.Log(LogSeverity.Information, $"RetriveLoadInfo.Entery.showMainPage:{showMainPage}");


            
            var payload = new Dictionary<string, string>
            {
                { "RES_LOAD_INFO", JsonConvert.SerializeObject(showMainPage) }
            };
            await RequestAndResponse.ResponseEx(request, payload);
        }

        /// <summary>
        /// Both flags are sent as bool.ToString text, so the client receives "True" or "False"
        /// strings inside the JSON object.
        /// </summary>
        private async void RetriveMergeInfo(AppServiceRequest request, object parameter)
        {
            var info = new Dictionary<string, object>();
            info.Add("oldversion", RegistryHelper.IsOldVersion().ToString());
            info.Add("commercial", RegistryHelper.IsCommercial().ToString());

            var payload = new Dictionary<string, string>
            {
                { "RES_MERGE_INFO", JsonConvert.SerializeObject(info) }
            };
            await RequestAndResponse.ResponseEx(request, payload);
        }

        /// <summary>
        /// Runs the package check synchronously before replying, so the first reply carries the
        /// state the check chose. That reply also waits out any dialog and StartInstalling's
        /// polling. Later requests skip the check and return the stored state.
        /// </summary>
        private async void CheckPackageInfo(AppServiceRequest request, object parameter)
        {
            Logger.Log(LogSeverity.Information, $"CheckPackageInfo.Entry.parameter: {parameter},invoked:{invoked}, showMainPage:{showMainPage}");

          
            if(!invoked)
            {
                //vantage 
                Logger.Log(LogSeverity.Information, "CheckPackageInfo [1]");


                invoked = true;
                lock (this)
                {
                    Logger.Log(LogSeverity.Information, "CheckPackageInfo [2]");


                    // The parameter must be JSON for CheckPackgeMsg; a parse failure throws out of
                    // the handler before any reply is sent.
                    var messageDetail = JsonConvert.DeserializeObject<CheckPackgeMsg>(parameter.ToString());
                    pstFlag = messageDetail.isPst;
                    serviceFlag = messageDetail.serviceWork;
                    // The dialog theme must be set here, before CheckPackageVersion may open one.
                    CustomMessageBox.InitTheme(messageDetail.themeid, messageDetail.isdark);
                    //checking for update begin check step: [2]

                    CheckPackageVersion();

                    Logger.Log(LogSeverity.Information, "CheckPackageInfo.End");
                    
                }
            }

            var payload = new Dictionary<string, string>
            {
                { "RQ_CHECK_INFO", JsonConvert.SerializeObject(showMainPage) }
            };
            await RequestAndResponse.ResponseEx(request, payload);
        }

        /// <summary>
        /// Delegates to LibHelper.Restart and sends no reply to the request.
        /// </summary>
        private static void Restart(AppServiceRequest request, object parameter)
        {
            Logger.Log(LogSeverity.Information, $"Restart.Entery");
            LibHelper.Restart();
            Logger.Log(LogSeverity.Information, $"Restart.End");
        }

        /// <summary>
        /// Reports the installed app version next to the version of the installer shipped beside
        /// this executable, so the client can compare them.
        /// </summary>
        private async void RetriveLibraryInfo(AppServiceRequest request, object parameter)
        {
            Logger.Log(LogSeverity.Information, $"RetriveLibraryInfo.Entry.");
            // Only the exact text "PST" selects the PST2 app id and installer; any other parameter
            // selects LES4.
            var isPst = parameter.ToString() == "PST";
            var installedVersion = AppVersionHelper.GetVersionByAppId(isPst ? Constants.AppId_PST2 : Constants.AppId_LES4);//Vantage 版本
            var packagedVersion = AppVersionHelper.GetVersionByPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, isPst ? Constants.InstallerName_PST2 : Constants.InstallerName_LES4));


            var info = new Dictionary<string, object>();
            info.Add("installedVersion", installedVersion.ToString());
            info.Add("packagedVersion", packagedVersion.ToString());
            info.Add("ispst", isPst);

            var payload = new Dictionary<string, string>
            {
                { "RES_UPGRADE_INFO", JsonConvert.SerializeObject(info) }
            };
            await RequestAndResponse.ResponseEx(request, payload);
        }

        /// <summary>
        /// May be raised from IPC threads, so OnExit is marshalled to the UI dispatcher with
        /// Invoke, which blocks until shutdown work runs.
        /// </summary>
        public void AppExit()
        {
            Logger.Log(LogSeverity.Information, $"App.AppExit begin");
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    thisAPP.OnExit(null); //inorge notify other process
                });
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Critical, $"App.AppExit exception: {ex.Message}");
            }
            Logger.Log(LogSeverity.Information, $"App.AppExit end");
        }

        /// <summary>
        /// Makes up to five attempts to find the UWP window by class name and title. It waits one
        /// second after each miss and none after an exception. Example: the window appears on the
        /// third attempt, so two one-second waits come first and the loop breaks once the handle is
        /// assigned. If the window never appears, dialogs get no owner.
        /// </summary>
        private void AssociateUWPWindow()
        {
            Logger.Log(LogSeverity.Information, $"AssociateUWPWindow.Entry, pstFlag: {pstFlag}");

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (uwpWnd != null)// only takes effect on the first time, relaunch app because of powercut service going to crash
                    {
                        Logger.Log(LogSeverity.Information, $"AssociateUWPWindow uwpWnd already initialized, return");
                        return;
                    }
                    IntPtr hwnd = IntPtr.Zero;
                    // get uwp window
                    hwnd = PInvokeHelper.FindWindowW(pstFlag ? Constants.Window_Class_Name_PST2 : Constants.Window_Class_Name_LES4, pstFlag ? Constants.Title_Name_PST2 : Constants.Title_Name_LES4);
                    if (hwnd == IntPtr.Zero)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    uwpWnd = new NativeWindow();
                    uwpWnd?.AssignHandle(hwnd);
                }
                catch (System.Exception ex)
                {
                    Logger.Log(LogSeverity.Error, $"AssociateUWPWindow has exception: {ex.Message} i:{i}");
                    continue;
                }
                break;
            }

            Logger.Log(LogSeverity.Information, $"AssociateUWPWindow.Exit");
        }

        /// <summary>
        /// Decides install, reinstall, upgrade or show. The first matching branch handles an
        /// install in progress, position 100, a missing upgrade service, or a registry entry
        /// without the framework service. A position of 100 whose inner test fails skips the later
        /// branches and goes on to the dialog steps. Exceptions are logged and leave showMainPage
        /// as last set.
        /// </summary>
        private void CheckPackageVersion()
        {
            Logger.Log(LogSeverity.Information, $"CheckPackageVersion.Entry");

            try
            {
                string productName = string.Empty;
                System.Version identifierVersion = null;

                productName = RegistryHelper.GetProductName();

                // get the install command
                string installCommand = XmlHelper.GetInstallCommand(pstFlag, productName);

                System.Version installedVersion = AppVersionHelper.GetVersionByAppId(pstFlag ? Constants.AppId_PST2 : Constants.AppId_LES4);
           
                // Default for every early return below: the main page is not shown.
                showMainPage = MainPageType.NotShow2;

                Logger.Log(LogSeverity.Information, $"CheckPackageVersion First Step");


                // Runs in the background and reads pstFlag, which CheckPackageInfo set before this
                // method started.
                Task.Run(() =>
                {
                    ReloadCoefficient();
                });

                // Initialized before the branch conditions, which read its service and install
                // state properties.
                InstallStateHelper.Init();
               


                if (InstallStateHelper.IsLibraryInstalling())//正在升级
                {
                    Logger.Log(LogSeverity.Information, $"CheckPackageVersion IsLibraryInstalling!");
                    InstallStateHelper.SendInstallingMessage();
                    InstallStateHelper.WaitInstallCompleted(false);

                    Logger.Log(LogSeverity.Information, $"Set NotShow2 [1]- {showMainPage}");

                    return;
                }
                else if (RegistryHelper.GetInstallPosition() == 100)
                {
                    Logger.Log(LogSeverity.Information, $"CheckPackageVersion GetInstallPosition 100, CaltetixFrameworkServiceRuning {InstallStateHelper.CaltetixFrameworkServiceRuning}");
                    // Only when the framework service is stopped but the settings service runs
                    // does this branch end the check; otherwise control falls through to the
                    // dialog steps.
                    if (!InstallStateHelper.CaltetixFrameworkServiceRuning && InstallStateHelper.SettingsServiceRuning) // 这有这种情况下，才会检查 软件的反安装
                    {
                        InstallStateHelper.SendNotActionMessage();
                        Logger.Log(LogSeverity.Information, $"Set NotShow2 [2]- {showMainPage}");

                        return;
                    }                                    
                }
                else if (RegistryHelper.GetInstallPosition() >= 0 && !InstallStateHelper.SettingsUpgradeServiceExist) //SettingsUpgrade服务被删了，要重新装
                {
                    // Reinstalls with lastUpdateComplete false. With the upgrade service missing,
                    // InstallLibraryFromPackage takes its first-install path, and the false flag
                    // sends it to the elevated NormalInstall.
                    InstallStateHelper.SendInValidMessage();
                    InstallLibraryFromPackage(productName, installCommand, false, false);
                    Logger.Log(LogSeverity.Information, $"Set NotShow2 [3]- {showMainPage}");

                    return;
                } else if ( RegistryHelper.IsExistInstallRegistry() && // 已经安装过了，
                            !InstallStateHelper.CaltetixFrameworkServiceRuning) //但是再次开机的时候，没有安装后续的FrameworkInstaller.exe，
                {
                    // Same reinstall but with unComplete true, so a cancelled install in
                    // StartInstalling does not switch the page to Show.
                    InstallStateHelper.SendInValidMessage();
                    InstallLibraryFromPackage(productName, installCommand, false, true);
                    Logger.Log(LogSeverity.Information, $"Set NotShow2 [3]- {showMainPage}");
                    return;
                }
                Logger.Log(LogSeverity.Information, $"CheckPackageVersion Second Step");


                // The dialogs below are owned by this window, so it is looked up only once a
                // dialog may follow.
                AssociateUWPWindow();  // <-- [Move here] because cposed already launch, CPoss UI windows is created by UWP thread, it need some second to prepare

                // With no product name or install command nothing can be installed; the Invalid
                // dialog is shown and the page stays NotShow2.
                if (string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(installCommand)) // the xml is invalid
                {
                    ShowDialog(DialogType.Invalid);
                    return;
                }

                // With the service not working, a confirmed ReInstall dialog reinstalls with
                // default flags; either way the page stays NotShow2 unless the install throws.
                if (!serviceFlag)//deny the service, how to installer?
                {
                    if (ShowDialog(DialogType.ReInstall))
                    {
                        InstallLibraryFromPackage(productName, installCommand);
                    }
                }
                else
                {
                    // deny to upgrade
                    if (!XmlHelper.CompareVersion(pstFlag, installedVersion))
                    {
                        Logger.Log(LogSeverity.Information, $"CheckPackageVersion deny to upgrade");

                        showMainPage = MainPageType.Show;
                        return;
                    }
                    identifierVersion = AppVersionHelper.GetVersionByPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pstFlag ? Constants.InstallerName_PST2 : Constants.InstallerName_LES4));

                    if (installedVersion.CompareTo(identifierVersion) < 0)
                    {
                        if (ShowDialog(DialogType.Upgrade))
                        {
                            showMainPage = MainPageType.NotShow;
                            InstallLibraryFromPackage(productName, installCommand);
                        }
                        else
                        {
                            showMainPage = MainPageType.Show;
                        }
                    }
                    else
                    {
                       
                        showMainPage = MainPageType.Show;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(LogSeverity.Error, $"CheckPackageVersion has exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the user's choice from the custom message box. The box is created and shown
        /// modally through Dispatcher.Invoke, so any calling thread blocks until it closes.
        /// </summary>
        private bool ShowDialog(DialogType type)
        {
            Logger.Log(LogSeverity.Information, $"ShowDialog {type}");


            string caption = string.Empty;
            string content = string.Empty;
            System.Drawing.Size windowSize = new System.Drawing.Size(400, 170);

            // Invalid and ReInstall also send the invalid-state message before the box opens;
            // Upgrade sends nothing.
            switch (type)
            {
                case DialogType.Invalid:
                    InstallStateHelper.SendInValidMessage();
                    content = pstFlag ? Constants.Msg_Content_ReInstall2_Prompt_PST2 : Constants.Msg_Content_ReInstall2_Prompt_LES4;
                    caption = pstFlag ? Constants.Msg_Caption_ReInstall2_Prompt_PST2 : Constants.Msg_Caption_ReInstall2_Prompt_LES4;
                    windowSize = pstFlag ? new System.Drawing.Size(700, 306) : new System.Drawing.Size(630, 306);
                    break;
                case DialogType.ReInstall:
                    InstallStateHelper.SendInValidMessage();
                    content = pstFlag ? Constants.Msg_Content_ReInstall_Prompt_PST2 : Constants.Msg_Content_ReInstall_Prompt_LES4;
                    caption = pstFlag ? Constants.Msg_Caption_ReInstall_Prompt_PST2 : Constants.Msg_Caption_ReInstall_Prompt_LES4;
                    windowSize = pstFlag ? new System.Drawing.Size(530, 220) : new System.Drawing.Size(530, 220);
                    break;
                case DialogType.Upgrade:
                    content = pstFlag ? Constants.Msg_Content_Version_Update_Prompt_PST2 : Constants.Msg_Content_Version_Update_Prompt_LES4;
                    caption = pstFlag ? Constants.Msg_Caption_Version_Update_Prompt_PST2 : Constants.Msg_Caption_Version_Update_Prompt_LES4;
                    windowSize = pstFlag ? new System.Drawing.Size(590, 275) : new System.Drawing.Size(590, 275);
                    break;
            }
           
            CustomMessageBox customMessageBox = null;
            bool result = true;
            // The UWP window handle becomes the owner when one was found; otherwise IntPtr.Zero is
            // passed.
            this.Dispatcher.Invoke(() =>
            {
                IntPtr ownerHandle = IntPtr.Zero;
                if (uwpWnd != null)
                {
                    ownerHandle = uwpWnd.Handle;
                }
               
                customMessageBox = new CustomMessageBox( ownerHandle, type, caption, content);

                customMessageBox.ShowDialog();
                result = customMessageBox.messageBoxResult;
            });

            return result;
        }

        /// <summary>
        /// Sends the path of the support-function registry file beside this executable over the RPC
        /// contract ReloadCoefficient; a null response is not logged.
        /// </summary>
        private void ReloadCoefficient()
        {
            Logger.Log(LogSeverity.Information, $"ReloadCoefficient.Entry");

            var regPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pstFlag ? Constants.SupportFunctionRegFile_PST2 : Constants.SupportFunctionRegFile_LES4);

            Logger.Log(LogSeverity.Information, $"ReloadCoefficient. parh " + regPath);

            RpcRequest request = new RpcRequest()
            {
                payload = regPath,
                contract = "ReloadCoefficient",
                command = string.Empty
            };
            UpdateResponse response = VantageRpcRequest.MakeRpcRequest<UpdateResponse>(request);
            if (response != null)
            {
             
                Logger.Log(LogSeverity.Information, $"ReloadCoefficient " + response.Msg);

            }
        }



        /// <summary>
        /// Starts another copy of this executable with the given arguments and blocks until it
        /// exits; errors are only logged.
        /// </summary>
        private static void LaunchRunAsWithArgu(string argument)
        {
            Logger.Log(LogSeverity.Information, $"LaunchRunAsWithArgu.Entry");
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                psi.Verb = "runas";
                psi.Arguments = argument;
                psi.UseShellExecute = false;

                Process proc = Process.Start(psi);
                proc?.WaitForExit();
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, $"LaunchRunAsWithArgu has exception: {ex.Message}");
            }
            Logger.Log(LogSeverity.Information, $"LaunchRunAsWithArgu.Exit");
        }

        /// <summary>
        /// Tests write access by creating, writing and deleting a temp file; only exceptions
        /// produce false.
        /// </summary>
        private bool HasWriteAccessToFolder(string folderPath)
        {
            Logger.Log(LogSeverity.Information, $"HasWriteAccessToFolder.Entry");
            try
            {
                var tempFilePath = Path.Combine(folderPath, "tempFile.tmp");

                if (Directory.Exists(folderPath))
                {
                    // CreateNew throws if tempFile.tmp already exists, which reaches the general
                    // catch and returns false.
                    using (FileStream fs = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.Write))
                    {
                        fs.WriteByte(0xff);
                    }
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                    Logger.Log(LogSeverity.Information, "HasWriteAccessToFolder has write permission for folder: " + folderPath);
                }
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Log(LogSeverity.Warning, $"HasWriteAccessToFolder doest not have write permission");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, $"HasWriteAccessToFolder has exception: {ex.Message}");
                return false;
            }

            Logger.Log(LogSeverity.Information, $"HasWriteAccessToFolder.Exit");
            return true;
        }

        /// <summary>
        /// Applies service permissions to the core data folder; errors are logged and not rethrown.
        /// </summary>
        private void FixFileSystemPermissions()
        {
            Logger.Log(LogSeverity.Information, $"FixFileSystemPermissions.Entry");
            try
            {
                FilesystemPermissionEnforcer.EnforcePermissionsForService(Constants.ImControllerCoreDataFolder);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, $"FixFileSystemPermissions has exception: {ex.Message}");
            }
            Logger.Log(LogSeverity.Information, $"FixFileSystemPermissions.Exit");
        }

        /// <summary>
        /// Starts the dependency setup from the system drive only when the registry holds a product
        /// name.
        /// </summary>
        private void InstallLibraryFromLocal()
        {
            Logger.Log(LogSeverity.Information, $"InstallLibraryFromLocal.Entry");
            try
            {
                if (!string.IsNullOrEmpty(RegistryHelper.GetProductName()))
                {
                    Process.Start(Path.Combine(Environment.GetEnvironmentVariable("systemdrive"), @"APSETUP\LAVIEEasySettingsDP\SettingsDependency.exe"));
                }
            }
            catch(Exception ex)
            {
                Logger.Log(LogSeverity.Error, $"InstallLibraryFromLocal has exception: {ex.Message}");
            }
            Logger.Log(LogSeverity.Information, $"InstallLibraryFromLocal.Exit");
        }

        private bool IsForeUpdating()
        {
            
            return false;
        }

        /// <summary>
        /// Copies the packaged installer folder to the temp folder and verifies the installer's
        /// signature. It then hands the install to the upgrade service or runs it elevated, and
        /// finally waits in StartInstalling. Any exception sets the page to Show.
        /// lastUpdateComplete false forces the elevated path when the upgrade service is not
        /// running. unComplete is passed on to StartInstalling.
        /// </summary>
        private void InstallLibraryFromPackage(string productName, string installCommand, bool lastUpdateComplete = true, bool unComplete = false)
        {
            Logger.Log(LogSeverity.Information, $"InstallLibraryFromPackage.Entry. productName:" + productName + ", instsallCommand:" + installCommand);
            FileStream installerStream = null;
            FileStream supportFunctionRegStream = null;

            try
            {
                var installerSourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pstFlag ? Constants.InstallerFolder_PST2 : Constants.InstallerFolder_LES4);
                var installerDestPath = Path.Combine(Path.GetTempPath(), pstFlag ? Constants.InstallerFolder_PST2 : Constants.InstallerFolder_LES4);
                var installServicePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.InstallServicePath);

                // Later paths point into the temp folder, so the copy must finish before the
                // streams open and the signature is checked.
                FileHelper.CopyFiles(installerSourcePath, installerDestPath);

                var installerPath = Path.Combine(Path.GetTempPath(), pstFlag ? Constants.InstallerName_PST2 : Constants.InstallerName_LES4);
                var supportFunctionRegPath = Path.Combine(Path.GetTempPath(), pstFlag ? Constants.SupportFunctionRegFile_PST2 : Constants.SupportFunctionRegFile_LES4);

                // Open throws if either file is missing, which ends in the catch. While they are
                // open with FileShare.Read, other writers are refused until finally disposes them.
                installerStream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                supportFunctionRegStream = new FileStream(supportFunctionRegPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                if (!CertificateValidator.IsSignatureValid(installerPath))
                {
                    Logger.Log(LogSeverity.Error, $"InstallLibraryFromPackage the signature of installer is invalid, return");
                    return;
                }
                Logger.Log(LogSeverity.Information, $"InstallLibraryFromPackage begin to call installer: " + installerPath);

                RpcRequest request = new RpcRequest();
                // The payload carries the temp installer path and the install command with silent
                // switches appended; NormalInstall passes the command without them.
                request.payload = VantageRpcRequest.JsonSerializer<Command>(new Command()
                {
                    path = installerPath,
                    param = installCommand + " /SP- /VERYSILENT /NORESTART /SUPPRESSMSGBOXES"
                });

                // A running upgrade service gets a "second_" command over the install pipe only;
                // otherwise a "first_" command is built.
                if (InstallStateHelper.SettingsUpgradeServiceExist && InstallStateHelper.SettingsUpgradeServiceRuning)
                {
                    if (IsForeUpdating())
                    {
                        request.contract = "LibraryUpgrade";
                        request.command = "second_force_upgrate";
                    }
                    else
                    {
                        request.contract = "LibraryUpgrade";
                        request.command = "second_normal_upgrate";
                    }
                    SendMessageToPipe(VantageRpcRequest.GetString(request));
                }
                else
                {
                    if (IsForeUpdating())
                    {
                        request.contract = "LibraryUpgrade";
                        request.command = "first_force_upgrate";
                    }
                    else
                    {
                        request.contract = "LibraryUpgrade";
                        request.command = "first_normal_upgrate";
                    }
               

                    // This path needs a reply from the settings service; without one, or when
                    // lastUpdateComplete is false, the installer is started directly.
                    if (lastUpdateComplete && IsSettingServiceConnected())
                    {
                        Logger.Log(LogSeverity.Information, $"Install Pass UAC");

                        // The install service is copied to the upgrade path and the copied
                        // Settings.Installer.exe under CommonApplicationData\LibraryUpgrade must
                        // pass the signature check before any request is sent.
                        FileHelper.CopyToUpgrade(installServicePath, Constants.UpgradePath);
                        if(!CertificateValidator.IsSignatureValid(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "LibraryUpgrade" + "\\" + "Settings.Installer.exe"))
                        {
                            Logger.Log(LogSeverity.Error, $"InstallLibraryFromPackage the signature of Settings.Installer is invalid, return");
                            return;
                        }

                        // The same request goes both over RPC and over the install pipe.
                        VantageRpcRequest.MakeRpcRequest<UpdateResponse>(request);
                        SendMessageToPipe(VantageRpcRequest.GetString(request));
                    }
                    else
                    {
                        Logger.Log(LogSeverity.Information, $"Can not connect SettingsService, Normal Install");
                        NormalInstall(installerPath, installCommand);
                    }
                }

                // Runs after every branch that did not return, including NormalInstall, to wait
                // for the installer process and the registry position.
                StartInstalling(unComplete);
            }
            catch (System.Exception ex)
            {
                // Any failure here lets the client show the main page instead of waiting on an
                // install.
                showMainPage = MainPageType.Show;
                Logger.Log(LogSeverity.Error, $"InstallLibraryFromPackage has exception: {ex.Message}");
            }
            finally
            {
                if (installerStream != null)
                {
                    installerStream.Dispose();
                }
                if (supportFunctionRegStream != null)
                {
                    supportFunctionRegStream.Dispose();
                }
            }

            Logger.Log(LogSeverity.Information, $"InstallLibraryFromPackage.Exit");
        }

        /// <summary>
        /// Sends one line to the local install pipe, writing only. Connect has no timeout, so this
        /// blocks until the pipe server accepts. Disposing the writer closes the pipe.
        /// </summary>
        public static void SendMessageToPipe(string msg)
        {
            using (NamedPipeClientStream objclient = new NamedPipeClientStream(".", Constants.InstallPipeName, PipeDirection.Out, PipeOptions.None, TokenImpersonationLevel.None))
            {
                objclient.Connect();
                using (StreamWriter writer = new StreamWriter(objclient))
                {
                    writer.AutoFlush = true;
                    writer.WriteLine(msg);
                }
            }
        }


        /// <summary>
        /// Starts the installer with the runas verb and returns without waiting for it.
        /// </summary>
        private void NormalInstall(string installerPath, string installCommand)
        {
            Process.Start(new ProcessStartInfo(installerPath)
            {
                Arguments = installCommand,
                Verb = "runas" //<-- right, run as administrator
            });
        }

        
        /// <summary>
        /// Counts any non-null RPC response as connected, whatever its message.
        /// </summary>
        private bool IsSettingServiceConnected()
        {
            Logger.Log(LogSeverity.Information, $"IsSettingServiceConnected.Entry");

            RpcRequest request = new RpcRequest()
            {
                payload = string.Empty,
                contract = "LibraryUpgradeConnect",
                command = string.Empty
            };
            UpdateResponse response = VantageRpcRequest.MakeRpcRequest<UpdateResponse>(request);
            if (response != null)
            {
                Logger.Log(LogSeverity.Information, $"IsSettingServiceConnected " + response.Msg);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits for the installer process to start, then for the install position to leave 100,
        /// then for it to become non-negative. While it stays negative, the process must keep
        /// running; otherwise the install counts as cancelled. After that a background task reports
        /// installing and waits for completion. unComplete true keeps a cancel from setting the
        /// page to Show.
        /// </summary>
        private void StartInstalling(bool unComplete)
        {
            Logger.Log(LogSeverity.Information, $"StartInstalling.Entry");
            Logger.Log(LogSeverity.Information, $"Wait SettingsDependency launch ...");

            // The installer is given two minutes to start; a request that started nothing ends
            // here as a canceled install.
            var launchWait = Stopwatch.StartNew();
            while (!InstallStateHelper.RetriveProcessStatus())
            {
                if (launchWait.Elapsed > TimeSpan.FromMinutes(2))
                {
                    Logger.Log(LogSeverity.Information, $"library install did not start");
                    if (!unComplete)
                    {
                        showMainPage = MainPageType.Show;
                    }
                    return;
                }
                Thread.Sleep(500);
            }

            Logger.Log(LogSeverity.Information, $"Wait installPosition -1  ...");

            // Polled every 100 ms with no time limit.
            while (RegistryHelper.GetInstallPosition() == 100)
            {
                Thread.Sleep(100);
            }

            Logger.Log(LogSeverity.Information, $"Wait installPosition > 0  ...");

            // Polled every 300 ms; the process check inside ends the wait when the installer exits
            // before the position turns non-negative.
            while (RegistryHelper.GetInstallPosition() < 0)
            {
                if (!InstallStateHelper.RetriveProcessStatus())
                {
                    Logger.Log(LogSeverity.Information, $"library install cancel");
                    if (!unComplete)
                    {
                        showMainPage = MainPageType.Show;
                    }
                    return;
                }
                Thread.Sleep(300);
            }

            // Runs on a pool thread so this method returns while completion is still being
            // awaited.
            Task.Run(async () => 
            {
                InstallStateHelper.SendInstallingMessage();
                InstallStateHelper.WaitInstallCompleted(true);
                Logger.Log(LogSeverity.Information, $"StartInstalling.Exit");
            });
        }

        /// <summary>
        /// Stops the monitor before the pipe helper; an exception from the first skips the second.
        /// </summary>
        private void Finialize()
        {
            Logger.Log(LogSeverity.Information, "App.Finialize begin");
            try
            {
                MonitorStateController.Instance.Finialize();
                NamedPipeHelper.Instance.Finialize();
            }
            catch (Exception exception)
            {
                Logger.Log(LogSeverity.Critical, string.Format("App.Finialize exception: {0}", exception.Message));
            }

            Logger.Log(LogSeverity.Information, "App.Finialize end");
        }

        /// <summary>
        /// Order: WPF exit handling, release of the UWP window, killing the helper processes,
        /// stopping the monitor and pipe, then killing this process. Nothing after the final Kill
        /// runs.
        /// </summary>
        protected async override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            App_Exit();
            DoExitOtherAction();
            Finialize();
            Process.GetCurrentProcess().Kill(); //<-- Never delete this line, control sure close the assisant

        }

        /// <summary>
        /// Kills each process with the notifier name and waits for each to exit; an exception stops
        /// the loop for any that remain.
        /// </summary>
        private void DoExitOtherAction()
        {
            Logger.Log(LogSeverity.Information, "App.DoExitOtherAction begin");
            try
            {
                foreach (Process process in Process.GetProcessesByName(Constants.DATACOLLECTNOTIFIER_PROCESS_NAME))
                {
                    process.Kill();
                    process.WaitForExit();

                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogSeverity.Critical, string.Format("App.DoExitOtherAction exception: {0}", exception.Message));
            }

            Logger.Log(LogSeverity.Information, "App.DoExitOtherAction end");
        }
    }
}
