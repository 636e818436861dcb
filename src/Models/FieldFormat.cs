using System.Text.Json.Serialization;

namespace Elbelio.Models;

/// <summary>
/// Описывает, как нужно заполнить поле: какие символы разрешены и сколько их может быть.
/// Любое из правил может быть не задано; пустой объект означает, что ограничений нет.
/// </summary>
public class FieldFormat
{
    /// <summary>
    /// Маска из цифр и разделителей. Цифра 0 обозначает место под цифру, остальные символы вставляются как есть.
    /// </summary>
    public string? Mask { get; set; }

    /// <summary>Наибольшее число символов.</summary>
    public int? MaxLength { get; set; }

    /// <summary>Разрешены только цифры.</summary>
    public bool DigitsOnly { get; set; }

    /// <summary>Скрывать введенное значение, даже если это обычное текстовое поле.</summary>
    public bool Hidden { get; set; }

    /// <summary>Нет ни одного правила формата.</summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrEmpty(Mask) && MaxLength is not > 0 && !DigitsOnly && !Hidden;
}
