/*
 * Builds the service list from the registry's Services key and annotates each entry with live
 * status from the Service Control Manager. Scan first snapshots status and display name for every
 * service through ServiceController. It then walks the registry subkeys, keeps only entries with
 * certain Type bits, and joins the two sources by service name. FindServiceByEventName is a
 * separate lookup that matches a free-text name against a finished list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using PelviMex.Core.Safety;
using PelviMex.Models;

namespace PelviMex.Core.Scanners
{
    public class ServiceScanner
    {
        /// <summary>
        /// Works in two passes. The first is an exact, trimmed, case-insensitive match against
        /// ServiceName or DisplayName. If that fails, the text inside the last parentheses is tried
        /// the same way, so "Foo Service (FooSvc)" finds the item whose ServiceName is FooSvc.
        /// Empty parentheses, or a ")" before the last "(", skip the second pass, and null is
        /// returned when nothing matches.
        /// </summary>
        public static ServiceStatusItem FindServiceByEventName(IList<ServiceStatusItem> services, string nameFromEvent)
        {
            if (services == null || string.IsNullOrWhiteSpace(nameFromEvent)) return null;
            string needle = nameFromEvent.Trim();
            int i;
            for (i = 0; i < services.Count; i++)
            {
                ServiceStatusItem item = services[i];
                if (item == null) continue;
                if (string.Equals(item.ServiceName, needle, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.DisplayName, needle, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            int open = needle.LastIndexOf('(');
            int close = needle.LastIndexOf(')');
            if (open >= 0 && close > open + 1)
            {
                string inner = needle.Substring(open + 1, close - open - 1).Trim();
                for (i = 0; i < services.Count; i++)
                {
                    ServiceStatusItem item = services[i];
                    if (item == null) continue;
                    if (string.Equals(item.ServiceName, inner, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.DisplayName, inner, StringComparison.OrdinalIgnoreCase))
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts int, uint and long directly, plus any other value whose invariant text parses as
        /// an integer; null, unparsable values and conversion exceptions all return fallback.
        /// </summary>
        private static int TryParseRegistryInt(object raw, int fallback)
        {
            if (raw == null) return fallback;
            try
            {
                if (raw is int) return (int)raw;
                if (raw is uint) return (int)(uint)raw;
                if (raw is long) return (int)(long)raw;
                int parsed;
                if (int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    return parsed;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Status and display names are gathered first so the registry pass can look them up by
        /// key. If that phase fails, services are still listed, with CurrentState "Unknown" and no
        /// resolved display names.
        /// </summary>
        public List<ServiceStatusItem> Scan(List<string> warnings)
        {
            var services = new List<ServiceStatusItem>();
            var statusMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var displayMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var controllers = System.ServiceProcess.ServiceController.GetServices();
                for (int i = 0; i < controllers.Length; i++)
                {
                    var controller = controllers[i];
                    // Each controller is disposed right after its values are read; a failing
                    // Status read records "Unknown" instead of dropping the service.
                    using (controller)
                    {
                        try { statusMap[controller.ServiceName] = controller.Status.ToString(); }
                        catch { statusMap[controller.ServiceName] = "Unknown"; }
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(controller.DisplayName))
                                displayMap[controller.ServiceName] = controller.DisplayName;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                if (warnings != null) warnings.Add("讀取服務執行狀態略過：" + ex.Message);
            }

            try
            {
                using (var servicesRoot = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false))
                {
                    // Without the Services key the method returns an empty list and adds no
                    // warning.
                    if (servicesRoot == null) return services;

                    string[] subNames = servicesRoot.GetSubKeyNames();
                    for (int s = 0; s < subNames.Length; s++)
                    {
                        try
                        {
                            string key = subNames[s];
                            using (var sub = servicesRoot.OpenSubKey(key, false))
                            {
                                if (sub == null) continue;

                                object typeObj = sub.GetValue("Type");
                                if (typeObj == null) continue;

                                // Use robust registry dword parsing
                                int svcType = TryParseRegistryInt(typeObj, -1);
                                // Keeps only entries whose Type has bit 16 or bit 32 set: Type 16
                                // or 32 passes, Type 1 or 2 is skipped, and an unparsable Type
                                // (-1) is skipped too.
                                if (svcType < 0 || (svcType & 48) == 0) continue;

                                var item = new ServiceStatusItem();
                                item.ServiceName = key;

                                string displayName = sub.GetValue("DisplayName") as string;

                                // A blank or "@"-prefixed registry name is replaced by the
                                // controller's name when one was captured. Otherwise an "@" value
                                // is kept as-is, and only a blank one falls back to the key name
                                // below.
                                if (string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("@", StringComparison.Ordinal))
                                {
                                    string resolvedDisplay;
                                    if (displayMap.TryGetValue(key, out resolvedDisplay) && !string.IsNullOrWhiteSpace(resolvedDisplay))
                                    {
                                        displayName = resolvedDisplay;
                                    }
                                }

                                item.DisplayName = string.IsNullOrWhiteSpace(displayName) ? key : displayName;
                                item.ImagePath = sub.GetValue("ImagePath") as string ?? string.Empty;

                                // Use robust registry dword parsing
                                object startObj = sub.GetValue("Start");
                                // A missing or unreadable Start becomes 3, and DelayedAutostart
                                // becomes 0 below.
                                item.StartType = TryParseRegistryInt(startObj, 3);

                                object delayedObj = sub.GetValue("DelayedAutostart");
                                item.DelayedAutostart = TryParseRegistryInt(delayedObj, 0);

                                string state;
                                // Both maps ignore case, so a registry key that differs only in
                                // case still finds its live status.
                                item.CurrentState = statusMap.TryGetValue(key, out state) ? state : "Unknown";

                                var protection = TaiwanSafeWhitelist.Check(item.ServiceName, item.DisplayName, item.ImagePath);
                                item.IsProtected = protection.IsProtected;
                                // Reason is copied whether or not the entry is protected.
                                item.ProtectedReason = protection.Reason;

                                services.Add(item);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the registry pass keeps the items already added and records one
                // warning; failures inside a single subkey are dropped silently.
                if (warnings != null) warnings.Add("讀取系統服務登錄機碼略過：" + ex.Message);
            }

            return services;
        }
    }
}
