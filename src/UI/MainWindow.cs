/*
 * Hosts the application's main window: it builds the sidebar, top bar, progress strip and page
 * host in code, then creates one instance of each page view and hands each view callbacks into
 * this class. All long-running work (scan, junk cleaning, optimizations, one-click repair,
 * snapshot restore, deep repair, restore points) runs through async handlers that share a single
 * busy flag and the most recent scan report. While busy, navigation, the upgrade button and every
 * view are disabled. Privileged work is packed into an ElevatedOperationRequest and either run
 * in-process when already elevated or handed to ElevationService to run elevated. Licence checks
 * gate paid features before any busy state is entered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using Microsoft.Win32;
using PelviMex.Core.Engine;
using PelviMex.Core.Scanners;
using PelviMex.Core.SystemUtil;
using PelviMex.Models;
using PelviMex.Core.Licensing;
using PelviMex.UI.Views;

namespace PelviMex.UI
{
    /// <summary>
    /// Window built entirely in code, with no XAML. Views are constructed once and swapped into the
    /// content host, so their state survives page changes.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Maps page keys ("Dashboard", "Cleaner", ...) to sidebar buttons. The ordinal-ignore-case
        /// comparer set in the constructor lets NavigateTo match keys in any casing.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons;
        private readonly ContentControl _viewHost;
        private readonly TextBlock _pageTitle;
        private readonly TextBlock _pageSubtitle;
        private readonly Border _progressBarHost;
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _progressLabel;
        private readonly Border _licenseBadge;
        private readonly TextBlock _licenseBadgeText;
        private readonly Button _upgradeBtn;
        private readonly DashboardView _dashboardView;
        private readonly CleanerView _cleanerView;
        private readonly OptimizerView _optimizerView;
        private readonly DeepRepairView _deepRepairView;
        private readonly RestoreView _restoreView;
        private readonly AboutView _aboutView;
        /// <summary>
        /// Report from the latest completed scan. It stays null until the first scan succeeds, and
        /// both the one-click repair and HTML export refuse to run while it is null.
        /// </summary>
        private HealthReport _currentReport;
        /// <summary>
        /// The single shared busy flag. Every operation entry point returns early while it is set,
        /// and SetBusy is the only place that changes it.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Makes sure the startup activation dialog is offered only on the first Loaded event, even
        /// if Loaded fires again.
        /// </summary>
        private bool _startupModalShown;

        /// <summary>
        /// Pure sizing helper with no WPF dependency. Example for a 1366 x 728 work area: w =
        /// floor(min(1140, 1284.04)) = 1140, h = floor(min(760, 669.76)) = 669, minW =
        /// floor(min(860, 1311.36)) = 860, minH = floor(min(540, 684.32)) = 540.
        /// </summary>
        public static void ComputeSafeWindowBounds(double workW, double workH, out double w, out double h, out double minW, out double minH) {
            // 防呆：避免極端環境下工作區尺寸異常為 0／NaN
            if (workW <= 0 || double.IsNaN(workW) || double.IsInfinity(workW)) workW = 1280;
            // NaN compares false against <= 0, so it needs its own test. Bad input falls back to a
            // 1280 x 720 work area.
            if (workH <= 0 || double.IsNaN(workH) || double.IsInfinity(workH)) workH = 720;

            // 預設尺寸：絕不超過使用者實際工作區（特別是 13–15 吋／150% 縮放等小螢幕）
            w = Math.Floor(Math.Min(1140, workW * 0.94));
            // The initial size is the smaller of a fixed cap and a fraction of the work area. For
            // example, workW = 960 gives floor(min(1140, 902.4)) = 902.
            h = Math.Floor(Math.Min(760, workH * 0.92));

            // 最小尺寸：足夠容納側邊導覽 + 主要卡片的理想下限
            double idealMinW = workW < 1000 ? 800 : 860;
            // Below 1000 px wide or 600 px tall, the ideal minimums drop to 800 and 430 so that
            // small screens can still resize the window.
            double idealMinH = workH < 600 ? 430 : 540;

            // 硬底線：依工作區比例限制最小尺寸（否則會把視窗推到工作區外）
            double hardScaleW = workW < 1000 ? 0.92 : 0.96;
            double hardScaleH = workH < 600 ? 0.9 : 0.94;

            // Each minimum is the smaller of the ideal minimum and a fraction of the work area.
            // For workW = 960: min(800, 960 x 0.92 = 883.2) gives 800. For workH = 560: min(430,
            // 504) gives 430.
            minW = Math.Floor(Math.Min(idealMinW, workW * hardScaleW));
            minH = Math.Floor(Math.Min(idealMinH, workH * hardScaleH));

            // 最小尺寸絕不可大於實際初始尺寸，否則會被 WPF 強制放大而溢出螢幕
            if (minW > w) minW = w;
            // Final guard that keeps each minimum no larger than the initial size, so the minimum
            // can never push the starting window beyond the computed size.
            if (minH > h) minH = h;
        }

        /// <summary>
        /// Builds the whole visual tree, creates the views with callbacks into this class, applies
        /// licence state, then shows the dashboard. The views must exist before RefreshLicenseUi
        /// and NavigateTo run, because both reach into them.
        /// </summary>
        public MainWindow() {
            Title = "PC Sentinel 電腦哨兵 v1.7.0 — 台灣安心版";
            var logoImg = BrandAssets.GetBrandLogoImage();
            if (logoImg != null)
                Icon = logoImg;

            // 依目前螢幕實際可用工作區自動決定視窗尺寸與最小尺寸，避免小螢幕啟動時內容邊緣被切掉
            var work = SystemParameters.WorkArea;
            // SystemParameters.WorkArea excludes the taskbar, so the computed size fits the usable
            // desktop of the primary display.
            ComputeSafeWindowBounds(work.Width, work.Height, out double initW, out double initH, out double minW, out double minH);
            Width = initW;
            Height = initH;
            MinWidth = minW;
            MinHeight = minH;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = UiHelpers.CanvasBg;
            FontFamily = UiHelpers.MainFont;

            _navButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);

            // ===== Root grid: sidebar + content =====
            var root = new Grid();
            // Column 0 is the fixed 240-unit sidebar. Column 1 takes all remaining width for the
            // top bar, progress strip and page content.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ===== Sidebar =====
            var sidebar = BuildSidebar();
            Grid.SetColumn(sidebar, 0);
            root.Children.Add(sidebar);

            // ===== Right: topbar + content + progress =====
            var right = new DockPanel();
            right.Background = UiHelpers.CanvasBg;

            // Topbar
            var topbar = new Border
            {
                Background = UiHelpers.CardBg,
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 14, 24, 14)
            };
            // The last child of a DockPanel fills the leftover space. topRight is added before
            // titleStack below, so the buttons keep their width and the title trims with an
            // ellipsis when space runs out.
            var topbarInner = new DockPanel();
            var titleStack = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            _pageTitle = new TextBlock
            {
                Text = "總覽體檢",
                ToolTip = "總覽體檢",
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = UiHelpers.MainFont,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary
            };
            titleStack.Children.Add(_pageTitle);
            _pageSubtitle = new TextBlock
            {
                Text = "一鍵掌握電腦硬體健康、異常原因與安全優化建議",
                ToolTip = "一鍵掌握電腦硬體健康、異常原因與安全優化建議",
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextMuted
            };
            titleStack.Children.Add(_pageSubtitle);
            DockPanel.SetDock(titleStack, Dock.Left);

            var topRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 授權狀態徽章
            _licenseBadgeText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            _licenseBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Child = _licenseBadgeText
            };
            topRight.Children.Add(_licenseBadge);

            _upgradeBtn = new Button
            {
                Content = "⭐ 升級專業版 / 輸入序號",
                Style = (Style)System.Windows.Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(12, 5, 12, 5),
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Manual activation from the top bar. The bool result is discarded, because
            // PromptActivation already refreshes the licence UI.
            _upgradeBtn.Click += (_, __) => PromptActivation();
            topRight.Children.Add(_upgradeBtn);

            // Elevation is checked once, at construction. The badge shows the process's token at
            // launch and is not updated afterwards.
            var adminOk = ElevationService.IsAdministrator();
            var adminBadge = UiHelpers.CreateBadge(
                adminOk ? "🔑 系統管理員" : "🛡️ 標準安心模式",
                adminOk ? UiHelpers.GreenSoft : UiHelpers.PrimaryBlueSoft,
                adminOk ? UiHelpers.Green : UiHelpers.PrimaryBlue);
            adminBadge.Margin = new Thickness(0);
            topRight.Children.Add(adminBadge);
            DockPanel.SetDock(topRight, Dock.Right);

            topbarInner.Children.Add(topRight);
            topbarInner.Children.Add(titleStack);
            topbar.Child = topbarInner;
            DockPanel.SetDock(topbar, Dock.Top);
            right.Children.Add(topbar);

            // Progress host
            _progressBarHost = new Border
            {
                Background = UiHelpers.PrimaryBlueSoft,
                BorderBrush = UiHelpers.BrushFromHex("#BFDBFE"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(24, 8, 24, 8),
                Visibility = Visibility.Collapsed
            };
            // The progress strip stays collapsed until SetBusy(true). Its label is overwritten by
            // step messages and Progress<string> callbacks during an operation.
            var progressStack = new StackPanel();
            _progressLabel = new TextBlock
            {
                Text = "正在處理中...",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.PrimaryBlue,
                Margin = new Thickness(0, 0, 0, 5)
            };
            progressStack.Children.Add(_progressLabel);
            // Always indeterminate: operations report only text, never a percentage.
            _progressBar = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 6
            };
            progressStack.Children.Add(_progressBar);
            _progressBarHost.Child = progressStack;
            DockPanel.SetDock(_progressBarHost, Dock.Top);
            right.Children.Add(_progressBarHost);

            // Content host
            _viewHost = new ContentControl();
            // Added last to the DockPanel, so the page content fills whatever the top bar and
            // progress strip leave.
            right.Children.Add(_viewHost);
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            Content = root;

            // ===== Views =====
            _dashboardView = new DashboardView(
                onRescan: TriggerFullScan,
                onExportHtml: ExportHtmlReport,
                onNavigate: NavigateTo,
                onOneClickSafeFix: ExecuteOneClickSafeFix);
            // Each view receives method references rather than this window. TriggerFullScan serves
            // as both the dashboard scan and the cleaner/optimizer rescan, so all three pages
            // share one report.
            _cleanerView = new CleanerView(
                onCleanSelected: ExecuteCleanJunk,
                onRescan: TriggerFullScan);
            _optimizerView = new OptimizerView(
                executeOptimizations: ExecuteOptimizations,
                rescan: TriggerFullScan);
            _deepRepairView = new DeepRepairView(
                onRunRepairAction: ExecuteDeepRepair);
            _restoreView = new RestoreView(
                restoreSnapshot: ExecuteRestoreSnapshot,
                refreshSnapshots: RefreshSnapshots,
                createRestorePoint: ExecuteCreateSystemRestorePoint);
            _aboutView = new AboutView(
                onRequestActivate: () => PromptActivation(),
                onLicenseChanged: RefreshLicenseUi);

            // Applies the current licence tier to the badge and every view before the first page
            // is shown.
            RefreshLicenseUi();
            NavigateTo("Dashboard");

            // Loaded does the startup work that opens dialogs (stale IPC cleanup and the
            // activation prompt), which needs the window to be showing to act as their owner.
            Loaded += OnWindowLoaded;
            Closing += OnMainWindowClosing;
            // The live monitor is stopped on page changes by NavigateTo and restarted on return.
            // Closed stops it for good when the window goes away.
            Closed += (_, __) => _dashboardView.StopLiveMonitor();
        }

        /// <summary>
        /// Only asks for confirmation while an operation is in progress. Otherwise the window
        /// closes with no prompt.
        /// </summary>
        private void OnMainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isBusy)
            {
                var res = System.Windows.MessageBox.Show(
                    "目前有體檢、清理或系統修復作業正在進行中，強制關閉視窗可能導致作業中斷。\n\n確定要強制關閉程式嗎？",
                    "作業進行中 — 確認關閉",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);

                // Default is No: Esc or any answer other than Yes cancels the close.
                if (res != System.Windows.MessageBoxResult.Yes)
                {
                    // 用戶取消關閉，留在主視窗
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Sidebar layout: the brand header docks to the top, the info card docks to the bottom,
        /// and the scrollable navigation list fills the middle. Bottom docking has to be set before
        /// the nav list is added, so that the list becomes the fill child.
        /// </summary>
        private Border BuildSidebar() {
            var sidebar = new Border { Background = UiHelpers.SidebarBg };
            var mainStack = new DockPanel();

            // ===== Sidebar brand header =====
            var brandHeader = new StackPanel { Margin = new Thickness(18, 22, 16, 22) };
            var brandRow = new DockPanel();
            var shieldBadge = BrandAssets.CreateShieldBadge(38, 10, new Thickness(4));
            shieldBadge.Margin = new Thickness(0, 0, 11, 0);
            DockPanel.SetDock(shieldBadge, Dock.Left);
            brandRow.Children.Add(shieldBadge);

            var brandTexts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            brandTexts.Children.Add(new TextBlock
            {
                Text = "PC Sentinel",
                FontFamily = UiHelpers.MainFont,
                FontSize = 17.5,
                FontWeight = FontWeights.ExtraBold,
                Foreground = UiHelpers.BrushFromHex("#FFFFFF")
            });
            brandTexts.Children.Add(new TextBlock
            {
                Text = "電腦哨兵",
                FontFamily = UiHelpers.MainFont,
                FontSize = 14.5,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.BrushFromHex("#2DD4BF"),
                Margin = new Thickness(0, 1, 0, 0)
            });
            brandRow.Children.Add(brandTexts);
            brandHeader.Children.Add(brandRow);

            brandHeader.Children.Add(new TextBlock
            {
                Text = "台灣安心版｜系統診斷修復",
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.BrushFromHex("#94A3B8"),
                Margin = new Thickness(2, 10, 0, 0)
            });
            DockPanel.SetDock(brandHeader, Dock.Top);
            mainStack.Children.Add(brandHeader);

            // ===== Sidebar info card =====
            var infoSection = new Border
            {
                Background = UiHelpers.BrushFromHex("#1E293B"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(14, 12, 14, 18)
            };
            var infoText = new TextBlock
            {
                Text = "🔒 軟體本體離線運作\n不回傳個人資料\n版本 v1.7.0",
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.BrushFromHex("#CBD5E1"),
                LineHeight = 18
            };
            infoSection.Child = infoText;
            DockPanel.SetDock(infoSection, Dock.Bottom);
            mainStack.Children.Add(infoSection);

            // ===== Nav buttons section =====
            var navStack = new StackPanel();
            // These keys must match the names NavigateTo compares against. A key with no branch
            // there only highlights its button.
            AddNavItem(navStack, "Dashboard",  "📊  總覽體檢");
            AddNavItem(navStack, "Cleaner",    "🧹  垃圾清理");
            AddNavItem(navStack, "Optimizer",  "🛠️  穩定與開機修復");
            AddNavItem(navStack, "DeepRepair", "🔧  深度修復");
            AddNavItem(navStack, "Restore",    "⏪  安心還原");
            AddNavItem(navStack, "About",      "ℹ️  關於與授權");

            var navScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = navStack
            };
            mainStack.Children.Add(navScroll);

            sidebar.Child = mainStack;
            return sidebar;
        }

        /// <summary>
        /// Registers the button under its key. A repeated key replaces the dictionary entry, but
        /// both buttons stay in the panel.
        /// </summary>
        private void AddNavItem(StackPanel parent, string key, string label) {
            var btn = new Button { Content = label, Style = (Style)System.Windows.Application.Current.FindResource("NavButtonStyle") };
            btn.Click += (_, __) => NavigateTo(key);
            _navButtons[key] = btn;
            parent.Children.Add(btn);
        }

        /// <summary>
        /// The tooltip mirrors the text, so a title cut off by the ellipsis can still be read in
        /// full on hover.
        /// </summary>
        private void SetPageHeader(string title, string subtitle) {
            _pageTitle.Text = title;
            _pageTitle.ToolTip = title;
            _pageSubtitle.Text = subtitle;
            _pageSubtitle.ToolTip = subtitle;
        }

        /// <summary>
        /// Used by sidebar buttons and views. It ignores the request while an operation is running.
        /// </summary>
        private void NavigateTo(string key) => NavigateTo(key, false);

        /// <summary>
        /// force bypasses the busy check. The one-click repair uses it to jump to the dashboard
        /// before its finally block clears the busy state.
        /// </summary>
        private void NavigateTo(string key, bool force) {
            if (_isBusy && !force) return;
            // Highlight
            var inactiveStyle = (Style)System.Windows.Application.Current.FindResource("NavButtonStyle");
            var activeStyle = (Style)System.Windows.Application.Current.FindResource("NavButtonActiveStyle");
            foreach (var kv in _navButtons) {
                // Exactly one button gets the active style. An unknown key leaves every button
                // inactive.
                kv.Value.Style = string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) ? activeStyle : inactiveStyle;
            }
            // Render
            if (string.Equals(key, "Dashboard", StringComparison.OrdinalIgnoreCase)) {
                SetPageHeader("總覽體檢", "一鍵掌握電腦即時負載、硬體健康、近 14 天異常原因與安全優化建議");
                _viewHost.Content = _dashboardView;
                // The dashboard's live monitor runs only while its page is shown. Every other
                // branch stops it first.
                _dashboardView.StartLiveMonitor();
            } else {
                _dashboardView.StopLiveMonitor();
                if (string.Equals(key, "Cleaner", StringComparison.OrdinalIgnoreCase)) {
                    SetPageHeader("垃圾清理", "嚴格白名單暫存清理，自動守護個人檔案、瀏覽器密碼與 LINE 聊天記錄");
                    _viewHost.Content = _cleanerView;
                } else if (string.Equals(key, "Optimizer", StringComparison.OrdinalIgnoreCase)) {
                    SetPageHeader("穩定與開機修復", "白話解釋每一項修復，執行前自動備份且內建台灣安心白名單保護");
                    _viewHost.Content = _optimizerView;
                } else if (string.Equals(key, "DeepRepair", StringComparison.OrdinalIgnoreCase)) {
                    SetPageHeader("深度系統與網路修復", "整合八大 Windows 官方內建安全修復與硬體檢測工具，即時追蹤進度並轉成白話診斷結果");
                    _viewHost.Content = _deepRepairView;
                } else if (string.Equals(key, "Restore", StringComparison.OrdinalIgnoreCase)) {
                    SetPageHeader("安心還原", "隨時建立 Windows 系統還原點，並將登錄設定、背景服務與開機捷徑無損回復");
                    // The snapshot list is reloaded from disk on every visit, so backups made by
                    // other operations appear without a rescan.
                    RefreshSnapshots();
                    _viewHost.Content = _restoreView;
                } else if (string.Equals(key, "About", StringComparison.OrdinalIgnoreCase)) {
                    SetPageHeader("關於與授權", "專業版授權管理、技術員報告頁尾設定與本機安全防護機制狀態");
                    // The About page rereads licence state each time it is opened.
                    _aboutView.RefreshLicenseUi();
                    _viewHost.Content = _aboutView;
                }
            }
        }

        /// <summary>
        /// Validates the stored licence and paints the badge and upgrade button for Pro or free. It
        /// then pushes the tier into each view. The null checks let this run even before every view
        /// field is assigned.
        /// </summary>
        private void RefreshLicenseUi() {
            var result = LicenseService.Default.ValidateCurrentLicense();
            if (result.IsPro)
            {
                _licenseBadge.Background = UiHelpers.GreenSoft;
                _licenseBadgeText.Foreground = UiHelpers.Green;
                _licenseBadgeText.Text = "✅ " + result.TierDisplayName;
                _upgradeBtn.Content = "🔑 管理序號";
            }
            else
            {
                _licenseBadge.Background = UiHelpers.AmberSoft;
                _licenseBadgeText.Foreground = UiHelpers.Amber;
                _licenseBadgeText.Text = "免費體驗版";
                _upgradeBtn.Content = "⭐ 升級專業版 / 輸入序號";
            }
            if (_cleanerView != null) _cleanerView.UpdateLicenseState(result.IsPro);
            if (_optimizerView != null) _optimizerView.UpdateLicenseState(result.IsPro);
            if (_deepRepairView != null) _deepRepairView.UpdateLicenseState(result.IsPro);
            if (_restoreView != null) _restoreView.UpdateLicenseState(result.IsPro);
            if (_aboutView != null) _aboutView.RefreshLicenseUi();
        }

        /// <summary>
        /// Shows the activation dialog modally, owned by this window. It returns true only when the
        /// dialog closed with a true result and reports a successful activation.
        /// </summary>
        private bool PromptActivation(bool isStartupPrompt = false, string featureGateExplanation = null)
        {
            var dialog = new ActivationWindow(LicenseService.Default, isStartupPrompt, featureGateExplanation)
            {
                Owner = this
            };
            bool? result = dialog.ShowDialog();
            // Refreshes the UI whatever the outcome, since the dialog may have changed or removed
            // the licence even when it was cancelled.
            RefreshLicenseUi();
            return (result == true) && dialog.IsActivated;
        }

        /// <summary>
        /// Licence gate for paid features. If the feature is already allowed, it returns at once.
        /// Otherwise it shows the activation dialog with the explanation, and after an activation
        /// it checks the feature again, because the new tier may still not include it.
        /// </summary>
        private bool EnsureFeatureLicensed(LicenseFeature feature, string explanation)
        {
            if (LicenseService.Default.IsFeatureAllowed(feature, out _))
                return true;

            // 顯示授權升級啟動面板
            bool activated = PromptActivation(isStartupPrompt: false, featureGateExplanation: explanation);
            if (!activated)
                return false;

            return LicenseService.Default.IsFeatureAllowed(feature, out _);
        }

        /// <summary>
        /// One-time startup work: remove leftover IPC files, then offer activation once if the
        /// licence is not Pro.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e) {
            // 啟動時清理殘留的 IPC 檔案（防當機殘留）
            ElevationService.CleanupStaleIpcFiles();

            // 首次開啟時，若尚未啟用專業版則彈出授權啟動對話框
            if (!_startupModalShown)
            {
                _startupModalShown = true;
                var valResult = LicenseService.Default.ValidateCurrentLicense();
                if (!valResult.IsPro)
                {
                    string rawToken = LicenseService.Default.GetRawLicenseToken();
                    // The validation status is shown only when a token is stored but fails
                    // validation, for example an expired or invalid key. With no token at all, the
                    // plain startup prompt appears.
                    string expGate = (!string.IsNullOrWhiteSpace(rawToken) && !valResult.IsValid)
                                      ? valResult.StatusMessage
                                      : null;
                    PromptActivation(isStartupPrompt: true, featureGateExplanation: expGate);
                }
            }
        }

        /// <summary>
        /// Toggles every busy indicator together: the shared flag, progress strip visibility, nav
        /// and upgrade buttons, and each view's own busy state. An empty message leaves the current
        /// label text in place.
        /// </summary>
        private void SetBusy(bool busy, string statusMessage) {
            _isBusy = busy;
            _progressBarHost.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrEmpty(statusMessage)) _progressLabel.Text = statusMessage;
            if (_navButtons != null) foreach (var kv in _navButtons) if (kv.Value != null) kv.Value.IsEnabled = !busy;
            if (_upgradeBtn != null) _upgradeBtn.IsEnabled = !busy;
            if (_dashboardView != null) _dashboardView.SetBusy(busy);
            if (_cleanerView != null) _cleanerView.SetBusy(busy);
            if (_optimizerView != null) _optimizerView.SetBusy(busy);
            if (_restoreView != null) _restoreView.SetBusy(busy);
            if (_deepRepairView != null) _deepRepairView.SetBusy(busy);
            if (_aboutView != null) _aboutView.SetBusy(busy);
        }

        /// <summary>
        /// 回傳本次體檢中「實體磁碟健康狀態非 Healthy / Unknown」的磁碟清單
        /// （例如 Warning / Caution / Critical），
        /// 格式：「C: (Warning)、D: (Caution)」。若所有磁碟皆健康或無資料則回傳 empty。
        /// </summary>
        private static string GetUnhealthyDriveDetails(HealthReport report)
        {
            var list = new List<string>();
            if (report?.Hardware != null && report.Hardware.Drives != null)
            {
                foreach (var d in report.Hardware.Drives)
                {
                    if (d == null) continue;
                    // A drive with no status text is skipped, so missing data never raises a
                    // warning. The comparisons ignore case, so "healthy" also counts as healthy.
                    if (string.IsNullOrWhiteSpace(d.HealthStatus)) continue;
                    
                    // 排除 Healthy / Unknown 兩種狀態，其餘狀態皆視為磁碟異常（死亡前警兆）
                    if (!string.Equals(d.HealthStatus, "Healthy", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(d.HealthStatus, "Unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(string.Format("{0} ({1})", d.Name, d.HealthStatus));
                    }
                }
            }
            return list.Count > 0 ? string.Join("、", list.ToArray()) : string.Empty;
        }

        /// <summary>
        /// 實體硬碟健康警示：體檢內容顯示有磁碟非 Healthy／Unknown 時，
        /// 同步到「穩定與開機修復」「深度修復」兩頁；非該狀態則隱藏。
        /// </summary>
        private void UpdateDyingDiskBanners(HealthReport report)
        {
            // An empty detail string means no abnormal drive, which makes both views hide their
            // warning.
            string details = GetUnhealthyDriveDetails(report);
            bool isUnhealthy = !string.IsNullOrEmpty(details);
            if (_optimizerView != null)
            {
                _optimizerView.SetDiskHealthWarning(isUnhealthy, details);
            }
            if (_deepRepairView != null)
            {
                _deepRepairView.SetDiskHealthWarning(isUnhealthy, details);
            }
        }

        /// <summary>
        /// Runs a full scan, stores the report, and renders it into the dashboard, cleaner and
        /// optimizer. It then refreshes the disk banners, snapshots and licence UI. Errors are
        /// shown in a message box, and the busy state is always cleared in finally.
        /// </summary>
        private async void TriggerFullScan() {
            if (_isBusy) return;
            _dashboardView.ClearOneClickFixSummary();
            SetBusy(true, "正在啟動全方位本機體檢...");
            
            // Progress<string> is created on the UI thread, so reports raised by the coordinator
            // on other threads are posted back to it before the label is updated.
            var progress = new Progress<string>(msg => _progressLabel.Text = msg);
            try {
                var coordinator = new HealthScanCoordinator();
                var report = await coordinator.RunFullScanAsync(progress);
                _currentReport = report;

                var validation = LicenseService.Default.ValidateCurrentLicense();

                _dashboardView.RenderReport(report);
                // The cleaner receives the Pro flag with the categories, so it can mark which
                // categories are locked.
                _cleanerView.RenderCategories(report.JunkCategories, report.StorageHotspots, report.LargeFiles, report.InstalledApps, validation.IsPro);
                _optimizerView.Render(report);
                UpdateDyingDiskBanners(report);
                RefreshSnapshots();
                RefreshLicenseUi();
            } catch (Exception ex) {
                System.Windows.MessageBox.Show("體檢過程中發生錯誤：" + ex.Message, "PC Sentinel 電腦哨兵", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            } finally {
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// Returns true if any log line contains the success marker, meaning something was changed
        /// even though no count or junk result recorded it. A null or empty list returns false.
        /// </summary>
        private static bool HasPartialMutationLog(List<string> logs)
        {
            if (logs == null) return false;
            for (int i = 0; i < logs.Count; i++)
            {
                string line = logs[i];
                if (string.IsNullOrEmpty(line)) continue;
                // 記錄檔約定：有實際套用／處理記錄時以 [成功] 前綴標記
                if (line.IndexOf("[成功]", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// One-click flow. The early exits come in order: no report, nothing to do, not licensed,
        /// disk warning declined, confirmation declined. Then it runs the elevated part, the
        /// per-user optimizations, per-user junk cleaning, the memory boost and a fresh scan, and
        /// builds a before/after summary from them.
        /// </summary>
        private async void ExecuteOneClickSafeFix()
        {
            if (_isBusy || _currentReport == null) return;

            var plan = OneClickSafeFixPlanner.BuildPlan(_currentReport);
            // The plan comes only from the last report. Zero optimizations and zero junk
            // categories ends here with an informational notice, before any licence prompt.
            if (plan.TotalFixCount == 0 && plan.TotalJunkCategoryCount == 0)
            {
                _dashboardView.ShowOneClickFixNotice(
                    "🎉 您的系統核心設定與暫存狀態良好，無需進行全套修復！若需即時釋放記憶體，可直接點擊「一鍵釋放記憶體」。", isWarning: false);
                return;
            }

            string licenseExplanation =
                $"「⚡ 一鍵安全全套修復」為專業版專屬功能！\n\n" +
                $"本次掃描已為您整理好安全執行清單：\n" +
                $"• 可安全清理暫存分類：{plan.TotalJunkCategoryCount} 類（預估釋放 {UiHelpers.FormatBytes(plan.EstimatedJunkBytes)}）\n" +
                $"• 可套用安全／低風險系統優化：{plan.TotalFixCount} 項（含自動還原點備份）\n" +
                $"• 同步執行即時記憶體工作集加速並產出修復前後分數對比成績單\n\n" +
                $"輸入專業版序號即可一鍵安全完成全部保養！";

            // The licence gate comes before the disk warning and confirmation, so unlicensed users
            // see the upgrade explanation with the plan's counts.
            if (!EnsureFeatureLicensed(LicenseFeature.OneClickOptimize, licenseExplanation)) return;

            // 硬碟健康警示 — 磁碟可能已在死亡前警兆（Warning/Caution）時，
            // 進行大量檔案清理 + 系統修復寫入會增加檔案資料遺失風險，在此做最後關卡確認
            string unhealthyDetails = GetUnhealthyDriveDetails(_currentReport);
            // An extra confirmation, shown only when the last report lists a non-healthy drive. It
            // defaults to No.
            if (!string.IsNullOrEmpty(unhealthyDetails))
            {
                var diskExtraResult = System.Windows.MessageBox.Show(
                    $"⚠️ 硬碟健康警示：偵測到磁碟狀態異常（{unhealthyDetails}）！\n\n在硬碟可能老化或即將故障的情況下進行大量檔案清理與系統寫入，可能增加資料遺失風險。\n強烈建議您先備份重要個人檔案，再進行系統維護。\n\n是否仍確定要繼續執行一鍵安全全套修復？",
                    "硬碟健康警示 — 確認繼續",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);
                if (diskExtraResult != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }

            string confirmMsg =
                $"即將執行「⚡ 一鍵安全全套修復」（最多僅需 1 次系統管理員授權）：\n\n" +
                $"1. 自動建立安心還原快照（Write-Before-Mutate，備份失敗即安全中止）\n" +
                $"2. 套用 {plan.TotalFixCount} 項安全／低風險系統與開機優化（排除中／高風險項目與深度修復指令）\n" +
                $"3. 清理 {plan.TotalJunkCategoryCount} 類安全暫存與快取（預估釋放 {UiHelpers.FormatBytes(plan.EstimatedJunkBytes)}，絕不觸碰個人檔案／LINE 聊天／回收筒）\n" +
                $"4. 即時整理背景記憶體工作集，並自動重新體檢產出前後對比成績單\n\n" +
                $"🛡️ 安全承諾：過程不會強制重新開機、不會中斷網路，且 100% 遵守台灣網銀／自然人憑證白名單。\n\n是否立即開始？";

            var res = System.Windows.MessageBox.Show(confirmMsg, "確認執行一鍵安全全套修復",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
            if (res != System.Windows.MessageBoxResult.Yes) return;

            _dashboardView.ClearOneClickFixSummary();
            // The first status text depends on whether a consent prompt is coming: the plan needs
            // elevation and the process is not already elevated.
            SetBusy(true, plan.NeedsElevation && !ElevationService.IsAdministrator()
                ? "步驟 1/4：正在請求單次系統管理員授權以執行安全修復與清理..."
                : "步驟 1/4：正在建立還原點並執行安全全套修復...");

            try
            {
                // 體檢快照（作為修復前後對比分數基準）
                int scoreBefore = _currentReport.Score;
                // The score and grade are captured before any change, for the before/after
                // comparison in the summary.
                string gradeBefore = _currentReport.GradeLabel ?? string.Empty;

                string backupRootDir = BackupRestoreService.GetDefaultBackupDir();
                string token = LicenseService.Default.GetRawLicenseToken();

                int appliedFixEntryCount = 0;
                string snapshotIdUsed = string.Empty;
                var junkResults = new List<JunkCleanResult>();
                var partialWarnings = new List<string>();

                // ── 步驟 1：系統級安全修復與暫存清理（合併單次 UAC 提權） ──
                if (plan.NeedsElevation)
                {
                    // All privileged optimizations and junk categories go out as one request, so
                    // at most one elevation prompt is needed.
                    var adminReq = new ElevatedOperationRequest
                    {
                        OperationType = "OneClickSafeFix",
                        BackupDir = backupRootDir,
                        LicenseToken = token,
                        OptimizationItems = plan.AdminOptimizations,
                        JunkCategoryIds = plan.AdminJunkCategoryIds
                    };

                    ElevatedOperationResponse adminResp;
                    // If the process is already elevated, the request runs in-process on a worker
                    // thread. Otherwise ElevationService runs it elevated, which may show a
                    // consent prompt.
                    if (ElevationService.IsAdministrator())
                    {
                        _progressLabel.Text = "步驟 1/4：正在建立還原點並執行系統級安全修復與暫存清理...";
                        adminResp = await Task.Run(() => ElevationService.ExecuteOperationCore(adminReq));
                    }
                    else
                    {
                        _progressLabel.Text = "步驟 1/4：正在等待系統管理員授權（僅此一次）...";
                        adminResp = await Task.Run(() => ElevationService.RunElevatedOperation(adminReq));
                    }

                    // The early returns inside try still reach finally, so the busy state is
                    // cleared on every path.
                    if (adminResp is null)
                    {
                        _dashboardView.ShowOneClickFixNotice("系統管理員提權作業未回傳有效結果，已安全中止（未變更個人項目）。", isWarning: true);
                        return;
                    }
                    if (adminResp.CancelledByUser)
                    {
                        _dashboardView.ShowOneClickFixNotice(adminResp.Message, isWarning: false);
                        return;
                    }
                    // Counts any applied optimization, any junk result or any success-marked log
                    // line as a change to the system.
                    bool adminMutationHappened =
                        adminResp.AppliedFixCount > 0 ||
                        (adminResp.JunkResults != null && adminResp.JunkResults.Count > 0) ||
                        HasPartialMutationLog(adminResp.Logs);
                    // Aborts only when the call failed, produced no snapshot and changed nothing.
                    // A failure that still left a snapshot or partial changes goes on, so the
                    // summary and rescan reflect what happened.
                    if (!adminResp.Success && string.IsNullOrEmpty(adminResp.SnapshotId) && !adminMutationHappened)
                    {
                        _dashboardView.ShowOneClickFixNotice("系統級安全修復已中止：" + adminResp.Message, isWarning: true);
                        return;
                    }

                    appliedFixEntryCount += adminResp.AppliedFixCount;
                    if (!string.IsNullOrEmpty(adminResp.SnapshotId))
                    {
                        snapshotIdUsed = adminResp.SnapshotId;
                    }
                    if (adminResp.JunkResults != null)
                    {
                        junkResults.AddRange(adminResp.JunkResults);
                    }
                    // A failure or a "PartialWarning" result is kept as warning text for the
                    // summary, provided the message is not blank.
                    if (!adminResp.Success || string.Equals(adminResp.ResultCategory, "PartialWarning", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(adminResp.Message))
                        {
                            partialWarnings.Add(adminResp.Message);
                        }
                    }
                }

                // ── 步驟 2：使用者本帳號項目（與提權子處理程序各自建立獨立還原點） ──
                if (plan.UserOptimizations.Count > 0)
                {
                    // Per-user optimizations always run in-process under the current account, with
                    // their own backup request, separate from the elevated step.
                    _progressLabel.Text = "步驟 2/4：正在套用本帳號下的安全開機優化並建立還原點...";
                    var userFixReq = new ElevatedOperationRequest
                    {
                        OperationType = "ApplyFixes",
                        BackupDir = backupRootDir,
                        LicenseToken = token,
                        OptimizationItems = plan.UserOptimizations
                    };
                    var userFixResp = await Task.Run(() => ElevationService.ExecuteOperationCore(userFixReq));
                    // A null response is skipped without a warning, so the summary shows only what
                    // was returned.
                    if (userFixResp != null)
                    {
                        appliedFixEntryCount += userFixResp.AppliedFixCount;
                        // Keeps the snapshot id from the elevated step when there is one. The user
                        // step's id is used only as a fallback.
                        if (string.IsNullOrEmpty(snapshotIdUsed) && !string.IsNullOrEmpty(userFixResp.SnapshotId))
                        {
                            snapshotIdUsed = userFixResp.SnapshotId;
                        }
                        if (!userFixResp.Success && !string.IsNullOrWhiteSpace(userFixResp.Message))
                        {
                            partialWarnings.Add("個人開機項目：" + userFixResp.Message);
                        }
                    }
                }

                // ── 步驟 2b：使用者本帳號暫存與快取 ──
                if (plan.UserJunkCategoryIds.Count > 0)
                {
                    _progressLabel.Text = "步驟 2/4：正在清理本帳號下的暫存檔與瀏覽器／LINE 快取...";
                    // The per-user cleaner runs on a worker thread. Its results are merged with
                    // the elevated junk results for one combined total.
                    var userJunkResults = await Task.Run(() =>
                    {
                        var svc = new JunkCleanerService();
                        return svc.CleanByCategoryIds(plan.UserJunkCategoryIds);
                    });
                    if (userJunkResults != null)
                    {
                        junkResults.AddRange(userJunkResults);
                    }
                }

                // ── 步驟 3：記憶體動態加速（工作集整理） ──
                _progressLabel.Text = "步驟 3/4：正在安全整理背景記憶體工作集...";
                // The memory boost result may be null. The summary then records 0 MB and an empty
                // message.
                var memResult = await Task.Run(MemoryBoostService.ExecuteSafeBoost);

                // ── 步驟 4：重新體檢（修復前後對比成績單） ──
                _progressLabel.Text = "步驟 4/4：正在重新全方位體檢以產出修復前後對比成績單...";
                var progress = new Progress<string>(msg => _progressLabel.Text = "步驟 4/4（重新體檢）：" + msg);
                var coordinator = new HealthScanCoordinator();
                // The rescan replaces _currentReport, so later exports and one-click runs use the
                // state after the repair.
                var reportAfter = await coordinator.RunFullScanAsync(progress);
                _currentReport = reportAfter;

                // 彙總垃圾暫存清理結果與因程式執行中而略過的項目
                long totalBytes = 0;
                int totalFilesDeleted = 0;
                int totalFilesSkipped = 0;
                var skippedApps = new List<string>();
                // Sums bytes and file counts across all junk results and collects each running-app
                // name once. For example, two results naming the same app add one entry.
                for (int i = 0; i < junkResults.Count; i++)
                {
                    totalBytes += junkResults[i].BytesFreed;
                    totalFilesDeleted += junkResults[i].FilesDeleted;
                    totalFilesSkipped += junkResults[i].FilesSkipped;
                    if (junkResults[i].SkippedBecauseRunning &&
                        !string.IsNullOrWhiteSpace(junkResults[i].RunningAppDisplayName) &&
                        !skippedApps.Contains(junkResults[i].RunningAppDisplayName))
                    {
                        skippedApps.Add(junkResults[i].RunningAppDisplayName);
                    }
                }

                // Warnings are joined with a full-width semicolon. HasPartialWarning is true
                // whenever at least one was collected.
                var summary = new OneClickFixSummary
                {
                    ScoreBefore = scoreBefore,
                    GradeBeforeLabel = gradeBefore,
                    ScoreAfter = reportAfter.Score,
                    GradeAfterLabel = reportAfter.GradeLabel ?? string.Empty,
                    FixesAppliedCount = appliedFixEntryCount,
                    SnapshotId = snapshotIdUsed,
                    JunkFilesDeleted = totalFilesDeleted,
                    JunkFilesSkipped = totalFilesSkipped,
                    JunkBytesFreed = totalBytes,
                    MemoryFreedMB = memResult?.ReclaimedMB ?? 0,
                    MemoryBoostMessage = memResult?.SummaryMessage ?? string.Empty,
                    HasPartialWarning = partialWarnings.Count > 0,
                    WarningDetail = partialWarnings.Count > 0 ? string.Join("；", partialWarnings.ToArray()) : string.Empty,
                    SuggestDeepRepair = OneClickSafeFixPlanner.ShouldSuggestDeepRepair(reportAfter),
                    SkippedRunningApps = skippedApps,
                    WebNavigationTip = JunkCleanerService.BuildPostCleanWebNavigationHint(junkResults)
                };

                var validationAfter = LicenseService.Default.ValidateCurrentLicense();
                // Forced navigation is needed because _isBusy is still true here. The normal
                // overload would ignore the call.
                NavigateTo("Dashboard", force: true);
                _dashboardView.RenderReport(reportAfter);
                _dashboardView.ShowOneClickFixSummary(summary);
                _cleanerView.RenderCategories(reportAfter.JunkCategories, reportAfter.StorageHotspots, reportAfter.LargeFiles, reportAfter.InstalledApps, validationAfter.IsPro);
                _optimizerView.Render(reportAfter);
                UpdateDyingDiskBanners(reportAfter);
                RefreshSnapshots();
                RefreshLicenseUi();
            }
            catch (Exception ex)
            {
                // Errors are shown in the dashboard's notice area instead of a message box. The
                // finally block still clears the busy state.
                _dashboardView.ShowOneClickFixNotice("一鍵安全全套修復過程發生錯誤：" + ex.Message, isWarning: true);
            }
            finally
            {
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// Cleans the chosen categories. Categories that are not free trigger the DeepJunkClean
        /// licence gate. The selection is split into per-user and admin groups: user categories are
        /// cleaned in-process, and admin categories in-process or through elevation. A banner
        /// reports the totals, and a rescan follows if any cleaning ran.
        /// </summary>
        private async void ExecuteCleanJunk(List<JunkCategory> selectedCategories) {
            if (_isBusy || selectedCategories == null || selectedCategories.Count == 0) return;

            bool anyProCategorySelected = false;
            for (int i = 0; i < selectedCategories.Count; i++)
            {
                // One category that is not free is enough to require the licence for the whole
                // selection.
                if (!LicenseService.IsJunkCategoryFree(selectedCategories[i].Id))
                {
                    anyProCategorySelected = true;
                    break;
                }
            }

            if (anyProCategorySelected)
            {
                string cleanerExplanation = "您勾選了專業版深度清理分類（瀏覽器快取、LINE／Discord／Teams 快取、顯卡著色器快取、錯誤傾印、Windows Update 快取或資源回收筒）。請輸入專業版序號解鎖，或取消勾選 PRO 項目以免費清理基礎暫存檔。";
                if (!EnsureFeatureLicensed(LicenseFeature.DeepJunkClean, cleanerExplanation)) return;
            }

            var userIds = new List<string>();
            var adminIds = new List<string>();
            // Routing follows each category's RequiresAdmin flag.
            for (int i = 0; i < selectedCategories.Count; i++)
            {
                if (selectedCategories[i].RequiresAdmin)
                {
                    adminIds.Add(selectedCategories[i].Id);
                }
                else
                {
                    userIds.Add(selectedCategories[i].Id);
                }
            }

            SetBusy(true, "正在安全清理您勾選的暫存項目...");

            bool anyCleanSucceeded = false;
            try {
                var allResults = new List<JunkCleanResult>();
                bool userCancelledAdmin = false;
                string adminFailMessage = string.Empty;

                // 1. 執行使用者帳號下的暫存清理
                if (userIds.Count > 0)
                {
                    _progressLabel.Text = "正在清理本帳號下的暫存檔與瀏覽器快取...";
                    var userResults = await Task.Run(() => 
                    {
                        var svc = new JunkCleanerService();
                        return svc.CleanByCategoryIds(userIds);
                    });
                    if (userResults != null) allResults.AddRange(userResults);
                    // Marked as successful once the user clean returns, even with no results. This
                    // flag only decides whether a rescan runs afterwards.
                    anyCleanSucceeded = true;
                }

                // 2. 執行系統管理員權限的暫存清理
                if (adminIds.Count > 0)
                {
                    if (ElevationService.IsAdministrator())
                    {
                        _progressLabel.Text = "正在清理 Windows 系統暫存區...";
                        var sysResults = await Task.Run(() =>
                        {
                            var svc = new JunkCleanerService();
                            return svc.CleanByCategoryIds(adminIds);
                        });
                        if (sysResults != null) allResults.AddRange(sysResults);
                        anyCleanSucceeded = true;
                    }
                    else
                    {
                        _progressLabel.Text = "正在請求系統管理員授權以清理 Windows 系統暫存區...";

                        string backupRootDir = BackupRestoreService.GetDefaultBackupDir();
                        string licenseToken = LicenseService.Default.GetRawLicenseToken();
                        var req = new ElevatedOperationRequest
                        {
                            OperationType = "CleanJunk",
                            BackupDir = backupRootDir,
                            LicenseToken = licenseToken,
                            JunkCategoryIds = adminIds
                        };

                        var resp = await Task.Run(() => ElevationService.RunElevatedOperation(req));
                        // A user cancel is recorded separately from a failure, so the banner can
                        // tell "you declined" apart from "it failed".
                        if (resp.CancelledByUser)
                        {
                            userCancelledAdmin = true;
                        }
                        else if (resp.Success)
                        {
                            if (resp.JunkResults != null) allResults.AddRange(resp.JunkResults);
                            anyCleanSucceeded = true;
                        }
                        else
                        {
                            adminFailMessage = resp.Message;
                        }
                    }
                }

                // 結果匯總
                long totalFreed = 0;
                int totalDeleted = 0;
                int totalSkipped = 0;
                var skippedAppsList = new List<string>();
                for (int i = 0; i < allResults.Count; i++)
                {
                    totalFreed += allResults[i].BytesFreed;
                    totalDeleted += allResults[i].FilesDeleted;
                    totalSkipped += allResults[i].FilesSkipped;
                    if (allResults[i].SkippedBecauseRunning && !string.IsNullOrWhiteSpace(allResults[i].RunningAppDisplayName))
                    {
                        if (!skippedAppsList.Contains(allResults[i].RunningAppDisplayName))
                        {
                            skippedAppsList.Add(allResults[i].RunningAppDisplayName);
                        }
                    }
                }

                string skippedHint = skippedAppsList.Count > 0 
                    ? $"\n🛡️ 已自動避開開啟中的程式（{string.Join("、", skippedAppsList.ToArray())}），避免網頁或視窗畫面錯亂；關閉後再清理即可釋放完整快取。" 
                    : string.Empty;
                string navHint = JunkCleanerService.BuildPostCleanWebNavigationHint(allResults);
                string navLine = string.IsNullOrEmpty(navHint) ? string.Empty : "\n" + navHint;

                // Banner priority: admin cancel before admin failure before full success, each
                // split by whether any user categories ran. For example, user categories cleaned
                // plus a cancelled prompt gives the partial-success message with user totals only.
                if (userCancelledAdmin && userIds.Count == 0)
                {
                    _cleanerView.ShowCleanBanner("您已取消系統管理員授權，未進行任何系統暫存區清理。", false);
                }
                else if (userCancelledAdmin)
                {
                    _cleanerView.ShowCleanBanner(
                        $"已完成個人帳號暫存清理（刪除 {totalDeleted} 個檔案、釋放 {UiHelpers.FormatBytes(totalFreed)}）；系統管理員項目已依您的操作略過。{skippedHint}{navLine}",
                        isSuccess: true);
                }
                else if (!string.IsNullOrEmpty(adminFailMessage) && userIds.Count == 0)
                {
                    _cleanerView.ShowCleanBanner(adminFailMessage, false);
                }
                else if (!string.IsNullOrEmpty(adminFailMessage))
                {
                    _cleanerView.ShowCleanBanner(
                        $"個人暫存已清理（刪除 {totalDeleted} 個檔案、釋放 {UiHelpers.FormatBytes(totalFreed)}），但系統區清理失敗：{adminFailMessage}{skippedHint}{navLine}",
                        false);
                }
                else
                {
                    _cleanerView.ShowCleanBanner(
                        $"清理完成！共清除 {totalDeleted} 個暫存檔、釋放 {UiHelpers.FormatBytes(totalFreed)}（自動安全略過 {totalSkipped} 個使用中或受保護檔案）。{skippedHint}{navLine}",
                        isSuccess: true);
                }
            }
            catch (Exception ex) {
                _cleanerView.ShowCleanBanner("清理過程發生錯誤：" + ex.Message, false);
            } finally {
                SetBusy(false, string.Empty);
            }

            // 執行完畢後自動更新分析資料與所有磁碟／資料夾佔用數據
            if (anyCleanSucceeded)
            {
                // Called after finally has cleared _isBusy. TriggerFullScan returns at once while
                // busy, so calling it inside try would do nothing.
                TriggerFullScan();
            }
        }

        /// <summary>
        /// Applies the selected optimizations after the licence gate and a confirmation. Items are
        /// routed by FixExecutorService.ItemRequiresAdmin: the admin group runs first, in-process
        /// or elevated, and the user group runs in-process. The two responses are merged into one
        /// feedback message, and snapshots and the report are refreshed afterwards.
        /// </summary>
        private async void ExecuteOptimizations(List<OptimizationItem> selectedItems) {
            if (_isBusy || selectedItems == null || selectedItems.Count == 0) return;

            if (!EnsureFeatureLicensed(LicenseFeature.OneClickOptimize, "「一鍵穩定與開機修復」（含自動還原點備份、服務逾時修復與顯卡穩定優化）為專業版功能，請輸入專業版序號後立即執行。")) return;

            var res = System.Windows.MessageBox.Show($"即將執行 {selectedItems.Count} 項安全優化修復。\n\nPC Sentinel 電腦哨兵會先自動建立完整的還原備份，若備份失敗將不會修改任何設定。是否繼續？", "確認執行安全修復", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
            if (res != System.Windows.MessageBoxResult.Yes) return;

            // 將項目按作業歸屬路由分流（系統級 vs 使用者本帳號歸屬）
            var userItems = new List<OptimizationItem>();
            var adminItems = new List<OptimizationItem>();
            for (int i = 0; i < selectedItems.Count; i++)
            {
                if (FixExecutorService.ItemRequiresAdmin(selectedItems[i]))
                {
                    adminItems.Add(selectedItems[i]);
                }
                else
                {
                    userItems.Add(selectedItems[i]);
                }
            }

            // A consent prompt is mentioned only when admin items exist and the process is not
            // elevated.
            SetBusy(true, adminItems.Count > 0 && !ElevationService.IsAdministrator()
                ? "正在請求系統管理員授權並建立還原點..."
                : "正在建立自動備份還原點並套用安全優化...");

            bool anyOptimizationRan = false;
            try {
                string backupRootDir = BackupRestoreService.GetDefaultBackupDir();
                string token = LicenseService.Default.GetRawLicenseToken();

                ElevatedOperationResponse adminResp = null;
                ElevatedOperationResponse userResp = null;

                // 1. 執行系統級優化（需系統管理員提權）
                if (adminItems.Count > 0)
                {
                    var adminReq = new ElevatedOperationRequest
                    {
                        OperationType = "ApplyFixes",
                        BackupDir = backupRootDir,
                        LicenseToken = token,
                        OptimizationItems = adminItems
                    };

                    if (ElevationService.IsAdministrator())
                    {
                        _progressLabel.Text = "正在套用系統級安全優化並建立還原點...";
                        adminResp = await Task.Run(() => ElevationService.ExecuteOperationCore(adminReq));
                    }
                    else
                    {
                        _progressLabel.Text = "正在請求系統管理員授權以套用系統級優化...";
                        adminResp = await Task.Run(() => ElevationService.RunElevatedOperation(adminReq));
                    }

                    // A cancelled prompt returns before the user items run and before
                    // anyOptimizationRan is set, so nothing is applied and no rescan follows.
                    if (adminResp.CancelledByUser)
                    {
                        _optimizerView.ShowFeedback(adminResp.Message, false);
                        return;
                    }
                    anyOptimizationRan = true;
                }

                // 2. 執行本帳號下的使用者級優化（排除提權處理）
                if (userItems.Count > 0)
                {
                    var userReq = new ElevatedOperationRequest
                    {
                        OperationType = "ApplyFixes",
                        BackupDir = backupRootDir,
                        LicenseToken = token,
                        OptimizationItems = userItems
                    };

                    _progressLabel.Text = "正在套用本帳號下的安全優化並建立還原點...";
                    userResp = await Task.Run(() => ElevationService.ExecuteOperationCore(userReq));
                    anyOptimizationRan = true;
                }

                // 統合兩項執行結果反饋於專區面板
                if (adminResp != null && userResp == null)
                {
                    // A single response is passed through as is. When both ran, a combined message
                    // is shown, which counts as success only if both responses succeeded.
                    _optimizerView.ShowFeedback(adminResp.Message, adminResp.Success);
                }
                else if (adminResp == null && userResp != null)
                {
                    _optimizerView.ShowFeedback(userResp.Message, userResp.Success);
                }
                else if (adminResp != null && userResp != null)
                {
                    if (adminResp.Success && userResp.Success)
                    {
                        _optimizerView.ShowFeedback("已完成個人帳號與系統管理員所有安全優化並自動建立還原點！建議稍後重新開機讓所有系統設定生效。", true);
                    }
                    else
                    {
                        _optimizerView.ShowFeedback($"系統項目：{adminResp.Message}｜個人帳號項目：{userResp.Message}", false);
                    }
                }
            }
            catch (Exception ex) {
                _optimizerView.ShowFeedback("執行優化發生錯誤：" + ex.Message, false);
            }
            finally {
                SetBusy(false, string.Empty);
            }

            // Runs when at least one group was executed, whatever its Success value, so the
            // snapshot list and report reflect any new backup.
            if (anyOptimizationRan) {
                RefreshSnapshots();
                TriggerFullScan();
            }
        }

        /// <summary>
        /// Restores a backup snapshot. If the cached copy has no records, it is reread from disk
        /// first. The snapshot's contents decide the path: user-scope records are restored
        /// in-process, system records in-process or through elevation, and a snapshot with neither
        /// is restored with scope "All" in-process.
        /// </summary>
        private async void ExecuteRestoreSnapshot(BackupSnapshot snapshot) {
            if (_isBusy || snapshot is null) return;

            // 快取快照的 Records 為 null／空集合時，重新自磁碟讀取目標快照 JSON；
            // 磁碟讀取失敗時仍安全回退快取狀態。
            BackupSnapshot snapshotForDecision = snapshot;
            // The disk reread happens only when the cached records are null or empty and the file
            // exists. A read failure or a null result keeps the cached snapshot.
            if ((snapshotForDecision.Records == null || snapshotForDecision.Records.Count == 0)
                && !string.IsNullOrWhiteSpace(snapshot.FilePath)
                && File.Exists(snapshot.FilePath))
            {
                try
                {
                    var freshSnapshot = JsonHelper.ReadJsonFile<BackupSnapshot>(snapshot.FilePath);
                    if (freshSnapshot != null)
                    {
                        snapshotForDecision = freshSnapshot;
                    }
                }
                catch
                {
                    // 磁碟快照讀取失敗時安全回退至快取快照
                }
            }

            // 判定「實際存在可還原的個人帳號登錄修改項目」— 才決定是否走使用者帳號還原。
            // Both decision flags come from the snapshot chosen above, but every request below
            // passes the original snapshot's FilePath.
            bool requiresUserRestore = BackupRestoreService.SnapshotHasUserRecords(snapshotForDecision);

            // 判定快照是否含系統級項目，若含則觸發 UAC 提權執行
            bool requiresAdmin = BackupRestoreService.SnapshotRequiresAdmin(snapshotForDecision);

            SetBusy(true, requiresAdmin && !ElevationService.IsAdministrator() 
                ? "正在請求系統管理員授權以執行安全還原..." 
                : "正在還原系統設定與開機捷徑...");

            bool restoreRequestSent = false;
            try {
                string backupRootDir = BackupRestoreService.GetDefaultBackupDir();
                string token = LicenseService.Default.GetRawLicenseToken();

                // With neither user nor system records detected, one in-process request with
                // RestoreScope "All" is sent.
                if (!requiresUserRestore && !requiresAdmin)
                {
                    // 快照未區分系統／個人項目時，以本帳號權限完整還原
                    var allReq = new ElevatedOperationRequest
                    {
                        OperationType = "RestoreSnapshot",
                        BackupDir = backupRootDir,
                        LicenseToken = token,
                        SnapshotFilePath = snapshot.FilePath,
                        RestoreScope = "All"
                    };

                    var allResp = await Task.Run(() => ElevationService.ExecuteOperationCore(allReq));
                    _restoreView.ShowFeedback(allResp.Message, allResp.Success);
                    restoreRequestSent = true;
                }
                else
                {
                    ElevatedOperationResponse adminResp = null;
                    ElevatedOperationResponse userResp = null;

                    // 1. 若快照含系統級登錄項目，提權執行系統級還原
                    if (requiresAdmin)
                    {
                        var sysReq = new ElevatedOperationRequest
                        {
                            OperationType = "RestoreSnapshot",
                            BackupDir = backupRootDir,
                            LicenseToken = token,
                            SnapshotFilePath = snapshot.FilePath,
                            RestoreScope = "SystemOnly"
                        };

                        if (ElevationService.IsAdministrator())
                        {
                            _progressLabel.Text = "正在還原系統級登錄設定與背景服務...";
                            adminResp = await Task.Run(() => ElevationService.ExecuteOperationCore(sysReq));
                        }
                        else
                        {
                            _progressLabel.Text = "正在請求系統管理員授權以還原系統級設定...";
                            adminResp = await Task.Run(() => ElevationService.RunElevatedOperation(sysReq));
                        }

                        // Cancelling consent returns before the user-scope restore, so neither
                        // part is restored, and no refresh or rescan follows.
                        if (adminResp.CancelledByUser)
                        {
                            _restoreView.ShowFeedback(adminResp.Message, false);
                            return;
                        }
                        restoreRequestSent = true;
                    }

                    // 2. 若快照含使用者登錄及開機捷徑項目，執行本帳號下的使用者級還原
                    if (requiresUserRestore)
                    {
                        var userReq = new ElevatedOperationRequest
                        {
                            OperationType = "RestoreSnapshot",
                            BackupDir = backupRootDir,
                            LicenseToken = token,
                            SnapshotFilePath = snapshot.FilePath,
                            RestoreScope = "UserOnly"
                        };

                        _progressLabel.Text = "正在還原本帳號下的登錄設定與開機捷徑...";
                        userResp = await Task.Run(() => ElevationService.ExecuteOperationCore(userReq));
                        restoreRequestSent = true;
                    }

                    // 統合系統與使用者次作業的回饋統計訊息
                    if (adminResp != null && userResp == null)
                    {
                        // Merging works as in ExecuteOptimizations: a lone response is shown as
                        // is, and a pair counts as success only if both succeeded.
                        _restoreView.ShowFeedback(adminResp.Message, adminResp.Success);
                    }
                    else if (adminResp == null && userResp != null)
                    {
                        _restoreView.ShowFeedback(userResp.Message, userResp.Success);
                    }
                    else if (adminResp != null && userResp != null)
                    {
                        if (adminResp.Success && userResp.Success)
                        {
                            _restoreView.ShowFeedback("還原完成！已成功還原個人帳號與系統級設定（部分核心設定將於重新開機後完全恢復）。", true);
                        }
                        else
                        {
                            _restoreView.ShowFeedback($"系統級還原：{adminResp.Message}｜個人帳號還原：{userResp.Message}", false);
                        }
                    }
                }
            }
            catch (Exception ex) {
                _restoreView.ShowFeedback("還原發生錯誤：" + ex.Message, false);
            }
            finally {
                SetBusy(false, string.Empty);
            }

            // Once a restore request was sent, the snapshot refresh and rescan follow whatever its
            // result.
            if (restoreRequestSent) {
                RefreshSnapshots();
                TriggerFullScan();
            }
        }

        /// <summary>
        /// Runs one deep-repair action by key. Defender quick scan, memory diagnostic, chkdsk and
        /// WinRE reboot skip the licence gate. The first three run directly; the WinRE reboot falls
        /// back to elevation if the direct attempt fails. Every other key needs the DeepRepair
        /// licence and runs elevated, streaming output lines into the view's log.
        /// </summary>
        private async void ExecuteDeepRepair(string actionKey) {
            if (_isBusy || string.IsNullOrWhiteSpace(actionKey)) return;

            // 1. 工具 Key 檢查與免費化分流（Defender、記憶體檢測、CHKDSK、WinRE 免費開放）
            bool isDefenderQuick = string.Equals(actionKey, "DefenderQuickScan", StringComparison.OrdinalIgnoreCase);
            bool isMemoryDiagnostic = string.Equals(actionKey, "MemoryDiagnostic", StringComparison.OrdinalIgnoreCase);
            bool isRebootWinRE = string.Equals(actionKey, "RebootToWinRE", StringComparison.OrdinalIgnoreCase);
            bool isChkdskScan = string.Equals(actionKey, "ChkdskScan", StringComparison.OrdinalIgnoreCase);
            // Any key not among the four free ones, including unknown keys, requires the licence.
            bool requiresLicense = !isDefenderQuick && !isMemoryDiagnostic && !isRebootWinRE && !isChkdskScan;

            if (requiresLicense)
            {
                string explanation = "「深度系統與網路修復」（SFC 檔案修復、DISM 映像修復、Windows Update 重置、網路堆疊修復）為專業版授權功能，請輸入專業版序號後立即執行；Microsoft Defender 快速掃描、Windows 官方記憶體檢測、CHKDSK 唯讀磁碟檢測與 WinRE 引導完全免費使用。";
                if (!EnsureFeatureLicensed(LicenseFeature.DeepRepair, explanation)) return;
            }

            // 2. 顯示修復中狀態列與面板
            string taskLabel = "正在執行深度系統修復...";
            // The label only changes the status text. Unknown keys keep the generic message and
            // are still sent to the elevated request below.
            if (string.Equals(actionKey, "SfcScan", StringComparison.OrdinalIgnoreCase)) taskLabel = "正在執行 Windows 官方 SFC 系統檔案修復（約需 3～15 分鐘）...";
            else if (string.Equals(actionKey, "DismRestoreHealth", StringComparison.OrdinalIgnoreCase)) taskLabel = "正在執行 Windows 官方 DISM 系統映像修復（約需 5～25 分鐘）...";
            else if (string.Equals(actionKey, "ResetWindowsUpdate", StringComparison.OrdinalIgnoreCase)) taskLabel = "正在安全重置 Windows Update 更新快取並恢復更新服務...";
            else if (string.Equals(actionKey, "RepairNetwork", StringComparison.OrdinalIgnoreCase)) taskLabel = "正在重設 DNS 快取、Winsock 與 TCP/IP 網路堆疊...";
            else if (isDefenderQuick) taskLabel = "正在執行 Microsoft Defender 官方快速防毒掃描...";
            else if (isMemoryDiagnostic) taskLabel = "正在開啟 Windows 官方記憶體診斷工具 (mdsched.exe)...";
            else if (isChkdskScan) taskLabel = "正在執行 Windows 官方 CHKDSK 系統槽唯讀磁碟檢測（不加 /f /r /x、約需 1～10 分鐘）...";
            else if (isRebootWinRE) taskLabel = "正在排程重新開機並進入 Windows 官方 WinRE 修復環境...";

            SetBusy(true, taskLabel);
            // The view's own busy overload receives the action key, so it can mark which tool is
            // running.
            _deepRepairView.SetBusy(true, actionKey);
            _deepRepairView.ClearLog();
            _deepRepairView.AppendLogLine($"[{DateTime.Now:HH:mm:ss}] 啟動作業：{taskLabel}");

            // 進度回報：將作業輸出逐行寫入記錄面板
            Action<string> progressCallback = msg =>
            {
                // The callback can be invoked from worker threads, so each non-empty line is
                // queued onto the UI dispatcher. Empty messages are dropped.
                if (string.IsNullOrEmpty(msg)) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _deepRepairView.AppendLogLine(msg);
                }));
            };

            try
            {
                // ================= 本機免 UAC、免提權直接執行路由 =================
                if (isDefenderQuick)
                {
                    var dfResult = await Task.Run(() => DeepRepairService.RunDefenderQuickScan(progressCallback));
                    // Banner category: success gives "RecommendReboot" or "Success"; failure with
                    // category "ThreatsFound" gives "Error"; any other failure gives "Warning".
                    string resCat = dfResult.Success ? (dfResult.RecommendReboot ? "RecommendReboot" : "Success") :
                                    string.Equals(dfResult.Category, "ThreatsFound", StringComparison.OrdinalIgnoreCase) ? "Error" : "Warning";
                    _deepRepairView.AppendLogLine("[結果] " + dfResult.SummaryMessage);
                    _deepRepairView.ShowResultBanner(dfResult.SummaryMessage, resCat);
                    return;
                }

                if (isMemoryDiagnostic)
                {
                    var memResult = await Task.Run(() => DeepRepairService.LaunchWindowsMemoryDiagnostic(progressCallback));
                    // Success gives "Success". A failure whose category is "Warning" stays
                    // "Warning", and anything else becomes "Error".
                    string resCat = memResult.Success ? "Success" : 
                                    string.Equals(memResult.Category, "Warning", StringComparison.OrdinalIgnoreCase) ? "Warning" : "Error";
                    _deepRepairView.AppendLogLine("[結果] " + memResult.SummaryMessage);
                    _deepRepairView.ShowResultBanner(memResult.SummaryMessage, resCat);
                    return;
                }

                if (isRebootWinRE)
                {
                    var winreResult = await Task.Run(() => DeepRepairService.RunRebootToWinRE(progressCallback));
                    // If the direct WinRE reboot succeeds, the banner advises a reboot and the
                    // method returns without asking for elevation.
                    if (winreResult.Success)
                    {
                        _deepRepairView.AppendLogLine("[結果] " + winreResult.SummaryMessage);
                        _deepRepairView.ShowResultBanner(winreResult.SummaryMessage, "RecommendReboot");
                        return;
                    }

                    // 本機直接執行失敗時，改以 UAC 提權執行重新開機進入 WinRE
                    var reqWinRe = new ElevatedOperationRequest
                    {
                        OperationType = "DeepRepair",
                        DeepRepairAction = actionKey,
                        BackupDir = BackupRestoreService.GetDefaultBackupDir(),
                        LicenseToken = LicenseService.Default.GetRawLicenseToken()
                    };
                    // The fallback result maps as follows: cancelled gives "Warning", success
                    // gives "RecommendReboot", anything else gives "Error".
                    var respWinRe = await Task.Run(() => ElevationService.RunElevatedOperation(reqWinRe, progressCallback));
                    string reWinReStatusCat = respWinRe.CancelledByUser ? "Warning" :
                                              respWinRe.Success ? "RecommendReboot" : "Error";
                    _deepRepairView.AppendLogLine("[結果] " + respWinRe.Message);
                    _deepRepairView.ShowResultBanner(respWinRe.Message, reWinReStatusCat);
                    return;
                }

                // ================= 需提權修復路由 =================
                var req = new ElevatedOperationRequest
                {
                    OperationType = "DeepRepair",
                    DeepRepairAction = actionKey,
                    BackupDir = BackupRestoreService.GetDefaultBackupDir(),
                    LicenseToken = LicenseService.Default.GetRawLicenseToken()
                };

                // Every licensed action goes through RunElevatedOperation, even when the process
                // is already elevated. Output lines come back through progressCallback.
                var resp = await Task.Run(() => ElevationService.RunElevatedOperation(req, progressCallback));
                if (resp.CancelledByUser)
                {
                    _deepRepairView.AppendLogLine("[系統] " + resp.Message);
                    _deepRepairView.ShowResultBanner(resp.Message, "Warning");
                }
                else
                {
                    // 判斷統一橫幅類別：成功(綠)、需要重啟(藍)、警告(橙)、錯誤(紅)
                    string bannerType;
                    // Banner precedence: success with reboot, then success, then a failure whose
                    // category is "Warning", then error.
                    if (resp.Success && resp.RecommendReboot) bannerType = "RecommendReboot";
                    else if (resp.Success) bannerType = "Success";
                    else if (string.Equals(resp.ResultCategory, "Warning", StringComparison.OrdinalIgnoreCase)) bannerType = "Warning";
                    else bannerType = "Error";

                    // 訊息未提及重新啟動時，才補上建議重新啟動的字尾
                    bool hasRebootText = !string.IsNullOrEmpty(resp.Message) && (resp.Message.IndexOf("重新啟動", StringComparison.Ordinal) >= 0 || resp.Message.IndexOf("重新開機", StringComparison.Ordinal) >= 0);
                    // The reboot advice is appended only for a successful result that recommends a
                    // reboot and whose message does not already mention restarting or rebooting,
                    // so the advice is never shown twice.
                    string displayMsg = resp.RecommendReboot && resp.Success && !hasRebootText ? resp.Message + "（🔄 建議重新啟動電腦讓修復完全生效）" : resp.Message;

                    _deepRepairView.AppendLogLine("[結果] " + displayMsg);
                    _deepRepairView.ShowResultBanner(displayMsg, bannerType);
                }
            }
            catch (Exception ex)
            {
                _deepRepairView.AppendLogLine("[錯誤] " + ex.Message);
                _deepRepairView.ShowResultBanner("深度修復過程發生未預期錯誤：" + ex.Message, "Error");
            }
            finally
            {
                // The view's busy state is reset before the window-wide one, and both sit in
                // finally, so the early returns above also release them.
                _deepRepairView.SetBusy(false, null);
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// Reloads snapshots from disk into the restore view. Any exception is swallowed, leaving
        /// the list as it was.
        /// </summary>
        private void RefreshSnapshots() {
            try {
                var svc = new BackupRestoreService();
                var snaps = svc.ListSnapshots();
                _restoreView.RenderSnapshots(snaps);
            } catch { }
        }

        /// <summary>
        /// Exports the last report as HTML with the licence's shop branding. A report must already
        /// exist. Write errors are reported, and the user can then open the file with the default
        /// handler.
        /// </summary>
        private void ExportHtmlReport() {
            if (_isBusy) return;
            if (_currentReport is null) {
                System.Windows.MessageBox.Show("請先完成一次電腦體檢再匯出報告。", "PC Sentinel 電腦哨兵", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var dialog = new SaveFileDialog {
                Title = "匯出 PC Sentinel 電腦哨兵 HTML 報告",
                Filter = "HTML 網頁報告 (*.html)|*.html",
                FileName = $"PC_Sentinel_電腦哨兵_健檢報告_{DateTime.Now:yyyyMMdd_HHmm}.html"
            };
            // ShowDialog returns null or false on cancel. Only an explicit true continues.
            if (dialog.ShowDialog(this) == true) {
                string path = dialog.FileName;
                try {
                    var shopBranding = LicenseService.Default.GetEffectiveShopBranding();
                    PelviMex.Core.Engine.HtmlReportGenerator.WriteHtmlFile(path, _currentReport, shopBranding);
                } catch (System.UnauthorizedAccessException uae) {
                    // The access-denied handler comes before the general one, so permission
                    // failures get their own guidance. Both return without offering to open the
                    // file.
                    System.Windows.MessageBox.Show("寫入報告檔被系統拒絕存取：" + uae.Message + "\n\n💡 常見原因：您已開啟 Windows Defender「受控資料夾存取權（防勒索保護）」或目標資料夾需要管理員權限。請改存到其他本機資料夾（例如下載資料夾或 C:\\Temp）後重試。", "匯出失敗（權限受限）", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                } catch (Exception exIo) {
                    System.Windows.MessageBox.Show("匯出報告失敗：" + exIo.Message, "錯誤", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // The success dialog includes a privacy notice because the report contains the
                // host name and large-file paths.
                var choice = System.Windows.MessageBox.Show("健檢報告已成功匯出至：\n" + path + "\n\n💡 隱私提醒：報告內含本機主機名稱與大型個人檔案名稱／路徑。若檔名含個人私密資訊，公開分享或傳送給他人前請先確認。\n\n是否立即以瀏覽器開啟檢視？", "匯出成功", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                if (choice == System.Windows.MessageBoxResult.Yes) {
                    try {
                        if (File.Exists(path)) {
                            // The file is opened only if it still exists and has an .html or .htm
                            // extension, which keeps shell execution to the extensions that Filter
                            // allows.
                            string ext = Path.GetExtension(path);
                            if (string.Equals(ext, ".html", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(ext, ".htm", StringComparison.OrdinalIgnoreCase)) {
                                // Shell execution opens the file with the user's default handler.
                                // The using block disposes the returned Process object without
                                // waiting for it.
                                using (var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = path, UseShellExecute = true })) { }
                            }
                        }
                    } catch (Exception exOpen) {
                        System.Windows.MessageBox.Show("報告已匯出成功，但無法自動開啟瀏覽器：" + exOpen.Message, "PC Sentinel 電腦哨兵", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a Windows system restore point after the BackupRestore licence gate. It always
        /// uses RunElevatedOperation, including when the process is already elevated, and the
        /// description embeds the current local time.
        /// </summary>
        private async void ExecuteCreateSystemRestorePoint() {
            if (_isBusy) return;
            if (!EnsureFeatureLicensed(LicenseFeature.BackupRestore, "「建立 Windows 系統還原點」為專業版授權功能，請輸入專業版序號後立即啟用雙重還原安全網。")) return;

            SetBusy(true, ElevationService.IsAdministrator() ? "正在呼叫 Windows 系統保護介面建立系統還原點..." : "正在請求系統管理員授權以建立 Windows 系統還原點...");
            // The restore view's own busy flag is set alongside the window-wide one and released
            // with it in finally.
            _restoreView.SetRestorePointBusy(true);
            try {
                var req = new ElevatedOperationRequest {
                    OperationType = "CreateSystemRestorePoint",
                    BackupDir = BackupRestoreService.GetDefaultBackupDir(),
                    LicenseToken = LicenseService.Default.GetRawLicenseToken(),
                    RestorePointDescription = $"PC Sentinel 電腦哨兵 台灣安心版 ({DateTime.Now:yyyy-MM-dd HH:mm})"
                };
                
                var resp = await Task.Run(() => ElevationService.RunElevatedOperation(req));
                _restoreView.ShowFeedback(resp.Message, resp.Success);
            } catch (Exception ex) {
                _restoreView.ShowFeedback("建立 Windows 系統還原點時發生錯誤：" + ex.Message, false);
            } finally {
                _restoreView.SetRestorePointBusy(false);
                SetBusy(false, string.Empty);
            }
        }
    }
}
