/*
 * Maps the Russian texts of server status, maintenance notices, default block texts and the
 * project cards to English in one static dictionary. The dictionary is built once on first use and
 * grouped by the source that shows each string. Many keys are whole card paragraphs or slogans,
 * matched as complete strings. Any change to that Russian wording in its source stops the entry
 * from matching until the key here is changed to the same text.
 */
using System.Collections.Generic;

namespace PrineTo.Core
{
    /// <summary>
    /// Данные проекта: статус сервера, обслуживание, объявления (MainViewModel.Remote, RemoteProjectInfo) и карточки ProjectVisuals.
    /// Ключи — русские исходные строки (как в коде/XAML), значения — английские;
    /// плейсхолдеры <c>{0}</c>/<c>{1}</c> — те же, что в ключе. Ключ не повторяет LocEn, LocEnClientChoice
    /// и другие таблицы LocTerra*.
    /// </summary>
    public static class LocTerraRemote
    {
        /// <summary>
        /// «Сервер онлайн · {0} {1}» keeps both placeholders in their original order, so 250 and W
        /// give "Server online · 250 W". A key with a fixed time, such as «Сегодня в 18:00 МСК —
        /// короткий рестарт сервера.», matches only that exact time. «Ориентировочно до {0} МСК.»
        /// instead takes the time as an argument, so 23:00 gives "Expected until 23:00 MSK."
        /// Symbols such as ×, |, curly quotes and apostrophes are plain literal text. string.Format
        /// treats only braces specially, and no value holds a brace outside its placeholders.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- MainViewModel.Remote.cs: статус сервера и обслуживание (включая демо-режим) ----
            ["Ориентировочно до {0} МСК."] = "Expected until {0} MSK.",
            ["Проект закрыт"] = "Project closed",
            ["Сервер онлайн · {0} {1}"] = "Server online · {0} {1}",
            ["Онлайн недоступен"] = "Online count unavailable",
            ["Сервер недоступен"] = "Server unavailable",
            ["Обновляем мир — вход откроется после рестарта."] = "Updating the world — login opens after the restart.",
            ["Сегодня в 18:00 МСК — короткий рестарт сервера."] = "Today at 18:00 MSK — a short server restart.",

            // ---- RemoteProjectInfo.cs: тексты по умолчанию (BlockText) ----
            ["Проект на обслуживании — вход в игру временно закрыт. Проверка и загрузка клиента работают."] =
                "The project is under maintenance — logging in to the game is temporarily closed. Client checks and downloads still work.",
            ["Проект закрыт — вход в игру недоступен."] = "The project is closed — logging in to the game is unavailable.",

            // ---- UI/ProjectVisuals.cs: карточка Velletor (home) ----
            ["ПЛАТФОРМА ИГРОВЫХ ПРОЕКТОВ"] = "GAME PROJECT PLATFORM",
            ["Один лаунчер — все миры"] = "One launcher — all worlds",
            ["Выберите проект: лаунчер скачает его клиент, будет держать его в актуальном состоянии и запустит игру."] =
                "Choose a project: the launcher will download its client, keep it up to date and start the game.",

            // ---- UI/ProjectVisuals.cs: карточка Elvezo ----
            ["НОВЫЙ МИР · WoW 3.3.5a · x5"] = "NEW WORLD · WoW 3.3.5a · x5",
            ["«Достойные будут избраны»"] = "“The worthy shall be chosen”",
            ["Мир под знаком валькирий: столица Сольхейм, новые расы — валь'кира и небеснорождённые, героический класс «Вершительница» и 64-битный клиент на DirectX 11."] =
                "A world under the sign of the valkyries: the capital Solheim, new races — the val'kyr and the skyborn, the hero class “Arbiter” and a 64-bit client on DirectX 11.",
            ["Работает"] = "Running",
            ["В игре выберите мир Elvezo. Логин и пароль от Velletor."] =
                "Choose the Elvezo realm in the game. Use your Velletor login and password.",
            ["x5 | опыт"] = "x5 | experience",
            ["x2 | репутация и профессии"] = "x2 | reputation and professions",
            ["7 фаз | по 3 месяца"] = "7 phases | 3 months each",
            ["64 бит | DirectX 11"] = "64-bit | DirectX 11",
            ["Единый аккаунт"] = "One account",
            ["Логин и пароль от Velletor"] = "Your Velletor login and password",
            ["Отдельный мир"] = "A separate world",
            ["Персонажи Elvezo сохраняются в этом проекте"] = "Elvezo characters stay in this project",
            ["Клиент проекта"] = "Project client",
            ["Загрузка и проверка оригинальных файлов"] = "Download and verification of the original files",

            // ---- UI/ProjectVisuals.cs: карточка Arena Copium ----
            ["PvP · WoW 3.3.5a · СЕЗОН 1"] = "PvP · WoW 3.3.5a · SEASON 1",
            ["Только PvP. Сразу 80-й уровень."] = "PvP only. Level 80 right away.",
            ["Проиграл? Вдохни — и снова в очередь. Арены 1×1, 2×2, 3×3 и одиночная очередь, поля боя и потасовки 5×5, 26 рас и любая раса — любой класс."] =
                "Lost? Take a breath — and queue again. Arenas 1×1, 2×2, 3×3 and solo queue, battlegrounds and 5×5 brawls, 26 races and any race — any class.",
            ["В процессе открытия"] = "Opening in progress",
            ["1×1 – 3×3 | арены"] = "1×1 – 3×3 | arenas",
            ["80 | уровень сразу"] = "80 | level from the start",
            ["26 | рас"] = "26 | races",
            ["90 дней | сезон"] = "90 days | season",
            ["Одиночная очередь"] = "Solo queue",
            ["Встаёшь один — команда соберётся сама"] = "Queue alone — the team assembles itself",
            ["Поля боя и потасовки"] = "Battlegrounds and brawls",
            ["Режимы 5×5 и сражения на полях боя"] = "5×5 modes and battleground fights",
            ["Сезон 1"] = "Season 1",
            ["Боевой пропуск, лавка и награды сезона"] = "Battle pass, shop and season rewards",
        };
    }
}
