using ZXing;
using ZXing.Common;

namespace Elbelio.Services;

/// <summary>Читает QR-код с картинки, выбранной пользователем.</summary>
public static class QrReader
{
    /// <summary>
    /// Null when the pick is cancelled; "" when the picture can't be read or holds no QR code.
    /// </summary>
    public static async Task<string?> PickAndDecodeAsync()
    {
        (byte[] Gray, int Width, int Height)? image;
        App.ExternalDialog = true;
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Картинка с QR-кодом" });
            if (file == null) return null;
            using var s = await file.OpenReadAsync();
            image = await PlatformHelper.LoadGrayAsync(s);
        }
        finally { App.ExternalDialog = false; }
        if (image is not { } img) return "";
        var reader = new BarcodeReaderGeneric
        {
            Options = new DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true },
        };
        var result = await Task.Run(() => reader.Decode(
            new RGBLuminanceSource(img.Gray, img.Width, img.Height, RGBLuminanceSource.BitmapFormat.Gray8)));
        return result?.Text ?? "";
    }
}
