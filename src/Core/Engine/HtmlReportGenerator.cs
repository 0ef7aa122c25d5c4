/*
 * Turns a HealthReport into one self-contained HTML page with inline CSS, and can write that page
 * to disk. GenerateHtml walks the report top to bottom in a fixed section order and appends markup
 * to a single StringBuilder. Each section checks its own collection or sub-object for null and
 * then either skips itself, prints an empty-state message, or uses a fresh default object. Text
 * taken from the report or the branding passes through Enc before it is inserted, while numbers
 * are appended directly. Every WriteHtmlFile overload leads to the one that makes sure the folder
 * exists, calls GenerateHtml and writes UTF-8 without a byte order mark; FormatBytes is shared by
 * the size columns and is also public.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using PelviMex.Core.Licensing;
using PelviMex.Models;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// 將 <see cref="HealthReport"/> 轉為可獨立開啟的繁體中文 HTML（內嵌 CSS）。
    /// 所有外部字串經 <see cref="Enc"/> 編碼。
    /// </summary>
    public static class HtmlReportGenerator
    {
        /// <summary>
        /// Convenience overload that adds no shop footer. The cast makes it explicit that the null
        /// argument goes to the branding overload.
        /// </summary>
        public static string GenerateHtml(HealthReport report)
        {
            return GenerateHtml(report, (ShopBrandingConfig)null);
        }

        /// <summary>
        /// Builds the whole document as one string in this order: head and CSS, header with score,
        /// deductions, hardware table, memory top list and slots, the five diagnostic layers, event
        /// findings, cleanable space, storage hotspots, large files, installed apps, repair
        /// suggestions, the optional shop footer, then the closing note. Optional sections leave no
        /// trace when skipped. Cards whose heading is written unconditionally always appear, even
        /// when their list is empty.
        /// </summary>
        public static string GenerateHtml(HealthReport report, ShopBrandingConfig branding)
        {
            // A null report becomes an empty instance so the member accesses below cannot throw on
            // the report itself. The per-section null checks then decide what an empty report
            // shows.
            if (report == null) { report = new HealthReport(); }

            // Green is the default for any Grade other than "Yellow" or "Red", including null or
            // an unexpected value. The comparison ignores case, so "red" also selects the red
            // pair. The colors must be chosen before the style block, because the score box CSS
            // rule further down is built from them.
            string gradeColor = "#16A34A";
            string gradeBg = "#DCFCE7";
            if (string.Equals(report.Grade, "Yellow", StringComparison.OrdinalIgnoreCase))
            {
                gradeColor = "#D97706";
                gradeBg = "#FEF3C7";
            }
            else if (string.Equals(report.Grade, "Red", StringComparison.OrdinalIgnoreCase))
            {
                gradeColor = "#DC2626";
                gradeBg = "#FEE2E2";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"zh-Hant-TW\">");
            sb.AppendLine("<head>");
            // This charset declaration matches the encoding WriteHtmlFile uses when it saves the
            // page, which is UTF-8.
            sb.AppendLine("<meta charset=\"utf-8\" />");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />");
            sb.AppendLine("<title>PC Sentinel 電腦哨兵 — 系統健康診斷報告</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body{margin:0;padding:24px;background:#F1F5F9;color:#0F172A;font-family:'Microsoft JhengHei UI','Microsoft JhengHei',sans-serif;line-height:1.6;}");
            sb.AppendLine(".container{max-width:960px;margin:0 auto;}");
            sb.AppendLine(".header{background:linear-gradient(135deg,#0F294A 0%,#0F172A 100%);color:#FFFFFF;border-radius:16px;padding:26px 30px;display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;gap:16px;border-bottom:3px solid #13B0A5;}");
            sb.AppendLine(".brand-row{display:flex;align-items:center;gap:14px;}");
            sb.AppendLine(".brand-badge{background:#FFFFFF;border-radius:12px;padding:6px;width:52px;height:52px;display:flex;align-items:center;justify-content:center;flex-shrink:0;box-shadow:0 2px 8px rgba(0,0,0,0.22);}");
            sb.AppendLine(".brand-badge img{width:40px;height:40px;object-fit:contain;display:block;}");
            sb.AppendLine(".brand{font-size:23px;font-weight:800;letter-spacing:0.3px;}");
            sb.AppendLine(".meta{font-size:13px;color:#CBD5E1;margin-top:4px;}");
            // This is the only CSS rule built from runtime values. It colors the header score
            // panel to match the grade chosen above.
            sb.AppendLine(".score-box{background:" + gradeBg + ";color:" + gradeColor + ";border-radius:14px;padding:14px 24px;text-align:center;min-width:130px;}");
            sb.AppendLine(".score-num{font-size:38px;font-weight:800;line-height:1.1;}");
            sb.AppendLine(".score-label{font-size:14px;font-weight:700;margin-top:2px;}");
            sb.AppendLine(".card{background:#FFFFFF;border:1px solid #E2E8F0;border-radius:14px;padding:22px 26px;margin-top:20px;box-shadow:0 1px 3px rgba(15,23,42,0.05);}");
            sb.AppendLine("h2{margin:0 0 14px 0;font-size:18px;color:#0F294A;border-left:4px solid #13B0A5;padding-left:10px;}");
            sb.AppendLine("table{width:100%;border-collapse:collapse;font-size:14px;}");
            sb.AppendLine("th,td{padding:10px 12px;border-bottom:1px solid #E2E8F0;text-align:left;vertical-align:top;}");
            sb.AppendLine("td{overflow-wrap:anywhere;word-break:break-word;}");
            sb.AppendLine("th{background:#F8FAFC;color:#475569;font-weight:600;width:24%;}");
            sb.AppendLine(".badge{display:inline-block;padding:2px 10px;border-radius:999px;font-size:12px;font-weight:700;}");
            sb.AppendLine(".b-red{background:#FEE2E2;color:#DC2626;}");
            sb.AppendLine(".b-amber{background:#FEF3C7;color:#D97706;}");
            sb.AppendLine(".b-green{background:#DCFCE7;color:#16A34A;}");
            sb.AppendLine(".b-blue{background:#DBEAFE;color:#1D4ED8;}");
            sb.AppendLine(".b-indigo{background:#E0E7FF;color:#4F46E5;}");
            sb.AppendLine(".item-box{border:1px solid #E2E8F0;border-radius:10px;padding:14px 16px;margin-bottom:10px;background:#F8FAFC;}");
            sb.AppendLine(".item-protected{border-color:#C7D2FE;background:#EEF2FF;}");
            sb.AppendLine(".item-mitigated{border-color:#BBF7D0;background:#F0FDF4;}");
            sb.AppendLine(".item-title{font-weight:700;font-size:15px;margin-bottom:4px;}");
            sb.AppendLine(".item-desc{font-size:13px;color:#475569;overflow-wrap:anywhere;word-break:break-word;}");
            sb.AppendLine(".shop-footer{background:#FFFFFF;border:1px solid #CBD5E1;border-top:4px solid #2563EB;border-radius:12px;padding:16px 22px;margin-top:20px;}");
            sb.AppendLine(".shop-name{font-size:16px;font-weight:700;color:#0F172A;}");
            sb.AppendLine(".shop-meta{font-size:13px;color:#334155;margin-top:4px;}");
            sb.AppendLine(".footer{text-align:center;color:#64748B;font-size:12px;margin-top:24px;}");
            // Print rules force background colors onto paper, drop shadows, and stop item boxes
            // and table rows from splitting across pages.
            sb.AppendLine("@media print{body{background:#FFF;padding:0;}*{-webkit-print-color-adjust:exact !important;print-color-adjust:exact !important;}.header{border:1px solid #0F294A;}.card{box-shadow:none;}.item-box,tr{break-inside:avoid;}}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");

            // The logo arrives as a data URI, so the page needs no external files. When it is null
            // or empty, the badge div is omitted and the title stands alone. The URI is placed
            // into the src attribute exactly as returned, without Enc.
            var logoUri = PelviMex.UI.BrandAssets.GetLogoDataUri();
            sb.AppendLine("<div class=\"header\">");
            sb.AppendLine("<div class=\"brand-row\">");
            if (!string.IsNullOrEmpty(logoUri))
            {
                sb.AppendLine("<div class=\"brand-badge\"><img src=\"" + logoUri + "\" alt=\"PC Sentinel 電腦哨兵\" /></div>");
            }
            sb.AppendLine("<div>");
            sb.AppendLine("<div class=\"brand\">PC Sentinel 電腦哨兵 — 系統健康診斷報告</div>");
            // Hardware may still be null at this point. The null-conditional then yields null, and
            // Enc turns that into an empty string rather than throwing.
            sb.AppendLine("<div class=\"meta\">電腦名稱：" + Enc(report.Hardware?.MachineName) + " ｜ 健檢時間：" + Enc(report.ScanTimeLocal) + " ｜ 版本：" + Enc(report.AppVersion) + "</div>");
            sb.AppendLine("<div class=\"meta\" style=\"margin-top:8px;color:#F8FAFC;font-size:14px;\">" + Enc(report.HeadlineSummary) + "</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("<div class=\"score-box\">");
            // Score is numeric and is appended without encoding. Only text fields go through Enc.
            sb.AppendLine("<div class=\"score-num\">" + report.Score + "</div>");
            sb.AppendLine("<div class=\"score-label\">" + Enc(report.GradeLabel) + "</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</div>");

            // 扣分明細
            sb.AppendLine("<div class=\"card\">");
            sb.AppendLine("<h2>健康評分明細</h2>");
            // A null list and an empty list both show the green no-deduction message. Otherwise
            // each non-null entry becomes one row, with Points shown after a minus sign, so a
            // deduction of 5 reads "-5 分".
            if (report.Deductions == null || report.Deductions.Count == 0)
            {
                sb.AppendLine("<p style=\"color:#16A34A;font-weight:600;\">✓ 沒有扣分項目，系統各項指標均表現優良。</p>");
            }
            else
            {
                sb.AppendLine("<table><thead><tr><th>檢查面向</th><th>說明</th><th style=\"width:12%;\">扣分</th></tr></thead><tbody>");
                for (int i = 0; i < report.Deductions.Count; i++)
                {
                    ScoreDeduction d = report.Deductions[i];
                    if (d == null) { continue; }
                    sb.AppendLine("<tr><td>" + Enc(d.Category) + "</td><td>" + Enc(d.Reason) + "</td><td><span class=\"badge b-amber\">-" + d.Points + " 分</span></td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
            sb.AppendLine("</div>");

            // 硬體摘要
            HardwareInfo hw = report.Hardware ?? new HardwareInfo();
            // hw is the report's HardwareInfo, or a fresh instance when the report has none.
            // Because of that, the spec rows below always render, showing whatever the default
            // instance holds.
            sb.AppendLine("<div class=\"card\">");
            sb.AppendLine("<h2>硬體與系統規格總覽</h2>");
            sb.AppendLine("<table><tbody>");
            sb.AppendLine("<tr><th>作業系統</th><td>" + Enc(hw.OsCaption) + " (" + Enc(hw.OsArchitecture) + " / " + Enc(hw.OsVersion) + ")</td></tr>");
            // When the core count is zero or negative, only the thread count is shown. The CPU
            // name is encoded here, so cpuName is already HTML and is appended below without a
            // second Enc.
            string cpuName = hw.CpuCores <= 0
                ? Enc(hw.CpuName) + "（" + hw.CpuLogicalProcessors + " 執行緒）"
                : Enc(hw.CpuName) + "（" + hw.CpuCores + " 核心 / " + hw.CpuLogicalProcessors + " 執行緒）";
            sb.AppendLine("<tr><th>處理器 (CPU)</th><td>" + cpuName + "</td></tr>");
            // Memory arrives in MB and is divided by 1024.0 to give GB with one decimal. For
            // example, TotalMemoryMB 16384 gives "16.0 GB" and AvailableMemoryMB 6144 gives "6.0
            // GB".
            sb.AppendLine("<tr><th>記憶體 (RAM)</th><td>總計 " + string.Format("{0:F1} GB", hw.TotalMemoryMB / 1024.0) + "（目前可用 " + string.Format("{0:F1} GB", hw.AvailableMemoryMB / 1024.0) + "，使用率 " + string.Format("{0:F1}%", hw.MemoryUsagePercent) + "）</td></tr>");
            // When there are several adapters, their names are joined with " / " before the whole
            // string is encoded once. A null or empty list shows the not-detected label instead.
            string gpuText = hw.GpuNames != null && hw.GpuNames.Count > 0 ? string.Join(" / ", hw.GpuNames.ToArray()) : "未偵測";
            sb.AppendLine("<tr><th>顯示卡 (GPU)</th><td>" + Enc(gpuText) + "</td></tr>");
            // The drive type text depends only on the SystemDriveIsSsd flag. Free space is printed
            // with two decimals in GB and one decimal as a percent.
            sb.AppendLine("<tr><th>系統槽類型與剩餘空間</th><td>" + (hw.SystemDriveIsSsd ? "SSD 固態硬碟" : "一般磁碟 / 未分類") + " ｜ 剩餘 " + string.Format("{0:F2} GB ({1:F1}%)", hw.SystemDriveFreeGB, hw.SystemDriveFreePercent) + "</td></tr>");

            // 各磁碟 S.M.A.R.T. 與容量彙總
            if (hw.Drives != null && hw.Drives.Count > 0)
            {
                StringBuilder drivesHtml = new StringBuilder();
                // Drive entries are built in a separate buffer so the table row is added only when
                // at least one non-null drive produced markup. A list that holds only nulls adds
                // no row at all.
                for (int i = 0; i < hw.Drives.Count; i++)
                {
                    DriveHealthInfo d = hw.Drives[i];
                    if (d == null) { continue; }
                    // HealthStatus maps case-insensitively: Healthy gives green, Warning gives
                    // amber, Unhealthy gives red. Any other value, including null, keeps the blue
                    // unknown badge.
                    string badgeClass = "b-blue";
                    string badgeText = "未知";
                    if (string.Equals(d.HealthStatus, "Healthy", StringComparison.OrdinalIgnoreCase))
                    {
                        badgeClass = "b-green"; badgeText = "健康良好";
                    }
                    else if (string.Equals(d.HealthStatus, "Warning", StringComparison.OrdinalIgnoreCase))
                    {
                        badgeClass = "b-amber"; badgeText = "警告";
                    }
                    else if (string.Equals(d.HealthStatus, "Unhealthy", StringComparison.OrdinalIgnoreCase))
                    {
                        badgeClass = "b-red"; badgeText = "異常";
                    }

                    // A blank MediaType or "Unknown" falls back to the generic disk label. Any
                    // other value is shown as given, after encoding.
                    string typeLabel = string.IsNullOrWhiteSpace(d.MediaType) || string.Equals(d.MediaType, "Unknown", StringComparison.OrdinalIgnoreCase) ? "磁碟" : d.MediaType;
                    // Capacity is shown only when TotalBytes is positive, and both sizes go
                    // through FormatBytes. For example, a TotalBytes of 256060514304 reads "238.47
                    // GB".
                    string capText = d.TotalBytes > 0 ? " ｜ 可用 " + Enc(FormatBytes(d.FreeBytes)) + " / " + Enc(FormatBytes(d.TotalBytes)) : string.Empty;
                    // The reliability text comes from the hardware scanner. An empty result adds
                    // no extra line under the drive.
                    string reliabilityText = Core.Scanners.HardwareScanner.FormatDriveReliabilityText(d);
                    string reliabilityHtml = !string.IsNullOrEmpty(reliabilityText) ? "<div class=\"item-desc\" style=\"margin-top:2px;\">" + Enc(reliabilityText) + "</div>" : string.Empty;

                    drivesHtml.AppendLine("<div style=\"margin-bottom:6px;\"><span class=\"badge " + badgeClass + "\">" + badgeText + "</span> <strong>" + Enc(d.Name) + "</strong>（" + Enc(typeLabel) + "）" + capText + reliabilityHtml + "</div>");
                }
                if (drivesHtml.Length > 0)
                {
                    sb.AppendLine("<tr><th>磁碟健康與 S.M.A.R.T.</th><td>" + drivesHtml.ToString() + "</td></tr>");
                }
            }

            // 筆電電池健康度（僅有電池時顯示）
            if (hw.Battery != null && hw.Battery.HasBattery)
            {
                // Badge thresholds on HealthPercent: 80 or above is green, 60 up to 80 is amber,
                // above 0 and below 60 is red, and 0 or less keeps blue. For example, 72.5 gives
                // amber. The badge shows StatusLabel and the advice line is added only when
                // AdviceText is non-empty.
                string batteryBadgeClass = "b-blue";
                if (hw.Battery.HealthPercent >= 80.0)
                {
                    batteryBadgeClass = "b-green";
                }
                else if (hw.Battery.HealthPercent >= 60.0)
                {
                    batteryBadgeClass = "b-amber";
                }
                else if (hw.Battery.HealthPercent > 0.0)
                {
                    batteryBadgeClass = "b-red";
                }
                string batteryHtml = "<span class=\"badge " + batteryBadgeClass + "\">" + Enc(hw.Battery.StatusLabel) + "</span> " + Enc(hw.Battery.SummaryText);
                if (!string.IsNullOrEmpty(hw.Battery.AdviceText))
                {
                    batteryHtml += "<div class=\"item-desc\" style=\"margin-top:4px;\">" + Enc(hw.Battery.AdviceText) + "</div>";
                }
                sb.AppendLine("<tr><th>🔋 筆電電池健康度</th><td>" + batteryHtml + "</td></tr>");
            }

            // HiberbootEnabled is read as three states: 1 shows on, 0 shows off, and any other
            // value shows not set.
            sb.AppendLine("<tr><th>Windows 快速啟動</th><td>" + ((hw.HiberbootEnabled == 1) ? "已開啟 (1)" : (hw.HiberbootEnabled == 0 ? "已關閉 (0)" : "未設定")) + "</td></tr>");
            sb.AppendLine("</tbody></table>");
            sb.AppendLine("</div>");

            // 記憶體耗用前 5 名與插槽透視（唯讀）
            bool hasRamTop = hw.TopMemoryProcesses != null && hw.TopMemoryProcesses.Count > 0;
            // The memory card appears when either part has data. Each part is then written on its
            // own, so a card may hold only the process table or only the slot box.
            bool hasRamSlots = hw.RamSlots != null && hw.RamSlots.TotalSlots > 0;
            if (hasRamTop || hasRamSlots)
            {
                sb.AppendLine("<div class=\"card\">");
                sb.AppendLine("<h2>記憶體耗用前 5 名與插槽透視（唯讀）</h2>");

                if (hasRamTop)
                {
                    // The percentage uses installed RAM as its base, or 4096 MB when TotalMemoryMB
                    // is not positive. For example, a 1024 MB working set on 8192 MB total gives
                    // 12.5%, and with no known total it gives 25.0%. Results are then clamped to
                    // the range 0 to 100.
                    double refMem = hw.TotalMemoryMB > 0 ? hw.TotalMemoryMB : 4096.0;
                    sb.AppendLine("<table><thead><tr><th style=\"width:8%;\">排名</th><th>程式名稱</th><th style=\"width:16%;\">行程數量</th><th style=\"width:24%;\">記憶體佔用</th></tr></thead><tbody>");
                    // The rank is the list index plus one, so a null entry that is skipped leaves
                    // a gap in the numbering.
                    for (int i = 0; i < hw.TopMemoryProcesses.Count; i++)
                    {
                        ProcessMemoryItem r = hw.TopMemoryProcesses[i];
                        if (r == null) { continue; }
                        double pct = r.WorkingSetMB * 100.0 / refMem;
                        if (pct < 0) { pct = 0; }
                        if (pct > 100) { pct = 100; }
                        string memText = string.Format("{0:F1} MB ({1:F1}%)", r.WorkingSetMB, pct);
                        sb.AppendLine("<tr><td>#" + (i + 1) + "</td><td><strong>" + Enc(r.ProcessName) + "</strong></td><td>" + r.InstanceCount + " 個</td><td>" + Enc(memText) + "</td></tr>");
                    }
                    sb.AppendLine("</tbody></table>");
                }

                if (hasRamSlots)
                {
                    // A positive EmptySlots count shows a green badge with that count. Zero or
                    // less shows the amber slots-full badge.
                    string ramSlotBadge = hw.RamSlots.EmptySlots > 0 ? "<span class=\"badge b-green\">尚有 " + hw.RamSlots.EmptySlots + " 個空插槽</span>" : "<span class=\"badge b-amber\">插槽已滿</span>";
                    sb.AppendLine("<div class=\"item-box\" style=\"margin-top:12px;margin-bottom:0;\">");
                    sb.AppendLine("<div class=\"item-title\">" + ramSlotBadge + " 實體記憶體插槽：" + Enc(hw.RamSlots.ModuleSummary) + "</div>");
                    if (!string.IsNullOrEmpty(hw.RamSlots.UpgradeHint))
                    {
                        sb.AppendLine("<div class=\"item-desc\">" + Enc(hw.RamSlots.UpgradeHint) + "</div>");
                    }
                    sb.AppendLine("</div>");
                }

                sb.AppendLine("</div>");
            }

            // 五層隱形效能元兇體檢（唯讀診斷）
            if (report.HiddenCulprits != null)
            {
                // The whole five-layer card is skipped only when HiddenCulprits is null. Inside
                // it, a missing layer object is replaced with a default instance, so each layer
                // still prints its heading and badge.
                HiddenCulpritReport hc = report.HiddenCulprits;
                sb.AppendLine("<div class=\"card\">");
                string riskBadge = hc.WarningLayerCount > 0 ? "<span class=\"badge b-amber\">⚠\uFE0F 發現 " + hc.WarningLayerCount + " 層需留意</span>" : "<span class=\"badge b-green\">✅ 五層皆正常</span>";
                sb.AppendLine("<h2>五層隱形效能元兇體檢（免費唯讀診斷） " + riskBadge + "</h2>");
                sb.AppendLine("<p class=\"item-desc\" style=\"margin-top:0;\">100% 免費唯讀診斷，深入透視核心態負載、累積耗能行程、背景崩潰循環、記憶體真假壓力與桌面視窗管理員健康度。</p>");

                // 第一層：核心態 vs 應用程式態 CPU 負載
                KernelLoadDiagnosis kl = hc.KernelLoad ?? new KernelLoadDiagnosis();
                // Badge priority: IsWarning wins, then HasSample selects the normal badge, and
                // otherwise the not-sampled badge is shown. The line with CPU percentages appears
                // only when there is a sample. Explanation and advice lines appear whenever their
                // text is non-empty.
                string klBadge = kl.IsWarning ? "<span class=\"badge b-amber\">⚠\uFE0F 核心態偏高</span>" : (kl.HasSample ? "<span class=\"badge b-green\">✅ 正常</span>" : "<span class=\"badge b-blue\">ℹ\uFE0F 未取樣</span>");
                sb.AppendLine("<div class=\"item-box\">");
                sb.AppendLine("<div class=\"item-title\">" + klBadge + " 第一層：核心態 vs 應用程式態 CPU 負載" + (!string.IsNullOrEmpty(kl.StatusLabel) ? " — " + Enc(kl.StatusLabel) : string.Empty) + "</div>");
                if (kl.HasSample)
                {
                    sb.AppendLine("<div class=\"item-desc\" style=\"color:#0F172A;font-weight:600;\">總 CPU：" + Enc(string.Format("{0:F1}%", kl.TotalCpuPercent)) + " ｜ 核心態 (Kernel)：" + Enc(string.Format("{0:F1}%", kl.KernelCpuPercent)) + " ｜ 應用程式態 (User)：" + Enc(string.Format("{0:F1}%", kl.UserCpuPercent)) + "</div>");
                }
                if (!string.IsNullOrEmpty(kl.PlainExplanation))
                {
                    sb.AppendLine("<div class=\"item-desc\">" + Enc(kl.PlainExplanation) + "</div>");
                }
                if (!string.IsNullOrEmpty(kl.AdviceText))
                {
                    sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:#1D4ED8;\">建議：" + Enc(kl.AdviceText) + "</div>");
                }
                sb.AppendLine("</div>");

                // 第二層：開機以來總累積 CPU 耗時前 5 名行程
                bool hasNotableBurner = hc.NotableCpuBurnerCount > 0;
                // The header badge depends only on NotableCpuBurnerCount, while each row's red
                // badge comes from that row's own IsNotableBurner. The two are read from separate
                // fields.
                string burnerBadge = hasNotableBurner ? "<span class=\"badge b-amber\">⚠\uFE0F " + hc.NotableCpuBurnerCount + " 項高累積耗能</span>" : "<span class=\"badge b-green\">✅ 正常</span>";
                sb.AppendLine("<div class=\"item-box\">");
                sb.AppendLine("<div class=\"item-title\">" + burnerBadge + " 第二層：開機以來累積 CPU 耗能前 5 名行程</div>");
                if (hc.TopCpuBurners == null || hc.TopCpuBurners.Count == 0)
                {
                    sb.AppendLine("<div class=\"item-desc\">目前無可讀取之行程累積 CPU 耗時紀錄。</div>");
                }
                else
                {
                    sb.AppendLine("<table style=\"margin-top:6px;\"><thead><tr><th style=\"width:8%;\">排名</th><th>程式名稱 (PID)</th><th style=\"width:20%;\">累計 CPU 耗時</th><th style=\"width:15%;\">記憶體</th><th>白話分類說明</th></tr></thead><tbody>");
                    for (int i = 0; i < hc.TopCpuBurners.Count; i++)
                    {
                        CpuBurnerProcessItem r = hc.TopCpuBurners[i];
                        if (r == null) { continue; }
                        string rowBurnerBadge = r.IsNotableBurner ? " <span class=\"badge b-red\">高累積耗能</span>" : string.Empty;
                        sb.AppendLine("<tr><td>#" + (i + 1) + "</td><td><strong>" + Enc(r.ProcessName) + "</strong> (PID " + r.Pid + ")" + rowBurnerBadge + "</td><td>" + Enc(r.FormattedCpuTime) + "</td><td>" + Enc(string.Format("{0:F1} MB", r.WorkingSetMB)) + "</td><td>" + Enc(r.CategoryHint) + "</td></tr>");
                    }
                    sb.AppendLine("</tbody></table>");
                }
                sb.AppendLine("</div>");

                // 第三層：近 14 天背景崩潰循環（Event 1000 / 7031）
                bool hasCrashLoop = hc.CrashLoops != null && hc.CrashLoops.Count > 0;
                // The count in the badge is the list length, which includes any null entries that
                // the loop below skips.
                string crashBadge = hasCrashLoop ? "<span class=\"badge b-amber\">⚠\uFE0F 發現 " + hc.CrashLoops.Count + " 項崩潰循環</span>" : "<span class=\"badge b-green\">✅ 零崩潰循環</span>";
                sb.AppendLine("<div class=\"item-box\">");
                sb.AppendLine("<div class=\"item-title\">" + crashBadge + " 第三層：近 14 天背景隱形崩潰循環（Event 1000 / 7031）</div>");
                if (!hasCrashLoop)
                {
                    sb.AppendLine("<div class=\"item-desc\">近 14 天未偵測到反覆當機重啟（≥ 5 次）的應用程式或背景服務。</div>");
                }
                else
                {
                    for (int i = 0; i < hc.CrashLoops.Count; i++)
                    {
                        CrashLoopItem c = hc.CrashLoops[i];
                        if (c == null) { continue; }
                        // Protected components get the indigo item-protected card and an extra
                        // badge. A SourceType of "Service", in any case, labels the entry as a
                        // service event; anything else is labelled as a program event.
                        string cardClass = c.IsTaiwanCriticalComponent ? "item-box item-protected" : "item-box";
                        string whiteListBadge = c.IsTaiwanCriticalComponent ? " <span class=\"badge b-indigo\">🛡\uFE0F 台灣關鍵元件（絕不自動刪除）</span>" : string.Empty;
                        string eventLabel = string.Equals(c.SourceType, "Service", StringComparison.OrdinalIgnoreCase) ? "服務 Event " + c.EventId : "程式 Event " + c.EventId;
                        sb.AppendLine("<div class=\"" + cardClass + "\" style=\"margin-top:8px;margin-bottom:4px;\">");
                        sb.AppendLine("<div class=\"item-title\"><span class=\"badge b-blue\">" + Enc(eventLabel) + "</span> <span class=\"badge b-red\">× " + c.CrashCount + " 次</span>" + whiteListBadge + " " + Enc(c.TargetName) + (!string.IsNullOrEmpty(c.ComponentLabel) ? "（" + Enc(c.ComponentLabel) + "）" : string.Empty) + "</div>");
                        if (!string.IsNullOrEmpty(c.PlainExplanation))
                        {
                            sb.AppendLine("<div class=\"item-desc\">" + Enc(c.PlainExplanation) + "</div>");
                        }
                        if (!string.IsNullOrEmpty(c.SafeAdvice))
                        {
                            // The latest time is appended only inside the advice line, so it does
                            // not appear at all when SafeAdvice is empty.
                            string latestAdvice = !string.IsNullOrEmpty(c.LatestTimeLocal) ? "（最近發生：" + Enc(c.LatestTimeLocal) + "）" : string.Empty;
                            sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:#1D4ED8;\">" + Enc(c.SafeAdvice) + latestAdvice + "</div>");
                        }
                        sb.AppendLine("</div>");
                    }
                }
                sb.AppendLine("</div>");

                // 第四層：實體記憶體佔用 vs Commit 提交量 (記憶體真假壓力判讀)
                MemoryPressureDiagnosis mp = hc.MemoryPressure ?? new MemoryPressureDiagnosis();
                // The badge is chosen in this order: IsWarning gives red, then a State of
                // "CacheHeavy" gives the blue cache badge, then HasData gives green, and otherwise
                // the not-obtained badge is shown. The line with GB figures also needs HasData.
                string mpBadge = mp.IsWarning ? "<span class=\"badge b-red\">⚠\uFE0F 真正記憶體吃緊</span>" : (string.Equals(mp.State, "CacheHeavy", StringComparison.OrdinalIgnoreCase) ? "<span class=\"badge b-blue\">ℹ\uFE0F 快取偏高免緊張</span>" : (mp.HasData ? "<span class=\"badge b-green\">✅ 充裕健康</span>" : "<span class=\"badge b-blue\">ℹ\uFE0F 未取得</span>"));
                sb.AppendLine("<div class=\"item-box\">");
                sb.AppendLine("<div class=\"item-title\">" + mpBadge + " 第四層：記憶體真假壓力判讀（實體佔用 vs Commit 提交量）" + (!string.IsNullOrEmpty(mp.StatusLabel) ? " — " + Enc(mp.StatusLabel) : string.Empty) + "</div>");
                if (mp.HasData)
                {
                    sb.AppendLine("<div class=\"item-desc\" style=\"color:#0F172A;font-weight:600;\">實體記憶體：" + Enc(string.Format("{0:F1} / {1:F1} GB ({2:F1}%)", mp.PhysicalUsedGb, mp.PhysicalTotalGb, mp.PhysicalUsedPercent)) + " ｜ 系統提交量 (Commit)：" + Enc(string.Format("{0:F1} / {1:F1} GB ({2:F1}%)", mp.CommitUsedGb, mp.CommitTotalGb, mp.CommitUsedPercent)) + "</div>");
                }
                if (!string.IsNullOrEmpty(mp.PlainExplanation))
                {
                    sb.AppendLine("<div class=\"item-desc\">" + Enc(mp.PlainExplanation) + "</div>");
                }
                if (!string.IsNullOrEmpty(mp.AdviceText))
                {
                    sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:#1D4ED8;\">建議：" + Enc(mp.AdviceText) + "</div>");
                }
                sb.AppendLine("</div>");

                // 第五層：桌面視窗管理員（dwm.exe）記憶體洩漏與健康度檢測
                DwmHealthDiagnosis dwm = hc.DwmHealth ?? new DwmHealthDiagnosis();
                // Follows the same pattern as the first layer, keyed on IsWarning and then
                // Detected. This box drops its bottom margin because it is the last one inside the
                // card.
                string dwmBadge = dwm.IsWarning ? "<span class=\"badge b-amber\">⚠\uFE0F 記憶體偏高</span>" : (dwm.Detected ? "<span class=\"badge b-green\">✅ 健康正常</span>" : "<span class=\"badge b-blue\">ℹ\uFE0F 未偵測</span>");
                sb.AppendLine("<div class=\"item-box\" style=\"margin-bottom:0;\">");
                sb.AppendLine("<div class=\"item-title\">" + dwmBadge + " 第五層：桌面視窗管理員（dwm.exe）記憶體洩漏檢測" + (!string.IsNullOrEmpty(dwm.StatusLabel) ? " — " + Enc(dwm.StatusLabel) : string.Empty) + "</div>");
                if (dwm.Detected)
                {
                    sb.AppendLine("<div class=\"item-desc\" style=\"color:#0F172A;font-weight:600;\">記憶體佔用：" + Enc(string.Format("{0:F1} MB", dwm.WorkingSetMB)) + " ｜ 累計 CPU：" + Enc(dwm.FormattedCpuTime) + "</div>");
                }
                if (!string.IsNullOrEmpty(dwm.PlainExplanation))
                {
                    sb.AppendLine("<div class=\"item-desc\">" + Enc(dwm.PlainExplanation) + "</div>");
                }
                if (!string.IsNullOrEmpty(dwm.AdviceText))
                {
                    sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:#1D4ED8;\">建議：" + Enc(dwm.AdviceText) + "</div>");
                }
                sb.AppendLine("</div>");
                sb.AppendLine("</div>");
            }

            // 事件檢視彙總（白話）
            sb.AppendLine("<div class=\"card\">");
            // The heading is always written. A null or empty findings list shows the green
            // no-events message in its place.
            sb.AppendLine("<h2>近 14 天系統異常事件白話解析</h2>");
            if (report.EventFindings == null || report.EventFindings.Count == 0)
            {
                sb.AppendLine("<p style=\"color:#16A34A;font-weight:600;\">✓ 近 14 天未偵測到重大當機、顯示卡無回應或服務逾時事件。</p>");
            }
            else
            {
                for (int i = 0; i < report.EventFindings.Count; i++)
                {
                    EventFinding f = report.EventFindings[i];
                    if (f == null) { continue; }
                    string badgeText;
                    string cardClass = "item-box";
                    // Mitigated findings use the green card and badge whatever their Severity.
                    // Otherwise "Critical" gives a red badge and "Warning" gives amber. Any other
                    // severity is also amber and shows the raw value encoded, which is empty for
                    // null.
                    if (f.IsMitigated)
                    {
                        cardClass = "item-box item-mitigated";
                        badgeText = "<span class=\"badge b-green\">歷史已緩解 × " + f.Count + " 次</span>";
                    }
                    else
                    {
                        bool isCritical = string.Equals(f.Severity, "Critical", StringComparison.OrdinalIgnoreCase);
                        string badgeClass = isCritical ? "b-red" : "b-amber";
                        string sevText = isCritical ? "嚴重" : (string.Equals(f.Severity, "Warning", StringComparison.OrdinalIgnoreCase) ? "警告" : Enc(f.Severity));
                        badgeText = "<span class=\"badge " + badgeClass + "\">" + sevText + " × " + f.Count + " 次</span>";
                    }
                    sb.AppendLine("<div class=\"" + cardClass + "\">");
                    sb.AppendLine("<div class=\"item-title\">" + badgeText + " " + Enc(f.FriendlyTitle) + "</div>");
                    sb.AppendLine("<div class=\"item-desc\">" + Enc(f.FriendlyDescription) + "</div>");
                    if (f.AffectedServices != null && f.AffectedServices.Count > 0)
                    {
                        // Service names are encoded as they are collected, so the joined list is
                        // appended without another Enc. Null entries are dropped from the list.
                        System.Collections.Generic.List<string> svcList = new System.Collections.Generic.List<string>();
                        for (int s = 0; s < f.AffectedServices.Count; s++)
                        {
                            if (f.AffectedServices[s] != null)
                            {
                                svcList.Add(Enc(f.AffectedServices[s].ServiceName) + " (" + f.AffectedServices[s].Count + " 次)");
                            }
                        }
                        sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:#0F172A;font-weight:600;\">具體逾時服務清單：" + string.Join("、", svcList.ToArray()) + "</div>");
                    }
                    string suggestColor = f.IsMitigated ? "#15803D" : "#1D4ED8";
                    // Mitigated findings show MitigationNote, falling back to SuggestedAction when
                    // the note is empty, labelled as the latest record. Other findings get the
                    // suggested-action prefix and are labelled as the latest occurrence.
                    // LatestTimeLocal is shown in both cases.
                    string suggestText = f.IsMitigated
                        ? (Enc(string.IsNullOrEmpty(f.MitigationNote) ? f.SuggestedAction : f.MitigationNote) + "（最近紀錄：" + Enc(f.LatestTimeLocal) + "）")
                        : ("建議處理：" + Enc(f.SuggestedAction) + "（最近發生：" + Enc(f.LatestTimeLocal) + "）");
                    sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:" + suggestColor + ";\">" + suggestText + "</div>");
                    sb.AppendLine("</div>");
                }
            }
            sb.AppendLine("</div>");

            // 安全清理分類表
            sb.AppendLine("<div class=\"card\">");
            // The heading is always written. When there are no categories, the card holds only
            // that heading. Sizes go through FormatBytes, so an EstimatedBytes of 1536 reads "1.5
            // KB".
            sb.AppendLine("<h2>可安全清理之暫存空間總覽</h2>");
            if (report.JunkCategories != null && report.JunkCategories.Count > 0)
            {
                sb.AppendLine("<table><thead><tr><th>分類</th><th>檔案數</th><th>可釋放空間</th><th>安全說明</th></tr></thead><tbody>");
                for (int i = 0; i < report.JunkCategories.Count; i++)
                {
                    JunkCategory cat = report.JunkCategories[i];
                    if (cat == null) { continue; }
                    sb.AppendLine("<tr><td>" + Enc(cat.Title) + "</td><td>" + cat.FileCount + "</td><td>" + Enc(FormatBytes(cat.EstimatedBytes)) + "</td><td>" + Enc(cat.SafetyNote) + "</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
            sb.AppendLine("</div>");

            // C 槽與個人資料夾容量分析報告
            if (report.StorageHotspots != null && report.StorageHotspots.Count > 0)
            {
                sb.AppendLine("<div class=\"card\">");
                sb.AppendLine("<h2>C 槽空間熱點分析（唯讀檢視）</h2>");
                sb.AppendLine("<table><thead><tr><th>空間項目</th><th style=\"width:15%;\">佔用大小</th><th style=\"width:18%;\">分類</th><th>說明與建議</th></tr></thead><tbody>");
                for (int i = 0; i < report.StorageHotspots.Count; i++)
                {
                    StorageHotspotItem h = report.StorageHotspots[i];
                    // Skips null entries, paths that do not exist, and sizes of zero or less. The
                    // exception is a truncated scan: an entry with no size is kept when it is
                    // truncated, so the table can report the scan limit.
                    if (h == null || !h.Exists || (h.SizeBytes <= 0 && !h.IsTruncated)) { continue; }
                    // A Category of Cleanable gives a green badge and SystemFile gives amber. Any
                    // other category stays blue. The badge's text comes from BadgeText, not from
                    // Category.
                    string badgeCss = "b-blue";
                    if (string.Equals(h.Category, "Cleanable", StringComparison.OrdinalIgnoreCase))
                    {
                        badgeCss = "b-green";
                    }
                    else if (string.Equals(h.Category, "SystemFile", StringComparison.OrdinalIgnoreCase))
                    {
                        badgeCss = "b-amber";
                    }
                    // A truncated entry with no size shows the time-limit message. A positive size
                    // that is truncated gets a suffix marking it as a lower bound; for example,
                    // 3221225472 bytes reads "3.00 GB（以上）".
                    string sizeText = (h.SizeBytes <= 0 && h.IsTruncated) ? "掃描時間上限已達（未完成統計）" : FormatBytes(h.SizeBytes) + (h.IsTruncated ? "（以上）" : string.Empty);
                    sb.AppendLine("<tr><td><strong>" + Enc(h.Label) + "</strong><div class=\"item-desc\">" + Enc(h.Path) + "</div></td>"
                                + "<td>" + Enc(sizeText) + "</td>"
                                + "<td><span class=\"badge " + badgeCss + "\">" + Enc(h.BadgeText) + "</span></td>"
                                + "<td>" + Enc(h.GuidanceText) + "</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
                sb.AppendLine("</div>");
            }

            // Files are listed in list order and are not filtered by size here. The heading is
            // fixed markup that does not pass through Enc, which is why its greater-than sign is
            // written as an entity.
            if (report.LargeFiles != null && report.LargeFiles.Count > 0)
            {
                sb.AppendLine("<div class=\"card\">");
                sb.AppendLine("<h2>個人資料夾大型檔案清單（&gt; 50 MB，唯讀檢視）</h2>");
                sb.AppendLine("<p class=\"item-desc\" style=\"margin-top:0;\">僅供檢視定位，本軟體絕不自動刪除您的個人檔案。</p>");
                sb.AppendLine("<table><thead><tr><th>檔案名稱與路徑</th><th style=\"width:18%;\">來源資料夾</th><th style=\"width:15%;\">檔案大小</th><th style=\"width:18%;\">最後修改</th></tr></thead><tbody>");
                for (int i = 0; i < report.LargeFiles.Count; i++)
                {
                    LargeFileItem lf = report.LargeFiles[i];
                    if (lf == null) { continue; }
                    sb.AppendLine("<tr><td><strong>" + Enc(lf.FileName) + "</strong><div class=\"item-desc\">" + Enc(lf.FullPath) + "</div></td>"
                                + "<td><span class=\"badge b-blue\">" + Enc(lf.FolderLabel) + "</span></td>"
                                + "<td>" + Enc(FormatBytes(lf.SizeBytes)) + "</td>"
                                + "<td>" + Enc(lf.LastModifiedLocal) + "</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
                sb.AppendLine("</div>");
            }

            // 已安裝大型軟體透視（前 10 名，唯讀）
            if (report.InstalledApps != null && report.InstalledApps.Count > 0)
            {
                sb.AppendLine("<div class=\"card\">");
                sb.AppendLine("<h2>已安裝大型軟體透視（前 10 名，唯讀檢視）</h2>");
                sb.AppendLine("<p class=\"item-desc\" style=\"margin-top:0;\">依系統登記之估計佔用容量排序；本軟體僅提供唯讀盤點與白名單標示，如需解除安裝請使用 Windows 官方「應用程式與功能」。</p>");
                sb.AppendLine("<table><thead><tr><th>軟體名稱</th><th style=\"width:22%;\">發行商</th><th style=\"width:14%;\">版本</th><th style=\"width:14%;\">估計大小</th><th style=\"width:18%;\">保護狀態</th></tr></thead><tbody>");
                // printed counts only non-null apps, so the table shows at most ten real rows even
                // when the list holds nulls. The order is the list's own order.
                int printed = 0;
                for (int i = 0; i < report.InstalledApps.Count && printed < 10; i++)
                {
                    InstalledAppItem app = report.InstalledApps[i];
                    if (app == null) { continue; }
                    printed++;
                    // EstimatedSizeKB is multiplied by 1024L in long arithmetic before formatting;
                    // for example, 1048576 KB reads "1.00 GB". A value of zero or less shows the
                    // not-provided label.
                    string sizeText = app.EstimatedSizeKB > 0 ? FormatBytes(app.EstimatedSizeKB * 1024L) : "未提供";
                    string statusBadge = app.IsProtected ? "<span class=\"badge b-indigo\">🛡\uFE0F 台灣白名單保護</span>" : "<span class=\"badge b-blue\">一般軟體</span>";
                    string dateLine = !string.IsNullOrWhiteSpace(app.InstallDateFormatted) ? "<div class=\"item-desc\">安裝日期：" + Enc(app.InstallDateFormatted) + "</div>" : string.Empty;
                    // A blank Publisher or DisplayVersion shows a dash in its place. The install
                    // date line appears only when InstallDateFormatted has text.
                    sb.AppendLine("<tr><td><strong>" + Enc(app.DisplayName) + "</strong>" + dateLine + "</td>"
                                + "<td>" + Enc(string.IsNullOrWhiteSpace(app.Publisher) ? "—" : app.Publisher) + "</td>"
                                + "<td>" + Enc(string.IsNullOrWhiteSpace(app.DisplayVersion) ? "—" : app.DisplayVersion) + "</td>"
                                + "<td>" + Enc(sizeText) + "</td>"
                                + "<td>" + statusBadge + "</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
                sb.AppendLine("</div>");
            }

            // 穩定與開機修復項目
            sb.AppendLine("<div class=\"card\">");
            sb.AppendLine("<h2>穩定與開機修復建議（含 🛡\uFE0F 台灣安心保護清單）</h2>");
            if (report.OptimizationItems == null || report.OptimizationItems.Count == 0)
            {
                sb.AppendLine("<p style=\"color:#16A34A;font-weight:600;\">✓ 目前沒有待修復的穩定性或開機項目。</p>");
            }
            else
            {
                for (int i = 0; i < report.OptimizationItems.Count; i++)
                {
                    OptimizationItem t = report.OptimizationItems[i];
                    if (t == null) { continue; }
                    // IsProtected takes precedence over RiskLevel for both the card style and the
                    // badge. A Medium item whose RuleId is RULE_SERVICE_TIMEOUT_MANUAL gets the
                    // manual-start label, and any other Medium item gets the advanced-optional
                    // label. Every other RiskLevel, including null, gets the green badge.
                    string cardClass = t.IsProtected ? "item-box item-protected" : "item-box";
                    string riskBadge;
                    if (t.IsProtected)
                    {
                        riskBadge = "<span class=\"badge b-indigo\">🛡\uFE0F 台灣白名單保護中</span>";
                    }
                    else if (string.Equals(t.RiskLevel, "Medium", StringComparison.OrdinalIgnoreCase))
                    {
                        string mediumLabel = string.Equals(t.RuleId, "RULE_SERVICE_TIMEOUT_MANUAL", StringComparison.OrdinalIgnoreCase)
                            ? "中風險｜改為手動啟動"
                            : "中風險｜進階可選（預設不勾）";
                        riskBadge = "<span class=\"badge b-amber\">" + mediumLabel + "</span>";
                    }
                    else
                    {
                        riskBadge = "<span class=\"badge b-green\">可安全優化</span>";
                    }
                    sb.AppendLine("<div class=\"" + cardClass + "\">");
                    sb.AppendLine("<div class=\"item-title\">" + riskBadge + " " + Enc(t.Title) + "</div>");
                    sb.AppendLine("<div class=\"item-desc\">" + Enc(t.PlainExplanation) + "</div>");
                    sb.AppendLine("<div class=\"item-desc\" style=\"margin-top:4px;color:#334155;\">影響說明：" + Enc(t.ImpactSummary) + "</div>");
                    sb.AppendLine("</div>");
                }
            }
            sb.AppendLine("</div>");

            // The footer appears only when branding is non-null and IsEmpty returns false. Each
            // line also needs non-whitespace text of its own, so a partly filled config shows only
            // the fields that are filled.
            if (branding != null && !branding.IsEmpty())
            {
                sb.AppendLine("<div class=\"shop-footer\">");
                if (!string.IsNullOrWhiteSpace(branding.ShopName))
                {
                    sb.AppendLine("<div class=\"shop-name\">🔧 技術服務單位：" + Enc(branding.ShopName) + "</div>");
                }
                if (!string.IsNullOrWhiteSpace(branding.ContactInfo))
                {
                    sb.AppendLine("<div class=\"shop-meta\">聯絡方式：" + Enc(branding.ContactInfo) + "</div>");
                }
                if (!string.IsNullOrWhiteSpace(branding.FooterNote))
                {
                    sb.AppendLine("<div class=\"shop-meta\">服務備註：" + Enc(branding.FooterNote) + "</div>");
                }
                sb.AppendLine("</div>");
            }

            // The closing note is always written, with the version encoded. It ends the container
            // that opens before the header.
            sb.AppendLine("<div class=\"footer\">本報告由「PC Sentinel 電腦哨兵 v" + Enc(report.AppVersion) + "」於本機離線產生，不回傳任何個人資料或檔案內容。<br />提醒：本報告含您的本機主機名稱與資料夾路徑資訊，公開分享截圖前請自行遮蔽個人隱私名稱。</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            return sb.ToString();
        }

        /// <summary>將 HTML 寫入檔案。</summary>
        public static void WriteHtmlFile(string outputPath, HealthReport report)
        {
            WriteHtmlFile(outputPath, report, (ShopBrandingConfig)null);
        }

        /// <summary>
        /// Creates the target folder when it is missing. For a bare file name, GetDirectoryName
        /// gives an empty string, so no folder is created and the path resolves against the current
        /// directory. The HTML is built fully before anything is written, and IO exceptions from
        /// these calls reach the caller.
        /// </summary>
        public static void WriteHtmlFile(string outputPath, HealthReport report, ShopBrandingConfig branding)
        {
            string dir = System.IO.Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            string html = GenerateHtml(report, branding);
            // WriteAllText replaces any existing file at this path. UTF8Encoding(false) writes no
            // byte order mark, matching the utf-8 meta tag in the page.
            File.WriteAllText(outputPath, html, new UTF8Encoding(false));
        }

        /// <summary>
        /// Takes the same arguments as the overload above with the report first, and forwards them
        /// unchanged.
        /// </summary>
        public static void WriteHtmlFile(HealthReport report, string outputPath, ShopBrandingConfig branding)
        {
            WriteHtmlFile(outputPath, report, branding);
        }

        /// <summary>
        /// Null becomes an empty string, so every field can be passed in without its own null
        /// check. HtmlEncode escapes angle brackets, ampersands and quotes, so report text is shown
        /// as text rather than read as markup. Strings already built with Enc must not pass through
        /// it again, or entities such as &amp;amp; would be encoded twice.
        /// </summary>
        private static string Enc(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// Divides by 1024 at each step and stops at the first unit whose value is below 1024.
        /// Values under 1024, including negatives, print as a whole number of bytes. KB and MB use
        /// one decimal and GB uses two. For example, 1536 gives "1.5 KB" and 5368709120 gives "5.00
        /// GB". Nothing goes beyond GB, so 2 TiB prints as "2048.00 GB".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024) { return bytes + " B"; }
            double kb = bytes / 1024.0;
            if (kb < 1024) { return string.Format("{0:F1} KB", kb); }
            double mb = kb / 1024.0;
            if (mb < 1024) { return string.Format("{0:F1} MB", mb); }
            double gb = mb / 1024.0;
            return string.Format("{0:F2} GB", gb);
        }
    }
}
