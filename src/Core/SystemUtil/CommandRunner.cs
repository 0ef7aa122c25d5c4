/*
 * Starts Windows console tools as hidden child processes and gives back a CommandResult. Tool paths
 * are built from the SystemRoot environment variable (System32, or Sysnative for a 32-bit process
 * on 64-bit Windows) and are empty when the file is not there. RunHidden pumps stdout and stderr on
 * two background threads, hands every raw chunk to the caller's callback one call at a time, keeps
 * the whole text, kills the tool when the timeout passes and never throws. The PCIe ASPM helpers
 * read and write the current power scheme's AC value through powercfg.exe.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PelviMex.Core.SystemUtil
{
    /// <summary>
    /// 以隱藏視窗執行 Windows 內建命令列工具，串流回報輸出並於逾時後強制結束。
    /// </summary>
    public static class CommandRunner
    {
        /// <summary>
        /// How long the runner still waits, after the tool exited or was killed, for the output
        /// pumps to reach the end of the pipes. A grandchild that keeps a pipe open cannot hold the
        /// caller longer than this.
        /// </summary>
        private const int PumpDrainMs = 5000;

        private const int PowercfgTimeoutMs = 15000;

        /// <summary>
        /// 取得原生系統目錄（System32，32 位元程序於 64 位元系統改用 Sysnative）中的工具完整路徑；檔案不存在時回傳空字串。
        /// </summary>
        public static string GetSystem32ToolPath(string exe)
        {
            // The Windows folder comes from SystemRoot at call time rather than from
            // Environment.SystemDirectory, so a 32-bit process is not redirected to SysWOW64 and the
            // folder can be pointed elsewhere. Any failed step gives an empty string.
            try
            {
                string windir = Environment.GetEnvironmentVariable("SystemRoot");
                if (string.IsNullOrWhiteSpace(windir) || string.IsNullOrWhiteSpace(exe)) return string.Empty;
                string systemDir = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem ? "Sysnative" : "System32";
                string path = Path.Combine(windir.Trim(), systemDir, exe.Trim());
                return File.Exists(path) ? path : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 以隱藏視窗執行外部工具，逐段回報原始輸出，逾時即強制結束；任何失敗皆以結束碼 -1 回報而不拋出例外。
        /// </summary>
        public static CommandResult RunHidden(string file, string args, int timeoutMs, Encoding enc, Action<string> onOutput)
        {
            // ExitCode stays -1 unless the tool exits on its own, so a start failure or a timeout
            // never reads as success. Chunks keep their carriage returns and NULs; callers normalize.
            CommandResult result = new CommandResult();
            if (string.IsNullOrWhiteSpace(file))
            {
                result.StandardError = "找不到要執行的系統工具。";
                return result;
            }

            Encoding encoding = enc ?? GetDefaultConsoleEncoding();
            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            object gate = new object();
            bool[] closed = new bool[1];

            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = new ProcessStartInfo
                    {
                        FileName = file,
                        Arguments = args ?? string.Empty,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = encoding,
                        StandardErrorEncoding = encoding
                    };
                    proc.Start();

                    Thread outPump = StartPump(proc.StandardOutput, stdout, gate, closed, onOutput);
                    Thread errPump = StartPump(proc.StandardError, stderr, gate, closed, onOutput);

                    bool exited = proc.WaitForExit(timeoutMs);
                    if (!exited)
                    {
                        result.TimedOut = true;
                        try { proc.Kill(); } catch { }
                        proc.WaitForExit(PumpDrainMs);
                    }

                    outPump.Join(PumpDrainMs);
                    errPump.Join(PumpDrainMs);

                    // After this point a pump that is still blocked may not append or call back.
                    lock (gate)
                    {
                        closed[0] = true;
                        result.StandardOutput = stdout.ToString();
                        result.StandardError = stderr.ToString();
                    }

                    if (exited)
                    {
                        result.ExitCode = proc.ExitCode;
                    }
                }
            }
            catch (Exception ex)
            {
                lock (gate)
                {
                    closed[0] = true;
                    result.StandardOutput = stdout.ToString();
                    result.StandardError = stderr.ToString() + "無法執行 " + file + "：" + ex.Message;
                }
                result.ExitCode = -1;
            }

            return result;
        }

        /// <summary>
        /// 查詢目前電源計畫 PCI Express 連結狀態電源管理 (ASPM) 的 AC 設定值；失敗時回傳 null。
        /// </summary>
        public static int? QueryPcieAspmAcValue()
        {
            // powercfg prints the index lines in the UI language, so only the line holding both
            // "AC" and "0x" is used: "Current AC Power Setting Index: 0x00000001". The GUID lines
            // are lowercase hex and never contain "0x".
            CommandResult cmd = RunHidden(GetSystem32ToolPath("powercfg.exe"), "/query SCHEME_CURRENT SUB_PCIEXPRESS ASPM", PowercfgTimeoutMs, null, null);
            if (cmd.TimedOut || cmd.ExitCode != 0) return null;

            string[] lines = (cmd.StandardOutput ?? string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int hexAt = line.IndexOf("0x", StringComparison.OrdinalIgnoreCase);
                if (hexAt < 0 || line.IndexOf("AC", StringComparison.Ordinal) < 0) continue;

                int end = hexAt + 2;
                while (end < line.Length && Uri.IsHexDigit(line[end])) end++;
                string hex = line.Substring(hexAt + 2, end - hexAt - 2);
                int value;
                if (int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                {
                    return value;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// 設定目前電源計畫 PCIe ASPM 的 AC 值並重新套用計畫；兩個 powercfg 指令皆成功才回傳 true。
        /// </summary>
        public static bool SetPcieAspmAcValue(int value)
        {
            // The new index only takes effect once the scheme is applied again, so /setactive
            // follows; it is skipped when the first command already failed.
            string powercfg = GetSystem32ToolPath("powercfg.exe");
            CommandResult set = RunHidden(powercfg, "/setacvalueindex SCHEME_CURRENT SUB_PCIEXPRESS ASPM " + value.ToString(CultureInfo.InvariantCulture), PowercfgTimeoutMs, null, null);
            if (set.TimedOut || set.ExitCode != 0) return false;

            CommandResult apply = RunHidden(powercfg, "/setactive SCHEME_CURRENT", PowercfgTimeoutMs, null, null);
            return !apply.TimedOut && apply.ExitCode == 0;
        }

        /// <summary>
        /// 呼叫端未指定編碼時使用的主控台 OEM 編碼，無法取得時退回系統預設編碼。
        /// </summary>
        private static Encoding GetDefaultConsoleEncoding()
        {
            // Console tools write to a redirected pipe in the OEM code page, the same choice
            // DeepRepairService makes for the tools it names.
            try
            {
                return Encoding.GetEncoding(CultureInfo.InstalledUICulture.TextInfo.OEMCodePage);
            }
            catch
            {
                return Encoding.Default;
            }
        }

        private static Thread StartPump(StreamReader reader, StringBuilder sink, object gate, bool[] closed, Action<string> onOutput)
        {
            // Reads whatever the pipe holds, not whole lines, so progress redraws keep their "\r".
            // The shared lock makes the stdout and stderr callbacks run one at a time; a throwing
            // callback is ignored, and a read error (pipe closed after a kill) ends the pump.
            Thread pump = new Thread(delegate ()
            {
                try
                {
                    char[] buffer = new char[4096];
                    int read;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        string chunk = new string(buffer, 0, read);
                        lock (gate)
                        {
                            if (closed[0]) return;
                            sink.Append(chunk);
                            if (onOutput != null)
                            {
                                try { onOutput(chunk); } catch { }
                            }
                        }
                    }
                }
                catch { }
            });
            pump.IsBackground = true;
            pump.Start();
            return pump;
        }
    }
}
