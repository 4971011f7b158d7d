/*
 * Watches the console display power state and forwards each on or off change as a named-pipe
 * message. Initialize passes the main window to RegCallBack, which registers for display-state
 * power notifications and adds a window hook. PowerSettingHook filters power broadcasts for that
 * setting, and ChangeMonitorState maps the reported value to MonitorOff or MonitorOn. Finialize
 * releases the hook and registration saved by RegCallBack, so it has nothing to release unless
 * registration succeeded. Every step logs its begin and end, and logs and swallows exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Windows.Foundation.Collections;
using Windows.Storage;
using GarneVel.DeployAssistant.IPC;
using CALTETIX.Modern.Utilities.Assistant.Logging;

namespace DeployAssistant
{
    public class MonitorStateController
    {
        public bool NeedToRestartUWP { get; set; }
        /// <summary>
        /// Single shared instance; the private constructor keeps other code from creating a second
        /// one.
        /// </summary>
        public static MonitorStateController Instance { get; } = new MonitorStateController();
        /// <summary>
        /// Handle returned by registration, kept so Finialize can pass it back to unregister; stays
        /// IntPtr.Zero until RegCallBack reaches the registration call.
        /// </summary>
        private IntPtr _screenStateNotify = IntPtr.Zero;
        /// <summary>
        /// Window source the hook was added to; null if registration never ran or FromHwnd found no
        /// source, in which case no hook exists.
        /// </summary>
        private HwndSource _hwndSource = null;
        private MonitorStateController()
        {
        }

        public void Initialize()
        {
            Logger.Log(LogSeverity.Information, "MonitorStateController Initialize begin");
            try
            {
                // If MainWindow is null, RegCallBack logs and returns without registering
                // anything.
                RegCallBack(System.Windows.Application.Current.MainWindow);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController Initialize has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Information, "MonitorStateController Initialize end");
        }

        public void Finialize()
        {
            Logger.Log(LogSeverity.Information, "MonitorStateController Finialize begin");
            try
            {
                if (_hwndSource != null)
                {
                    // Runs inside the same try as the unregister call, so an exception here skips
                    // unregistering.
                    _hwndSource.RemoveHook(PowerSettingHook);
                }

                PowerUtility.UnregisterPowerSettingNotification(_screenStateNotify);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController Finialize has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Information, "MonitorStateController Finialize end");
        }

        public void RegCallBack(Window window)
        {
            Logger.Log(LogSeverity.Information, "MonitorStateController RegCallBack begin");
            try
            {
                if (window == null)
                {
                    Logger.Log(LogSeverity.Information, "MonitorStateController windows is null");
                    return;
                }

                WindowInteropHelper interop = new WindowInteropHelper(window);
                // EnsureHandle creates the native handle if the window has not been shown yet, so
                // registration can happen before the window appears.
                IntPtr windowHandle = interop.EnsureHandle();

                // Asks for power broadcasts about the display-state setting to be sent to this
                // window handle.
                _screenStateNotify = PowerUtility.RegisterPowerSettingNotification(windowHandle, ref PowerUtility.GUID_CONSOLE_DISPLAY_STATE, 0);
                _hwndSource = HwndSource.FromHwnd(windowHandle);
                if (_hwndSource != null)
                {
                    // The hook sees every message to the window; PowerSettingHook picks out the
                    // power broadcasts.
                    _hwndSource.AddHook(PowerSettingHook);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController RegCallBack has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Information, "MonitorStateController RegCallBack end");
        }

        public static void MonitorOff()
        {
            Logger.Log(LogSeverity.Information, "MonitorStateController MonitorOff begin");
            try
            {
                NamedPipeHelper.Instance.SendMessage("monitor_off");
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController MonitorOff has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Information, "MonitorStateController MonitorOff end");
        }

        public static void MonitorOn()
        {
            Logger.Log(LogSeverity.Information, "MonitorStateController MonitorOn begin");
            try
            {
                NamedPipeHelper.Instance.SendMessage("monitor_on");
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController MonitorOn has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Information, "MonitorStateController MonitorOn end");
        }

        private IntPtr PowerSettingHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                // Only a power-setting-change broadcast carries a POWERBROADCAST_SETTING in
                // lParam, so both checks come before reading it.
                if (msg == PowerUtility.WM_POWERBROADCAST)
                {
                    if (wParam.ToInt32() == PowerUtility.PBT_POWERSETTINGCHANGE)
                    {
                        // Copies the native structure that lParam points to into a managed value.
                        PowerUtility.POWERBROADCAST_SETTING PBS = (PowerUtility.POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(PowerUtility.POWERBROADCAST_SETTING));

                        if (PBS.PowerSetting == PowerUtility.GUID_CONSOLE_DISPLAY_STATE)
                        {
                            ChangeMonitorState(PBS.Data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController PowerSettingHook has exception: " + ex.Message);
            }

            // Returns zero and leaves handled false, so the message continues through normal
            // window processing.
            return IntPtr.Zero;
        }

        private void ChangeMonitorState(int iData)
        {
            Logger.Log(LogSeverity.Information, string.Format("MonitorStateController ChangeMonitorState begin idate: {0}", iData));
            try
            {
                // 0 sends monitor_off, 1 sends monitor_on; any other value, for example 2, is
                // logged and ignored.
                switch (iData)
                {
                    case 0:
                        MonitorOff();
                        break;
                    case 1:
                        MonitorOn();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "MonitorStateController ChangeMonitorState has exception: " + ex.Message);
            }

            Logger.Log(LogSeverity.Information, "MonitorStateController ChangeMonitorState end");
        }
    }
}
