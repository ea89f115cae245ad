/*
 * Resolves a preview PNG for a library family file and turns it into a WPF image, using two
 * caches. One is a folder of PNG files under the user's application data directory. The other is a
 * process-wide in-memory dictionary of decoded bitmaps keyed by path. GetThumbnailPath returns an
 * existing cached PNG or writes one from the first source that succeeds, and it records the path
 * on the item. LoadThumbnail decodes a path once and serves later calls from memory until
 * ClearCache empties it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using App.FamilyAnalysis;
using RalroLix.FamilyManager.Helpers;
using RalroLix.FamilyManager.Models;

namespace App.Health.Rules
{
    /// <summary>
    /// WPF BitmapImage memory cache & thumbnail generator service.
    /// </summary>
    public class FamilyThumbnailCache : IThumbnailService
    {
        /// <summary>
        /// The dictionary is static, so all instances share the same decoded bitmaps and
        /// ClearCache empties it for every one of them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage> _memoryCache = new ConcurrentDictionary<string, BitmapImage>();
        private readonly string _cacheFolder;

        public FamilyThumbnailCache()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The folder is created in the constructor, so the later writes can assume it exists.
            // CreateDirectory also creates any missing parent folders.
            _cacheFolder = Path.Combine(appData, Resources2.Messages.fpf(), Resources2.Messages.jvk(), Resources2.Messages.knu());
            if (!Directory.Exists(_cacheFolder))
            {
                Directory.CreateDirectory(_cacheFolder);
            }
        }

        // ==================================================================================
        // INSTANT THUMBNAIL PIPELINE (Generator, Persistence, & Cache Hit)
        // ==================================================================================

        /// <summary>
        /// Generates, loads, or resolves thumbnail previews using a multi-tier fallback strategy.
        /// </summary>
        public string GetThumbnailPath(FamilyItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FilePath)) return null;

            string cacheKey;
            // Without a FileHash, the key joins the file name without extension, a separator from
            // Resources2.Messages and the LastModified ticks, so editing the file yields a new key
            // and a new PNG. With a hash, identical files share one cached PNG.
            if (string.IsNullOrEmpty(item.FileHash))
            {
                cacheKey = $"{Path.GetFileNameWithoutExtension(item.FilePath)}{Resources2.Messages.fkk()}{item.LastModified.Ticks}";
            }
            else
            {
                cacheKey = item.FileHash;
            }

            string cachedPath = Path.Combine(_cacheFolder, cacheKey + Resources2.Messages.gmd());

            // 1. Return immediately if already generated in disk cache
            if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length > 0)
            {
                // An existing file of zero length is treated as absent and is regenerated over.
                item.ThumbnailPath = cachedPath;
                return cachedPath;
            }

            try
            {
                // 2. Tier 1: Windows Shell Thumbnail Extractor
                using (var shellBmp = ThumbnailHelper.ExtractShellThumbnail(item.FilePath, 256, 256))
                {
                    // Every tier writes to the same cachedPath, so the next call for this item
                    // takes the disk hit above. 256 by 256 is the size requested from the helpers.
                    if (shellBmp != null)
                    {
                        ThumbnailHelper.SaveBitmapToPng(shellBmp, cachedPath);
                        item.ThumbnailPath = cachedPath;
                        return cachedPath;
                    }
                }

                // 3. Tier 2: Embedded Native RFA Preview PNG
                var rfaHeader = OleFamilyReader.ReadRfaHeader(item.FilePath);
                // The preview bytes are written to disk unchanged, without being decoded or
                // resized.
                if (rfaHeader.PreviewPngBytes != null && rfaHeader.PreviewPngBytes.Length > 0)
                {
                    File.WriteAllBytes(cachedPath, rfaHeader.PreviewPngBytes);
                    item.ThumbnailPath = cachedPath;
                    return cachedPath;
                }

                // 4. Category placeholder fallback
                using (var placeholderBmp = ThumbnailHelper.GenerateCategoryPlaceholder(item.FamilyName, item.Category, 256, 256))
                {
                    // The placeholder always yields a file, so every item that reaches this tier
                    // gets a path unless something throws.
                    ThumbnailHelper.SaveBitmapToPng(placeholderBmp, cachedPath);
                    item.ThumbnailPath = cachedPath;
                    return cachedPath;
                }
            }
            catch
            {
                // A tier that throws does not fall through to the next tier. The method returns
                // null and leaves ThumbnailPath unchanged.
                return null;
            }
        }

        /// <summary>
        /// Resolves or instantly loads an optimized, frozen-memory WPF BitmapImage preview.
        /// </summary>
        public BitmapImage LoadThumbnail(string thumbPath)
        {
            // A missing file returns null even if its bitmap is still in memory, because the
            // existence check comes before the lookup.
            if (string.IsNullOrEmpty(thumbPath) || !File.Exists(thumbPath)) return null;

            // Entries are keyed by path only, so a file rewritten at the same path keeps returning
            // the old bitmap until ClearCache runs.
            if (_memoryCache.TryGetValue(thumbPath, out BitmapImage cachedImg))
            {
                return cachedImg;
            }

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(thumbPath, UriKind.Absolute);
                // Only the width is set, so the height is scaled to keep the aspect ratio. A
                // 256-pixel PNG therefore decodes 220 pixels wide.
                bitmap.DecodePixelWidth = 220; // Optimize cell render memory footprint
                bitmap.EndInit();
                // A frozen bitmap is read-only and can be used from threads other than the one
                // that created it.
                bitmap.Freeze(); // Cross-thread locking freeze

                // If two threads decode the same path at once, TryAdd keeps the first bitmap. The
                // other caller still gets its own uncached copy.
                _memoryCache.TryAdd(thumbPath, bitmap);
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clears session memory cache entirely.
        /// </summary>
        public void ClearCache()
        {
            _memoryCache.Clear();
        }
    }
}
