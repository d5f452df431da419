/*
 * Pairs the Russian texts of file checking, installation, downloading, updating and download
 * failure reasons with English ones in one static dictionary. The dictionary is built once on
 * first use and grouped by the source that shows each string. Nothing here looks strings up or
 * formats them, so whatever happens to a text absent from the table is decided by the reading
 * code. English values may move placeholders around or change number notation, but they always use
 * the same indices as their keys.
 */
using System.Collections.Generic;

namespace PrineTo.Core
{
    /// <summary>
    /// Проверка файлов, установка, загрузка и обновление клиента (MainViewModel.FileCheck/.Download, DownloadService, DownloadEngine).
    /// Ключи — русские исходные строки (как в коде/XAML), значения — английские;
    /// плейсхолдеры <c>{0}</c>/<c>{1}</c> — те же, что в ключе. Ключ не повторяет LocEn, LocEnClientChoice
    /// и другие таблицы LocTerra*.
    /// </summary>
    public static class LocTerraFlow
    {
        /// <summary>
        /// Reordering works because string.Format fills by index: «на диске {0} свободно {1}» with
        /// C: and 12 GB gives "12 GB free on drive C:". A key without placeholders, such as «1,52
        /// ГБ / 4,10 ГБ  (файлов: 12/49)», matches only that exact text, double space included, and
        /// its value turns decimal commas into points. «Загрузка остановлена на {0} %…» drops the
        /// space before the sign, so 37 gives "Download stopped at 37%". The escaped \" in the last
        /// value yields straight quotes where other values use curly ones. «, посторонних файлов:
        /// {0} (не тронуты)» differs from the «(не удалены)» wording, so each is its own key.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- MainViewModel.FileCheck.cs: проверка файлов и решение (включая демо-экран) ----
            ["1,52 ГБ / 4,10 ГБ  (файлов: 12/49)"] = "1.52 GB / 4.10 GB  (files: 12/49)",
            ["УСТАНОВКА"] = "INSTALLATION",
            ["Скачаем {0}"] = "Will download {0}",
            ["на диске {0} свободно {1}"] = "{1} free on drive {0}",
            ["УСТАНОВИТЬ"] = "INSTALL",
            ["Проверено {0} · {1}"] = "Checked {0} · {1}",
            ["Нужно обновить: 3 файла."] = "Needs updating: 3 files.",
            ["Клиент готов к игре"] = "The client is ready to play",
            ["Узнаём размер клиента…"] = "Getting the client size…",
            ["Не удалось проверить файлы: {0}"] = "Couldn't check the files: {0}",
            [", посторонних файлов: {0} (не тронуты)"] = ", unknown files: {0} (left untouched)",
            ["Посторонних файлов: {0} — не тронуты, подробности в журнале."] =
                "Unknown files: {0} — left untouched, details are in the log.",
            [", список сервера неполный — лишнее не тронуто"] = ", the server list is incomplete — extra files left untouched",
            ["Список файлов с сервера неполный — лишнее не тронуто."] =
                "The file list from the server is incomplete — extra files were left untouched.",
            [", системная папка — лишнее не тронуто"] = ", system folder — extra files left untouched",
            ["Выбрана системная или корневая папка — посторонние файлы не тронуты."] =
                "A system or root folder is selected — unknown files were left untouched.",
            [", удалено лишних: {0}"] = ", extra files removed: {0}",
            ["Лишние файлы ({0}) удалены (Interface, WTF и Screenshots сохранены)."] =
                "Extra files ({0}) removed (Interface, WTF and Screenshots kept).",
            ["ФАЙЛЫ ПРОВЕРЕНЫ"] = "FILES CHECKED",
            ["Нет подключения к интернету."] = "No internet connection.",
            ["Сервер {0} прислал неверный список файлов — возможно, обслуживание."] =
                "The {0} server sent an invalid file list — possibly maintenance.",
            ["Сервер {0} не отвечает — возможно, обслуживание."] = "The {0} server is not responding — possibly maintenance.",
            ["НЕТ СВЯЗИ"] = "NO CONNECTION",
            ["Не удалось проверить обновления. Можно играть на текущей версии, но если сервер обновился, войти может не получиться."] =
                "Couldn't check for updates. You can play on the current version, but if the server has been updated, you may not be able to log in.",
            ["Не удалось получить список файлов {0}. Проверьте интернет и нажмите «Повторить»."] =
                "Couldn't get the {0} file list. Check your internet connection and press “Retry”.",
            ["ОСТАНОВЛЕНО"] = "STOPPED",
            ["Загрузка остановлена на {0} %. Скачанное сохранено · осталось {1}"] =
                "Download stopped at {0}%. Progress is saved · {1} left",
            ["ПРОДОЛЖИТЬ ЗАГРУЗКУ"] = "RESUME DOWNLOAD",
            ["Скачаем {0} (часть клиента уже есть)"] = "Will download {0} (part of the client is already here)",
            ["Не хватает места: для установки нужно {0}, а на диске {1} свободно {2}. Освободите место или выберите другую папку."] =
                "Not enough space: the installation needs {0}, but drive {1} has {2} free. Free up space or choose another folder.",
            ["В списке файлов {0} без контрольной суммы (MD5): {1}. Их подмену лаунчер не обнаружит — подробности в журнале."] =
                "The file list has {0} without a checksum (MD5): {1}. The launcher can't detect if they are replaced — details are in the log.",
            ["64-битный клиент временно отключён сервером."] = "The 64-bit client is temporarily disabled by the server.",

            // ---- MainViewModel.Download.cs: 64-битный клиент, обновление, загрузка, причины сбоя ----
            ["Вышло обновление клиента — скачиваем: {0}."] = "A client update is out — downloading: {0}.",
            ["Вышло обновление клиента — начинаем загрузку."] = "A client update is out — starting the download.",
            ["Папка игры: пустая — для новой установки, или папка с клиентом Brightvale"] =
                "Game folder: an empty one for a new installation, or a folder with the Brightvale client",
            ["Папка игры {0}: пустая — для новой установки, или папка с его клиентом"] =
                "{0} game folder: an empty one for a new installation, or a folder with its client",
            ["Выберите папку с Elvezo Online: пустую для новой установки или ту, где уже стоит клиент Brightvale"] =
                "Choose the Elvezo Online folder: an empty one for a new installation, or one that already has the Brightvale client",
            ["Выберите папку с сервером {0}: пустую для новой установки или папку его клиента"] =
                "Choose the folder for the {0} server: an empty one for a new installation, or its client folder",
            ["Обновить всё равно"] = "Update anyway",
            ["Выбрать другую папку"] = "Choose another folder",
            ["Не удалось получить список для загрузки Arena Copium."] = "Couldn't get the Arena Copium download list.",
            ["подключение…"] = "connecting…",
            ["Остановить загрузку? Скачанное ({0}) сохранится."] =
                "Stop the download? What has been downloaded ({0}) will be kept.",
            ["Остановить загрузку? Скачанное сохранится."] = "Stop the download? What has been downloaded will be kept.",
            ["Остановить"] = "Stop",
            ["Продолжить загрузку"] = "Continue download",
            ["Клиент в этой папке не найден — нажмите «Установить»."] = "No client was found in this folder — press “Install”.",
            ["часть файлов не скачана"] = "some files were not downloaded",
            ["файла нет на сервере"] = "the file is not on the server",
            ["файл убрали из списка сервера во время загрузки"] = "the file was removed from the server list during the download",
            ["файл на сервере не совпадает со списком файлов"] = "the file on the server does not match the file list",
            ["ошибка записи на диск — проверьте место и антивирус"] = "disk write error — check free space and the antivirus",
            ["файл на сервере сейчас обновляется — повторите позже"] =
                "the file on the server is being updated — try again later",
            ["недопустимый путь в списке файлов"] = "invalid path in the file list",
            ["скачаны не все файлы клиента"] = "not all client files were downloaded",
            ["сервер отвечает ошибкой"] = "the server responds with an error",
            ["сервер не отдал файл"] = "the server did not deliver the file",
            ["Не удалось записать адрес нашего сервера {0}. Запуск приостановлен."] =
                "Couldn't write our server address {0}. The launch is on hold.",
            ["Закройте игру, если она запущена из этой папки, и попробуйте снова. Подробности — в журнале."] =
                "Close the game if it is running from this folder and try again. Details are in the log.",

            // ---- DownloadService.cs / DownloadEngine.cs: ход загрузки и итог ----
            ["переподключение…"] = "reconnecting…",
            ["Ошибка загрузки"] = "Download error",
            ["Недостаточно места на диске {0} — нужно ещё {1}, свободно {2}. Освободите место и нажмите «Повторить» — скачанное сохранится."] =
                "Not enough space on drive {0} — {1} more is needed, {2} free. Free up some space and press “Retry” — everything downloaded so far is kept.",
            ["Завершено с ошибками: не скачано {0}: {1}"] = "Finished with errors: {0} not downloaded: {1}",
            ["и ещё {0}"] = "and {0} more",
            ["{0} из {1}"] = "{0} of {1}",
            ["Файл {0} занят (игра, антивирус или другая программа) — ждём освобождения"] =
                "File {0} is locked (the game, an antivirus or another program) — waiting for it to be released",

            // ---- MainViewModel.Launch.cs ----
            ["Часть файлов не скачана: {0}. Нажмите «Повторить»."] = "Some files were not downloaded: {0}. Press \"Retry\".",
        };
    }
}
