/*
 * Produces frozen WPF images from app resources, cached or downloaded icons, and arbitrary URLs,
 * using one shared HttpClient with a 20-second timeout. An icon lookup tries the embedded
 * resource, then a file under the data directory's icons folder, then a download, and finally the
 * bundled question-mark icon. The task for each normalized icon name is stored, so later requests
 * for that name reuse the same task and its result.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrineTo.Services
{
    public static class ImageService
    {
        private static readonly HttpClient Http;
        private static readonly ConcurrentDictionary<string, Task<ImageSource>> Icons = new ConcurrentDictionary<string, Task<ImageSource>>();
        private static readonly string IconDir;

        static ImageService()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            IconDir = Path.Combine(AppPaths.DataDirectory, "icons");
            Http.DefaultRequestHeaders.Add("User-Agent", Download.HttpTransport.UserAgent);
        }

        /// <summary>
        /// Returns null on any failure, such as a missing resource. OnLoad reads the image during
        /// EndInit, and Freeze makes the image usable from any thread.
        /// </summary>
        public static ImageSource Resource(string path)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,," + path, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>Иконка с wow.zamimg.com, с локальным кэшем.</summary>
        public static Task<ImageSource> Icon(string name)
        {
            name = (name ?? "").Trim().ToLowerInvariant();
            // Any name outside 2 to 80 lowercase letters, digits, underscores or hyphens becomes
            // the question-mark icon, so the name never carries path separators or URL characters.
            if (!Regex.IsMatch(name, "^[a-z0-9_\\-]{2,80}$"))
                name = "inv_misc_questionmark";
            return Icons.GetOrAdd(name, LoadIconAsync);
        }

        private static async Task<ImageSource> LoadIconAsync(string name)
        {
            var embedded = Resource("/Resources/Icons/" + name + ".jpg");
            if (embedded != null)
                return embedded;

            string file = Path.Combine(IconDir, name + ".jpg");
            try
            {
                // Cached files of 200 bytes or less are ignored and fetched again; read errors
                // also fall through to the download.
                if (File.Exists(file) && new FileInfo(file).Length > 200)
                    return FromBytes(File.ReadAllBytes(file), 0);
            }
            catch { }

            try
            {
                byte[] data = await Http.GetByteArrayAsync("https://wow.zamimg.com/images/wow/icons/large/" + name + ".jpg").ConfigureAwait(false);
                try
                {
                    Directory.CreateDirectory(IconDir);
                    // A failed cache write is ignored, and the downloaded image is still returned.
                    File.WriteAllBytes(file, data);
                }
                catch { }
                return FromBytes(data, 0);
            }
            catch
            {
                // Запасная иконка-вопрос лежит с лаунчером.
                return Resource("/Resources/Icons/inv_misc_questionmark.jpg");
            }
        }

        /// <summary>
        /// Downloads are not cached. The result is null for a blank URL or any failure, and a
        /// positive decodeWidth scales the decoded image to that pixel width.
        /// </summary>
        public static async Task<ImageSource> Remote(string url, int decodeWidth)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;
            try
            {
                byte[] data = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                return FromBytes(data, decodeWidth);
            }
            catch
            {
                return null;
            }
        }

        private static ImageSource FromBytes(byte[] data, int decodeWidth)
        {
            try
            {
                var bmp = new BitmapImage();
                // OnLoad is required because the MemoryStream is disposed right after EndInit.
                using (var ms = new MemoryStream(data))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    if (decodeWidth > 0)
                        bmp.DecodePixelWidth = decodeWidth;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze(); // кросс-поток: иконку могли качать не в UI-потоке
                return bmp;
            }
            catch { return null; }
        }
    }
}
