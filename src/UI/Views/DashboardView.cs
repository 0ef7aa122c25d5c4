/*
 * Builds and drives a WPF dashboard entirely in code: a fixed live-metrics strip, a host area for
 * the one-click repair summary, and a root stack that is rebuilt from scratch for either the empty
 * state or a full HealthReport. Once the host calls StartLiveMonitor, a DispatcherTimer polls
 * SystemMonitorService every two seconds. The memory-boost button runs MemoryBoostService on a
 * worker thread and then refreshes the strip. Navigation, rescan, export and the one-click fix are
 * handed to host callbacks. Every rebuild stores the buttons it creates in fields so SetBusy can
 * toggle whatever is currently on screen, and new buttons start out matching the last busy flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelviMex.Models;
using PelviMex.Core.Engine;

namespace PelviMex.UI.Views
{
    /// <summary>
    /// The live strip and the summary host are created once and kept; only the contents of
    /// _rootStack and of the summary host are replaced on each render. As a result the live
    /// TextBlocks, the boost button and the timer survive every report refresh.
    /// </summary>
    public class DashboardView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Host callbacks captured at construction. Each is invoked with ?. so a null callback
        /// turns its button into a no-op. _onNavigate receives the page keys "Restore",
        /// "DeepRepair", "Cleaner" and "Optimizer".
        /// </summary>
        private readonly Action _onRescan;
        private readonly Action _onExportHtml;
        private readonly Action<string> _onNavigate;
        /// <summary>
        /// Null when the three-argument constructor is used; the one-click button is still drawn in
        /// the hero card but its click then does nothing.
        /// </summary>
        private readonly Action _onOneClickSafeFix;

        /// <summary>
        /// Controls of the live strip, assigned once in the constructor through out parameters and
        /// updated in place by UpdateLiveMetrics and OnMemoryBoostClick. They are never recreated,
        /// so these references stay valid for the whole life of the view.
        /// </summary>
        private readonly Border _liveMonitorStrip;
        private readonly StackPanel _oneClickSummaryHost;
        private readonly TextBlock _cpuValueText;
        private readonly TextBlock _cpuSubText;
        private readonly TextBlock _ramValueText;
        private readonly TextBlock _ramSubText;
        private readonly TextBlock _uptimeValueText;
        private readonly TextBlock _uptimeSubText;
        private readonly Button _boostBtn;
        /// <summary>
        /// The banner starts collapsed and becomes visible after the first boost attempt. From then
        /// on it stays visible and only its text and colours change.
        /// </summary>
        private readonly Border _boostResultBanner;
        private readonly TextBlock _boostResultText;
        
        /// <summary>
        /// Sampling source for the strip. It is sampled on the UI thread by the timer tick, by
        /// StartLiveMonitor and by the refresh that follows a boost.
        /// </summary>
        private readonly SystemMonitorService _monitorService;
        /// <summary>
        /// Ticks on the dispatcher thread, so UpdateLiveMetrics can write to controls directly. It
        /// is created stopped and only runs between StartLiveMonitor and StopLiveMonitor.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _monitorTimer;

        /// <summary>
        /// References to buttons inside regions that get rebuilt. Each render path nulls the
        /// references for the regions it tears down and stores the new ones, so SetBusy only
        /// touches buttons belonging to the current layout. A null field means that button is not
        /// on screen.
        /// </summary>
        private Button _oneClickBtn;
        private Button _rescanBtn;
        private Button _exportBtn;
        private Button _emptyStartBtn;
        private Button _restoreBtn;
        private Button _deepBtn;
        /// <summary>
        /// Re-entrancy guard for the boost. It is set before the worker starts and cleared in
        /// finally, so a second click during a boost returns at once and SetBusy does not re-enable
        /// the button mid-run.
        /// </summary>
        private bool _isBoosting = false;
        /// <summary>
        /// Last value passed to SetBusy. Every newly built button reads it for its initial
        /// IsEnabled, and the boost handler checks it when the boost finishes.
        /// </summary>
        private bool _isHostBusy = false;
        private Button _goCleanBtn;
        private Button _goFixBtn;
        /// <summary>
        /// Report region, cleared and refilled by RenderEmptyState and RenderReport. The live strip
        /// and the summary host above it are left untouched by those calls.
        /// </summary>
        private readonly StackPanel _rootStack;

        /// <summary>
        /// Convenience overload that leaves out the one-click fix callback by passing null.
        /// </summary>
        public DashboardView(Action onRescan, Action onExportHtml, Action<string> onNavigate) 
            : this(onRescan, onExportHtml, onNavigate, null)
        {
        }

        /// <summary>
        /// Builds the three fixed regions, wires the timer without starting it, and renders the
        /// empty state. The order matters: the strip's out fields must be assigned before the Click
        /// handler is attached, and _rootStack must exist before RenderEmptyState runs.
        /// </summary>
        public DashboardView(Action onRescan, Action onExportHtml, Action<string> onNavigate, Action onOneClickSafeFix)
        {
            _onRescan = onRescan;
            _onExportHtml = onExportHtml;
            _onNavigate = onNavigate;
            _onOneClickSafeFix = onOneClickSafeFix;
            // Each view instance gets its own monitor service, so the samples it reads are
            // independent of any other view.
            _monitorService = new SystemMonitorService();

            // Horizontal scrolling is disabled so that wrapping TextBlocks are given a finite
            // width and wrap, instead of pushing the page sideways.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };

            var outerStack = new StackPanel
            {
                Margin = new Thickness(24, 20, 24, 56)
            };

            // Readonly fields can be passed as out arguments only inside a constructor. That is
            // what lets the static builder assign the strip's controls here.
            _liveMonitorStrip = BuildLiveMonitorStrip(
                out _cpuValueText, out _cpuSubText,
                out _ramValueText, out _ramSubText,
                out _uptimeValueText, out _uptimeSubText,
                out _boostBtn, out _boostResultBanner, out _boostResultText);
            
            _boostBtn.Click += OnMemoryBoostClick;
            
            outerStack.Children.Add(_liveMonitorStrip);

            // The order of children fixes the vertical layout: the live strip first, then the
            // one-click summary area, then the report region.
            _oneClickSummaryHost = new StackPanel();
            outerStack.Children.Add(_oneClickSummaryHost);

            _rootStack = new StackPanel();
            outerStack.Children.Add(_rootStack);

            scroll.Content = outerStack;
            this.Content = scroll;

            // The two-second interval matches the strip title. Nothing starts the timer except
            // StartLiveMonitor.
            _monitorTimer = new System.Windows.Threading.DispatcherTimer();
            _monitorTimer.Interval = TimeSpan.FromSeconds(2);
            _monitorTimer.Tick += OnMonitorTimerTick;
            
            // Polling stops whenever the control leaves the visual tree. Nothing restarts it on
            // Loaded, so the host must call StartLiveMonitor again after the view is reattached.
            this.Unloaded += (s, e) => StopLiveMonitor();

            // Fills the report region so the view is never blank before the first scan, and
            // records the start button so SetBusy can reach it.
            RenderEmptyState();
        }

        /// <summary>
        /// Static builder for the live strip. It hands back every control that needs later updates
        /// through out parameters, which lets it run while the constructor is still assigning
        /// readonly fields. It returns the card wrapping the whole strip.
        /// </summary>
        private static Border BuildLiveMonitorStrip(
            out TextBlock cpuVal, out TextBlock cpuSub,
            out TextBlock ramVal, out TextBlock ramSub,
            out TextBlock uptimeVal, out TextBlock uptimeSub,
            out Button boostBtn,
            out Border boostResultBanner, out TextBlock boostResultText)
        {
            var panel = new StackPanel();

            var headerRow = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            
            var actionToolbar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            
            // The style comes from application resources. FindResource throws when the key is
            // missing, so SecondaryButtonStyle must be defined before this view is built; the same
            // applies to every style lookup in this class.
            boostBtn = new Button
            {
                Content = "⚡ 一鍵釋放記憶體",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "安全整理背景程式工作集以釋放可用記憶體，自動避開系統核心與開啟中的瀏覽器，絕不關閉任何視窗或影響使用中檔案"
            };
            actionToolbar.Children.Add(boostBtn);

            var badge = UiHelpers.CreateBadge(
                "● LIVE 輕量原生感測",
                UiHelpers.GreenSoft,
                UiHelpers.Green);
            badge.Margin = new Thickness(0);
            actionToolbar.Children.Add(badge);

            // The toolbar is docked right and added before the title, so the title, as the
            // DockPanel's last child, fills whatever width remains.
            DockPanel.SetDock(actionToolbar, Dock.Right);
            headerRow.Children.Add(actionToolbar);

            // The title trims with an ellipsis when the toolbar leaves too little room. The same
            // text is repeated as ToolTip so the full wording is still readable.
            var stripTitle = new TextBlock
            {
                Text = "⚡ 即時系統效能監控（每 2 秒自動更新）",
                ToolTip = "⚡ 即時系統效能監控（每 2 秒自動更新）",
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            headerRow.Children.Add(stripTitle);
            panel.Children.Add(headerRow);

            // Three equal star columns. The box margins give the outer boxes 8 units on their
            // inner side and the middle box 4 on each side, so every box loses the same 8 units
            // and all three stay the same width.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The initial texts are placeholders until the first sample arrives; UpdateLiveMetrics
            // overwrites them through the returned TextBlocks.
            var cpuBox = CreateLiveMetricBox("即時 CPU 使用率", "量測中...", "Win32 原生低耗能取樣", out cpuVal, out cpuSub);
            cpuBox.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(cpuBox, 0);
            grid.Children.Add(cpuBox);

            var ramBox = CreateLiveMetricBox("即時記憶體 (RAM)", "-- %", "可用空間計算中...", out ramVal, out ramSub);
            ramBox.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(ramBox, 1);
            grid.Children.Add(ramBox);

            var uptimeBox = CreateLiveMetricBox("系統已運行時間 (Uptime)", "-- 分鐘", "開機至今連續運作時間", out uptimeVal, out uptimeSub);
            uptimeBox.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(uptimeBox, 2);
            grid.Children.Add(uptimeBox);

            panel.Children.Add(grid);

            boostResultText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.Green,
                TextWrapping = TextWrapping.Wrap
            };
            // The banner starts collapsed; OnMemoryBoostClick recolours it green or amber
            // according to the result and makes it visible.
            boostResultBanner = new Border
            {
                Background = UiHelpers.GreenSoft,
                BorderBrush = UiHelpers.BrushFromHex("#BBF7D0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = boostResultText
            };
            panel.Children.Add(boostResultBanner);

            var card = UiHelpers.CreateCard(panel, new Thickness(0, 0, 0, 14));
            card.Padding = new Thickness(16, 14, 16, 14);
            return card;
        }

        /// <summary>
        /// Declared async void because it is an event handler. Every exception after the await is
        /// caught below, so none reaches the dispatcher. The sequence is: guard against re-entry,
        /// disable the button, run the boost on the thread pool, refresh the strip, then show the
        /// result banner.
        /// </summary>
        private async void OnMemoryBoostClick(object sender, RoutedEventArgs e)
        {
            // A click that arrives while a boost is already running is ignored, so only one boost
            // runs at a time.
            if (_isBoosting) return;
            _isBoosting = true;
            _boostBtn.IsEnabled = false;
            _boostBtn.Content = "⚡ 整理中...";

            try
            {
                // The boost runs off the UI thread so the window keeps painting. The await resumes
                // on the dispatcher thread, which is why the controls below can be touched
                // directly.
                var result = await System.Threading.Tasks.Task.Run(() =>
                {
                    return MemoryBoostService.ExecuteSafeBoost();
                });

                // Takes an immediate sample so the RAM tile reflects the freed memory without
                // waiting for the next timer tick.
                UpdateLiveMetrics();

                _boostResultText.Text = result.SummaryMessage;
                // Success selects the green palette and anything else selects amber. The summary
                // message is shown in both cases.
                _boostResultText.Foreground = result.Success ? UiHelpers.Green : UiHelpers.Amber;
                _boostResultBanner.Background = result.Success ? UiHelpers.GreenSoft : UiHelpers.AmberSoft;
                _boostResultBanner.BorderBrush = result.Success ? UiHelpers.BrushFromHex("#BBF7D0") : UiHelpers.Amber;
                _boostResultBanner.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Exceptions from the worker surface here through the await. They are reported in
                // the same banner in amber rather than leaving the button stuck disabled.
                _boostResultText.Text = "記憶體加速過程發生例外：" + ex.Message;
                _boostResultText.Foreground = UiHelpers.Amber;
                _boostResultBanner.Background = UiHelpers.AmberSoft;
                _boostResultBanner.BorderBrush = UiHelpers.Amber;
                _boostResultBanner.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs even after an exception. It restores the label and clears the guard, then
                // re-enables the button only if the host is not busy, so a host-wide operation
                // that started during the boost keeps it disabled.
                _boostBtn.Content = "⚡ 一鍵釋放記憶體";
                _isBoosting = false;
                _boostBtn.IsEnabled = !_isHostBusy;
            }
        }

        /// <summary>
        /// Host-wide busy switch. The flag is stored first so that buttons built later start in the
        /// right state, and then each recorded button is toggled, skipping null ones that are not
        /// on screen. The boost button is left alone while a boost runs, because its own finally
        /// block sets its state at the end.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _isHostBusy = busy;
            if (_boostBtn != null && !_isBoosting) _boostBtn.IsEnabled = !busy;
            if (_oneClickBtn != null) _oneClickBtn.IsEnabled = !busy;
            if (_rescanBtn != null) _rescanBtn.IsEnabled = !busy;
            if (_exportBtn != null) _exportBtn.IsEnabled = !busy;
            if (_emptyStartBtn != null) _emptyStartBtn.IsEnabled = !busy;
            if (_restoreBtn != null) _restoreBtn.IsEnabled = !busy;
            if (_deepBtn != null) _deepBtn.IsEnabled = !busy;
            if (_goCleanBtn != null) _goCleanBtn.IsEnabled = !busy;
            if (_goFixBtn != null) _goFixBtn.IsEnabled = !busy;
        }

        /// <summary>
        /// Empties the summary area and drops the restore and deep-repair references, so SetBusy no
        /// longer touches the removed buttons. It is wired to the collapse buttons of both the
        /// notice and the full summary.
        /// </summary>
        public void ClearOneClickFixSummary()
        {
            _restoreBtn = null;
            _deepBtn = null;
            if (_oneClickSummaryHost != null)
            {
                _oneClickSummaryHost.Children.Clear();
            }
        }

        /// <summary>
        /// Replaces whatever the summary area shows with a one-line notice. An empty or whitespace
        /// message just leaves the area cleared. isWarning chooses between the amber warning
        /// palette and the blue info palette, and picks the prefix icon.
        /// </summary>
        public void ShowOneClickFixNotice(string message, bool isWarning)
        {
            if (_oneClickSummaryHost == null) return;
            _restoreBtn = null;
            _deepBtn = null;
            _oneClickSummaryHost.Children.Clear();
            if (string.IsNullOrWhiteSpace(message)) return;

            var dock = new DockPanel();
            var closeBtn = new Button
            {
                Content = "✕ 收合",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The close button is docked right and added before the text, so the text, as the last
            // child, fills the rest of the row and wraps.
            closeBtn.Click += (s, e) => ClearOneClickFixSummary();
            DockPanel.SetDock(closeBtn, Dock.Right);
            dock.Children.Add(closeBtn);

            var text = new TextBlock
            {
                Text = (isWarning ? "⚠️ " : "ℹ️ ") + message,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = isWarning ? UiHelpers.BrushFromHex("#92400E") : UiHelpers.PrimaryBlue,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            dock.Children.Add(text);

            var border = new Border
            {
                Background = isWarning ? UiHelpers.AmberSoft : UiHelpers.PrimaryBlueSoft,
                BorderBrush = isWarning ? UiHelpers.Amber : UiHelpers.BrushFromHex("#BFDBFE"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 14),
                Child = dock
            };
            _oneClickSummaryHost.Children.Add(border);
        }

        /// <summary>
        /// Renders the before-and-after report of a one-click fix into the summary area, replacing
        /// any earlier notice or summary; a null summary just clears it. Sections follow a fixed
        /// order: title row, score comparison, three metric boxes, optional skipped-apps, web tip
        /// and warning boxes, and a footer with navigation buttons. HasPartialWarning switches the
        /// title text, the outer card colours and the warning box.
        /// </summary>
        public void ShowOneClickFixSummary(OneClickFixSummary summary)
        {
            if (_oneClickSummaryHost == null) return;
            _oneClickSummaryHost.Children.Clear();

            if (summary == null) return;

            var panel = new StackPanel();

            // One-click closing and title bar
            var titleRow = new DockPanel
            {
                LastChildFill = false,
                Margin = new Thickness(0, 0, 0, 10)
            };
            var title = new TextBlock
            {
                Text = summary.HasPartialWarning
                    ? "⚠️ 一鍵安全全套修復已完成（含部分提醒事項）"
                    : "🎉 一鍵安全全套修復完成！修復前後對比成績單",
                FontFamily = UiHelpers.MainFont,
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = summary.HasPartialWarning ? UiHelpers.BrushFromHex("#92400E") : UiHelpers.BrushFromHex("#0F5132"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(title, Dock.Left);
            titleRow.Children.Add(title);

            var closeBtn = new Button
            {
                Content = "✕ 收合",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 12
            };
            closeBtn.Click += (s, e) =>
            {
                ClearOneClickFixSummary();
            };
            DockPanel.SetDock(closeBtn, Dock.Right);
            titleRow.Children.Add(closeBtn);

            panel.Children.Add(titleRow);

            // Score Compare (Before -> After)
            int diff = summary.ScoreAfter - summary.ScoreBefore;
            // Positive, zero and negative differences each get their own text and colours. For
            // example, ScoreBefore 62 and ScoreAfter 78 give a diff of 16 and a green line ending
            // in +16. Equal scores print only the after score, and a drop prints both scores in
            // amber with no delta.
            string scoreStr;
            System.Windows.Media.SolidColorBrush scoreBg;
            System.Windows.Media.SolidColorBrush scoreFg;

            if (diff > 0)
            {
                scoreStr = $"健康評分：{summary.ScoreBefore} 分（{summary.GradeBeforeLabel}） → {summary.ScoreAfter} 分（{summary.GradeAfterLabel}）　📈 提升 +{diff} 分！";
                scoreBg = UiHelpers.GreenSoft;
                scoreFg = UiHelpers.Green;
            }
            else if (diff == 0)
            {
                scoreStr = $"健康評分：維持 {summary.ScoreAfter} 分（{summary.GradeAfterLabel}）— 系統已保持安全最佳狀態";
                scoreBg = UiHelpers.BrushFromHex("#CCFBF1");
                scoreFg = UiHelpers.BrushFromHex("#0F766E");
            }
            else
            {
                scoreStr = $"健康評分：{summary.ScoreBefore} 分（{summary.GradeBeforeLabel}） → {summary.ScoreAfter} 分（{summary.GradeAfterLabel}）";
                scoreBg = UiHelpers.AmberSoft;
                scoreFg = UiHelpers.Amber;
            }

            var scoreBorder = new Border
            {
                Background = scoreBg,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var scoreText = new TextBlock
            {
                Text = scoreStr,
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = scoreFg,
                TextWrapping = TextWrapping.Wrap
            };
            scoreBorder.Child = scoreText;
            panel.Children.Add(scoreBorder);

            // 3-column metric grid
            var gridMetrics = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // Three equal columns. The metric boxes reuse the 8 / 4+4 / 8 gutter pattern of the
            // live strip, so the columns stay equal in width.
            gridMetrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridMetrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridMetrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Bytes are formatted by UiHelpers.FormatBytes. The sub-line reports both deleted and
            // skipped file counts, so a run that skipped every file still shows why nothing was
            // freed.
            var bJunk = CreateOneClickMetricBox(
                "🧹 暫存垃圾清理",
                UiHelpers.FormatBytes(summary.JunkBytesFreed),
                $"已刪除 {summary.JunkFilesDeleted} 個檔（略過 {summary.JunkFilesSkipped} 個保護／使用中檔）",
                UiHelpers.PrimaryBlue);
            bJunk.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(bJunk, 0);
            gridMetrics.Children.Add(bJunk);

            // The sub-line names the snapshot only when SnapshotId is non-empty. Otherwise it
            // shows a fixed line saying the settings were already in their best state.
            var bFix = CreateOneClickMetricBox(
                "🛠️ 安全低風險修復",
                $"{summary.FixesAppliedCount} 項",
                !string.IsNullOrEmpty(summary.SnapshotId) ? $"已自動備份快照：{summary.SnapshotId}" : "核心設定已處於最佳安全狀態",
                UiHelpers.Green);
            bFix.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(bFix, 1);
            gridMetrics.Children.Add(bFix);

            // Values of 1 MB or more are rounded to whole megabytes, so 123.6 becomes "124 MB".
            // Smaller amounts, zero included, show a text label instead of a number, and a blank
            // MemoryBoostMessage is replaced by a default sub-line.
            string boostVal = summary.MemoryFreedMB >= 1.0 ? $"{summary.MemoryFreedMB:F0} MB" : "已整理";
            string boostSub = !string.IsNullOrWhiteSpace(summary.MemoryBoostMessage) ? summary.MemoryBoostMessage : "已完成背景程式工作集整理（未關閉任何視窗）";
            var bBoost = CreateOneClickMetricBox(
                "⚡ 記憶體即時加速",
                boostVal,
                boostSub,
                UiHelpers.BrushFromHex("#0E8F86"));
            bBoost.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(bBoost, 2);
            gridMetrics.Children.Add(bBoost);

            panel.Children.Add(gridMetrics);

            // Protection notice box for busy apps
            if (summary.SkippedRunningApps != null && summary.SkippedRunningApps.Count > 0)
            {
                // Drawn only when at least one running app was skipped. The app names are joined
                // with the enumeration comma into one wrapping sentence.
                var appsBox = new Border
                {
                    Background = UiHelpers.BrushFromHex("#EFF6FF"),
                    BorderBrush = UiHelpers.PrimaryBlue,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                var appsText = new TextBlock
                {
                    Text = $"🛡️ 貼心防錯亂保護：已自動避開開啟中的程式（{string.Join("、", summary.SkippedRunningApps.ToArray())}），避免手邊網頁或視窗畫面異常；日後關閉上述程式後再清理即可釋放完整快取。",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 12.5,
                    Foreground = UiHelpers.PrimaryBlue,
                    TextWrapping = TextWrapping.Wrap
                };
                appsBox.Child = appsText;
                panel.Children.Add(appsBox);
            }

            // Each optional box is appended only when its text is present, so the card shrinks to
            // whatever the summary actually carries.
            if (!string.IsNullOrWhiteSpace(summary.WebNavigationTip))
            {
                var webTipBox = new Border
                {
                    Background = UiHelpers.BrushFromHex("#F0F9FF"),
                    BorderBrush = UiHelpers.BrushFromHex("#BAE6FD"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                var webTipText = new TextBlock
                {
                    Text = summary.WebNavigationTip,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 12.5,
                    Foreground = UiHelpers.BrushFromHex("#0369A1"),
                    TextWrapping = TextWrapping.Wrap
                };
                webTipBox.Child = webTipText;
                panel.Children.Add(webTipBox);
            }

            // Requires both the flag and a non-blank detail. A flag without detail still changes
            // the title and colours but adds no box.
            if (summary.HasPartialWarning && !string.IsNullOrWhiteSpace(summary.WarningDetail))
            {
                var warnBox = new Border
                {
                    Background = UiHelpers.AmberSoft,
                    BorderBrush = UiHelpers.Amber,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                var warnText = new TextBlock
                {
                    Text = "⚠️ 部分項目提醒：" + summary.WarningDetail,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 12.5,
                    Foreground = UiHelpers.BrushFromHex("#92400E"),
                    TextWrapping = TextWrapping.Wrap
                };
                warnBox.Child = warnText;
                panel.Children.Add(warnBox);
            }

            // Footer: action button for rollback and informational hint
            var footerRow = new DockPanel { LastChildFill = false };

            // The footer DockPanel has LastChildFill turned off, so the buttons stay on the left
            // and the hint text on the right without either one stretching.
            var actionsPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

            // Created enabled or disabled according to the current busy flag, and stored in
            // _restoreBtn so later SetBusy calls can reach it.
            var resBtn = new Button
            {
                Content = "⏪ 查看安心還原",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = !_isHostBusy
            };
            resBtn.Click += (s, e) =>
            {
                _onNavigate?.Invoke("Restore");
            };
            _restoreBtn = resBtn;
            actionsPanel.Children.Add(resBtn);

            // Cleared first so that a summary without SuggestDeepRepair does not leave SetBusy
            // pointing at the previous summary's button.
            _deepBtn = null;
            if (summary.SuggestDeepRepair)
            {
                var deepBtn = new Button
                {
                    Content = "🔧 前往深度修復（SFC / DISM） →",
                    Style = (Style)Application.Current.FindResource("PrimaryButtonStyle"),
                    Padding = new Thickness(14, 6, 14, 6),
                    FontSize = 12.5,
                    IsEnabled = !_isHostBusy
                };
                deepBtn.Click += (s, e) => _onNavigate?.Invoke("DeepRepair");
                _deepBtn = deepBtn;
                actionsPanel.Children.Add(deepBtn);
            }

            DockPanel.SetDock(actionsPanel, Dock.Left);
            footerRow.Children.Add(actionsPanel);

            var footerText = new TextBlock
            {
                Text = "💡 過程未強制重開機；部分系統參數將於下次開機後完全生效。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 4, 0, 0)
            };
            DockPanel.SetDock(footerText, Dock.Right);
            footerRow.Children.Add(footerText);

            panel.Children.Add(footerRow);

            // Amber card for partial warnings, teal otherwise. It is the only child added to the
            // host, so a single Children.Clear removes the whole summary.
            var outerBorder = new Border
            {
                Background = summary.HasPartialWarning ? UiHelpers.BrushFromHex("#FFFBEB") : UiHelpers.BrushFromHex("#F0FDFA"),
                BorderBrush = summary.HasPartialWarning ? UiHelpers.Amber : UiHelpers.BrushFromHex("#5EEAD4"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel
            };

            _oneClickSummaryHost.Children.Add(outerBorder);
        }

        /// <summary>
        /// Static box for the summary grid: a muted label, a large value in the accent colour and a
        /// wrapping sub-line. Unlike the live boxes it returns no TextBlocks, because the summary
        /// is rebuilt rather than updated in place.
        /// </summary>
        private static Border CreateOneClickMetricBox(string label, string value, string sub, System.Windows.Media.SolidColorBrush accent)
        {
            var border = new Border
            {
                Background = UiHelpers.CardBg,
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9)
            };
            var panel = new StackPanel();
            var lblTb = new TextBlock
            {
                Text = label,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextMuted
            };
            panel.Children.Add(lblTb);
            var valTb = new TextBlock
            {
                Text = value,
                FontFamily = UiHelpers.MainFont,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                Margin = new Thickness(0, 3, 0, 2)
            };
            panel.Children.Add(valTb);
            var subTb = new TextBlock
            {
                Text = sub,
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(subTb);
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Live box builder that hands back its value and sub TextBlocks through out parameters, so
        /// UpdateLiveMetrics can rewrite them on every tick without rebuilding the box.
        /// </summary>
        private static Border CreateLiveMetricBox(string label, string initialValue, string initialSub, out TextBlock valText, out TextBlock subText)
        {
            var border = new Border
            {
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10)
            };

            var panel = new StackPanel();
            var lblTb = new TextBlock
            {
                Text = label,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextMuted
            };
            panel.Children.Add(lblTb);

            valText = new TextBlock
            {
                Text = initialValue,
                FontFamily = UiHelpers.MainFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.PrimaryBlue,
                Margin = new Thickness(0, 4, 0, 2)
            };
            panel.Children.Add(valText);

            subText = new TextBlock
            {
                Text = initialSub,
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(subText);

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Takes one sample immediately so the strip fills without a two-second wait, then starts
        /// the timer only if it is not running yet. Repeated calls therefore never double-start it,
        /// though each call does take an extra sample.
        /// </summary>
        public void StartLiveMonitor()
        {
            UpdateLiveMetrics();
            if (!_monitorTimer.IsEnabled)
            {
                _monitorTimer.Start();
            }
        }

        /// <summary>
        /// Can be called repeatedly without harm, since Stop is only called on a running timer. It
        /// also calls Reset on the monitor service. It runs from the Unloaded handler and can be
        /// called by the host.
        /// </summary>
        public void StopLiveMonitor()
        {
            if (_monitorTimer.IsEnabled)
            {
                _monitorTimer.Stop();
            }
            if (_monitorService != null)
            {
                _monitorService.Reset();
            }
        }

        /// <summary>
        /// Every tick performs the same refresh as the one that follows a boost.
        /// </summary>
        private void OnMonitorTimerTick(object sender, EventArgs e)
        {
            UpdateLiveMetrics();
        }

        /// <summary>
        /// Reads one sample and rewrites the three live tiles using colour thresholds. Any
        /// exception is swallowed, so a failed sample leaves the previous readings on screen and
        /// the timer keeps ticking.
        /// </summary>
        private void UpdateLiveMetrics()
        {
            try
            {
                var m = _monitorService.Sample();

                // When the sample has no CPU reading, placeholders replace the numbers and the
                // colours are reset, so an earlier red or amber reading does not linger.
                if (m.HasCpuSample)
                {
                    // CPU is red at 85% or more, amber at 60% or more, and blue otherwise. With F1
                    // formatting, a CpuUsagePercent of 63.27 shows as "63.3 %" in amber. A kernel
                    // share of 25% or more turns the sub-line amber regardless of the total.
                    _cpuValueText.Text = $"{m.CpuUsagePercent:F1} %";
                    _cpuValueText.Foreground = m.CpuUsagePercent >= 85 ? UiHelpers.Red : (m.CpuUsagePercent >= 60 ? UiHelpers.Amber : UiHelpers.PrimaryBlue);
                    _cpuSubText.Text = $"核心態 {m.KernelCpuPercent:F1}% ｜ 應用程式 {m.UserCpuPercent:F1}%";
                    _cpuSubText.Foreground = m.KernelCpuPercent >= 25 ? UiHelpers.Amber : UiHelpers.TextSecondary;
                }
                else
                {
                    _cpuValueText.Text = "量測中...";
                    _cpuValueText.Foreground = UiHelpers.PrimaryBlue;
                    _cpuSubText.Text = "2 秒後顯示即時負載";
                    _cpuSubText.Foreground = UiHelpers.TextSecondary;
                }

                _ramValueText.Text = $"{m.MemoryUsagePercent:F1} %";
                // RAM is red at 85% or more, amber at 70% or more, and green otherwise. For
                // example, 72.0% falls in the 70–85 band and is drawn amber.
                _ramValueText.Foreground = m.MemoryUsagePercent >= 85 ? UiHelpers.Red : (m.MemoryUsagePercent >= 70 ? UiHelpers.Amber : UiHelpers.Green);
                _ramSubText.Text = $"可用 {m.AvailableMemoryGB:F1} GB / 共 {m.TotalMemoryGB:F1} GB";

                _uptimeValueText.Text = m.FormattedUptime;
                // TotalDays is fractional, so 6 days 23 hours (about 6.96) stays neutral. The
                // amber colour and the restart hint start at exactly 7 days, and both lines use
                // the same test.
                _uptimeValueText.Foreground = m.Uptime.TotalDays >= 7 ? UiHelpers.Amber : UiHelpers.TextPrimary;
                _uptimeSubText.Text = m.Uptime.TotalDays >= 7 ? "已連續運作超過 7 天，建議適時重新開機" : "開機至今連續運作時間";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the report region and shows a centred intro card with a single start button. It
        /// nulls every report-only button reference first, since those buttons are being discarded,
        /// and then records the new start button for SetBusy.
        /// </summary>
        public void RenderEmptyState()
        {
            _rootStack.Children.Clear();

            var centerPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(12, 36, 12, 36)
            };

            var title = new TextBlock
            {
                Text = "準備好進行全方位電腦健康檢查",
                FontFamily = UiHelpers.MainFont,
                FontSize = 21,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            centerPanel.Children.Add(title);

            var desc = new TextBlock
            {
                Text = "本軟體採 100% 本機離線檢查，絕不掃描或修改您的個人照片、文件與 LINE 聊天記錄；點擊下方按鈕後才開始檢測硬體、系統事件與安全暫存區。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 10, 0, 22),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            centerPanel.Children.Add(desc);

            _oneClickBtn = null;
            _rescanBtn = null;
            _exportBtn = null;
            _goCleanBtn = null;
            _goFixBtn = null;

            var startBtn = new Button
            {
                Content = "🔍 一鍵開始全方位電腦體檢",
                Style = (Style)Application.Current.FindResource("PrimaryButtonStyle"),
                Padding = new Thickness(24, 11, 24, 11),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsEnabled = !_isHostBusy
            };
            // The start button calls the same host rescan callback as the rescan button in the
            // report.
            startBtn.Click += (s, e) => _onRescan?.Invoke();
            _emptyStartBtn = startBtn;
            centerPanel.Children.Add(startBtn);

            var card = UiHelpers.CreateCard(centerPanel);
            _rootStack.Children.Add(card);
        }

        /// <summary>
        /// Rebuilds the report region from a HealthReport, falling back to the empty state when the
        /// report is null. Cards are appended in a fixed order: hero, stat tiles, deductions,
        /// hidden culprits, event findings, storage hotspots, large files, memory insights,
        /// hardware. Optional cards are skipped when their data is null or empty, while the hero,
        /// event and hardware cards are always present.
        /// </summary>
        public void RenderReport(HealthReport report)
        {
            // The deduction navigation buttons are nulled before the rebuild because
            // BuildDeductionsCard only recreates them under conditions. The hero buttons need no
            // reset, since BuildHeroCard always reassigns them.
            _goCleanBtn = null;
            _goFixBtn = null;
            _rootStack.Children.Clear();

            if (report == null)
            {
                RenderEmptyState();
                return;
            }

            // 1. Hero Header
            _rootStack.Children.Add(BuildHeroCard(report));

            // 2. 4-column metric stat tiles
            var statsGrid = new Grid();
            // A negative horizontal margin widens the tile grid by 6 units past the page edges on
            // each side.
            statsGrid.Margin = new Thickness(-6, 0, -6, 12);
            for (int i = 0; i < 4; i++)
            {
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            var t1 = UiHelpers.CreateStatTile(
                "可安全清理暫存",
                UiHelpers.FormatBytes(report.TotalReclaimableBytes),
                "保護個人檔與瀏覽器密碼",
                UiHelpers.PrimaryBlue);
            Grid.SetColumn(t1, 0);
            statsGrid.Children.Add(t1);

            // The value and accent turn amber with an action hint when any optimization is
            // pending, and green with a settled hint when the count is zero.
            var t2 = UiHelpers.CreateStatTile(
                "建議修復項目",
                $"{report.ActionableOptimizationCount} 項",
                report.ActionableOptimizationCount > 0 ? "可一鍵優化並自動備份" : "系統設定目前良好",
                report.ActionableOptimizationCount > 0 ? UiHelpers.Amber : UiHelpers.Green);
            Grid.SetColumn(t2, 1);
            statsGrid.Children.Add(t2);

            {
                // The total counts every entry, null ones included, while activeCount counts only
                // non-null unmitigated findings. For example, 5 findings with 2 unmitigated show
                // "2 類" in red with a note that 3 are mitigated. 3 findings that are all mitigated
                // show the green zero-pending value, and no findings at all show a plain green
                // zero.
                int totalEventCount = report.EventFindings != null ? report.EventFindings.Count : 0;
                int activeCount = 0;
                if (report.EventFindings != null)
                {
                    for (int i = 0; i < report.EventFindings.Count; i++)
                    {
                        if (report.EventFindings[i] != null && !report.EventFindings[i].IsMitigated)
                        {
                            activeCount++;
                        }
                    }
                }
                string evValue;
                string evSub;
                System.Windows.Media.SolidColorBrush evAccent;
                if (activeCount > 0)
                {
                    evValue = $"{activeCount} 類";
                    evSub = totalEventCount > activeCount ? $"另有 {totalEventCount - activeCount} 類歷史紀錄已緩解" : "已轉換為白話原因說明";
                    evAccent = UiHelpers.Red;
                }
                else if (totalEventCount > 0)
                {
                    evValue = "0 類待處理";
                    evSub = $"另有 {totalEventCount} 類歷史紀錄已緩解";
                    evAccent = UiHelpers.Green;
                }
                else
                {
                    evValue = "0 類";
                    evSub = "未發現重大異常記錄";
                    evAccent = UiHelpers.Green;
                }
                var t3 = UiHelpers.CreateStatTile("近 14 天系統異常", evValue, evSub, evAccent);
                Grid.SetColumn(t3, 2);
                statsGrid.Children.Add(t3);

                var t4 = UiHelpers.CreateStatTile(
                    "🛡️ 台灣白名單保護",
                    $"{report.ProtectedItemCount} 項",
                    "自動鎖定網銀/憑證/LINE/防毒",
                    UiHelpers.Indigo);
                Grid.SetColumn(t4, 3);
                statsGrid.Children.Add(t4);
            }

            _rootStack.Children.Add(statsGrid);

            // 3. 扣分原因與優化建議
            if (report.Deductions != null && report.Deductions.Count > 0)
            {
                // The deductions card is built only when the list is non-empty, and
                // BuildDeductionsCard relies on that because it iterates without a null check of
                // its own.
                _rootStack.Children.Add(BuildDeductionsCard(report));
            }

            // 4. 五層隱形效能元兇體檢
            if (report.HiddenCulprits != null)
            {
                // Built whenever the culprit report exists, even when every layer is normal, so
                // the all-clear state of each layer is still shown.
                _rootStack.Children.Add(BuildHiddenCulpritsCard(report.HiddenCulprits));
            }

            // 5. 事件記錄白話診斷
            _rootStack.Children.Add(BuildEventFindingsCard(report));
            
            // 6. C 槽大型資料夾透視 (storagehotspots)
            if (report.StorageHotspots != null && report.StorageHotspots.Count > 0)
            {
                // The storage and large-file cards come from UiHelpers and are added only for
                // non-empty lists.
                _rootStack.Children.Add(UiHelpers.BuildStorageHotspotsCard(report.StorageHotspots));
            }

            // 6.5 大型檔案透視 (largefiles)
            if (report.LargeFiles != null && report.LargeFiles.Count > 0)
            {
                _rootStack.Children.Add(UiHelpers.BuildLargeFilesCard(report.LargeFiles));
            }

            // 7. 記憶體耗用前 5 名與插槽透視 (topMemory/ramSlots)
            if (report.Hardware != null)
            {
                // The memory card appears if there is at least one top process or the slot info
                // reports a positive slot count. Either half may be missing, and the card then
                // renders only the half that has data.
                if ((report.Hardware.TopMemoryProcesses != null && report.Hardware.TopMemoryProcesses.Count > 0) ||
                    (report.Hardware.RamSlots != null && report.Hardware.RamSlots.TotalSlots > 0))
                {
                    _rootStack.Children.Add(BuildMemoryInsightsCard(report.Hardware));
                }
            }

            // 8. Hardware & Config
            _rootStack.Children.Add(BuildHardwareCard(report));
        }

        /// <summary>
        /// Decides whether the hero card replaces the report's HeadlineSummary with a fixed
        /// message. All of these must hold: no actionable optimizations, a score from 60 to 84
        /// inclusive, no drive whose HealthStatus is Unhealthy or Warning, and no unmitigated
        /// finding with Code KP41. For example, score 72 with zero actions, healthy drives and only
        /// mitigated findings returns true; the same report with score 85 returns false.
        /// </summary>
        private static bool ShouldUseOptimizedHeroOverride(HealthReport report)
        {
            if (report == null) return false;
            if (report.ActionableOptimizationCount != 0) return false;
            if (report.Score < 60 || report.Score >= 85) return false;

            // A drive reporting a warning or unhealthy status blocks the override
            bool hasHardwareFault = false;
            if (report.Hardware != null && report.Hardware.Drives != null)
            {
                for (int i = 0; i < report.Hardware.Drives.Count; i++)
                {
                    var drive = report.Hardware.Drives[i];
                    // Null drives are skipped. Any other status, including null or Unknown, does
                    // not block the override.
                    if (drive != null && (string.Equals(drive.HealthStatus, "Unhealthy", StringComparison.OrdinalIgnoreCase) || 
                                          string.Equals(drive.HealthStatus, "Warning", StringComparison.OrdinalIgnoreCase)))
                    {
                        hasHardwareFault = true;
                        break;
                    }
                }
            }
            if (hasHardwareFault) return false;

            // Check other event findings
            if (report.EventFindings != null)
            {
                for (int i = 0; i < report.EventFindings.Count; i++)
                {
                    var ev = report.EventFindings[i];
                    // Mitigated findings are ignored, so a KP41 finding marked as mitigated does
                    // not block the override.
                    if (ev != null && !ev.IsMitigated)
                    {
                        // An unmitigated KP41 event blocks the override
                        if (string.Equals(ev.Code, "KP41", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Three-column hero layout: score circle, headline text and a stack of action buttons.
        /// Grade picks the palette: Yellow gives amber, Red gives red, and any other value, null
        /// included, keeps green.
        /// </summary>
        private Border BuildHeroCard(HealthReport report)
        {
            System.Windows.Media.SolidColorBrush gradeColor = UiHelpers.Green;
            System.Windows.Media.SolidColorBrush gradeBg = UiHelpers.GreenSoft;

            if (string.Equals(report.Grade, "Yellow", StringComparison.OrdinalIgnoreCase))
            {
                gradeColor = UiHelpers.Amber;
                gradeBg = UiHelpers.AmberSoft;
            }
            else if (string.Equals(report.Grade, "Red", StringComparison.OrdinalIgnoreCase))
            {
                gradeColor = UiHelpers.Red;
                gradeBg = UiHelpers.RedSoft;
            }

            var grid = new Grid();
            // The Auto columns size to the circle and the buttons, leaving the star column to
            // absorb the remaining width so the headline wraps.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Score Circle
            var scoreCircle = new Border
            {
                Width = 112,
                Height = 112,
                CornerRadius = new CornerRadius(56),
                Background = gradeBg,
                BorderBrush = gradeColor,
                BorderThickness = new Thickness(4),
                Margin = new Thickness(0, 0, 24, 0)
            };

            // The circle border is 112 units square with a corner radius of half that, which draws
            // it as a circle. This panel centres the score and the grade label inside it.
            var circlePanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var scoreVal = new TextBlock
            {
                Text = report.Score.ToString(),
                FontFamily = UiHelpers.MainFont,
                FontSize = 36,
                FontWeight = FontWeights.ExtraBold,
                Foreground = gradeColor,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            circlePanel.Children.Add(scoreVal);

            var gLabel = new TextBlock
            {
                Text = report.GradeLabel,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = gradeColor,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            circlePanel.Children.Add(gLabel);

            scoreCircle.Child = circlePanel;
            Grid.SetColumn(scoreCircle, 0);
            grid.Children.Add(scoreCircle);

            // Headline Message
            var msgPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            var gradeTitle = new TextBlock
            {
                Text = "電腦健康總評：" + report.GradeLabel,
                FontFamily = UiHelpers.MainFont,
                FontSize = 21,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary
            };
            msgPanel.Children.Add(gradeTitle);

            // Uses the fixed message only when ShouldUseOptimizedHeroOverride approves; otherwise
            // it shows the report's own headline.
            var heroSummaryTb = new TextBlock
            {
                Text = ShouldUseOptimizedHeroOverride(report) 
                    ? "核心系統設定已優化完成！建議可進一步清理暫存垃圾，或檢視下方 C 槽大型資料夾與近 14 天歷史紀錄。" 
                    : report.HeadlineSummary,
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 16, 10)
            };
            msgPanel.Children.Add(heroSummaryTb);

            // Falls back to the local Environment.MachineName when the report has no hardware
            // section.
            var scanTimeTb = new TextBlock
            {
                Text = $"最後檢查時間：{report.ScanTimeLocal}　｜　主機：{(report.Hardware != null ? report.Hardware.MachineName : Environment.MachineName)}",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12,
                Foreground = UiHelpers.TextMuted
            };
            msgPanel.Children.Add(scanTimeTb);

            Grid.SetColumn(msgPanel, 1);
            grid.Children.Add(msgPanel);

            // Action Buttons
            var btnPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // The empty-state start button is gone once a report is drawn, so its reference is
            // dropped before the hero buttons are recorded.
            _emptyStartBtn = null;

            // SentinelTealButtonStyle must exist in the application resources like the other
            // styles. A click calls _onOneClickSafeFix and does nothing when that callback is
            // null.
            var oneClickBtn = new Button
            {
                Content = "⚡ 一鍵安全全套修復",
                Style = (Style)Application.Current.FindResource("SentinelTealButtonStyle"),
                Margin = new Thickness(0, 0, 0, 8),
                ToolTip = "單次授權自動完成：1. 自動建立安心還原快照 → 2. 套用安全低風險優化 → 3. 清理安全暫存與快取 → 4. 即時記憶體加速並自動重新體檢（不強制重開機、不斷網、100% 遵守台灣白名單）",
                IsEnabled = !_isHostBusy
            };
            oneClickBtn.Click += (s, e) => _onOneClickSafeFix?.Invoke();
            _oneClickBtn = oneClickBtn;
            btnPanel.Children.Add(oneClickBtn);

            var rescanBtn = new Button
            {
                Content = "🔄 重新全方位體檢",
                Style = (Style)Application.Current.FindResource("PrimaryButtonStyle"),
                Margin = new Thickness(0, 0, 0, 8),
                IsEnabled = !_isHostBusy
            };
            rescanBtn.Click += (s, e) => _onRescan?.Invoke();
            _rescanBtn = rescanBtn;
            btnPanel.Children.Add(rescanBtn);

            var exportBtn = new Button
            {
                Content = "📄 匯出 HTML 健檢報告",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                IsEnabled = !_isHostBusy
            };
            exportBtn.Click += (s, e) => _onExportHtml?.Invoke();
            _exportBtn = exportBtn;
            btnPanel.Children.Add(exportBtn);

            Grid.SetColumn(btnPanel, 2);
            grid.Children.Add(btnPanel);

            return UiHelpers.CreateCard(grid, new Thickness(0, 0, 0, 16));
        }

        /// <summary>
        /// Builds a header row with optional navigation buttons on the right, followed by one row
        /// per deduction. The buttons are recorded in their fields for SetBusy and remain null when
        /// they are not drawn.
        /// </summary>
        private Border BuildDeductionsCard(HealthReport report)
        {
            var panel = new StackPanel();
            
            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var header = UiHelpers.CreateSectionHeader("扣分原因與保養建議");
            header.Margin = new Thickness(0);
            DockPanel.SetDock(header, Dock.Left);
            headerRow.Children.Add(header);

            var btnsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // The clean button appears only when TotalReclaimableBytes is positive.
            if (report.TotalReclaimableBytes > 0)
            {
                var goCleanBtn = new Button
                {
                    Content = "前往垃圾清理 →",
                    Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                    Margin = new Thickness(0, 0, 8, 0),
                    IsEnabled = !_isHostBusy
                };
                goCleanBtn.Click += (s, e) => _onNavigate?.Invoke("Cleaner");
                _goCleanBtn = goCleanBtn;
                btnsRow.Children.Add(goCleanBtn);
            }

            // The fix button appears only when ActionableOptimizationCount is positive, matching
            // the amber state of the second stat tile.
            if (report.ActionableOptimizationCount > 0)
            {
                var goFixBtn = new Button
                {
                    Content = "前往穩定與開機修復 →",
                    Style = (Style)Application.Current.FindResource("PrimaryButtonStyle"),
                    Padding = new Thickness(14, 8, 14, 8),
                    FontSize = 13,
                    IsEnabled = !_isHostBusy
                };
                goFixBtn.Click += (s, e) => _onNavigate?.Invoke("Optimizer");
                _goFixBtn = goFixBtn;
                btnsRow.Children.Add(goFixBtn);
            }

            DockPanel.SetDock(btnsRow, Dock.Right);
            headerRow.Children.Add(btnsRow);
            panel.Children.Add(headerRow);

            // Each row docks the points badge right and the category badge left before adding the
            // reason, so the reason fills the middle and wraps. Points get a leading minus, so
            // Points 5 reads "-5 分".
            for (int i = 0; i < report.Deductions.Count; i++)
            {
                var d = report.Deductions[i];
                var innerBorder = new Border
                {
                    Background = UiHelpers.BrushFromHex("#F8FAFC"),
                    BorderBrush = UiHelpers.CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 0, 6)
                };

                var innerRow = new DockPanel();
                var pointsBadge = UiHelpers.CreateBadge($"-{d.Points} 分", UiHelpers.AmberSoft, UiHelpers.Amber);
                DockPanel.SetDock(pointsBadge, Dock.Right);
                innerRow.Children.Add(pointsBadge);

                var catBadge = UiHelpers.CreateBadge(d.Category, UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue);
                DockPanel.SetDock(catBadge, Dock.Left);
                innerRow.Children.Add(catBadge);

                var reasonTb = new TextBlock
                {
                    Text = d.Reason,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13.5,
                    Foreground = UiHelpers.TextPrimary,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                innerRow.Children.Add(reasonTb);

                innerBorder.Child = innerRow;
                panel.Children.Add(innerBorder);
            }

            return UiHelpers.CreateCard(panel);
        }

        /// <summary>
        /// Draws five fixed layers, each in a box that turns amber when its layer warns. A null
        /// report, or any null sub-diagnosis, is replaced by a default instance so every layer
        /// still renders with its no-data badge. The header badge shows WarningLayerCount when it
        /// is positive and an all-normal badge otherwise.
        /// </summary>
        private Border BuildHiddenCulpritsCard(HiddenCulpritReport culprits)
        {
            if (culprits == null) culprits = new HiddenCulpritReport();

            var panel = new StackPanel();

            var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

            var badge = culprits.WarningLayerCount > 0
                ? UiHelpers.CreateBadge($"⚠️ 發現 {culprits.WarningLayerCount} 層需留意", UiHelpers.AmberSoft, UiHelpers.Amber)
                : UiHelpers.CreateBadge("✅ 五層皆正常", UiHelpers.GreenSoft, UiHelpers.Green);
            badge.Margin = new Thickness(8, 0, 0, 0);
            // The badge is docked right and added first; the header is added last so it fills the
            // rest of the row and wraps.
            DockPanel.SetDock(badge, Dock.Right);
            titleRow.Children.Add(badge);

            var header = UiHelpers.CreateSectionHeader("🕵️ 五層隱形效能元兇體檢（免費唯讀診斷）");
            header.Margin = new Thickness(0);
            header.TextWrapping = TextWrapping.Wrap;
            titleRow.Children.Add(header);

            panel.Children.Add(titleRow);

            var introTb = new TextBlock
            {
                Text = "100% 免費唯讀診斷，深入透視系統核心態負載、累積耗能行程、背景崩潰循環、記憶體真假壓力與桌面視窗管理員健康度；絕不結束任何程式或修改系統設定。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(introTb);

            // => 1st: cpu (核心態 vs 應用程式態 CPU 負載)
            var kernel = culprits.KernelLoad ?? new KernelLoadDiagnosis();
            var cpuStack = new StackPanel();

            var cpuTitleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Three-state badge in which IsWarning takes precedence, and HasSample then chooses
            // between normal and skipped. The metric line is shown only when a sample exists,
            // while the explanation and advice lines appear whenever their text is non-empty.
            cpuTitleRow.Children.Add(UiHelpers.CreateBadge(
                kernel.IsWarning ? "⚠️ 需留意" : (kernel.HasSample ? "✅ 正常" : "ℹ️ 略過"),
                kernel.IsWarning ? UiHelpers.AmberSoft : (kernel.HasSample ? UiHelpers.GreenSoft : UiHelpers.PrimaryBlueSoft),
                kernel.IsWarning ? UiHelpers.Amber : (kernel.HasSample ? UiHelpers.Green : UiHelpers.PrimaryBlue)));
            cpuTitleRow.Children.Add(CreateCulpritLayerTitle("第一層：核心態 vs 應用程式態 CPU 負載"));
            cpuStack.Children.Add(cpuTitleRow);

            if (kernel.HasSample)
            {
                cpuStack.Children.Add(CreateCulpritMetricLine(
                    $"總 CPU：{kernel.TotalCpuPercent:F1}%　｜　核心態 (Kernel)：{kernel.KernelCpuPercent:F1}%　｜　應用程式態 (User)：{kernel.UserCpuPercent:F1}%　｜　判讀：{kernel.StatusLabel}",
                    kernel.IsWarning ? UiHelpers.Amber : UiHelpers.TextPrimary));
            }
            if (!string.IsNullOrEmpty(kernel.PlainExplanation))
            {
                cpuStack.Children.Add(CreateCulpritBodyText(kernel.PlainExplanation));
            }
            if (!string.IsNullOrEmpty(kernel.AdviceText))
            {
                cpuStack.Children.Add(CreateCulpritAdviceText("💡 " + kernel.AdviceText, kernel.IsWarning ? UiHelpers.Amber : UiHelpers.PrimaryBlue));
            }

            panel.Children.Add(CreateCulpritLayerBox(cpuStack, kernel.IsWarning));

            // => 2nd: cpuburners (開機以來累積 CPU 耗能前 5 名行程)
            var burnersStack = new StackPanel();
            
            var burnersTitleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The badge count comes from NotableCpuBurnerCount, not from counting the rows drawn
            // below.
            bool hasNotableBurners = culprits.NotableCpuBurnerCount > 0;
            burnersTitleRow.Children.Add(UiHelpers.CreateBadge(
                hasNotableBurners ? $"⚠️ {culprits.NotableCpuBurnerCount} 項高累積耗能" : "✅ 正常", 
                hasNotableBurners ? UiHelpers.AmberSoft : UiHelpers.GreenSoft, 
                hasNotableBurners ? UiHelpers.Amber : UiHelpers.Green));
            burnersTitleRow.Children.Add(CreateCulpritLayerTitle("第二層：開機以來累積 CPU 耗能前 5 名行程"));
            burnersStack.Children.Add(burnersTitleRow);

            // A null or empty list produces a single explanatory line instead of rows.
            if (culprits.TopCpuBurners == null || culprits.TopCpuBurners.Count == 0)
            {
                burnersStack.Children.Add(CreateCulpritBodyText("目前無可讀取之使用者行程累積 CPU 耗時紀錄（或系統剛開機尚未累積）。"));
            }
            else
            {
                burnersStack.Children.Add(CreateCulpritBodyText("找出開機至今默默累積消耗最多處理器時間的背景行程（單一行程累積達 60 分鐘以上將標示留意）："));
                // Null entries are skipped, but the numbering uses the list index, so a skipped
                // slot leaves a gap in the #1..#n sequence.
                for (int i = 0; i < culprits.TopCpuBurners.Count; i++)
                {
                    var burner = culprits.TopCpuBurners[i];
                    if (burner == null) continue;

                    // IsNotableBurner switches the row to amber and adds an extra red badge after
                    // the CPU-time badge.
                    var rowBorder = new Border
                    {
                        Background = burner.IsNotableBurner ? UiHelpers.BrushFromHex("#FFFBEB") : UiHelpers.CardBg,
                        BorderBrush = burner.IsNotableBurner ? UiHelpers.Amber : UiHelpers.CardBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(10, 7, 10, 7),
                        Margin = new Thickness(0, 6, 0, 0)
                    };

                    var innerStack = new StackPanel();
                    
                    var headerRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
                    
                    var nameTb = new TextBlock
                    {
                        Text = $"#{(i + 1)} {burner.ProcessName} (PID {burner.Pid})",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Foreground = UiHelpers.TextPrimary,
                        Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    };
                    headerRow.Children.Add(nameTb);
                    
                    headerRow.Children.Add(UiHelpers.CreateBadge(
                        "⏱️ 累計 " + burner.FormattedCpuTime, 
                        burner.IsNotableBurner ? UiHelpers.AmberSoft : UiHelpers.PrimaryBlueSoft,
                        burner.IsNotableBurner ? UiHelpers.Amber : UiHelpers.PrimaryBlue));
                    
                    if (burner.IsNotableBurner)
                    {
                        headerRow.Children.Add(UiHelpers.CreateBadge(
                            "🔥 高累積耗能",
                            UiHelpers.RedSoft,
                            UiHelpers.Red));
                    }
                    
                    var memTb = new TextBlock
                    {
                        Text = $"記憶體 {burner.WorkingSetMB:F1} MB",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 12,
                        Foreground = UiHelpers.TextMuted,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    headerRow.Children.Add(memTb);
                    
                    innerStack.Children.Add(headerRow);

                    if (!string.IsNullOrEmpty(burner.CategoryHint))
                    {
                        var hintTb = new TextBlock
                        {
                            Text = burner.CategoryHint,
                            FontFamily = UiHelpers.MainFont,
                            FontSize = 12,
                            Foreground = UiHelpers.TextSecondary,
                            TextWrapping = TextWrapping.Wrap
                        };
                        innerStack.Children.Add(hintTb);
                    }

                    rowBorder.Child = innerStack;
                    burnersStack.Children.Add(rowBorder);
                }
            }

            panel.Children.Add(CreateCulpritLayerBox(burnersStack, hasNotableBurners));

            // => 3rd: crashloops (近 14 天背景隱形崩潰循環)
            var loopsStack = new StackPanel();
            
            var loopsTitleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // hasLoops drives both the badge and the layer box colour. The count in the badge is
            // the full list length, including any null entries, which are skipped when the rows
            // are drawn.
            bool hasLoops = culprits.CrashLoops != null && culprits.CrashLoops.Count > 0;
            loopsTitleRow.Children.Add(UiHelpers.CreateBadge(
                hasLoops ? $"⚠️ 發現 {culprits.CrashLoops.Count} 項崩潰循環" : "✅ 零崩潰循環", 
                hasLoops ? UiHelpers.AmberSoft : UiHelpers.GreenSoft, 
                hasLoops ? UiHelpers.Amber : UiHelpers.Green));
            loopsTitleRow.Children.Add(CreateCulpritLayerTitle("第三層：近 14 天背景隱形崩潰循環（Crash-Loop）"));
            loopsStack.Children.Add(loopsTitleRow);

            if (!hasLoops)
            {
                loopsStack.Children.Add(CreateCulpritBodyText("✅ 近 14 天未偵測到反覆當機重啟（≥ 5 次）的應用程式（Event 1000）或系統服務（Event 7031），背景運作相當安定。"));
            }
            else
            {
                for (int i = 0; i < culprits.CrashLoops.Count; i++)
                {
                    var loop = culprits.CrashLoops[i];
                    if (loop == null) continue;

                    // Rows flagged IsTaiwanCriticalComponent use indigo colours and get an extra
                    // badge, and the same flag colours their advice line.
                    var rowBorder = new Border
                    {
                        Background = loop.IsTaiwanCriticalComponent ? UiHelpers.IndigoSoft : UiHelpers.CardBg,
                        BorderBrush = loop.IsTaiwanCriticalComponent ? UiHelpers.IndigoBorder : UiHelpers.CardBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(11, 8, 11, 8),
                        Margin = new Thickness(0, 6, 0, 0)
                    };

                    var innerStack = new StackPanel();

                    var topRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                    // Only a SourceType of "Service" (case-insensitive) gets the service label;
                    // any other value, null included, is labelled as a program.
                    string badgeLabel = string.Equals(loop.SourceType, "Service", StringComparison.OrdinalIgnoreCase) 
                        ? $"服務 Event {loop.EventId}" 
                        : $"程式 Event {loop.EventId}";
                    topRow.Children.Add(UiHelpers.CreateBadge(badgeLabel, UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue));
                    topRow.Children.Add(UiHelpers.CreateBadge($"× {loop.CrashCount} 次", UiHelpers.RedSoft, UiHelpers.Red));
                    if (loop.IsTaiwanCriticalComponent)
                    {
                        topRow.Children.Add(UiHelpers.CreateBadge("🛡️ 台灣關鍵元件（絕不自動刪除）", UiHelpers.IndigoSoft, UiHelpers.Indigo));
                    }

                    // When ComponentLabel is present it is appended in full-width parentheses
                    // after TargetName.
                    var targetTb = new TextBlock
                    {
                        Text = string.IsNullOrEmpty(loop.ComponentLabel) ? loop.TargetName : $"{loop.TargetName}（{loop.ComponentLabel}）",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 13.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = UiHelpers.TextPrimary,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    };
                    topRow.Children.Add(targetTb);
                    innerStack.Children.Add(topRow);

                    if (!string.IsNullOrEmpty(loop.PlainExplanation))
                    {
                        innerStack.Children.Add(CreateCulpritBodyText(loop.PlainExplanation));
                    }

                    if (!string.IsNullOrEmpty(loop.SafeAdvice))
                    {
                        // The latest time appears only as a suffix of the advice line, so a loop
                        // without SafeAdvice shows no time at all.
                        string extra = !string.IsNullOrEmpty(loop.LatestTimeLocal) ? $"（最近發生：{loop.LatestTimeLocal}）" : string.Empty;
                        innerStack.Children.Add(CreateCulpritAdviceText("💡 " + loop.SafeAdvice + extra, loop.IsTaiwanCriticalComponent ? UiHelpers.Indigo : UiHelpers.PrimaryBlue));
                    }

                    rowBorder.Child = innerStack;
                    loopsStack.Children.Add(rowBorder);
                }
            }

            panel.Children.Add(CreateCulpritLayerBox(loopsStack, hasLoops));

            // => 4th: memory (記憶體真假壓力判讀)
            var memory = culprits.MemoryPressure ?? new MemoryPressureDiagnosis();
            var memStack = new StackPanel();

            var memTitleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Badge precedence: IsWarning first (red), then a State equal to CacheHeavy (blue, not
            // a warning), then HasData (green), and finally a blue no-data badge. Only IsWarning
            // makes the layer box amber; the cache-heavy state keeps the neutral box.
            bool isCacheHeavy = string.Equals(memory.State, "CacheHeavy", StringComparison.OrdinalIgnoreCase);
            string memBadgeLabel = memory.IsWarning ? "⚠️ 真正記憶體吃緊" : (isCacheHeavy ? "ℹ️ 快取偏高免緊張" : (memory.HasData ? "✅ 充裕健康" : "ℹ️ 未取得"));
            System.Windows.Media.SolidColorBrush memBadgeBg = memory.IsWarning 
                ? UiHelpers.RedSoft 
                : (isCacheHeavy ? UiHelpers.PrimaryBlueSoft : (memory.HasData ? UiHelpers.GreenSoft : UiHelpers.PrimaryBlueSoft));
            System.Windows.Media.SolidColorBrush memBadgeFg = memory.IsWarning 
                ? UiHelpers.Red 
                : (isCacheHeavy ? UiHelpers.PrimaryBlue : (memory.HasData ? UiHelpers.Green : UiHelpers.PrimaryBlue));

            memTitleRow.Children.Add(UiHelpers.CreateBadge(memBadgeLabel, memBadgeBg, memBadgeFg));
            memTitleRow.Children.Add(CreateCulpritLayerTitle("第四層：記憶體真假壓力判讀（實體佔用 vs 系統提交量 Commit）"));
            memStack.Children.Add(memTitleRow);

            if (memory.HasData)
            {
                memStack.Children.Add(CreateCulpritMetricLine(
                    $"實體記憶體：{memory.PhysicalUsedGb:F1} / {memory.PhysicalTotalGb:F1} GB ({memory.PhysicalUsedPercent:F1}%)　｜　系統提交量 (Commit)：{memory.CommitUsedGb:F1} / {memory.CommitTotalGb:F1} GB ({memory.CommitUsedPercent:F1}%)",
                    memory.IsWarning ? UiHelpers.Red : UiHelpers.TextPrimary));
            }
            if (!string.IsNullOrEmpty(memory.PlainExplanation))
            {
                memStack.Children.Add(CreateCulpritBodyText(memory.PlainExplanation));
            }
            if (!string.IsNullOrEmpty(memory.AdviceText))
            {
                memStack.Children.Add(CreateCulpritAdviceText("💡 " + memory.AdviceText, memory.IsWarning ? UiHelpers.Amber : UiHelpers.PrimaryBlue));
            }

            panel.Children.Add(CreateCulpritLayerBox(memStack, memory.IsWarning));

            // => 5th: dwm (桌面視窗管理員記憶體洩漏檢測)
            var dwm = culprits.DwmHealth ?? new DwmHealthDiagnosis();
            var dwmStack = new StackPanel();

            var dwmTitleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Follows the same three-state pattern as the kernel layer, keyed on IsWarning and
            // then Detected. The metric line appears only when Detected is true.
            dwmTitleRow.Children.Add(UiHelpers.CreateBadge(
                dwm.IsWarning ? "⚠️ 記憶體偏高" : (dwm.Detected ? "✅ 健康正常" : "ℹ️ 未偵測"), 
                dwm.IsWarning ? UiHelpers.AmberSoft : (dwm.Detected ? UiHelpers.GreenSoft : UiHelpers.PrimaryBlueSoft), 
                dwm.IsWarning ? UiHelpers.Amber : (dwm.Detected ? UiHelpers.Green : UiHelpers.PrimaryBlue)));
            dwmTitleRow.Children.Add(CreateCulpritLayerTitle("第五層：桌面視窗管理員（dwm.exe）記憶體洩漏檢測"));
            dwmStack.Children.Add(dwmTitleRow);

            if (dwm.Detected)
            {
                dwmStack.Children.Add(CreateCulpritMetricLine(
                    $"dwm.exe 記憶體佔用：{dwm.WorkingSetMB:F1} MB　｜　累計 CPU：{dwm.FormattedCpuTime}　｜　判讀：{dwm.StatusLabel}",
                    dwm.IsWarning ? UiHelpers.Amber : UiHelpers.TextPrimary));
            }
            if (!string.IsNullOrEmpty(dwm.PlainExplanation))
            {
                dwmStack.Children.Add(CreateCulpritBodyText(dwm.PlainExplanation));
            }
            if (!string.IsNullOrEmpty(dwm.AdviceText))
            {
                dwmStack.Children.Add(CreateCulpritAdviceText("💡 " + dwm.AdviceText, dwm.IsWarning ? UiHelpers.Amber : UiHelpers.PrimaryBlue));
            }

            // The last layer passes isLast so its box has no bottom margin inside the card.
            panel.Children.Add(CreateCulpritLayerBox(dwmStack, dwm.IsWarning, true));

            return UiHelpers.CreateCard(panel);
        }

        /// <summary>
        /// Two-argument overload for every layer except the last, which needs the trailing gap
        /// removed.
        /// </summary>
        private static Border CreateCulpritLayerBox(UIElement child, bool isWarning)
        {
            return CreateCulpritLayerBox(child, isWarning, false);
        }

        /// <summary>
        /// Shared frame for every culprit layer: amber fill and border when warning, neutral
        /// otherwise. Every box except the last gets a 10-unit gap below it.
        /// </summary>
        private static Border CreateCulpritLayerBox(UIElement child, bool isWarning, bool isLast)
        {
            return new Border
            {
                Background = isWarning ? UiHelpers.BrushFromHex("#FFFBEB") : UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = isWarning ? UiHelpers.Amber : UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = isLast ? new Thickness(0) : new Thickness(0, 0, 0, 10),
                Child = child
            };
        }

        /// <summary>
        /// Small TextBlock factories keep the five layers visually consistent: a bold title, a
        /// coloured metric line, secondary body text, and advice text with a small top gap. All of
        /// them wrap, so long diagnostic text never widens the card.
        /// </summary>
        private static TextBlock CreateCulpritLayerTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
        }

        private static TextBlock CreateCulpritMetricLine(string text, System.Windows.Media.SolidColorBrush fg)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg,
                Margin = new Thickness(0, 2, 0, 4),
                TextWrapping = TextWrapping.Wrap
            };
        }

        private static TextBlock CreateCulpritBodyText(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            };
        }

        private static TextBlock CreateCulpritAdviceText(string text, System.Windows.Media.SolidColorBrush fg)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = fg,
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Draws one box per event finding, or a single green all-clear line when the list is null
        /// or empty. Mitigated findings use the green palette and a history badge. Unmitigated
        /// findings are critical only when Severity is Critical (case-insensitive) and are warnings
        /// otherwise.
        /// </summary>
        private Border BuildEventFindingsCard(HealthReport report)
        {
            var panel = new StackPanel();
            var header = UiHelpers.CreateSectionHeader("近 14 天系統異常白話診斷");
            panel.Children.Add(header);

            if (report.EventFindings == null || report.EventFindings.Count == 0)
            {
                var okTb = new TextBlock
                {
                    Text = "✅ 近 14 天內未偵測到異常斷電、快速啟動衝突、顯示卡無回應或服務逾時事件，系統運作相當平穩！",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 14,
                    Foreground = UiHelpers.Green,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                panel.Children.Add(okTb);
            }
            else
            {
                for (int i = 0; i < report.EventFindings.Count; i++)
                {
                    var f = report.EventFindings[i];
                    if (f == null) continue;
                    // isCritical is false for mitigated findings even when their severity is
                    // Critical, so mitigation always wins the colour choice.
                    bool isCritical = !f.IsMitigated && string.Equals(f.Severity, "Critical", StringComparison.OrdinalIgnoreCase);
                    var findingBorder = new Border
                    {
                        Background = f.IsMitigated ? UiHelpers.BrushFromHex("#F0FDF4") : UiHelpers.BrushFromHex("#F8FAFC"),
                        BorderBrush = f.IsMitigated ? UiHelpers.BrushFromHex("#BBF7D0") : (isCritical ? UiHelpers.BrushFromHex("#FECACA") : UiHelpers.CardBorder),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(14),
                        Margin = new Thickness(0, 0, 0, 8)
                    };

                    var findingStack = new StackPanel();
                    var titleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                    if (f.IsMitigated)
                    {
                        titleRow.Children.Add(UiHelpers.CreateBadge($"歷史已緩解 × {f.Count} 次", UiHelpers.GreenSoft, UiHelpers.Green));
                    }
                    else
                    {
                        titleRow.Children.Add(UiHelpers.CreateBadge(
                            (isCritical ? "嚴重" : "警告") + " × " + f.Count + " 次",
                            isCritical ? UiHelpers.RedSoft : UiHelpers.AmberSoft,
                            isCritical ? UiHelpers.Red : UiHelpers.Amber));
                    }

                    var titleTb = new TextBlock
                    {
                        Text = f.FriendlyTitle,
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 14.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = UiHelpers.TextPrimary,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    titleRow.Children.Add(titleTb);
                    findingStack.Children.Add(titleRow);

                    var descTb = new TextBlock
                    {
                        Text = f.FriendlyDescription,
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 13,
                        Foreground = UiHelpers.TextSecondary,
                        TextWrapping = TextWrapping.Wrap
                    };
                    findingStack.Children.Add(descTb);

                    if (f.AffectedServices != null && f.AffectedServices.Count > 0)
                    {
                        // Affected services are joined into one line as name plus count, so two
                        // services become "A (3 次)、B (1 次)".
                        var svcParts = new System.Collections.Generic.List<string>();
                        for (int s = 0; s < f.AffectedServices.Count; s++)
                        {
                            svcParts.Add($"{f.AffectedServices[s].ServiceName} ({f.AffectedServices[s].Count} 次)");
                        }
                        var svcTb = new TextBlock
                        {
                            Text = "🔍 具體受影響服務：" + string.Join("、", svcParts.ToArray()),
                            FontFamily = UiHelpers.MainFont,
                            FontSize = 12.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = UiHelpers.TextPrimary,
                            Margin = new Thickness(0, 5, 0, 0),
                            TextWrapping = TextWrapping.Wrap
                        };
                        findingStack.Children.Add(svcTb);
                    }

                    // The extra tail text is added only for unmitigated findings whose Code is
                    // SCM_TIMEOUT.
                    string timeTail = !f.IsMitigated && string.Equals(f.Code, "SCM_TIMEOUT", StringComparison.OrdinalIgnoreCase)
                        ? " — 若剛已調整服務，過去 14 天舊紀錄將隨時間自動消除"
                        : string.Empty;
                    // Mitigated findings prefer MitigationNote and fall back to SuggestedAction
                    // when the note is empty. Unmitigated findings always show SuggestedAction
                    // followed by the tail. Both variants end with LatestTimeLocal.
                    var actionTb = new TextBlock
                    {
                        Text = f.IsMitigated
                            ? $"{(string.IsNullOrEmpty(f.MitigationNote) ? f.SuggestedAction : f.MitigationNote)}（最近紀錄：{f.LatestTimeLocal}）"
                            : $"💡 建議處理：{f.SuggestedAction}{timeTail}（最近發生：{f.LatestTimeLocal}）",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 12.5,
                        Foreground = f.IsMitigated ? UiHelpers.Green : UiHelpers.PrimaryBlue,
                        Margin = new Thickness(0, 6, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    };
                    findingStack.Children.Add(actionTb);

                    findingBorder.Child = findingStack;
                    panel.Children.Add(findingBorder);
                }
            }

            return UiHelpers.CreateCard(panel);
        }

        /// <summary>
        /// Renders the top memory processes as labelled bars, followed by an optional RAM slot box.
        /// RenderReport calls it only when at least one of those two halves has data.
        /// </summary>
        private Border BuildMemoryInsightsCard(HardwareInfo hw)
        {
            var panel = new StackPanel();
            var header = UiHelpers.CreateSectionHeader("🧠 記憶體耗用前 5 名與插槽透視（唯讀）");
            panel.Children.Add(header);

            var descTb = new TextBlock
            {
                Text = "顯示目前佔用記憶體最多的執行中程式與主機板實體記憶體插槽配置（純唯讀分析，絕不強制結束您的任何應用程式）。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 12.5,
                Foreground = UiHelpers.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(descTb);

            if (hw.TopMemoryProcesses != null && hw.TopMemoryProcesses.Count > 0)
            {
                // Percentages are relative to TotalMemoryMB, or to 4096 when that value is zero or
                // negative, so the division never uses zero.
                double totalMb = hw.TotalMemoryMB > 0 ? hw.TotalMemoryMB : 4096;
                for (int i = 0; i < hw.TopMemoryProcesses.Count; i++)
                {
                    var proc = hw.TopMemoryProcesses[i];
                    if (proc == null) continue;

                    // For example, 512 MB out of 16384 MB gives 3.125%, shown as 3.1%. The
                    // percentage is clamped to 0–100, and the bar width has a floor of 2 so tiny
                    // processes still show a sliver: a 1.2% process draws a width-2 bar but is
                    // still labelled 1.2%.
                    double pct = (proc.WorkingSetMB * 100.0) / totalMb;
                    if (pct < 0) pct = 0;
                    if (pct > 100) pct = 100;
                    double barWidth = pct < 2 ? 2 : pct;

                    var itemBorder = new Border
                    {
                        Background = UiHelpers.BrushFromHex("#F8FAFC"),
                        BorderBrush = UiHelpers.CardBorder,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12, 8, 12, 8),
                        Margin = new Thickness(0, 0, 0, 7)
                    };

                    var itemStack = new StackPanel();

                    var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
                    // From 1024 MB up the label switches to GB with the MB value in parentheses,
                    // so 2048 gives "2.00 GB (2048 MB)". Smaller values keep one decimal in MB.
                    string memLabel = proc.WorkingSetMB >= 1024 ? $"{(proc.WorkingSetMB / 1024.0):F2} GB ({proc.WorkingSetMB:F0} MB)" : $"{proc.WorkingSetMB:F1} MB";
                    // A process using 25% or more of total memory is drawn amber, in both its text
                    // and its bar.
                    var memPctTb = new TextBlock
                    {
                        Text = $"{memLabel}  ({pct:F1}%)",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Foreground = pct >= 25 ? UiHelpers.Amber : UiHelpers.PrimaryBlue,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    DockPanel.SetDock(memPctTb, Dock.Right);
                    headerRow.Children.Add(memPctTb);

                    var innerPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
                    var rankTb = new TextBlock
                    {
                        Text = $"#{(i + 1)} ",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 12.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = UiHelpers.TextMuted,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    innerPanel.Children.Add(rankTb);

                    var procNameTb = new TextBlock
                    {
                        Text = proc.ProcessName,
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 13.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = UiHelpers.TextPrimary,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    innerPanel.Children.Add(procNameTb);

                    // The instance count appears only when more than one process shares the name.
                    if (proc.InstanceCount > 1)
                    {
                        var instCountTb = new TextBlock
                        {
                            Text = $"  （共 {proc.InstanceCount} 個行程）",
                            FontFamily = UiHelpers.MainFont,
                            FontSize = 12,
                            Foreground = UiHelpers.TextMuted,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        innerPanel.Children.Add(instCountTb);
                    }

                    headerRow.Children.Add(innerPanel);
                    itemStack.Children.Add(headerRow);

                    // Progress bar
                    var barContainer = new Border
                    {
                        Height = 6,
                        CornerRadius = new CornerRadius(3),
                        Background = UiHelpers.BrushFromHex("#E2E8F0"),
                        ClipToBounds = true
                    };
                    var barGrid = new Grid();
                    // The bar is a two-column star grid whose weights add up to 100, so the fill
                    // column takes barWidth percent of the track. Math.Max keeps the remainder
                    // from going negative.
                    barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(barWidth, GridUnitType.Star) });
                    barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 100 - barWidth), GridUnitType.Star) });

                    var barFill = new Border
                    {
                        CornerRadius = new CornerRadius(3),
                        Background = pct >= 25 ? UiHelpers.Amber : UiHelpers.PrimaryBlue
                    };
                    Grid.SetColumn(barFill, 0);
                    barGrid.Children.Add(barFill);

                    barContainer.Child = barGrid;
                    itemStack.Children.Add(barContainer);

                    itemBorder.Child = itemStack;
                    panel.Children.Add(itemBorder);
                }
            }

            // Insert physical RAM slot analysis
            if (hw.RamSlots != null && hw.RamSlots.TotalSlots > 0)
            {
                // The two flags are mutually exclusive, since one needs empty slots and the other
                // needs none. Up to 8448 MB with a free slot selects the blue style; up to 4200 MB
                // with every slot filled selects amber. A TotalMemoryMB of zero sets neither flag
                // and keeps the neutral box.
                bool is8GbSingleStick = hw.TotalMemoryMB > 0 && hw.TotalMemoryMB <= 8448 && hw.RamSlots.EmptySlots > 0;
                bool isFullStick = hw.TotalMemoryMB > 0 && hw.TotalMemoryMB <= 4200 && hw.RamSlots.EmptySlots == 0;

                var slotBorder = new Border
                {
                    Background = isFullStick ? UiHelpers.AmberSoft : (is8GbSingleStick ? UiHelpers.PrimaryBlueSoft : UiHelpers.BrushFromHex("#F8FAFC")),
                    BorderBrush = isFullStick ? UiHelpers.Amber : (is8GbSingleStick ? UiHelpers.BrushFromHex("#BFDBFE") : UiHelpers.CardBorder),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 6, 0, 0)
                };

                var slotStack = new StackPanel();

                var slotHeader = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                var hwBadgeTb = new TextBlock
                {
                    Text = "🔌 實體記憶體插槽：" + hw.RamSlots.ModuleSummary,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = UiHelpers.TextPrimary,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                slotHeader.Children.Add(hwBadgeTb);

                // The badge reports the number of free slots when EmptySlots is positive, and the
                // full-slots state in amber otherwise.
                slotHeader.Children.Add(UiHelpers.CreateBadge(
                    hw.RamSlots.EmptySlots > 0 ? $"尚有 {hw.RamSlots.EmptySlots} 個空插槽" : "插槽已滿",
                    hw.RamSlots.EmptySlots > 0 ? UiHelpers.GreenSoft : UiHelpers.AmberSoft,
                    hw.RamSlots.EmptySlots > 0 ? UiHelpers.Green : UiHelpers.Amber));

                slotStack.Children.Add(slotHeader);

                if (!string.IsNullOrEmpty(hw.RamSlots.UpgradeHint))
                {
                    var hintTb = new TextBlock
                    {
                        Text = "💡 " + hw.RamSlots.UpgradeHint,
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 12.5,
                        Foreground = UiHelpers.TextSecondary,
                        TextWrapping = TextWrapping.Wrap
                    };
                    slotStack.Children.Add(hintTb);
                }

                slotBorder.Child = slotStack;
                panel.Children.Add(slotBorder);
            }

            return UiHelpers.CreateCard(panel);
        }

        /// <summary>
        /// Key/value table of hardware and settings. A missing Hardware section is replaced by an
        /// empty HardwareInfo, so every fixed row still renders with default values. The drive and
        /// battery rows are optional, while the fast-startup row is always present.
        /// </summary>
        private Border BuildHardwareCard(HealthReport report)
        {
            var hw = report.Hardware ?? new HardwareInfo();
            var panel = new StackPanel();
            var header = UiHelpers.CreateSectionHeader("電腦硬體與核心設定概況");
            panel.Children.Add(header);

            var kvGrid = new Grid();
            // Fixed 160-unit key column, with values in a star column that wraps.
            kvGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            kvGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            AddKvRow(kvGrid, "作業系統", $"{hw.OsCaption} ({hw.OsArchitecture})");
            
            // The core count is shown only when CpuCores is positive; otherwise only the logical
            // processor count appears.
            string cpuDetail = hw.CpuCores > 0 
                ? $"{hw.CpuName}（{hw.CpuCores} 核心 / {hw.CpuLogicalProcessors} 執行緒）"
                : $"{hw.CpuName}（{hw.CpuLogicalProcessors} 執行緒）";
            AddKvRow(kvGrid, "處理器 (CPU)", cpuDetail);

            // MB values are divided by 1024 to give GB, so 16384 MB shows as 16.0 GB.
            AddKvRow(kvGrid, "記憶體 (RAM)", $"共 {(hw.TotalMemoryMB / 1024.0):F1} GB ｜ 目前可用 {(hw.AvailableMemoryMB / 1024.0):F1} GB（已用 {hw.MemoryUsagePercent:F1}%）");
            
            // When no GPU names are present, a fixed not-detected label is shown.
            string gpuStr = hw.GpuNames != null && hw.GpuNames.Count > 0 ? string.Join(" / ", hw.GpuNames.ToArray()) : "未偵測";
            AddKvRow(kvGrid, "顯示卡 (GPU)", gpuStr);

            AddKvRow(kvGrid, "系統磁碟 (C:)", $"{(hw.SystemDriveIsSsd ? "SSD 固態硬碟" : "本機磁碟")} ｜ 剩餘 {hw.SystemDriveFreeGB:F1} GB（{hw.SystemDriveFreePercent:F1}%）");

            if (hw.Drives != null && hw.Drives.Count > 0)
            {
                var driveStrList = new System.Collections.Generic.List<string>();
                bool driveTempWarning = false;
                // Each drive becomes one entry in a newline-joined value, with an indented second
                // line when reliability text exists. Null drives are skipped.
                for (int i = 0; i < hw.Drives.Count; i++)
                {
                    var d = hw.Drives[i];
                    if (d == null) continue;
                    string hLabel = FormatDriveHealthLabel(d.HealthStatus);
                    // A blank or Unknown media type falls back to a generic disk label.
                    string dMedia = string.IsNullOrWhiteSpace(d.MediaType) || string.Equals(d.MediaType, "Unknown", StringComparison.OrdinalIgnoreCase) ? "磁碟" : d.MediaType;
                    string ds = $"{d.Name}（{dMedia}｜{hLabel}）";
                    // Capacity is appended only when TotalBytes is positive, so drives with
                    // unknown size show no free/total figures.
                    if (d.TotalBytes > 0)
                    {
                        ds += $" 可用 {UiHelpers.FormatBytes(d.FreeBytes)} / {UiHelpers.FormatBytes(d.TotalBytes)}";
                    }
                    // HardwareScanner.FormatDriveReliabilityText supplies the second line; an
                    // empty result adds nothing.
                    string reliability = PelviMex.Core.Scanners.HardwareScanner.FormatDriveReliabilityText(d);
                    if (!string.IsNullOrEmpty(reliability))
                    {
                        ds += "\n" + "   " + reliability;
                    }
                    // Temperatures from 60 to 120 °C inclusive raise the shared warning, while
                    // readings outside that range, zero included, do not. One hot drive is enough,
                    // and the warning line is added once after all drives have been listed.
                    if (d.TemperatureC >= 60 && d.TemperatureC <= 120)
                    {
                        driveTempWarning = true;
                    }
                    driveStrList.Add(ds);
                }
                // The row is added only when at least one non-null drive produced text.
                if (driveStrList.Count > 0)
                {
                    if (driveTempWarning)
                    {
                        driveStrList.Add("⚠️ 提醒：部分磁碟目前溫度達 60°C 以上，建議檢查主機散熱風扇或保持通風。");
                    }
                    AddKvRow(kvGrid, "磁碟健康與 SMART", string.Join("\n", driveStrList.ToArray()));
                }
            }

            // The battery row appears only when a battery is reported; advice, when present, goes
            // on a new line.
            if (hw.Battery != null && hw.Battery.HasBattery)
            {
                string batteryStr = hw.Battery.SummaryText;
                if (!string.IsNullOrEmpty(hw.Battery.AdviceText))
                {
                    batteryStr += "\n💡 " + hw.Battery.AdviceText;
                }
                AddKvRow(kvGrid, "🔋 筆電電池健康度", batteryStr);
            }

            // HiberbootEnabled 1 shows as enabled and 0 as disabled; null or any other value falls
            // through to the not-set label.
            string hiberBootStr = hw.HiberbootEnabled.HasValue && (hw.HiberbootEnabled.Value == 1)
                ? "已開啟（HiberbootEnabled = 1）"
                : (hw.HiberbootEnabled.HasValue && (hw.HiberbootEnabled.Value == 0) ? "已關閉（HiberbootEnabled = 0）" : "未設定");
            AddKvRow(kvGrid, "快速啟動狀態", hiberBootStr);

            panel.Children.Add(kvGrid);

            return UiHelpers.CreateCard(panel);
        }

        /// <summary>
        /// Case-insensitive mapping of the three known statuses. Null or any other string maps to
        /// the unknown label.
        /// </summary>
        private static string FormatDriveHealthLabel(string healthStatus)
        {
            if (string.Equals(healthStatus, "Healthy", StringComparison.OrdinalIgnoreCase)) return "健康良好";
            if (string.Equals(healthStatus, "Warning", StringComparison.OrdinalIgnoreCase)) return "警告";
            if (string.Equals(healthStatus, "Unhealthy", StringComparison.OrdinalIgnoreCase)) return "異常";
            return "未知";
        }

        /// <summary>
        /// Appends one Auto-height row and places the key and value in it. r is the row count
        /// before adding, which equals the new row's zero-based index: the first call uses row 0
        /// and the third uses row 2. Values wrap in the star column, so multi-line texts make the
        /// row taller.
        /// </summary>
        private static void AddKvRow(Grid grid, string key, string value)
        {
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var keyTb = new TextBlock
            {
                Text = key,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = UiHelpers.TextMuted,
                Margin = new Thickness(0, 5, 12, 5)
            };
            Grid.SetRow(keyTb, r);
            Grid.SetColumn(keyTb, 0);
            grid.Children.Add(keyTb);

            var valTb = new TextBlock
            {
                Text = value,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                Foreground = UiHelpers.TextPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 5)
            };
            Grid.SetRow(valTb, r);
            Grid.SetColumn(valTb, 1);
            grid.Children.Add(valTb);
        }
    }
}
