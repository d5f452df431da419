using System;
using System.IO;

namespace PrineTo.Services
{
    /// <summary>
    /// Где лаунчер хранит настройки, логи и кэш.
    ///
    /// Источник истины — она, а не `LauncherDirectory`: после перехода на Velopack лаунчер
    /// живёт в `%LocalAppData%\&lt;id&gt;\current\…` и переустанавливается обновлением.
    /// Запись рядом с exe там гонялась бы с эти обновлением и чистилась при снапшоте.
    ///
    /// Портабельный режим — переменная окружения TERRA_LAUNCHER_DATA_DIR. Если задана,
    /// движок берёт данные оттуда (тесты поднимают чистый движок отдельным каталогом, не
    /// трогая игру владельца).
    /// </summary>
    public static class AppPaths
    {
        public const string DataDirEnvVar   = "TERRA_LAUNCHER_DATA_DIR";
        public const string DefaultDirName  = "TerraLauncher";

        public static string DataDirectory
        {
            get
            {
                try
                {
                    // Overrides are intentionally local-only: production data remains in
                    // %LocalAppData%, while tests and the isolated visual harness use a
                    // controlled directory instead of the owner's game profile.
                    string v = Environment.GetEnvironmentVariable(DataDirEnvVar);
                    // An empty or whitespace-only value counts as unset.
                    if (!string.IsNullOrWhiteSpace(v))
                        return Path.GetFullPath(v.Trim().Trim('"'));
                }
                catch { }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    DefaultDirName);
            }
        }
    }
}
