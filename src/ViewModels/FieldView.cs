using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>Поле карточки — то, что отображает и умеет экран. Значение в модели,
/// модель не знает, что её кто-то читает; этот класс читает её, делает человекочитаемым и вешает на кнопки команды.</summary>
public partial class FieldView : ObservableObject
{
    public FieldType Type { get; init; }
    public FieldFormat Format { get; init; }
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";
    /// <summary>Прежние значения поля.</summary>
    public List<HistoryView> History { get; init; } = [];
    /// <summary>Поле модели, которое отображает этот класс: дата его изменения идёт в заголовок истории.</summary>
    public VaultField? Source { get; init; }
    /// <summary>Карточка, чей экран отображает это поле: через неё очищается история. Привязка принадлежит экрану,
    /// модель не знает ни привязок, ни команд.</summary>
    public ItemViewModel? Owner { get; init; }
    public bool HasHistory => History.Count > 0;
    /// <summary>Заголовок истории: дата, когда задано текущее значение, а без даты — «Прежние значения».</summary>
    public string HistoryTitle => Source?.Changed is { } changed
        ? $"Текущее значение задано {changed:dd.MM.yyyy HH:mm}"
        : "Прежние значения";

    /// <summary>Раскрыт ли список прежних значений.</summary>
    [ObservableProperty]
    public partial bool ShowHistory { get; set; }

    /// <summary>Параметры 2FA, распознанные из Value при первом пересчёте; пока они не распознаны, попытка повторяется.</summary>
    private TotpSpec? totp;

    /// <summary>Текущий код 2FA; пустой, пока ключ не распознан.</summary>
    private string code = "";

    public bool IsTotp => Type == FieldType.Totp;

    /// <summary>Сколько осталось до нового кода — человекочитаемая подпись под ним.</summary>
    [ObservableProperty]
    public partial string? TotpLeft { get; set; } = "";

    /// <summary>Пересчёт 2FA: DisplayValue оповещается только тогда, когда код меняется.</summary>
    public void Tick()
    {
        if (!IsTotp) return;
        // The ??= retries parsing on every tick while the key is unreadable. Once parsed, the spec
        // is kept, since Value cannot change after init.
        totp ??= Totp.Parse(Value);
        if (totp is null) return;
        var at = DateTimeOffset.UtcNow;
        var actual = Totp.Code(totp, at);
        // Notifying only on a change avoids redrawing the code every tick. The first good parse
        // always notifies, because code starts empty.
        if (actual != code)
        {
            code = actual;
            OnPropertyChanged(nameof(DisplayValue));
        }
        var left = Totp.SecondsLeft(totp, at);
        // The countdown is reassigned on every tick, unlike the code, so the label keeps counting
        // down.
        TotpLeft = $"Новый код через {left} {MainViewModel.Plural(left, "секунду", "секунды", "секунд")}";
    }

    /// <summary>
    /// A 2FA field never offers reveal, because it shows the computed code and never the stored
    /// key.
    /// </summary>
    public bool ShowReveal => IsSensitive && !IsTotp;

    public bool IsSensitive => FieldTypes.IsSensitive(Type, Format);
    public string TypeIcon => FieldTypes.Icon(Type);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayValue), nameof(RevealIcon))]
    public partial bool IsRevealed { get; set; }

    /// <summary>
    /// Order matters here. An empty value wins first, then 2FA, then card, which applies its own
    /// masking by IsRevealed, and only then the generic mask.
    /// </summary>
    public string DisplayValue => Value == "" ? "пусто" :
        IsTotp
            ? (code == "" ? "ошибка в ключе 2FA" : Totp.Group(code))
        : Type == FieldType.Card ? ItemInfo.FormatCard(Value, IsRevealed)
        : IsSensitive && !IsRevealed ? "••••••••"
        : Value;

    /// <summary>Символ кнопки показа — по состоянию: пока значение скрыто — открытый глаз, когда раскрыто — перечёркнутый.</summary>
    public string RevealIcon => IsRevealed ? Icons.VisibilityOff : Icons.Visibility;

    /// <summary>Символ действия по типу поля: ссылка значит «перейти», телефон «позвонить», почта «написать».</summary>
    public string ActionIcon => Type switch
    {
        FieldType.Url => Icons.OpenInNew,
        FieldType.Phone => Icons.Call,
        FieldType.Email => Icons.Mail,
        _ => "",
    };

    public bool HasAction => ActionIcon != "";

    [RelayCommand]
    private void Copy()
    {
        // For 2FA the current code is copied, never the key. Nothing is copied while the key fails
        // to parse. The code is always marked sensitive.
        if (IsTotp) { if (code != "") Ui.Copy(code, true); return; }
        // A card copies digits only, so the spaces added for display do not reach the clipboard.
        Ui.Copy(Type == FieldType.Card ? ItemInfo.Digits(Value) : Value, IsSensitive);
    }

    [RelayCommand]
    private Task TotpHelp() => Ui.Alert("Код не принят?", Words.TotpHelp(DateTime.Now));

    [RelayCommand]
    private void Reveal() => IsRevealed = !IsRevealed;

    [RelayCommand]
    private void ToggleHistory() => ShowHistory = !ShowHistory;

    /// <summary>
    /// Without an owning card the command does nothing.
    /// </summary>
    [RelayCommand]
    private Task ClearHistory() => Owner?.ClearHistory(this) ?? Task.CompletedTask;

    [RelayCommand]
    private void Action()
    {
        var value = Value.Trim();
        switch (Type)
        {
            case FieldType.Url:
                if (!Uri.TryCreate(value.Contains("://") ? value : "https://" + value, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    PlatformHelper.Toast("Открываются только ссылки http и https");
                    return;
                }
                PlatformHelper.OpenUri(uri.AbsoluteUri);
                break;
            case FieldType.Phone:
                // Only digits and '+' are kept: "+7 (900) 123-45-67" becomes "tel:+79001234567".
                PlatformHelper.OpenUri("tel:" + new string(value.Where(c => char.IsDigit(c) || c == '+').ToArray()));
                break;
            case FieldType.Email:
                PlatformHelper.OpenUri("mailto:" + value);
                break;
        }
    }

}
