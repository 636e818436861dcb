// Stand-in for WinRT's Windows.Foundation, Windows.UI, Windows.Globalization and
// Windows.ApplicationModel.DataTransfer, and for the .NET helpers that turn WinRT async operations into
// tasks (AsTask). WinRT async operations are plain tasks here.
namespace Windows.Foundation
{
    public struct Size(double width, double height)
    {
        public double Width { get; set; } = width;
        public double Height { get; set; } = height;
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.Globalization
{
    public enum DayOfWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public class DataPackage
    {
        internal string? Text { get; private set; }

        public void SetText(string value) => Text = value;
    }

    public class ClipboardContentOptions
    {
        public bool IsAllowedInHistory { get; set; }
        public bool IsRoamable { get; set; }
    }

    /// <summary>What the clipboard holds, read back.</summary>
    public class DataPackageView
    {
        internal DataPackageView(string? text) => this.text = text;

        private readonly string? text;

        public Task<string> GetTextAsync() =>
            text != null ? Task.FromResult(text) : Task.FromException<string>(new InvalidOperationException("The clipboard holds no text."));
    }

    /// <summary>The clipboard keeps the last text set.</summary>
    public static class Clipboard
    {
        private static DataPackageView content = new(null);

        public static void SetContent(DataPackage? package) => SetContentWithOptions(package, null);

        public static bool SetContentWithOptions(DataPackage? package, ClipboardContentOptions? options)
        {
            content = new DataPackageView(package?.Text);
            return true;
        }

        public static DataPackageView GetContent() => content;
    }
}

namespace System
{
    /// <summary>Turns a WinRT async operation into a task; here they are tasks already.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this Task source) => source;

        public static Task<TResult> AsTask<TResult>(this Task<TResult> source) => source;
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static global::Windows.Storage.Streams.IRandomAccessStream AsRandomAccessStream(this Stream stream) =>
            new global::Windows.Storage.Streams.StreamRandomAccess(stream);
    }
}
