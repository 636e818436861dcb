// Stand-in for the Windows desktop itself: the one static hook through which the headless host
// (stubs/Host) answers what the Windows stand-in asks (save and folder pickers, the date dialog,
// the Windows Hello prompt), names the folder where Hello keeps its keys, and shows what it shows
// without asking (toasts). Nothing in src/ uses it.
namespace Elbelio.Stubs;

public static class HostHook
{
    /// <summary>Asks the host's answer source: kind ("save", "folder", "date", "hello"), the question's text; null = cancelled.</summary>
    public static Func<string, string, string?> Ask { get; set; } = (_, _) => null;

    /// <summary>The folder where Windows Hello keeps its key credentials.</summary>
    public static string Folder { get; set; } = "";

    /// <summary>Shows a text without asking (a toast).</summary>
    public static Action<string> Show { get; set; } = _ => { };
}
