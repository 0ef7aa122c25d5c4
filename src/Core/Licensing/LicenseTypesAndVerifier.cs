/*
 * Holds the license data shapes: the tiers, the fields of a version-1 key payload, the result of
 * checking a key, and an online-verification contract whose only implementation here never
 * contacts a server. LicenseValidationResult starts in the free, invalid state and uses
 * GetTierDisplayName for its label. ShopBrandingConfig carries repair-shop text and reports
 * whether all of it is blank.
 */
namespace PelviMex.Core.Licensing
{
    /// <summary>
    /// Free is the enum's default value and the fallback label in GetTierDisplayName.
    /// </summary>
    public enum LicenseTier
    {
        Free,
        Personal,
        Family,
        Technician
    }

    /// <summary>
    /// 付費功能；LicenseService.IsFeatureAllowed 依授權等級判定是否開放。
    /// </summary>
    public enum LicenseFeature
    {
        OneClickOptimize,
        DeepJunkClean,
        DeepRepair,
        BackupRestore,
        TechnicianShopBranding
    }

    /// <summary>
    /// 線上金鑰驗證結果。
    /// </summary>
    public class OnlineLicenseVerificationResult
    {
        public bool ReachedServer { get; set; }
        public bool Revoked { get; set; }
        public string Message { get; set; }

        public OnlineLicenseVerificationResult()
        {
            ReachedServer = false;
            Revoked = false;
            Message = string.Empty;
        }
    }

    /// <summary>
    /// 線上授權驗證介面。
    /// </summary>
    public interface ILicenseOnlineVerifier
    {
        string OnlineEndpointUrl { get; }

        OnlineLicenseVerificationResult VerifyOnline(string token, string machineCode);
    }

    /// <summary>
    /// 離線純本地 Stub 實作（端點為空字串，不進行任何網路呼叫）。
    /// </summary>
    public class OfflineStubLicenseOnlineVerifier : ILicenseOnlineVerifier
    {
        /// <summary>
        /// Returns an empty endpoint. VerifyOnline ignores token and machineCode and always reports
        /// ReachedServer false and Revoked false with a fixed message.
        /// </summary>
        public string OnlineEndpointUrl
        {
            get { return string.Empty; }
        }

        public OnlineLicenseVerificationResult VerifyOnline(string token, string machineCode)
        {
            return new OnlineLicenseVerificationResult
            {
                ReachedServer = false,
                Revoked = false,
                Message = "目前為純離線 RSA-2048 驗證模式（未連線至雲端授權伺服器）。"
            };
        }
    }

    /// <summary>
    /// v=1 金鑰本體內容。
    /// </summary>
    public class LicensePayload
    {
        public int v { get; set; }                  // 金鑰版號，預設為 1
        public string id { get; set; }              // 授權序號
        public string tier { get; set; }            // 方案類型：Personal / Family / Technician
        public string customer { get; set; }        // 客戶 / 店家名稱
        public string seat { get; set; }            // 授權席位描述
        public bool bindMachine { get; set; }       // 是否強制硬體機碼綁定
        public string machine { get; set; }         // 機碼指紋
        public string issued { get; set; }          // 發證日
        public string expires { get; set; }         // 到期日

        /// <summary>
        /// Sets v to 1 and every string to empty, so a payload holds no null strings unless a
        /// caller assigns one.
        /// </summary>
        public LicensePayload()
        {
            v = 1;
            id = string.Empty;
            tier = string.Empty;
            customer = string.Empty;
            seat = string.Empty;
            bindMachine = false;
            machine = string.Empty;
            issued = string.Empty;
            expires = string.Empty;
        }
    }

    /// <summary>
    /// 金鑰簽章驗證之完整結果結構體
    /// </summary>
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsPro { get; set; }
        public LicenseTier Tier { get; set; }
        public string TierDisplayName { get; set; }
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public LicensePayload Payload { get; set; }

        /// <summary>
        /// A new result describes the no-license case: invalid, not pro, Free tier, status
        /// FREE_NO_LICENSE and a null payload.
        /// </summary>
        public LicenseValidationResult()
        {
            IsValid = false;
            IsPro = false;
            Tier = LicenseTier.Free;
            TierDisplayName = GetTierDisplayName(LicenseTier.Free);
            StatusCode = "FREE_NO_LICENSE";
            StatusMessage = "目前為免費體驗版";
            Payload = null;
        }

        /// <summary>
        /// 提供專屬繁體中文方案名稱
        /// </summary>
        public static string GetTierDisplayName(LicenseTier tier)
        {
            // Any tier not listed, including Free or an undefined enum value, returns the free
            // label.
            switch (tier)
            {
                case LicenseTier.Personal:
                    return "個人專業版";
                case LicenseTier.Family:
                    return "家庭 5 台專業版";
                case LicenseTier.Technician:
                    return "技術員／維修店家版";
                default:
                    return "免費體驗版";
            }
        }
    }

    /// <summary>
    /// 維修店家白標專屬設定。
    /// </summary>
    public class ShopBrandingConfig
    {
        public string ShopName { get; set; }
        public string ContactInfo { get; set; }
        public string FooterNote { get; set; }

        public ShopBrandingConfig()
        {
            ShopName = string.Empty;
            ContactInfo = string.Empty;
            FooterNote = string.Empty;
        }

        /// <summary>
        /// True only when all three fields are null, empty or whitespace; a single filled field
        /// makes the config non-empty.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrWhiteSpace(ShopName) && string.IsNullOrWhiteSpace(ContactInfo) && string.IsNullOrWhiteSpace(FooterNote);
        }
    }
}
