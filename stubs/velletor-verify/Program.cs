// velletor-verify: a STAND-IN for the real release verifier that the launcher starts as
//   velletor-verify.exe <source 0|1|2|3> <product launcher|arena|elvezo> <arch win-x86|win-x64> "<stateDir>"
// It checks NO signatures. It exists so that runs and tests on this machine have a working program
// with the same command line and output as the real one (ReleaseTrust.cs):
//   source 0/1: GET <mirrors[source]><product>/<arch>.json, require a JSON object whose "product" is
//               the requested product, keep a copy as <stateDir>/<product>-<arch>.json, print it.
//   source 2/3: print the kept copy (3 = the installed arena build; it uses the same copy).
// The mirrors come from velletor-verify.json beside the executable: {"mirrors":["http://...","http://..."]}.
// Success: descriptor bytes on stdout, exit 0. Failure: message on stderr and a positive exit code:
//   1 usage, 2 settings, 3 download, 4 bad descriptor, 5 no kept copy, 6 state dir I/O.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VelletorVerify
{
    internal static class Program
    {
        private const int MaxDescriptorBytes = 4 * 1024 * 1024;
        private const string SettingsName = "velletor-verify.json";

        private sealed class Failure : Exception
        {
            public int Code { get; }
            public Failure(int code, string message) : base(message) { Code = code; }
        }

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 4 || args[0].Length != 1 || args[0][0] < '0' || args[0][0] > '3')
                    throw new Failure(1, "usage: velletor-verify <source 0|1|2|3> <launcher|arena|elvezo> <win-x86|win-x64> <stateDir>");
                int source = args[0][0] - '0';
                string product = args[1], arch = args[2], stateDir = args[3];
                if (product != "launcher" && product != "arena" && product != "elvezo")
                    throw new Failure(1, "unknown product: " + product);
                if (arch != "win-x86" && arch != "win-x64")
                    throw new Failure(1, "unknown architecture: " + arch);
                if (stateDir.Trim().Length == 0) throw new Failure(1, "empty state directory");
                string kept = Path.Combine(stateDir, product + "-" + arch + ".json");

                byte[] descriptor;
                if (source >= 2)
                {
                    if (!File.Exists(kept)) throw new Failure(5, "no kept descriptor: " + kept);
                    descriptor = File.ReadAllBytes(kept);
                    Check(descriptor, product);
                }
                else
                {
                    string mirror = ReadMirror(source);
                    descriptor = Download(mirror + product + "/" + arch + ".json");
                    Check(descriptor, product);
                    Keep(stateDir, kept, descriptor);
                }
                using (Stream stdout = Console.OpenStandardOutput())
                {
                    stdout.Write(descriptor, 0, descriptor.Length);
                    stdout.Flush();
                }
                return 0;
            }
            catch (Failure f)
            {
                Console.Error.WriteLine("velletor-verify: " + f.Message);
                return f.Code;
            }
        }

        private static string ReadMirror(int source)
        {
            string path = Path.Combine(AppContext.BaseDirectory, SettingsName);
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                        !doc.RootElement.TryGetProperty("mirrors", out JsonElement mirrors) ||
                        mirrors.ValueKind != JsonValueKind.Array || mirrors.GetArrayLength() <= source ||
                        mirrors[source].ValueKind != JsonValueKind.String)
                        throw new Failure(2, "settings " + path + " need \"mirrors\": [url0, url1]");
                    string url = mirrors[source].GetString();
                    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                        throw new Failure(2, "mirror " + source + " is not an http(s) URL: " + url);
                    return url.EndsWith("/") ? url : url + "/";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                throw new Failure(2, "cannot read settings " + path + ": " + ex.Message);
            }
        }

        private static byte[] Download(string url)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                        throw new Failure(3, "GET " + url + " -> HTTP " + (int)response.StatusCode);
                    using (Stream body = response.Content.ReadAsStream())
                    using (var data = new MemoryStream())
                    {
                        var chunk = new byte[16 * 1024];
                        int n;
                        while ((n = body.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            if (data.Length + n > MaxDescriptorBytes) throw new Failure(4, "descriptor over 4 MiB: " + url);
                            data.Write(chunk, 0, n);
                        }
                        return data.ToArray();
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is OperationCanceledException)
            {
                throw new Failure(3, "GET " + url + " failed: " + ex.Message);
            }
        }

        private static void Check(byte[] descriptor, string product)
        {
            try
            {
                if (descriptor.Length > MaxDescriptorBytes) throw new Failure(4, "descriptor over 4 MiB");
                new UTF8Encoding(false, true).GetString(descriptor);
                using (JsonDocument doc = JsonDocument.Parse(descriptor))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                        !doc.RootElement.TryGetProperty("product", out JsonElement p) ||
                        p.ValueKind != JsonValueKind.String || p.GetString() != product)
                        throw new Failure(4, "descriptor does not name product \"" + product + "\"");
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is DecoderFallbackException)
            {
                throw new Failure(4, "descriptor is not valid JSON: " + ex.Message);
            }
        }

        private static void Keep(string stateDir, string kept, byte[] descriptor)
        {
            try
            {
                Directory.CreateDirectory(stateDir);
                string temp = kept + ".tmp";
                File.WriteAllBytes(temp, descriptor);
                File.Move(temp, kept, true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                throw new Failure(6, "cannot keep descriptor in " + stateDir + ": " + ex.Message);
            }
        }
    }
}
