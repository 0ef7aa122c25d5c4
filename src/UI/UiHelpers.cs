/*
 * Builds the tool's WPF visuals in code rather than markup. A palette of frozen brushes and one
 * shared font feed small factory methods for cards, badges, section headers and stat tiles. The
 * two list builders combine those factories into one titled card per data set. Each builder skips
 * entries it cannot show and lays out every other item as a two-column row: details on the left,
 * size and a button on the right. The buttons keep the item's path from when the row was built and
 * call the path-checking Explorer launchers, which throw on bad or missing paths so the click
 * handlers can turn failures into message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelviMex.Models;
using PelviMex.Core.Safety;

namespace PelviMex.UI
{
    /// <summary>
    /// Stateless apart from the static readonly brushes and font, which every caller shares, so
    /// they must never be modified after initialisation.
    /// </summary>
    public static class UiHelpers
    {
        /// <summary>
        /// Every text element built here sets this family explicitly instead of inheriting it, so
        /// changing it here restyles all generated text.
        /// </summary>
        public static readonly FontFamily MainFont = new FontFamily("Microsoft JhengHei UI");

        /// <summary>
        /// The brushes are created once when the class initialises and frozen by BrushFromHex, so
        /// the same instances can be assigned to any number of elements.
        /// </summary>
        public static readonly SolidColorBrush SidebarBg     = BrushFromHex("#0F172A");
        public static readonly SolidColorBrush CanvasBg      = BrushFromHex("#F1F5F9");
        public static readonly SolidColorBrush CardBg        = BrushFromHex("#FFFFFF");
        public static readonly SolidColorBrush CardBorder    = BrushFromHex("#E2E8F0");
        public static readonly SolidColorBrush PrimaryBlue   = BrushFromHex("#2563EB");
        public static readonly SolidColorBrush PrimaryBlueSoft = BrushFromHex("#DBEAFE");
        public static readonly SolidColorBrush Green         = BrushFromHex("#16A34A");
        public static readonly SolidColorBrush GreenSoft     = BrushFromHex("#DCFCE7");
        public static readonly SolidColorBrush Amber         = BrushFromHex("#D97706");
        public static readonly SolidColorBrush AmberSoft     = BrushFromHex("#FEF3C7");
        public static readonly SolidColorBrush Red           = BrushFromHex("#DC2626");
        public static readonly SolidColorBrush RedSoft       = BrushFromHex("#FEE2E2");
        public static readonly SolidColorBrush Indigo        = BrushFromHex("#4F46E5");
        public static readonly SolidColorBrush IndigoSoft    = BrushFromHex("#EEF2FF");
        public static readonly SolidColorBrush IndigoBorder  = BrushFromHex("#C7D2FE");
        public static readonly SolidColorBrush TextPrimary   = BrushFromHex("#0F172A");
        public static readonly SolidColorBrush TextSecondary = BrushFromHex("#475569");
        public static readonly SolidColorBrush TextMuted     = BrushFromHex("#64748B");

        /// <summary>
        /// Parses a colour string such as "#RRGGBB" into a brush and freezes it. A malformed string
        /// makes the converter throw rather than return a default.
        /// </summary>
        public static SolidColorBrush BrushFromHex(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            // A frozen brush is read-only and can be shared across elements and threads; any later
            // attempt to change its colour throws.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A null margin gives only a 16-unit bottom gap, which spaces cards stacked vertically.
        /// Passing a Thickness replaces that gap entirely.
        /// </summary>
        public static Border CreateCard(UIElement child, Thickness? margin = null)
        {
            return new Border
            {
                Background = CardBg,
                BorderBrush = CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20),
                Margin = margin ?? new Thickness(0, 0, 0, 16),
                Child = child
            };
        }

        /// <summary>
        /// The right margin of 8 separates consecutive badges when several sit in one WrapPanel.
        /// The font size is fixed at 12 regardless of the surrounding text.
        /// </summary>
        public static Border CreateBadge(string text, SolidColorBrush bg, SolidColorBrush fg)
        {
            var border = new Border
            {
                Background = bg,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            border.Child = new TextBlock
            {
                Text = text,
                FontFamily = MainFont,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = fg
            };

            return border;
        }

        /// <summary>
        /// Turns a PRO badge made by CreateBadge green ("✓ 已解鎖") for a paid licence and amber
        /// ("PRO 專業版") otherwise. If the badge's child is not a TextBlock, only its background
        /// changes.
        /// </summary>
        public static void SetProBadgeState(Border badge, bool isPro)
        {
            badge.Background = isPro ? GreenSoft : AmberSoft;
            if (badge.Child is TextBlock tb)
            {
                tb.Text = isPro ? "✓ 已解鎖" : "PRO 專業版";
                tb.Foreground = isPro ? Green : Amber;
            }
        }

        /// <summary>
        /// A result banner, collapsed until ShowFeedbackBanner fills and shows it.
        /// </summary>
        public static Border CreateFeedbackBanner()
        {
            return new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    FontFamily = MainFont,
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                }
            };
        }

        /// <summary>
        /// Shows a banner made by CreateFeedbackBanner with the message, green on success and amber
        /// otherwise.
        /// </summary>
        public static void ShowFeedbackBanner(Border banner, string message, bool isSuccess)
        {
            var text = (TextBlock)banner.Child;
            text.Text = message ?? string.Empty;
            text.Foreground = isSuccess ? Green : BrushFromHex("#92400E");
            banner.Background = isSuccess ? GreenSoft : AmberSoft;
            banner.BorderBrush = isSuccess ? Green : Amber;
            banner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The 12-unit bottom margin spaces the header from the first content element below it.
        /// </summary>
        public static TextBlock CreateSectionHeader(string title)
        {
            return new TextBlock
            {
                Text = title,
                FontFamily = MainFont,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = TextPrimary,
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        /// <summary>
        /// Stacks a muted label, a large accent-coloured value and a wrapping sub-text. The value
        /// is trimmed with an ellipsis instead of wrapping, so the tooltip is the only way to read
        /// a long value in full.
        /// </summary>
        public static Border CreateStatTile(string label, string value, string subText, SolidColorBrush accentBrush)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = MainFont,
                FontSize = 12.5,
                Foreground = TextMuted
            });
            panel.Children.Add(new TextBlock
            {
                Text = value,
                ToolTip = value,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = MainFont,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = accentBrush,
                Margin = new Thickness(0, 6, 0, 4)
            });
            panel.Children.Add(new TextBlock
            {
                Text = subText,
                ToolTip = subText,
                FontFamily = MainFont,
                FontSize = 12,
                Foreground = TextSecondary,
                TextWrapping = TextWrapping.Wrap
            });
            // An even margin of 6 lets tiles sit side by side in a grid with equal gutters, unlike
            // the bottom-only default of CreateCard.
            var card = CreateCard(panel, new Thickness(6));
            // Overrides the 20-unit padding that CreateCard sets, so tiles are tighter than normal
            // cards.
            card.Padding = new Thickness(16);
            return card;
        }

        /// <summary>
        /// Uses binary steps of 1024 and picks the first unit below 1024. For example, 1536 bytes
        /// gives kb = 1.5 and "1.5 KB", and 5,368,709,120 bytes passes through 5120 MB to "5.00
        /// GB". Values under 1024, including negative ones, return as whole bytes.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024L) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return string.Format("{0:F1} KB", kb);
            double mb = kb / 1024.0;
            if (mb < 1024) return string.Format("{0:F1} MB", mb);
            double gb = mb / 1024.0;
            // Gigabytes are the top unit, so any larger size is still shown in GB, with two
            // decimals rather than one.
            return string.Format("{0:F2} GB", gb);
        }

        /// <summary>
        /// Prefers an absolute path under the Windows folder. The process is started without the
        /// shell, so a full path avoids depending on the executable search order.
        /// </summary>
        private static string GetExplorerExePath()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows))
            {
                string exe = System.IO.Path.Combine(windows, "explorer.exe");
                if (File.Exists(exe)) return exe;
            }
            // If the Windows folder is unknown or lacks the file, the bare name is left to the
            // system's executable search.
            return "explorer.exe";
        }

        /// <summary>
        /// Throws InvalidOperationException for blank or rejected paths and
        /// DirectoryNotFoundException when the normalised folder is absent. Callers rely on these
        /// two types to pick their message.
        /// </summary>
        public static void OpenFolderInExplorer(string dir)
        {
            // The raw input is checked before normalisation, so a path in the rejected form never
            // reaches NormalizeFullPath.
            if (string.IsNullOrWhiteSpace(dir) || SafePathGuard.IsExtendedOrUncPath(dir))
                throw new InvalidOperationException("無效的資料夾路徑。");

            // Existence is tested on the normalised form, and that same string is passed to
            // Explorer, so the checked path and the opened path match.
            string normalized = SafePathGuard.NormalizeFullPath(dir);
            if (string.IsNullOrEmpty(normalized) || !Directory.Exists(normalized))
                throw new DirectoryNotFoundException("找不到資料夾：" + dir);

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = GetExplorerExePath();
            // Quoting keeps paths with spaces as a single argument.
            startInfo.Arguments = "\"" + normalized + "\"";
            startInfo.UseShellExecute = false;
            // Disposing releases only this process handle; Explorer keeps running. Process.Start
            // may return null here, which the using statement tolerates.
            using (Process p = Process.Start(startInfo)) { }
        }

        /// <summary>
        /// Same validation pattern as OpenFolderInExplorer, except a missing file raises
        /// FileNotFoundException, which the locate button's handler catches separately.
        /// </summary>
        public static void OpenFileLocationInExplorer(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || SafePathGuard.IsExtendedOrUncPath(filePath))
                throw new InvalidOperationException("無效的檔案路徑。");

            // Normalisation happens before the comma check and the /select argument, so both work
            // on the full path.
            string normalized = SafePathGuard.NormalizeFullPath(filePath);
            if (string.IsNullOrEmpty(normalized) || !File.Exists(normalized))
                throw new FileNotFoundException("找不到該檔案（可能已被移動或移除）：" + filePath);

            // Windows Explorer treats "," as a range separator in /select. If the file name contains a
            // comma, the known Explorer limitation means /select may bail out or select the wrong file.
            // In that case we fall back to opening the containing folder directly (no range semantics).
            if (normalized.IndexOf(',') >= 0)
            {
                // The fallback calls OpenFolderInExplorer, which validates the parent again. If no
                // usable parent exists, control falls through to the /select launch below.
                string parent = Path.GetDirectoryName(normalized);
                if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                {
                    OpenFolderInExplorer(parent);
                    return;
                }
            }

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = GetExplorerExePath();
            // The switch and the quoted path must stay in one argument string with the comma and
            // no space between them.
            startInfo.Arguments = "/select,\"" + normalized + "\"";
            startInfo.UseShellExecute = false;
            using (Process p = Process.Start(startInfo)) { }
        }

        /// <summary>
        /// Produces a card even for a null or empty list, so callers can always add the result to a
        /// layout.
        /// </summary>
        public static Border BuildStorageHotspotsCard(IList<StorageHotspotItem> hotspots)
        {
            var stack = new StackPanel();
            stack.Children.Add(CreateSectionHeader("💾 C 槽空間熱點分析（唯讀檢視）"));

            var descText = new TextBlock
            {
                Text = "協助快速找出佔用 C 槽容量的主要位置（系統保留檔與個人資料夾僅供檢視，本軟體絕不自動刪除您的任何個人檔案）。",
                FontFamily = MainFont,
                FontSize = 12.5,
                Foreground = TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            stack.Children.Add(descText);

            // The null and empty cases return early with a neutral message, separate from the
            // all-filtered case handled after the loop.
            if (hotspots == null || hotspots.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "目前未偵測到可顯示的 C 槽空間熱點項目。",
                    FontFamily = MainFont,
                    FontSize = 13,
                    Foreground = TextSecondary
                };
                stack.Children.Add(emptyText);
                return CreateCard(stack);
            }

            // Counts only rows actually drawn, so a list whose entries are all filtered out still
            // gets a message instead of a bare header.
            int renderedCount = 0;
            for (int i = 0; i < hotspots.Count; i++)
            {
                var item = hotspots[i];
                // Entries that are null, flagged as not existing, or of zero or negative size are
                // skipped. For example, with sizes {0, 2048} only the second row is drawn and
                // renderedCount ends at 1.
                if (item == null || !item.Exists || item.SizeBytes <= 0L) continue;
                renderedCount++;

                // The row background is parsed and frozen afresh for every row rather than taken
                // from the palette.
                var itemBorder = new Border
                {
                    Background = BrushFromHex("#F8FAFC"),
                    BorderBrush = CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var innerGrid = new Grid();
                // The star column takes the remaining width so path and guidance text wrap, while
                // the auto column sizes to the size text and button.
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var contentStack = new StackPanel();

                // Title + Category badge row
                var titleWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                var labelText = new TextBlock
                {
                    Text = item.Label,
                    FontFamily = MainFont,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = TextPrimary,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                titleWrap.Children.Add(labelText);

                // Blue is the default badge colour for any category other than the two matched
                // below, including a null category.
                SolidColorBrush badgeBg = PrimaryBlueSoft;
                SolidColorBrush badgeFg = PrimaryBlue;
                // Categories are matched case-insensitively; "cleanable" and "CLEANABLE" both give
                // the green badge.
                if (string.Equals(item.Category, "Cleanable", StringComparison.OrdinalIgnoreCase))
                {
                    badgeBg = GreenSoft;
                    badgeFg = Green;
                }
                else if (string.Equals(item.Category, "SystemFile", StringComparison.OrdinalIgnoreCase))
                {
                    badgeBg = AmberSoft;
                    badgeFg = Amber;
                }
                var badgeBorder = CreateBadge(item.BadgeText, badgeBg, badgeFg);
                titleWrap.Children.Add(badgeBorder);
                contentStack.Children.Add(titleWrap);

                // Path
                contentStack.Children.Add(new TextBlock
                {
                    Text = item.Path,
                    FontFamily = MainFont,
                    FontSize = 11.5,
                    Foreground = TextMuted,
                    TextWrapping = TextWrapping.Wrap
                });

                // Guidance
                contentStack.Children.Add(new TextBlock
                {
                    Text = item.GuidanceText,
                    FontFamily = MainFont,
                    FontSize = 12.5,
                    Foreground = TextSecondary,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 12, 0)
                });

                Grid.SetColumn(contentStack, 0);
                innerGrid.Children.Add(contentStack);

                // Size + Action column
                var rightStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

                // Amber marks sizes of at least 1,073,741,824 bytes (1024³, exactly 1.00 GB as
                // FormatBytes shows it). When IsTruncated is set, a suffix is appended to the
                // formatted size.
                var sizeText = new TextBlock
                {
                    Text = FormatBytes(item.SizeBytes) + (item.IsTruncated ? " 以上" : string.Empty),
                    FontFamily = MainFont,
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = item.SizeBytes >= 1073741824L ? Amber : PrimaryBlue,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                rightStack.Children.Add(sizeText);

                // Rows only get a button when the item allows it; the size column is shown either
                // way.
                if (item.CanOpenFolder)
                {
                    // The path string is copied when the row is built, so the handler opens the
                    // value shown in the row even if item.Path later changes.
                    string folderToOpen = item.Path;
                    // FindResource throws if "SecondaryButtonStyle" is not defined in application
                    // resources, so this builder needs a running Application that defines that
                    // style.
                    var openBtn = new Button
                    {
                        Content = "📂 開啟資料夾",
                        Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                        Padding = new Thickness(10, 5, 10, 5),
                        FontSize = 12,
                        Margin = new Thickness(0, 6, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    // Each handler catches its own failures, so an Explorer launch error is shown
                    // in a message box instead of escaping into the WPF event loop.
                    openBtn.Click += (s, e) =>
                    {
                        try
                        {
                            OpenFolderInExplorer(folderToOpen);
                        }
                        catch (DirectoryNotFoundException)
                        {
                            // Only DirectoryNotFoundException gets the informational message.
                            // Invalid paths and process-start errors fall to the warning branch,
                            // which shows the exception text.
                            MessageBox.Show("找不到資料夾：" + folderToOpen, "PC Sentinel 電腦哨兵", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("無法開啟資料夾：" + ex.Message, "PC Sentinel 電腦哨兵", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    };
                    rightStack.Children.Add(openBtn);
                }

                Grid.SetColumn(rightStack, 1);
                innerGrid.Children.Add(rightStack);

                itemBorder.Child = innerGrid;
                stack.Children.Add(itemBorder);
            }

            // Reached only when the list was non-empty but every entry failed the filter above.
            if (renderedCount == 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "目前 C 槽各常見熱點皆無明顯空間佔用，狀態相當清爽！",
                    FontFamily = MainFont,
                    FontSize = 13,
                    Foreground = Green
                });
            }

            return CreateCard(stack);
        }

        /// <summary>
        /// Unlike the hotspot card, this one has no filter beyond null entries: every non-null item
        /// gets a row and a locate button, whatever its size.
        /// </summary>
        public static Border BuildLargeFilesCard(IList<LargeFileItem> largeFiles)
        {
            var stack = new StackPanel();
            stack.Children.Add(CreateSectionHeader("🔎 個人資料夾前 8 大大型檔案（> 50 MB，唯讀定位）"));

            var descText = new TextBlock
            {
                Text = "僅供檢視定位，本軟體絕不自動刪除您的個人檔案。如需整理磁碟空間，請點擊「定位檔案」於檔案總管自行確認後處理。",
                FontFamily = MainFont,
                FontSize = 12.5,
                Foreground = TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            stack.Children.Add(descText);

            // Null or empty input shows a message in the success colour, since having no large
            // files counts as a good result.
            if (largeFiles == null || largeFiles.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "目前個人下載、桌面與影片資料夾中未發現超過 50 MB 的大型檔案。",
                    FontFamily = MainFont,
                    FontSize = 13,
                    Foreground = Green
                };
                stack.Children.Add(emptyText);
                return CreateCard(stack);
            }

            // The rank shown on each row is i + 1, based on list position, so a null entry leaves
            // a gap in the numbering.
            for (int i = 0; i < largeFiles.Count; i++)
            {
                var item = largeFiles[i];
                // Null entries are skipped without drawing anything or changing the numbering of
                // later rows.
                if (item == null) continue;

                var itemBorder = new Border
                {
                    Background = BrushFromHex("#F8FAFC"),
                    BorderBrush = CardBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var innerGrid = new Grid();
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var contentStack = new StackPanel();

                // Title + Folder badge row
                var titleWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };

                // Prefix counting number badge for clarity
                var countBadgeText = new TextBlock
                {
                    Text = string.Format("#{0} ", i + 1),
                    FontFamily = MainFont,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = TextMuted,
                    VerticalAlignment = VerticalAlignment.Center
                };
                titleWrap.Children.Add(countBadgeText);

                var fileNameText = new TextBlock
                {
                    Text = item.FileName,
                    FontFamily = MainFont,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = TextPrimary,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                titleWrap.Children.Add(fileNameText);

                // The folder badge is omitted when FolderLabel is null or empty, leaving just the
                // rank and file name in the title row.
                if (!string.IsNullOrEmpty(item.FolderLabel))
                {
                    titleWrap.Children.Add(CreateBadge(item.FolderLabel, PrimaryBlueSoft, PrimaryBlue));
                }
                contentStack.Children.Add(titleWrap);

                // Full path
                contentStack.Children.Add(new TextBlock
                {
                    Text = item.FullPath,
                    FontFamily = MainFont,
                    FontSize = 11.5,
                    Foreground = TextMuted,
                    TextWrapping = TextWrapping.Wrap
                });

                // Last modified
                if (!string.IsNullOrEmpty(item.LastModifiedLocal))
                {
                    // Drawn only when a timestamp string was supplied; it is shown exactly as
                    // given, with no parsing or reformatting.
                    contentStack.Children.Add(new TextBlock
                    {
                        Text = "最後修改時間：" + item.LastModifiedLocal,
                        FontFamily = MainFont,
                        FontSize = 11.5,
                        Foreground = TextSecondary,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }

                Grid.SetColumn(contentStack, 0);
                innerGrid.Children.Add(contentStack);

                // Size + Locate column
                var rightStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

                // Amber marks files of at least 524,288,000 bytes, which is 500 × 1024 × 1024,
                // shown as "500.0 MB" by FormatBytes. This threshold is lower than the hotspot
                // card's.
                var sizeText = new TextBlock
                {
                    Text = FormatBytes(item.SizeBytes),
                    FontFamily = MainFont,
                    FontSize = 15.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = item.SizeBytes >= 524288000L ? Amber : PrimaryBlue,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                rightStack.Children.Add(sizeText);

                // Copied per row so each button's handler keeps the path of its own file.
                string filePath = item.FullPath;
                var locateBtn = new Button
                {
                    Content = "📂 定位檔案",
                    Style = (Style)Application.Current.FindResource("SecondaryButtonStyle"),
                    Padding = new Thickness(10, 5, 10, 5),
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // A comma in the name makes OpenFileLocationInExplorer fall back to opening the
                // folder. If that fallback's folder check fails, the resulting
                // DirectoryNotFoundException lands in the general warning branch, not the
                // file-not-found message.
                locateBtn.Click += (s, e) =>
                {
                    try
                    {
                        OpenFileLocationInExplorer(filePath);
                    }
                    catch (FileNotFoundException)
                    {
                        MessageBox.Show("找不到該檔案（可能已被移動或移除）：" + filePath, "PC Sentinel 電腦哨兵", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("無法定位檔案：" + ex.Message, "PC Sentinel 電腦哨兵", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                };
                rightStack.Children.Add(locateBtn);

                Grid.SetColumn(rightStack, 1);
                innerGrid.Children.Add(rightStack);

                itemBorder.Child = innerGrid;
                stack.Children.Add(itemBorder);
            }

            // Every non-null item becomes a row, so the card always has at least the header and
            // description even if all entries were null.
            return CreateCard(stack);
        }
    }
}
