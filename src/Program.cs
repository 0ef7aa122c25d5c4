/*
 * Entry point that either runs a command-line mode and returns an exit code, or opens the main
 * window as the only GUI instance in the logon session. Exception handlers for the AppDomain and
 * for unobserved tasks are installed first, so every mode is covered. The command-line scan modes
 * run the full scan on this thread and write it to the path given as the second argument. They
 * return 0 on success, 1 on a logged failure and 2 when the path is missing. Every failure path
 * ends in LogUnhandledException.
 */
using System;
using System.Threading;
using System.Windows;
using PelviMex.Core.Licensing;
using PelviMex.Core.Scanners;
using PelviMex.Core.SystemUtil;
using PelviMex.UI;

namespace PelviMex
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // This handler only logs, and the process still terminates. If ExceptionObject is not
            // an Exception, ex is null and the log records "(null exception)".
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                LogUnhandledException("AppDomain.UnhandledException", ex);
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                LogUnhandledException("TaskScheduler.UnobservedTaskException", e.Exception);
                // Marking the exception observed stops it from escalating. The try keeps this
                // handler from ever throwing.
                try { e.SetObserved(); } catch { }
            };

            if (args != null && args.Length > 0)
            {
                // Only the first argument selects a mode, matched case-insensitively after
                // trimming. Unrecognized arguments fall through to the GUI.
                var first = args[0].Trim();

                if (string.Equals(first, "--elevated-exec", StringComparison.OrdinalIgnoreCase))
                {
                    string workerArgs = args.Length > 1 ? args[1] : string.Empty;
                    // The worker's return value becomes the process exit code.
                    return ElevationService.ExecuteElevatedWorker(workerArgs);
                }

                if (string.Equals(first, "--scan-json", StringComparison.OrdinalIgnoreCase))
                {
                    // Exit code 2 means a usage error: nothing was scanned or logged.
                    if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
                    {
                        return 2;
                    }
                    try
                    {
                        var coordinator = new HealthScanCoordinator();
                        // The whole scan finishes before any write starts, so a scan that throws
                        // leaves no output file.
                        var report = coordinator.RunFullScanSync(null);
                        JsonHelper.WriteJsonFileAtomic(args[1], report);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        LogUnhandledException("CLI --scan-json", ex);
                        return 1;
                    }
                }

                if (string.Equals(first, "--export-html", StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
                    {
                        return 2;
                    }
                    try
                    {
                        var coordinator = new HealthScanCoordinator();
                        var report = coordinator.RunFullScanSync(null);
                        // The HTML report carries the branding returned by the license service.
                        var shopBranding = LicenseService.Default.GetEffectiveShopBranding();
                        PelviMex.Core.Engine.HtmlReportGenerator.WriteHtmlFile(args[1], report, shopBranding);
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        LogUnhandledException("CLI --export-html", ex);
                        return 1;
                    }
                }
            }

            return RunWindow();
        }

        /// <summary>
        /// The window part of Main, kept in a method of its own: Mono compiles a whole method at
        /// once, so the WPF types named here would stop the command-line modes from starting
        /// where WPF is missing.
        /// </summary>
        private static int RunWindow()
        {
            bool createdNew;
            // The mutex is owned only when createdNew is true. The Local\ prefix limits it to the
            // current logon session, so a second launch in the same session finds it already
            // existing.
            using (var singleInstanceMutex = new Mutex(true, @"Local\PelviMex_GUI_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("PC Sentinel 電腦哨兵已在執行中，請切換至已開啟的視窗。",
                        "PC Sentinel 電腦哨兵",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return 0;
                }

                try
                {
                    var app = new Application();
                    app.Resources.MergedDictionaries.Add(ThemeResources.CreateThemeDictionary());
                    // Setting Handled keeps the application running after the error is logged and
                    // shown.
                    app.DispatcherUnhandledException += (sender, e) =>
                    {
                        LogUnhandledException("DispatcherUnhandledException", e.Exception);
                        MessageBox.Show("程式發生非預期錯誤，已自動記錄至本機錯誤日誌：\n" + e.Exception.Message,
                            "PC Sentinel 電腦哨兵",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        e.Handled = true;
                    };

                    var window = new MainWindow();
                    // Run blocks until the window closes, so the mutex is held for the whole
                    // session.
                    app.Run(window);
                    return 0;
                }
                catch (Exception ex)
                {
                    LogUnhandledException("Startup", ex);
                    MessageBox.Show("無法啟動 PC Sentinel 電腦哨兵介面：" + ex.Message,
                        "PC Sentinel 電腦哨兵",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return 1;
                }
                finally
                {
                    // Release failures are ignored, for example when the mutex is not owned; the
                    // using block still disposes it.
                    try { singleInstanceMutex.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>
        /// Appends a local-time-stamped entry with the full exception text to logs/error.log under
        /// the app data root, creating the folder when needed. All errors are swallowed so that
        /// logging can never throw from inside an exception handler.
        /// </summary>
        public static void LogUnhandledException(string source, Exception ex)
        {
            try
            {
                string appData = ElevationService.GetAppDataRoot();
                string logDir = System.IO.Path.Combine(appData, "logs");
                if (!System.IO.Directory.Exists(logDir))
                {
                    System.IO.Directory.CreateDirectory(logDir);
                }

                string path = System.IO.Path.Combine(logDir, "error.log");
                string line = string.Format("[{0}] [{1}] {2}{3}{4}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    source,
                    ex != null ? ex.ToString() : "(null exception)",
                    Environment.NewLine,
                    "--------------------------------------------------" + Environment.NewLine);

                // The file is written as UTF-8 without a byte-order mark.
                System.IO.File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
            }
            catch
            {
                // Ignore logging failures
            }
        }
    }
}
