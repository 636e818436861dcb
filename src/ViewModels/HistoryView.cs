using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>Строка прежнего значения поля в списке истории.</summary>
public partial class HistoryView : ObservableObject
{
    public FieldHistory Entry { get; init; } = new();

    /// <summary>Поле, к чьей истории относится строка: через его карточку прежнее значение возвращается в текущее.</summary>
    public FieldView? Field { get; init; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayValue), nameof(RevealIcon))]
    public partial bool IsRevealed { get; set; }

    /// <summary>
    /// Old values start masked whatever the field type, since any of them may have been a password.
    /// </summary>
    public string DisplayValue => IsRevealed ? Entry.Value : "••••••••";

    /// <summary>Символ кнопки у прежнего значения — тот же глаз, что у текущего: пароли выдаёт эта строка тоже.</summary>
    public string RevealIcon => IsRevealed ? Icons.VisibilityOff : Icons.Visibility;

    public string ReplacedText => $"заменено {Entry.Replaced:dd.MM.yyyy HH:mm}";

    [RelayCommand]
    private void Reveal() => IsRevealed = !IsRevealed;

    /// <summary>
    /// Old values are always copied as sensitive, for the same reason.
    /// </summary>
    [RelayCommand]
    private void Copy() => Ui.Copy(Entry.Value, true);

    /// <summary>
    /// Restoring goes through the field's card. Without a field or card it does nothing.
    /// </summary>
    [RelayCommand]
    private Task Restore() => Field?.Owner?.RestoreValue(Field, Entry) ?? Task.CompletedTask;
}
