/*
 * Decodes and checks serial keys of the form PCDC1-payload.signature, where both parts are
 * base64url and the signature is an RSA SHA-256 signature over the ASCII text of the payload part.
 * VerifyToken runs its checks in a fixed order: length, prefix, structure, decoding, signature,
 * payload content, tier, revocation, issue date, expiry and device binding. It returns at the
 * first failure with a status code, so EXPIRED or MACHINE_MISMATCH is only reported for a key
 * whose signature has already been proven. Revocation consults a built-in set plus an optional
 * list from the caller. Any exception becomes an ERROR result instead of escaping.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using PelviMex.Core.SystemUtil;

namespace PelviMex.Core.Licensing
{
    /// <summary>
    /// 授權序號解碼核心：支援離線 RSA 2048-bit 公鑰簽章驗證、機器碼綁定、到期與吊銷檢查。
    /// </summary>
    public static class LicenseTokenCodec
    {
        /// <summary>
        /// Turns the decoded payload bytes into JSON text.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Built-in revoked licence ids, compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> BuiltInRevokedLicenseIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A read-only copy taken from the built-in set when the type initializes, so callers can
        /// read the ids but cannot change the set through it.
        /// </summary>
        private static readonly IReadOnlyCollection<string> ReadOnlyRevokedView =
            new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string>(BuiltInRevokedLicenseIds));

        public static IReadOnlyCollection<string> RevokedLicenseIds => ReadOnlyRevokedView;

        public const string TokenPrefix = "PCDC1-";
        /// <summary>
        /// Applied to the raw input before any cleaning or decoding, which bounds the work done on
        /// pasted text.
        /// </summary>
        public const int MaxRawTokenLength = 8192;
        /// <summary>
        /// A 2048-bit RSA key yields 256-byte signatures; any other decoded length is rejected as
        /// INVALID_FORMAT before RSA is touched.
        /// </summary>
        public const int ExpectedRsaSignatureBytes = 256;

        /// <summary>
        /// The trimmed id is matched first against the built-in set, then against each non-blank,
        /// trimmed entry of the custom list, ignoring case. A null or blank id is never revoked,
        /// and a null list is skipped.
        /// </summary>
        public static bool IsLicenseIdRevoked(string id, ICollection<string> customRevokedList)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            string trimmed = id.Trim();
            if (BuiltInRevokedLicenseIds.Contains(trimmed)) return true;
            if (customRevokedList != null)
            {
                foreach (string item in customRevokedList)
                {
                    if (!string.IsNullOrWhiteSpace(item) && string.Equals(trimmed, item.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        public static string NormalizeMachineCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            return code.Trim().ToUpperInvariant();
        }

        public static string Base64UrlEncode(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            string b64 = Convert.ToBase64String(data);
            // For example, the single byte 0xFB encodes as "+w==", which becomes "-w"; null or
            // empty input gives an empty string.
            return b64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static bool TryBase64UrlDecode(string input, out byte[] output)
        {
            output = null;
            if (string.IsNullOrWhiteSpace(input)) return false;
            try
            {
                string b64 = input.Trim()
                    .Replace('-', '+')
                    .Replace('_', '/');
                // Padding is restored from the length mod 4: a remainder of 2 needs "==", 3 needs
                // "=", and 0 needs none. A remainder of 1 cannot come from whole bytes, so it
                // fails; for example, "-w" becomes "+w==".
                int mod = b64.Length % 4;
                if (mod == 2) b64 += "==";
                else if (mod == 3) b64 += "=";
                else if (mod == 1) return false;
                output = Convert.FromBase64String(b64);
                // Re-encoding and comparing lets only the canonical spelling pass. Inputs such as
                // "+w", "-w==", text with inner spaces, or a last character carrying unused bits
                // all decode but fail here, so each signature has exactly one accepted text.
                if (!string.Equals(Base64UrlEncode(output), input.Trim(), StringComparison.Ordinal))
                {
                    output = null;
                    return false;
                }
                return true;
            }
            catch
            {
                output = null;
                return false;
            }
        }

        public static LicenseValidationResult VerifyToken(string rawToken, string publicKeyXml, string currentMachineCode, DateTime utcNow)
        {
            return VerifyToken(rawToken, publicKeyXml, currentMachineCode, utcNow, null);
        }

        public static LicenseValidationResult VerifyToken(
            string rawToken,
            string publicKeyXml,
            string currentMachineCode,
            DateTime utcNow,
            ICollection<string> customRevokedList)
        {
            // Only the success path at the end sets IsValid, IsPro and Tier; every early return
            // leaves them as created.
            LicenseValidationResult result = new LicenseValidationResult();
            // 未輸入序號：以免費版執行
            if (string.IsNullOrWhiteSpace(rawToken))
            {
                result.StatusCode = "FREE_NO_LICENSE";
                result.StatusMessage = "尚未輸入專業版序號，目前以免費體驗版執行。";
                return result;
            }

            // Checked against the raw length before whitespace is stripped, so a key padded past
            // 8192 characters is refused even if its cleaned form is short.
            if (rawToken.Length > MaxRawTokenLength)
            {
                result.StatusCode = "INVALID_FORMAT";
                result.StatusMessage = "序號長度超過上限（8192 字元），請確認未貼入多餘文字。";
                return result;
            }

            try
            {
                // Whitespace and Unicode format characters are stripped first, so keys split
                // across lines or copied with zero-width characters still parse.
                string cleaned = CleanRawToken(rawToken);
                if (!cleaned.StartsWith(TokenPrefix, StringComparison.Ordinal))
                {
                    result.StatusCode = "INVALID_FORMAT";
                    result.StatusMessage = "序號格式錯誤（必須以 PCDC1- 開頭）。";
                    return result;
                }

                string payloadAndSig = cleaned.Substring(TokenPrefix.Length);
                int dotIndex = payloadAndSig.IndexOf('.');
                // Exactly one dot with text on both sides is required. "abc.def" passes, while
                // ".def" (dot at 0), "abc." (dot last) and "a.b.c" (second dot) fail.
                if (dotIndex <= 0 || dotIndex >= payloadAndSig.Length - 1 || payloadAndSig.IndexOf('.', dotIndex + 1) >= 0)
                {
                    result.StatusCode = "INVALID_FORMAT";
                    result.StatusMessage = "序號結構損毀或不完整，請確認已完整複製整段序號。";
                    return result;
                }

                string payloadPart = payloadAndSig.Substring(0, dotIndex);
                string sigPart = payloadAndSig.Substring(dotIndex + 1);

                byte[] payloadJsonBytes;
                byte[] sigBytes;
                if (!TryBase64UrlDecode(payloadPart, out payloadJsonBytes) || !TryBase64UrlDecode(sigPart, out sigBytes)
                    || payloadJsonBytes == null || payloadJsonBytes.Length == 0
                    || sigBytes == null || sigBytes.Length != ExpectedRsaSignatureBytes)
                {
                    result.StatusCode = "INVALID_FORMAT";
                    result.StatusMessage = "序號編碼或簽章長度無效，請重新確認複製內容是否完整。";
                    return result;
                }

                if (string.IsNullOrWhiteSpace(publicKeyXml))
                {
                    result.StatusCode = "INVALID_SIGNATURE";
                    result.StatusMessage = "本機公鑰未初始化，無法驗證授權簽章。";
                    return result;
                }

                // The signature covers the base64url payload text as it appears in the key, not
                // the decoded JSON, so the ASCII bytes of payloadPart are what get hashed.
                byte[] dataBytes = Encoding.ASCII.GetBytes(payloadPart);
                bool sigVerified = false;
                CspParameters csp = new CspParameters(24);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
                {
                    // Keeps the imported public key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                    {
                        // Verifies a SHA-256 hash with PKCS#1 v1.5 signature padding, the scheme
                        // RSACryptoServiceProvider uses for signatures.
                        sigVerified = rsa.VerifyData(dataBytes, sha, sigBytes);
                    }
                }

                if (!sigVerified)
                {
                    result.StatusCode = "INVALID_SIGNATURE";
                    result.StatusMessage = "授權簽章驗證失敗，此序號無效或已遭竄改。";
                    return result;
                }

                // Every check from here on reads content that the signature has already covered.
                string payloadJson = Utf8NoBom.GetString(payloadJsonBytes);
                LicensePayload payload = JsonHelper.Deserialize<LicensePayload>(payloadJson);
                // Only payload version 1 with a non-blank id is accepted.
                if (payload == null || payload.v != 1 || string.IsNullOrWhiteSpace(payload.id))
                {
                    result.StatusCode = "INVALID_PAYLOAD";
                    result.StatusMessage = "授權內容版本或編號無效。";
                    return result;
                }

                LicenseTier parsedTier;
                if (!TryParsePaidTier(payload.tier, out parsedTier))
                {
                    result.StatusCode = "INVALID_PAYLOAD";
                    result.StatusMessage = "授權方案等級無效。";
                    return result;
                }

                // 個人專業版 = 一台電腦一組，必須綁定機器碼
                if (parsedTier == LicenseTier.Personal && !payload.bindMachine)
                {
                    result.StatusCode = "INVALID_PAYLOAD";
                    result.StatusMessage = "個人專業版授權必須啟用裝置綁定。";
                    return result;
                }

                if (IsLicenseIdRevoked(payload.id, customRevokedList))
                {
                    // Revoked, not-yet-valid, expired and mismatched results carry the payload for
                    // display; format and content failures do not.
                    result.Payload = payload;
                    result.StatusCode = "REVOKED";
                    result.StatusMessage = "此授權序號已被停用或吊銷，如有疑問請聯繫客服。";
                    return result;
                }

                DateTime utcVerification;
                // Normalizes the clock to UTC: Local values are converted, Unspecified values are
                // taken to be UTC and only relabelled, and UTC values pass unchanged.
                if (utcNow.Kind == DateTimeKind.Local)
                    utcVerification = utcNow.ToUniversalTime();
                else if (utcNow.Kind == DateTimeKind.Unspecified)
                    utcVerification = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
                else
                    utcVerification = utcNow;
                DateTime issuedDate;
                // The format must match yyyy-MM-dd exactly in invariant culture, so a value like
                // "2024-3-5" fails.
                if (string.IsNullOrWhiteSpace(payload.issued) || !DateTime.TryParseExact(payload.issued.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out issuedDate))
                {
                    result.StatusCode = "INVALID_PAYLOAD";
                    result.StatusMessage = "授權簽發日期格式或年份無效。";
                    return result;
                }
                // Issue years before 2020 get the same message as an unparsable date.
                if (issuedDate.Year < 2020)
                {
                    result.StatusCode = "INVALID_PAYLOAD";
                    result.StatusMessage = "授權簽發日期格式或年份無效。";
                    return result;
                }

                // Allows one day of lead: an issue date one day after today's UTC date still
                // passes, while two days after gives NOT_YET_VALID.
                if (utcVerification.Date < issuedDate.Date.AddDays(-1))
                {
                    result.Payload = payload;
                    result.StatusCode = "NOT_YET_VALID";
                    result.StatusMessage = string.Format("系統時間早於授權簽發日期（{0}），請校正電腦時鐘後重試。",
                        issuedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    return result;
                }

                DateTime expiryDate;
                // A blank or missing expiry means the key never expires.
                if (!string.IsNullOrWhiteSpace(payload.expires))
                {
                    if (!DateTime.TryParseExact(payload.expires.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDate))
                    {
                        result.StatusCode = "INVALID_PAYLOAD";
                        result.StatusMessage = "授權到期日格式錯誤。";
                        return result;
                    }
                    // An expiry before the issue date is rejected as a payload error even if the
                    // signature is valid.
                    if (expiryDate.Date < issuedDate.Date)
                    {
                        result.StatusCode = "INVALID_PAYLOAD";
                        result.StatusMessage = "授權到期日不可早於簽發日期。";
                        return result;
                    }
                    // The expiry day itself is still valid; the key fails from the next UTC day.
                    if (utcVerification.Date > expiryDate.Date)
                    {
                        result.Payload = payload;
                        result.StatusCode = "EXPIRED";
                        result.StatusMessage = string.Format("此授權已於 {0} 到期，請續約或更換有效序號。", payload.expires.Trim());
                        return result;
                    }
                }

                // Codes on both sides are normalized and compared ordinally. An empty code on
                // either side always counts as a mismatch, so a bound key never passes without a
                // usable local code, and the message shows the local code.
                if (payload.bindMachine)
                {
                    string target = NormalizeMachineCode(payload.machine);
                    string local = NormalizeMachineCode(currentMachineCode);
                    if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(local) || !string.Equals(target, local, StringComparison.Ordinal))
                    {
                        result.Payload = payload;
                        result.StatusCode = "MACHINE_MISMATCH";
                        result.StatusMessage = string.Format("此序號已綁定其他電腦（裝置碼不符，本機裝置碼為 {0}）。", local);
                        return result;
                    }
                }

                // IsPro is set for every valid paid tier, and IsFeatureAllowed relies on it for
                // features other than branding.
                result.IsValid = true;
                result.IsPro = true;
                result.Tier = parsedTier;
                result.TierDisplayName = LicenseValidationResult.GetTierDisplayName(parsedTier);
                result.Payload = payload;
                result.StatusCode = "OK";
                // Shows the customer name, or the licence id when no name is given.
                result.StatusMessage = string.Format("授權有效：{0}（{1}）", result.TierDisplayName, string.IsNullOrWhiteSpace(payload.customer) ? payload.id : payload.customer);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions, such as malformed public key XML, end here and yield a Free-tier
                // ERROR result that includes the exception text.
                result.IsValid = false;
                result.IsPro = false;
                result.Tier = LicenseTier.Free;
                result.TierDisplayName = LicenseValidationResult.GetTierDisplayName(LicenseTier.Free);
                result.StatusCode = "ERROR";
                result.StatusMessage = "授權驗證失敗：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Drops every whitespace character and every Unicode format-category character and keeps
        /// everything else unchanged, including letter case; null or empty gives an empty string.
        /// </summary>
        public static string CleanRawToken(string rawToken)
        {
            if (string.IsNullOrEmpty(rawToken)) return string.Empty;
            StringBuilder sb = new StringBuilder(rawToken.Length);
            for (int i = 0; i < rawToken.Length; i++)
            {
                char c = rawToken[i];
                if (char.IsWhiteSpace(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps Personal, Family and Technician, ignoring case and surrounding spaces. Any other
        /// text, including Free, fails, so a signed key can never grant the free tier.
        /// </summary>
        private static bool TryParsePaidTier(string tierText, out LicenseTier tier)
        {
            tier = LicenseTier.Free;
            if (string.IsNullOrWhiteSpace(tierText)) return false;
            string t = tierText.Trim();
            if (string.Equals(t, "Personal", StringComparison.OrdinalIgnoreCase))
            {
                tier = LicenseTier.Personal;
                return true;
            }
            if (string.Equals(t, "Family", StringComparison.OrdinalIgnoreCase))
            {
                tier = LicenseTier.Family;
                return true;
            }
            if (string.Equals(t, "Technician", StringComparison.OrdinalIgnoreCase))
            {
                tier = LicenseTier.Technician;
                return true;
            }
            return false;
        }
    }
}
