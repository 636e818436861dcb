using System.Security.Cryptography;
using Microsoft.Maui.Graphics;

namespace Elbelio.Services;

/// <summary>
/// Оценка надежности пароля: Level 0 - пусто, 1 и 2 - слабые, 3 - средний, 4 - надежный.
/// Text читается с «… пароль».
/// </summary>
public record Strength(int Level, string Text, double Bits)
{
    /// <summary>Заполнение полосы надежности, 0..1.</summary>
    public double Progress => Level / 4.0;

    public Color Color => Color.FromArgb(Level switch
    {
        <= 1 => "#E5484D",
        2 => "#F59E0B",
        3 => "#EAB308",
        _ => "#10B981",
    });
}

/// <summary>Оценка и генерация паролей.</summary>
public static class PasswordTools
{
    const string UpperSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    const string LowerSet = "abcdefghijklmnopqrstuvwxyz";
    const string DigitSet = "0123456789";
    const string SymbolSet = "!@#$%^&*()-_=+[]{};:,.<>?/~";
    /// <summary>Похожие друг на друга символы: 0 и O, 1, l и I.</summary>
    const string SimilarSet = "0O1lI";

    /// <summary>
    /// Bits are length times log2 of the alphabet the password draws from: each class present
    /// (upper, lower, digits, symbols, other letters) adds its size. A character that repeats the
    /// previous one or continues a run like "abc" or "321" adds a single bit.
    /// </summary>
    public static Strength Estimate(string password)
    {
        if (string.IsNullOrEmpty(password)) return Rate(0);
        int pool = 0;
        if (password.Any(char.IsAsciiLetterUpper)) pool += UpperSet.Length;
        if (password.Any(char.IsAsciiLetterLower)) pool += LowerSet.Length;
        if (password.Any(char.IsAsciiDigit)) pool += DigitSet.Length;
        if (password.Any(c => !char.IsAsciiDigit(c) && !char.IsLetter(c))) pool += 33;
        // Other letters, e.g. Cyrillic, count 33 for each case present.
        if (password.Any(c => char.IsLetter(c) && !char.IsAscii(c) && !char.IsUpper(c))) pool += 33;
        if (password.Any(c => char.IsUpper(c) && !char.IsAscii(c))) pool += 33;
        double perChar = Math.Log2(pool);
        double bits = perChar;
        for (int i = 1; i < password.Length; i++)
            bits += Math.Abs(password[i] - password[i - 1]) <= 1 ? 1 : perChar;
        return Rate(bits);
    }

    /// <summary>
    /// Below 30 bits very weak, below 50 weak, below 70 medium, from 70 strong. For example, 8
    /// lower-case letters give 37.6 bits (weak), 20 characters of all four classes 130 bits.
    /// </summary>
    public static Strength Rate(double bits) => bits switch
    {
        <= 0 => new(0, "", 0),
        < 30 => new(1, "Очень слабый", bits),
        < 50 => new(2, "Слабый", bits),
        < 70 => new(3, "Средний", bits),
        _ => new(4, "Надежный", bits),
    };

    /// <summary>Стойкость пароля, который выдаст Generate с этими наборами символов.</summary>
    public static double GeneratedBits(int length, bool upper, bool lower, bool digits, bool symbols, bool noSimilar)
    {
        int pool = Pool(upper, lower, digits, symbols, noSimilar).Length;
        return pool == 0 ? 0 : length * Math.Log2(pool);
    }

    /// <summary>
    /// Случайный пароль из выбранных наборов: по одному символу из каждого, остальное из всех
    /// вместе, затем перемешивание.
    /// </summary>
    public static string Generate(int length, bool upper, bool lower, bool digits, bool symbols, bool noSimilar)
    {
        var chars = new List<char>();
        foreach (var (on, set) in new[] { (upper, UpperSet), (lower, LowerSet), (digits, DigitSet), (symbols, SymbolSet) })
            if (on) chars.Add(RandomNumberGenerator.GetItems<char>(Drop(set, noSimilar), 1)[0]);
        var pool = Pool(upper, lower, digits, symbols, noSimilar);
        if (length > chars.Count) chars.AddRange(RandomNumberGenerator.GetItems<char>(pool, length - chars.Count));
        var result = chars.ToArray();
        RandomNumberGenerator.Shuffle<char>(result);
        return new string(result, 0, Math.Min(length, result.Length));
    }

    static string Pool(bool upper, bool lower, bool digits, bool symbols, bool noSimilar) =>
        Drop((upper ? UpperSet : "") + (lower ? LowerSet : "") + (digits ? DigitSet : "") + (symbols ? SymbolSet : ""), noSimilar);

    static string Drop(string set, bool noSimilar) =>
        noSimilar ? new string(set.Where(c => !SimilarSet.Contains(c)).ToArray()) : set;
}
