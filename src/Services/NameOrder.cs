using System;
using System.Collections.Generic;

namespace Elbelio.Services;

// Сортировка имен: сначала знаки, затем кириллица (ё рядом с е),
// затем латиница, затем прочие буквы
public sealed class NameOrder : IComparer<string?>
{
    public static readonly NameOrder Instance = new();

    private const long Signs = 0;
    private const long Cyrillic = 1;
    private const long Latin = 2;
    private const long Other = 3;

    public int Compare(string? x, string? y)
    {
        // Null compares as an empty string.
        x ??= "";
        y ??= "";
        int n = Math.Min(x.Length, y.Length);
        for (int i = 0; i < n; i++)
        {
            // Characters are compared by weight, not by code, so that groups and
            // case-insensitivity apply.
            int c = Weight(x[i]).CompareTo(Weight(y[i]));
            if (c != 0) return c;
        }
        int byLength = x.Length.CompareTo(y.Length);
        // полный порядок: при равных весах решает порядковое сравнение
        return byLength != 0 ? byLength : string.CompareOrdinal(x, y);
    }

    private static long Weight(char ch)
    {
        char c = char.ToLowerInvariant(ch);
        // ё is placed just after е: twice the code of е plus one falls between е and ж.
        if (c == 'ё') return (Cyrillic << 32) | ('е' << 1) | 1;
        // Cyrillic codes are doubled to leave room for ё between neighbours.
        if (c >= '\u0400' && c <= '\u04FF') return (Cyrillic << 32) | (c << 1);
        // Letters below U+0250 count as Latin, higher ones as other letters.
        if (char.IsLetter(c)) return ((c < '\u0250' ? Latin : Other) << 32) | c;
        return (Signs << 32) | c;
    }
}
