using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace PrineTo.Core
{
    /// <summary>
    /// Интерфейс лаунчера (WPF) на двух языках: Загрузка/Download. Язык берётся из настроек
    /// (<see cref="Set"/>), при переключении перерисовываются все привязки <c>{loc:T ...}</c>.
    ///
    /// Формат исходника: в XAML оставляем РУССКИЙ текст (<c>{loc:T Открыть}</c>) — таблица
    /// <see cref="LocEn"/> переводит его на английский; нет перевода — остаётся русский.
    /// Плюрализация: ключ <c>"файл|файла|файлов"</c> → по числу выбирается вариант
    /// (<see cref="Plural"/>), в английском таблица задаёт "file|files|files".
    /// Непривязанный UI подписывается на <see cref="Changed"/>
    /// и переключает <c>MenuItem.Header = Loc.T("...")</c> сам.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Only ever "ru" or "en". Set maps every other input to one of these, and the private
        /// setter stops outside code from going around it.
        /// </summary>
        public static string Lang { get; private set; } = "ru";
        public static bool En { get { return Lang == "en"; } }

        /// <summary>Язык переключен — нужно перерисовать непривязанный UI (пересоздать пункты трея и т.п.).</summary>
        public static event Action Changed;

        /// <summary>Переводы, добавляемые во время работы: ключ — русский текст.</summary>
        public static readonly Dictionary<string, string> Runtime = new Dictionary<string, string>();

        /// <summary>Важно: переключение должно выполняться в UI-потоке.</summary>
        public static void Set(string lang)
        {
            // Null, "EN" and any unknown code all become "ru", because the comparison is exact.
            lang = lang == "en" ? "en" : "ru";
            if (lang == Lang) return;
            // Lang must change before Raise, because the refreshed bindings call T, which reads
            // En.
            Lang = lang;
            LocProxy.Instance.Raise();
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot invoke null.
            Action h = Changed;
            if (h != null) h();
        }

        /// <summary>Перевод литерала; нет в таблице — возвращается как есть.</summary>
        public static string T(string ru)
        {
            // In Russian mode, and for null or empty input, the source text is returned unchanged.
            if (!En || string.IsNullOrEmpty(ru)) return ru;
            string e;
            // The first match wins in this order, so a key repeated in a later table is shadowed.
            // Regex patterns run only when no exact key exists.
            if (LocEn.Map.TryGetValue(ru, out e)) return e;
            if (LocEnClientChoice.Map.TryGetValue(ru, out e)) return e;
            if (LocTerra.Map.TryGetValue(ru, out e)) return e;
            if (TryTerraExtra(ru, out e)) return e;
            foreach (KeyValuePair<System.Text.RegularExpressions.Regex, string> p in LocEn.Patterns)
                if (p.Key.IsMatch(ru)) return p.Key.Replace(ru, p.Value);
            return ru; // нет в таблице — русский как есть
        }

        static bool TryTerraExtra(string ru, out string en)
        {
            if (LocTerraFlow.Map.TryGetValue(ru, out en)) return true;
            if (LocTerraUi.Map.TryGetValue(ru, out en)) return true;
            if (LocTerraTech.Map.TryGetValue(ru, out en)) return true;
            if (LocTerraRemote.Map.TryGetValue(ru, out en)) return true;
            // Dictionary cannot be read safely while it is being written, so code that adds to
            // Runtime must lock the same object.
            lock (Runtime) if (Runtime.TryGetValue(ru, out en)) return true;
            en = ru;
            return false;
        }

        /// <summary>string.Format с переводом формата (аргументы программные).</summary>
        public static string F(string ru, params object[] args)
        {
            // If a translation uses a placeholder beyond the supplied arguments, it throws
            // FormatException and falls back to the Russian format. An exception from the Russian
            // format itself is not caught, and ru must not be null.
            try { return string.Format(T(ru), args); }
            catch (FormatException) { return string.Format(ru, args); }
        }

        /// <summary>
        /// Плюрализация. <paramref name="one"/> ("файл") — для 1, <paramref name="few"/> ("файла") — для 2–4,
        /// <paramref name="many"/> ("файлов") — для 5–20 и остальных. В английском — форма "one|few|many"
        /// из таблицы перевода: 1 → первая форма, остальные числа → вторая.
        /// </summary>
        public static string Plural(long n, string one, string few, string many)
        {
            // Plural entries are keyed by the three Russian forms joined with '|', for example
            // "файл|файла|файлов".
            if (En &&
                (LocEn.Map.TryGetValue(one + "|" + few + "|" + many, out string en) ||
                 LocTerra.Map.TryGetValue(one + "|" + few + "|" + many, out en) ||
                 TryTerraExtra(one + "|" + few + "|" + many, out en)))
            {
                string[] t = en.Split('|');
                // English uses only the first two forms. 1 and -1 take the first; every other
                // count, 0 included, takes the second. An entry with a single form serves all
                // counts.
                return Math.Abs(n) != 1 ? (t.Length > 1 ? t[1] : t[0]) : t[0];
            }
            // The Russian rule works on the last two digits: 21 gives one, 23 gives few, and 12,
            // 111 and 0 give many. long.MinValue makes Math.Abs throw OverflowException.
            n = Math.Abs(n) % 100;
            long d = n % 10;
            if (n > 10 && n < 20) return many;
            if (d > 1 && d < 5) return few;
            if (d == 1) return one;
            return many;
        }

        /// <summary>Язык Windows для первого запуска (только до появления файла настроек).</summary>
        public static string FromWindows()
        {
            try
            {
                string l = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // ru, uk, be and kk UI languages get Russian and every other language gets
                // English. Any failure reading the culture falls back to Russian.
                return l == "ru" || l == "uk" || l == "be" || l == "kk" ? "ru" : "en";
            }
            catch { return "ru"; }
        }

        /// <summary>Служебный параметр запросов к API (первый — после "?").</summary>
        public static string Query(bool first)
        {
            if (!En) return "";
            // Empty in Russian mode. first chooses between "?" and "&", so "/news" + Query(true)
            // gives "/news?lang=en".
            return first ? "?lang=en" : "&lang=en";
        }
    }

    /// <summary>Источник биндинга {loc:T ...}: открывает свойство <c>Lang</c> (через синглтон).</summary>
    public sealed class LocProxy : INotifyPropertyChanged
    {
        public static readonly LocProxy Instance = new LocProxy();
        public string Lang { get { return Loc.Lang; } }
        public event PropertyChangedEventHandler PropertyChanged;
        internal void Raise()
        {
            PropertyChangedEventHandler h = PropertyChanged;
            // The name "Lang" must match the binding path in TExtension. The bound value is never
            // used; this event exists only to re-run the converter.
            if (h != null) h(this, new PropertyChangedEventArgs("Lang"));
        }
    }

    public sealed class LocConverter : IValueConverter
    {
        public static readonly LocConverter Instance = new LocConverter();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The key comes from ConverterParameter, not from the bound value. A missing key
            // converts to an empty string.
            return Loc.T(parameter as string ?? "");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>Разметка XAML: {loc:T Открыть} — биндинг на <see cref="LocProxy.Lang"/> + конвертер.</summary>
    [MarkupExtensionReturnType(typeof(object))]
    public sealed class TExtension : MarkupExtension
    {
        public string Key { get; set; } = "";
        public TExtension() { }
        public TExtension(string key) { Key = key; }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            Binding b = new Binding("Lang")
            {
                Source = LocProxy.Instance,
                Mode = BindingMode.OneWay,
                Converter = LocConverter.Instance,
                ConverterParameter = Key,
            };
            // When the target is not a dependency property, for example inside a template, this
            // returns the Binding itself for later use.
            return b.ProvideValue(serviceProvider);
        }
    }
}
