/*
 * Maps the Russian captions of the settings window, the dialog buttons, the ArenaClassic screens
 * and the main window's home item to English in one static dictionary. Matching is exact and
 * ordinal, so every character of a key counts. The leading "// " in the server, news and download
 * headers is part of the caption text, not a code comment. A key written with three dots instead
 * of the single ellipsis character in "Выбрать…" would not match. Latin and Cyrillic letters that
 * look alike are different characters, so a short key such as the OK button's must use the same
 * script as the caption it translates.
 */
using System.Collections.Generic;

namespace PrineTo.Core
{
    /// <summary>
    /// Окна и диалоги: SettingsWindow (xaml и код), Dialogs, оформление ArenaClassic.
    /// Ключи — русские исходные строки (как в коде/XAML), значения — английские;
    /// плейсхолдеры <c>{0}</c>/<c>{1}</c> — те же, что в ключе. Ключ не повторяет LocEn, LocEnClientChoice
    /// и другие таблицы LocTerra*.
    /// </summary>
    public static class LocTerraUi
    {
        /// <summary>
        /// The comparer is case-sensitive, so uppercase section headers such as the language and
        /// network labels match only their uppercase form, and a sentence-case spelling would need
        /// its own entry. Indexer assignment lets a repeated key overwrite the earlier value
        /// without error. The map also stays mutable even though the field is readonly.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- SettingsWindow.xaml.cs ----
            ["Сейчас включён сам: компьютер рисует окно без видеокарты или это удалённый рабочий стол."] =
                "Turned on automatically right now: the window is drawn without a graphics card, or this is a remote desktop.",
            ["Проект не выбран"] = "No project selected",
            ["не определена"] = "not detected",
            ["напрямую"] = "direct",
            ["напрямую (прокси не отвечает)"] = "direct (the proxy is not responding)",
            ["через прокси"] = "via proxy",
            ["Ваша страна:"] = "Your country:",
            ["сейчас:"] = "now:",

            // ---- SettingsWindow.xaml (для {loc:T ...}; остальные тексты окна уже есть в LocEn) ----
            ["Открыть логи"] = "Open logs",
            ["ЯЗЫК"] = "LANGUAGE",
            ["Как в системе"] = "Same as system",
            // название языка остаётся родным, как «English» рядом
            ["Русский"] = "Русский",
            ["Облегчённый режим окна"] = "Lightweight window mode",
            ["Меньше эффектов — быстрее на слабых компьютерах."] = "Fewer effects — faster on low-end computers.",
            ["Папка игры"] = "Game folder",
            ["Выбрать…"] = "Choose…",
            ["Идёт загрузка или запуск — дождитесь окончания, чтобы менять папку или проверять клиент."] =
                "A download or launch is in progress — wait for it to finish before changing the folder or checking the client.",
            ["Проверить клиент"] = "Check client",
            ["Очищать кэш при проверке"] = "Clear the cache when checking",
            ["Выберите проект, чтобы настроить папку клиента игры."] = "Choose a project to set up its game client folder.",
            ["Крестик сворачивает в трей"] = "The close button minimizes to the tray",
            ["СЕТЬ"] = "NETWORK",
            ["Прокси: авто"] = "Proxy: auto",
            ["Всегда"] = "Always",
            ["Никогда"] = "Never",

            // ---- UI/Dialogs.cs: кнопки диалогов ----
            ["ОК"] = "OK",
            ["Да"] = "Yes",
            ["Нет"] = "No",

            // ---- UI/ArenaClassic (ArenaClassicView, ArenaClassicTheme, ThemeA/B/C): русские подписи без пары Label(ru, en) ----
            ["КОНСОЛЬ"] = "CONSOLE",
            ["ВИД"] = "VIEW",
            ["САЙТ"] = "SITE",
            ["ЯРОСТЬ АРЕНЫ"] = "ARENA FURY",
            ["искры, дым, удар меча"] = "sparks, smoke, a sword strike",
            ["ПОРТАЛ"] = "PORTAL",
            ["молнии и вращающийся портал"] = "lightning and a spinning portal",
            ["ГОЛОГРАММА"] = "HOLOGRAM",
            ["киберпанк-интерфейс, радар"] = "cyberpunk interface, radar",
            ["Проиграл? Вдохни — и снова в очередь."] = "Lost? Take a breath — and queue again.",
            ["// СЕРВЕР"] = "// SERVER",
            ["// ЛУЧШИЕ БОЙЦЫ · СЕЗОН 1"] = "// TOP FIGHTERS · SEASON 1",
            ["БОЕЦ"] = "FIGHTER",
            ["РАСА"] = "RACE",
            ["РЕЙТИНГ"] = "RATING",
            ["ПОБЕДЫ"] = "WINS",
            ["% ПОБЕД"] = "WIN %",
            ["Рейтинг загружается…"] = "Loading ratings…",
            ["// НОВОСТИ"] = "// NEWS",
            ["// ЗАГРУЗКА"] = "// DOWNLOAD",
            ["БОТ"] = "BOT",
            ["В СЕТИ"] = "ONLINE",
            ["НЕ В СЕТИ"] = "OFFLINE",

            // ---- MainWindow.xaml ----
            ["Главная"] = "Home",
        };
    }
}
