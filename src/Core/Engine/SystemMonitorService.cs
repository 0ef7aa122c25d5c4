/*
 * Samples live CPU, memory and uptime figures through NativeMethods and turns the raw Windows
 * counters into percentages and plain-language diagnoses. LiveSystemMetrics is the snapshot that
 * Sample fills. SystemMonitorService keeps the previous idle, kernel and user cumulative times
 * between calls, so CPU usage appears only from the second Sample onward, and Reset discards that
 * baseline. CalculateCpuBreakdown holds the shared arithmetic: Sample applies it across successive
 * calls, while SampleKernelLoadSnapshot takes two readings a fixed window apart on the calling
 * thread and hands the result to ClassifyKernelLoad. SampleMemoryPressure reads physical and
 * page-file totals, and ClassifyMemoryPressure maps them onto three named states.
 */
using System;
using PelviMex.Core.SystemUtil;

namespace PelviMex.Core.Engine
{
    /// <summary>
    /// 即時動態系統資源指標（CPU 使用率、記憶體佔用、系統已開機時間）
    /// </summary>
    public class LiveSystemMetrics
    {
        /// <summary>0 ~ 100 區間的系統 CPU 總使用率（兩次取樣差分計算）</summary>
        public double CpuUsagePercent { get; set; }

        /// <summary>本次取樣視窗內，核心態（Kernel）CPU 時間佔「總 CPU 時間」的百分比（0–100）。</summary>
        public double KernelCpuPercent { get; set; }

        /// <summary>本次取樣視窗內，一般應用程式（User）態 CPU 時間佔「總 CPU 時間」的百分比（0–100）。</summary>
        public double UserCpuPercent { get; set; }

        /// <summary>已用記憶體百分比</summary>
        public double MemoryUsagePercent { get; set; }

        /// <summary>實體記憶體總容量 (GB)</summary>
        public double TotalMemoryGB { get; set; }

        /// <summary>可用記憶體 (GB)</summary>
        public double AvailableMemoryGB { get; set; }

        /// <summary>系統已開機時間（絕對值 TimeSpan）</summary>
        public TimeSpan Uptime { get; set; }

        /// <summary>已開機時間格式化文字（如 "2 天 4 小時 15 分鐘"）</summary>
        public string FormattedUptime { get; set; }

        /// <summary>
        /// 是否已有可計算 CPU 使用率的前次取樣（首次呼叫 Sample() 時為 false，CpuUsagePercent 僅供參考）。
        /// </summary>
        public bool HasCpuSample { get; set; }

        /// <summary>
        /// Local wall-clock time of the sample. The constructor sets it and Sample sets it again in
        /// its initializer, so both paths carry a time.
        /// </summary>
        public DateTime SampledAtLocal { get; set; }

        /// <summary>
        /// Starts FormattedUptime at the same text that FormatUptime returns for a zero or negative
        /// span, so a snapshot that never went through Sample still shows a readable value.
        /// </summary>
        public LiveSystemMetrics()
        {
            FormattedUptime = "0 分鐘";
            SampledAtLocal = DateTime.Now;
        }
    }

    /// <summary>
    /// 系統即時監控與資源水位服務。
    /// 透過原生方法讀取記憶體狀態、開機時間與 CPU 累計時間。
    /// </summary>
    public class SystemMonitorService
    {
        /// <summary>
        /// Baseline from the last successful TryGetSystemTimes call. The three cumulative counters
        /// mean something only while _hasPrevSample is true, because Sample diffs the next reading
        /// against them.
        /// </summary>
        private bool _hasPrevSample;
        private ulong _prevIdle;
        private ulong _prevKernel;
        private ulong _prevUser;

        /// <summary>
        /// 重置累積狀態（例如切換出其他頁籤後再回來時呼叫，避免顯示遠時間範圍的平均值）。
        /// </summary>
        public void Reset()
        {
            // Clearing the flag makes the next Sample take a fresh baseline and report
            // HasCpuSample false, instead of averaging over the whole time away.
            _hasPrevSample = false;
            _prevIdle = 0;
            _prevKernel = 0;
            _prevUser = 0;
        }

        /// <summary>
        /// 執行單次系統即時指標取樣。
        /// 以記憶體狀態與系統時間差分計算，維持極低資源佔用。
        /// </summary>
        public LiveSystemMetrics Sample()
        {
            // Every call builds a new snapshot. Fields whose native read fails keep their
            // defaults: zero, or false for HasCpuSample.
            var metrics = new LiveSystemMetrics
            {
                SampledAtLocal = DateTime.Now
            };

            // 1. 取得記憶體狀態
            if (NativeMethods.TryGetMemoryStatus(out ulong total, out ulong avail, out uint load))
            {
                // Converts bytes to GiB by dividing by 1024 three times, so 8589934592 bytes gives
                // 8.0.
                metrics.TotalMemoryGB = total / (1024.0 * 1024 * 1024);
                metrics.AvailableMemoryGB = avail / (1024.0 * 1024 * 1024);

                if (total > 0)
                {
                    // Guards the unsigned subtraction so used becomes 0 rather than wrapping.
                    // Example: total 16 GiB and avail 6 GiB give used 10 GiB, which is 62.5
                    // percent.
                    ulong used = total >= avail ? total - avail : 0;
                    double percent = (double)used / total * 100.0;
                    if (percent < 0) percent = 0;
                    if (percent > 100) percent = 100;
                    metrics.MemoryUsagePercent = Math.Round(percent, 1);
                }
                else
                {
                    // With a zero total no ratio can be formed, so the load figure from the same
                    // native call is used instead, capped at 100.
                    metrics.MemoryUsagePercent = load > 100 ? 100 : load;
                }
            }

            // 2. 取得開機時間
            TimeSpan uptime = NativeMethods.GetSystemUptime();
            metrics.Uptime = uptime;
            metrics.FormattedUptime = FormatUptime(uptime);

            // 3. 取得 CPU 差分使用率
            if (NativeMethods.TryGetSystemTimes(out ulong currIdle, out ulong currKernel, out ulong currUser))
            {
                // The first successful call only stores the baseline, because a delta needs two
                // readings. The CPU fields stay 0 and HasCpuSample stays false.
                if (_hasPrevSample)
                {
                    CalculateCpuBreakdown(
                        _prevIdle, _prevKernel, _prevUser,
                        currIdle, currKernel, currUser,
                        out double cpuTotal, out double kernel, out double user);
                    metrics.CpuUsagePercent = cpuTotal;
                    metrics.KernelCpuPercent = kernel;
                    metrics.UserCpuPercent = user;
                    metrics.HasCpuSample = true;
                }

                // The baseline advances on every successful read, so each reported percentage
                // covers only the interval since the previous Sample call, however long that was.
                _prevIdle = currIdle;
                _prevKernel = currKernel;
                _prevUser = currUser;
                _hasPrevSample = true;
            }

            return metrics;
        }

        /// <summary>
        /// 依據連續兩次系統累計時間差分計算 CPU 忙碌度（總使用率）。
        /// 公式：CPU 使用% = ((Delta_Kernel + Delta_User - Delta_Idle) / (Delta_Kernel + Delta_User)) * 100
        /// </summary>
        public static double CalculateCpuUsagePercent(
            ulong prevIdle, ulong prevKernel, ulong prevUser,
            ulong currIdle, ulong currKernel, ulong currUser)
        {
            // 防範計數回捲 (API 回傳結果落後或系統休眠喚醒時)
            if (currIdle < prevIdle || currKernel < prevKernel || currUser < prevUser)
            {
                // Any counter going backwards yields 0 instead of an unsigned underflow.
                return 0.0;
            }

            ulong deltaIdle = currIdle - prevIdle;
            ulong deltaKernel = currKernel - prevKernel;
            ulong deltaUser = currUser - prevUser;

            // Kernel time counts idle time inside it, so kernel plus user is the whole elapsed CPU
            // time, and subtracting idle leaves the busy time.
            ulong deltaTotal = deltaKernel + deltaUser;
            if (deltaTotal == 0)
            {
                return 0.0;
            }

            // Example: idle 600, kernel 800 and user 200 ticks give a total of 1000 and busy time
            // of 400, so the result is 40.0 percent.
            ulong deltaBusy = deltaTotal > deltaIdle ? deltaTotal - deltaIdle : 0UL;
            double percent = ((double)deltaBusy / deltaTotal) * 100.0;

            if (percent < 0) return 0.0;
            if (percent > 100) return 100.0;
            return Math.Round(percent, 1);
        }

        /// <summary>
        /// 依同一取樣視窗內的 <c>GetSystemTimes</c> 累計時間差分，拆解 CPU 忙碌度。
        /// <para>
        /// <list type="bullet">
        /// <item>總使用率 = (Δ核心態 + Δ一般態 − Δ閒置) / Δ總時間 × 100</item>
        /// <item>核心態% = (Δ核心態 − Δ閒置) / Δ總時間 × 100（含 DPC／ISR 等核心工作，非單純呼叫 Kernel32 API）</item>
        /// <item>一般態% = Δ一般態 / Δ總時間 × 100</item>
        /// </list>
        /// </para>
        /// <para>
        /// 使用 Win32 <c>GetSystemTimes → KernelTime</c> 欄位；核心態時間在 Windows 語意上已含
        /// 一般核心工作與驅動處理之 DPC／ISR 中斷工作（Privileged Time），皆歸入核心態類別。
        /// </para>
        /// </summary>
        public static void CalculateCpuBreakdown(
            ulong prevIdle, ulong prevKernel, ulong prevUser,
            ulong currIdle, ulong currKernel, ulong currUser,
            out double totalPercent, out double kernelPercent, out double userPercent)
        {
            // All outputs start at 0, so every early return leaves a consistent all-zero
            // breakdown.
            totalPercent = 0.0;
            kernelPercent = 0.0;
            userPercent = 0.0;

            // The same rollback guard as CalculateCpuUsagePercent: any counter going backwards
            // returns the zero breakdown.
            if (currIdle < prevIdle || currKernel < prevKernel || currUser < prevUser)
            {
                return;
            }

            ulong deltaIdle = currIdle - prevIdle;
            ulong deltaKernel = currKernel - prevKernel;
            ulong deltaUser = currUser - prevUser;

            ulong deltaTotal = deltaKernel + deltaUser;
            if (deltaTotal == 0)
            {
                return;
            }

            ulong deltaBusy = deltaTotal > deltaIdle ? deltaTotal - deltaIdle : 0UL;
            // Kernel work is kernel time minus idle, because idle is counted inside kernel time.
            // With idle 600, kernel 800 and user 200, this is 200 of 1000, or 20.0 percent, and
            // user work of 200 is another 20.0 percent, which together make the 40.0 percent
            // total.
            ulong deltaKernelWork = deltaKernel > deltaIdle ? deltaKernel - deltaIdle : 0UL;
            // When idle exceeds kernel time, the kernel share is 0 and the user share falls back
            // to the overall busy time, so kernel plus user still equals the total.
            ulong deltaUserWork = deltaKernel >= deltaIdle ? deltaUser : (deltaTotal > deltaIdle ? deltaBusy : 0UL);

            // ClampPercent also rounds to one decimal, so the kernel and user values can differ
            // from the total by rounding.
            totalPercent = ClampPercent(((double)deltaBusy / deltaTotal) * 100.0);
            kernelPercent = ClampPercent(((double)deltaKernelWork / deltaTotal) * 100.0);
            userPercent = ClampPercent(((double)deltaUserWork / deltaTotal) * 100.0);
        }

        /// <summary>
        /// 解讀核心態 CPU 佔比；NT Kernel 包含 DPC／ISR（硬體中斷處理），與一般應用程式態區分。
        /// </summary>
        public static Models.KernelLoadDiagnosis ClassifyKernelLoad(
            bool hasSample,
            double totalPercent,
            double kernelPercent,
            double userPercent)
        {
            var result = new Models.KernelLoadDiagnosis
            {
                HasSample = hasSample
            };

            // Without a sample the diagnosis is neutral: IsWarning is false and the percentage
            // fields keep their defaults.
            if (!hasSample)
            {
                result.IsWarning = false;
                result.StatusLabel = "未取得取樣";
                result.PlainExplanation = "本次未能取得核心態 CPU 取樣，請稍後重新體檢或於即時監控列觀察。";
                result.AdviceText = "保持畫面開啟 2 秒以上即可在上方即時監控列檢視核心態與應用程式態 CPU 佔比。";
                return result;
            }

            // The inputs are clamped again because callers may pass any value; NaN or negative
            // values become 0.
            double total = ClampPercent(totalPercent);
            double kernel = ClampPercent(kernelPercent);
            double user = ClampPercent(userPercent);

            result.TotalCpuPercent = total;
            result.KernelCpuPercent = kernel;
            result.UserCpuPercent = user;

            // The only threshold: a kernel share of 25.0 or more is a warning, whatever the total
            // or user share. A kernel share of 24.9 is normal.
            if (kernel >= 25.0)
            {
                result.IsWarning = true;
                result.StatusLabel = "核心態負載偏高（疑為驅動／防毒／硬體中斷）";
                result.PlainExplanation =
                    $"取樣總 CPU 使用率為 {total:F1}%，其中 Windows 核心態（Kernel）佔 {kernel:F1}%、一般應用程式佔 {user:F1}%。" +
                    "核心態持續偏高（≥ 25%）通常代表防毒即時掃描、外接 USB／讀卡機或顯示卡／網卡驅動在底層頻繁觸發硬體中斷（DPC），" +
                    "容易造成滑鼠微卡頓或音效爆音。";
                result.AdviceText = "建議確認防毒軟體是否正在背景全機掃描、重新插拔疑似接觸不良的外接 USB 裝置，並透過 Windows Update 或原廠官網更新晶片組與顯示卡驅動程式（純唯讀診斷，絕不更動驅動）。";
            }
            else
            {
                result.IsWarning = false;
                result.StatusLabel = "正常（底層核心態平穩）";
                result.PlainExplanation =
                    $"取樣總 CPU 使用率為 {total:F1}%，其中核心態（Kernel）佔 {kernel:F1}%、一般應用程式佔 {user:F1}%。" +
                    "底層驅動與硬體中斷（DPC）運作平穩，未見核心態異常飆高。";
                result.AdviceText = "系統核心態負載健康，維持日常使用習慣即可。";
            }

            return result;
        }

        /// <summary>
        /// 同步等待 350 毫秒兩次取樣以計算核心態 / 一般態 CPU 差分（呼叫執行緒會被阻塞約 0.35 秒）。
        /// </summary>
        public static Models.KernelLoadDiagnosis SampleKernelLoadSnapshot()
        {
            // Blocks the calling thread for about 350 ms.
            return SampleKernelLoadSnapshot(350);
        }

        /// <summary>
        /// 同步兩次取樣核心態 / 一般態 CPU（建議於背景體檢任務呼叫，取樣區間限制於 100 – 1000 ms）。
        /// </summary>
        public static Models.KernelLoadDiagnosis SampleKernelLoadSnapshot(int sampleWindowMs)
        {
            // Clamps the window into range: 50 becomes 100 and 5000 becomes 1000.
            int windowMs = sampleWindowMs;
            if (windowMs < 100) windowMs = 100;
            if (windowMs > 1000) windowMs = 1000;

            try
            {
                // Either failed read, or any exception, gives the same no-sample diagnosis, so
                // callers never receive an exception from this method.
                if (!NativeMethods.TryGetSystemTimes(out ulong idle1, out ulong kernel1, out ulong user1))
                {
                    return ClassifyKernelLoad(false, 0, 0, 0);
                }

                // Blocks the caller for the whole window. The two readings bracket this interval
                // and never touch the instance baseline that Sample uses.
                System.Threading.Thread.Sleep(windowMs);

                if (!NativeMethods.TryGetSystemTimes(out ulong idle2, out ulong kernel2, out ulong user2))
                {
                    return ClassifyKernelLoad(false, 0, 0, 0);
                }

                CalculateCpuBreakdown(
                    idle1, kernel1, user1,
                    idle2, kernel2, user2,
                    out double total,
                    out double kernel,
                    out double user);

                return ClassifyKernelLoad(true, total, kernel, user);
            }
            catch
            {
                return ClassifyKernelLoad(false, 0, 0, 0);
            }
        }

        /// <summary>
        /// 解讀系統記憶體與虛擬記憶體（頁面檔 / Pagefile）邏輯，
        /// 區分為「真正記憶體吃緊」、「Cache 快取爆表（屬正常特性）」或「記憶體充裕」。
        /// </summary>
        public static Models.MemoryPressureDiagnosis ClassifyMemoryPressure(
            ulong totalPhysBytes,
            ulong availPhysBytes,
            ulong totalPageFileBytes,
            ulong availPageFileBytes)
        {
            var result = new Models.MemoryPressureDiagnosis();

            // A zero total in either figure would divide by zero below, so the result is marked
            // Unavailable with HasData false.
            if (totalPhysBytes == 0 || totalPageFileBytes == 0)
            {
                result.HasData = false;
                result.State = "Unavailable";
                result.IsWarning = false;
                result.StatusLabel = "無法讀取記憶體提交狀態";
                result.PlainExplanation = "目前無法取得完整實體記憶體與系統提交上限（Commit）資訊。";
                result.AdviceText = "請稍後重新執行體檢以再試一次。";
                return result;
            }

            // Unsigned guards: if an available figure exceeds its total, the used amount is 0
            // rather than a wrapped value.
            ulong usedPhys = totalPhysBytes >= availPhysBytes ? totalPhysBytes - availPhysBytes : 0UL;
            ulong usedPagefile = totalPageFileBytes >= availPageFileBytes ? totalPageFileBytes - availPageFileBytes : 0UL;

            double totalPhysGb = Math.Round(totalPhysBytes / (1024.0 * 1024 * 1024), 2);
            double usedPhysGb = Math.Round(usedPhys / (1024.0 * 1024 * 1024), 2);
            // Percentages are rounded to one decimal and then clamped to 0–100. The page-file pair
            // serves as commit total and commit used.
            double physPercent = Math.Max(0, Math.Min(100, Math.Round((double)usedPhys / totalPhysBytes * 100.0, 1)));

            double totalCommitGb = Math.Round(totalPageFileBytes / (1024.0 * 1024 * 1024), 2);
            double usedCommitGb = Math.Round(usedPagefile / (1024.0 * 1024 * 1024), 2);
            double commitPercent = Math.Max(0, Math.Min(100, Math.Round((double)usedPagefile / totalPageFileBytes * 100.0, 1)));

            result.HasData = true;
            result.PhysicalTotalGb = totalPhysGb;
            result.PhysicalUsedGb = usedPhysGb;
            result.PhysicalUsedPercent = physPercent;

            result.CommitTotalGb = totalCommitGb;
            result.CommitUsedGb = usedCommitGb;
            result.CommitUsedPercent = commitPercent;

            // Order matters: a commit percentage of 80.0 or more wins first, regardless of
            // physical use.
            if (commitPercent >= 80.0)
            {
                result.State = "TruePressure";
                result.IsWarning = true;
                result.StatusLabel = "真正記憶體吃緊（已逼近提交上限）";
                result.PlainExplanation = $"實體記憶體已用 {physPercent:F1}%（{usedPhysGb:F1} / {totalPhysGb:F1} GB），" +
                    $"且系統總提交量（Commit，含分頁檔）已達 {commitPercent:F1}%（{usedCommitGb:F1} / {totalCommitGb:F1} GB）。" +
                    "代表記憶體確實不足，系統正頻繁讀寫硬碟分頁檔，容易導致視窗切換卡頓或應用程式閃退。";
                result.AdviceText = "建議關閉暫時未使用的瀏覽器分頁或大型應用程式，也可點擊上方「⚡ 一鍵釋放記憶體」；若經常如此，建議參考下方記憶體插槽透視評估加裝記憶體。";
            }
            else if (physPercent >= 75.0 && commitPercent < 70.0)
            {
                // 高快取但充足（屬 Windows 的 SuperFetch/Prefetch 正常現象）
                result.State = "CacheHeavy";
                // Reached only when commit is below 80. Physical use of 75.0 or more with commit
                // below 70.0 counts as CacheHeavy, for example 85 percent physical with 40 percent
                // commit.
                result.IsWarning = false;
                result.StatusLabel = "快取偏高但免緊張（Windows 預載快取正常現象）";
                result.PlainExplanation = $"實體記憶體表面顯示已用 {physPercent:F1}%（{usedPhysGb:F1} / {totalPhysGb:F1} GB），" +
                    $"但系統實際提交量（Commit）僅 {commitPercent:F1}%（{usedCommitGb:F1} / {totalCommitGb:F1} GB）。" +
                    "這是 Windows 主動利用閒置記憶體快取常用檔案以加快速度，當您開啟新程式時系統會立即自動釋放，並非記憶體不足！";
                result.AdviceText = "此屬正常現象，無須因為工作管理員顯示高佔用而焦慮，也不需過度反覆清理記憶體。";
            }
            else
            {
                // Everything else falls here, including high physical use with commit from 70.0 up
                // to 80.0, which is reported as Healthy.
                result.State = "Healthy";
                result.IsWarning = false;
                result.StatusLabel = "充裕健康（無記憶體瓶頸）";
                result.PlainExplanation = $"實體記憶體已用 {physPercent:F1}%（{usedPhysGb:F1} / {totalPhysGb:F1} GB），" +
                    $"系統總提交量（Commit）為 {commitPercent:F1}%（{usedCommitGb:F1} / {totalCommitGb:F1} GB），" +
                    "實體記憶體與虛擬提交空間皆保有充裕餘裕。";
                result.AdviceText = "目前記憶體餘裕充足，維持正常使用即可。";
            }

            return result;
        }

        /// <summary>
        /// 取得並顯示目前的記憶體提交狀態與 RAM/Pagefile 解說（不執行任何系統釋放或寫入）。
        /// </summary>
        public static Models.MemoryPressureDiagnosis SampleMemoryPressure()
        {
            // A failed read passes all zeros, so ClassifyMemoryPressure returns its Unavailable
            // result.
            if (!Core.SystemUtil.NativeMethods.TryGetMemoryStatusEx(
                out ulong total,
                out ulong avail,
                out ulong pageTotal,
                out ulong pageAvail,
                out uint loadPct))
            {
                return ClassifyMemoryPressure(0, 0, 0, 0);
            }
            return ClassifyMemoryPressure(total, avail, pageTotal, pageAvail);
        }

        /// <summary>
        /// Maps NaN, infinity and negative values to 0, caps at 100, and otherwise rounds to one
        /// decimal.
        /// </summary>
        private static double ClampPercent(double pct)
        {
            if (double.IsNaN(pct) || double.IsInfinity(pct) || pct < 0)
            {
                return 0.0;
            }
            if (pct > 100)
            {
                return 100.0;
            }
            return Math.Round(pct, 1);
        }

        /// <summary>
        /// A negative span reads as 0 minutes. Days come from TotalDays truncated, so 2 days, 4
        /// hours, 15 minutes and 30 seconds gives the three-part text, while 45 minutes gives only
        /// the minutes part. Seconds are always dropped.
        /// </summary>
        public static string FormatUptime(TimeSpan uptime)
        {
            if (uptime < TimeSpan.Zero) return "0 分鐘";

            int days = (int)uptime.TotalDays;
            int hours = uptime.Hours;
            int minutes = uptime.Minutes;

            if (days > 0)
            {
                return $"{days} 天 {hours} 小時 {minutes} 分鐘";
            }
            if (hours > 0)
            {
                return $"{hours} 小時 {minutes} 分鐘";
            }
            return $"{minutes} 分鐘";
        }
    }
}
