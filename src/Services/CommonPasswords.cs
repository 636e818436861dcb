using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace Elbelio.Services;

// Самые популярные пароли; список загружается из файла в пакете программы
public static class CommonPasswords
{
    /// <summary>
    /// Empty until LoadAsync succeeds, so Contains returns false before loading or if loading
    /// fails.
    /// </summary>
    private static HashSet<string> _set = [];

    public static async Task LoadAsync()
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("common-passwords.txt");
            using var reader = new StreamReader(stream);
            // Matching ignores case, so "Password" and "password" are both found.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadLineAsync() is { } line)
            {
                var t = line.Trim();
                // Blank lines are skipped; lines are trimmed on both load and lookup.
                if (t.Length > 0)
                {
                    set.Add(t);
                }
            }
            // The set is swapped in only when fully read, so readers never see a half-filled list.
            _set = set;
        }
        catch
        {
            // файла нет или он не читается — проверка просто не находит популярных паролей
        }
    }

    public static bool Contains(string password)
    {
        // Blank or whitespace-only passwords never count as common.
        return !string.IsNullOrWhiteSpace(password) && _set.Contains(password.Trim());
    }
}
