/*
 * Holds each project's appearance data for the launcher and the lookups around it. ProjectVisual
 * is a plain record of texts, palette, particle style, logo and link fields, with getters that
 * derive the current status and hint from milestones and the clock. ProjectVisuals builds a fixed,
 * case-insensitive catalog once, during type initialization, and returns the home entry for
 * unknown ids. FrameArt loads frame images and sizes from embedded resources, caches each result
 * per id, misses included, and falls back to the home frame. Two value converters turn bound
 * values into a Visibility and a status brush.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace PrineTo.UI;

/// <summary>Пункт раздела особенностей проекта: заголовок и текст.</summary>
public sealed class ProjectHighlight
{
    public ProjectHighlight(string title, string text)
    {
        Title = title;
        Text = text;
    }

    public string Title { get; }
    public string Text { get; }
}

/// <summary>
/// Датированная веха проекта: после её момента карточка берёт её статус и подсказку.
/// </summary>
public sealed class ProjectMilestone
{
    /// <summary>
    /// Title, DateText, CardStatus and Hint are set after construction. An empty CardStatus or Hint
    /// means the milestone does not override the card's own value.
    /// </summary>
    public ProjectMilestone(DateTime utc, string label)
    {
        Utc = utc;
        Label = label;
    }

    /// <summary>Момент наступления.</summary>
    public DateTime Utc { get; }
    public string Label { get; }
    /// <summary>Заголовок вехи.</summary>
    public string Title { get; set; }
    public string DateText { get; set; }
    public string CardStatus { get; set; } = "";
    public string Hint { get; set; } = "";
}

/// <summary>
/// Оформление проекта в лаунчере: одна карточка данных, без проектной логики.
/// </summary>
public sealed class ProjectVisual
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kicker { get; set; } = "";
    public string Motto { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The base status as set, never null; the public getter lays reached milestones over it.
    /// </summary>
    private string _cardStatus = "";
    public string Hint { get; set; } = "";
    /// <summary>Короткая сводка статуса («Работает» и т.п.) для карточки.</summary>
    public string CardStatus
    {
        // С учётом уже наступивших вех.
        get => CardStatusAt(DateTime.UtcNow);
        // A null value is stored as empty, so CardStatusAt always starts from a string.
        set => _cardStatus = value ?? "";
    }
    /// <summary>
    /// The base value without milestone overrides, for code that must not depend on the clock.
    /// </summary>
    public string BaseCardStatus => _cardStatus;
    public IReadOnlyList<string> Facts { get; set; } = Array.Empty<string>();
    public IReadOnlyList<ProjectHighlight> Highlights { get; set; } = Array.Empty<ProjectHighlight>();
    /// <summary>Адрес публичного статуса сервера; может отсутствовать.</summary>
    public string? StatusUrl { get; set; }
    /// <summary>Датированные вехи проекта в порядке дат.</summary>
    public IReadOnlyList<ProjectMilestone> Milestones { get; set; } = Array.Empty<ProjectMilestone>();
    /// <summary>Ближайшая веха, чей час ещё не пробил; null — все вехи уже наступили.</summary>
    public ProjectMilestone? NextMilestone(DateTime utcNow)
    {
        // Returns the first milestone in list order that is still in the future. That is the
        // nearest one only because the list is kept in date order.
        foreach (var m in Milestones)
            if (m.Utc > utcNow) return m;
        return null;
    }

    public string CardStatusAt(DateTime utcNow)
    {
        // Every milestone is checked, and the last reached one with a non-empty status wins. With
        // status A at T1 and an empty status at T2, any time after T2 still gives A. A milestone
        // exactly at utcNow counts as reached.
        var s = _cardStatus;
        foreach (var m in Milestones)
            if (m.Utc <= utcNow && m.CardStatus.Length > 0) s = m.CardStatus; // последняя наступившая
        return s;
    }

    /// <summary>Подсказка с учётом наступивших вех.</summary>
    public string HintAt(DateTime utcNow)
    {
        // Applies the same rule as CardStatusAt to Hint; with no milestones, the plain Hint comes
        // back.
        var s = Hint;
        foreach (var m in Milestones)
            if (m.Utc <= utcNow && m.Hint.Length > 0) s = m.Hint;
        return s;
    }

    /// <summary>Число наступивших вех.</summary>
    public int ReachedMilestones(DateTime utcNow)
    {
        // Counts by time alone, so milestones with an empty status or hint count too, and list
        // order does not matter.
        int n = 0;
        foreach (var m in Milestones)
            if (m.Utc <= utcNow) n++;
        return n;
    }

    public string Background { get; set; } = "";
    public string Video { get; set; } = "";
    public string Icon { get; set; } = "";

    // Палитра проекта.
    public Color Accent { get; set; }
    public Color AccentStrong { get; set; }
    public Color AccentLight { get; set; }
    public Color Deep { get; set; }
    public Color Gold { get; set; }

    public ParticleKind Particles { get; set; }

    /// <summary>Цвета частиц фона.</summary>
    public Color? ParticleMain { get; set; }
    public Color? ParticleAlt { get; set; }

    /// <summary>Заливка кнопки «Играть»: канонические цвета каждого проекта.</summary>
    public Color? ButtonTop { get; set; }
    public Color? ButtonBottom { get; set; }
    public ShadeProfile Shade { get; set; }

    /// <summary>Логотип проекта целиком — большой знак в середине заставки.</summary>
    public string? Logo { get; set; }
    public string? Emblem { get; set; }
    public string? LogoText { get; set; }
    public string? LogoFont { get; set; }
    public bool LogoGlitch { get; set; }
    /// <summary>Относительная точка (0–1) акцента на логотипе.</summary>
    public Point? LogoSpark { get; set; }
    public string? HeadFont { get; set; }
    /// <summary>Имя оформления рамки, если оно не совпадает с id проекта.</summary>
    public string? Frame { get; set; }
    /// <summary>Имя оформления рамки: Frame или id проекта.</summary>
    public string FrameId => Frame ?? Id;

    /// <summary>Страница проекта на сайте.</summary>
    public string? SiteUrl { get; set; }
    public string? RegisterUrl { get; set; }
    public string? ForumUrl { get; set; }
    public string? DiscordUrl { get; set; }
    public string Domain { get; set; }
}

/// <summary>
/// Части рамки проекта из ресурсов frame_*; при их отсутствии берётся рамка «home».
/// </summary>
public sealed class FrameArt
{
    /// <summary>
    /// Set only in For's object initializer; the null! placeholders are replaced whenever metadata
    /// is found.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage Corner = null!, Top = null!, Left = null!,
        Crest = null!;
    /// <summary>
    /// Read from the JSON keys corner, ornament, edge, crestWidth, crestHeight and crestAbove.
    /// </summary>
    public double CornerSize, Ornament, Edge, CrestWidth, CrestHeight, CrestAbove;

    private const string Base = "pack://application:,,,/Resources/Terra/";

    /// <summary>
    /// Case-insensitive. It stores null for ids with no frame resources, so each id's resource
    /// lookup is tried only once.
    /// </summary>
    private static readonly Dictionary<string, FrameArt?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static FrameArt For(string id)
    {
        // A null or empty id means home. A miss for any other id resolves to home's art through a
        // recursive call, which hits the cache after the first time.
        id = string.IsNullOrEmpty(id) ? "home" : id;
        if (Cache.TryGetValue(id, out var hit)) return hit ?? (id == "home" ? null! : For("home"));
        FrameArt? art = null;
        try
        {
            // Reads frame_<id>.json. The four images come from frame_<id>_corner, _top, _left and
            // _crest PNGs under the same base.
            var meta = Application.GetResourceStream(new Uri(Base + "frame_" + id + ".json"));
            if (meta != null)
            {
                using var reader = new System.IO.StreamReader(meta.Stream);
                var doc = Newtonsoft.Json.Linq.JObject.Parse(reader.ReadToEnd());
                art = new FrameArt
                {
                    CornerSize = (double)doc["corner"]!,
                    Ornament = (double)doc["ornament"]!, Edge = (double)doc["edge"]!,
                    CrestWidth = (double)doc["crestWidth"]!, CrestHeight = (double)doc["crestHeight"]!,
                    CrestAbove = (double)doc["crestAbove"]!,
                    Corner = Load(id, "corner"), Top = Load(id, "top"),
                    Left = Load(id, "left"), Crest = Load(id, "crest")
                };
            }
        }
        catch (System.IO.IOException)
        {
            art = null; // ресурса нет — нормально
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON, is logged and then treated like a missing
            // frame.
            PrineTo.Services.FileLogger.Error($"Рамка {id}", ex);
            art = null;
        }
        // The result is cached even when null, and the cache-hit path applies the same home
        // fallback as this one.
        Cache[id] = art;
        return art ?? (id == "home" ? null! : For("home"));
    }

    private static System.Windows.Media.Imaging.BitmapImage Load(string id, string part)
    {
        var img = new System.Windows.Media.Imaging.BitmapImage();
        img.BeginInit();
        img.UriSource = new Uri(Base + "frame_" + id + "_" + part + ".png");
        // OnLoad decodes the image during EndInit, so the stream is not kept open. Freeze then
        // makes the cached bitmap immutable and shareable.
        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }
}

public sealed class FilledToVisibility : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
    {
        // A bool passes through, and a Visibility counts as on only when it is Visible. Anything
        // else is on only if it is a string with non-whitespace content, so numbers and null are
        // off. The "invert" parameter flips the result: an empty string gives Collapsed, or
        // Visible when inverted. Off maps to Collapsed, so no space is kept.
        bool on = value is bool b ? b
            : value is Visibility v ? v == Visibility.Visible
            : !string.IsNullOrWhiteSpace(value as string);
        if (parameter as string == "invert") on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: writing back leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture) =>
        System.Windows.Data.Binding.DoNothing;
}

/// <summary>Цвет строки статуса по uptime: зелёный / жёлтый / алый / без проверки.</summary>
public sealed class StatusLevelToBrush : System.Windows.Data.IValueConverter
{
    private static System.Windows.Media.Brush Make(string hex)
    {
        var b = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Created once, frozen and returned to every binding, so no per-call allocation happens.
    /// </summary>
    private static readonly System.Windows.Media.Brush Ok = Make("#5BD66B"),
        Warn = Make("#F2C14E"), Down = Make("#F0465A"), None = Make("#8C879E");

    /// <summary>
    /// Input is trimmed and lower-cased, so " OK " maps to the ok brush. Null, non-strings and any
    /// other text get the neutral brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture) =>
        (value as string ?? "").Trim().ToLowerInvariant() switch
        {
            "ok" => Ok,
            "warn" => Warn,
            "down" => Down,
            _ => None
        };

    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture) =>
        System.Windows.Data.Binding.DoNothing;
}

/// <summary>Справочник оформлений проектов. «home» — заставка Velletor.</summary>
public static class ProjectVisuals
{
    /// <summary>
    /// Каталог оформлений по id проекта, без учёта регистра.
    /// </summary>
    private static readonly Dictionary<string, ProjectVisual> ById = BuildCatalog();

    /// <summary>
    /// Runs once while ById is initialized and assigns Home as a side effect. Home is not added to
    /// the dictionary, so For("home") reaches it through the fallback.
    /// </summary>
    private static Dictionary<string, ProjectVisual> BuildCatalog()
    {
        var d = new Dictionary<string, ProjectVisual>(StringComparer.OrdinalIgnoreCase);
        static string Res(string file) => "pack://application:,,,/Resources/Terra/" + file;
        // Res builds pack URIs for embedded resources. C parses hex colors, and an invalid string
        // would throw and fail the whole type initialization.
        static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex)!;

        Home = new ProjectVisual
        {
            Id = "home", Name = "Velletor", Kicker = "ПЛАТФОРМА ИГРОВЫХ ПРОЕКТОВ",
            Motto = "Один лаунчер — все миры",
            Description = "Выберите проект: лаунчер скачает его клиент, будет держать его в "
                        + "актуальном состоянии и запустит игру.",
            Accent = C("#9B7BFF"), AccentStrong = C("#6D3BEF"), AccentLight = C("#CDBDFF"),
            Deep = C("#0A0820"), Gold = C("#F0C35A"),
            Particles = ParticleKind.Arcane,
            Background = Res("home_bg.jpg"), Video = "terra_home.mp4", Icon = Res("velletor-icon.png"),
            Logo = Res("velletor-logo.png"), LogoSpark = new Point(0.5, 0.200),
            SiteUrl = "https://games.example/ru", RegisterUrl = "https://games.example/ru/register",
            Domain = "games.example",
        };
        // CardStatus here goes through the setter, so it becomes the base status that milestones
        // can override. This entry leaves ParticleMain and ParticleAlt null, as home does.
        d["elvezo"] = new ProjectVisual
        {
            Id = "elvezo", Name = "Elvezo",
            Kicker = "НОВЫЙ МИР · WoW 3.3.5a · x5",
            Motto = "«Достойные будут избраны»",
            Description = "Мир под знаком валькирий: столица Сольхейм, новые расы — валь'кира и "
                        + "небеснорождённые, героический класс «Вершительница» и 64-битный "
                        + "клиент на DirectX 11.",
            CardStatus = "Работает",
            Hint = "В игре выберите мир Elvezo. Логин и пароль от Velletor.",
            Facts = new[] { "x5 | опыт", "x2 | репутация и профессии", "7 фаз | по 3 месяца", "64 бит | DirectX 11" },
            Highlights = new[]
            {
                new ProjectHighlight("Единый аккаунт", "Логин и пароль от Velletor"),
                new ProjectHighlight("Отдельный мир", "Персонажи Elvezo сохраняются в этом проекте"),
                new ProjectHighlight("Клиент проекта", "Загрузка и проверка оригинальных файлов")
            },
            Milestones = Array.Empty<ProjectMilestone>(),
            ButtonTop = C("#4E9BF0"), ButtonBottom = C("#1F5FC4"),
            Shade = ShadeProfile.Light,
            Accent = C("#8FD3FF"), AccentStrong = C("#3E7BD6"), AccentLight = C("#D6F0FF"),
            Deep = C("#0B1730"), Gold = C("#F6C46A"),
            Particles = ParticleKind.Motes,
            Background = Res("elvezo_bg.jpg"), Video = "elvezo.mp4", Icon = Res("elvezo_icon.png"),
            Logo = Res("elvezo_logo.png"), LogoSpark = new Point(0.502, 0.425),
            SiteUrl = "https://games.example/ru#projects",
            RegisterUrl = "https://games.example/ru/register",
            ForumUrl = "https://games.example/forum/",
            Domain = "games.example",
        };
        // The only entry with a StatusUrl and with a text logo instead of a logo image. Its ember
        // style is paired with explicit particle colors.
        d["arena"] = new ProjectVisual
        {
            Id = "arena", Name = "ARENA COPIUM", Kicker = "PvP · WoW 3.3.5a · СЕЗОН 1",
            Motto = "Только PvP. Сразу 80-й уровень.",
            Description = "Проиграл? Вдохни — и снова в очередь. Арены 1×1, 2×2, 3×3 и "
                        + "одиночная очередь, поля боя и потасовки 5×5, 26 рас и любая раса — "
                        + "любой класс.",
            CardStatus = "В процессе открытия",
            Facts = new[] { "1×1 – 3×3 | арены", "80 | уровень сразу", "26 | рас", "90 дней | сезон" },
            Highlights = new[]
            {
                new ProjectHighlight("Одиночная очередь", "Встаёшь один — команда соберётся сама"),
                new ProjectHighlight("Поля боя и потасовки", "Режимы 5×5 и сражения на полях боя"),
                new ProjectHighlight("Сезон 1", "Боевой пропуск, лавка и награды сезона"),
            },
            Accent = C("#F0264A"), AccentStrong = C("#B30F2B"),
            AccentLight = C("#FF7A8E"),
            Deep = C("#170A0D"), Gold = C("#F2EEEA"),
            Particles = ParticleKind.Embers,
            ParticleMain = C("#FFB04A"), ParticleAlt = C("#FF5A1F"),
            ButtonTop = C("#F0264A"), ButtonBottom = C("#9E0C26"),
            Background = Res("arena_bg.jpg"), Video = "arena.mp4", Icon = Res("arena_icon.png"),
            Emblem = Res("arena_emblem.png"),
            LogoText = "ARENA\nCOPIUM", LogoFont = "Rubik Glitch", LogoGlitch = true,
            HeadFont = "Russo One",
            SiteUrl = "https://games.example/arena-copium",
            RegisterUrl = "https://games.example/ru/register",
            ForumUrl = "https://games.example/arena-copium/forum",
            Domain = "games.example",
            StatusUrl = "https://games.example/arena-copium/api/status",
        };
        return d;
    }

    /// <summary>
    /// Assigned inside BuildCatalog during ById's initialization, so it is set before any outside
    /// use of the class.
    /// </summary>
    public static ProjectVisual Home { get; private set; }

    /// <summary>
    /// Null, unknown ids and "home" all return Home. Matching ignores case, so "ARENA" finds the
    /// arena entry.
    /// </summary>
    public static ProjectVisual For(string id) =>
        id != null && ById.TryGetValue(id, out var v) ? v : Home;

    /// <summary>
    /// A static event, so subscribers stay referenced until they unsubscribe.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Оформления изменились — подписчики перестраивают вид.</summary>
    public static void RaiseChanged() => Changed?.Invoke();
}
