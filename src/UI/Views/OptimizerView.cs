/*
 * Builds the "穩定與開機修復" page in code: a header card with the rescan and apply buttons, a
 * disk-health warning and a feedback banner (both hidden until the host shows them), then one card
 * per OptimizationItem of the latest scan with a tick box, its plain explanation, impact and badges
 * for risk, category, admin rights and protection. The host pushes each scan in through Render,
 * which resets every tick to DefaultSelected. Protected items can never be ticked. The view applies
 * nothing itself: the apply button hands the ticked items to the host, which checks the licence
 * and asks for confirmation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PelviMex.Models;

namespace PelviMex.UI.Views
{
    /// <summary>
    /// 穩定與開機修復頁面：白話說明每一項修復，台灣白名單保護項目一律不可勾選。
    /// </summary>
    public class OptimizerView : UserControl
    {
        /// <summary>
        /// Host callbacks; either may be null, and then the matching button click does nothing.
        /// </summary>
        private readonly Action<List<OptimizationItem>>? _executeOptimizations;
        private readonly Action? _rescan;

        private readonly ScrollViewer _scrollViewer;
        private readonly StackPanel _listPanel;
        private readonly TextBlock _summaryText;
        private readonly Border _proBadge;
        private readonly Border _diskWarningBanner;
        private readonly TextBlock _diskWarningText;
        private readonly Border _feedbackBanner;
        private readonly Button _rescanBtn;
        private readonly Button _applyBtn;

        /// <summary>
        /// Items of the latest report; the tick boxes write IsSelected straight into them, and the
        /// apply button hands on these same objects.
        /// </summary>
        private List<OptimizationItem> _items = new();
        /// <summary>
        /// Tick boxes of the cards on screen, each tagged with its item so SetBusy can leave the
        /// protected ones disabled.
        /// </summary>
        private readonly List<CheckBox> _checkBoxes = new();
        private bool _isBusy = false;
        private bool _hasScanned = false;

        public OptimizerView(Action<List<OptimizationItem>> executeOptimizations, Action rescan)
        {
            _executeOptimizations = executeOptimizations;
            _rescan = rescan;

            _scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0)
            };
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 56) };

            // ====================== 標頭 ======================
            var header = new DockPanel();
            var titleBox = new StackPanel();
            var titleRow = new WrapPanel();
            titleRow.Children.Add(new TextBlock
            {
                Text = "🛠️ 穩定與開機修復",
                FontFamily = UiHelpers.MainFont,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Restyled by UpdateLicenseState; applying fixes is a paid feature that the host gates.
            _proBadge = UiHelpers.CreateBadge("PRO 專業版", UiHelpers.AmberSoft, UiHelpers.Amber);
            titleRow.Children.Add(_proBadge);
            titleBox.Children.Add(titleRow);

            _summaryText = new TextBlock
            {
                Text = "白話解釋每一項修復；執行前自動建立還原備份，台灣安心白名單項目一律鎖定保護、不可勾選。",
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 6, 16, 0),
                TextWrapping = TextWrapping.Wrap
            };
            titleBox.Children.Add(_summaryText);

            var rightBtns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _rescanBtn = new Button
            {
                Content = "🔄 重新掃描",
                Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                Margin = new Thickness(0, 0, 10, 0)
            };
            _rescanBtn.Click += (_, _) => _rescan?.Invoke();
            rightBtns.Children.Add(_rescanBtn);

            _applyBtn = new Button
            {
                Content = "🛠️ 套用勾選修復",
                Style = (Style)Application.Current.FindResource("PrimaryButtonStyle"),
                IsEnabled = false
            };
            _applyBtn.Click += OnApplyClick;
            rightBtns.Children.Add(_applyBtn);

            // Buttons first so they keep the right edge; the title stack, added last, fills the rest.
            DockPanel.SetDock(rightBtns, Dock.Right);
            header.Children.Add(rightBtns);
            header.Children.Add(titleBox);
            panel.Children.Add(UiHelpers.CreateCard(header, new Thickness(0, 0, 0, 14)));

            // ====================== 磁碟健康警訊橫幅（預設隱藏） ======================
            _diskWarningText = new TextBlock
            {
                FontFamily = UiHelpers.MainFont,
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.Red,
                TextWrapping = TextWrapping.Wrap
            };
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
            panel.Children.Add(_diskWarningBanner);

            // ====================== 執行結果橫幅（預設隱藏） ======================
            _feedbackBanner = UiHelpers.CreateFeedbackBanner();
            panel.Children.Add(_feedbackBanner);

            _listPanel = new StackPanel();
            panel.Children.Add(_listPanel);

            _scrollViewer.Content = panel;
            Content = _scrollViewer;

            RebuildList();
        }

        /// <summary>
        /// Takes the report's items and resets every tick to DefaultSelected, protected items to
        /// unticked, so ticks from an earlier scan are discarded. The feedback banner is left as it
        /// is, because the host rescans right after applying and its result must stay visible.
        /// </summary>
        public void Render(HealthReport report)
        {
            _hasScanned = true;
            _items = report?.OptimizationItems ?? new List<OptimizationItem>();
            foreach (var item in _items)
            {
                if (item != null) item.IsSelected = !item.IsProtected && item.DefaultSelected;
            }
            RebuildList();
        }

        /// <summary>
        /// Redraws the item cards from _items; before the first Render it shows the empty state.
        /// </summary>
        private void RebuildList()
        {
            _checkBoxes.Clear();
            _listPanel.Children.Clear();

            if (!_hasScanned || _items.Count == 0)
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock
                {
                    Text = _hasScanned ? "✓ 目前沒有待修復的穩定性或開機項目。" : "🔍 尚未執行穩定性與開機項目掃描",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = _hasScanned ? UiHelpers.Green : UiHelpers.TextPrimary
                });
                if (!_hasScanned)
                {
                    card.Children.Add(new TextBlock
                    {
                        Text = "請點擊右上角「🔄 重新掃描」或回到「總覽體檢」開始全方位電腦體檢，系統將列出可安全修復的開機、服務與穩定性項目。",
                        FontFamily = UiHelpers.MainFont,
                        FontSize = 13.5,
                        Foreground = UiHelpers.TextSecondary,
                        Margin = new Thickness(0, 6, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    });
                }
                _listPanel.Children.Add(UiHelpers.CreateCard(card, new Thickness(0, 0, 0, 12)));
                UpdateSummary();
                return;
            }

            foreach (var item in _items)
            {
                if (item != null) _listPanel.Children.Add(BuildItemCard(item));
            }
            UpdateSummary();
        }

        /// <summary>
        /// One card: tick box on the left, then title and badges, explanation, impact and, for a
        /// protected item, its reason. Protected cards are tinted indigo and their box is disabled.
        /// </summary>
        private Border BuildItemCard(OptimizationItem item)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cb = new CheckBox
            {
                IsChecked = item.IsSelected,
                IsEnabled = !_isBusy && !item.IsProtected,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 14, 0),
                Tag = item
            };
            if (item.IsProtected) cb.ToolTip = "台灣安心白名單保護項目，不可勾選";
            // Attached after IsChecked is set, so building the card fires neither handler.
            cb.Checked += (_, _) => { item.IsSelected = true; UpdateSummary(); };
            cb.Unchecked += (_, _) => { item.IsSelected = false; UpdateSummary(); };
            _checkBoxes.Add(cb);
            Grid.SetColumn(cb, 0);
            grid.Children.Add(cb);

            var textStack = new StackPanel();
            var titleRow = new WrapPanel();
            titleRow.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontFamily = UiHelpers.MainFont,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = UiHelpers.TextPrimary,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            // Protection outranks the risk level, as in the HTML report.
            if (item.IsProtected)
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("🛡️ 台灣白名單保護中", UiHelpers.IndigoSoft, UiHelpers.Indigo));
            }
            else if (string.Equals(item.RiskLevel, "Medium", StringComparison.OrdinalIgnoreCase))
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("中風險｜進階可選", UiHelpers.AmberSoft, UiHelpers.Amber));
            }
            else if (string.Equals(item.RiskLevel, "Low", StringComparison.OrdinalIgnoreCase))
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("低風險", UiHelpers.GreenSoft, UiHelpers.Green));
            }
            else if (string.Equals(item.RiskLevel, "Safe", StringComparison.OrdinalIgnoreCase))
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("可安全優化", UiHelpers.GreenSoft, UiHelpers.Green));
            }
            else if (!string.IsNullOrWhiteSpace(item.RiskLevel))
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("風險：" + item.RiskLevel, UiHelpers.RedSoft, UiHelpers.Red));
            }

            if (!string.IsNullOrWhiteSpace(item.Category) && !item.IsProtected)
            {
                titleRow.Children.Add(UiHelpers.CreateBadge(GetCategoryLabel(item.Category), UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue));
            }
            if (item.RequiresAdmin)
            {
                titleRow.Children.Add(UiHelpers.CreateBadge("需管理員權限", UiHelpers.PrimaryBlueSoft, UiHelpers.PrimaryBlue));
            }
            textStack.Children.Add(titleRow);

            textStack.Children.Add(new TextBlock
            {
                Text = item.PlainExplanation,
                FontFamily = UiHelpers.MainFont,
                FontSize = 13,
                Foreground = UiHelpers.TextSecondary,
                Margin = new Thickness(0, 4, 0, 2),
                TextWrapping = TextWrapping.Wrap
            });

            if (!string.IsNullOrWhiteSpace(item.ImpactSummary))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = "影響說明：" + item.ImpactSummary,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 12.5,
                    Foreground = UiHelpers.TextPrimary,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            if (item.IsProtected && !string.IsNullOrWhiteSpace(item.ProtectedReason))
            {
                textStack.Children.Add(new TextBlock
                {
                    Text = "🛡️ 台灣白名單保護：" + item.ProtectedReason,
                    FontFamily = UiHelpers.MainFont,
                    FontSize = 12,
                    Foreground = UiHelpers.Indigo,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            var card = UiHelpers.CreateCard(grid, new Thickness(0, 0, 0, 10));
            card.Padding = new Thickness(16, 14, 18, 14);
            if (item.IsProtected)
            {
                card.Background = UiHelpers.IndigoSoft;
                card.BorderBrush = UiHelpers.IndigoBorder;
            }
            return card;
        }

        /// <summary>
        /// The rule engine names some categories in English; those get a Chinese label, any other
        /// category is shown as given.
        /// </summary>
        private static string GetCategoryLabel(string category)
        {
            switch (category.ToLowerInvariant())
            {
                case "startup": return "開機項目";
                case "stability": return "系統穩定";
                case "memory": return "記憶體";
                case "display": return "顯示與顯卡";
                case "service": return "背景服務";
                default: return category;
            }
        }

        /// <summary>
        /// Counts the ticked items and enables the apply button only after a scan, while not busy
        /// and with at least one tick.
        /// </summary>
        private void UpdateSummary()
        {
            if (!_hasScanned)
            {
                _applyBtn.IsEnabled = false;
                return;
            }

            int selectedCount = 0;
            int protectedCount = 0;
            foreach (var item in _items)
            {
                if (item == null) continue;
                if (item.IsProtected) protectedCount++;
                else if (item.IsSelected) selectedCount++;
            }
            _summaryText.Text = $"已勾選 {selectedCount} 項修復（共 {_items.Count} 項，其中 {protectedCount} 項為台灣白名單保護）；執行前將自動建立還原備份。";
            _applyBtn.IsEnabled = !_isBusy && selectedCount > 0;
        }

        /// <summary>
        /// Hands the ticked, unprotected items in display order to the host; the host confirms and
        /// checks the licence.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            var selected = new List<OptimizationItem>();
            foreach (var item in _items)
            {
                if (item != null && item.IsSelected && !item.IsProtected) selected.Add(item);
            }
            if (selected.Count > 0)
            {
                _executeOptimizations?.Invoke(selected);
            }
        }

        /// <summary>
        /// True shows the red disk banner with details, or a default phrase when details is blank;
        /// false collapses it.
        /// </summary>
        public void SetDiskHealthWarning(bool isUnhealthy, string details)
        {
            if (isUnhealthy)
            {
                _diskWarningText.Text = $"⚠\uFE0F 硬碟健康警訊（{(string.IsNullOrWhiteSpace(details) ? "磁碟狀態異常" : details)}）：偵測到您的實體硬碟／SSD 處於異常或警告狀態！套用系統修復前，強烈建議先備份重要個人資料至外接硬碟或雲端，避免磁碟損壞擴大。";
                _diskWarningBanner.Visibility = Visibility.Visible;
            }
            else
            {
                _diskWarningBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only the header badge changes: the apply button stays usable in the free version, and
        /// the host's licence gate offers activation when it is clicked.
        /// </summary>
        public void UpdateLicenseState(bool isPro)
        {
            UiHelpers.SetProBadgeState(_proBadge, isPro);
        }

        /// <summary>
        /// Disables rescan and every tick box while busy; protected boxes stay disabled afterwards.
        /// The apply button follows UpdateSummary.
        /// </summary>
        public void SetBusy(bool busy)
        {
            _isBusy = busy;
            _rescanBtn.IsEnabled = !busy;
            foreach (var cb in _checkBoxes)
            {
                cb.IsEnabled = !busy && !(cb.Tag is OptimizationItem item && item.IsProtected);
            }
            UpdateSummary();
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
