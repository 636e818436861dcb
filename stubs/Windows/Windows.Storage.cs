// Stand-in for WinRT's Windows.Storage (.Pickers, .Streams) and Windows.Graphics.Imaging. The pickers ask
// the host (Elbelio.Stubs.HostHook) for a path; BitmapDecoder really decodes PNG/JPEG through StbImageSharp.
using Elbelio.Stubs;
using StbImageSharp;

namespace Windows.Storage
{
    /// <summary>
    /// File and folder pickers take a path from the host instead of showing a dialog. BitmapDecoder
    /// decodes the whole stream at once through StbImageSharp into RGBA bytes, which
    /// GetPixelDataAsync copies, swapping red and blue for Bgra8.
    /// </summary>
    public class StorageFile
    {
        internal StorageFile(string path) => Path = path;

        public string Path { get; }
    }

    public class StorageFolder
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId { DocumentsLibrary }

    public class FileSavePicker
    {
        public PickerLocationId SuggestedStartLocation { get; set; }
        public string SuggestedFileName { get; set; } = "";
        public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();

        /// <summary>The host answers with the file's path; no answer means the user cancelled.</summary>
        public Task<StorageFile?> PickSaveFileAsync()
        {
            var path = HostHook.Ask("save", SuggestedFileName + FileTypeChoices.Values.FirstOrDefault()?.FirstOrDefault());
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new StorageFile(System.IO.Path.GetFullPath(path)));
        }
    }

    public class FolderPicker
    {
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IList<string> FileTypeFilter { get; } = new List<string>();

        /// <summary>The host answers with a folder's path; no answer, or no such folder, means the user cancelled.</summary>
        public Task<StorageFolder?> PickSingleFolderAsync()
        {
            var path = HostHook.Ask("folder", "");
            return Task.FromResult(string.IsNullOrEmpty(path) || !Directory.Exists(path) ? null : new StorageFolder(System.IO.Path.GetFullPath(path)));
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream { }

    public interface IBuffer { }

    internal sealed class StreamRandomAccess(Stream stream) : IRandomAccessStream
    {
        public Stream Stream => stream;
    }

    internal sealed class ByteBuffer(byte[] bytes) : IBuffer
    {
        public byte[] Bytes => bytes;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Rgba8 = 30, Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }

    public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }

    public class BitmapTransform { }

    public class PixelDataProvider
    {
        private readonly byte[] data;

        internal PixelDataProvider(byte[] data) => this.data = data;

        public byte[] DetachPixelData() => data;
    }

    public class BitmapDecoder
    {
        private readonly ImageResult image;

        private BitmapDecoder(ImageResult image) => this.image = image;

        public uint PixelWidth => (uint)image.Width;
        public uint PixelHeight => (uint)image.Height;

        public static Task<BitmapDecoder> CreateAsync(global::Windows.Storage.Streams.IRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(ImageResult.FromStream(((global::Windows.Storage.Streams.StreamRandomAccess)stream).Stream,
                ColorComponents.RedGreenBlueAlpha)));

        /// <summary>Pixels as 4 bytes each, straight alpha, in the order the format names.</summary>
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform,
            ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            // Alpha mode, transform, EXIF orientation and colour management are ignored, so pixels
            // always stay straight-alpha and unscaled, while Windows premultiplies and applies the
            // transform when asked.
            var data = (byte[])image.Data.Clone();
            if (pixelFormat == BitmapPixelFormat.Bgra8)
                for (var i = 0; i < data.Length; i += 4) (data[i], data[i + 2]) = (data[i + 2], data[i]);
            return Task.FromResult(new PixelDataProvider(data));
        }
    }
}
