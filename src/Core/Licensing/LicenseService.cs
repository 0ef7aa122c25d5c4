/*
 * Exposes the licence state to the rest of the program. It reads the stored serial key from a data
 * directory and passes it to LicenseTokenCodec.VerifyToken, together with this computer's device
 * code and the current UTC time. It then turns the result into feature decisions. Activation
 * verifies a pasted key first and only then writes it atomically to the licence file, while
 * deactivation deletes that file. The shop report footer lives in a JSON file beside it, and both
 * using it and saving it re-verify the licence each time, so a footer only takes effect while a
 * valid technician licence is installed.
 */
using System;
using System.IO;
using PelviMex.Core.SystemUtil;
using PelviMex.Core.Safety;

namespace PelviMex.Core.Licensing
{
    /// <summary>
    /// 授權服務（離線 RSA 簽章驗證、機器碼綁定、功能限制、技術員店家版報告頁尾）
    /// 資料存於使用者／服務層 AppData，與程式版本無關。
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Lazily created shared instance behind Default; DefaultLock makes concurrent first calls
        /// create only one.
        /// </summary>
        private static LicenseService _defaultInstance;
        private static readonly object DefaultLock = new object();

        /// <summary>
        /// Public RSA key in XML form, used to check key signatures when no key is injected; it can
        /// verify signatures but cannot produce them.
        /// </summary>
        private const string EmbeddedRsaPublicKeyXml =
            "<RSAKeyValue><Modulus>sacYtbZ/MSH4hdtqbwA+4mViouUvY/Xwuc8hmLxULbWyAhHyoqn+8PMgRIWsY3CuaOr4uN9x+9jL84zuA1WaqLSbjXcTd7roTnOGf01ARWX3CSr+Zpic630f5XBoFA1iAe/TCtdl624TGWT+ZA0YDMqVUwevQ2Xs71GhauhTgExJvfciICgSZVuGrKEN9II6nZpiJI8nWbNJJ4vcXjvD89AjUEkKXg6sXwBPm7zEWseSpIGNzrtu9Hvw+wiWrV8M1ZzxLrpQQxjjEk40bCFGGE64g8pbRk7pIvnfAriu3jRVfKn8W+aF0JFFMuv8ziPR6cac8EL5O89lK9CH9iKS1Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Folder holding license.dat and branding.json; it falls back to the application data root
        /// when no directory is given.
        /// </summary>
        private readonly string _dataDir;
        private readonly string _publicKeyXml;
        /// <summary>
        /// When set, it replaces the hardware-derived device code, so a key can be bound to a fixed
        /// code.
        /// </summary>
        private readonly string _machineCodeOverride;
        /// <summary>
        /// Clock used for issue and expiry checks; null means DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> _utcNowProvider;
        /// <summary>
        /// Stored and exposed through OnlineVerifier only; no validation path in this class calls
        /// it.
        /// </summary>
        private readonly ILicenseOnlineVerifier _onlineVerifier;

        /// <summary>
        /// Every dependency takes its default here.
        /// </summary>
        public LicenseService()
            : this(null, null, null, null, null)
        {
        }

        /// <summary>注入式建構子（單元測試、整合測試用）。</summary>
        public LicenseService(string dataDir, string publicKeyXml, string machineCodeOverride)
            : this(dataDir, publicKeyXml, machineCodeOverride, null, null)
        {
        }

        public LicenseService(
            string dataDir,
            string publicKeyXml,
            string machineCodeOverride,
            Func<DateTime> utcNowProvider,
            ILicenseOnlineVerifier onlineVerifier)
        {
            _dataDir = !string.IsNullOrWhiteSpace(dataDir) ? dataDir : ElevationService.GetAppDataRoot();
            // Only null falls back to the embedded key; an empty or whitespace string is kept, and
            // VerifyToken then reports INVALID_SIGNATURE for every key.
            _publicKeyXml = publicKeyXml ?? EmbeddedRsaPublicKeyXml;
            _machineCodeOverride = machineCodeOverride;
            _utcNowProvider = utcNowProvider;
            _onlineVerifier = onlineVerifier ?? new OfflineStubLicenseOnlineVerifier();
        }

        public static LicenseService Default
        {
            get
            {
                lock (DefaultLock)
                {
                    if (_defaultInstance == null) _defaultInstance = new LicenseService();
                    return _defaultInstance;
                }
            }
        }

        public ILicenseOnlineVerifier OnlineVerifier => _onlineVerifier;

        public string GetLicenseFilePath()
        {
            return Path.Combine(_dataDir, "license.dat");
        }

        public string GetBrandingFilePath()
        {
            return Path.Combine(_dataDir, "branding.json");
        }

        public string GetMachineCode()
        {
            // Uses the same trim-and-uppercase that VerifyToken applies to the key's bound code,
            // so spacing or case never causes a mismatch.
            if (!string.IsNullOrWhiteSpace(_machineCodeOverride))
                return LicenseTokenCodec.NormalizeMachineCode(_machineCodeOverride);
            return MachineFingerprint.GetMachineCode();
        }

        private DateTime GetUtcNow()
        {
            if (_utcNowProvider != null) return _utcNowProvider();
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the stored key with whitespace and format characters stripped. It returns an
        /// empty string when the path is extended or UNC, the file is missing, the file or any
        /// parent is a reparse point, or reading throws, and VerifyToken treats that empty string
        /// as FREE_NO_LICENSE.
        /// </summary>
        public string GetRawLicenseToken()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (SafePathGuard.IsExtendedOrUncPath(path) || !File.Exists(path) || SafePathGuard.IsReparsePoint(path) || SafePathGuard.HasReparsePointInHierarchy(path)) return string.Empty;
                return LicenseTokenCodec.CleanRawToken(File.ReadAllText(path, System.Text.Encoding.UTF8));
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Nothing is cached, so a deleted file, a passed expiry date or a changed device code
        /// shows up on the very next check.
        /// </summary>
        public LicenseValidationResult ValidateCurrentLicense()
        {
            string raw = GetRawLicenseToken();
            return LicenseTokenCodec.VerifyToken(raw, _publicKeyXml, GetMachineCode(), GetUtcNow());
        }

        /// <summary>啟用授權：驗證通過後寫入本機授權檔，並傳回驗證結果。</summary>
        public LicenseValidationResult ActivateLicense(string rawToken)
        {
            // Verifying before touching disk means an invalid key never overwrites a working
            // licence file.
            LicenseValidationResult result = LicenseTokenCodec.VerifyToken(rawToken, _publicKeyXml, GetMachineCode(), GetUtcNow());
            if (!result.IsValid) return result;

            try
            {
                string clean = LicenseTokenCodec.CleanRawToken(rawToken);
                string path = GetLicenseFilePath();
                // IsExistingReparsePoint is used because the file may not exist yet; the throw
                // lands in the catch below and becomes an ERROR result.
                if (SafePathGuard.IsExtendedOrUncPath(path) || SafePathGuard.IsExistingReparsePoint(path) || SafePathGuard.HasReparsePointInHierarchy(path))
                {
                    throw new UnauthorizedAccessException("授權檔路徑包含符號連結或無效位置，已拒絕寫入。");
                }

                // Stores the cleaned form, which is exactly what GetRawLicenseToken later returns,
                // so the saved text verifies the same way.
                JsonHelper.WriteTextFileAtomic(path, clean);
                return result;
            }
            catch (Exception ex)
            {
                // The key itself verified, but the returned result is not valid, so a failed write
                // counts as a failed activation.
                return new LicenseValidationResult
                {
                    StatusCode = "ERROR",
                    StatusMessage = "無法寫入本機授權檔：" + ex.Message
                };
            }
        }

        /// <summary>
        /// Any delete error is swallowed, so the caller cannot tell whether the file was removed;
        /// the next ValidateCurrentLicense call shows the real state.
        /// </summary>
        public void DeactivateLicense()
        {
            try
            {
                string path = GetLicenseFilePath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only UserTemp and WindowsTemp count, ignoring case and surrounding spaces; null or blank
        /// gives false.
        /// </summary>
        public static bool IsJunkCategoryFree(string categoryId)
        {
            if (string.IsNullOrWhiteSpace(categoryId)) return false;
            return string.Equals(categoryId.Trim(), "UserTemp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryId.Trim(), "WindowsTemp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Branding needs the Technician tier exactly, while every other feature needs any paid
        /// tier; for example, a valid Family key passes other features but not
        /// TechnicianShopBranding.
        /// </summary>
        public bool IsFeatureAllowed(LicenseFeature feature, out LicenseValidationResult validation)
        {
            validation = ValidateCurrentLicense();
            if (!validation.IsValid) return false;
            if (feature == LicenseFeature.TechnicianShopBranding)
            {
                return validation.Tier == LicenseTier.Technician;
            }
            return validation.IsPro;
        }

        /// <summary>
        /// Performs no licence check and never returns null: bad paths, a missing file, read
        /// failures or a null parse all give a new empty config.
        /// </summary>
        public ShopBrandingConfig LoadSavedShopBrandingRaw()
        {
            try
            {
                string path = GetBrandingFilePath();
                if (SafePathGuard.IsExtendedOrUncPath(path) || !File.Exists(path) || SafePathGuard.IsReparsePoint(path) || SafePathGuard.HasReparsePointInHierarchy(path)) return new ShopBrandingConfig();
                var cfg = JsonHelper.ReadJsonFile<ShopBrandingConfig>(path);
                return cfg ?? new ShopBrandingConfig();
            }
            catch
            {
                return new ShopBrandingConfig();
            }
        }

        public ShopBrandingConfig GetEffectiveShopBranding()
        {
            LicenseValidationResult validation;
            // Returns null both when the licence forbids branding and when the saved config is
            // empty, so callers need a single null check before adding a footer.
            if (!IsFeatureAllowed(LicenseFeature.TechnicianShopBranding, out validation)) return null;

            ShopBrandingConfig cfg = LoadSavedShopBrandingRaw();
            if (cfg == null || cfg.IsEmpty()) return null;
            return cfg;
        }

        public bool SaveShopBranding(ShopBrandingConfig config, out string error)
        {
            error = string.Empty;
            LicenseValidationResult validation;
            if (!IsFeatureAllowed(LicenseFeature.TechnicianShopBranding, out validation))
            {
                error = "自訂報告店家頁尾為「技術員／維修店家版」專屬功能，請先啟用技術員授權。";
                return false;
            }

            try
            {
                // A null config saves an empty one; otherwise the caller's own object is trimmed
                // in place before being written.
                ShopBrandingConfig cfg = config ?? new ShopBrandingConfig();
                // The limits apply after trimming, counted in characters: 80 for the name, 120 for
                // the contact and 200 for the note.
                cfg.ShopName = TrimLimit(cfg.ShopName, 80);
                cfg.ContactInfo = TrimLimit(cfg.ContactInfo, 120);
                cfg.FooterNote = TrimLimit(cfg.FooterNote, 200);
                JsonHelper.WriteJsonFileAtomic(GetBrandingFilePath(), cfg);
                return true;
            }
            catch (Exception ex)
            {
                error = "儲存店家頁尾設定失敗：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// For example, "  ABCD  " with maxLen 2 becomes "AB"; null or whitespace becomes an empty
        /// string, never null.
        /// </summary>
        private static string TrimLimit(string val, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(val)) return string.Empty;
            string t = val.Trim();
            if (t.Length > maxLen) return t.Substring(0, maxLen);
            return t;
        }
    }
}
