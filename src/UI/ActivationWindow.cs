/*
 * Builds a modal licensing dialog entirely in code. A scrollable card holds a header, an optional
 * notice, the machine code with a copy button, a serial input, a status line, a contact link and
 * two buttons. Before any content is added, the window's width and height caps are set from a
 * share of the screen work area worked out by ComputeSafeMaxBounds. The copy, link and activate
 * handlers all report to the user through the single _statusText line. The caller shows the window
 * with ShowDialog and then reads DialogResult, IsActivated and ActivationResult. Only
 * OnActivateClick can set these to a success state, and only after _licenseService accepts the
 * serial as both valid and Pro.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelviMex.Core.Licensing;

namespace PelviMex.UI
{
    /// <summary>
    /// The whole visual tree is built in the constructor, so each readonly control field is
    /// assigned there exactly once before any handler can run.
    /// </summary>
    public class ActivationWindow : Window
    {
        /// <summary>
        /// Replaced by LicenseService.Default when the caller passes null, so it is never null
        /// after construction. It supplies both the machine code and the activation check.
        /// </summary>
        private readonly LicenseService _licenseService;
        private readonly TextBox _tokenInput;
        private readonly TextBlock _statusText;
        private readonly Button _copyCodeBtn;

        /// <summary>
        /// Stays false unless OnActivateClick gets a result that is both valid and Pro, so a
        /// skipped or failed dialog reports false.
        /// </summary>
        public bool IsActivated { get; private set; }
        /// <summary>
        /// Only a successful activation writes this. A rejected attempt leaves it unchanged, so it
        /// stays null unless activation succeeded.
        /// </summary>
        public LicenseValidationResult ActivationResult { get; private set; }

        /// <summary>
        /// 計算安全顯示範圍：最大高度與最大寬度各為工作區的 92%（無條件捨去），
        /// 工作區尺寸無效時分別退回 640 與 620。
        /// </summary>
        public static void ComputeSafeMaxBounds(double workWidth, double workHeight, out double safeMaxW, out double safeMaxH)
        {
            // For a 1920×1040 work area this gives floor(956.8) = 956 high and floor(1766.4) =
            // 1766 wide. A zero, negative or NaN size fails the > 0 test and takes the fixed
            // fallback.
            safeMaxH = workHeight > 0 ? Math.Floor(workHeight * 0.92d) : 640d;
            safeMaxW = workWidth > 0 ? Math.Floor(workWidth * 0.92d) : 620d;
        }

        public ActivationWindow(LicenseService licenseService, bool isStartupPrompt, string featureGateExplanation)
        {
            _licenseService = licenseService ?? LicenseService.Default;
            IsActivated = false;

            Title = "歡迎使用 PC Sentinel 電腦哨兵 v1.7.0";

            // 套用品牌 Logo 作為視窗圖示。
            var brandIcon = BrandAssets.GetBrandLogoImage();
            // When the embedded logo is missing or fails to decode, GetBrandLogoImage returns null
            // and the window keeps its default icon.
            if (brandIcon != null) Icon = brandIcon;

            Rect workArea = SystemParameters.WorkArea;
            double safeMaxW, safeMaxH;
            ComputeSafeMaxBounds(workArea.Width, workArea.Height, out safeMaxW, out safeMaxH);

            // Width is 560 unless the work area is narrow; a 600-wide area gives a cap of
            // floor(552) = 552, which then wins. Height follows the content through SizeToContent
            // but stops at MaxHeight, beyond which the ScrollViewer scrolls.
            Width = Math.Min(560d, safeMaxW);
            MaxWidth = safeMaxW;
            MaxHeight = safeMaxH;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Background = UiHelpers.CanvasBg;
            FontFamily = UiHelpers.MainFont;

            Border mainBorder = new Border
            {
                Background = UiHelpers.CardBg,
                Padding = new Thickness(26d, 24d, 26d, 24d)
            };

            var root = new StackPanel();

            // 標題區塊：品牌標誌 + 歡迎標題
            var headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14d) };
            
            var headerLayoutPanel = new DockPanel();

            Border brandHeaderBadge = BrandAssets.CreateShieldBadge(38d, 10d, new Thickness(4d));
            brandHeaderBadge.BorderBrush = UiHelpers.CardBorder;
            brandHeaderBadge.BorderThickness = new Thickness(1d);
            brandHeaderBadge.Margin = new Thickness(0, 0, 12d, 0);
            DockPanel.SetDock(brandHeaderBadge, Dock.Left);
            headerLayoutPanel.Children.Add(brandHeaderBadge);

            var headerText = new TextBlock
            {
                Text = "歡迎使用 PC Sentinel 電腦哨兵 v1.7.0",
                FontFamily = UiHelpers.MainFont,
                FontSize = 20d,
                FontWeight = FontWeights.ExtraBold,
                Foreground = UiHelpers.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            headerLayoutPanel.Children.Add(headerText);

            headerPanel.Children.Add(headerLayoutPanel);

            var descText = new TextBlock
            {
                Text = "100% 本機離線安全體檢。您可以先免費體驗完整系統健檢、即時效能監控、基礎暫存清理與 Defender 官方快掃，或立即輸入序號解鎖一鍵修復、深度系統修復與雙重安全網還原。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13d,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6d, 0, 0)
            };
            headerPanel.Children.Add(descText);

            root.Children.Add(headerPanel);

            // 功能攔截提示（有說明文字時顯示）
            if (!string.IsNullOrWhiteSpace(featureGateExplanation))
            {
                // Only built when featureGateExplanation has non-whitespace text; null, empty or
                // blank text leaves the amber notice out of the layout.
                var gateBorder = new Border
                {
                    Background = UiHelpers.AmberSoft,
                    BorderBrush = UiHelpers.Amber,
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(10d),
                    Padding = new Thickness(14d, 10d, 14d, 10d),
                    Margin = new Thickness(0, 0, 0, 14d)
                };
                var gateTxt = new TextBlock
                {
                    Text = "⭐ " + featureGateExplanation,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13d,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = UiHelpers.BrushFromHex("#92400E"), // Amber-800
                    TextWrapping = TextWrapping.Wrap
                };
                gateBorder.Child = gateTxt;
                root.Children.Add(gateBorder);
            }

            // 裝置碼區塊
            Border machineCodeBorder = new Border
            {
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(10d),
                Padding = new Thickness(14d, 10d, 14d, 10d),
                Margin = new Thickness(0, 0, 0, 14d)
            };

            DockPanel deviceRow = new DockPanel();
            
            // Read once. The same string fills the read-only box and is captured by the copy
            // handler's closure, so both always show the same code.
            string machineCode = _licenseService.GetMachineCode();

            // 複製裝置碼按鈕
            _copyCodeBtn = new Button
            {
                Content = "📋 複製裝置碼",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(12d, 6d, 12d, 6d),
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The handler only runs after construction, so _statusText, which is assigned further
            // down, is already set when the catch branch uses it. The label stays at the copied
            // text once it changes.
            _copyCodeBtn.Click += (s, e) =>
            {
                try
                {
                    // Clipboard.SetText can throw when another process holds the clipboard. Any
                    // exception is caught and turned into an amber hint rather than escaping the
                    // click.
                    Clipboard.SetText(machineCode);
                    _copyCodeBtn.Content = "✅ 已複製";
                }
                catch
                {
                    _statusText.Foreground = UiHelpers.Amber;
                    _statusText.Text = "無法存取剪貼簿，請手動選取上方裝置碼複製。";
                }
            };
            DockPanel.SetDock(_copyCodeBtn, Dock.Right);
            deviceRow.Children.Add(_copyCodeBtn);

            var leftCodeCol = new StackPanel();
            var tagTb = new TextBlock
            {
                Text = "本機專屬裝置碼（購買個人／家庭綁機序號時提供）",
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.TextMuted
            };
            leftCodeCol.Children.Add(tagTb);

            // A read-only TextBox rather than a TextBlock, so the user can still select and copy
            // the code by hand, as the clipboard failure message asks.
            TextBox codeBox = new TextBox
            {
                Text = machineCode,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 16d,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.PrimaryBlue,
                Margin = new Thickness(0, 3d, 10d, 0)
            };
            leftCodeCol.Children.Add(codeBox);
            deviceRow.Children.Add(leftCodeCol);

            machineCodeBorder.Child = deviceRow;
            root.Children.Add(machineCodeBorder);

            // 序號輸入區
            var inputLabel = new TextBlock
            {
                Text = "輸入專業版授權序號（格式：PCDC1-...）",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13d,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 0, 6d)
            };
            root.Children.Add(inputLabel);

            // With AcceptsReturn off, Enter cannot put line breaks into the serial. Wrapping at a
            // fixed 76 height with an automatic scrollbar fits a long serial pasted as one line.
            _tokenInput = new TextBox
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                Height = 76d,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(10d, 8d, 10d, 8d),
                BorderBrush = UiHelpers.BrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1d)
            };
            root.Children.Add(_tokenInput);

            // This is the one feedback line. It starts as a muted hint and is overwritten by the
            // copy, link and activate handlers, each of which sets the brush as well as the text.
            _statusText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8d, 0, 14d),
                Text = "提示：所有序號均採離線 RSA-2048 數位簽章驗證，完全不需要連網。"
            };
            root.Children.Add(_statusText);

            // 官方 LINE 連結
            var contactPanel = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 14d),
                TextWrapping = TextWrapping.Wrap
            };

            var contactLink = new Hyperlink(new Run("👉 前往官方 LINE 客服洽詢／購買序號"))
            {
                NavigateUri = new Uri("https://line.me/R/ti/p/@example_line"),
                Foreground = UiHelpers.PrimaryBlue,
                FontWeight = FontWeights.SemiBold
            };
            // A Hyperlink in a plain Window does not navigate by itself, so this handler hands the
            // URI to the shell, which opens it with the system's default handler.
            contactLink.RequestNavigate += (s, e) =>
            {
                try
                {
                    var psi = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
                    // The returned Process, which may be null, is disposed straight away; the
                    // dialog does not track whatever program was launched.
                    using (Process.Start(psi)) { }
                }
                catch
                {
                    _statusText.Foreground = UiHelpers.Amber;
                    _statusText.Text = "無法自動開啟瀏覽器，請手動加入官方 LINE @example_line 或來信 support@pcsentinel.example。";
                }
                // Marked handled on both the success and the failure path, so the request is never
                // passed on.
                e.Handled = true;
            };
            contactPanel.Inlines.Add(contactLink);
            contactPanel.Inlines.Add(new Run("（官方 LINE：@example_line ｜ 客服信箱：support@pcsentinel.example）") { Foreground = UiHelpers.TextMuted });
            root.Children.Add(contactPanel);

            // 按鈕行
            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // isStartupPrompt only picks the label. Both labels close the dialog with a false
            // result and leave IsActivated false.
            var skipBtn = new Button
            {
                Content = isStartupPrompt ? "🔍 先免費體驗全方位體檢（免序號）" : "稍後再說",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Margin = new Thickness(0, 0, 10d, 0)
            };
            skipBtn.Click += (s, e) =>
            {
                // Setting DialogResult is only valid for a window shown with ShowDialog; on a
                // window opened with Show, WPF throws InvalidOperationException.
                DialogResult = false;
                Close();
            };
            buttonRow.Children.Add(skipBtn);

            // FindResource throws when PrimaryButtonStyle or SecondaryButtonStyle is missing from
            // the application resources, so Application.Current must exist and define both before
            // this window is built.
            var activateBtn = new Button
            {
                Content = "🔑 立即啟用專業版",
                Style = (Style)Application.Current.FindResource("PrimaryButtonStyle")
            };
            activateBtn.Click += OnActivateClick;
            buttonRow.Children.Add(activateBtn);

            root.Children.Add(buttonRow);

            mainBorder.Child = root;
            
            // 包裹 ScrollViewer，內容超出視窗高度時可捲動
            var scrollView = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = mainBorder
            };
            // Horizontal scrolling is disabled, so the content is measured at the window width and
            // the text blocks wrap instead of widening the card.
            Content = scrollView;
        }

        /// <summary>
        /// Checks for input, asks the license service to activate the pasted serial, and then
        /// either publishes the result and closes or keeps the dialog open with the service's
        /// message.
        /// </summary>
        private void OnActivateClick(object sender, RoutedEventArgs e)
        {
            string rawInput = _tokenInput.Text;
            // Blank or whitespace-only input stops here without calling the service. Any other
            // input is passed exactly as typed, without trimming.
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                _statusText.Foreground = UiHelpers.Red;
                _statusText.Text = "⚠️ 請先貼上以 PCDC1- 開頭的專業版序號。";
                return;
            }

            LicenseValidationResult result = _licenseService.ActivateLicense(rawInput);
            // Both flags are required. A result that is valid but not Pro takes the failure branch
            // and is shown in red.
            if (result.IsValid && result.IsPro)
            {
                // IsActivated and ActivationResult are set before DialogResult, so they are
                // already in place when ShowDialog returns to the caller.
                IsActivated = true;
                ActivationResult = result;
                _statusText.Foreground = UiHelpers.Green;
                _statusText.Text = "✅ " + result.StatusMessage;
                
                DialogResult = true;
                Close();
            }
            else
            {
                // On failure the window stays open and the input is kept, so the user can correct
                // it and try again; StatusMessage is the only reason shown.
                _statusText.Foreground = UiHelpers.Red;
                _statusText.Text = "❌ " + result.StatusMessage;
            }
        }
    }
}
