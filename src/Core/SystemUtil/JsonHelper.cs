/*
 * Converts objects to and from JSON with JavaScriptSerializer and moves that text to and from
 * disk. Reads end in Deserialize, which turns blank or unparsable input into default(T) instead of
 * throwing. Writes serialize first and pass the path through SafePathGuard checks. They then write
 * a UTF-8 temp file beside the target and swap it in with File.Replace or File.Move, retrying on
 * IOException. The only shared state is the immutable encoding instance.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PelviMex.Core.SystemUtil
{
    /// <summary>
    /// 統一封裝 .NET Framework 4.8 原生的 JavaScriptSerializer，支援物件序列化與反序列化
    /// </summary>
    public static class JsonHelper
    {
        private static JavaScriptSerializer CreateSerializer()
        {
            // A fresh serializer per call avoids shared mutable state. Input length is uncapped,
            // and nesting deeper than 100 levels fails.
            return new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
        }

        /// <summary>
        /// 序列化物件為 JSON 字串
        /// </summary>
        public static string Serialize(object obj)
        {
            var serializer = CreateSerializer();
            return serializer.Serialize(obj);
        }

        /// <summary>
        /// 反序列化 JSON 字串為強型別物件
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                // Null, empty and whitespace-only input all give default(T), which is null for
                // reference types.
                return default(T);
            }

            // A leading U+FEFF character left in the string is stripped so it is not passed to the
            // parser.
            string trimmedJson = json.TrimStart('\uFEFF').Trim();
            if (string.IsNullOrEmpty(trimmedJson))
            {
                return default(T);
            }

            // Every parse failure is swallowed as default(T), so callers cannot tell broken input
            // from blank input.
            try
            {
                var serializer = CreateSerializer();
                return serializer.Deserialize<T>(trimmedJson);
            }
            catch
            {
                return default(T);
            }
        }

        private static readonly System.Text.UTF8Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// 直接序列化並寫入指定的 JSON 檔案 (原子性寫入：先寫暫存檔再 Move 覆蓋)
        /// </summary>
        public static void WriteJsonFileAtomic(string path, object obj)
        {
            string json = Serialize(obj);
            WriteTextFileAtomic(path, json);
        }

        /// <summary>
        /// 將文字內容原子性寫入指定的完整路徑檔案。
        /// 具備 UNC / 擴充裝置路徑阻擋，以及重解析點防護。
        /// </summary>
        public static void WriteTextFileAtomic(string path, string content)
        {
            // Each rejection throws UnauthorizedAccessException before anything is written.
            if (string.IsNullOrWhiteSpace(path) || PelviMex.Core.Safety.SafePathGuard.IsExtendedOrUncPath(path))
            {
                throw new UnauthorizedAccessException("拒絕寫入無效、UNC 或擴充裝置路徑：" + (path ?? string.Empty));
            }

            string fullPath = PelviMex.Core.Safety.SafePathGuard.NormalizeFullPath(path);
            if (string.IsNullOrEmpty(fullPath))
            {
                throw new UnauthorizedAccessException("無法正規化寫入路徑：" + path);
            }

            if (PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(fullPath) ||
                PelviMex.Core.Safety.SafePathGuard.IsExistingReparsePoint(fullPath))
            {
                throw new UnauthorizedAccessException("安全攔截：拒絕寫入包含符號連結或掛載點的路徑：" + fullPath);
            }

            string dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The temp file sits in the target's own directory, so the swap stays on one volume.
            // The GUID keeps concurrent writers apart, for example settings.json.<32 hex
            // digits>.tmp.
            string tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // 1. 先無 BOM 落地暫存檔
                File.WriteAllText(tempPath, content ?? string.Empty, Utf8NoBom);

                // 2. 執行原子性 File.Replace 或 Move 作業
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        // This check repeats on every attempt because the target may change after
                        // the temp file is written. UnauthorizedAccessException is not an
                        // IOException, so it leaves the loop at once.
                        if (PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(fullPath) ||
                            PelviMex.Core.Safety.SafePathGuard.IsExistingReparsePoint(fullPath))
                        {
                            throw new UnauthorizedAccessException("安全攔截：目標路徑於寫入期間變為符號連結：" + fullPath);
                        }

                        if (File.Exists(fullPath))
                        {
                            try
                            {
                                // With a null backup name, Replace puts the temp file in place of
                                // the target and removes the temp file.
                                File.Replace(tempPath, fullPath, null);
                            }
                            catch (IOException)
                            {
                                if (PelviMex.Core.Safety.SafePathGuard.IsExistingReparsePoint(fullPath) ||
                                    PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(fullPath))
                                {
                                    throw new UnauthorizedAccessException("安全攔截：拒絕取代符號連結目標：" + fullPath);
                                }
                                // An IOException from Delete or Move here reaches the outer catch
                                // and is retried.
                                File.Delete(fullPath);
                                File.Move(tempPath, fullPath);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                if (PelviMex.Core.Safety.SafePathGuard.IsExistingReparsePoint(fullPath) ||
                                    PelviMex.Core.Safety.SafePathGuard.HasReparsePointInHierarchy(fullPath))
                                {
                                    throw;
                                }
                                File.Delete(fullPath);
                                File.Move(tempPath, fullPath);
                            }
                        }
                        else
                        {
                            // Move throws IOException if the target appeared meanwhile, and the
                            // retry then takes the Replace branch.
                            File.Move(tempPath, fullPath);
                        }

                        return;
                    }
                    catch (IOException)
                    {
                        // Three attempts with two 50 ms pauses give at most 100 ms of waiting
                        // before the last IOException is rethrown.
                        if (attempt >= 3)
                        {
                            throw;
                        }

                        Thread.Sleep(50);
                    }
                }
            }
            finally
            {
                try
                {
                    // After a successful swap the temp file is already gone. Cleanup errors are
                    // ignored so they never hide the original exception.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 直接讀取 JSON 檔案並反序列化為強型別物件
        /// </summary>
        public static T ReadJsonFile<T>(string path)
        {
            // 統一讀取為文字後再走 Deserialize，不直接把 byte[] 傳給 JavaScriptSerializer
            string json = File.ReadAllText(path, Encoding.UTF8);
            // A missing or unreadable file still throws from ReadAllText, and only blank or
            // malformed content becomes default(T).
            return Deserialize<T>(json);
        }
    }
}
