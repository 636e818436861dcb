// Stand-in for the Windows implementations of the MAUI Essentials that Elbelio calls (Preferences,
// FileSystem, FilePicker, Launcher, AppInfo), which plain net10.0 leaves throwing
// NotImplementedInReferenceAssemblyException. HeadlessHost installs them.
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Elbelio.Host;

/// <summary>Preferences kept in preferences.json in the data folder, one section per shared name.</summary>
sealed class JsonPreferences(string file) : IPreferences
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly Dictionary<string, Dictionary<string, string>> sections =
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))! : [];

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (sections) return Section(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null) => Change(sharedName, s => s.Remove(key));

    public void Clear(string? sharedName = null) => Change(sharedName, s => s.Clear());

    public void Set<T>(string key, T value, string? sharedName = null) => Change(sharedName, s =>
    {
        // As on Windows, a null value removes the key and a DateTime keeps its kind (ToBinary).
        if (value is null) s.Remove(key);
        else s[key] = value is DateTime d ? d.ToBinary().ToString(Inv) : Convert.ToString(value, Inv)!;
    });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (sections)
        {
            if (!Section(sharedName).TryGetValue(key, out text)) return defaultValue;
        }
        return typeof(T) == typeof(DateTime)
            ? (T)(object)DateTime.FromBinary(long.Parse(text, Inv))
            : (T)Convert.ChangeType(text, typeof(T), Inv);
    }

    Dictionary<string, string> Section(string? sharedName)
    {
        string name = sharedName ?? "";
        if (!sections.TryGetValue(name, out var section)) sections[name] = section = [];
        return section;
    }

    void Change(string? sharedName, Action<Dictionary<string, string>> change)
    {
        lock (sections)
        {
            change(Section(sharedName));
            File.WriteAllText(file, JsonSerializer.Serialize(sections));
        }
    }
}

/// <summary>The data folder as the app's folder; the app's raw assets (Raw/ beside the program) as its package.</summary>
sealed class HostFileSystem(string dataFolder) : IFileSystem
{
    static string Package(string filename) => Path.Combine(AppContext.BaseDirectory, "Raw", filename);

    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;

    public string AppDataDirectory => dataFolder;

    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Package(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Package(filename)));
}

/// <summary>The open-file dialog: asks the host for a path; no answer is a cancelled dialog.</summary>
sealed class HostFilePicker(HeadlessHost host) : IFilePicker
{
    // FileResult.OpenReadAsync goes through an internal virtual that net10.0 leaves throwing. The
    // picked file's type overrides it to read from disk; being internal, it can only be built at run time.
    static readonly Type PickedFile = BuildPickedFile();

    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        string? path = host.Ask("file: " + options?.PickerTitle);
        return Task.FromResult(string.IsNullOrEmpty(path) ? null : (FileResult?)Activator.CreateInstance(PickedFile, path));
    }

    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : null;

    public static Task<Stream> OpenRead(FileBase file) => Task.FromResult<Stream>(File.OpenRead(file.FullPath));

    static Type BuildPickedFile()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Elbelio.Host.PickedFile"), AssemblyBuilderAccess.Run);
        foreach (string name in new[] { "Microsoft.Maui.Essentials", typeof(HostFilePicker).Assembly.GetName().Name! })
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!, [name]));
        var type = assembly.DefineDynamicModule("PickedFile").DefineType("PickedFile", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));

        var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]).GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string)])!);
        il.Emit(OpCodes.Ret);

        var platformOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var open = type.DefineMethod(platformOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(HostFilePicker).GetMethod(nameof(OpenRead))!);
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, platformOpen);
        return type.CreateType();
    }
}

/// <summary>Opening a link or file: shows what would open and reports success.</summary>
sealed class HostLauncher(HeadlessHost host) : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        host.Show("open: " + uri);
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        host.Show("open: " + request.File?.FullPath);
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>The app as an unpackaged Windows app, its version that of the app assembly.</summary>
sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "Elbelio";

    public string Name => "Elbelio";

    public Version Version => typeof(App).Assembly.GetName().Version!;

    public string VersionString => Version.ToString(3);

    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);

    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    public void ShowSettingsUI() { }
}
