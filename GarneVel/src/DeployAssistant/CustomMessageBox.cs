/*
 * Shows a modal WPF message dialog, OK-only or Yes/No, that can be owned by an external native
 * window handle, and reports the user's choice through messageBoxResult. The constructor attaches
 * that owner and disables it. Loaded sizes the window from the measured message text, shows the
 * matching button panel, applies the theme and centers the window over the owner. Closing stops
 * the theme timer and re-enables the owner. The theme comes from registry values read through
 * ReadReg, and a one-second timer re-checks it and restyles the window when it changes.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DeployAssistant
{
    /// <summary>
    /// CustomMessageBox.xaml の相互作用ロジック
    /// </summary>
    public partial class CustomMessageBox : Window
    {



        /// <summary>
        /// Answer read by the caller after the dialog closes. OK dialogs set it to true on load, so
        /// any way of closing them reports true. Yes/No dialogs start at false and become true only
        /// through the Yes button or the Y key.
        /// </summary>
        public bool messageBoxResult { get; set; } = false;

        private string _title;
        private string _msg;
        /// <summary>
        /// Current theme, shared by Loaded, the timer tick, SetDarkModeUI, SetDarkModeButton and
        /// Button1_Loaded.
        /// </summary>
        private bool isDarkMode = false; // ダークモードのフラグ
        /// <summary>
        /// Polls the theme every second. It is started only for non-commercial installs and is
        /// stopped in Closing so no tick runs after the window is gone.
        /// </summary>
        private DispatcherTimer timerWindow = new DispatcherTimer();
        private DialogType _dialogType;
        private const int GWL_HWNDPARENT = -8;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        #region コンストラクタ
        private WindowInteropHelper helperShowDialog;
        /// <summary>
        /// Native owner handle; IntPtr.Zero means there is no owner, and owner attachment,
        /// centering and re-enabling are then all skipped.
        /// </summary>
        IntPtr parentHwnd;
        /// <summary>
        ///  UWPアプリのウインドウハンドルを親ウインドウにして表示
        /// </summary>
        /// <param name="intPtr">親ウインドウのハンドル</param>
        /// <param name="dialogType">YN or OK</param>
        /// <param name="title">タイトル</param>
        /// <param name="msg">メッセージ</param>
        public CustomMessageBox(IntPtr intPtr, DialogType dialogType, string title, string msg)
        {
            _title = title;
            _msg = msg;
            // The owner must be attached before InitializeComponent and before the window shows,
            // because WindowInteropHelper.Owner has to be set before the native window exists.
            _dialogType = dialogType;
            Height = 300;
            parentHwnd = intPtr;
            ShowDialogWithUwpParent();
            InitializeComponent();
            Loaded += CustomMessageBox_Loaded;
            Closing += CustomMessageBox_Closing;
        }
        #endregion

        #region Win32API
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        extern static bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnableWindow")]
        extern static IntPtr EnableWindow(IntPtr hWndChild, bool falg);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);


        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        #endregion

        /// <summary>
        /// テキストの描画サイズを計測する
        /// </summary>
        public static Size MeasureText(string text, FontFamily fontFamily, double fontSize, FontWeight fontWeight, FontStyle fontStyle)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new Size(0, 0); // 空文字列の場合はサイズが0
            }
            if (fontFamily == null)
            {
                fontFamily = new FontFamily("Segoe UI");
            }

            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(fontFamily, fontStyle, fontWeight, FontStretches.Normal),
                fontSize,
                Brushes.Black);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Opens the hive writable in the 64-bit view on a 64-bit OS, so a 32-bit process does not
        /// land in the redirected view. It creates the subkey if it is missing and stores defValue,
        /// with RegistryKey.SetValue choosing the registry type from the runtime type (int gives
        /// DWORD, string gives REG_SZ). Any failure, such as missing rights on HKLM, is swallowed.
        /// local defaults to false, which means HKCU.
        /// </summary>
        public static void WirteReg<T>(string key, string item, T defValue, bool local = false)
        {
            try
            {
                var regLocal = RegistryKey.OpenBaseKey(local ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                var key_target = regLocal?.OpenSubKey(key, true);
                if (key_target == null)
                {
                    key_target = regLocal.CreateSubKey(key, true);
                }
                key_target?.SetValue(item, defValue);
                key_target?.Dispose();
                regLocal?.Dispose();
            }
            catch { }
        }

        public static void InitTheme(int themeid, bool isdark)
        {
            // An absent value reads as 0, so calling with themeid 0 on a fresh profile writes
            // nothing; any other value is written only when it differs from the stored one.
            var regmode = ReadReg<int>("Software\\CALTETIX\\MachineInfo", "thememode", 0, false);
            if (themeid != regmode)
            {
                WirteReg("Software\\CALTETIX\\MachineInfo", "thememode", themeid);
            }
        }

        private void CustomMessageBox_Loaded(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before display and measurement so leading or trailing newlines
            // add no height.
            _msg = _msg.Trim();
            Title = _title;
            textBlock.Text = _msg;
            double width = 0, height = 0;

            // The text is split only on '\n', so a '\r' from CRLF text stays at the end of each
            // piece. Empty pieces are skipped so blank lines add no height.
            var messages = _msg.Split('\n');

            for (int i = 0; i < messages.Length; i++)
            {
                if (0 < messages[i].Length)
                {
                    var size = MeasureText(messages[i],
                        textBlock.FontFamily,
                        textBlock.FontSize,
                        textBlock.FontWeight,
                        textBlock.FontStyle);

                    width = Math.Max(width, size.Width);
                    // Each non-empty line adds at least 18 DIP. For example, three lines each
                    // measured at 16 high give a height of 54.
                    height += Math.Max(size.Height, 18.0);
                }
            }

            var tsize = MeasureText(_msg,
                        textBlock.FontFamily,
                        textBlock.FontSize,
                        textBlock.FontWeight,
                        textBlock.FontStyle);

            // Width is the widest line of the whole message plus 80 for margins. Height is the
            // per-line sum plus the button panel and 90 for the title bar and padding; with the 54
            // above and a 40-high panel, that is 184.
            this.Width = tsize.Width + 80;
            this.Height = height + btnpanel.ActualHeight + 90;

            if (_dialogType == DialogType.OK)
            {
                btnpanelok.Visibility = Visibility.Visible;
                btnpanelyesno.Visibility = Visibility.Hidden;
                okbtn.Focus();
                // Preset to true here because an OK dialog has no negative answer.
                messageBoxResult = true;
            }
            else
            {
                btnpanelyesno.Visibility = Visibility.Visible;
                btnpanelok.Visibility = Visibility.Hidden;
                yesbtn.Focus();
            }

            var light = (Color)ColorConverter.ConvertFromString("#FFFFFF");
            // Starts every dialog on white; SetDarkModeUI replaces this only when dark mode is on.
            mainGrid.Background = new SolidColorBrush(light);

            // ダークモードが有効かチェック
            isDarkMode = IsDarkModeEnabled();

            // ダークモードのスタイルをセット
            if (isDarkMode)
            {
                SetDarkModeUI();
            }

            // Centering must follow the sizing above because it reads Width and Height.
            SetCenterWindow();

            //商用版はテーマの切替を監視しない
            if(IsCommercial())
            {
                return;
            }
            timerWindow.Interval = TimeSpan.FromSeconds(1);
            timerWindow.Tick += timerWindow_Tick;
            timerWindow.Start();

        }

        /// <summary>
        /// テーマの切替を監視する
        /// </summary>
        private void timerWindow_Tick(object sender, EventArgs e)
        {
            bool newIsDarkMode = IsDarkModeEnabled();
            if (newIsDarkMode != isDarkMode)
            {
                isDarkMode = newIsDarkMode;
                SetDarkModeUI();
            }
        }

        /// <summary>
        /// Builds a new style on each call. Replacing the template drops the default button chrome,
        /// so hover and press feedback come only from the two triggers. Both triggers darken the
        /// border named rootBorder to the same shade.
        /// </summary>
        private Style CreateCustomButtonStyle()
        {
            Style buttonStyle = new Style(typeof(Button)); // Button型の新しいスタイルを作成
            buttonStyle.Setters.Add(new Setter(Button.ForegroundProperty, Brushes.White));

            ControlTemplate buttonTemplate = new ControlTemplate(typeof(Button));

            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "rootBorder";
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)));
            borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)));

            FrameworkElementFactory contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenterFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenterFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            borderFactory.AppendChild(contentPresenterFactory);
            buttonTemplate.VisualTree = borderFactory;

            // ホバー時のテンプレートのトリガーを設定
            Trigger isMouseOverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            isMouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x29, 0x29, 0x29)), "rootBorder"));
            buttonTemplate.Triggers.Add(isMouseOverTrigger);

            // クリック時のテンプレートのトリガーを設定
            Trigger isPressedTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            isPressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x29, 0x29, 0x29)), "rootBorder"));
            buttonTemplate.Triggers.Add(isPressedTrigger);

            buttonStyle.Setters.Add(new Setter(Button.TemplateProperty, buttonTemplate));

            return buttonStyle;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            messageBoxResult = true;
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            messageBoxResult = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            messageBoxResult = false;
            Close();
        }

        // ダークモード用のUI設定
        private void SetDarkModeUI()
        {
            if (isDarkMode)
            {
                this.Style = this.FindResource("DynamicWindowStyleDarkMode") as Style;
                this.Resources["headerTitle"] = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));
                this.Foreground = new SolidColorBrush(Colors.White);
                mainGrid.Background = new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x4A));
                btnpanel.Background = new SolidColorBrush(Color.FromRgb(0x64, 0x64, 0x64));

            }
            else
            {
                this.Style = this.FindResource("DynamicWindowStyle") as Style;
                this.Resources["headerTitle"] = new SolidColorBrush(Color.FromRgb(0xF0, 0xF3, 0xF9));
                this.Foreground = new SolidColorBrush(Colors.Black);
                mainGrid.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                btnpanel.Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));
            }

            SetDarkModeButton(okbtn);
            SetDarkModeButton(yesbtn);
            SetDarkModeButton(nobtn);
        }

        private void SetDarkModeButton(Button button)
        {
            if (button == null) return;
            // A null style in light mode returns the buttons to their default or implicit style.
            button.Style = isDarkMode ? CreateCustomButtonStyle() : null;
            button.FocusVisualStyle = isDarkMode ? (Style)Resources["FocusVisualDarkMode"] : (Style)Resources["FocusVisual"];
        }

        /// <summary>
        /// Returns defValue when the key is absent, when the item is absent, or on any exception.
        /// That includes an InvalidCastException when the stored value's type differs from T, for
        /// example a string stored where int is requested. Unlike WirteReg, local defaults to true
        /// here, which means HKLM.
        /// </summary>
        public static T ReadReg<T>(string key, string item, T defValue, bool local = true)
        {
            try
            {
                RegistryKey regLocal = null;
                RegistryKey key_target = null;

                if (local)
                {
                    regLocal = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                }
                else
                {
                    regLocal = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                }

                key_target = regLocal?.OpenSubKey(key, false);
                if (key_target != null)
                {
                    defValue = (T)key_target.GetValue(item, defValue);
                }
                key_target?.Dispose();
                regLocal?.Dispose();
            }
            catch { }
            return defValue;
        }

        private bool IsCommercial()
        {
            //商用版チェック用レジストリ登録
            var ProductFamily = ReadReg("Software\\CALTETIX\\MachineInfo", "ProductFamily", "");
            return ProductFamily.Equals("commercial", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ダークモード有効かをチェック
        /// </summary>
        private bool IsDarkModeEnabled()
        {
            //商用版は常にライトモード
            if (IsCommercial())
            {
                return false;
            }

            // In the application's own value, 0 means follow Windows and 2 means dark. Any other
            // value, such as 1, means light.
            var regmode = ReadReg("Software\\CALTETIX\\MachineInfo", "thememode", 0, false);
            if (regmode == 0)
            {
                // Windows stores 0 under AppsUseLightTheme when apps use dark mode. A missing
                // value defaults to 1, which means light, so thememode 0 with AppsUseLightTheme 0
                // resolves to 2 and returns true.
                var reg = ReadReg("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 1, false);
                if (reg == 0)
                {
                    regmode = 2;
                }
                else
                {
                    regmode = 1;
                }
            }

            return regmode == 2;
        }

        private void winCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Yes/No dialogs ignore the title-bar close button so the user has to answer
            // explicitly.
            if (_dialogType == DialogType.OK)
            {
                this.Close();
            }
            else
            {
                return;
            }
        }

        private void Button1_Loaded(object sender, RoutedEventArgs e)
        {
            Button thisButton = sender as Button;
            // For Yes/No dialogs the close button gets a disabled-looking template and leaves the
            // tab order. The template is picked from isDarkMode as it stands when the button
            // loads.
            if (_dialogType != DialogType.OK && thisButton != null)
            {
                thisButton.IsTabStop = false;
                thisButton.Template = isDarkMode ? (ControlTemplate)Resources["disableCloseButtonTemplateDarkMode"] : (ControlTemplate)Resources["disableCloseButtonTemplate"];
            }
            else if (thisButton != null)
            {
                thisButton.FocusVisualStyle = isDarkMode ? (Style)Resources["FocusVisualDarkMode"] : (Style)Resources["FocusVisual"];
            }
            // Sets the accessible name that screen readers announce for the close button.
            AutomationProperties.SetName(thisButton, "閉じる");
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Y and N keys answer Yes/No dialogs on key release; OK dialogs ignore them.
            if (_dialogType != DialogType.OK)
            {
                if (e.Key == Key.N)
                {
                    messageBoxResult = false;
                    this.Close();
                }
                else if (e.Key == Key.Y)
                {
                    messageBoxResult = true;
                    this.Close();
                }
            }
        }

        /// <summary>
        /// UWPの親ウインドウでダイアログを表示させる
        /// </summary>
        private void ShowDialogWithUwpParent()
        {
            // Owning the dialog by the native handle keeps it above that window. Disabling the
            // owner blocks its input until Closing re-enables it.
            if (parentHwnd == IntPtr.Zero) return;
            helperShowDialog = new WindowInteropHelper(this);
            helperShowDialog.Owner = parentHwnd;
            //親ウインドウを非アクティブ化する
            if (helperShowDialog.Owner != IntPtr.Zero)
            {
                EnableWindow(helperShowDialog.Owner, false);
            }
        }

        /// <summary>
        /// 親ウインドウをアクティブ化する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CustomMessageBox_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            timerWindow.Stop();
            // The owner is re-enabled and activated while this window still exists so activation
            // returns to the owner rather than to another application.
            if (parentHwnd == IntPtr.Zero) return;
            EnableWindow(helperShowDialog.Owner, true);
            //フォアグラウンドにする
            SetForegroundWindow(helperShowDialog.Owner);
        }

        /// <summary>
        /// 基準となるウインドウ(parentWindow)の中央にウインドウを配置する
        /// </summary>
        private void SetCenterWindow()
        {
            if (parentHwnd == IntPtr.Zero) return;
            //dpiを取得する
            float dpi = 1.0f;
            // Reads the primary display's DPI through a 1×1 GDI+ bitmap; 96 DPI gives a scale of
            // 1.0 and 144 DPI gives 1.5.
            using (var img = new System.Drawing.Bitmap(1, 1))
            using (var graphics = System.Drawing.Graphics.FromImage(img))
            {
                dpi = graphics.DpiX / 96;
            }

            RECT rect = new RECT();
            GetWindowRect(parentHwnd, out rect);

            // GetWindowRect works in physical pixels, so the dialog's DIP size is scaled up,
            // centered, and the result is scaled back to DIP. For example, at scale 1.5 with the
            // owner spanning 100 to 1300 and Width 400 (600 px), left is 100 + (1200 - 600) / 2 =
            // 400 px, so Left is about 266.7 DIP.
            double left = rect.left + ((rect.right - rect.left) - (this.Width * dpi)) / 2.0;
            double top = rect.top + ((rect.bottom - rect.top) - (this.Height * dpi)) / 2.0;
            this.Left = left / dpi;
            this.Top = top / dpi;
        }
    }
}
