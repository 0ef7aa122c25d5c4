/*
 * Builds a scrolling WPF panel of repair and check tools. Each tool is a card whose button sends a
 * string action key to a callback supplied by the host. DISM and the network reset ask for one
 * confirmation first, and the WinRE reboot asks for two. The view runs nothing itself: the host
 * reacts to the key and drives the rest through the public methods. It calls SetBusy to lock every
 * button and highlight the running card, AppendLogLine to stream output into the collapsible log,
 * ShowResultBanner for the outcome, and UpdateLicenseState and SetDiskHealthWarning to toggle the
 * paid-feature and disk banners. Buttons, their default labels and their cards sit in three
 * case-insensitive dictionaries under the same action key, which is how SetBusy finds and restores
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PelviMex.UI.Views
{
    /// <summary>
    /// 深度系統與網路修復中心。
    /// 整合微軟官方引擎的安全、透明修復操作：
    /// SFC /scannow、DISM /Online /RestoreHealth、Windows Update 快取安全重置、
    /// 網路堆疊重設（flushdns / winsock / int ip），以及 WinRE 開機修復環境引導。
    /// 每個動作完全由使用者「明確點按」觸發，絕不自動全跑；命令列輸出一律轉成白話結果。
    /// </summary>
    public class DeepRepairView : UserControl
    {
        /// <summary>
        /// Upper bound on the characters kept in _logBuffer; AppendLogLine drops the oldest
        /// characters once a new line pushes the total past it.
        /// </summary>
        private const int MaxLogChars = 50000;

        /// <summary>
        /// Receives the action key of the clicked tool; it may be null, in which case TriggerAction
        /// does nothing when a button is clicked.
        /// </summary>
        private readonly Action<string> _onRunRepairAction;
        /// <summary>
        /// Root of the view; SetBusy and ShowResultBanner scroll it back to the top so the log card
        /// and result banner near the top come into view.
        /// </summary>
        private readonly ScrollViewer _scrollViewer;
        private readonly Border _diskWarningBanner;
        private readonly TextBlock _diskWarningText;
        private readonly Border _proBanner;
        private readonly Border _resultBanner;
        private readonly TextBlock _resultBannerText;
        private readonly Border _logCard;
        private readonly TextBlock _logTitle;
        private readonly TextBox _logBox;
        private readonly Button _clearLogBtn;
        /// <summary>
        /// Every action button, the WinRE one included, added in the order the cards are built.
        /// </summary>
        private readonly List<Button> _actionButtons;
        /// <summary>
        /// This and the next two dictionaries share the same action keys and ignore case. SetBusy
        /// walks this one and uses each key to find the card and default label for the same tool,
        /// and a host passing "sfcscan" still matches "SfcScan".
        /// </summary>
        private readonly Dictionary<string, Button> _buttonsByKey;
        private readonly Dictionary<string, string> _defaultButtonLabels;
        private readonly Dictionary<string, Border> _cardsByKey;
        /// <summary>
        /// Holds only the PRO badges, so UpdateLicenseState can restyle them without touching the
        /// free or WinRE badges.
        /// </summary>
        private readonly List<Border> _proBadges;
        /// <summary>
        /// Backing store for the log text; the TextBox is rewritten from it on every append instead
        /// of being appended to directly.
        /// </summary>
        private readonly StringBuilder _logBuffer;

        /// <summary>
        /// Builds the whole UI eagerly. The collections are created first because BuildRepairCard
        /// and BuildWinReCard register into them while the cards are being built further down.
        /// </summary>
        public DeepRepairView(Action<string> onRunRepairAction)
        {
            _onRunRepairAction = onRunRepairAction;
            _actionButtons = new List<Button>();
            _buttonsByKey = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
            _defaultButtonLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _cardsByKey = new Dictionary<string, Border>(StringComparer.OrdinalIgnoreCase);
            _proBadges = new List<Border>();
            _logBuffer = new StringBuilder();

            // Disabling the horizontal scrollbar gives the content a finite width, so the wrapping
            // text blocks wrap to the view instead of stretching sideways.
            _scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };

            // Children of this panel stack top to bottom in the order they are added: header card,
            // disk warning, paid-feature banner, result banner, log card, then the section header
            // and tool cards.
            var contentPanel = new StackPanel { Margin = new Thickness(24, 20, 24, 56) };

            // ====================== 標頭 ======================
            var headerStack = new StackPanel();

            var titleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var titleText = new TextBlock
            {
                Text = "🔧 深度系統與網路修復中心",
                FontFamily = UiHelpers.MainFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            titleRow.Children.Add(titleText);
            // Badges from UiHelpers.CreateBadge are Borders wrapping text; this one is static and
            // never restyled.
            titleRow.Children.Add(UiHelpers.CreateBadge("100% Windows 官方內建引擎", UiHelpers.GreenSoft, UiHelpers.Green));
            headerStack.Children.Add(titleRow);

            var descText = new TextBlock
            {
                Text = "整合微軟官方 SFC、DISM、Windows Update 重置、網路堆疊重設、Microsoft Defender 快速掃描、Windows 官方記憶體硬體檢測、CHKDSK 唯讀磁碟檔案系統檢測與 WinRE 開機修復引導。每次僅會執行您點選的單一工具，絕不自動全跑，並將命令列輸出轉成白話結果。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
            headerStack.Children.Add(descText);

            var tipBanner = new Border
            {
                Background = UiHelpers.PrimaryBlueSoft,
                BorderBrush = UiHelpers.BrushFromHex("#BFDBFE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 10, 0, 0)
            };
            var tipText = new TextBlock
            {
                Text = "💡 小技巧：若畫面突然卡住或微黑屏，隨時可按「Win + Ctrl + Shift + B」無損重啟顯卡驅動（不關閉程式）。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.PrimaryBlue,
                TextWrapping = TextWrapping.Wrap
            };
            tipBanner.Child = tipText;
            headerStack.Children.Add(tipBanner);

            // The header stack is wrapped in a card from UiHelpers.CreateCard, the same helper
            // that wraps the log area and every tool card.
            contentPanel.Children.Add(UiHelpers.CreateCard(headerStack, new Thickness(0, 0, 0, 14)));

            // ====================== 磁碟健康警訊橫幅（預設隱藏） ======================
            _diskWarningText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.Red,
                TextWrapping = TextWrapping.Wrap
            };
            // Collapsed until SetDiskHealthWarning(true, ...) shows it; it sits above the
            // paid-feature banner, so it is the first warning under the header.
            _diskWarningBanner = new Border
            {
                Background = UiHelpers.RedSoft,
                BorderBrush = UiHelpers.Red,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Visibility = Visibility.Collapsed,
                Child = _diskWarningText
            };
            contentPanel.Children.Add(_diskWarningBanner);

            // ====================== 免費版限制橫幅 ======================
            _proBanner = new Border
            {
                Background = UiHelpers.AmberSoft,
                BorderBrush = UiHelpers.Amber,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var proText = new TextBlock
            {
                Text = "⭐ 目前為免費體驗版：Microsoft Defender 官方快速掃描、Windows 官方記憶體硬體檢測、CHKDSK 唯讀磁碟檔案系統檢測與 WinRE 修復環境引導完全免費使用；SFC / DISM / Windows Update 重置 / 網路修復為專業版授權功能（PRO）。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.BrushFromHex("#92400E"),
                TextWrapping = TextWrapping.Wrap
            };
            _proBanner.Child = proText;
            contentPanel.Children.Add(_proBanner);

            // ====================== 白話執行結果橫幅（預設隱藏） ======================
            _resultBannerText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            // Background and border brush are left unset here; ShowResultBanner sets them together
            // with the text colour every time it shows the banner.
            _resultBanner = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Visibility = Visibility.Collapsed,
                Child = _resultBannerText
            };
            contentPanel.Children.Add(_resultBanner);

            // ====================== 即時執行日誌區域（預設收合） ======================
            var logHeaderRow = new StackPanel();
            var logHeaderDock = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

            // The helper's header margin is zeroed so the title lines up vertically with the clear
            // button in the same dock row.
            _logTitle = UiHelpers.CreateSectionHeader("📋 即時執行進度與紀錄（僅執行您點選的單一項目）");
            _logTitle.Margin = new Thickness(0);
            DockPanel.SetDock(_logTitle, Dock.Left);
            logHeaderDock.Children.Add(_logTitle);

            // Application.Current.FindResource throws if the style key is not in the application
            // resources, so this view can only be built once those styles are loaded; the same
            // holds for each card's button style.
            _clearLogBtn = new Button
            {
                Content = "🧹 清空並收合",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(12, 5, 12, 5),
                FontSize = 12
            };
            // The lambda reads _logCard at click time, so it does not matter that the field is
            // assigned only further down the constructor. After clearing, the placeholder text is
            // not restored; the box stays empty until the next AppendLogLine.
            _clearLogBtn.Click += (s, e) =>
            {
                ClearLog();
                _logCard.Visibility = Visibility.Collapsed;
            };
            DockPanel.SetDock(_clearLogBtn, Dock.Right);
            logHeaderDock.Children.Add(_clearLogBtn);

            logHeaderRow.Children.Add(logHeaderDock);

            // NoWrap together with a horizontal scrollbar keeps long command-line output lines
            // intact. The placeholder is replaced by the first AppendLogLine, which rewrites Text
            // from _logBuffer.
            _logBox = new TextBox
            {
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12,
                Height = 190,
                Background = UiHelpers.BrushFromHex("#0F172A"),
                Foreground = UiHelpers.BrushFromHex("#E2E8F0"),
                BorderBrush = UiHelpers.BrushFromHex("#334155"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap,
                Text = "（尚無執行紀錄；點擊下方任一官方修復工具後，將在此即時顯示進度輸出）"
            };
            logHeaderRow.Children.Add(_logBox);

            _logCard = UiHelpers.CreateCard(logHeaderRow, new Thickness(0, 0, 0, 14));
            // Stays hidden until AppendLogLine, or SetBusy with an active key, shows it; the clear
            // button collapses it again.
            _logCard.Visibility = Visibility.Collapsed;
            contentPanel.Children.Add(_logCard);

            // ====================== 優先修復區塊 ======================
            contentPanel.Children.Add(UiHelpers.CreateSectionHeader("八大官方安全修復與硬體檢測工具（點選單項獨立執行）"));

            // 1. SFC /scannow
            contentPanel.Children.Add(BuildRepairCard(
                "SfcScan",
                "🔍 Windows 系統檔案完整性修復 (SFC /scannow)",
                isProFeature: true,
                description: "掃描並自動修復受損或遺失的 Windows 核心系統檔案（DLL / EXE），解決程式閃退、藍屏或系統功能打不開的問題。",
                metaText: "預估耗時：3～15 分鐘 ｜ 需系統管理員權限",
                buttonText: "▶ 執行 SFC 修復",
                buttonStyleKey: "PrimaryButtonStyle",
                onClick: () => TriggerAction("SfcScan")
            ));

            // 2. DISM
            contentPanel.Children.Add(BuildRepairCard(
                "DismRestoreHealth",
                "🧱 Windows 系統映像深度修復 (DISM RestoreHealth)",
                isProFeature: true,
                description: "修復 Windows 內部元件存放區（WinSxS 系統映像）。若 SFC 回報無法修復部分檔案，建議先執行此項後再重跑 SFC。",
                metaText: "預估耗時：5～25 分鐘（停在 62.3% 屬正常）｜ 需系統管理員權限與網路連線",
                buttonText: "▶ 執行 DISM 修復",
                buttonStyleKey: "PrimaryButtonStyle",
                onClick: () => OnDismClick()
            ));

            // 3. Windows Update reset
            contentPanel.Children.Add(BuildRepairCard(
                "ResetWindowsUpdate",
                "🔄 Windows Update 卡住重置",
                isProFeature: true,
                description: "安全暫停更新服務（wuauserv / bits / cryptsvc），清除卡住或損毀的 SoftwareDistribution\\Download 下載快取後，自動依原狀態恢復服務。",
                metaText: "預估耗時：約 10～30 秒 ｜ 不影響已安裝更新與個人資料",
                buttonText: "▶ 重置更新快取",
                buttonStyleKey: "PrimaryButtonStyle",
                onClick: () => TriggerAction("ResetWindowsUpdate")
            ));

            // 4. Network repair
            contentPanel.Children.Add(BuildRepairCard(
                "RepairNetwork",
                "🌐 網路與 DNS 連線異常修復",
                isProFeature: true,
                description: "依序執行官方 ipconfig /flushdns、netsh winsock reset 與 netsh int ip reset，解決網頁打不開、DNS 錯誤或 Wi-Fi 連上卻沒網路的問題。",
                metaText: "預估耗時：約 5～15 秒 ｜ 修復完成後建議重新開機生效",
                buttonText: "▶ 修復網路堆疊",
                buttonStyleKey: "PrimaryButtonStyle",
                onClick: () => OnRepairNetworkClick()
            ));

            // 5. Microsoft Defender 官方快速掃描（免費）
            contentPanel.Children.Add(BuildRepairCard(
                "DefenderQuickScan",
                "🛡\uFE0F Microsoft Defender 官方快速防毒掃描",
                isProFeature: false,
                description: "直接呼叫 Windows 內建官方 Microsoft Defender（MpCmdRun.exe -Scan -ScanType 1）進行快速惡意程式檢查，免提權即可執行。",
                metaText: "預估耗時：1～5 分鐘 ｜ 免費功能，不需安裝任何第三方掃毒軟體",
                buttonText: "▶ 開始官方快掃",
                buttonStyleKey: "SuccessButtonStyle",
                onClick: () => TriggerAction("DefenderQuickScan")
            ));

            // 6. Windows Memory Diagnostic（mdsched.exe）
            contentPanel.Children.Add(BuildRepairCard(
                "MemoryDiagnostic",
                "🧠 Windows 官方記憶體硬體壞塊檢測 (mdsched.exe)",
                isProFeature: false,
                description: "開啟微軟內建「Windows 記憶體診斷」官方精靈，針對實體記憶體 (RAM) 進行底層壞塊與不穩檢測，協助排查藍屏或隨機當機問題。",
                metaText: "免費功能 ｜ 開啟官方視窗後，由您安全選擇「立即重新啟動並檢查」或「下次啟動電腦時檢查」",
                buttonText: "▶ 開啟記憶體檢測",
                buttonStyleKey: "SuccessButtonStyle",
                onClick: () => TriggerAction("MemoryDiagnostic")
            ));

            // 7. CHKDSK /scan（Online Scan read-only）
            contentPanel.Children.Add(BuildRepairCard(
                "ChkdskScan",
                "💽 Windows 官方磁碟檔案系統唯讀檢測 (CHKDSK 唯讀模式)",
                isProFeature: false,
                description: "呼叫微軟內建 chkdsk.exe 檢查系統槽檔案系統結構與壞軌。本工具採純唯讀檢測，絕不加 /f /r /x、不鎖磁碟、不改動資料且不強制重開機，掃描完成後轉為白話診斷報告。",
                metaText: "預估耗時：1～10 分鐘 ｜ 免費功能 ｜ 需系統管理員權限（純唯讀檢測，若發現壞軌或錯誤會先提醒備份）",
                buttonText: "▶ 執行唯讀磁碟檢測",
                buttonStyleKey: "SuccessButtonStyle",
                onClick: () => TriggerAction("ChkdskScan")
            ));

            // 8. WinRE boot entry
            contentPanel.Children.Add(BuildWinReCard());

            // Content is assigned only after every card has registered its key, so all eight tools
            // are known to SetBusy once the constructor returns.
            _scrollViewer.Content = contentPanel;
            Content = _scrollViewer;
        }

        /// <summary>
        /// Builds one tool card and registers its button, label and card under actionKey. A
        /// repeated key would overwrite the earlier entries in all three dictionaries, leaving only
        /// the last card tracked by SetBusy.
        /// </summary>
        private Border BuildRepairCard(string actionKey, string title, bool isProFeature,
            string description, string metaText, string buttonText, string buttonStyleKey, Action onClick)
        {
            var dock = new DockPanel();

            var actionBtn = new Button
            {
                Content = buttonText,
                Style = (Style)Application.Current.FindResource(buttonStyleKey),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 152,
                Margin = new Thickness(16, 0, 0, 0)
            };
            // onClick is the per-card handler from the constructor: TriggerAction directly for
            // most cards, or OnDismClick and OnRepairNetworkClick, which confirm first.
            actionBtn.Click += (s, e) => onClick?.Invoke();

            _actionButtons.Add(actionBtn);
            _buttonsByKey[actionKey] = actionBtn;
            // Saved so SetBusy can put the original text back after it has replaced it with a
            // running or waiting label.
            _defaultButtonLabels[actionKey] = buttonText;

            // The button is docked right and added before the text; a DockPanel's last child fills
            // the remaining space, so the description takes the width left of the button.
            DockPanel.SetDock(actionBtn, Dock.Right);
            dock.Children.Add(actionBtn);

            var content = new StackPanel();

            var titleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
            var titleText = new TextBlock
            {
                Text = title,
                FontFamily = UiHelpers.MainFont,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            titleRow.Children.Add(titleText);

            // PRO badges are collected so UpdateLicenseState can later turn them into unlocked
            // badges; the free badge in the else branch is never changed afterwards.
            if (isProFeature)
            {
                var badge = UiHelpers.CreateBadge("PRO 專業版", UiHelpers.AmberSoft, UiHelpers.Amber);
                _proBadges.Add(badge);
                titleRow.Children.Add(badge);
            }
            else
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("免費使用", UiHelpers.GreenSoft, UiHelpers.Green));
            }
            content.Children.Add(titleRow);

            var descText = new TextBlock
            {
                Text = description,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
            content.Children.Add(descText);

            var metaInfo = new TextBlock
            {
                Text = metaText,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextMuted,
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            content.Children.Add(metaInfo);

            dock.Children.Add(content);

            // This card Border is what SetBusy restyles when this action runs and resets when it
            // does not.
            var card = UiHelpers.CreateCard(dock, new Thickness(0, 0, 0, 10));
            _cardsByKey[actionKey] = card;
            return card;
        }

        /// <summary>
        /// Unlike the cards from BuildRepairCard, this one carries a second badge and a
        /// step-by-step guide box, and its button goes through OnWinReClick's two confirmations. It
        /// still registers under the key RebootToWinRE in the same dictionaries, so SetBusy treats
        /// it like the other tools.
        /// </summary>
        private Border BuildWinReCard()
        {
            var dock = new DockPanel();

            var winReButton = new Button
            {
                Content = "🔄 進入 WinRE 修復選單",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 166,
                Margin = new Thickness(16, 0, 0, 0)
            };
            // Uses a named handler instead of a lambda; the reboot is only requested after both
            // dialogs in OnWinReClick return Yes.
            winReButton.Click += OnWinReClick;

            _actionButtons.Add(winReButton);
            _buttonsByKey["RebootToWinRE"] = winReButton;
            // Must match the button's Content above, since SetBusy restores this string when the
            // busy state ends.
            _defaultButtonLabels["RebootToWinRE"] = "🔄 進入 WinRE 修復選單";

            DockPanel.SetDock(winReButton, Dock.Right);
            dock.Children.Add(winReButton);

            var content = new StackPanel();

            var titleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
            titleRow.Children.Add(new TextBlock
            {
                Text = "🚑 Windows 官方進階修復環境引導 (WinRE)",
                FontFamily = UiHelpers.MainFont,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleRow.Children.Add(UiHelpers.CreateBadge("免費使用", UiHelpers.GreenSoft, UiHelpers.Green));
            titleRow.Children.Add(UiHelpers.CreateBadge("重開機前雙重確認", UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue));
            content.Children.Add(titleRow);

            var descText = new TextBlock
            {
                Text = "當電腦出現開機異常、更新失敗或需進入「安全模式／啟動修復／系統還原」時，可安全引導重開機直接進入 Windows 原生藍色修復選單（shutdown /r /o）。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
            content.Children.Add(descText);

            var guideBox = new Border
            {
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0)
            };
            var guideText = new TextBlock
            {
                Text = "📖 進入藍色 WinRE 畫面後的 3 步驟操作指引：\n  1. 點選「疑難排解 (Troubleshoot)」\n  2. 點選「進階選項 (Advanced options)」\n  3. 依需要選擇「啟動修復」、「系統還原」或「啟動設定（安全模式）」",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextPrimary,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap
            };
            guideBox.Child = guideText;
            content.Children.Add(guideBox);

            dock.Children.Add(content);

            var card = UiHelpers.CreateCard(dock, new Thickness(0, 0, 0, 12));
            _cardsByKey["RebootToWinRE"] = card;
            return card;
        }

        /// <summary>
        /// True shows the red disk banner with details embedded, or a default phrase when details
        /// is null, empty or whitespace. False only collapses it and leaves the previous text in
        /// place for the next time it is shown.
        /// </summary>
        public void SetDiskHealthWarning(bool hasUnhealthyDisk, string details)
        {
            if (hasUnhealthyDisk)
            {
                _diskWarningText.Text = $"⚠\uFE0F 硬碟健康警訊（{(string.IsNullOrWhiteSpace(details) ? "磁碟狀態異常" : details)}）：偵測到您的實體硬碟／SSD 處於異常或警告狀態！SFC／DISM／CHKDSK 等磁碟掃描與高讀寫修復前，強烈建議先備份重要個人資料至外接硬碟或雲端，避免磁碟損壞擴大。";
                _diskWarningBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _diskWarningBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Confirms DISM with a message chosen by network availability; only a Yes answer reaches
        /// TriggerAction, and any other answer leaves nothing run.
        /// </summary>
        private void OnDismClick()
        {
            bool networkAvailable = false;
            try
            {
                networkAvailable = NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                // If the availability check throws, the machine is treated as online, so the user
                // sees the normal information dialog instead of the offline warning.
                networkAvailable = true;
            }

            string dialogMessage = networkAvailable
                ? "即將執行 Windows 官方 DISM 系統映像修復（RestoreHealth）。\n\n此作業約需 5～25 分鐘（進度偶爾停在 62.3% 屬微軟官方正常現象），執行期間請保持網路連線與電源穩定，勿強制關機。\n\n是否立即開始？"
                : "⚠\uFE0F 偵測到本機目前似乎未連線至網路！\n\nDISM 系統映像修復（RestoreHealth）通常需要透過 Windows Update 下載修復檔案，離線環境可能會回報 0x800f081f / 0x800f0906。此作業約需 5～25 分鐘，是否仍要繼續嘗試？";

            // The icon follows the same flag as the message: Information when online, Warning when
            // offline.
            MessageBoxResult result = MessageBox.Show(
                dialogMessage,
                "確認執行 DISM 系統映像修復",
                MessageBoxButton.YesNo,
                networkAvailable ? MessageBoxImage.Information : MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                TriggerAction("DismRestoreHealth");
            }
        }

        /// <summary>
        /// A single Warning confirmation; only Yes sends the RepairNetwork key to the host.
        /// </summary>
        private void OnRepairNetworkClick()
        {
            MessageBoxResult result = MessageBox.Show(
                "即將執行 Windows 官方網路與 DNS 堆疊重設（flushdns / winsock reset / int ip reset）。\n\n執行過程可能會造成網路短暫中斷，且完成後建議重新開機讓設定完全生效（不影響已儲存的 Wi-Fi 密碼）。\n\n是否立即執行？",
                "確認修復網路與 DNS 堆疊",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                TriggerAction("RepairNetwork");
            }
        }

        /// <summary>
        /// Two dialogs in sequence, a save reminder and then a final confirmation. Any answer other
        /// than Yes to either one returns without calling TriggerAction.
        /// </summary>
        private void OnWinReClick(object sender, RoutedEventArgs e)
        {
            // 第 1 次確認：存檔提醒
            MessageBoxResult first = MessageBox.Show(
                "即將重新啟動電腦並進入 Windows 官方進階修復環境 (WinRE)。\n\n請先儲存並關閉所有正在編輯的文件（Word / Excel / 瀏覽器表單等），避免未存檔資料遺失。\n\n是否已確認存檔並準備繼續？",
                "重開機進入 WinRE — 第 1 次確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (first != MessageBoxResult.Yes) return;

            // 第 2 次確認：明確告知 5 秒後實際重開機
            MessageBoxResult second = MessageBox.Show(
                "最後確認：按下「是」後，系統將於 5 秒內立即重新啟動電腦（必要時會請求管理員權限），直接進入藍色 WinRE 修復選單。\n\n確定要現在重開機嗎？",
                "重開機進入 WinRE — 最終確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (second != MessageBoxResult.Yes) return;

            TriggerAction("RebootToWinRE");
        }

        /// <summary>
        /// Single exit point for every tool. It passes the key unchanged to the host callback and
        /// checks no license here, so gating the PRO tools is left to the callback.
        /// </summary>
        private void TriggerAction(string actionKey)
        {
            _onRunRepairAction?.Invoke(actionKey);
        }

        /// <summary>
        /// 依授權狀態更新付費區塊提示（免費版顯示徽章與說明橫幅；專業版解鎖 SFC/DISM/Windows Update 重置/網路修復）。
        /// </summary>
        public void UpdateLicenseState(bool isPro)
        {
            // Free shows the banner and amber badges, and Pro hides the banner and turns the
            // badges green; calling it repeatedly with the same value gives the same result.
            _proBanner.Visibility = isPro ? Visibility.Collapsed : Visibility.Visible;

            for (int i = 0; i < _proBadges.Count; i++)
            {
                var badge = _proBadges[i];
                // Badges come from UiHelpers.CreateBadge; if a badge's child is not a TextBlock,
                // tb is null and only its background changes.
                var tb = badge.Child as TextBlock;
                if (isPro)
                {
                    badge.Background = UiHelpers.GreenSoft;
                    if (tb != null)
                    {
                        tb.Text = "✓ 已解鎖";
                        tb.Foreground = UiHelpers.Green;
                    }
                }
                else
                {
                    badge.Background = UiHelpers.AmberSoft;
                    if (tb != null)
                    {
                        tb.Text = "PRO 專業版";
                        tb.Foreground = UiHelpers.Amber;
                    }
                }
            }
        }

        /// <summary>
        /// 切換忙碌狀態，不指定正在執行的項目。
        /// </summary>
        public void SetBusy(bool busy)
        {
            // Passing null means no card is highlighted, every button reads as waiting, and the
            // log title is left as it was.
            SetBusy(busy, null);
        }

        /// <summary>
        /// 進入忙碌狀態時僅反白執行中的「單一」卡片，其餘卡片保持正常外觀、按鈕暫停使用；
        /// 同時在標題顯示當前是哪一項工具正在執行，杜絕點下 A 卻誤以為 B 也在跑的錯覺。
        /// </summary>
        public void SetBusy(bool busy, string activeActionKey)
        {
            // Disabling the clear button while busy keeps the log and its card from being wiped or
            // collapsed during a run.
            if (_clearLogBtn != null)
            {
                _clearLogBtn.IsEnabled = !busy;
            }

            foreach (var kv in _buttonsByKey)
            {
                string key = kv.Key;
                Button btn = kv.Value;
                // isActive is true only for the running key while busy. For example, SetBusy(true,
                // "DismRestoreHealth") disables all eight buttons, labels the DISM button as
                // running and the other seven as waiting, and highlights only the DISM card.
                bool isActive = busy && !string.IsNullOrEmpty(activeActionKey)
                    && string.Equals(key, activeActionKey, StringComparison.OrdinalIgnoreCase);

                btn.IsEnabled = !busy;
                if (busy)
                {
                    btn.Content = isActive ? "⏳ 執行中..." : "等待目前作業...";
                }
                else if (_defaultButtonLabels.TryGetValue(key, out string label))
                {
                    // When not busy, the label saved at card-build time is put back; a key without
                    // a saved label keeps whatever text it has.
                    btn.Content = label;
                }

                // Every non-active card is reset to white with a 1-pixel border, which also undoes
                // the previous run's highlight when the busy state ends.
                if (_cardsByKey.TryGetValue(key, out Border card))
                {
                    if (isActive)
                    {
                        card.Background = UiHelpers.BrushFromHex("#EFF6FF");
                        card.BorderBrush = UiHelpers.PrimaryBlue;
                        card.BorderThickness = new Thickness(2);
                    }
                    else
                    {
                        card.Background = System.Windows.Media.Brushes.White;
                        card.BorderBrush = UiHelpers.CardBorder;
                        card.BorderThickness = new Thickness(1);
                    }
                }
            }

            // Only a busy call with a key retitles and reveals the log. SetBusy(false) leaves the
            // last title and the log card visible as they are.
            if (busy && !string.IsNullOrEmpty(activeActionKey))
            {
                _logTitle.Text = $"📋 即時執行進度：{GetActionDisplayName(activeActionKey)}（其餘工具皆未執行）";
                _logCard.Visibility = Visibility.Visible;
                _scrollViewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Maps action keys to display names, ignoring case; an unknown key is returned unchanged,
        /// so the log title still names whatever key the host passed.
        /// </summary>
        private static string GetActionDisplayName(string actionKey)
        {
            if (string.Equals(actionKey, "SfcScan", StringComparison.OrdinalIgnoreCase))
                return "SFC 系統檔案完整性修復";
            if (string.Equals(actionKey, "DismRestoreHealth", StringComparison.OrdinalIgnoreCase))
                return "DISM 系統映像深度修復";
            if (string.Equals(actionKey, "ResetWindowsUpdate", StringComparison.OrdinalIgnoreCase))
                return "Windows Update 卡住重置";
            if (string.Equals(actionKey, "RepairNetwork", StringComparison.OrdinalIgnoreCase))
                return "網路與 DNS 連線修復";
            if (string.Equals(actionKey, "DefenderQuickScan", StringComparison.OrdinalIgnoreCase))
                return "Microsoft Defender 官方快速掃描";
            if (string.Equals(actionKey, "MemoryDiagnostic", StringComparison.OrdinalIgnoreCase))
                return "Windows 官方記憶體硬體檢測 (mdsched.exe)";
            if (string.Equals(actionKey, "ChkdskScan", StringComparison.OrdinalIgnoreCase))
                return "CHKDSK 唯讀磁碟檔案系統檢測";
            if (string.Equals(actionKey, "RebootToWinRE", StringComparison.OrdinalIgnoreCase))
                return "進入 WinRE 官方修復選單";
            return actionKey;
        }

        public void ClearLog()
        {
            // Setting Length to 0 empties the StringBuilder in place; the log card's visibility is
            // not changed here, which is why the clear button collapses it separately.
            _logBuffer.Length = 0;
            _logBox.Text = string.Empty;
        }

        /// <summary>
        /// 在即時執行紀錄區尾端附加一行進度訊息，並自動展開紀錄區、捲動至最底（最新內容永遠置底可見）。
        /// </summary>
        public void AppendLogLine(string line)
        {
            // Null is ignored, but an empty string still adds a blank line to the log.
            if (line == null) return;

            if (_logCard.Visibility != Visibility.Visible)
            {
                _logCard.Visibility = Visibility.Visible;
            }

            // A newline goes before each line except the first, so the buffer never ends with a
            // line break.
            if (_logBuffer.Length > 0)
            {
                _logBuffer.AppendLine();
            }
            _logBuffer.Append(line);

            // Trims from the front by character count, so the oldest kept line can be cut partway.
            // Example: a buffer of 49,990 characters plus Environment.NewLine (2 characters) and a
            // 20-character line reaches 50,012. The excess is 12, so the first 12 characters are
            // removed, leaving exactly 50,000.
            if (_logBuffer.Length > MaxLogChars)
            {
                int excess = _logBuffer.Length - MaxLogChars;
                _logBuffer.Remove(0, excess);
            }

            // Rewrites the whole box on each call; moving the caret to the end before ScrollToEnd
            // keeps the newest line in view.
            _logBox.Text = _logBuffer.ToString();
            _logBox.CaretIndex = _logBox.Text.Length;
            _logBox.ScrollToEnd();
        }

        /// <summary>
        /// 將命令列輸出結果轉換為白話結果橫幅（成功 / 建議重開機 / 警告 / 錯誤）。
        /// bannerStyle：Success / RecommendReboot / Warning / Error
        /// </summary>
        public void ShowResultBanner(string message, string bannerStyle)
        {
            // A null style becomes Warning, and any unrecognised style also falls to the amber
            // branch below; a null message shows as empty text.
            string style = bannerStyle ?? "Warning";
            _resultBannerText.Text = message ?? string.Empty;

            if (string.Equals(style, "Success", StringComparison.OrdinalIgnoreCase))
            {
                _resultBannerText.Foreground = UiHelpers.Green;
                _resultBanner.Background = UiHelpers.GreenSoft;
                _resultBanner.BorderBrush = UiHelpers.Green;
            }
            else if (string.Equals(style, "RecommendReboot", StringComparison.OrdinalIgnoreCase))
            {
                _resultBannerText.Foreground = UiHelpers.PrimaryBlue;
                _resultBanner.Background = UiHelpers.PrimaryBlueSoft;
                _resultBanner.BorderBrush = UiHelpers.PrimaryBlue;
            }
            else if (string.Equals(style, "Error", StringComparison.OrdinalIgnoreCase))
            {
                _resultBannerText.Foreground = UiHelpers.Red;
                _resultBanner.Background = UiHelpers.RedSoft;
                _resultBanner.BorderBrush = UiHelpers.Red;
            }
            else
            {
                _resultBannerText.Foreground = UiHelpers.BrushFromHex("#92400E");
                _resultBanner.Background = UiHelpers.AmberSoft;
                _resultBanner.BorderBrush = UiHelpers.Amber;
            }

            // The banner stays visible until the next call restyles it, since no method here hides
            // it again. Scrolling to the top brings it into view because it sits above the log and
            // the tool cards.
            _resultBanner.Visibility = Visibility.Visible;
            _scrollViewer.ScrollToTop();
        }
    }
}
