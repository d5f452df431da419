/*
 * Holds a single static dictionary that pairs the Russian texts of the account, project-selection
 * and game-folder flows with their English wording. The class has no methods, so lookup, fallback
 * and formatting all happen in whatever code reads Map. The static initializer builds the table
 * once, on first use of the class. The field cannot be reassigned, but the dictionary itself stays
 * writable. Entries are grouped by the source file that shows them. Every value keeps all the
 * placeholder indices of its key, so the same arguments fill either language.
 */
using System.Collections.Generic;

namespace PrineTo.Core
{
    /// <summary>
    /// Главная модель (MainViewModel): аккаунт Velletor, проекты, папка игры, кнопки.
    /// Ключи — русские исходные строки (как в коде/XAML), значения — английские;
    /// плейсхолдеры <c>{0}</c>/<c>{1}</c> — те же, что в ключе. Ключ не повторяет LocEn, LocEnClientChoice
    /// и другие таблицы LocTerra*.
    /// </summary>
    public static class LocTerra
    {
        /// <summary>
        /// The indexer-style initializer does not throw on a repeated key; a later entry silently
        /// replaces the earlier one. The default comparer is ordinal and case-sensitive, so
        /// «Продолжить» (Resume) and «Продолжить загрузку» in another table are unrelated keys.
        /// Guillemets become curly quotes in the English text, and placeholders fill by index:
        /// «Папка «{0}» уже используется проектом {1}.» formatted with D:\Games and P reads "Folder
        /// “D:\Games” is already used by project P."
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            // ---- MainViewModel.cs: кнопки и сообщения аккаунта Velletor ----
            ["Перед загрузкой Arena Copium войдите в Velletor."] = "Sign in to Velletor before downloading Arena Copium.",
            ["Перед запуском войдите через Velletor."] = "Sign in to Velletor before playing.",
            ["Вход отменён."] = "Sign in cancelled.",
            ["Вход через Velletor недоступен. Повторите попытку."] = "Velletor sign in is unavailable. Try again.",
            ["Вход на устройстве сброшен. Другие сессии можно отозвать в кабинете Velletor."] =
                "Signed out locally. Revoke other sessions in your Velletor account.",
            ["Не удалось подготовить игровой аккаунт. Повторите попытку."] = "Cannot prepare the game account. Try again.",
            ["Продолжить"] = "Resume",
            ["Пауза"] = "Pause",
            ["ИГРАТЬ БЕЗ ПРОВЕРКИ"] = "PLAY WITHOUT CHECK",

            // ---- MainViewModel.Startup.cs: реалм, вылет 64 бит, смена проекта ----
            ["АДРЕС СЕРВЕРА НЕ ЗАПИСАН"] = "SERVER ADDRESS NOT WRITTEN",
            ["Проверьте доступ к папке клиента и повторите проверку."] =
                "Check access to the client folder and run the check again.",
            ["64-битный клиент завершился с ошибкой. Проверьте файлы игры в настройках."] =
                "The 64-bit client exited with an error. Check the game files in the settings.",
            ["Проверьте файлы игры в настройках."] = "Check the game files in the settings.",
            ["Идёт загрузка клиента {0} — сменить проект можно после её окончания (или нажмите «Отмена»)."] =
                "The {0} client is downloading — you can switch projects once it finishes (or press “Cancel”).",
            ["Идёт проверка файлов {0} — дождитесь окончания или нажмите «Пропустить», затем смените проект."] =
                "The {0} files are being checked — wait for it to finish or press “Skip”, then switch projects.",
            ["Идёт запуск {0} — подождите несколько секунд."] = "{0} is starting — wait a few seconds.",
            ["{0}: идёт работа с файлами клиента — сменить проект можно после её окончания."] =
                "{0}: the client files are in use — you can switch projects once that finishes.",

            // ---- MainViewModel.ArenaAccess.cs: допуск к Arena Copium ----
            ["Чтобы играть, войдите через Velletor."] = "Sign in with Velletor to play.",
            ["К аккаунту не привязана игровая учётка Arena Copium."] = "No Arena Copium game account is linked to this account.",
            ["Для игры нужен допуск к закрытому тесту Arena Copium."] =
                "Playing requires access to the Arena Copium closed test.",
            ["Не удалось проверить доступ к Arena Copium. Повторите попытку."] =
                "Couldn't check access to Arena Copium. Try again.",

            // ---- MainViewModel.Projects.cs: выбор проекта и папки игры ----
            ["Выберите проект."] = "Choose a project.",
            ["Выберите пустую папку для установки {0} или папку с уже установленным клиентом."] =
                "Choose an empty folder to install {0}, or a folder with the client already installed.",
            ["ПАПКА НЕ НАЙДЕНА"] = "FOLDER NOT FOUND",
            ["Подключите диск и нажмите «Повторить» или укажите новую папку."] =
                "Connect the drive and press “Retry”, or choose a new folder.",
            ["Папка «{0}» не найдена (диск отключён или папку перенесли). Подключите диск и нажмите «Повторить» или укажите новую."] =
                "Folder “{0}” was not found (the drive is disconnected or the folder was moved). Connect the drive and press “Retry”, or choose a new one.",
            ["Доступно обновление {0}"] = "{0} update available",
            ["Нужно обновить: {0}."] = "Needs updating: {0}.",
            ["У каждого проекта своя папка — выберите другую."] = "Each project needs its own folder — choose another one.",
            ["Папка «{0}» уже используется проектом {1}."] = "Folder “{0}” is already used by project {1}.",
            ["Папка «{0}» находится внутри папки проекта {1} («{2}»)."] =
                "Folder “{0}” is inside the folder of project {1} (“{2}”).",
            ["В папке «{0}» находится папка проекта {1} («{2}»)."] = "Folder “{0}” contains the folder of project {1} (“{2}”).",
            ["Диск папки «{0}» недоступен. Выберите другую папку, например C:\\Games."] =
                "The drive of folder “{0}” is unavailable. Choose another folder, for example C:\\Games.",
            ["Нет прав на запись в эту папку. Выберите папку вне Program Files, например C:\\Games"] =
                "No permission to write to this folder. Choose a folder outside Program Files, for example C:\\Games",
            ["В этой папке уже есть клиент WoW 3.3.5a. {0} обновит в ней {1} и файлы клиента, а лишние файлы и чужие патчи удалит (папки Interface, WTF и Screenshots сохранятся) — другой сервер из этой папки перестанет запускаться."] =
                "This folder already has a WoW 3.3.5a client. {0} will update {1} and the client files in it and remove extra files and other servers' patches (the Interface, WTF and Screenshots folders are kept) — another server will no longer start from this folder.",
            ["«Поставить отдельно» — установить {0} в подпапку «{1}»."] =
                "“Install separately” — install {0} into the subfolder “{1}”.",
            ["Использовать папку"] = "Use folder",
            ["Поставить отдельно"] = "Install separately",
            ["Не удалось создать папку «{0}»: {1}"] = "Couldn't create folder “{0}”: {1}",
        };
    }
}
