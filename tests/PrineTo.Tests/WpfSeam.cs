// Compile seam: the few WPF types that the linked non-WPF sources name, so they build on
// net10.0 under Linux, where WPF is absent. Nothing here runs a job.
using System;

namespace System.Windows.Media
{
    public class ImageSource { }
}

namespace System.Windows.Markup
{
    public abstract class MarkupExtension
    {
        public abstract object ProvideValue(IServiceProvider serviceProvider);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MarkupExtensionReturnTypeAttribute : Attribute
    {
        public MarkupExtensionReturnTypeAttribute(Type returnType) { }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
    }

    public sealed class Binding
    {
        public static readonly object DoNothing = new object();
        public Binding(string path) { }
        public object Source { get; set; }
        public BindingMode Mode { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}

namespace PrineTo.ViewModels
{
    /// <summary>The one static the services read from the view-model.</summary>
    public static class MainViewModel
    {
        public static bool DesignPreview => false;
    }
}
