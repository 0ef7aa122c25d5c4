/*
 * Loads the logo PNG embedded in the assembly at most once and hands it out as raw bytes, as a
 * base64 data URI string and as a frozen BitmapImage. It also builds a badge Border that shows
 * that image, or a letter when the image is missing. All three caches sit behind one lock.
 * GetLogoDataUri and GetBrandLogoImage call GetLogoPngBytes while already holding that lock, which
 * works because a C# lock can be re-entered by the same thread. A missing or unreadable resource
 * is remembered, so every later call returns null, or an empty string for the data URI, without
 * trying again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelviMex.UI
{
    /// <summary>
    /// PC Sentinel 電腦哨兵 — 視覺資產集中管理。
    /// 圓盒 Logo 以嵌入資源方式打包進 EXE，由此 static class 統一讀取與快取。
    /// </summary>
    public static class BrandAssets
    {
        /// <summary>
        /// Must equal the manifest resource name the build gives the embedded file. A mismatch
        /// makes GetManifestResourceStream return null, and every caller then takes its fallback.
        /// </summary>
        public const string LogoResourceName = "PelviMex.Assets.logo_shield.png";
        public const string BrandFullName = "PC Sentinel 電腦哨兵";
        public const string BrandFullNameWithEdition = BrandFullName + "（台灣安心版）";

        private static readonly object CacheLock = new object();
        /// <summary>
        /// _bytesLoaded and _imageLoaded record that a load was attempted, separately from the
        /// cached values, so a failed load that left its cache null is not retried.
        /// </summary>
        private static bool _bytesLoaded;
        private static byte[] _cachedPngBytes;
        private static string _cachedDataUri;
        private static bool _imageLoaded;
        // Typed object, not BitmapImage: a static field of a WPF type would keep this class from
        // loading where WPF is missing, and with it the logo bytes that the HTML report needs.
        private static object _cachedLogoImage;

        /// <summary>
        /// 嵌入 EXE 內的圓盒 Logo 原始 PNG bytes（只讀取一次並快取）。
        /// 找不到資源或讀取失敗會回傳 null，呼叫端必須做 null check。
        /// </summary>
        public static byte[] GetLogoPngBytes()
        {
            lock (CacheLock)
            {
                if (_bytesLoaded) return _cachedPngBytes;
                // Set before the read, so a missing resource or an exception still counts as
                // loaded and the stream is never opened a second time.
                _bytesLoaded = true;
                try
                {
                    Assembly asm = typeof(BrandAssets).Assembly;
                    // Returns null when no resource has this name; the bytes then stay null
                    // without throwing.
                    using (Stream stream = asm.GetManifestResourceStream(LogoResourceName))
                    {
                        if (stream != null)
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                _cachedPngBytes = ms.ToArray();
                            }
                        }
                    }
                }
                catch
                {
                    _cachedPngBytes = null;
                }
                return _cachedPngBytes;
            }
        }

        /// <summary>
        /// 把嵌入 PNG 編碼成 data URI。
        /// 一次性轉換後快取；找不到資源回傳空字串。
        /// </summary>
        public static string GetLogoDataUri()
        {
            lock (CacheLock)
            {
                // A null field means not computed yet. Once it is set, even to an empty string,
                // later calls return it without re-reading or re-encoding the bytes.
                if (_cachedDataUri != null) return _cachedDataUri;
                byte[] bytes = GetLogoPngBytes();
                if (bytes != null && bytes.Length > 0)
                {
                    _cachedDataUri = "data:image/png;base64," + Convert.ToBase64String(bytes);
                }
                else
                {
                    _cachedDataUri = string.Empty;
                }
                return _cachedDataUri;
            }
        }

        /// <summary>
        /// 已凍結的 WPF BitmapImage（只建立一次並快取），供視窗圖示與 Image 控件共用。
        /// 找不到資源或解碼失敗時回傳 null。
        /// </summary>
        public static BitmapImage GetBrandLogoImage()
        {
            lock (CacheLock)
            {
                if (_imageLoaded) return (BitmapImage)_cachedLogoImage;
                _imageLoaded = true;
                try
                {
                    byte[] bytes = GetLogoPngBytes();
                    if (bytes != null && bytes.Length > 0)
                    {
                        using (MemoryStream ms = new MemoryStream(bytes))
                        {
                            BitmapImage image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad decodes the whole stream during EndInit, which is why the
                            // MemoryStream can be disposed right after. Freeze makes the image
                            // immutable, so one instance can be shared by many elements and across
                            // threads.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = ms;
                            image.EndInit();
                            image.Freeze();
                            _cachedLogoImage = image;
                        }
                    }
                }
                catch
                {
                    _cachedLogoImage = null;
                }
                return (BitmapImage)_cachedLogoImage;
            }
        }

        /// <summary>
        /// 建立品牌標誌 UI 組件（白底圓角 Border + 圓盒 Logo Image）。
        /// 找不到資源或解碼失敗時退回在白底圓盒中放一個深藍色字母 S。
        /// </summary>
        public static Border CreateShieldBadge(double imageSize, double cornerRadius, Thickness padding)
        {
            // A new Border is built on every call, because a WPF element can have only one parent;
            // only the frozen image inside is shared.
            Border badge = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new System.Windows.CornerRadius(cornerRadius),
                Padding = padding,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // Goes through the same cache, so a failed decode is not retried here and every badge
            // takes the letter fallback.
            BitmapImage logoImg = GetBrandLogoImage();
            if (logoImg != null)
            {
                Image img = new Image
                {
                    Source = logoImg,
                    Width = imageSize,
                    Height = imageSize,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
                RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                badge.Child = img;
            }
            else
            {
                // The font size is 60% of imageSize with a floor of 14. The 38 used by the
                // activation header gives 22.8, and any size below about 23.3 gives 14.
                System.Windows.Controls.TextBlock fallback = new System.Windows.Controls.TextBlock
                {
                    Text = "S",
                    FontFamily = UiHelpers.MainFont,
                    FontSize = Math.Max(14d, imageSize * 0.6),
                    FontWeight = System.Windows.FontWeights.ExtraBold,
                    Foreground = UiHelpers.BrushFromHex("#11274B"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                badge.Child = fallback;
            }
            return badge;
        }
    }
}
