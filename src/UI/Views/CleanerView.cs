/*
 * Builds a scrolling WPF page, entirely in code, that lists junk-cleaning categories with tick
 * boxes and estimated sizes, followed by read-only cards for storage hotspots, large files and
 * installed programs. The host pushes scan results in through RenderCategories, which resets the
 * ticks and calls RebuildUi to recreate every card. UpdateLicenseState and SetBusy adjust that
 * state later. Tick boxes write straight into the shared JunkCategory objects, and UpdateSummary
 * then recomputes the totals and whether the clean button is enabled. The buttons do no cleaning
 * or scanning themselves; they only pass the ticked categories, or nothing, to the callbacks given
 * to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelviMex.Core.Licensing;
using PelviMex.Models;

namespace PelviMex.UI.Views
{
    /// <summary>
    /// Editorial Light 安心垃圾清理頁面
    /// 採用「僅白名單 + 不刪桌面文件」的嚴格設計
    /// </summary>
    public class CleanerView : UserControl
    {
        /// <summary>
        /// Host callbacks; either may be null, and then the matching button click does nothing.
        /// </summary>
        private readonly Action<List<JunkCategory>>? _onCleanSelected;
        private readonly Action? _onRescan;

        /// <summary>
        /// These three containers are created once in the constructor and keep their place in the
        /// page; RebuildUi only clears and refills their children.
        /// </summary>
        private readonly StackPanel _listPanel;
        private readonly StackPanel _hotspotPanel;
        private readonly StackPanel _installedAppsPanel;
        /// <summary>
        /// Starts with the static intro text and is overwritten by UpdateSummary once a scan has
        /// been rendered.
        /// </summary>
        private readonly TextBlock _summaryText;
        private readonly TextBlock _resultBannerText;
        private readonly Border _resultBanner;
        private readonly Button _rescanBtn;
        private readonly Button _cleanBtn;

        /// <summary>
        /// Latest scan data; RenderCategories replaces null arguments with empty lists, so the
        /// loops below can iterate without null checks.
        /// </summary>
        private List<JunkCategory> _categories = new();
        private List<StorageHotspotItem> _hotspots = new();
        private List<LargeFileItem> _largeFiles = new();
        private List<InstalledAppItem> _installedApps = new();
        /// <summary>
        /// Tick boxes of the category cards currently on screen, kept so SetBusy can reach them;
        /// cleared at the start of every RebuildUi.
        /// </summary>
        private readonly List<CheckBox> _checkBoxes = new();
        private StackPanel? _installedAppRowsPanel;   // 已安裝大型軟體列表容器（即時搜尋重繪用）
        private TextBlock? _installedAppCountText;    // 已安裝大型軟體顯示筆數文字（即時搜尋更新用）
        private string _appSearchQuery = string.Empty; // 目前輸入的搜尋關鍵字
        /// <summary>
        /// _isBusy blocks the tick boxes and the clean button. _hasScanned turns true on the first
        /// RenderCategories and nothing in this class sets it back, so the empty state can only
        /// appear before the first scan.
        /// </summary>
        private bool _isPro = false;
        private bool _isBusy = false;
        private bool _hasScanned = false;

        public CleanerView(Action<List<JunkCategory>>? onCleanSelected, Action? onRescan)
        {
            _onCleanSelected = onCleanSelected;
            _onRescan = onRescan;

            // Horizontal scrolling is disabled so content is measured against the viewport width
            // and the wrapping text blocks wrap instead of growing sideways.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 56) };

            var header = new DockPanel();
            var titleBox = new StackPanel();
            var title = new TextBlock
            {
                Text = "白名單安心垃圾清理",
                FontFamily = UiHelpers.MainFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary
            };
            titleBox.Children.Add(title);

            _summaryText = new TextBlock
            {
                Text = "僅清理明確安全之暫存與快取目錄，絕不觸碰桌面、文件、下載、照片與 LINE 聊天資料庫。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 6, 16, 0),
                TextWrapping = TextWrapping.Wrap
            };
            titleBox.Children.Add(_summaryText);

            // The dock side is set, but titleBox is added last to a DockPanel whose LastChildFill
            // is on by default, so it takes all the width left of the buttons.
            DockPanel.SetDock(titleBox, Dock.Left);

            // 右側：重新掃描 + 執行清理
            var rightBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _rescanBtn = new Button
            {
                Content = "🔄 重新掃描",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Only forwards to the host; nothing on this page changes until the host calls
            // RenderCategories again.
            _rescanBtn.Click += (_, _) => _onRescan?.Invoke();
            rightBtns.Children.Add(_rescanBtn);

            _cleanBtn = new Button
            {
                Content = "🧹 一鍵清理勾選項目",
                Style = (Style)Application.Current.FindResource("SuccessButtonStyle")
            };
            _cleanBtn.Click += OnCleanClick;
            rightBtns.Children.Add(_cleanBtn);

            DockPanel.SetDock(rightBtns, Dock.Right);

            // The buttons must be added first so they claim the right edge; the title stack, added
            // last, fills the rest, and the summary wraps within that width.
            header.Children.Add(rightBtns);
            header.Children.Add(titleBox);
            panel.Children.Add(UiHelpers.CreateCard(header, new Thickness(0, 0, 0, 14)));

            // 清理完成結果 Banner（訊息較長，單獨一行）
            _resultBannerText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.Green,
                TextWrapping = TextWrapping.Wrap
            };
            // Starts collapsed and takes no space until ShowCleanBanner makes it visible.
            _resultBanner = new Border
            {
                Background = UiHelpers.GreenSoft,
                BorderBrush = UiHelpers.Green,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Visibility = Visibility.Collapsed,
                Child = _resultBannerText
            };
            panel.Children.Add(_resultBanner);

            // 清理類別清單
            _listPanel = new StackPanel();
            panel.Children.Add(_listPanel);

            // 儲存空間熱點「只顯示透視」卡片，放在清理清單下方。
            _hotspotPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(_hotspotPanel);

            // 已安裝大型軟體「唯讀安全檢視」卡片，放在儲存空間熱點下方。
            _installedAppsPanel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(_installedAppsPanel);

            scroll.Content = panel;
            Content = scroll;

            // 初始無選項時，按鈕禁用
            _cleanBtn.IsEnabled = false;
            // Fills only the category area with a placeholder; the hotspot and installed-app
            // panels start empty.
            RenderInitialEmptyCard();
        }

        /// <summary>
        /// Replaces the category area with a two-line placeholder card. It is called from the
        /// constructor and from RebuildUi when no scan has been rendered yet.
        /// </summary>
        private void RenderInitialEmptyCard()
        {
            _listPanel.Children.Clear();
            var card = new StackPanel();
            var msg = new TextBlock
            {
                Text = "🔍 尚未執行暫存與空間掃描",
                FontFamily = UiHelpers.MainFont,
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary
            };
            card.Children.Add(msg);

            var sub = new TextBlock
            {
                Text = "請點擊右上角「🔄 重新掃描」或回到「總覽體檢」開始全方位電腦體檢，系統將以純白名單模式安全估算 14 類可清理暫存與 C 槽空間熱點。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            card.Children.Add(sub);

            _listPanel.Children.Add(UiHelpers.CreateCard(card, new Thickness(0, 0, 0, 12)));
        }

        /// <summary>
        /// The shorter overloads pass null for the lists they lack. The full overload turns each
        /// null into an empty list, so those cards are simply not shown.
        /// </summary>
        public void RenderCategories(
            List<JunkCategory> categories,
            List<StorageHotspotItem>? hotspots,
            bool isPro)
        {
            RenderCategories(categories, hotspots, null, null, isPro);
        }

        public void RenderCategories(
            List<JunkCategory> categories,
            List<StorageHotspotItem>? hotspots,
            List<LargeFileItem>? largeFiles,
            bool isPro)
        {
            RenderCategories(categories, hotspots, largeFiles, null, isPro);
        }

        public void RenderCategories(
            List<JunkCategory> categories,
            List<StorageHotspotItem>? hotspots,
            List<LargeFileItem>? largeFiles,
            List<InstalledAppItem>? installedApps,
            bool isPro)
        {
            // _hasScanned is set before RebuildUi so the rebuild draws real cards, not the empty
            // placeholder.
            _isPro = isPro;
            _hasScanned = true;
            _categories = categories ?? new List<JunkCategory>();
            _hotspots = hotspots ?? new List<StorageHotspotItem>();
            _largeFiles = largeFiles ?? new List<LargeFileItem>();
            _installedApps = installedApps ?? new List<InstalledAppItem>();
            _appSearchQuery = string.Empty;  // 重新掃描後已安裝軟體資料刷新，清空上一輪搜尋關鍵字
            
            // 初始化預設勾選狀態
            foreach (var c in _categories)
            {
                // In free mode, every category that the license check does not mark as free is
                // forced off. Every other category takes its DefaultSelected value, so ticks left
                // from an earlier scan are discarded. Example: in free mode, a non-free category
                // with DefaultSelected true ends up unticked, and a free one with DefaultSelected
                // false also stays unticked.
                if (!_isPro && !LicenseService.IsJunkCategoryFree(c.Id))
                {
                    c.IsSelected = false; // Pro 項目在免費模式下強制不勾選
                }
                else
                {
                    c.IsSelected = c.DefaultSelected;
                }
            }

            RebuildUi();
        }

        /// <summary>
        /// Does nothing when the licence state is unchanged, so the user's ticks survive repeated
        /// calls.
        /// </summary>
        public void UpdateLicenseState(bool isPro)
        {
            if (_isPro == isPro) return;
            _isPro = isPro;
            // 升級授權後，讓被免費版強制取消的 Pro 項目能依情境重新預設，避免使用者掃描後還要重開清理頁。
            foreach (var c in _categories)
            {
                // Switching to free mode unticks the non-free categories and leaves the free ones
                // as the user set them. Switching to Pro resets every category, free or not, to
                // DefaultSelected, so any manual ticks are replaced.
                if (!_isPro && !LicenseService.IsJunkCategoryFree(c.Id))
                {
                    c.IsSelected = false;
                }
                else if (_isPro)
                {
                    c.IsSelected = c.DefaultSelected;
                }
            }
            // The rebuild also redraws the PRO badges. Because _appSearchQuery is not cleared
            // here, the new search box shows the previous query and its rows come back filtered
            // the same way.
            RebuildUi();
        }

        /// <summary>
        /// Recreates every card from the stored lists. Ticks survive because each card reads
        /// IsSelected from the JunkCategory object it wraps.
        /// </summary>
        private void RebuildUi()
        {
            _checkBoxes.Clear();
            _listPanel.Children.Clear();

            // 尚未掃描時維持乾淨的空狀態，避免在總覽頁顯示 0 B 假項目。
            if (!_hasScanned)
            {
                // Only reachable when UpdateLicenseState runs before the first RenderCategories,
                // since RenderCategories sets _hasScanned before rebuilding.
                RenderInitialEmptyCard();
                _hotspotPanel.Children.Clear();
                _installedAppsPanel.Children.Clear();
                // The row panel and count text belong to the card just removed; nulling them makes
                // RefreshInstalledAppRows return at once until a new card is built.
                _installedAppRowsPanel = null;
                _installedAppCountText = null;
                _cleanBtn.IsEnabled = false;
                return;
            }

            // One card per category in list order; with an empty list the category area is left
            // blank.
            foreach (var cat in _categories)
            {
                _listPanel.Children.Add(BuildCategoryCard(cat));
            }

            // This panel holds both the hotspot card and the large-files card, and each is added
            // only when its list has at least one item.
            _hotspotPanel.Children.Clear();
            if (_hotspots != null && _hotspots.Count > 0)
            {
                _hotspotPanel.Children.Add(UiHelpers.BuildStorageHotspotsCard(_hotspots));
            }

            // 大檔案熱點：只顯示路徑與大小，不執行刪除或檔案操作。
            if (_largeFiles != null && _largeFiles.Count > 0)
            {
                _hotspotPanel.Children.Add(UiHelpers.BuildLargeFilesCard(_largeFiles));
            }

            // 已安裝大型軟體「唯讀安全檢視」：放在儲存空間熱點之後。
            _installedAppsPanel.Children.Clear();
            // Reset before building so the fields never point at a removed card;
            // BuildInstalledAppsCard assigns them again when there is data.
            _installedAppRowsPanel = null;
            _installedAppCountText = null;
            if (_installedApps != null && _installedApps.Count > 0)
            {
                _installedAppsPanel.Children.Add(BuildInstalledAppsCard());
            }

            // Sets the summary text and the clean button from the selection as it now stands.
            UpdateSummary();
        }

        // ── 已安裝大型軟體 ── 唯讀安全檢視卡片
        // 列出應用程式名稱、版本、佔用空間、發行商、安裝日期。
        private Border BuildInstalledAppsCard()
        {
            // Builds the installed-app card and stores its rows panel and count text in fields, so
            // the search box can redraw just the rows; the first fill happens near the end through
            // RefreshInstalledAppRows.
            var inner = new StackPanel();

            // 卡片內右上角的「開啟 Windows 解除安裝」輔助按鈕
            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var openSettingsBtn = new Button
            {
                Content = "⚙️ 開啟 Windows 官方「應用程式與功能」安全解除安裝",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Opens the Windows apps settings page through the ms-settings URI, which needs
            // UseShellExecute to launch. Any exception is shown in a message box with the manual
            // route and the error text, so it never leaves the click handler.
            openSettingsBtn.Click += (_, _) =>
            {
                try
                {
                    // The using only disposes the returned Process object, which can be null for a
                    // shell launch; it does not close the settings page.
                    using var proc = Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("無法自動開啟 Windows「應用程式與功能」，請由開始功能表 → 設定 → 應用程式手動開啟。\n詳細訊息：" + ex.Message,
                                    "PC Sentinel 電腦哨兵", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };
            // Docked right and added before the heading, so the heading, as the last child, fills
            // the remaining width and wraps.
            DockPanel.SetDock(openSettingsBtn, Dock.Right);
            headerRow.Children.Add(openSettingsBtn);

            var sectionHeader = UiHelpers.CreateSectionHeader("📦 已安裝大型軟體透視（唯讀安全檢視）");
            sectionHeader.Margin = new Thickness(0, 0, 12, 0);
            sectionHeader.VerticalAlignment = VerticalAlignment.Center;
            sectionHeader.TextWrapping = TextWrapping.Wrap;
            headerRow.Children.Add(sectionHeader);
            inner.Children.Add(headerRow);

            var subText = new TextBlock
            {
                Text = "列出 Windows 登錄檔登記之佔用容量前 20 大已安裝軟體（唯讀透視），協助找出長期未用的大型程式並以 🛡️ 標註台灣安心白名單軟體；如需移除請透過右上角 Windows 官方安全解除安裝入口進行。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            inner.Children.Add(subText);

            // 搜尋列 + 右側計數；下方清單可捲動
            var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

            // The count is docked right and the label docked left, both added before the search
            // box, which as the last child fills the width between them.
            _installedAppCountText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            DockPanel.SetDock(_installedAppCountText, Dock.Right);
            searchRow.Children.Add(_installedAppCountText);

            var searchLabel = new TextBlock
            {
                Text = "🔍 即時搜尋（名稱／發行商）：",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(searchLabel, Dock.Left);
            searchRow.Children.Add(searchLabel);

            // Starts with the current query, which matters when RebuildUi runs without
            // RenderCategories, as from UpdateLicenseState. The TextChanged handler is attached
            // after the initializer, so setting Text here triggers no refresh.
            var searchBox = new TextBox
            {
                Text = _appSearchQuery,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Padding = new Thickness(10, 5, 10, 5),
                BorderBrush = UiHelpers.BrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };
            // Each keystroke stores the text and redraws only the rows panel; the search box
            // itself is not rebuilt, so it keeps focus while typing.
            searchBox.TextChanged += (_, _) =>
            {
                _appSearchQuery = searchBox.Text ?? string.Empty;
                RefreshInstalledAppRows();
            };
            searchRow.Children.Add(searchBox);
            inner.Children.Add(searchRow);

            // 清單內容面板 + 固定最大高度 360px 的可捲動區（避免清單撐高整個視窗；卡片內部不出現橫向捲軸）。
            // 即時搜尋時 RefreshInstalledAppRows() 只重繪本面板內容，不重建整個頁面 → 捲動位置保留。
            var scroller = new ScrollViewer
            {
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _installedAppRowsPanel = new StackPanel();
            scroller.Content = _installedAppRowsPanel;
            inner.Children.Add(scroller);

            // Initial fill; without it the list would stay empty until the first keystroke.
            RefreshInstalledAppRows();

            return UiHelpers.CreateCard(inner);
        }

        // 依目前輸入的關鍵字（名稱／發行商包含比對，不區分大小寫）重新繪製每一列；
        // 計數同步為「顯示 N / 總數」。
        private void RefreshInstalledAppRows()
        {
            // Returns when no installed-app card exists, for example when the scan returned no
            // apps or the card was just removed by RebuildUi.
            if (_installedAppRowsPanel == null) return;
            _installedAppRowsPanel.Children.Clear();

            // Trimmed, so a query of only spaces counts as no filter and every app is shown.
            string query = (_appSearchQuery ?? string.Empty).Trim();
            int shown = 0;
            for (int i = 0; i < _installedApps.Count; i++)
            {
                var app = _installedApps[i];
                // Null entries are skipped and not counted as shown, but they still count in the
                // total on the count line.
                if (app == null) continue;
                if (!string.IsNullOrEmpty(query))
                {
                    // A row is kept if the query appears anywhere in the display name or
                    // publisher, using an ordinal comparison that ignores case; an empty name or
                    // publisher never matches.
                    bool nameMatch = !string.IsNullOrEmpty(app.DisplayName) && app.DisplayName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool pubMatch = !string.IsNullOrEmpty(app.Publisher) && app.Publisher.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!nameMatch && !pubMatch) continue;
                }
                // The rank is the position among the rows shown, not in the full list, so
                // filtering renumbers the rows. Example: with 20 apps and a query of "tool"
                // matching items 4 and 11, those rows appear as #1 and #2 and the count reads 2 /
                // 20.
                shown++;
                _installedAppRowsPanel.Children.Add(BuildInstalledAppRow(app, shown));
            }

            // The placeholder wording tells apart having no data at all from having no match for
            // the current query.
            if (shown == 0)
            {
                var none = new TextBlock
                {
                    Text = string.IsNullOrEmpty(query) ? "目前未偵測到可顯示的已安裝應用程式資訊。" : $"找不到符合「{query}」的已安裝軟體。",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13,
                    Foreground = UiHelpers.TextMuted,
                    Padding = new Thickness(4, 8, 4, 8)
                };
                _installedAppRowsPanel.Children.Add(none);
            }

            if (_installedAppCountText != null)
            {
                // The total is the full list count, null entries included.
                _installedAppCountText.Text = $"顯示 {shown} / {_installedApps.Count} 項";
            }
        }

        /// <summary>
        /// Builds one row with a star-width left column for the name, badges and details, and an
        /// auto-width right column for the size. Long names therefore wrap instead of pushing the
        /// size off the card.
        /// </summary>
        private static Border BuildInstalledAppRow(InstalledAppItem app, int rank)
        {
            // Protected apps get indigo fill and border so they stand out from the neutral rows.
            var border = new Border
            {
                Background = app.IsProtected ? UiHelpers.IndigoSoft : UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = app.IsProtected ? UiHelpers.IndigoBorder : UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 9, 14, 9),
                Margin = new Thickness(0, 0, 0, 7)
            };

            // 左欄自動吃滿可用寬度換行，徽章放不下時流到下一行，卡片內部不出現橫向捲軸
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 左側：排名 / 名稱 · 版本 · 受保護徽章 ｜ 發行商 ｜ 安裝日期
            var left = new StackPanel();

            // A WrapPanel lets the version and protection badges drop to the next line when the
            // name is long.
            var nameRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 3) };

            var rankText = new TextBlock
            {
                Text = $"#{rank} ",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameRow.Children.Add(rankText);

            var nameText = new TextBlock
            {
                Text = app.DisplayName,
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            nameRow.Children.Add(nameText);

            // Only a non-blank version gets a badge; the "v" prefix is added here, so
            // DisplayVersion is expected without one.
            if (!string.IsNullOrWhiteSpace(app.DisplayVersion))
            {
                var verBadge = UiHelpers.CreateBadge(
                    "v" + app.DisplayVersion,
                    UiHelpers.PrimaryBlueSoft,
                    UiHelpers.PrimaryBlue);
                nameRow.Children.Add(verBadge);
            }

            if (app.IsProtected)
            {
                var protBadge = UiHelpers.CreateBadge(
                    "🛡️ 受保護",
                    UiHelpers.IndigoSoft,
                    UiHelpers.Indigo);
                // The protect reason appears both as the badge tooltip and as the extra line added
                // further down.
                if (!string.IsNullOrWhiteSpace(app.ProtectReason))
                {
                    protBadge.ToolTip = app.ProtectReason;
                }
                nameRow.Children.Add(protBadge);
            }

            left.Children.Add(nameRow);

            // A blank publisher is replaced by placeholder text, and the install-date part is
            // dropped entirely when no formatted date exists.
            string publisherPart = string.IsNullOrWhiteSpace(app.Publisher) ? "未標示發行商" : app.Publisher;
            string detailText = !string.IsNullOrWhiteSpace(app.InstallDateFormatted)
                ? $"發行商：{publisherPart} ｜ 安裝日期：{app.InstallDateFormatted}"
                : $"發行商：{publisherPart}";

            var detailLabel = new TextBlock
            {
                Text = detailText,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
            left.Children.Add(detailLabel);

            // 受保護且有保護原因的軟體，在下方額外顯示台灣白名單保護說明
            if (app.IsProtected && !string.IsNullOrWhiteSpace(app.ProtectReason))
            {
                var protReasonText = new TextBlock
                {
                    Text = "🛡️ 台灣白名單保護：" + app.ProtectReason,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 11.5,
                    Foreground = UiHelpers.Indigo,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                left.Children.Add(protReasonText);
            }

            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // 右側：佔用空間 / 未提供大小
            // EstimatedSizeKB 單位：KB（來自登錄檔的 EstimatedSize）；※ 此為登錄檔登記值，實際佔用可能略有差異。
            var right = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };

            var sizeText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // A size of zero or less shows muted placeholder text instead of a formatted value.
            if (app.EstimatedSizeKB > 0)
            {
                // The 1024L makes the multiplication run in long. Example: 2,097,152 KB × 1024 =
                // 2,147,483,648 bytes.
                long bytes = app.EstimatedSizeKB * 1024L; // KB → Bytes（僅轉換顯示格式，未改動 EstimatedSizeKB 儲存值）
                sizeText.Text = UiHelpers.FormatBytes(bytes);
                sizeText.FontSize = 15;
                sizeText.FontWeight = FontWeights.Bold;
                // 1024 × 1024 KB is 1 GB, so 2,097,152 KB is drawn in amber and 512,000 KB in
                // blue.
                sizeText.Foreground = app.EstimatedSizeKB >= (1024L * 1024L) // >= 1GB 大型軟體用醒目琥珀
                    ? UiHelpers.Amber
                    : UiHelpers.PrimaryBlue;
            }
            else
            {
                sizeText.Text = "未提供大小";
                sizeText.FontSize = 12.5;
                sizeText.FontWeight = FontWeights.SemiBold;
                sizeText.Foreground = UiHelpers.TextMuted;
            }
            right.Children.Add(sizeText);

            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Shows the host's message, green on success and amber otherwise. It changes only colours,
        /// text and visibility, never the selection or the scan data.
        /// </summary>
        public void ShowCleanBanner(string message, bool isSuccess)
        {
            _resultBannerText.Text = message;
            _resultBannerText.Foreground = isSuccess ? UiHelpers.Green : UiHelpers.Amber;
            _resultBanner.Background = isSuccess ? UiHelpers.GreenSoft : UiHelpers.AmberSoft;
            _resultBanner.BorderBrush = isSuccess ? UiHelpers.Green : UiHelpers.Amber;
            _resultBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one category card with three columns: the tick box, the text block that takes the
        /// remaining width, and the size at the right.
        /// </summary>
        private Border BuildCategoryCard(JunkCategory cat)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Checkbox
            var cb = new CheckBox
            {
                IsChecked = cat.IsSelected,
                IsEnabled = !_isBusy,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                Tag = cat
            };
            // The handlers are attached after IsChecked is set in the initializer, so building the
            // card fires neither of them. Each change writes to the shared JunkCategory and
            // recomputes the summary. The box's enabled state is read from _isBusy when it is
            // built, so cards built while busy start disabled.
            cb.Checked += (_, _) => { cat.IsSelected = true; UpdateSummary(); };
            cb.Unchecked += (_, _) => { cat.IsSelected = false; UpdateSummary(); };
            // Registered so that SetBusy can enable or disable it later.
            _checkBoxes.Add(cb);
            Grid.SetColumn(cb, 0);
            grid.Children.Add(cb);

            // 說明區
            var textStack = new StackPanel();
            var titleRow = new WrapPanel();
            var titleText = new TextBlock
            {
                Text = cat.Title,
                FontFamily = UiHelpers.MainFont,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            titleRow.Children.Add(titleText);

            // Non-free categories always get a PRO badge whose text and colour follow the licence.
            // Free categories get the free badge only in free mode, and get no badge in Pro mode.
            bool isFreeCat = LicenseService.IsJunkCategoryFree(cat.Id);
            if (!isFreeCat)
            {
                var proBadge = UiHelpers.CreateBadge(
                    _isPro ? "PRO 已解鎖" : "⭐ PRO 深度清理",
                    _isPro ? UiHelpers.GreenSoft : UiHelpers.AmberSoft,
                    _isPro ? UiHelpers.Green : UiHelpers.Amber);
                titleRow.Children.Add(proBadge);
            }
            else if (!_isPro)
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("免費可清", UiHelpers.GreenSoft, UiHelpers.Green));
            }

            if (cat.RequiresAdmin)
            {
                var adminBadge = UiHelpers.CreateBadge("需管理員權限", UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue);
                titleRow.Children.Add(adminBadge);
            }

            // 資源回收筒與 DNS 快取預設不勾選
            if (string.Equals(cat.Id, "RecycleBin", StringComparison.OrdinalIgnoreCase))
            {
                // The Id is matched ignoring case, and this badge only labels the category;
                // whether it actually starts unticked comes from DefaultSelected in
                // RenderCategories.
                titleRow.Children.Add(UiHelpers.CreateBadge("預設不勾選（防誤刪）", UiHelpers.IndigoSoft, UiHelpers.Indigo));
            }
            else if (string.Equals(cat.Id, "WindowsDnsCache", StringComparison.OrdinalIgnoreCase))
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("預設不勾選（連線異常再勾）", UiHelpers.IndigoSoft, UiHelpers.Indigo));
            }

            textStack.Children.Add(titleRow);

            var descText = new TextBlock
            {
                Text = cat.Description,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 4, 0, 2),
                TextWrapping = TextWrapping.Wrap
            };
            textStack.Children.Add(descText);

            var safetyText = new TextBlock
            {
                Text = $"🛡️ 安全承諾：{cat.SafetyNote}",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.Indigo,
                TextWrapping = TextWrapping.Wrap
            };
            textStack.Children.Add(safetyText);

            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // 容量顯示
            var sizeStack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            // Shows the estimated bytes, muted when the estimate is zero or less.
            var sizeText = new TextBlock
            {
                Text = UiHelpers.FormatBytes(cat.EstimatedBytes),
                FontFamily = UiHelpers.MainFont,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = cat.EstimatedBytes > 0 ? UiHelpers.PrimaryBlue : UiHelpers.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            sizeStack.Children.Add(sizeText);

            // The DNS cache category shows fixed text in place of a file count.
            var filesText = new TextBlock
            {
                Text = string.Equals(cat.Id, "WindowsDnsCache", StringComparison.OrdinalIgnoreCase)
                    ? "按需刷新"
                    : $"{cat.FileCount} 個檔案",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextMuted,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            sizeStack.Children.Add(filesText);

            Grid.SetColumn(sizeStack, 2);
            grid.Children.Add(sizeStack);

            var card = UiHelpers.CreateCard(grid, new Thickness(0, 0, 0, 10));
            // Overrides the padding that CreateCard gives, which makes the category rows a little
            // tighter.
            card.Padding = new Thickness(16, 14, 18, 14);
            return card;
        }

        /// <summary>
        /// Disables rescan and every current tick box while busy. The clean button is handled by
        /// UpdateSummary, which keeps it off while _isBusy is true.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _isBusy = busy;
            _rescanBtn.IsEnabled = !busy;
            foreach (var cb in _checkBoxes)
            {
                if (cb != null) cb.IsEnabled = !busy;
            }
            UpdateSummary();
        }

        /// <summary>
        /// Sums EstimatedBytes over the ticked categories. Example: two ticked categories of
        /// 104,857,600 and 52,428,800 bytes give a count of 2 and a total of 157,286,400 bytes,
        /// formatted by FormatBytes.
        /// </summary>
        private void UpdateSummary()
        {
            // 尚未掃描前按鈕維持禁用，避免誤以為可以清理沒有資料的掃描結果。
            if (!_hasScanned)
            {
                _cleanBtn.IsEnabled = false;
                return;
            }

            long total = 0;
            int selectedCount = 0;
            foreach (var cat in _categories)
            {
                if (cat.IsSelected)
                {
                    total += cat.EstimatedBytes;
                    selectedCount++;
                }
            }
            _summaryText.Text = $"已勾選 {selectedCount} 個安全類別，預計可釋放約 {UiHelpers.FormatBytes(total)} 磁碟空間（自動略過使用中檔案與 10 分鐘內新暫存檔）。";
            // Needs both not busy and at least one tick; a ticked category estimated at 0 bytes
            // still counts toward enabling the button.
            _cleanBtn.IsEnabled = !_isBusy && selectedCount > 0;
        }

        /// <summary>
        /// Collects the ticked categories in display order. The list holds the same JunkCategory
        /// objects that the cards edit, not copies.
        /// </summary>
        private void OnCleanClick(object sender, RoutedEventArgs e)
        {
            var selected = new List<JunkCategory>();
            foreach (var cat in _categories)
            {
                if (cat.IsSelected)
                {
                    selected.Add(cat);
                }
            }

            // With nothing ticked the host is not called; the button is normally disabled in that
            // case anyway.
            if (selected.Count > 0)
            {
                _onCleanSelected?.Invoke(selected);
            }
        }
    }
}
