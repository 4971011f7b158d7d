/*
 * Installs whichever of root certificates, WebView2 runtime and VantageService is missing, in that
 * order, each from a copy placed in a new GUID-named folder under the configuration root. Progress
 * and failures go out as JSON reports through DeployCommandHandler instead of being thrown, so a
 * failed step does not stop the later ones. Whether deployment worked is decided by re-checking
 * all three at the end, not by installer exit codes. The static report objects are shared and
 * serialized on each use.
 */
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using System;
using GarneVel.DeployAssistant.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract.Setup;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace GarneVel.DeployAssistant.Server.DeployAction
{
    internal class ManualInstall : DeployActions
    {
        /// <summary>
        /// Step markers sent before or after each stage; their Percentage values are fixed per
        /// step, e.g. 6 when the WebView2 bootstrapper starts, 15 when it finishes and 5 when the
        /// root cert step ends.
        /// </summary>
        private static readonly ProgressReport CopyServiceInstaller = new ProgressReport()
        {
            Percentage = 0,
            StepName = $"[DeployAssistant]CopyServiceInstaller"
        };

        private static readonly ProgressReport ExecuteServiceInstaller = new ProgressReport()
        {
            Percentage = 0,
            StepName = $"[DeployAssistant]ExecuteServiceInstaller"
        };

        private static readonly ProgressReport CopyWv2Bootstrapper = new ProgressReport()
        {
            Percentage = 0,
            StepName = $"[DeployAssistant]CopyWv2Bootstrapper"
        };

        private static readonly ProgressReport ExecuteWv2Bootstrapper = new ProgressReport()
        {
            Percentage = 6,
            StepName = $"[DeployAssistant]ExecuteWv2Bootstrapper"
        };

        private static readonly ProgressReport ExecuteWv2BootstrapperDone = new ProgressReport()
        {
            Percentage = 15,
            StepName = $"[DeployAssistant]ExecuteWv2BootstrapperDone"
        };

        private static readonly ProgressReport ExecuteRootCertInstaller = new ProgressReport()
        {
            Percentage = 0,
            StepName = $"[DeployAssistant]ExecuteRootCertInstaller"
        };

        private static readonly ProgressReport ExecuteRootCertInstallerDone = new ProgressReport()
        {
            Percentage = 5,
            StepName = $"[DeployAssistant]ExecuteRootCertInstallerDone"
        };

        /// <summary>
        /// Compared with the service installer's exit code and with Win32Exception.NativeErrorCode
        /// from elevated launches, to send InstallCanceledByUser instead of a generic exception
        /// report.
        /// </summary>
        const int CanceledByUser = 1223;

        /// <summary>
        /// Sent when the service install outlasts MaxTimeout, or when an elevated installer returns
        /// exit code -3.
        /// </summary>
        private static readonly ExceptionReport InstallTimeOut = new ExceptionReport
        {
            ExceptionMessage = $"DeployAssistant:ManualInstall: Install time out",
            ExceptionType = $"InstallTimeOut"
        };

        private static readonly ExceptionReport InstallerNotTrusted = new ExceptionReport
        {
            ExceptionMessage = $"DeployAssistant:ManualInstall: Installer not trusted",
            ExceptionType = $"InstallerNotTrusted"
        };

        private static readonly ExceptionReport InstallCanceledByUser = new ExceptionReport
        {
            ExceptionMessage = $"DeployAssistant:ManualInstall: Install canceled by user",
            ExceptionType = $"InstallCanceledByUser"
        };

        /// <summary>
        /// Each part is installed only if its check fails, and root certs and WebView2 are handled
        /// before the service.
        /// </summary>
        public override bool Deploy()
        {
            if (!Utils.RootCertDetector.CheckRootCertValid())
            {
                LogUtil.Logger.Info($"Try installing Root Certs since it is not ready.");
                DeployRootCerts();

            }
            if (!WebView2RuntimeDetector.CheckWebView2Runtime())
            {
                LogUtil.Logger.Info($"Try installing WebView2 Runtime since it is not ready.");
                DeployWebView2Runtime();
            }
            if (!IsInstallSucceed())
            {
                LogUtil.Logger.Info($"Try installing VantageService since it is not ready.");
                DeployVantageService();
            }

            // Re-checks after the attempts so the result reflects machine state; &&
            // short-circuits, so the service RPC and WebView2 check run only if the earlier checks
            // pass.
            return Utils.RootCertDetector.CheckRootCertValid() && IsInstallSucceed() && WebView2RuntimeDetector.CheckWebView2Runtime();
        }

        private void DeployVantageService()
        {
            try
            {
                DeployCommandHandler.ReportProgress(CopyServiceInstaller.ToJson());

                // A new GUID folder per run keeps this copy separate from copies made by earlier
                // runs.
                var destInstaller = $@"{VantageConfigUtil.ConfigurationRoot}\Dependency\{Guid.NewGuid()}\GarneVel.ServiceSetup.exe";
                // The bundled Dependency.tar is copied to the .exe path built above; that copy is
                // what gets validated and run.
                CopyFile(AppDomain.CurrentDomain.BaseDirectory + @"\Dependency.tar", destInstaller);

                // The copied file is validated; if it is not trusted, the step reports and returns
                // before anything is executed.
                if (!FileTrustValidator.IsAssemblyTrusted(destInstaller, null))
                {
                    LogUtil.Logger.Warn("Assembly not trusted.");
                    DeployCommandHandler.ReportException(InstallerNotTrusted.ToJson());
                    return;
                }

                DeployCommandHandler.ReportProgress(ExecuteServiceInstaller.ToJson());
                // The timeout task starts before the installer so it spans the whole run: 20
                // minutes is 1,200,000 ms.
                var timeoutTask = Task.Delay((int)MaxTimeout.TotalMilliseconds);
                var installTask = ProcessUtil.Execute(destInstaller, "/VERYSILENT /NORESTART");

                while (true)
                {
                    // Waits up to 5 seconds per pass: WaitAny returns 0 for the timeout and 1 for
                    // installer exit, following the array order, or -1 if neither finished. On -1
                    // the readiness RPC lets the loop end while setup is still running; if the
                    // service is not ready yet, it waits again.
                    var firstId = Task.WaitAny(new[] { timeoutTask, installTask }, TimeSpan.FromSeconds(5));
                    if (firstId == -1 && IsInstallSucceed())
                    {
                        LogUtil.Logger.Info($"GarneVel.ServiceSetup.exe does not exit yet but VantageService is ready.");
                        break;
                    }
                    if (firstId == 0)
                    {
                        LogUtil.Logger.Info($"HandleVantageSvcTimeOut: Install time out");
                        DeployCommandHandler.ReportException(InstallTimeOut.ToJson());
                        break;
                    }
                    else if (firstId == 1)
                    {
                        // The task has already completed here, so reading Result does not block;
                        // it holds the exit code and exception from ProcessUtil.Execute.
                        HandleInstallVantageSvcComplete(installTask.Result.Item1, installTask.Result.Item2);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in copying, validation or launch ends this step with a report that
                // carries the exception's type name.
                LogUtil.Logger.Warn($"Exception while DeployVantageService. ErrMsg: {e.Message}");
                DeployCommandHandler.ReportException(new ExceptionReport
                {
                    ExceptionMessage = $"DeployAssistant:ManualInstall:DeployVantageService: {e.Message}",
                    ExceptionType = e.GetType().ToString()
                }.ToJson());
            }
        }

        /// <summary>
        /// Exit code 0 sends nothing even if an exception came back; CanceledByUser sends its fixed
        /// report, and any other code reports the exception's message and type, both null when no
        /// exception was returned.
        /// </summary>
        private void HandleInstallVantageSvcComplete(int exitCode, Exception exception)
        {
            LogUtil.Logger.Info($"GarneVel.ServiceSetup.exe exit, ErrCode: {exitCode}, ErrMsg: {exception?.Message}");
            if (exitCode != 0)
            {
                if (exitCode == CanceledByUser)
                {
                    DeployCommandHandler.ReportException(InstallCanceledByUser.ToJson());
                }
                else
                {
                    DeployCommandHandler.ReportException(new ExceptionReport
                    {
                        ExceptionMessage = $"DeployAssistant:ManualInstall:DeployVantageService: {exception?.Message}",
                        ExceptionType = exception?.GetType().ToString()
                    }.ToJson());
                }
            }
        }

        /// <summary>
        /// Mirrors src into dest recursively: creates dest, handles each subfolder first, then
        /// copies the top-level files through CopyFile, so empty folders are still created.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            var dir = new DirectoryInfo(src);
            var destDir = new DirectoryInfo(dest);
            Directory.CreateDirectory(destDir.FullName);

            var dirs = dir.GetDirectories("*", SearchOption.TopDirectoryOnly);
            foreach (var subDir in dirs)
            {
                CopyDirectory(subDir.FullName, Path.Combine(dest, subDir.Name));
            }
            var files = dir.GetFiles("*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                CopyFile(file.FullName, Path.Combine(destDir.FullName, file.Name));
            }
        }

        private void DeployRootCerts()
        {
            try
            {
                DeployCommandHandler.ReportProgress(ExecuteRootCertInstaller.ToJson());

                // The DependencyInstaller folder is a sibling of the app's base directory and is
                // copied whole before its executable is run.
                var dependencyInstaller = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\DependencyInstaller"));
                var dependencyExe = $@"{VantageConfigUtil.ConfigurationRoot}\Dependency\{Guid.NewGuid()}\DependencyInstaller";
                CopyDirectory(dependencyInstaller, dependencyExe);
                
                // Runs elevated with -InstallRootCert and a limit of 2 minutes, i.e. 120,000 ms.
                var exitCode = ProcessUtil.ExecuteAsAdministrator(Path.Combine(dependencyExe, "DependencyInstaller.exe"), "-InstallRootCert", true, (int)MaxRootCertTimeout.TotalMilliseconds);
                // Exit -3 is reported as a time-out; other non-zero codes send no report here, and
                // the final certificate check in Deploy decides the outcome.
                if (exitCode != 0)
                {
                    if (exitCode == -3)
                    {
                        DeployCommandHandler.ReportException(InstallTimeOut.ToJson());
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while DeployRootCerts. ErrMsg: {e.Message}");
                // Cancellation is recognized by the native error code on a Win32Exception; every
                // other exception is reported with its message and type.
                if (e is Win32Exception win32Exception && win32Exception.NativeErrorCode == CanceledByUser)
                {
                    DeployCommandHandler.ReportException(InstallCanceledByUser.ToJson());
                }
                else
                {
                    DeployCommandHandler.ReportException(new ExceptionReport
                    {
                        ExceptionMessage = $"DeployAssistant:ManualInstall:DeployRootCerts: {e.Message}",
                        ExceptionType = e.GetType().ToString()
                    }.ToJson());
                }
            }
            // Sent after both success and failure, so the progress stream always reaches this
            // step's done marker.
            DeployCommandHandler.ReportProgress(ExecuteRootCertInstallerDone.ToJson());
        }

        // https://docs.microsoft.com/en-us/microsoft-edge/webview2/concept-distribution
        // "/silent /install" to silently install WebView2 Evergreen Bootstrapper
        private void DeployWebView2Runtime()
        {
            // Copies the bundled bootstrapper to a new GUID folder and runs it elevated with
            // "/silent /install" and a 2-minute limit, handling -3 and cancellation like the root
            // cert step.
            try
            {
                DeployCommandHandler.ReportProgress(CopyWv2Bootstrapper.ToJson());
                var wv2Bootstrapper =
                    $@"{VantageConfigUtil.ConfigurationRoot}\Dependency\{Guid.NewGuid()}\MicrosoftEdgeWebview2Setup.exe";
                CopyFile(AppDomain.CurrentDomain.BaseDirectory + @"\WebView2\MicrosoftEdgeWebview2Setup.exe", wv2Bootstrapper);

                DeployCommandHandler.ReportProgress(ExecuteWv2Bootstrapper.ToJson());
                var exitCode = ProcessUtil.ExecuteAsAdministrator(wv2Bootstrapper, "/silent /install", true, (int)MaxWv2RunTimeout.TotalMilliseconds);

                if (exitCode != 0)
                {
                    if (exitCode == -3)
                    {
                        DeployCommandHandler.ReportException(InstallTimeOut.ToJson());
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while DeployWebView2Runtime. ErrMsg: {e.Message}");
                if (e is Win32Exception win32Exception && win32Exception.NativeErrorCode == CanceledByUser)
                {
                    DeployCommandHandler.ReportException(InstallCanceledByUser.ToJson());
                }
                else
                {
                    DeployCommandHandler.ReportException(new ExceptionReport
                    {
                        ExceptionMessage = $"DeployAssistant:ManualInstall:DeployWebView2Runtime: {e.Message}",
                        ExceptionType = e.GetType().ToString()
                    }.ToJson());
                }
            }
            // Sent even after a failure, so progress always reaches 15 for this step.
            DeployCommandHandler.ReportProgress(ExecuteWv2BootstrapperDone.ToJson());
        }

        /// <summary>
        /// Creates the destination folder first, since each GUID-named path is new, then streams
        /// the copy.
        /// </summary>
        private void CopyFile(string src, string dest)
        {
            Directory.CreateDirectory(new FileInfo(dest).DirectoryName ?? dest + ".tmp");
            FileExtension.StreamingCopy(src, dest);
        }
    }
}
