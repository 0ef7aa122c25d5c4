/*
 * Builds the "安心還原" page in code: a header card with the refresh button, a feedback banner
 * (hidden until the host shows it), a card for creating a Windows system restore point with its
 * PRO badge, and one row per backup snapshot with its time, summary, id, record count and baseline
 * mark. A row's restore button asks for confirmation here and then hands that snapshot to the host,
 * which does the restore. The host reloads the list through RenderSnapshots, and locks the buttons
 * through SetBusy and SetRestorePointBusy.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PelviMex.Models;

namespace PelviMex.UI.Views
{
    /// <summary>
    /// 安心還原頁面：Windows 系統還原點（PRO）與 JSON 還原快照一鍵回復。
    /// </summary>
    public class RestoreView : UserControl
    {
        private const string RestorePointLabel = "🛡️ 建立 Windows 系統還原點";

        /// <summary>
        /// Host callbacks; any may be null, and then the matching button click does nothing.
        /// </summary>
        private readonly Action<BackupSnapshot>? _restoreSnapshot;
        private readonly Action? _refreshSnapshots;
        private readonly Action? _createRestorePoint;

        private readonly ScrollViewer _scrollViewer;
        private readonly StackPanel _listPanel;
        private readonly Border _feedbackBanner;
        private readonly Border _proBadge;
        private readonly Button _refreshBtn;
        private readonly Button _restorePointBtn;
        /// <summary>
        /// Restore buttons of the rows on screen, kept so SetBusy can reach them; cleared on every
        /// RenderSnapshots.
        /// </summary>
        private readonly List<Button> _restoreButtons = new();
        /// <summary>
        /// The restore-point button needs both flags clear; the host sets the window-wide busy flag
        /// around its own one.
        /// </summary>
        private bool _isBusy = false;
        private bool _isRestorePointBusy = false;

        public RestoreView(Action<BackupSnapshot> restoreSnapshot, Action refreshSnapshots, Action createRestorePoint)
        {
            _restoreSnapshot = restoreSnapshot;
            _refreshSnapshots = refreshSnapshots;
            _createRestorePoint = createRestorePoint;

            _scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 56) };

            // ====================== 標頭 ======================
            var header = new DockPanel();
            _refreshBtn = new Button
            {
                Content = "🔄 重新整理清單",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center
            };
            _refreshBtn.Click += (_, _) => _refreshSnapshots?.Invoke();
            DockPanel.SetDock(_refreshBtn, Dock.Right);
            header.Children.Add(_refreshBtn);

            var titleBox = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            titleBox.Children.Add(new TextBlock
            {
                Text = "⏪ 安心還原中心",
                FontFamily = UiHelpers.MainFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary
            });
            titleBox.Children.Add(new TextBlock
            {
                Text = "每次套用修復前都會自動建立還原快照，並永久保留初始基準點；可隨時將登錄設定、背景服務與開機捷徑無損回復。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            header.Children.Add(titleBox);
            panel.Children.Add(UiHelpers.CreateCard(header, new Thickness(0, 0, 0, 14)));

            // ====================== 執行結果橫幅（預設隱藏） ======================
            _feedbackBanner = UiHelpers.CreateFeedbackBanner();
            panel.Children.Add(_feedbackBanner);

            // ====================== Windows 系統還原點（PRO） ======================
            var rpDock = new DockPanel();
            _restorePointBtn = new Button
            {
                Content = RestorePointLabel,
                Style = (Style)Application.Current.FindResource("PrimaryButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 190,
                Margin = new Thickness(16, 0, 0, 0)
            };
            // Left enabled in the free version: the host's licence gate offers activation.
            _restorePointBtn.Click += (_, _) => _createRestorePoint?.Invoke();
            DockPanel.SetDock(_restorePointBtn, Dock.Right);
            rpDock.Children.Add(_restorePointBtn);

            var rpContent = new StackPanel();
            var rpTitleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
            rpTitleRow.Children.Add(new TextBlock
            {
                Text = "Windows 原生系統還原點（雙重還原安全網）",
                FontFamily = UiHelpers.MainFont,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            _proBadge = UiHelpers.CreateBadge("PRO 專業版", UiHelpers.AmberSoft, UiHelpers.Amber);
            rpTitleRow.Children.Add(_proBadge);
            rpContent.Children.Add(rpTitleRow);
            rpContent.Children.Add(new TextBlock
            {
                Text = "呼叫 Windows 官方系統保護介面建立還原點，日後可從 Windows「系統還原」或 WinRE 修復選單回復整台電腦的系統設定（需系統管理員權限）。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            });
            rpDock.Children.Add(rpContent);
            panel.Children.Add(UiHelpers.CreateCard(rpDock, new Thickness(0, 0, 0, 14)));

            // ====================== 還原快照清單 ======================
            var listStack = new StackPanel();
            listStack.Children.Add(UiHelpers.CreateSectionHeader("📦 PC Sentinel 電腦哨兵還原快照"));
            _listPanel = new StackPanel();
            listStack.Children.Add(_listPanel);
            panel.Children.Add(UiHelpers.CreateCard(listStack));

            _scrollViewer.Content = panel;
            Content = _scrollViewer;

            RenderSnapshots(null);
        }

        /// <summary>
        /// Replaces every row with one per non-null snapshot, in the order given (the host's list is
        /// newest first). Rows built while busy start with their button disabled.
        /// </summary>
        public void RenderSnapshots(List<BackupSnapshot> snapshots)
        {
            _restoreButtons.Clear();
            _listPanel.Children.Clear();

            if (snapshots != null)
            {
                foreach (var snap in snapshots)
                {
                    if (snap != null) _listPanel.Children.Add(BuildSnapshotRow(snap));
                }
            }

            if (_listPanel.Children.Count == 0)
            {
                _listPanel.Children.Add(new TextBlock
                {
                    Text = "目前尚無任何還原快照。執行「穩定與開機修復」或「一鍵安全全套修復」時，系統會先自動建立還原快照。",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 13,
                    Foreground = UiHelpers.TextMuted,
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }

        /// <summary>
        /// Details on the left, the restore button on the right. The button keeps the snapshot
        /// object it was built with, FilePath included, and passes that same object to the host.
        /// </summary>
        private Border BuildSnapshotRow(BackupSnapshot snap)
        {
            int recordCount = snap.Records?.Count ?? 0;
            var border = new Border
            {
                Background = UiHelpers.BrushFromHex("#F8FAFC"),
                BorderBrush = snap.IsBaseline ? UiHelpers.IndigoBorder : UiHelpers.CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var titleRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 3) };
            titleRow.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(snap.CreatedAtLocal) ? "（未記錄時間）" : snap.CreatedAtLocal,
                FontFamily = UiHelpers.MainFont,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            if (snap.IsBaseline)
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("📌 初始基準點（永久保留）", UiHelpers.IndigoSoft, UiHelpers.Indigo));
            }
            titleRow.Children.Add(UiHelpers.CreateBadge($"{recordCount} 筆備份項目", UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue));
            left.Children.Add(titleRow);

            left.Children.Add(new TextBlock
            {
                Text = snap.Summary,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Foreground = UiHelpers.TextSecondary,
                TextWrapping = TextWrapping.Wrap
            });
            left.Children.Add(new TextBlock
            {
                Text = "快照編號：" + snap.SnapshotId,
                FontFamily = UiHelpers.MainFont,
                FontSize = 11.5,
                Foreground = UiHelpers.TextMuted,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var restoreBtn = new Button
            {
                Content = "⏪ 還原此快照",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                IsEnabled = !_isBusy
            };
            restoreBtn.Click += (_, _) => OnRestoreClick(snap, recordCount);
            _restoreButtons.Add(restoreBtn);
            Grid.SetColumn(restoreBtn, 1);
            grid.Children.Add(restoreBtn);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// One Warning confirmation; only Yes passes the snapshot to the host.
        /// </summary>
        private void OnRestoreClick(BackupSnapshot snap, int recordCount)
        {
            string baselineNote = snap.IsBaseline ? "\n\n此為初始基準點：將回復到第一次套用修復之前的原始狀態。" : string.Empty;
            MessageBoxResult result = MessageBox.Show(
                $"即將還原 {snap.CreatedAtLocal} 建立的快照「{snap.Summary}」（{recordCount} 筆備份項目）。\n\n還原會將登錄設定、背景服務與開機捷徑回復為當時的狀態，含系統級項目時會請求系統管理員授權，部分設定需重新開機後才會完全生效。{baselineNote}\n\n是否立即還原？",
                "確認還原快照",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _restoreSnapshot?.Invoke(snap);
            }
        }

        /// <summary>
        /// Only the restore-point badge changes; snapshot restore is free and has no mark.
        /// </summary>
        public void UpdateLicenseState(bool isPro)
        {
            UiHelpers.SetProBadgeState(_proBadge, isPro);
        }

        /// <summary>
        /// Disables refresh, every restore button and the restore-point button while busy.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _isBusy = busy;
            _refreshBtn.IsEnabled = !busy;
            foreach (var btn in _restoreButtons) btn.IsEnabled = !busy;
            _restorePointBtn.IsEnabled = !_isBusy && !_isRestorePointBusy;
        }

        /// <summary>
        /// Shows a running label on the restore-point button while a restore point is being made,
        /// and puts the normal label back afterwards.
        /// </summary>
        public void SetRestorePointBusy(bool busy)
        {
            _isRestorePointBusy = busy;
            _restorePointBtn.Content = busy ? "⏳ 正在建立系統還原點..." : RestorePointLabel;
            _restorePointBtn.IsEnabled = !_isBusy && !_isRestorePointBusy;
        }

        /// <summary>
        /// Shows the host's message, green on success and amber otherwise, and scrolls it into view.
        /// </summary>
        public void ShowFeedback(string message, bool isSuccess)
        {
            UiHelpers.ShowFeedbackBanner(_feedbackBanner, message, isSuccess);
            _scrollViewer.ScrollToTop();
        }
    }
}
