/*
 * Builds the About page entirely in code as one scrolling column: two host panels for the license
 * center and the technician footer card sit at the top, followed by fixed brand, promise,
 * safety-status and legal cards. The two top cards depend on the license, so RefreshLicenseUi
 * validates the license once through LicenseService.Default, then clears and rebuilds both hosts.
 * Each rebuild creates new buttons, stores them in the button fields and reapplies the busy flag
 * to them. Activation is handed to the host through a callback. Removing a license is handled
 * here: the view rebuilds itself and then notifies the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelviMex.Core.Licensing;
using PelviMex.Core.SystemUtil;
using PelviMex.UI;

namespace PelviMex.UI.Views
{
    /// <summary>
    /// 軟體宣告與品牌精神：承諾、商標聲明、免責聲明與各項安全邊界，提升品牌信任度。
    /// 另含 🔑 授權管理中心（狀態/到期/綁定/複製裝置碼/序號啟用/移除）與技術員專屬「報告頁尾客製化」編輯面板。
    /// </summary>
    public class AboutView : UserControl
    {
        /// <summary>
        /// Shared by the activate button and the technician unlock button. This view never
        /// activates a license itself, and nothing here rebuilds the cards after the callback
        /// returns; they change only when RefreshLicenseUi is called again.
        /// </summary>
        private readonly Action _onRequestActivate;
        /// <summary>
        /// Invoked only after a confirmed license removal and after this view has refreshed itself.
        /// The null-conditional call means a null callback just skips the notification.
        /// </summary>
        private readonly Action? _onLicenseChanged;
        /// <summary>
        /// Stays in the same place in the outer stack for the life of the view. Only its children
        /// are replaced, so the rebuilt license card always reappears at the top.
        /// </summary>
        private readonly StackPanel _licenseCardHost;
        /// <summary>
        /// Same fixed-slot idea as the license host: a rebuild swaps the card inside it, and the
        /// card keeps its place directly under the license center.
        /// </summary>
        private readonly StackPanel _brandingCardHost;
        /// <summary>
        /// The four button fields point at the buttons of the most recent card build and are reset
        /// to null before each rebuild. Null means the button is absent from the current layout:
        /// remove appears only when a token is stored, unlock only for non-technicians, and save
        /// only for technicians.
        /// </summary>
        private System.Windows.Controls.Button? _activateBtn;
        private System.Windows.Controls.Button? _deactivateBtn;
        private System.Windows.Controls.Button? _unlockBtn;
        private System.Windows.Controls.Button? _saveBrandingBtn;
        /// <summary>
        /// Kept separately from the buttons so it survives rebuilds. A refresh that happens while
        /// the host is busy therefore creates buttons that start out disabled.
        /// </summary>
        private bool _isHostBusy;

        /// <summary>
        /// 建立關於與簡介檢視。
        /// </summary>
        /// <param name="onRequestActivate">啟用／解鎖按鈕請求主視窗顯示序號啟用對話框的回呼。</param>
        /// <param name="onLicenseChanged">移除授權後通知主視窗重新整理授權狀態的回呼（可為 null）。</param>
        public AboutView(Action onRequestActivate, Action? onLicenseChanged)
        {
            _onRequestActivate = onRequestActivate;
            _onLicenseChanged = onLicenseChanged;

            // Turning off horizontal scrolling limits the content to the viewport width. Without
            // that limit, the wrapping TextBlocks below would grow sideways instead of wrapping.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };

            // The order of Children.Add calls on this stack sets the vertical order of the cards
            // on the page.
            var outer = new StackPanel { Margin = new Thickness(24, 20, 24, 56) };

            // 🔑 授權管理中心（置頂，方便技術員即時啟用／解鎖與取得裝置碼）
            _licenseCardHost = new StackPanel();
            // Added before the static cards so that the license and branding cards, filled in
            // later by RefreshLicenseUi, appear at the top of the page.
            outer.Children.Add(_licenseCardHost);

            // 🔧 技術員／維修店家專屬：HTML 健檢報告頁尾客製化（未解鎖顯示上鎖模式，解鎖後顯示可編輯欄位）
            _brandingCardHost = new StackPanel();
            outer.Children.Add(_brandingCardHost);

            // 核心品牌區塊（盾牌標誌）
            var introPanel = new StackPanel();
            var brandRow = new System.Windows.Controls.DockPanel();
            var shieldIcon = BrandAssets.CreateShieldBadge(46, 12, new Thickness(5)); // 套用品牌盾牌標誌
            shieldIcon.BorderBrush = UiHelpers.CardBorder;
            shieldIcon.BorderThickness = new Thickness(1);
            shieldIcon.Margin = new Thickness(0, 0, 14, 0);
            // The badge is docked left. The text panel is added last with no dock, so it fills the
            // rest of the row, because a DockPanel fills with its last child by default.
            System.Windows.Controls.DockPanel.SetDock(shieldIcon, System.Windows.Controls.Dock.Left);
            brandRow.Children.Add(shieldIcon);

            var brandTextPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var title = new TextBlock { Text = "關於「PC Sentinel 電腦哨兵」v1.7.0（台灣安心版）", FontFamily = UiHelpers.MainFont, FontSize = 19.5, FontWeight = FontWeights.Bold, Foreground = UiHelpers.TextPrimary, TextWrapping = TextWrapping.Wrap };
            brandTextPanel.Children.Add(title);
            
            var sublabel = new TextBlock { Text = "守護台灣日常電腦穩定、報稅憑證與個人資料安全的原生哨兵", FontFamily = UiHelpers.MainFont, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = UiHelpers.BrushFromHex("#13B0A5"), Margin = new Thickness(0, 3, 0, 0) };
            brandTextPanel.Children.Add(sublabel);
            
            brandRow.Children.Add(brandTextPanel);
            introPanel.Children.Add(brandRow);

            var intro = new TextBlock
            {
                Text = "專為台灣一般電腦使用者、家庭與電腦維修技術員設計的輕量級單檔 Windows 健康檢查與全方位安全修復工具。不需要懂複雜的電腦術語，只要一鍵即可看懂電腦當機或變慢的真正原因，並整合官方 SFC／DISM／網路修復與雙重還原安全網。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            introPanel.Children.Add(intro);
            outer.Children.Add(UiHelpers.CreateCard(introPanel, new Thickness(0, 0, 0, 14)));

            // 品牌四大承諾
            var pillarsPanel = new StackPanel();
            pillarsPanel.Children.Add(UiHelpers.CreateSectionHeader("四大安心安全承諾"));
            AddPillar(pillarsPanel, "1. 絕不誤刪個人資料", "硬編碼封鎖桌面、文件、下載、圖片、影片、音樂與系統核心目錄；瀏覽器與 LINE 清理絕不觸碰書籤、密碼與聊天資料庫（.db / .sqlite）。");
            AddPillar(pillarsPanel, "2. 台灣在地安全白名單（🛡\uFE0F 強制保護）", "自動鎖定自然人憑證（HiPKI / HiCOS / MOICA）、健保卡讀卡機（mNHIICC）、台灣各大銀行 WebATM / 網銀安全元件、LINE、team+、防毒軟體、AutoCAD / Office 授權與中文輸入法。");
            AddPillar(pillarsPanel, "3. 先備份才修改（Write-Before-Mutate）", "所有系統優化均先寫入原子性 JSON 還原點並永久保留初始基準點；並支援一鍵建立 Windows 原生系統還原點，提供雙重還原安全網。");
            AddPillar(pillarsPanel, "4. 100% 本機離線零隱私外洩", "本程式為純本機執行單檔工具，授權驗證亦採用本機離線 RSA-2048 數位簽章，不連網回傳任何診斷報告、檔案名稱或個人隱私資訊。");
            outer.Children.Add(UiHelpers.CreateCard(pillarsPanel, new Thickness(0, 0, 0, 14)));

            // 🛡️ 本機安全防護機制狀態列
            var safetyPanel = new StackPanel();
            safetyPanel.Children.Add(UiHelpers.CreateSectionHeader("🛡\uFE0F 本機安全防護機制狀態（已全面啟用）"));
            
            var safetyIntro = new TextBlock { Text = "以下安全護欄已直接內建於本程式核心，並於每次診斷、清理與修復流程中自動生效（純唯讀狀態檢視）：", FontFamily = UiHelpers.MainFont, FontSize = 13, Foreground = UiHelpers.TextSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            safetyPanel.Children.Add(safetyIntro);

            // Read once when the view is built. This row is not part of the rebuilt cards, so
            // RefreshLicenseUi does not update it.
            bool isAdmin = ElevationService.IsAdministrator();
            var safetyGrid = new System.Windows.Controls.Grid();
            // Fixed 190-unit key column; the star column takes the remaining width so that long
            // status values wrap inside it.
            safetyGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(190) });
            safetyGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Only this row depends on runtime state; the rows after it are fixed text.
            AddKvRow(safetyGrid, "目前執行權限模式", isAdmin ? "🔑 系統管理員權限（已提權，可直接執行系統修復與安全還原）" : "🛡\uFE0F 標準使用者安心模式（asInvoker；僅於執行系統修改時按需觸發 UAC）");
            AddKvRow(safetyGrid, "個人檔案防誤刪護欄", "✅ 已啟用 — 硬編碼封鎖桌面、文件、下載、圖片、影片、音樂與系統核心目錄，嚴守 .db / .sqlite / 瀏覽器密碼保護");
            AddKvRow(safetyGrid, "台灣在地安心白名單", "✅ 已啟用 — 鎖定自然人憑證（HiPKI / HiCOS）、健保卡元件、台灣銀行 WebATM、LINE、防毒與專業授權服務");
            AddKvRow(safetyGrid, "修改前自動備份機制", "✅ 已啟用 — 強制執行 Write-Before-Mutate 原子性 JSON 快照與永久基準點，備份失敗立即中止");
            AddKvRow(safetyGrid, "離線 RSA-2048 公開金鑰驗證", "✅ 已啟用 — 正式版僅內嵌公開金鑰與唯讀驗章邏輯，全程離線驗證、不含私鑰或簽發模組");
            AddKvRow(safetyGrid, "防毒相容與低干擾模式", "✅ 已啟用 — 開啟時不自動全機掃描、不呼叫腳本宿主，並內建防毒核心行程排除保護避免誤觸");

            safetyPanel.Children.Add(safetyGrid);
            outer.Children.Add(UiHelpers.CreateCard(safetyPanel, new Thickness(0, 0, 0, 14)));

            // 商標聲明、使用條款與免責
            var legalPanel = new StackPanel();
            legalPanel.Children.Add(UiHelpers.CreateSectionHeader("📜 商標聲明、使用條款 (EULA) 與免責聲明"));
            
            var legalText = new TextBlock
            {
                Text = "• 獨立產品與商標聲明：本軟體「PC Sentinel 電腦哨兵（台灣安心版）」為獨立開發之 Windows 輔助工具，與 Microsoft、Google、LINE、Kaspersky、Autodesk、Adobe 或台灣各銀行／政府機關均無從屬、背書或授權關係；介面中為說明相容性與白名單保護所提及之名稱與商標，皆歸各原權利人所有。\n" +
                               "• 免責與備份建議：本軟體依「現況」提供系統診斷、暫存清理與官方修復工具輔助呼叫，雖已內建安全白名單與修改前快照機制，惟電腦環境與硬體老化狀況各異，執行系統變更前請務必自行備份重要個人檔案；於法令許可之最大範圍內，開發者不對因硬體原有故障、電力中斷或第三方環境衝突導致之間接資料損失負擔賠償責任。\n" +
                               "• 隱私權承諾：本軟體採 100% 本機離線運作，不蒐集、不側錄、亦不上傳任何系統報告或個人隱私資料。", 
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextSecondary,
                LineHeight = 20,
                TextWrapping = TextWrapping.Wrap
            };
            legalPanel.Children.Add(legalText);
            outer.Children.Add(UiHelpers.CreateCard(legalPanel));

            scroll.Content = outer;
            // The tree is complete before the first refresh. RefreshLicenseUi needs both host
            // panels, which are assigned above, so it has to run last.
            Content = scroll;

            // First fill of the license and branding cards. Because _isHostBusy starts false, the
            // new buttons start enabled.
            RefreshLicenseUi();
        }

        /// <summary>
        /// 重新載入授權狀態並刷新授權管理中心／技術員品牌設定卡片。
        /// </summary>
        public void RefreshLicenseUi()
        {
            var ls = LicenseService.Default;
            // Validated once per refresh, and the same result drives both cards so they always
            // agree on tier and validity.
            var val = ls.ValidateCurrentLicense();
            string code = ls.GetMachineCode();
            // Both builders run before ApplyBusyState, because it must act on the buttons these
            // calls just created and not on the discarded ones.
            BuildLicenseCenterCard(val, code);
            BuildShopBrandingCard(ls, val);
            ApplyBusyState();
        }

        /// <summary>
        /// 作業期間由主視窗呼叫，鎖定按鈕避免與掃描／啟用流程互搶資源。
        /// </summary>
        public void SetBusy(bool busy)
        {
            // Stored as well as applied, so buttons created by any later RefreshLicenseUi inherit
            // the same state.
            _isHostBusy = busy;
            ApplyBusyState();
        }

        private void ApplyBusyState()
        {
            // All tracked buttons get the same IsEnabled value. Null fields are skipped, which
            // covers buttons missing from the current layout. The copy button is not tracked and
            // stays enabled.
            bool busy = _isHostBusy;
            if (_activateBtn != null) _activateBtn.IsEnabled = !busy;
            if (_deactivateBtn != null) _deactivateBtn.IsEnabled = !busy;
            if (_unlockBtn != null) _unlockBtn.IsEnabled = !busy;
            if (_saveBrandingBtn != null) _saveBrandingBtn.IsEnabled = !busy;
        }

        private void BuildLicenseCenterCard(LicenseValidationResult val, string machineCode)
        {
            // Cleared first so that a build with no stored token leaves _deactivateBtn null
            // instead of holding a button from the previous card.
            _activateBtn = null;
            _deactivateBtn = null;
            _licenseCardHost.Children.Clear();

            var panel = new StackPanel();

            // 標題 + 徽章
            var header = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 12) };
            var title = UiHelpers.CreateSectionHeader("🔑 授權管理中心");
            title.Margin = new Thickness(0);
            DockPanel.SetDock(title, System.Windows.Controls.Dock.Left);
            header.Children.Add(title);

            // A Pro result shows its tier name on green colors; anything else shows the fixed
            // free-trial label on amber colors.
            var badge = UiHelpers.CreateBadge(val.IsPro ? $"✅ {val.TierDisplayName}" : "免費體驗版", val.IsPro ? UiHelpers.GreenSoft : UiHelpers.AmberSoft, val.IsPro ? UiHelpers.Green : UiHelpers.Amber);
            badge.Margin = new Thickness(0);
            badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            DockPanel.SetDock(badge, System.Windows.Controls.Dock.Right);
            header.Children.Add(badge);
            panel.Children.Add(header);

            // 鍵值表
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 12) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The plan row always appears. The detail rows below need both a valid result and a
            // payload; otherwise a single status row shows StatusMessage instead.
            AddKvRow(grid, "目前方案", val.TierDisplayName);
            if (val.IsValid && val.Payload != null)
            {
                AddKvRow(grid, "授權對象", string.IsNullOrWhiteSpace(val.Payload.customer) ? "（未填寫）" : val.Payload.customer);
                AddKvRow(grid, "授權編號", val.Payload.id);
                // An empty or whitespace expiry is shown as perpetual; any other value is shown
                // exactly as stored, with no date parsing.
                AddKvRow(grid, "到期日期", string.IsNullOrWhiteSpace(val.Payload.expires) ? "永久有效（無期限）" : val.Payload.expires);
                // The bound machine value from the payload is shown only when bindMachine is true;
                // otherwise a fixed portable-license text appears.
                AddKvRow(grid, "裝置綁定", val.Payload.bindMachine ? "已綁定本機（" + val.Payload.machine + "）" : "不綁定單一裝置（可攜授權）");
                if (!string.IsNullOrWhiteSpace(val.Payload.seat))
                {
                    string seatDisp = val.Payload.seat;
                    // Case-insensitive mapping, so "earlybird" and "EarlyBird" both get the
                    // buy-out label. Any other seat value, for example "5", is shown unchanged.
                    if (string.Equals(seatDisp, "EarlyBird", StringComparison.OrdinalIgnoreCase)) seatDisp = "早鳥買斷版";
                    else if (string.Equals(seatDisp, "Unlimited", StringComparison.OrdinalIgnoreCase)) seatDisp = "不限電腦台數（技術員可攜）";
                    AddKvRow(grid, "授權類型", seatDisp);
                }
            }
            else
            {
                AddKvRow(grid, "授權狀態", val.StatusMessage);
            }
            panel.Children.Add(grid);

            // 本機裝置碼（可複製）
            var machineBorder = new Border
            {
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var machineGrid = new System.Windows.Controls.DockPanel();
            var copyBtn = new System.Windows.Controls.Button { Content = "📋 複製裝置碼" };
            copyBtn.Style = (Style)Application.Current.FindResource("SecondaryButtonStyle");
            copyBtn.Padding = new Thickness(12, 6, 12, 6);
            copyBtn.FontSize = 12.5;
            copyBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The handler captures the machineCode passed to this build, so every rebuild copies
            // the code current at that refresh. After a successful copy the label stays as copied
            // until the card is rebuilt. Any clipboard exception is swallowed and leaves the label
            // unchanged.
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    System.Windows.Clipboard.SetText(machineCode);
                    copyBtn.Content = "✅ 已複製裝置碼";
                }
                catch { /* 剪貼簿被其他處理序佔用時忽略 */ }
            };
            DockPanel.SetDock(copyBtn, System.Windows.Controls.Dock.Right);
            machineGrid.Children.Add(copyBtn);

            var machineInner = new StackPanel();
            var machineLabel = new TextBlock { Text = "本機裝置碼（Machine Code）", FontFamily = UiHelpers.MainFont, FontSize = 11.5, Foreground = UiHelpers.TextMuted };
            machineInner.Children.Add(machineLabel);
            // Read-only but still selectable, so the code can be selected and copied by hand if
            // the clipboard call fails.
            var machineText = new TextBox
            {
                Text = machineCode,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.PrimaryBlue
            };
            machineInner.Children.Add(machineText);
            machineGrid.Children.Add(machineInner);

            machineBorder.Child = machineGrid;
            panel.Children.Add(machineBorder);

            // 操作按鈕：啟用／更換序號 + 移除序號（僅在本機存有序號時顯示）
            var actionsRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Only the caption depends on IsPro; both captions lead to the same activation
            // callback.
            _activateBtn = new System.Windows.Controls.Button { Content = val.IsPro ? "🔑 更換專業版序號" : "⭐ 立即啟用專業版序號" };
            _activateBtn.Style = (Style)Application.Current.FindResource("PrimaryButtonStyle");
            _activateBtn.Margin = new Thickness(0, 0, 10, 0);
            _activateBtn.Click += (s, e) => _onRequestActivate?.Invoke();
            actionsRow.Children.Add(_activateBtn);

            // Presence is checked on the raw stored token, not on validity, so an expired or
            // rejected stored token can still be removed. LicenseService.Default is queried again
            // here, not taken from the validation result.
            if (!string.IsNullOrEmpty(LicenseService.Default.GetRawLicenseToken()))
            {
                _deactivateBtn = new System.Windows.Controls.Button { Content = "🚪 移除本機授權序號" };
                _deactivateBtn.Style = (Style)Application.Current.FindResource("SecondaryButtonStyle");
                _deactivateBtn.Click += (s, e) =>
                {
                    // Choosing No or closing the dialog leaves the license and the UI untouched.
                    var confirm = System.Windows.MessageBox.Show("確定要移除本機儲存的專業版序號嗎？移除後將切回免費體驗版，您隨時可重新輸入有效序號啟用。", "確認移除本機授權", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                    if (confirm == System.Windows.MessageBoxResult.Yes)
                    {
                        // Order matters: remove the token, rebuild this view so it shows the free
                        // state and the remove button disappears, then tell the host so it can
                        // update its own license display.
                        LicenseService.Default.DeactivateLicense();
                        RefreshLicenseUi();
                        _onLicenseChanged?.Invoke();
                    }
                };
                actionsRow.Children.Add(_deactivateBtn);
            }

            panel.Children.Add(actionsRow);
            _licenseCardHost.Children.Add(UiHelpers.CreateCard(panel, new Thickness(0, 0, 0, 14)));
        }

        private void BuildShopBrandingCard(LicenseService ls, LicenseValidationResult val)
        {
            _unlockBtn = null;
            _saveBrandingBtn = null;
            _brandingCardHost.Children.Clear();

            var panel = new StackPanel();
            panel.Children.Add(UiHelpers.CreateSectionHeader("🔧 技術員專屬報告頁尾設定（HTML 匯出署名）"));

            // Both conditions are needed: a valid Pro result whose tier is not Technician still
            // gets the locked layout.
            bool isTechnician = val.IsValid && val.Tier == LicenseTier.Technician;
            if (!isTechnician)
            {
                var lockMsg = new TextBlock
                {
                    Text = "此功能為「技術員／維修店家版」專屬：啟用後可自訂匯出 HTML 健檢報告的店家名稱、聯絡電話／LINE 與保固服務備註，方便交付給客戶作為專業健檢證明。",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13.5,
                    Foreground = UiHelpers.TextSecondary,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                panel.Children.Add(lockMsg);

                _unlockBtn = new System.Windows.Controls.Button { Content = "🔑 輸入技術員版序號以解鎖" };
                _unlockBtn.Style = (Style)Application.Current.FindResource("SecondaryButtonStyle");
                _unlockBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                // Unlocking uses the same activation callback as the license center, because
                // getting a Technician tier only requires entering a different key.
                _unlockBtn.Click += (s, e) => _onRequestActivate?.Invoke();
                panel.Children.Add(_unlockBtn);
            }
            else
            {
                // Saved settings are reloaded on every rebuild, so text typed but not saved is
                // lost whenever RefreshLicenseUi runs.
                var cfg = ls.LoadSavedShopBrandingRaw();

                var unlockedLabel = new TextBlock
                {
                    Text = "已解鎖技術員版！以下資訊將會安全跳脫後附加於匯出的 HTML 健檢報告頁尾（留空則不顯示）：",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13,
                    Foreground = UiHelpers.Green,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                panel.Children.Add(unlockedLabel);

                // Each call appends a label and a box to the panel in call order, so the fields
                // appear in this order above the save button added later.
                var shopNameBox = CreateLabeledInput(panel, "維修店家／服務團隊名稱", cfg.ShopName);
                var contactBox = CreateLabeledInput(panel, "聯絡電話／LINE 官方帳號／地址", cfg.ContactInfo);
                var noteBox = CreateLabeledInput(panel, "服務備註／保固說明", cfg.FooterNote);

                // Empty until the first save attempt; each attempt replaces its text and color.
                var saveStatus = new TextBlock
                {
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 12.5,
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };

                _saveBrandingBtn = new System.Windows.Controls.Button { Content = "💾 儲存報告頁尾設定" };
                _saveBrandingBtn.Style = (Style)Application.Current.FindResource("SuccessButtonStyle");
                _saveBrandingBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                _saveBrandingBtn.Margin = new Thickness(0, 6, 0, 0);
                _saveBrandingBtn.Click += (s, e) =>
                {
                    // Reads the boxes when the button is clicked and passes the text as typed,
                    // including empty strings. The card is not rebuilt after saving, so the boxes
                    // keep what the user entered.
                    var newCfg = new ShopBrandingConfig
                    {
                        ShopName = shopNameBox.Text,
                        ContactInfo = contactBox.Text,
                        FooterNote = noteBox.Text
                    };
                    // A false result comes with err, which is shown after the failure mark. On
                    // success no other part of the UI is refreshed.
                    if (ls.SaveShopBranding(newCfg, out string err))
                    {
                        saveStatus.Foreground = UiHelpers.Green;
                        saveStatus.Text = "✅ 已成功儲存技術員報告頁尾設定！下次匯出 HTML 健檢報告時立即生效。";
                    }
                    else
                    {
                        saveStatus.Foreground = UiHelpers.Red;
                        saveStatus.Text = "❌ " + err;
                    }
                };
                panel.Children.Add(_saveBrandingBtn);
                panel.Children.Add(saveStatus);
            }

            _brandingCardHost.Children.Add(UiHelpers.CreateCard(panel, new Thickness(0, 0, 0, 14)));
        }

        /// <summary>
        /// Appends a caption and a TextBox to the parent and returns the box so the caller can read
        /// it later. A null initial value becomes an empty string.
        /// </summary>
        private static TextBox CreateLabeledInput(StackPanel parent, string label, string initialValue)
        {
            var tb = new TextBlock
            {
                Text = label,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 4, 0, 4)
            };
            parent.Children.Add(tb);

            var input = new TextBox
            {
                Text = initialValue ?? string.Empty,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Padding = new Thickness(10, 7, 10, 7),
                BorderBrush = UiHelpers.BrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8)
            };
            parent.Children.Add(input);
            return input;
        }

        private static void AddKvRow(System.Windows.Controls.Grid grid, string key, string value)
        {
            // The new row index is the row count before this call adds a row, so successive calls
            // fill rows 0, 1, 2 and so on. The grid must already have two columns, because the key
            // goes in column 0 and the value in column 1.
            var rowIndex = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

            var k = new TextBlock { Text = key, FontFamily = UiHelpers.MainFont, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = UiHelpers.TextMuted, Margin = new Thickness(0, 4, 10, 4) };
            System.Windows.Controls.Grid.SetRow(k, rowIndex);
            System.Windows.Controls.Grid.SetColumn(k, 0);
            grid.Children.Add(k);

            // A null value, such as a missing payload id, shows as an empty cell instead of
            // failing.
            var v = new TextBlock { Text = value ?? string.Empty, FontFamily = UiHelpers.MainFont, FontSize = 13.5, Foreground = UiHelpers.TextPrimary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            System.Windows.Controls.Grid.SetRow(v, rowIndex);
            System.Windows.Controls.Grid.SetColumn(v, 1);
            grid.Children.Add(v);
        }

        /// <summary>
        /// Appends one rounded card holding a bold title and a wrapping body. It uses the same
        /// border style as the machine-code box, so every promise in the list looks the same.
        /// </summary>
        private static void AddPillar(StackPanel panel, string title, string body)
        {
            var border = new Border
            {
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            var sp = new StackPanel();
            var t = new TextBlock { Text = title, FontFamily = UiHelpers.MainFont, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = UiHelpers.TextPrimary };
            sp.Children.Add(t);
            var b = new TextBlock { Text = body, FontFamily = UiHelpers.MainFont, FontSize = 13, Foreground = UiHelpers.TextSecondary, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            sp.Children.Add(b);
            border.Child = sp;
            panel.Children.Add(border);
        }
    }
}
