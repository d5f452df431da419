/*
 * Loads images by absolute URI and shares each one per URI and decode-width pair. The first call
 * decodes the image fully, freezes it and stores it under that key. Later calls return the stored
 * object, or the stored null if loading failed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using PrineTo.Services;

namespace PrineTo.UI
{
    public static class ImageCache
    {
        private static readonly Dictionary<string, BitmapImage> Cache =
            new Dictionary<string, BitmapImage>(StringComparer.Ordinal);

        public static BitmapImage Get(string uri, int decodeWidth = 0)
        {
            // An empty or null URI returns null and is not cached.
            if (string.IsNullOrEmpty(uri)) return null;
            // Widths are cached separately, for example "a.png" at width 900 uses the key
            // "a.png|900".
            string key = decodeWidth > 0 ? uri + "|" + decodeWidth : uri;
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var existing)) return existing;
            }

            BitmapImage img = null;
            try
            {
                img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(uri, UriKind.Absolute);
                img.CacheOption = BitmapCacheOption.OnLoad;   // файл можно заменить при обновлении
                if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
                img.EndInit();
                // Freezing makes the image read-only, so it can be used from threads other than
                // the one that loaded it.
                img.Freeze();   // общая текстура, доступна из любого потока
            }
            catch (Exception ex)
            {
                FileLogger.Error("Картинка оформления " + uri, ex);
                img = null;     // фон — элемент дизайна, без него лаунчер работает
            }

            // A failed load is stored as null, so a bad URI is not loaded again and keeps
            // returning null.
            lock (Cache) Cache[key] = img;
            return img;
        }
    }
}
