// Compile seam for src/Services/RemoteProjectInfo.cs and src/UI/ProjectVisuals.cs (linked by the
// tests): the WPF types they name, and the two UI types ProjectVisuals.cs takes from WPF-only files
// (ParticleKind from ParticleField.cs, ShadeProfile from TerraTheme.cs). Nothing here runs a job:
// there is no Application, so RemoteProjectInfo applies on the calling thread and starts no phase timer.
using System;
using System.IO;

namespace System.Windows
{
    public enum Visibility { Visible, Hidden, Collapsed }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class Application
    {
        public static Application Current => null;
        public System.Windows.Threading.Dispatcher Dispatcher => null;
        public static System.Windows.Resources.StreamResourceInfo GetResourceStream(Uri uriResource) => null;
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream => null;
    }
}

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        public bool CheckAccess() => true;
        public void Invoke(Action callback) => callback();
    }

    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick { add { } remove { } }
        public void Start() { }
        public void Stop() { }
    }
}

namespace System.Windows.Media
{
    public struct Color { }

    public static class ColorConverter
    {
        public static object ConvertFromString(string value) => new Color();
    }

    public abstract class Brush
    {
        public void Freeze() { }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { }
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }

    public sealed class BitmapImage : ImageSource
    {
        public Uri UriSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
        public void Freeze() { }
    }
}

namespace PrineTo.UI
{
    public enum ParticleKind { Arcane, Motes, Embers }

    public sealed class ShadeProfile
    {
        public static readonly ShadeProfile Default = new ShadeProfile();
        public static readonly ShadeProfile Light = new ShadeProfile();
    }
}
