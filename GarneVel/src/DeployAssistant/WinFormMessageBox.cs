/*
 * Shows a borderless modal message box with a draggable title bar, a message area and either an OK
 * button or Yes/No buttons, coloured light or dark from registry settings. The private constructor
 * builds all controls through InitializeComponents, which lays the message lines into fixed-height
 * rows and ends by calling UpdateTheme. Show runs the dialog and returns Result, which the button
 * clicks, the Y/N keys and the title close button set before the form closes. When the Windows app
 * setting decides the theme, a one-second timer rechecks it and reapplies the colours until the
 * form closes.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Threading;
using MessageBox = System.Windows.Forms.MessageBox;

namespace DeployAssistant
{
    public class WinFormMessageBox : Form
    {
        /// <summary>
        /// Colours of the OK and No buttons. UpdateTheme replaces them and the hover handlers read
        /// them, so UpdateTheme has to run before any hover.
        /// </summary>
        private ThemeMode buttonTheme = null;

        // カーブ時のCapRound対策 Start
        [DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn
            (int nLeftRect, int nTopRect, int nRightRect, int nBottomRect,
             int nWidthEllipse, int nHeightEllipse);
        /// <summary>
        /// Frees the GDI region handle that OnPaint creates on each paint.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
        // カーブ時のCapRound対策 End

        public DialogResult Result { get; private set; }
        /// <summary>
        /// Polls the theme setting. It is started only when the theme follows Windows, and it is
        /// stopped in FormClosed.
        /// </summary>
        DispatcherTimer timerWindow = new DispatcherTimer();
        string strFamilyName = "BIZ UDPゴシック";
        private Panel titleBarPanel;
        private Label titleLabel;
        private Button btnOk;
        private Button btnCancel;
        /// <summary>
        /// Pixel height of every message row. InitializeComponents replaces this default with a
        /// scaled value.
        /// </summary>
        private int rowHeight = 20;
        /// <summary>
        /// Close button size in unscaled pixels at 96 DPI; GetDpiScaleY scales it.
        /// </summary>
        private const int ButtonWidth = 37;
        private const int ButtonHeight = 24;
        private int _cornerRadius = 16; // カーブのサイズ

        private DisableClickButton closeButton;
        private Panel buttonPanel;
        private MessageBoxButtons messageBoxButtons;
        /// <summary>
        /// Theme currently applied. The timer compares it with a fresh reading to detect a change.
        /// </summary>
        private bool _bDarkmode;
        TableLayoutPanel messagePanel;
        Panel messagePanelborder;
        /// <summary>
        /// Last DPI ratio computed by GetDpiScaleY; every call overwrites it.
        /// </summary>
        private float _dpiScaleY = 1.0f;

        private WinFormMessageBox(string title, string message, MessageBoxButtons buttons, System.Drawing.Size sizeWindow)
        {
            messageBoxButtons = buttons;
            // The theme is read before the controls are built, because InitializeComponents
            // finishes by colouring them from this value.
            _bDarkmode = IsDarkModeEnabled();
            Name = "DarkModeMessageBox";

            InitializeComponents(title, message, buttons, sizeWindow);

            // KeyPreview lets the form see the Y and N keys even while a button has focus.
            KeyPreview = true;
            this.KeyDown += WinFormMessageBox_KeyDown;

            DoubleBuffered = true;

            //Thememode設定取得
            // The timer is only needed when following the Windows setting. A commercial machine is
            // always light, and a non-zero thememode fixes the theme, so neither can change while
            // the box is open.
            if (IsCommercial() || GetUseThememode() != 0)
            {
                return;
            }

            timerWindow.Interval = TimeSpan.FromSeconds(1);
            timerWindow.Tick += timerWindow_Tick;
            timerWindow.Start();

            // The handler is attached only on this path, because its one job is to stop the timer
            // started just above.
            FormClosed += WinFormMessageBox_FormClosed;
        }

        private void WinFormMessageBox_FormClosed(object sender, FormClosedEventArgs e)
        {
            timerWindow.Stop();
        }

        /// <summary>
        /// Fires once a second. It reapplies the colours only when the dark-mode reading differs
        /// from the applied one, so an unchanged setting costs only the registry reads.
        /// </summary>
        void timerWindow_Tick(object sender, EventArgs e)
        {
            bool newMode = IsDarkModeEnabled();
            if (_bDarkmode != newMode)
            {
                _bDarkmode = newMode;
                UpdateTheme();
            }
        }

        private void WinFormMessageBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The Y and N shortcuts act only while btnCancel is visible, which
            // InitializeComponents allows only for YesNo. In OK mode this handler does nothing.
            if (btnCancel.Visible)
            {
                if (e.KeyCode == Keys.Y)
                {
                    e.Handled = true;
                    Result = DialogResult.Yes;
                    Close();
                    return;
                }
                else if (e.KeyCode == Keys.N)
                {
                    e.Handled = true;
                    Result = DialogResult.No;
                    Close();
                    return;
                }
            }
        }

        private ThemeMode InitButtonTheme(bool bDrak)
        {
            ThemeMode buttonTheme = new ThemeMode
            {
                BackColor = System.Drawing.Color.FromArgb(253, 253, 253),               // #FDFDFD
                ForeColor = System.Drawing.Color.FromArgb(0, 0, 0),                     // #000000
                hoverBackColor = System.Drawing.Color.FromArgb(224, 238, 249),          // #E0EEF9
                borderColor = System.Drawing.Color.FromArgb(100, 100, 100),             // #646464
                hoverBorderColor = System.Drawing.SystemColors.Highlight
            };

            // The dark set replaces the light one entirely, so any member it leaves unset keeps
            // whatever ThemeMode gives it.
            if (bDrak)
            {
                // ダークモード時
                buttonTheme = new ThemeMode
                {
                    BackColor = System.Drawing.Color.FromArgb(66, 66, 66), // #424242
                    borderColor = System.Drawing.Color.FromArgb(66, 66, 66),  // #424242
                    ForeColor = System.Drawing.Color.FromArgb(255, 255, 255),               // #FFFFFF
                    hoverBackColor = System.Drawing.Color.FromArgb(42, 42, 42),             // #2A2A2A
                    hoverBorderColor = System.Drawing.Color.FromArgb(42, 42, 42),           // #2A2A2A
                };
            }

            return buttonTheme;
        }

        private ThemeMode InitCloseButtonTheme(bool bDrak)
        {
            ThemeMode buttonTheme = new ThemeMode
            {
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(12, 12, 12),
                hoverForeColor = Color.FromArgb(255, 255, 255),
                hoverBackColor = Color.FromArgb(196, 43, 28),               // #C42B1C
                DisableForeColor = Color.FromArgb(180, 180, 180),           // #B4B4B4
            };

            // Unlike the other builders, dark mode here changes only the two text colours and
            // keeps the transparent back and the red hover.
            if (bDrak)
            {
                // ダークモード時
                buttonTheme.ForeColor = Color.FromArgb(255, 255, 255);               // #FFFFFF
                buttonTheme.DisableForeColor = Color.FromArgb(120, 120, 120);        // #787878
            }

            return buttonTheme;
        }

        private ThemeMode InitButtonPanelTheme(bool bDrak)
        {
            ThemeMode buttonPanelTheme = new ThemeMode
            { 
                BackColor = System.Drawing.Color.FromArgb(240, 240, 240),       // #F0F0F0
                ForeColor = System.Drawing.Color.FromArgb(0, 0, 0),             // #000000
            };
            if (bDrak)
            {
                // ダークモード時
                buttonPanelTheme = new ThemeMode
                {
                    BackColor = System.Drawing.Color.FromArgb(100, 100, 100),   // #646464
                    ForeColor = System.Drawing.Color.FromArgb(255, 255, 255),   // #FFFFFF
                };
            }
            return buttonPanelTheme;
        }

        private ThemeMode InitMessageTheme(bool bDrak)
        {
            ThemeMode themeMessage = new ThemeMode
            {
                BackColor = System.Drawing.Color.FromArgb(255, 255, 255),               // #FFFFFF
                ForeColor = System.Drawing.Color.FromArgb(0, 0, 0),                     // #000000
                borderColor = System.Drawing.Color.FromArgb(230, 230, 230)              // #E6E6E6
            };

            if (bDrak)
            {
                // ダークモード時
                themeMessage = new ThemeMode
                {
                    borderColor = System.Drawing.Color.FromArgb(74, 74, 74),               // #4A4A4A
                    BackColor = System.Drawing.Color.FromArgb(74, 74, 74),                 // #4A4A4A
                    ForeColor = System.Drawing.Color.FromArgb(255, 255, 255),              // #FFFFFF
                };
            }

            return themeMessage;
        }

        private ThemeMode InitMainTheme(bool bDrak)
        {
            ThemeMode themeMessage = new ThemeMode
            {
                BackColor = System.Drawing.Color.FromArgb(243, 243, 243),               // #F3F3F3
                ForeColor = System.Drawing.Color.FromArgb(0, 0, 0),                     // #000000
            };

            if (bDrak)
            {
                // ダークモード時
                themeMessage = new ThemeMode
                {
                    BackColor = System.Drawing.Color.FromArgb(100, 100, 100),               // #646464
                    ForeColor = System.Drawing.Color.FromArgb(255, 255, 255),               // #FFFFFF
                };
            }

            return themeMessage;
        }

        private int GetDpiScaleY(int height)
        {
            // DpiY is read from a Graphics on a 1×1 bitmap, which needs no window handle, so this
            // can run from the constructor.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bmp))
            {
                _dpiScaleY = graphics.DpiY / 96f;
            }
            // The result is truncated, e.g. 48 becomes 60 at 120 DPI and 37 becomes 55 at 144 DPI
            // (55.5).
            height = (int)(_dpiScaleY * height);

            return height;
        }

        private void InitializeComponents(string title, string message, MessageBoxButtons buttons, System.Drawing.Size sizeWindow)
        {
            // フォーム全体設定
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Size = sizeWindow;
            Padding = new Padding(1);
            // The requested height is divided by 1.25 and then DPI-scaled, so at 120 DPI (scale
            // 1.25) it comes back unchanged, e.g. 200 → 160 → 200. At 96 DPI it shrinks to 160.
            int height = (int)(Height / 1.25f);
            Height = GetDpiScaleY(height);


            // タイトルバー全体
            titleLabel = new Label
            {
                Text = title,
                Dock = System.Windows.Forms.DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 3, 0, 3),
                Font = new System.Drawing.Font(strFamilyName, 8.25f, FontStyle.Regular),
            };

            // The title bar is 32 px at 96 DPI, scaled like every other size here.
            titleBarPanel = new Panel { Height = GetDpiScaleY(32), Dock = System.Windows.Forms.DockStyle.Top };

            // 閉じるボタン
            closeButton = new DisableClickButton
            {
                DialogResult = DialogResult.OK,
                Dock = System.Windows.Forms.DockStyle.Right,
                Width = GetDpiScaleY(ButtonWidth),
                Height = GetDpiScaleY(ButtonHeight),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Enabled= true,
                
                FlatAppearance = { BorderSize = 0 },
                AllowClick = (messageBoxButtons == MessageBoxButtons.OK) // OKのみ可能
            };

            // Wraps the message table. Its 3 px left and 1 px right padding show its own back
            // colour, which UpdateTheme takes from the main theme, as thin side strips.
            messagePanelborder = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(3, 0, 1, 0),
            };

            // メセージエリア     
            messagePanel = new TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 0,
                Padding = new Padding(0)
            };

            // ボタンエリア
            buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = GetDpiScaleY(48),
                Padding = new Padding(10, 12, 10, 12)
            };

            // Default OK size. YesNo mode resizes it twice below, first to the scaled 88×29 and
            // then to the measured common width.
            btnOk = new Button
            {
                Font = new System.Drawing.Font(strFamilyName, 7.65f),
                Text = "OK",
                DialogResult = DialogResult.OK,
                Size = new System.Drawing.Size(GetDpiScaleY(72), GetDpiScaleY(26)),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1 },
                Dock = DockStyle.Right,
                Margin = new Padding(3, 0, 3, 0)
            };
            btnOk.MouseEnter += ButtonMouseEnter;
            btnOk.MouseLeave += ButtonMouseLeave;

            // Serves as the No button. It is visible only in YesNo mode, and that visibility also
            // gates the Y/N keys.
            btnCancel = new Button
            {
                Text = "いいえ(N)",
                Font = new System.Drawing.Font(strFamilyName, 7.65f),
                DialogResult = DialogResult.No,
                Size = new System.Drawing.Size(GetDpiScaleY(88), GetDpiScaleY(29)),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1 },
                Visible = buttons == MessageBoxButtons.YesNo,
                Dock = DockStyle.Right,
                Margin = new Padding(3, 0, 3, 0)
            };
            // Result is set before Close because Show returns Result, not the value ShowDialog
            // gives back.
            btnCancel.Click += (s, e) => { Result = DialogResult.No; Close(); };
            btnCancel.MouseEnter += ButtonMouseEnter;
            btnCancel.MouseLeave += ButtonMouseLeave;

            // ボタンエリアへの登録
            if (buttons == MessageBoxButtons.YesNo)
            {
                btnOk.Text = "はい(Y)";
                btnOk.Size = new Size(GetDpiScaleY(88), GetDpiScaleY(29));
                btnCancel.Size = new Size(GetDpiScaleY(88), GetDpiScaleY(29));
                buttonPanel.Controls.Add(btnOk);
                Panel spacer = new Panel
                {
                    Dock = DockStyle.Right,
                    Width =GetDpiScaleY(14) 
                };
                buttonPanel.Controls.Add(spacer);
                buttonPanel.Controls.Add(btnCancel);
                btnOk.Click += (s, e) => { Result = DialogResult.Yes; Close(); };
            }
            else
            {
                buttonPanel.Controls.Add(btnOk);
                btnOk.Click += (s, e) => { Result = DialogResult.OK; Close(); };
                // The title-bar close button answers only here, and answers OK as well.
                closeButton.Click += (s, e) => Result = DialogResult.OK;
            }

            // ベース部品への登録
            messagePanelborder.Controls.Add(messagePanel);
            Controls.Add(messagePanelborder);
            Controls.Add(buttonPanel);

            titleBarPanel.Controls.Add(titleLabel);
            titleBarPanel.Controls.Add(closeButton);
            Controls.Add(titleBarPanel);

            // メセージ内容の処理
            float maxWidth = 0;
            float allHeight = 0;
            // Splits on '\n' only, so a '\r' from "\r\n" stays at the end of each piece, and a
            // trailing newline yields a final empty piece.
            string[] lines = message.Split('\n');
            
            if (lines.Length != 0)
            {
                // nLast is 1 when the message ends with a newline, so that empty last piece is not
                // counted when the lines are centred.
                int nLast = (lines[lines.Length - 1].Length == 0) ? 1 : 0;

                // メセージラベル追加前に列数取得
                for (int i = 0; i < lines.Length; i++)
                {
                    SizeF size;
                    using (var font = new Font(strFamilyName, 8f))
                    {
                        // Each line is measured with 12 extra spaces inserted, which widens the
                        // estimate. The widest line later sets the form width.
                        size = MeasureStringWidth(lines[i], font, 12);
                    }
                    maxWidth = Math.Max(maxWidth, size.Width);
                    // allHeight keeps the tallest single line, not a sum of lines.
                    allHeight = Math.Max(allHeight, size.Height);
                }

                rowHeight = GetDpiScaleY(16);
                // A row is the larger of 16 scaled px and the tallest line plus 4. For example, a
                // 13.5 px line at 96 DPI gives max(17.5, 16) = 17.5, truncated to 17.
                rowHeight = (int)Math.Max(allHeight + 4, rowHeight);

                // メセージの行数
                int nRows = (messagePanel.Height + rowHeight - 1) / rowHeight;
                // nRows is the panel's Height at this point divided by rowHeight, rounded up; e.g.
                // a height of 100 with 17 px rows gives (100+16)/17 = 6. Every row gets the same
                // absolute height.
                messagePanel.RowCount = nRows;
                for (int j = 0; j < nRows; j++)
                {
                    messagePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
                }

                // Centres the text vertically. With 6 rows and a three-line message ending in a
                // newline (4 pieces, nLast 1), start = (6-4+1)/2 = 1. A negative start, from more
                // lines than rows, is clamped to 0.
                int start = (nRows - lines.Length + nLast) / 2;
                if (start <= 0)
                {
                    start = 0;
                }

                for (int k = 0; k < lines.Length; k++)
                {
                    Label label = new Label
                    {
                        Text = lines[k],
                        Font = new Font(strFamilyName, 8f),
                        Dock = DockStyle.Fill,
                        Padding = new Padding(14, 0, 0, 0),
                        TextAlign = ContentAlignment.TopLeft,
                        AutoSize = false                        
                    };

                    messagePanel.Controls.Add(label, 0, k + start);
                }
            }

            // The button width is the larger of btnCancel's current width and its caption measured
            // with 10 inserted spaces. YesNo mode gives both buttons that width so they match.
            SizeF cancelSize = MeasureStringWidth(btnCancel.Text, btnCancel.Font, 10);
            float width = cancelSize.Width;
            width = Math.Max(btnCancel.Width, width);
            int largeWidth = (int)width;

            if (buttons == MessageBoxButtons.YesNo)
            {
                btnOk.Text = "はい(Y)";
                btnOk.Size = new Size(largeWidth, btnOk.Height);
                btnCancel.Size = new Size(largeWidth, btnCancel.Height);
            }

            // The form width is the widest measured line, so the width passed in through
            // sizeWindow is discarded and only its height is used.
            Width = (int)maxWidth;

            // ドラッグ処理
            titleBarPanel.MouseDown += TitleBarMouseDown;
            titleLabel.MouseDown += TitleBarMouseDown;
            // UpdateTheme runs last because it colours the controls created above.
            UpdateTheme();
        }

        public SizeF MeasureStringWidth(string text, Font font, int insertVoid)
        {
            // Empty text measures as 0×0 without any drawing.
            if (text.Length == 0)
            {
                return new SizeF(0, 0);
            }
            int count;
            // Inserts a space after the first character insertVoid times, so "ab" with 12 becomes
            // "a", then 12 spaces, then "b". Text of one character is measured unpadded.
            for (count = 0; (count < insertVoid) && (1 < text.Length); count++, text = text.Insert(1, " ")) ;

            using (var bmp = new Bitmap(1024, 60))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Measures with GDI+ on a scratch bitmap, so no window handle is needed.
                return g.MeasureString(text, font);
            }
        }

        /// <summary>
        /// Rebuilds every theme from _bDarkmode and copies its colours onto each control. It runs
        /// once from InitializeComponents and again from the timer whenever the mode changes.
        /// </summary>
        private void UpdateTheme()
        {
            ThemeMode themeMain = InitMainTheme(_bDarkmode);
            ThemeMode themeMessage = InitMessageTheme(_bDarkmode);
            ThemeMode themeButtonPanel = InitButtonPanelTheme(_bDarkmode);
            ThemeMode buttonCloseTheme = InitCloseButtonTheme(_bDarkmode);
            buttonTheme = InitButtonTheme(_bDarkmode);

            titleLabel.ForeColor = themeMain.ForeColor;
            titleBarPanel.BackColor = themeMain.BackColor;
            if (messageBoxButtons == MessageBoxButtons.OK)
            {
                // 閉じるボタン
                closeButton.BackColor = buttonCloseTheme.BackColor;
                closeButton.ForeColor = buttonCloseTheme.ForeColor;

                // Each call adds another enter/leave pair. The pairs run in the order they were
                // added, so the pair from the latest call sets the final colours.
                closeButton.MouseEnter += (s, e) =>
                {
                    closeButton.BackColor = buttonCloseTheme.hoverBackColor;
                    closeButton.ForeColor = buttonCloseTheme.hoverForeColor;
                };
                closeButton.MouseLeave += (s, e) =>
                {
                    closeButton.BackColor = buttonCloseTheme.BackColor;
                    closeButton.ForeColor = buttonCloseTheme.ForeColor;
                };
            }
            else
            {
                // 閉じるボタン
                closeButton.BackColor = buttonCloseTheme.BackColor;
                // In Yes/No mode the close button uses the disabled grey, and its hover and press
                // back colours equal its normal back, so it shows no reaction. AllowClick already
                // blocks its clicks.
                closeButton.ForeColor = buttonCloseTheme.DisableForeColor;

                closeButton.FlatAppearance.MouseDownBackColor = buttonCloseTheme.BackColor;
                closeButton.FlatAppearance.MouseOverBackColor = buttonCloseTheme.BackColor;
            }
            messagePanel.BackColor = themeMessage.BackColor;
            messagePanel.ForeColor = themeMessage.ForeColor;
            buttonPanel.BackColor = themeButtonPanel.BackColor;
            buttonPanel.ForeColor = themeButtonPanel.ForeColor;

            // ボタン
            btnOk.BackColor = buttonTheme.BackColor;
            btnOk.ForeColor = buttonTheme.ForeColor;
            // The flat border colour comes from the theme, and ButtonMouseEnter/Leave swap it on
            // hover.
            btnOk.FlatAppearance.BorderColor = buttonTheme.borderColor;
            btnOk.FlatAppearance.MouseOverBackColor = buttonTheme.hoverBackColor;
            btnOk.FlatAppearance.MouseDownBackColor = buttonTheme.hoverBackColor;
            

            btnCancel.BackColor = buttonTheme.BackColor;
            btnCancel.ForeColor = buttonTheme.ForeColor;
            btnCancel.FlatAppearance.BorderColor = buttonTheme.borderColor;
            btnCancel.FlatAppearance.MouseOverBackColor = buttonTheme.hoverBackColor;
            btnCancel.FlatAppearance.MouseDownBackColor = buttonTheme.hoverBackColor;

            // The border panel uses the main back colour so the side strips match the title bar.
            messagePanelborder.BackColor = themeMain.BackColor;
        }

        private void ButtonMouseEnter(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                // Hover changes only the border here. The hover back colour comes from
                // FlatAppearance.MouseOverBackColor, set in UpdateTheme.
                btn.FlatAppearance.BorderColor = buttonTheme.hoverBorderColor;
            }
        }

        private void ButtonMouseLeave(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                btn.FlatAppearance.BorderColor = buttonTheme.borderColor;
            }
        }

        public static DialogResult Show(IWin32Window owner, string title, string message, MessageBoxButtons buttons, System.Drawing.Size sizeWindow)
        {
            using (var dlg = new WinFormMessageBox(title, message, buttons, sizeWindow))
            {
                dlg.ShowDialog(owner);
                // If the dialog closes by a path that sets no Result, the default
                // DialogResult.None is returned.
                return dlg.Result;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // 描画品質を指定
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            base.OnPaint(e);

            // Each paint shapes the window to a rounded rectangle from (3,3) to (Width, Height)
            // with 16 px corners, which also cuts off the form's left and top 3 px.
            IntPtr r = CreateRoundRectRgn(3, 3, Width, Height, _cornerRadius, _cornerRadius);
            this.Region = Region.FromHrgn(r);
            DeleteObject(r);
        }

        private void TitleBarMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                NativeMethods.ReleaseCapture();
                // Releasing capture and sending a non-client left-button-down on the caption makes
                // Windows move the window, so the borderless form drags like one with a title bar.
                NativeMethods.SendMessage(this.Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HT_CAPTION, 0);
            }
        }

        // 値の取得
        public static T ReadReg<T>(string key, string item, T defValue, bool local = true)
        {
            // Any failure, such as a missing key or a stored value that cannot be cast to T, ends
            // with defValue returned.
            try
            {
                RegistryKey softMachine = null;
                RegistryKey softCurrentUser = null;
                if (local)
                {
                    // local selects HKLM, otherwise HKCU. On a 64-bit OS the 64-bit view is
                    // opened, so a 32-bit process reads the same keys as a 64-bit one.
                    softMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                }
                else
                {
                    softCurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, 
                                      Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                }

                RegistryKey softRegKey = softMachine == null ? softCurrentUser?.OpenSubKey(key, false) : softMachine?.OpenSubKey(key, false);

                if (softRegKey != null)
                {
                    defValue = (T)softRegKey.GetValue(item, defValue);
                }
                softRegKey?.Dispose();
                softMachine?.Dispose();
                softCurrentUser?.Dispose();
            }
            catch
            {
            }
            return defValue;
        }

        private static bool IsCommercial()
        {
            // True only when the machine-wide ProductFamily equals "commercial" in any letter
            // case. A missing value gives the empty default and so false.
            return ReadReg("Software\\CALTETIX\\MachineInfo", "ProductFamily", string.Empty, true).Equals("commercial", StringComparison.OrdinalIgnoreCase);
        }

        private static int GetUseThememode()
        {
            // Per-user setting: 0, also the default when missing, follows Windows.
            // IsDarkModeEnabled treats 2 as dark and any other value as light.
            return ReadReg("Software\\CALTETIX\\MachineInfo", "thememode", 0, false);
        }

        public static bool IsDarkModeEnabled()
        {
            // The commercial check comes first, so those machines are light whatever thememode
            // says.
            if (IsCommercial())
            {
                return false;
            }

            int iThememode = GetUseThememode();
            if (iThememode == 0)
            {
                // The Windows AppsUseLightTheme value decides here: 0 means dark, and any other
                // value or a missing one means light.
                int light = ReadReg<int>("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme", 1, false);
                if (light == 0)
                {
                    iThememode = 2;
                }
                else
                {
                    iThememode = 1;
                }
            }

            return iThememode == 2;
        }

        static class NativeMethods
        {
            /// <summary>
            /// Message and hit-test codes used by TitleBarMouseDown to start a caption drag.
            /// </summary>
            public const int WM_NCLBUTTONDOWN = 0xA1;
            public const int HT_CAPTION = 0x2;

            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

            [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
            public static extern bool ReleaseCapture();
        }
    }
}
