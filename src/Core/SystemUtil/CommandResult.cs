/*
 * Plain data holder for a finished external command: its exit code, both output streams and
 * whether it timed out.
 */
using System.Diagnostics;

namespace PelviMex.Core.SystemUtil
{
    /// <summary>
    /// 封裝外部指令執行後的輸出結果，避免直接處理 Process 實例。
    /// </summary>
    public class CommandResult
    {
        public int ExitCode { get; set; }

        public string StandardOutput { get; set; }

        public string StandardError { get; set; }

        public bool TimedOut { get; set; }

        public CommandResult()
        {
            // Starts at -1, with empty rather than null output strings, until a caller sets them.
            ExitCode = -1;
            StandardOutput = string.Empty;
            StandardError = string.Empty;
        }
    }
}
