/*
 * Holds the main Russian-to-English tables for the launcher. Loc.T uses them only when the
 * language is English, and it searches Map first, before LocEnClientChoice and the other tables,
 * so a key here wins over the same key elsewhere. Lookup is by exact, case-sensitive text. When no
 * table matches, Loc.T goes through Patterns in array order and rewrites the text with the first
 * regex that matches. For example, the already formatted "ПОЧИНИТЬ (12)" becomes "REPAIR (12)",
 * while the unformatted "ПОЧИНИТЬ ({0})" is found in Map. Loc.Plural also reads Map, using keys
 * built as one|few|many.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PrineTo.Core
{
    /// <summary>
    /// Лаунчерские литералы → английский. Ключи — РУССКИЕ исходные строки (как в XAML/коде),
    /// значения — английские. Плюрализация: ключ из трёх русских форм через «|» → английские
    /// <c>"one|few|many"</c> (итоговый порядок задаётся при вызове <c>Loc.Plural</c>).
    /// Плейсхолдеры <c>{0}</c>/<c>{1}</c> нумеруются так же, как в русском ключе.
    /// Регекс-правила (<see cref="Patterns"/>) страхуют динамические фразы с числами.
    /// </summary>
    internal static class LocEn
    {
        /// <summary>
        /// Entries use the indexer initializer, so a repeated key replaces the earlier value
        /// instead of throwing. Loc.F formats the English value with the caller's arguments. If a
        /// placeholder index falls outside those arguments, string.Format throws FormatException
        /// and F falls back to the Russian format. Plural values are split on '|'. With Plural(3,
        /// "файл", "файла", "файлов") the key "файл|файла|файлов" yields "file|files|files", and
        /// the second part, "files", is returned; for 1 or -1 the first part, "file", is returned.
        /// Toggle entries such as "EN" → "RU" name the language being switched to, so the English
        /// UI shows "RU".
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- App.xaml.cs ----
            ["PrineTo уже запущен."] = "PrineTo is already running.",
            ["Критическая ошибка: {0}"] = "Critical error: {0}",
            ["Подробности сохранены в файл лога."] = "Details have been saved to the log file.",
            ["Пришлите его в поддержку: support@launcher.example"] = "Please send it to support: support@launcher.example",
            ["Ошибка PrineTo"] = "PrineTo error",
            ["Ошибка: {0}"] = "Error: {0}",
            ["Подробности сохранены в лог."] = "Details have been saved to the log.",
            ["Лаунчер в трее"] = "The launcher is in the tray",
            ["Он напомнит о мировом боссе, рестарте и событиях. Открыть — щелчок по значку."] =
                "It will remind you about the world boss, restarts and events. Click the icon to open it.",

            // ---- UpdateService.cs ----
            ["Недостаточно места на диске"] = "Not enough disk space",
            ["СКАЧИВАНИЕ"] = "DOWNLOADING",
            ["Загрузка завершена!"] = "Download complete!",
            ["Загрузка отменена"] = "Download cancelled",
            ["Все файлы актуальны!"] = "All files are up to date!",
            ["ОБНОВЛЕНИЕ"] = "UPDATING",
            ["Обновление завершено!"] = "Update complete!",
            ["Обновление отменено"] = "Update cancelled",
            ["подключение..."] = "connecting...",
            ["докачка..."] = "resuming...",
            ["Нет прогресса {0}/{1}: {2}"] = "No progress {0}/{1}: {2}",
            ["переподключение..."] = "reconnecting...",
            ["Таймаут подключения к серверу"] = "Connection to the server timed out",
            ["с"] = "s",
            ["мин"] = "min",
            ["ч"] = "h",
            ["д"] = "d",
            ["Б"] = "B",
            ["КБ"] = "KB",
            ["МБ"] = "MB",
            ["ГБ"] = "GB",
            ["МБ/с"] = "MB/s",
            ["КБ/с"] = "KB/s",
            ["файлов:"] = "files:",

            // ---- TrayController.cs (ContextMenuStrip) ----
            ["Открыть лаунчер"] = "Open launcher",
            ["Играть"] = "Play",
            ["Онлайн: …"] = "Online: …",
            ["Мировой босс: …"] = "World boss: …",
            ["Выход"] = "Exit",

            // ---- Uplink.cs ----
            ["Пустой манифест"] = "Empty manifest",

            // ---- SelfUpdateService.cs ----
            ["Таймаут запроса"] = "Request timed out",
            ["Запрос отменён"] = "Request cancelled",
            ["Папка не выбрана"] = "No folder selected",
            ["Установщик уже скачан, запуск..."] = "The installer is already downloaded, starting...",
            ["Загрузка обновления..."] = "Downloading the update...",
            ["Таймаут загрузки обновления (60 сек без данных)"] = "Update download timed out (no data for 60 seconds)",
            ["Проверка целостности..."] = "Verifying integrity...",
            ["Контрольная сумма установщика не совпадает. Ожидалось: {0}..., получено: {1}..."] =
                "The installer checksum doesn't match. Expected: {0}..., got: {1}...",
            ["Запуск установщика..."] = "Starting the installer...",

            // ---- SelfUpdateWindow.xaml.cs ----
            ["Обнаружен запущенный клиент игры. Закройте игру перед установкой обновления, иначе могут быть повреждены файлы. Продолжить?"] =
                "The game is running. Close it before installing the update, otherwise files may get corrupted. Continue?",
            ["Установка отменена пользователем"] = "Installation cancelled",
            ["Загрузка: {0} / {1}"] = "Downloading: {0} / {1}",

            // ---- MainWindow.xaml: статусы и оверлей ----
            ["ЗАГРУЗКА"] = "LOADING",
            ["Подключение к серверу…"] = "Connecting to the server…",
            ["ОБНОВИТЬ"] = "UPDATE",
            ["игроков"] = "players",
            ["Проверяем реалм…"] = "Checking the realm…",
            ["Мировой босс"] = "World Boss",
            ["узнаём, где он…"] = "locating…",
            ["Бонус дня"] = "Daily Bonus",
            ["Онлайн: {0} (А {1} · О {2})"] = "Online: {0} (A {1} · H {2})",
            ["Получаем настройки сервера…"] = "Getting server settings…",
            ["Смотрим, что происходит в мире…"] = "Checking what's happening in the world…",
            ["ВЫБОР ПАПКИ"] = "CHOOSE A FOLDER",
            ["Выберите пустую папку для установки игры или папку с уже установленным клиентом Valor."] =
                "Choose an empty folder to install the game, or a folder with the Valor client already installed.",
            ["ВЫБРАТЬ ПАПКУ"] = "CHOOSE FOLDER",
            ["ПОДГОТОВКА"] = "PREPARING",
            ["Проверяем файлы…"] = "Checking files…",
            ["Выберите папку игры."] = "Choose the game folder.",
            ["ОБСЛУЖИВАНИЕ"] = "MAINTENANCE",
            ["Сервер на обслуживании."] = "The server is under maintenance.",
            ["ПОЧИНКА"] = "REPAIRING",
            ["ПРОВЕРКА"] = "CHECKING",
            ["Сверяем каждый файл клиента с сервером…"] = "Comparing every client file with the server…",
            ["Клиент в этой папке не найден — скачаем его целиком."] =
                "No client found in this folder — we'll download the full game.",
            ["СКАЧАТЬ КЛИЕНТ"] = "DOWNLOAD GAME",
            ["ОШИБКА"] = "ERROR",
            ["Не удалось проверить обновления. Проверьте интернет и нажмите «Повторить»."] =
                "Couldn't check for updates. Check your internet connection and click “Retry”.",
            ["ПОВТОРИТЬ"] = "RETRY",
            ["{0} из {1} · {2}"] = "{0} of {1} · {2}",
            ["Не удалось проверить файлы. Проверьте интернет."] = "Couldn't check the files. Check your internet connection.",
            [", убрано лишних: {0}"] = ", extra files removed: {0}",
            ["НУЖНА ПОЧИНКА"] = "REPAIR NEEDED",
            ["Повреждено или устарело"] = "Damaged or outdated",
            ["Нужно обновить"] = "Needs updating",
            ["файл|файла|файлов"] = "file|files|files",
            ["ПОЧИНИТЬ ({0})"] = "REPAIR ({0})",
            ["ОБНОВИТЬ ({0})"] = "UPDATE ({0})",
            [" Убрано лишних файлов: {0}."] = " Extra files removed: {0}.",
            ["МОЖНО ИГРАТЬ"] = "READY TO PLAY",
            ["Все файлы клиента целы."] = "All client files are intact.",
            ["Клиент в порядке."] = "The client is up to date.",
            ["Файл {0} не найден в папке игры."] = "{0} was not found in the game folder.",
            ["Не удалось запустить игру: {0}"] = "Couldn't start the game: {0}",
            ["Папка игры: пустая — для новой установки, или папка с клиентом Valor"] =
                "Game folder: an empty one for a new install, or a folder with the Valor client",
            ["Начинаем загрузку…"] = "Starting the download…",
            ["ПАУЗА"] = "PAUSED",
            ["Загрузка приостановлена"] = "Download paused",
            ["ПРОПУЩЕНО"] = "SKIPPED",
            ["Проверка пропущена — часть файлов может быть устаревшей."] = "Check skipped — some files may be outdated.",
            ["ПРОВЕРИТЬ"] = "CHECK",
            ["Клиент не найден — скачаем его целиком."] = "No client found — we'll download the full game.",
            ["осталось "] = "left ",
            ["ЧАСТИЧНО"] = "PARTIAL",
            ["ГОТОВО"] = "DONE",
            ["Клиент обновлён"] = "Game updated",
            ["Всё скачано — можно играть."] = "Everything is downloaded — you can play.",

            // ---- MainWindow.xaml.cs: карточки сервера ----
            ["пинг {0} мс"] = "ping {0} ms",
            ["пинг —"] = "ping —",
            ["Техобслуживание"] = "Maintenance",
            ["Реалм недоступен"] = "Realm offline",
            ["в игре"] = "online",
            ["игрок|игрока|игроков"] = "player|players|players",
            ["и "] = "and ",
            ["бот|бота|ботов"] = "bot|bots|bots",
            ["в мире — собирайте рейд"] = "in the world — gather a raid",
            ["возродится через "] = "respawns in ",
            ["повержен — время появления уточняется"] = "defeated — respawn time to be confirmed",
            ["{0} через 10 минут"] = "{0} in 10 minutes",
            ["Мировой босс появится в {0} МСК. Собирайте рейд!"] = "The world boss appears at {0} MSK. Gather your raid!",
            ["Рестарт в {0} МСК · через {1}"] = "Restart at {0} MSK · in {1}",
            ["Идёт рестарт сервера"] = "Server is restarting",
            ["Рестарт сервера через 10 минут"] = "Server restart in 10 minutes",
            ["Ежедневный рестарт в {0} МСК, займёт несколько минут."] = "Daily restart at {0} MSK, it takes a few minutes.",
            ["идёт · ещё "] = "on now · ",
            ["завершается"] = "ending",
            ["через "] = "in ",
            ["уже идёт"] = "on now",
            ["Началось: "] = "Started: ",
            ["Заходите в игру!"] = "Log in to the game!",

            // ---- MainWindow.xaml.cs: дни недели и прочие строки ----
            ["Воскресенье"] = "Sunday",
            ["Понедельник"] = "Monday",
            ["Вторник"] = "Tuesday",
            ["Среда"] = "Wednesday",
            ["Четверг"] = "Thursday",
            ["Пятница"] = "Friday",
            ["Суббота"] = "Saturday",
            ["Папка игры не выбрана"] = "No game folder selected",
            ["меньше минуты"] = "less than a minute",
            ["только что"] = "just now",
            ["{0} ч назад"] = "{0} h ago",
            ["{0} назад"] = "{0} ago",
            ["день|дня|дней"] = "day|days|days",

            // ---- Правая колонка: плитки-ссылки ----
            ["Мир сейчас"] = "World Now",
            ["Онлайн, карта, мировой босс, рестарты"] = "Online, map, world boss, restarts",
            ["Календарь"] = "Calendar",
            ["Праздники, сбросы рейдов, события"] = "Holidays, raid resets, events",
            ["Оружейная"] = "Armory",
            ["Профили героев, снаряжение, таланты"] = "Hero profiles, gear, talents",
            ["Зал славы"] = "Hall of Fame",
            ["Первые убийства и рекорды"] = "First kills and records",
            ["Гайды"] = "Guides",
            ["Боты, Мифик+, Перековка, Путь Реликвии"] = "Bots, Mythic+, Reforging, Relic Path",

            // ---- Соцкнопки ----
            ["Discord, Telegram, ВКонтакте"] = "Discord, Telegram, VK",
            ["Сообщество"] = "Community",

            // ---- Страница «Мир сейчас» ----
            ["общение и поиск группы"] = "chat and group finder",
            ["новости, патчноуты, анонсы"] = "news, patch notes, announcements",
            ["Чат в Telegram"] = "Telegram chat",
            ["быстрые вопросы администрации"] = "quick questions to the admins",
            ["Напоминания в Telegram"] = "Telegram Reminders",
            ["бот напишет, когда пора заходить"] = "the bot messages you when it's time to log in",
            ["ВКонтакте"] = "VK",
            ["скриншоты, конкурсы, обсуждения"] = "screenshots, contests, discussions",

            // ---- Титлбар и сайдбар ----
            ["Закрыть"] = "Close",
            ["Свернуть"] = "Minimize",
            ["Настройки и починка клиента"] = "Settings and client repair",
            ["Личный кабинет"] = "Account",
            ["Состояние реалма и пинг до сервера авторизации"] = "Realm status and ping to the login server",
            ["Скрыть"] = "Hide",

            // ---- Главная: виджеты футера ----
            ["НОВОСТИ"] = "NEWS",
            ["Загружаем новости…"] = "Loading news…",
            ["Предыдущая"] = "Previous",
            ["Следующая"] = "Next",
            ["Читать"] = "Read",
            ["Календарь ›"] = "Calendar ›",
            ["Скоро в мире"] = "Coming Up",
            ["Загружаем события…"] = "Loading events…",
            ["Открыть ›"] = "Open ›",

            // ---- Виджеты сайдбара ----
            ["Кабинет"] = "Account",
            ["Голосуйте за сервер — получайте бонусы"] = "Vote for the server — get rewards",
            ["Голосование"] = "Voting",
            ["Магазин личного кабинета"] = "Account shop",
            ["Магазин"] = "Shop",
            ["Пополнить баланс"] = "Top Up Balance",
            ["Пополнить"] = "Top Up",
            ["Активировать промокод"] = "Redeem a promo code",
            ["Промокоды"] = "Promo Codes",
            ["Написать в поддержку"] = "Contact support",
            ["Поддержка"] = "Support",
            ["Приглашайте друзей — получайте награды"] = "Invite friends — get rewards",
            ["Друзья"] = "Friends",
            ["Карта ›"] = "Map ›",
            ["Пульс мира"] = "World Pulse",
            ["сейчас в игре"] = "online now",
            ["Альянс"] = "Alliance",
            ["Орда"] = "Horde", // имя фракции — игровой термин
            ["Где и когда — на странице «Мир сейчас»"] = "Where and when — on the “World Now” page",

            // ---- Строчки-оповещения (SideLine) ----
            ["Ежедневный рестарт"] = "Daily restart",
            ["БОНУС ДНЯ"] = "DAILY BONUS",
            ["ПЕРВОЕ УБИЙСТВО"] = "FIRST KILL",

            // ---- Плитки дашборда, всплывающие подсказки ----
            ["Сменить папку игры — в настройках"] = "Change the game folder in Settings",
            ["Пауза / продолжить"] = "Pause / resume",
            ["Отменить загрузку"] = "Cancel download",
            ["Пропустить"] = "Skip",
            ["Пропустить проверку файлов и сразу играть"] = "Skip the file check and play now",

            // ---- Кнопка запуска ----
            ["ИГРАТЬ"] = "PLAY",

            // ---- SettingsWindow.xaml ----
            ["Настройки — PrineTo"] = "Settings — PrineTo",
            ["Настройки"] = "Settings",
            ["Отмена"] = "Cancel",
            ["Сохранить"] = "Save",
            ["Папка журналов лаунчера"] = "Launcher logs folder",
            ["КЛИЕНТ ИГРЫ"] = "GAME CLIENT",
            ["Изменить"] = "Change",
            ["Открыть"] = "Open",
            ["Идёт проверка или загрузка — сменить папку и починить клиент можно после неё."] =
                "A check or download is in progress — you can change the folder or repair the client after it finishes.",
            ["Проверить и починить"] = "Check & Repair",
            ["Игра вылетает или ведёт себя странно?"] = "Game crashing or acting weird?",
            ["Лаунчер сверит каждый файл клиента с сервером и перекачает только испорченные."] =
                "The launcher compares every client file with the server and re-downloads only the broken ones.",
            ["Очищать кэш игры (Cache\\WDB) перед запуском"] = "Clear game cache (Cache\\WDB) before launch",
            ["Помогает, если у предметов и заданий неправильные названия или иконки."] =
                "Helps when items or quests show wrong names or icons.",
            ["ПОСЛЕ ЗАПУСКА ИГРЫ"] = "AFTER THE GAME STARTS",
            ["Свернуть в трей"] = "Minimize to tray",
            ["Закрыть лаунчер"] = "Close the launcher",
            ["Ничего не делать"] = "Do nothing",
            ["Крестик окна сворачивает лаунчер в трей"] = "The window's close button minimizes the launcher to the tray",
            ["УВЕДОМЛЕНИЯ WINDOWS (КОГДА ЛАУНЧЕР ОТКРЫТ ИЛИ В ТРЕЕ)"] =
                "WINDOWS NOTIFICATIONS (WHEN THE LAUNCHER IS OPEN OR IN THE TRAY)",
            ["Мировой босс — за 10 минут до появления"] = "World boss — 10 minutes before it appears",
            ["Ежедневный рестарт сервера — за 10 минут"] = "Daily server restart — 10 minutes before",
            ["Начало событий: задания среды, праздники, поля боя"] = "Event starts: Wednesday Quests, holidays, battlegrounds",
            ["Хотите напоминания на телефон?"] = "Want reminders on your phone?",
            ["Бот в Telegram ›"] = "Telegram bot ›",

            // ---- SelfUpdateWindow.xaml ----
            ["Обновление PrineTo"] = "PrineTo Update",
            ["Доступно обновление!"] = "Update available!",
            ["Готово к обновлению"] = "Ready to update",
            ["Обновить"] = "Update",
            ["Позже"] = "Later",

            // ---- Языковой переключатель ----
            ["ЯЗЫК · LANGUAGE"] = "LANGUAGE · ЯЗЫК",
            ["Авто (по стране)"] = "Auto (by country)",
            ["Язык лаунчера и новостей. Клиент игры пока на русском — английский клиент готовится."] =
                "Language of the launcher and news. The game client is in Russian for now — an English client is in the works.",
            ["Сменить язык: English"] = "Switch language: Русский",
            ["Загрузка"] = "Downloading",
            ["EN"] = "RU",
        };

        /// <summary>Динамические строки: русский регекс-шаблон → английская замена.</summary>
        public static readonly KeyValuePair<Regex, string>[] Patterns =
        {
            new KeyValuePair<Regex, string>(
                new Regex(@"^Завершено с ошибками \((\d+) файл\(ов\) не скачано: (.+)\)$", RegexOptions.Compiled),
                "Finished with errors ($1 file(s) not downloaded: $2)"),
            new KeyValuePair<Regex, string>(
                new Regex(@"^ПОЧИНИТЬ \((\d+)\)$", RegexOptions.Compiled), "REPAIR ($1)"),
            new KeyValuePair<Regex, string>(
                new Regex(@"^ОБНОВИТЬ \((\d+)\)$", RegexOptions.Compiled), "UPDATE ($1)"),
            new KeyValuePair<Regex, string>(
                new Regex(@"^Неверный размер: (.+)$", RegexOptions.Compiled), "Wrong size: $1"),
        };
    }
}
