using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>Поле записи в форме редактирования: его тип, формат и значение.</summary>
public partial class FieldEdit : ObservableObject
{
    [ObservableProperty]
    public partial string Label { get; set; } = "";

    /// <summary>
    /// Every hint and derived state below is computed from Value, so each needs a change notice
    /// when Value changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChoiceValue), nameof(IsChecked), nameof(IsCommon),
        nameof(TotpError), nameof(TotpInfo), nameof(HasTotpInfo), nameof(HasHints))]
    public partial string Value { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPassword), nameof(RevealIcon))]
    public partial bool IsRevealed { get; set; }

    [ObservableProperty]
    public partial List<string> Options { get; set; } = [];

    /// <summary>Тип поля.</summary>
    public FieldType Type { get; init; }
    /// <summary>Формат поля: маска, размер или набор цифр.</summary>
    public FieldFormat Format { get; init; }
    /// <summary>Поле шаблона, а не заполняемое.</summary>
    public bool IsTemplateMode { get; init; }
    /// <summary>Исходное поле, по которому построена строка формы.</summary>
    public VaultField Source { get; init; }

    /// <summary>Форма, к которой относится поле: действия над полем требуют вернуться в нее.</summary>
    public EditViewModel Owner { get; set; }

    /// <summary>Скрывает значение или показывает его.</summary>
    [RelayCommand]
    private void Reveal() => IsRevealed = !IsRevealed;

    /// <summary>Меню действий над полем.</summary>
    [RelayCommand]
    private Task Menu() => Owner?.FieldMenu(this) ?? Task.CompletedTask;

    /// <summary>Открывает генератор паролей и подставляет результат в значение.</summary>
    [RelayCommand]
    private Task Generate() => Owner?.Generate(this) ?? Task.CompletedTask;

    /// <summary>Выбирает дату календарем и подставляет ее в формате дд.ММ.гггг.</summary>
    [RelayCommand]
    private async Task PickDate()
    {
        // An empty or unparsable value opens the calendar on today's date.
        var current = DateTime.TryParseExact(Value, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out var d)
            ? d : DateTime.Today;
        // A cancelled picker returns null and leaves the value as it was.
        if (await PlatformHelper.PickDateAsync(current) is { } picked)
            Value = picked.ToString("dd.MM.yyyy");
    }

    public bool IsDate => Type is FieldType.Date or FieldType.ValidUntil;

    /// <summary>Состояние флажка по значению.</summary>
    public bool IsChecked
    {
        get => Value == FieldTypes.CheckedText(true);
        set => Value = FieldTypes.CheckedText(value);
    }

    /// <summary>Выбранный вариант списка: пустой выбор (null) значение не очищает.</summary>
    public string ChoiceValue
    {
        get => Value;
        // A list control sends null when its selection is cleared; ignoring it keeps the stored
        // value.
        set { if (value is not null) Value = value; }
    }

    public string TypeName => FieldTypes.Name(Type);
    public string TypeInfo => FieldTypes.FormatText(Format) is var f && f != "" ? $"{TypeName} · {f}" : TypeName;
    /// <summary>Пиктограмма типа в списке полей.</summary>
    public string TypeIcon => FieldTypes.Icon(Type);

    public bool IsSecret => FieldTypes.IsSecret(Type, Format);
    public bool IsPassword => IsSecret && !IsRevealed;
    public bool CanGenerate => Type == FieldType.Password;
    public bool IsCommon => Type == FieldType.Password && CommonPasswords.Contains(Value);
    public bool IsTotp => Type == FieldType.Totp;
    /// <summary>
    /// A blank key is not reported as an error, only text that fails validation.
    /// </summary>
    public bool TotpError => IsTotp && Value.Trim() != "" && !Totp.IsValid(Value);
    /// <summary>
    /// Issuer and account are joined only when non-empty, so a key with just an account reads "Ключ
    /// распознан: account" without a stray separator.
    /// </summary>
    public string TotpInfo => IsTotp && Totp.Parse(Value) is { } t
        ? "Ключ распознан" + (t.Issuer != "" || t.Account != "" ? ": " + string.Join(" · ", new[] { t.Issuer, t.Account }.Where(x => x != "")) : "") : "";
    public bool HasTotpInfo => TotpInfo != "";
    public bool HasHints => IsCommon || IsTotp;
    /// <summary>Распознает ключ с QR-кода и вставляет его в поле: не надо переписывать длинный код вручную.</summary>
    [RelayCommand]
    private Task ReadQr() => Owner?.ReadQr(this) ?? Task.CompletedTask;

    public string RevealIcon => IsRevealed ? Icons.VisibilityOff : Icons.Visibility;

    // Вид клавиатуры, заглушка и ограничения ввода берутся из FieldTypes по типу и формату поля.
    public Keyboard Keyboard => FieldTypes.Keyboard(Type, Format);
    /// <summary>
    /// A mask doubles as the placeholder so the user sees the expected layout; without one the
    /// type's default text is used.
    /// </summary>
    public string Placeholder => string.IsNullOrEmpty(Format?.Mask) ? FieldTypes.Placeholder(Type) : Format.Mask;
    public int MaxLength => FieldTypes.MaxLength(Format);
    /// <summary>Есть ли ограничение на ввод: маска, набор цифр или размер. Если нет - фильтрация не трогает поле.</summary>
    public bool HasFilter => FieldTypes.Mask(Type, Format) is not null || Format?.DigitsOnly == true || MaxLength != int.MaxValue;
    /// <summary>Варианты списком через запятую.</summary>
    public string OptionsText => string.Join(", ", Options);

    /// <summary>Приводит ввод к типу и формату поля.</summary>
    public string Filter(string text) => FieldTypes.Filter(text, Type, Format);

    /// <summary>Поле того же содержания с другим типом. Старый текст проходит через фильтр нового типа,
    /// а формат сохраняется, только если новый тип его допускает.</summary>
    public FieldEdit With(FieldType type) => With(type, FieldTypes.CanFormat(type) ? Format : null);

    /// <summary>Поле того же содержания с выбранным типом и форматом.</summary>
    public FieldEdit With(FieldType type, FieldFormat format)
    {
        // A new object is returned rather than changing Type in place, since Type and Format are
        // init-only.
        var changed = new FieldEdit
        {
            Type = type,
            Format = format,
            Label = Label,
            Options = Options,
            IsTemplateMode = IsTemplateMode,
            IsRevealed = IsRevealed,
            Source = Source,
            Owner = Owner,
            // Значение задается после инициализации: фильтр нового поля зависит от его типа и формата.
        };
        // Options is shared with the original field, not copied. Value is set last so the filter
        // uses the new type and format, and text without a filter is carried over unchanged.
        changed.Value = changed.HasFilter ? changed.Filter(Value) : Value;
        return changed;
    }
}
