/*
 * Process helpers: two ways to run a command and get its exit code, an elevated launch, a cached
 * per-process trust check and an ARM64 check. DeployServer uses the trust check to filter RPC
 * clients. Its cache is a static concurrent dictionary keyed by process id and shared by every
 * caller.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.WinRTHelper;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace GarneVel.DeployAssistant.Utils
{
    public static class ProcessUtil
    {
        /// <summary>
        /// Maps each pid to the time its trust was recorded and the result. Each fresh check
        /// overwrites the entry, and entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, Tuple<DateTime, bool>> ProcTrust =
            new ConcurrentDictionary<uint, Tuple<DateTime, bool>>();

        /// <summary>
        /// Runs on a pool thread and returns the exit code with any exception. It returns -2 when
        /// Process.Start gives no process, the native error code for a Win32Exception, and -1 for
        /// any other exception.
        /// </summary>
        public static Task<Tuple<int, Exception>> Execute(string command, string args = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var process = Process.Start(command, args))
                    {
                        if (process == null)
                        {
                            return new Tuple<int, Exception>(-2, null);
                        }

                        process.WaitForExit();
                        Logger.Trace($"ExitCode of process: {command} {args} {process.ExitCode}");
                        return new Tuple<int, Exception>(process.ExitCode, null);
                    }
                }
                catch (Win32Exception ex)
                {
                    return new Tuple<int, Exception>(ex.NativeErrorCode, ex);
                }
                catch (Exception ex)
                {
                    return new Tuple<int, Exception>(-1, ex);
                }
            });
        }

        /// <summary>
        /// Returns -1 when not waiting, even if the process started, and -2 when no process was
        /// started. It returns -3 after killing a process that outran timeout (milliseconds; -1
        /// waits forever); otherwise it returns the exit code. Exceptions from Process.Start
        /// propagate.
        /// </summary>
        public static int Execute(string command, string args = null, bool wait = false, int timeout = -1)
        {
            // The using declaration disposes only the Process object at method end; a started
            // program not waited on keeps running.
            using var process = Process.Start(command, args);
            Logger.Trace($"p:{process?.Id},wait:{wait}");
            if (!wait)
            {
                return -1;
            }

            if (process == null)
            {
                return -2;
            }

            if (!process.WaitForExit(timeout))
            {
                Logger.Warn("Timed Out");
                process.Kill();
                return -3;
            }

            Logger.Trace($"ExcitCode of process: {command} {args} {process.ExitCode}");
            return process.ExitCode;
        }

        /// <summary>
        /// Return codes match Execute, but there is no -2 case. UseShellExecute with the runas verb
        /// triggers an elevation prompt, and a declined prompt surfaces as a Win32Exception from
        /// Start.
        /// </summary>
        public static int ExecuteAsAdministrator(string command, string args = null, bool wait = false, int timeout = -1)
        {
            using var process = new Process();
            process.StartInfo.FileName = command;
            process.StartInfo.Arguments = args ?? string.Empty;
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.Verb = "runas"; // runas is the run as administrator part

            process.Start();

            Logger.Trace($"p:{process.Id},wait:{wait}");
            if (!wait)
            {
                return -1;
            }

            if (!process.WaitForExit(timeout))
            {
                Logger.Warn("Timed Out");
                process.Kill();
                return -3;
            }

            Logger.Trace($"ExitCode of process: {command} {args} {process.ExitCode}");
            return process.ExitCode;
        }

        /// <summary>
        /// A positive result is reused for 30 minutes while the process that holds the id started
        /// before it was recorded. Negative results are always checked again. Any exception counts
        /// as untrusted.
        /// </summary>
        public static bool IsTrusted(uint pid)
        {
            if (ProcTrust.ContainsKey(pid))
            {
                var trustCache = ProcTrust[pid];
                // Only a trusted entry is reused, and only while under 30 minutes old and the
                // process now holding the pid started before it was recorded. For example, an
                // entry trusted at 10:00 gives true from the cache at 10:20 for the same process,
                // but is checked again at 10:31.
                if (trustCache.Item2 && trustCache.Item1.AddMinutes(30) > DateTime.Now && StartedBefore(pid, trustCache.Item1))
                {
                    return true;
                }
            }

            bool ret;
            try
            {
                // A process with a package family name counts as trusted without checking its
                // file.
                if (WinRtUtil.GetPackageFamilyName(pid) != null)
                {
                    ProcTrust[pid] = new Tuple<DateTime, bool>(DateTime.Now, true);
                }
                else
                {
                    // Otherwise the executable is judged by its signature, since no hash is
                    // passed.
                    var path = ProcessHelper.GetProcessFullPath(pid);
                    ProcTrust[pid] = new Tuple<DateTime, bool>(
                        DateTime.Now, FileTrustValidator.IsAssemblyTrusted(path)
                    );
                }

                // Read back from the dictionary, so a value written by another thread for the same
                // pid in between is what gets returned.
                ret = ProcTrust[pid].Item2;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// A process id is reused only after its process has ended, so a process that started
        /// before the time is the one whose trust was recorded then.
        /// </summary>
        private static bool StartedBefore(uint pid, DateTime time)
        {
            try
            {
                // Throws when no process has the id; the catch returns false, which forces a fresh
                // check.
                using (var process = Process.GetProcessById((int)pid))
                {
                    return process.StartTime < time;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsArmSystem()
        {
            // The current process's handle is passed and only the native machine value is read;
            // 0xAA64 is the ARM64 machine type.
            NativeMethods.IsWow64Process2(Process.GetCurrentProcess().Handle, out var _, out var nativeMachine);
            return nativeMachine == 0xAA64;
        }
    }
}
