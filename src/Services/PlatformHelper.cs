/*
 * Wraps Windows services for the app: clipboard copy with a timed self-clear, toast popups, a date
 * dialog, screen-capture blocking, URI launching, file export and grayscale image decoding.
 * Copying first tries raw Win32 clipboard calls under the main window handle and falls back to the
 * WinRT clipboard when that fails, then shows a toast and arms a clear timer. The clipVersion and
 * clipPending fields link copy, timed clear, manual clear and exit clear, so only the latest
 * copied value is erased, and only while the clipboard still holds it. The UI parts need WinHost
 * to supply a window and XamlRoot.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage;
using Windows.Storage.Streams;
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using IOPath = System.IO.Path;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Elbelio.Services;

public static class PlatformHelper
{
    /// <summary>
    /// Incremented on every copy; a timer clears only if the version it captured still matches, so
    /// an older timer cannot clear a newer copy.
    /// </summary>
    private static int clipVersion;
    /// <summary>
    /// The toast popup shown most recently, closed when the next toast opens so toasts never stack.
    /// </summary>
    private static Popup? toast;
    /// <summary>
    /// Text last copied and still awaiting a clear; null when auto-clear is off or the clear
    /// already happened.
    /// </summary>
    private static string? clipPending;

    // CF_UNICODETEXT, GMEM_MOVEABLE, WINDOW_DISPLAY_AFFINITY
    private const uint CfUnicodeText = 13, GmemMoveable = 2;
    private const uint WdaNone = 0x0, WdaMonitor = 0x1, WdaExcludeFromCapture = 0x11;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool CloseClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint data);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GlobalLock(nint mem);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint mem);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint GlobalFree(nint mem);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public static void CopyToClipboard(string text, bool sensitive)
    {
        // The Win32 path returns false when there is no window handle, the clipboard stays busy
        // after retries, or emptying or setting the text fails; the WinRT clipboard is used
        // instead, and for sensitive text it is kept out of history and roaming.
        if (!SetClipboardText(text, sensitive))
        {
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText(text);
            if (sensitive)
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContentWithOptions(pkg,
                    new Windows.ApplicationModel.DataTransfer.ClipboardContentOptions { IsAllowedInHistory = false, IsRoamable = false });
            else
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        }
        // The toast and the clear timer run whichever path stored the text.
        Toast(Words.Copied(sensitive));
        ScheduleClear(text);
    }

    // Чистим только свою копию и только если значение не сменилось.
    private static void ScheduleClear(string text)
    {
        // Example: two quick copies get versions 1 and 2; when the first timer fires, ver is 1 but
        // clipVersion is 2, so it does nothing and the second timer does the clearing.
        var ver = ++clipVersion;
        var sec = AppSettings.ClipboardSeconds;
        // With ClipboardSeconds zero or below, nothing is pending, so neither ClearCopied nor
        // ClearOnExit will touch the clipboard.
        clipPending = sec > 0 ? text : null;
        if (sec <= 0) return;
        // The delay continuation runs off the UI thread, so the version check and the clear are
        // posted to the main thread.
        Task.Delay(TimeSpan.FromSeconds(sec)).ContinueWith(_ =>
            MainThread.BeginInvokeOnMainThread(() => { if (ver == clipVersion) ClearOwnClip(); }));
    }

    public static void ClearCopied()
    {
        // Does nothing when nothing is pending; otherwise the clear is posted to the main thread.
        if (clipPending != null) MainThread.BeginInvokeOnMainThread(ClearOwnClip);
    }

    /// <summary>
    /// Runs synchronously on the caller's thread, unlike ClearCopied.
    /// </summary>
    public static void ClearOnExit() => ClearOwnClip();

    private static void ClearOwnClip()
    {
        // Taking and nulling the pending text first means each copy is cleared at most once, even
        // if a timer and a manual clear both arrive.
        var text = clipPending;
        clipPending = null;
        if (text == null) return;
        // Failures are swallowed so neither a timer callback nor the exit path can throw from
        // here.
        try { ClearClipboardIf(text); } catch { }
    }

    // Буфер часто занят другим приложением (клипбордный менеджер, терминал) — ждём.
    private static bool OpenClipboardRetry(nint hwnd)
    {
        // Up to 10 attempts with a 10 ms sleep after each failure, so the calling thread blocks
        // for about 100 ms at most before giving up.
        for (var i = 0; i < 10; i++)
        { if (OpenClipboard(hwnd)) return true; Thread.Sleep(10); }
        return false;
    }

    private static bool SetClipboardText(string text, bool sensitive)
    {
        var hwnd = WinHost.Hwnd;
        if (hwnd == IntPtr.Zero || !OpenClipboardRetry(hwnd)) return false;
        // The appended null is the terminator CF_UNICODETEXT expects; "ab" becomes 6 bytes, two
        // UTF-16 units plus a two-byte null.
        var utf16 = System.Text.Encoding.Unicode.GetBytes(text + "\0");
        try
        {
            // Emptying removes the other formats and takes ownership; if it fails, nothing is set
            // and the caller falls back to WinRT.
            if (!EmptyClipboard()) return false;
            if (sensitive)
            {
                // Маркеры исключения.
                var zero = BitConverter.GetBytes(0);
                // Each marker format is registered by name and given a four-byte zero; a failed
                // registration returns 0 and is skipped, and no marker result affects the return
                // value.
                SetClipboardBytes(RegisterClipboardFormat("CanIncludeInClipboardHistory"), zero);
                SetClipboardBytes(RegisterClipboardFormat("CanUploadToCloudClipboard"), zero);
                SetClipboardBytes(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), zero);
            }
            // Only storing the text decides success.
            return SetClipboardBytes(CfUnicodeText, utf16);
        }
        finally
        {
            // Wipes the managed byte copy of the text once it sits in global memory;
            // CloseClipboard runs on every path after a successful open, including the early
            // returns.
            Array.Clear(utf16);
            CloseClipboard();
        }
    }

    // SetClipboardData владеет памятью при успехе, освобождать нельзя.
    private static bool SetClipboardBytes(uint format, byte[] data)
    {
        // RegisterClipboardFormat returns 0 when it fails, so that value is never passed to
        // SetClipboardData.
        if (format == 0) return false;
        var mem = GlobalAlloc(GmemMoveable, (nuint)data.Length);
        if (mem == IntPtr.Zero) return false;
        var ptr = GlobalLock(mem);
        // The clipboard never received this block, so it is freed here.
        if (ptr == IntPtr.Zero) { GlobalFree(mem); return false; }
        System.Runtime.InteropServices.Marshal.Copy(data, 0, ptr, data.Length);
        GlobalUnlock(mem);
        if (SetClipboardData(format, mem) != IntPtr.Zero) return true;
        GlobalFree(mem);
        return false;
    }

    /// <summary>
    /// Empties the clipboard only when its current text equals the value this app copied; if the
    /// user has copied something else since, it is left alone, and a missing text format or failed
    /// lock also changes nothing.
    /// </summary>
    private static void ClearClipboardIf(string text)
    {
        if (!OpenClipboardRetry(WinHost.Hwnd)) return;
        try
        {
            var h = GetClipboardData(CfUnicodeText);
            if (h == IntPtr.Zero) return;
            var ptr = GlobalLock(h);
            if (ptr == IntPtr.Zero) return;
            string? cur;
            // PtrToStringUni reads up to the first null, matching the terminator written on copy;
            // the block is unlocked even if reading throws.
            try { cur = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr); }
            finally { GlobalUnlock(h); }
            // EmptyClipboard also drops the marker formats set with the text.
            if (cur == text) EmptyClipboard();
        }
        finally { CloseClipboard(); }
    }

    // CalendarView вместо DatePicker: системное календарное окно не принимает видимость из тёмного приложения.
    public static async Task<DateTime?> PickDateAsync(DateTime initial)
    {
        var root = WinHost.XamlRoot;
        // Without a XamlRoot no dialog can be shown, so the result is the same as a cancel.
        if (root == null) return null;
        var cal = new Microsoft.UI.Xaml.Controls.CalendarView
        { SelectionMode = Microsoft.UI.Xaml.Controls.CalendarViewSelectionMode.Single,
          FirstDayOfWeek = Windows.Globalization.DayOfWeek.Monday, Language = "ru-RU",
          HorizontalAlignment = HorizontalAlignment.Center };
        cal.SelectedDates.Add(initial);
        // The initial date is both selected and scrolled into view, so the calendar opens on it.
        cal.SetDisplayDate(initial);
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = root, Title = "Дата", Content = cal,
            PrimaryButtonText = "Выбрать", CloseButtonText = "Отмена",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            RequestedTheme = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark
                ? ElementTheme.Dark : ElementTheme.Light
        };
        // Null on cancel or when the user deselected every date; otherwise the chosen day as a
        // DateTime with its time at midnight.
        return await dialog.ShowAsync()
               == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary
               && cal.SelectedDates.Count > 0 ? cal.SelectedDates[0].Date : null;
    }

    public static void Toast(string text)
    {
        // All UI work is posted to the main thread, so Toast may be called from any thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var root = WinHost.XamlRoot;
            if (root == null) return;
            // Only the newest toast stays visible; the closed one's own timer later just closes it
            // again.
            if (toast != null) toast.IsOpen = false;
            // The chip's colors run opposite to the theme, a light chip on a dark app and a dark
            // chip on a light app.
            var dark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
            var chip = new Microsoft.UI.Xaml.Controls.Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(dark
                    ? Windows.UI.Color.FromArgb(240, 230, 225, 229) : Windows.UI.Color.FromArgb(240, 49, 48, 51)),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 10, 18, 10),
                Child = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = Math.Max(200, root.Size.Width - 64),
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(dark
                        ? Windows.UI.Color.FromArgb(255, 28, 27, 31) : Windows.UI.Color.FromArgb(255, 244, 239, 244))
                }
            };
            // Measured before the popup opens so DesiredSize is known for positioning.
            chip.Measure(new Windows.Foundation.Size(root.Size.Width, root.Size.Height));
            var p = new Popup
            {
                XamlRoot = root, Child = chip,
                HorizontalOffset = (root.Size.Width - chip.DesiredSize.Width) / 2,
                VerticalOffset = root.Size.Height - chip.DesiredSize.Height - 48
            };
            toast = p;
            p.IsOpen = true;
            // Closes this popup p after 2.2 s, not whichever toast is current by then.
            Task.Delay(2200).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => p.IsOpen = false));
        });
    }

    public static void ApplySecureFlag(Microsoft.UI.Xaml.Window? window = null)
    {
        // With no window given, the main window's handle from WinHost is used.
        var hwnd = window != null ? WinRT.Interop.WindowNative.GetWindowHandle(window) : WinHost.Hwnd;
        if (hwnd == IntPtr.Zero) return;
        // ExcludeFromCapture поддерживается не везде — при отказе откат в Monitor.
        if (!AppSettings.BlockScreenshots) { SetWindowDisplayAffinity(hwnd, WdaNone); return; }
        if (!SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture))
            SetWindowDisplayAffinity(hwnd, WdaMonitor);
    }

    public static void ApplySystemBars(bool dark) { }

    public static async void OpenUri(string uri)
    {
        // A false result and an exception both end in the same toast; as an async void method,
        // nothing reaches the caller.
        try { if (!await Launcher.Default.OpenAsync(uri)) Toast("Нет программы для открытия"); }
        catch { Toast("Нет программы для открытия"); }
    }

    // Экспорт — системный диалог; файл пишем в выбранный путь.
    public static async Task<bool> SaveFileAsync(string fileName, byte[] data, string mime = "application/octet-stream")
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
        var ext = IOPath.GetExtension(fileName);
        picker.SuggestedFileName = IOPath.GetFileNameWithoutExtension(fileName);
        // Without an extension the file is offered as .elbelio; any other extension keeps its own
        // type.
        picker.FileTypeChoices.Add(ext == ".txt" ? "Текстовый файл" : "Файл Elbelio", [ext == "" ? ".elbelio" : ext]);
        // A desktop WinUI picker must be bound to a window handle before it can show.
        WinHost.Attach(picker);
        // The flag stays set for the picker and the write, and the finally clears it even on
        // cancel or a write error.
        App.ExternalDialog = true;
        try
        {
            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled.
            if (file == null) return false;
            await File.WriteAllBytesAsync(file.Path, data);
            return true;
        }
        finally { App.ExternalDialog = false; }
    }

    public static async Task<(byte[] Gray, int Width, int Height)?> LoadGrayAsync(Stream stream)
    {
        // The whole input is copied into memory because the decoder needs a random-access stream;
        // read errors occur before the try and propagate.
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        ms.Position = 0;
        try
        {
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
            // Pixels come as BGRA8 with straight alpha at native size, EXIF orientation ignored,
            // so each pixel is 4 bytes in B, G, R, A order.
            var data = (await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Straight, new Windows.Graphics.Imaging.BitmapTransform(),
                Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage)).DetachPixelData();
            var w = (int)decoder.PixelWidth;
            var h = (int)decoder.PixelHeight;
            var gray = new byte[w * h];
            for (int i = 0; i < gray.Length; i++)
            {
                var p = i * 4;
                // Fully transparent pixels become white, others a weighted sum whose weights total
                // 1000; pure red (R 255, G 0, B 0) gives 76245 / 1000 = 76. Partial alpha is
                // otherwise ignored.
                gray[i] = data[p + 3] == 0 ? (byte)255 : (byte)((data[p + 2] * 299 + data[p + 1] * 587 + data[p] * 114) / 1000);
            }
            return (gray, w, h);
        }
        catch { return null; }
    }
}
