/*
 * Holds the data for protected-location checks: a public result saying whether a path is
 * protected, with its category and reason, and an internal entry that pairs a keyword with a
 * category, reason and match mode.
 */
namespace PelviMex.Core.Safety
{
    // ── 檔案位置白名單檢查結果 ──
    public class WhitelistMatchResult
    {
        public bool IsProtected { get; set; } = false;
        public string Category { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Result for no match, with Category and Reason left as empty strings.
        /// </summary>
        public static WhitelistMatchResult NotProtected() => new WhitelistMatchResult { IsProtected = false };
    }

    // ── 白名單比對策略（TaiwanSafeWhitelist.Check 依此比對）──
    internal enum WhitelistMatchMode
    {
        Exact,
        Substring,
        TokenBoundary,
        TokenBoundaryNameOnly
    }

    // ── 單一白名單項目 ──
    internal class WhitelistEntry
    {
        public string Keyword { get; set; }
        public string Category { get; set; }
        public string Reason { get; set; }
        public WhitelistMatchMode MatchMode { get; set; }
        public WhitelistEntry(string keyword, string category, string reason, WhitelistMatchMode matchMode)
        { Keyword = keyword; Category = category; Reason = reason; MatchMode = matchMode; }
    }
}
