using System;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>Резервная копия в списке: дата, размер и место хранения.</summary>
public class AutoCopyRow(BackupEntry entry)
{
    public BackupEntry Entry { get; } = entry;
    public string Title => $"{Entry.Date:dd.MM.yyyy HH:mm}";
    /// <summary>
    /// Size is shown in whole kilobytes, rounded down with a floor of 1: 500 bytes gives 1 КБ, 3000
    /// bytes gives 2 КБ.
    /// </summary>
    public string Info => $"{Math.Max(1, Entry.Size / 1024)} КБ · {(Entry.External ? "в выбранной папке" : "в памяти программы")}";
}
