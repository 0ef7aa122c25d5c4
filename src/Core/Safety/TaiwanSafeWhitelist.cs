/*
 * Keeps a fixed, ordered list of protected keywords, each with a category, a reason and a match
 * mode, and reports whether a service or process falls under one of them. BuildEntries fills the
 * list once through AddKeywords when the static Entries field is initialized, and that list is
 * only read afterwards. Check walks the entries in order, applies each entry's match mode to the
 * name, display name and path or command, and returns the category and reason of the first hit.
 * IsProtected reduces that result to a bool, and ContainsTokenBoundary and ContainsIgnoreCase do
 * the case-insensitive text tests.
 */
using System;
using System.Collections.Generic;

namespace PelviMex.Core.Safety
{
    /// <summary>
    /// 台灣本地化白名單：關鍵字與需求回溯對照表
    /// </summary>
    public static class TaiwanSafeWhitelist
    {
        // 白名單關鍵字與匹配策略對照表
        private static List<WhitelistEntry> BuildEntries()
        {
            // Entries are appended in the order the groups appear, and Check stops at the first
            // hit, so this order decides which category and reason are reported. For example,
            // "BFE" is added under the antivirus group before the core-service group, so a service
            // named BFE reports the antivirus category.
            var list = new List<WhitelistEntry>();

            // [保護國人辦公與讀卡機核心服務]：避免用戶導致自然人憑證、工商憑證、線上報稅、健保卡讀取等公文憑證服務異常。
            // 台灣保護類別與白名單關鍵字
            // 1. 台灣憑證與讀卡機
            AddKeywords(list, "政府憑證與讀卡機", "台灣自然人憑證、健保卡或政府憑證元件（報稅與政府線上申辦必備）", WhitelistMatchMode.Substring, new[]
            {
                // 1. 台灣卡片與憑證介面 (內建/常見)
                "HiPKI", "HiCOS", "MOICA", "SCardSvr", "mNHIICC", "NHIICC", "CertPropSvc", "SCPolicySvc", "ScDeviceEnum",
                // 2. 元件/驅動關鍵字 (擴充)
                "SmartCard", "ICCard", "TWCA", "FISC"
            });

            // Token-boundary mode keeps these three-letter acronyms from matching inside longer
            // words. "C:\GCA\sign.exe" matches, but "AGCAT" does not.
            AddKeywords(list, "政府憑證與讀卡機", "台灣自然人憑證、健保卡或政府憑證元件（報稅與政府線上申辦必備）", WhitelistMatchMode.TokenBoundary, new[]
            {
                // 電子簽章庫與憑證中心 (GCA/HCA)
                "GCA", "HCA"
            });

            // [確保國人網路銀行與轉帳繳費安全元件]：防止停用銀行安全認證元件，導致用戶無法操作線上轉帳、繳稅、查詢。
            // 2. 台灣銀行與網銀安全元件
            AddKeywords(list, "台灣銀行與網銀安全元件", "台灣網路銀行或 WebATM 安全認證元件（轉帳繳費必備）", WhitelistMatchMode.Substring, new[]
            {
                // 銀行全域關鍵字
                "WebATM", "MegaWebATM", "HnbkNetBank", "BotWebATM", "PostWebATM",
                "FirstBank", "Cathay", "CTBC", "ESunBank", "ESunWebATM", "E.SUN", "Taishin", "Sinopac", "Fubon",
                "ChunghwaPost", "LandBank", "TcbBank", "TaiwanPay", "EBanking", "NetBank"
            });

            // Exact mode compares only the trimmed name and display name. " esun " matches, but a
            // path containing ESun does not match through this entry.
            AddKeywords(list, "台灣銀行與網銀安全元件", "台灣網路銀行或 WebATM 安全認證元件（轉帳繳費必備）", WhitelistMatchMode.Exact, new[]
            {
                // 玉山銀行
                "ESun"
            });

            // [維護企業與日常通訊暢通]：防止殺掉 LINE、Teams 背景程序，導致無法接收客戶重要訊息、訂單、客服通知。
            // 3. 日常與辦公通訊軟體
            AddKeywords(list, "日常與辦公通訊軟體", "日常聯絡或企業即時通訊軟體，避免漏接重要訊息", WhitelistMatchMode.Substring, new[]
            {
                // Team+ 與 Microsoft Teams
                "team+", "TeamPlus", "ms-teams", "Microsoft Teams"
            });

            // Name-only mode never looks at the path or command. LINE matches there only through
            // the folder-delimited substrings and the LINE.exe token added below.
            AddKeywords(list, "日常與辦公通訊軟體", "LINE 電腦版通訊元件，避免影響日常訊息與通話", WhitelistMatchMode.TokenBoundaryNameOnly, new[]
            {
                // LINE (Desktop)
                "LINE"
            });

            // A bare "Teams" must be the whole trimmed name or display name. Longer forms are
            // covered by the substring entries above.
            AddKeywords(list, "日常與辦公通訊軟體", "Teams 通訊元件，避免影響日常訊息與通話", WhitelistMatchMode.Exact, new[]
            {
                "Teams"
            });

            // Both slash styles are listed so that Windows paths and forward-slash command lines
            // are both caught. The match ignores case, so "\line\" also matches.
            AddKeywords(list, "日常與辦公通訊軟體", "LINE / Teams 通訊元件，避免影響日常訊息與通話", WhitelistMatchMode.Substring, new[]
            {
                @"\LINE\", @"/LINE/", "LineLauncher", "LineCall", @"\Teams\", @"/Teams/"
            });

            // Matching here covers all three fields, including the path. "C:\Apps\LINE.exe"
            // matches because '\' comes before the token and the string ends after it.
            AddKeywords(list, "日常與辦公通訊軟體", "LINE / Teams 通訊元件，避免影響日常訊息與通話", WhitelistMatchMode.TokenBoundary, new[]
            {
                // 帶 .exe 邊界的進程名
                "LINE.exe", "Teams.exe"
            });

            // [完整保護所有防毒套件與 Windows 防火牆]：嚴格防止停用任何資安監控，杜絕電腦主機遭受後續惡意勒索病毒攻擊。
            // 4. 資安防毒與防火牆 (嚴禁停用)
            AddKeywords(list, "防毒與系統安全防護", "Windows 內建防毒或第三方防毒防護核心，嚴禁停用", WhitelistMatchMode.Substring, new[]
            {
                // Windows Defender 與 Security Center 關鍵字
                "SecurityHealth", "WinDefend", "MsMpEng", "WdNisSvc", "MsSense.exe", "Windows Defender Advanced Threat Protection",
                // Windows Firewall (防火牆) 關鍵字
                "mpssvc", "wscsvc",
                // 第三方常見防毒軟體關鍵字
                "ESET", @"\ESET\", "ekrn.exe", "egui.exe", 
                "TrendMicro", "TMBMSRV", 
                "Kaspersky", "Bitdefender", "Avast", "Norton", "McAfee", "Malwarebytes", 
                "Sophos", "Avira", "Symantec", "CrowdStrike"
            });

            // These short names match only as the whole trimmed name or display name. Path forms
            // such as ekrn.exe and egui.exe are caught by the substring list above.
            AddKeywords(list, "防毒與系統安全防護", "Windows 防火牆與基礎篩選引擎，嚴禁停用", WhitelistMatchMode.Exact, new[]
            {
                // Windows Firewall 與 Base Filtering Engine
                "BFE", "Sense", 
                // ESET 精準關鍵字
                "egui", "ekrn"
            });

            // [保護專業繪圖軟體與商用軟體授權服務]：防止停用 AutoCAD / Office / 軟體金鑰授權核心，導致企業專業軟體無法開啟。
            // 5. 電腦專業軟體授權
            AddKeywords(list, "專業軟體授權服務", "AutoCAD / Office / 專業軟體授權核心服務，停用將導致軟體無法開啟", WhitelistMatchMode.Substring, new[]
            {
                // 1. AutoCAD / Autodesk (所有系列：FlexNet, Genuine Service, CAD License Manager)
                "FlexNet", "FNPLicensing", "AdskLicensing", "Autodesk Genuine", "Autodesk Licensing",
                // 2. Microsoft Office 授權服務 (OSPP 傳統, SPPSvc 啟動, C2R 服務)
                "osppsvc", "sppsvc", "ClickToRunSvc", "OfficeClickToRun",
                // 3. 軟體金鑰服務 (Sentinel HASP/LDK 驅動)
                "Sentinel LDK", "Sentinel HASP", "Sentinel Runtime", "SentinelKey", "SentinelOne", "hasplms", "HASP"
            });

            // Longer Sentinel names are matched by the substring entries above. Only a bare
            // "Sentinel" is handled here.
            AddKeywords(list, "專業軟體授權服務", "專業軟體授權核心服務，停用將導致軟體無法開啟", WhitelistMatchMode.Exact, new[]
            {
                // Sentinel 僅完全匹配 (避免以子字串誤判其他名稱)
                "Sentinel"
            });

            // [Windows 系統核心服務 (開機必需項目)]：嚴禁修改，否則系統啟動黑屏或當機。
            // Windows 核心與基礎運算與網路通訊服務
            AddKeywords(list, "Windows 核心系統服務", "Windows 作業系統運作必需的核心服務，嚴禁修改", WhitelistMatchMode.Exact, new[]
            {
                // RPC / DCOM 與系統管理
                "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "PlugPlay", "Power", "EventLog",
                // 加密與憑證
                "CryptSvc",
                // 網路與工作站 (DNS, DHCP, 網路標識, 伺服器連線)
                "Dhcp", "Dnscache", "NlaSvc", "Netman", "LanmanWorkstation", "LanmanServer",
                // 使用者設定與排程
                "ProfSvc", "UserManager", "Schedule", "W32Time", "AudioSrv", "AudioEndpointBuilder", "Spooler",
                // 介面主題與設定檔
                "Themes", "Winmgmt", "TrustedInstaller", "wuauserv", "BITS", "BrokerInfrastructure", "SystemEventsBroker", 
                "StateRepository", "Appinfo", "gpsvc", "CoreMessagingRegistrar", "TextInputManagementService", "nsi", "BFE", 
                "mpssvc", "WinDefend", 
                // 身分與金鑰管理
                "SCardSvr", "TermService", "VaultSvc", "KeyIso",
                // 硬碟磁碟與儲存驅動 (NVMe/AHCI/RAID)
                "stornvme", "storahci", "disk", "partmgr", "volmgr", "fvevol",
                // 網路堆疊與底層防毒驅動 (TCP/IP, AFD)
                "tcpip", "afd", "WdFilter", "WdBoot", "WlanSvc", 
                // 更新與網域、應用服務
                "UsoSvc", "Netlogon", "AppXSvc", "ClipSVC"
            });

            // [系統驅動與第三方輸入法核心執行緒]：保護台灣常用中文輸入法、音效、觸控板、顯示卡與儲存陣列驅動。
            // 核心輸入法、驅動與多媒體
            AddKeywords(list, "中文輸入法與核心驅動", "中文輸入法、音效、觸控板、儲存陣列或顯示卡核心驅動程式，保持系統正常操作", WhitelistMatchMode.Substring, new[]
            {
                // 輸入法 (微軟輸入法, 嘸蝦米, 酷音, PIME, 自然輸入法)
                "ctfmon", "ChsIME", "ChtIME", "Boshiamy", "Chewing", "PIME", "NaturalInput", 
                // 音效與觸控板驅動 (Realtek, Synaptics, ELAN, RTK AUD, NGU)
                "Realtek", "RtkAudUService", "RtkNGUI", "RAVBg64", "SynTPEnh", "ETDCtrl",
                // 顯卡驅動 (RadeonSoftware/AMD, NvContainer/NVIDIA)
                "RadeonSoftware", "AMDRSServ", "NvContainer", "NVDisplay",
                // 儲存陣列控制器
                "RstMwService"
            });

            // [常用企業級 VPN 服務與加密連線服務]：避免停用遠端辦公工具與安全網段，造成辦公室電腦遠端斷線。
            // 7. 企業 VPN 與安全連線
            AddKeywords(list, "VPN 與安全連線工具", "常用 VPN 或企業安全通道服務，避免停用導致遠端辦公斷線", WhitelistMatchMode.Substring, new[]
            {
                // VPN 工具
                "WireGuard", "Tailscale", "OpenVPN", "NordVPN"
            });

            // The order of the returned list is the priority order used by Check.
            return list;
        }

        /// <summary>
        /// 將一組關鍵字以相同的類別、原因與匹配策略加入白名單列表
        /// </summary>
        private static void AddKeywords(List<WhitelistEntry> list, string category, string reason, WhitelistMatchMode matchMode, string[] keywords)
        {
            // Each keyword becomes its own entry sharing the group's category, reason and mode.
            // The array order is kept.
            for (int i = 0; i < keywords.Length; i++)
            {
                list.Add(new WhitelistEntry(keywords[i], category, reason, matchMode));
            }
        }

        // 最終白名單列表
        private static readonly List<WhitelistEntry> Entries = BuildEntries();

        /// <summary>
        /// 判定指定的服務或行程（含名稱、顯示名稱、路徑或命令）是否落在台灣保護白名單中
        /// </summary>
        public static WhitelistMatchResult Check(string name, string displayName, string pathOrCommand)
        {
            // Null arguments become empty strings. Empty strings never match, because both helpers
            // return false for an empty source and Exact compares against non-empty keywords.
            string n = name ?? string.Empty;
            string d = displayName ?? string.Empty;
            string p = pathOrCommand ?? string.Empty;

            // A linear scan: the first entry that matches wins, and later entries are never
            // examined.
            for (int i = 0; i < Entries.Count; i++)
            {
                var entry = Entries[i];
                bool isMatch = false;

                if (entry.MatchMode == WhitelistMatchMode.Exact)
                {
                    // Only the name and display name are trimmed and compared, ignoring case. The
                    // path or command is never used in Exact mode.
                    isMatch = string.Equals(n.Trim(), entry.Keyword, StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(d.Trim(), entry.Keyword, StringComparison.OrdinalIgnoreCase);
                }
                else if (entry.MatchMode == WhitelistMatchMode.TokenBoundary)
                {
                    // The token must appear in at least one of the three fields with no ASCII
                    // letter or digit directly before or after it.
                    isMatch = ContainsTokenBoundary(n, entry.Keyword) ||
                              ContainsTokenBoundary(d, entry.Keyword) ||
                              ContainsTokenBoundary(p, entry.Keyword);
                }
                else if (entry.MatchMode == WhitelistMatchMode.TokenBoundaryNameOnly)
                {
                    // Same boundary rule as above, but the path or command is skipped.
                    isMatch = ContainsTokenBoundary(n, entry.Keyword) ||
                              ContainsTokenBoundary(d, entry.Keyword);
                }
                else
                {
                    // Any entry mode not handled above falls through to a plain case-insensitive
                    // substring test on all three fields.
                    isMatch = ContainsIgnoreCase(n, entry.Keyword) ||
                              ContainsIgnoreCase(d, entry.Keyword) ||
                              ContainsIgnoreCase(p, entry.Keyword);
                }

                // A new result carries the matching entry's category and reason.
                if (isMatch)
                {
                    return new WhitelistMatchResult
                    {
                        IsProtected = true,
                        Category = entry.Category,
                        Reason = entry.Reason
                    };
                }
            }

            // Reached only when no entry matched any field.
            return WhitelistMatchResult.NotProtected();
        }

        /// <summary>
        /// 快捷判斷該名稱是否在台灣安全白名單內
        /// </summary>
        public static bool IsProtected(string name, string displayName, string pathOrCommand)
        {
            // The category and reason are dropped, and only the protected flag is returned.
            var result = Check(name, displayName, pathOrCommand);
            return result.IsProtected;
        }

        /// <summary>
        /// 判斷字元是否為 ASCII 英數字 (A-Z, a-z, 0-9)，以體現單字英文詞彙界線
        /// </summary>
        private static bool IsAsciiAlphaNum(char ch)
        {
            // Only ASCII letters and digits count as word characters. Dots, underscores, hyphens,
            // spaces, slashes and non-ASCII characters such as Chinese text all act as boundaries,
            // so "LINE電腦版" matches LINE.
            return (ch >= 'A' && ch <= 'Z') ||
                   (ch >= 'a' && ch <= 'z') ||
                   (ch >= '0' && ch <= '9');
        }

        /// <summary>
        /// 判定指定的關鍵字（如 LINE）在來源字串中是否作為「獨立的詞彙」出現（不論大小寫，前後必須是非英數字符）
        /// 例如："LINE.exe" 為詞彙邊界；而 "Offline" 或 "mylineify.exe" 則不是
        /// </summary>
        private static bool ContainsTokenBoundary(string source, string token)
        {
            // Empty or null input on either side returns false instead of letting IndexOf report a
            // match at position 0.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(token)) return false;

            // 忽略大小寫搜尋索引
            int index = source.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                // The character just before the hit must be missing or non-alphanumeric. For
                // "Offline LINE", the first hit at index 3 is rejected because 'f' precedes it.
                bool boundaryBefore = (index == 0) || !IsAsciiAlphaNum(source[index - 1]);
                int endIndex = index + token.Length;
                // endIndex equal to the length means the token ends the string. Otherwise the
                // following character must be non-alphanumeric. In "Offline LINE", the next search
                // finds index 8, with a space before and the end after, so it matches.
                bool boundaryAfter = (endIndex >= source.Length) || !IsAsciiAlphaNum(source[endIndex]);

                if (boundaryBefore && boundaryAfter)
                {
                    return true;
                }

                // 繼續索引下一個可能的出現位置
                index = source.IndexOf(token, index + 1, StringComparison.OrdinalIgnoreCase);
            }

            // No occurrence had boundaries on both sides.
            return false;
        }

        /// <summary>
        /// Ordinal comparison ignoring case, with no culture rules applied to the keyword.
        /// </summary>
        private static bool ContainsIgnoreCase(string source, string value)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value)) return false;
            // The keyword may appear anywhere, even mid-word. "WireGuard" matches "C:\Program
            // Files\WireGuard\wireguard.exe".
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
