/*
 * Holds a second Russian-to-English table for choosing between the 32-bit and 64-bit client,
 * downloading its files, and the prompts shown after crashes. Loc.T reaches Map only after
 * LocEn.Map misses, so a key that also exists in LocEn gets LocEn's English value. Loc.Plural does
 * not search this table: a one|few|many key placed here is never used for plural forms, because
 * those keys only take effect in the tables Plural reads, such as LocEn.Map.
 */
using System.Collections.Generic;

namespace PrineTo.Core
{
    /// <summary>
    /// Выбор клиента: 64/32-битный клиент, очистка кэша, повторные диалоги выбора.
    /// Ключи — русские исходные строки, значения — английские.
    /// </summary>
    internal static class LocEnClientChoice
    {
        /// <summary>
        /// Keys must match the source text exactly, including typographic quotes, the ellipsis
        /// character and the ▾ arrow; the C# literal "Cache\\WDB, WDB64" holds a single backslash.
        /// Several entries are format strings used through Loc.F. For example, "64-битный клиент
        /// вылетел {0} {1} подряд." maps to "The 64-bit client crashed {0} times in a row.", which
        /// drops {1`}; string.Format ignores unused arguments, so a call with two arguments still
        /// succeeds. Because of the indexer initializer, a repeated key overwrites the earlier
        /// entry without an error.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- Карточки выбора клиента (кнопки и подсказки выбора 32/64 бит) ----
            ["64-бит"] = "64-bit",
            ["32-бит"] = "32-bit",
            ["Windows (сборка {0})"] = "Windows (build {0})",
            ["У вас 32-битная Windows — доступен только 32-битный клиент."] =
                "You have 32-bit Windows — only the 32-bit client is available.",
            ["На Windows 10 для ARM 64-битный клиент не запускается (нужна Windows 11) — доступен только 32-битный клиент."] =
                "The 64-bit client does not run on Windows 10 for ARM (Windows 11 is required) — only the 32-bit client is available.",
            ["64-битный клиент временно отключён сервером — доступен только 32-битный клиент."] =
                "The 64-bit client is temporarily disabled by the server — only the 32-bit client is available.",
            ["64 бит"] = "64-bit",
            ["32 бит"] = "32-bit",
            ["Ваша система: {0}."] = "Your system: {0}.",
            ["«Играть» запустит {0}."] = "PLAY will start {0}.",
            ["Valor64.exe (64 бит)"] = "Valor64.exe (64-bit)",
            ["Valor.exe (32 бит)"] = "Valor.exe (32-bit)",
            ["Сервер временно запускает по умолчанию 32 бит."] = "The server temporarily uses 32-bit by default.",
            ["Сменить: ▾ рядом с «ИГРАТЬ» или Настройки → Версия клиента."] =
                "To change: ▾ next to PLAY, or Settings → Client version.",
            // ---- Tooltips кнопок выбора клиента (меню ▾ и диалог) ----
            ["Выбрать 64 или 32 бит"] = "Choose 64-bit or 32-bit",
            ["Играть: 64 бит (рекомендуется)"] = "Play: 64-bit (recommended)",
            ["Valor64.exe — один раз, выбор не меняется"] = "Valor64.exe — this once, your choice stays the same",
            ["Играть: 32 бит"] = "Play: 32-bit",
            ["Valor.exe — если 64 бит вылетает или не запускается"] = "Valor.exe — if 64-bit crashes or won't start",
            ["Всегда запускать 32 бит"] = "Always start 32-bit",
            ["запоминается; без галочки лаунчер выбирает сам (64 бит)"] =
                "remembered; unchecked — the launcher decides (64-bit)",
            ["Игра теперь запускается в 64 бит (Valor64.exe). Если что-то не так — ▾ рядом с «ИГРАТЬ» → «Играть: 32 бит» или Настройки → Версия клиента."] =
                "The game now starts in 64-bit (Valor64.exe). If something is wrong — ▾ next to PLAY → “Play: 32-bit”, or Settings → Client version.",
            ["64-битный клиент завершился с ошибкой. Можно запустить 32 бит: ▾ рядом с «ИГРАТЬ»."] =
                "The 64-bit client exited with an error. You can start 32-bit: ▾ next to PLAY.",
            ["64-битный клиент завершился с ошибкой"] = "The 64-bit client exited with an error",
            ["Можно запустить 32 бит: стрелка рядом с «ИГРАТЬ» в лаунчере."] =
                "You can start 32-bit: the arrow next to PLAY in the launcher.",
            ["64 бит · будет скачан"] = "64-bit · will download",
            ["~16 МБ"] = "~16 MB",
            ["Файлы 64-битного клиента ещё не скачаны — лаунчер скачает их ({0}) перед запуском."] =
                "64-bit client files are not downloaded yet — the launcher will download them ({0}) before starting.",
            ["Файлов 64-битного клиента нет на сервере — запускается 32 бит."] =
                "The server does not provide the 64-bit client — 32-bit is started.",
            ["Файлов 64-битного клиента нет на сервере — запущен 32-битный."] =
                "The server does not provide the 64-bit client — the 32-bit one was started.",
            ["Файлов 64-битного клиента нет на сервере: {0}."] =
                "The server does not provide these 64-bit client files: {0}.",
            ["Идёт загрузка или проверка файлов — дождитесь её окончания и нажмите «ИГРАТЬ» снова."] =
                "Files are being downloaded or checked — wait until it finishes and press PLAY again.",
            ["Получаем список файлов 64-битного клиента…"] = "Getting the 64-bit client file list…",
            ["Не удалось получить список файлов с сервера — 64-битный клиент нельзя скачать. Проверьте интернет."] =
                "Couldn't get the file list from the server — the 64-bit client can't be downloaded. Check your internet connection.",
            ["ЗАГРУЗКА 64 БИТ"] = "DOWNLOADING 64-BIT",
            ["Скачиваем 64-битный клиент: {0}"] = "Downloading the 64-bit client: {0}",
            ["64-битный клиент скачан."] = "The 64-bit client has been downloaded.",
            ["64-битный клиент не скачан."] = "The 64-bit client was not downloaded.",
            ["Скачивание 64-битного клиента отменено."] = "The 64-bit client download was cancelled.",
            ["Не удалось скачать 64-битный клиент: {0}"] = "Couldn't download the 64-bit client: {0}",
            ["Файлы 64-битного клиента не прошли проверку после скачивания: {0}. Возможно, их удаляет антивирус — добавьте папку игры в исключения."] =
                "64-bit client files failed the check after downloading: {0}. An antivirus may be removing them — add the game folder to its exclusions.",
            ["64 бит ещё не скачан — лаунчер скачает его ({0}) перед запуском."] =
                "64-bit is not downloaded yet — the launcher will download it ({0}) before starting.",
            ["Файлы 64 бит не найдены на сервере — запускается 32 бит."] =
                "64-bit files were not found on the server — 32-bit is started.",

            // ---- ClientPickWindow (выбор 32/64 перед запуском) ----
            ["ВЕРСИЯ КЛИЕНТА"] = "CLIENT VERSION",
            ["Ваша система:"] = "Your system:",
            ["64 бит — Valor64.exe (рекомендуется)"] = "64-bit — Valor64.exe (recommended)",
            ["32 бит — Valor.exe"] = "32-bit — Valor.exe",
            ["Рекомендуем 64 бит: больше памяти, меньше вылетов в городах и рейдах. Если 64 бит вылетает или не запускается — выберите 32 бит."] =
                "We recommend 64-bit: more memory, fewer crashes in cities and raids. If 64-bit crashes or won't start, choose 32-bit.",
            ["Сервер временно запускает по умолчанию 32 бит. 64 бит можно выбрать вручную."] =
                "The server temporarily uses 32-bit by default. You can still choose 64-bit here.",

            // ---- SettingsWindow ----
            ["Очищать кэш игры (Cache\\WDB, WDB64) перед запуском"] = "Clear game cache (Cache\\WDB, WDB64) before launch",

            // ---- App.xaml.cs: разрешить 32 бит один раз ----
            ["Запустить 32 бит сейчас?"] = "Start 32-bit now?",
            ["Запустить 32 бит один раз?"] = "Start 32-bit this once?",
            ["Да — запустить 32 бит (один раз, выбор не меняется)."] =
                "Yes — start 32-bit (this once, your choice stays the same).",
            ["Нет — ничего не запускать."] = "No — don't start anything.",
            ["Прошлый запуск 64-битного клиента завершился с ошибкой."] =
                "The last run of the 64-bit client ended with an error.",
            ["Нет — снова запустить 64 бит."] = "No — start 64-bit again.",
            ["Отмена — ничего не запускать."] = "Cancel — don't start anything.",
            ["64-битный клиент вылетел {0} {1} подряд."] = "The 64-bit client crashed {0} times in a row.",
            ["Да — перейти на 32 бит (вернуть 64 бит можно в настройках или в меню стрелки рядом с «ИГРАТЬ»)."] =
                "Yes — switch to 32-bit (you can return to 64-bit in Settings or in the arrow menu next to PLAY).",

            // ---- App.xaml.cs: 64 бит завершился/не запустился со скрытого окна ----
            ["Не удалось запустить 64-битный клиент: {0}"] = "Couldn't start the 64-bit client: {0}",
            ["64-битный клиент закрылся сразу после запуска (код {0})."] =
                "The 64-bit client closed right after starting (exit code {0}).",
            ["64-битный клиент закрылся сразу после запуска с ошибкой."] =
                "The 64-bit client closed with an error right after starting.",

            // ---- MainWindow.xaml.cs: сообщения об окончании загрузки/обновления ----
            ["Игра сейчас запущена. Закройте её перед обновлением, иначе занятые файлы клиента не удастся заменить. Продолжить обновление?"] =
                "The game is running. Close it before updating, otherwise locked client files cannot be replaced. Continue the update?",
            ["Посторонних файлов: {0} — не удалены, подробности в журнале."] =
                "Foreign files: {0} — not removed, see the log for details.",
            [", посторонних файлов: {0} (не удалены)"] = ", foreign files: {0} (not removed)",
            ["Список файлов с сервера неполный — лишнее не удалено."] = "The server file list looks incomplete — extra files were not removed.",
            [", список сервера неполный — лишнее не удалено"] = ", the server file list looks incomplete — extra files were not removed",
            ["Загрузка не завершена. Скачанное сохранится и продолжится при следующем запуске. Закрыть?"] =
                "The download is not finished. Everything downloaded so far is kept and the download continues next time. Close?",
            ["Продолжаем загрузку…"] = "Resuming the download…",
            ["проверка файлов..."] = "verifying files...",
            ["ждём сервер..."] = "waiting for the server...",
            ["нет данных {0} с"] = "no data for {0} s",
            ["подключение... {0} с"] = "connecting... {0} s",
            ["Проверяем уже скачанные файлы: {0} из {1}"] = "Checking already downloaded files: {0} of {1}",
            ["Не удалось получить список файлов с сервера. Проверьте интернет и нажмите «Повторить»."] =
                "Couldn't get the file list from the server. Check your connection and press RETRY.",
            ["Недостаточно места на диске. Освободите место и нажмите «Повторить» — скачанное сохранится."] =
                "Not enough disk space. Free up some space and press RETRY — everything downloaded so far is kept.",
            ["Файл занят: закройте игру (Valor.exe/Valor64.exe) — установка продолжится сама"] =
                "A file is in use: close the game (Valor.exe/Valor64.exe) — the installation will continue by itself",
            ["файл занят — ждём..."] = "file in use — waiting...",
        };
    }
}
