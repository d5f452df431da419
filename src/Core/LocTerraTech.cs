/*
 * Gives English text for the Russian messages raised by the account, download, client-integrity
 * and system-check code, held in one static dictionary that is filled when the type is
 * initialized. A lookup succeeds only on an exact match, because the default string comparer is
 * ordinal and case-sensitive: a changed letter, space, dash or final period in the Russian text
 * makes the key miss. For that reason, closely related messages are separate keys. For example,
 * the short tester-only Arena Copium text and the longer one that adds a request to contact the
 * administrator are two entries, and neither matches the other.
 */
using System.Collections.Generic;

namespace PrineTo.Core
{
    /// <summary>
    /// Сервисы: ошибки аккаунта Velletor, подписанного выпуска, целостности клиента, системы.
    /// Ключи — русские исходные строки (как в коде/XAML), значения — английские;
    /// плейсхолдеры <c>{0}</c>/<c>{1}</c> — те же, что в ключе. Ключ не повторяет LocEn, LocEnClientChoice
    /// и другие таблицы LocTerra*.
    /// </summary>
    public static class LocTerraTech
    {
        /// <summary>
        /// Entries use indexer assignment, so a key written twice does not throw; the later value
        /// silently replaces the earlier one, whereas Add would fail during type initialization.
        /// The field is readonly but the dictionary is not, so any code can still add or change
        /// entries, and Dictionary supports many concurrent readers only while nobody writes. The
        /// two Velletor sign-in prompts differ only by a final word, so each needs its own entry to
        /// be translated.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- VelletorAccountService.cs: VelletorLoginException (показывается в MessageText) ----
            ["Неверный ответ сайта Velletor."] = "Invalid response from the Velletor site.",
            ["Срок подтверждения истёк. Начните вход заново."] = "The confirmation has expired. Start signing in again.",
            ["Войдите в аккаунт Velletor."] = "Sign in to your Velletor account.",
            ["Войдите в аккаунт Velletor заново."] = "Sign in to your Velletor account again.",
            ["Игровой аккаунт ещё не готов. Повторите вход."] = "The game account is not ready yet. Sign in again.",
            ["Недопустимый адрес файлов Arena Copium."] = "Invalid Arena Copium file address.",
            ["Arena Copium: требуется действующий допуск тестера."] = "Arena Copium: valid tester access is required.",
            ["Неверный ответ раздачи Arena Copium."] = "Invalid response from the Arena Copium file server.",
            ["Аккаунт Velletor изменился. Войдите заново."] = "The Velletor account has changed. Sign in again.",
            ["Слишком большой ответ сайта Velletor."] = "The Velletor site response is too large.",
            ["Не удалось получить ответ сайта Velletor."] = "Couldn't get a response from the Velletor site.",
            ["Arena Copium: доступ только для одобренных тестеров. Обратитесь к администратору проекта."] =
                "Arena Copium: access for approved testers only. Contact the project administrator.",
            ["Вход не подтверждён. Повторите вход в Velletor."] = "Sign in was not confirmed. Sign in to Velletor again.",
            ["Сайт Velletor временно недоступен. Повторите попытку."] =
                "The Velletor site is temporarily unavailable. Try again.",

            // ---- DownloadService.cs / DownloadEngine.cs: ошибки задания загрузки (EngineResult.Error → DownloadError) ----
            ["Arena Copium: доступ только для одобренных тестеров."] = "Arena Copium: access for approved testers only.",
            ["Нет адреса подписанного выпуска."] = "The signed release has no address.",
            ["Выпуск не подтверждает файл."] = "The release does not confirm the file.",

            // ---- GameIntegrity.cs: установка и запуск клиента ----
            ["Временный файл клиента должен быть обычным файлом."] = "The temporary client file must be a regular file.",
            ["Недопустимые данные файла клиента."] = "Invalid client file data.",
            ["Неверная длина скачанного файла."] = "Wrong length of the downloaded file.",
            ["Не удалось закрепить папку клиента."] = "Couldn't lock the client folder.",
            ["В пути клиента обнаружена ссылка."] = "A link was found in the client path.",
            ["Недопустимый путь клиента."] = "Invalid client path.",
            ["Путь вне папки игры."] = "The path is outside the game folder.",
            ["К запуску допускается только 64-битный клиент проекта."] = "Only the project's 64-bit client may be launched.",
            ["Файл запуска отсутствует в подписанном списке."] = "The launch file is missing from the signed list.",
            ["Папка игры совпадает с папкой лаунчера. Выберите для игры отдельную папку."] =
                "The game folder is the launcher's folder. Choose a separate folder for the game.",

            // ---- SystemInfo.cs: X64UnavailableReason ----
            ["Для запуска игры требуется 64-битная Windows."] = "The game requires 64-bit Windows.",
            ["Для запуска 64-битного клиента на компьютере ARM требуется Windows 11."] =
                "The 64-bit client requires Windows 11 on an ARM computer.",
        };
    }
}
