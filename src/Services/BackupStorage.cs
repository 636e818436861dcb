namespace Elbelio.Services;

/// <summary>
/// Every place an automatic backup can live: the internal folder, and the
/// external one chosen by the user.
/// </summary>
public static class BackupStorage {
    public const string Prefix = "Elbelio_auto_";
    public const string Extension = ".elbelio";

    static string InternalDir => Path.Combine(FileSystem.AppDataDirectory, "autobackup");
    static string Folder => AppSettings.AutoBackupFolder;

    public static bool FolderAvailable => Folder != "" && Directory.Exists(Folder);
    public static string FolderName => Folder;

    public static async Task<string?> PickFolderAsync() {
        var picker = WinHost.Attach(new Windows.Storage.Pickers.FolderPicker {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        });
        // The picker needs at least one filter entry.
        picker.FileTypeFilter.Add("*");
        // The flag is cleared in finally, so a cancelled or failed pick can't leave it set.
        App.ExternalDialog = true;
        try {
            return (await picker.PickSingleFolderAsync())?.Path;
        }
        finally {
            App.ExternalDialog = false;
        }
    }

    public static void ReleaseFolder() { }

    public static void DeleteInternal() {
        // Recreated lazily on the next write, so removing it outright can't break anything.
        if (Directory.Exists(InternalDir))
            Directory.Delete(InternalDir, true);
    }

    public static List<BackupEntry> List() {
        var list = new List<BackupEntry>();
        Add(list, InternalDir, false);
        // Both can be wanted at once; showing the same file twice would be noise.
        if (FolderAvailable && !string.Equals(Path.GetFullPath(Folder), Path.GetFullPath(InternalDir),
                StringComparison.OrdinalIgnoreCase))
            Add(list, Folder, true);
        // Sorting happens after both folders are merged, so internal and external backups
        // interleave by date.
        return [.. list.OrderByDescending(e => e.Date)];
    }

    static void Add(List<BackupEntry> list, string dir, bool external) {
        if (!Directory.Exists(dir)) return;
        foreach (var f in new DirectoryInfo(dir).GetFiles(Prefix + "*" + Extension))
            list.Add(new BackupEntry(f.Name, ParseDate(f.Name) ?? f.LastWriteTime, f.Length, f.FullName, external));
    }

    public static void Write(string name, byte[] data) {
        // Iff the user set up the External folder, and only then.
        string dir = FolderAvailable ? Folder : InternalDir;
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, name), data);
    }

    public static byte[] Read(BackupEntry e) => File.ReadAllBytes(e.Location);

    public static void Delete(BackupEntry e) => File.Delete(e.Location);

    /// <summary>The date was defined by this app and is reliable even when the file was touched later.</summary>
    static DateTime? ParseDate(string name) {
        // The glob in Add guarantees the prefix and extension, so slicing them off leaves only the
        // date part.
        string core = name[Prefix.Length..^Extension.Length];
        // A name that doesn't match this pattern yields null, and the caller falls back to the
        // file's last write time.
        return DateTime.TryParseExact(core, "yyyy-MM-dd_HHmmss", null,
            System.Globalization.DateTimeStyles.None, out var dt) ? dt : null;
    }
}
