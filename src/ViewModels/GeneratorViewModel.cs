/*
 * Backs a password generator screen whose length and character-set options are kept in
 * AppSettings. The constructor loads the saved options, and after that any option change saves all
 * options and makes a new password through PasswordTools. Strength is rated from the same options
 * passed to the generator. In pick mode, set from the "pick" query value, Use hands the password
 * back to the previous page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class GeneratorViewModel : ObservableObject, IQueryAttributable
{
    [ObservableProperty]
    public partial bool IsPickMode { get; set; }

    // Значения бросаются в настройки только после инициализации ниже.
    private bool loading = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Strength))]
    public partial string Password { get; set; } = "";

    /// <summary>Длина как дробное — диапазонный Slider требует double, даём int.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LengthText))]
    public partial double Length { get; set; }

    /// <summary>
    /// Math.Round rounds halves to even, so a slider value of 12.5 gives 12 and 12.6 gives 13.
    /// </summary>
    public int LengthValue => (int)Math.Round(Length);
    public string LengthText => LengthValue.ToString();

    [ObservableProperty]
    public partial bool Upper { get; set; }

    [ObservableProperty]
    public partial bool Lower { get; set; }

    [ObservableProperty]
    public partial bool Digits { get; set; }

    [ObservableProperty]
    public partial bool Symbols { get; set; }

    [ObservableProperty]
    public partial bool NoSimilar { get; set; }

    /// <summary>Сила из настроек сборки — ровно те же символы, что реально генерируем.</summary>
    public Strength Strength =>
        PasswordTools.Rate(PasswordTools.GeneratedBits(LengthValue, Upper, Lower, Digits, Symbols, NoSimilar));

    /// <summary>
    /// Nothing links this property to Password by attribute, so Regenerate raises its change
    /// notification itself.
    /// </summary>
    public string StrengthText => $"{Strength.Text} · {Math.Round(Strength.Bits)} бит";

    public GeneratorViewModel()
    {
        // Each assignment fires its OnXChanged hook, but loading is still true, so Changed neither
        // writes the value back nor regenerates.
        Length = AppSettings.GenLength;
        Upper = AppSettings.GenUpper;
        Lower = AppSettings.GenLower;
        Digits = AppSettings.GenDigits;
        Symbols = AppSettings.GenSymbols;
        NoSimilar = AppSettings.GenNoSimilar;
        loading = false;
        // Makes the first password once, after all options are loaded.
        Regenerate();
    }

    /// <summary>
    /// Pick mode is on only when the "pick" value's text is exactly "1". A missing key or a null
    /// value turns it off.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query) =>
        IsPickMode = query.TryGetValue("pick", out var pick) && pick?.ToString() == "1";

    /// <summary>
    /// When all four sets are cleared, setting Lower fires OnLowerChanged, which runs Changed again
    /// to save and regenerate, so the first call just returns.
    /// </summary>
    void Changed()
    {
        if (loading) return;
        // Не даём снять последний набор символов.
        if (!Upper && !Lower && !Digits && !Symbols) { Lower = true; return; }
        AppSettings.GenLength = LengthValue;
        AppSettings.GenUpper = Upper;
        AppSettings.GenLower = Lower;
        AppSettings.GenDigits = Digits;
        AppSettings.GenSymbols = Symbols;
        AppSettings.GenNoSimilar = NoSimilar;
        Regenerate();
    }

    /// <summary>
    /// Every option hook goes through Changed, so editing one option saves all six.
    /// </summary>
    partial void OnLengthChanged(double value) => Changed();
    partial void OnUpperChanged(bool value) => Changed();
    partial void OnLowerChanged(bool value) => Changed();
    partial void OnDigitsChanged(bool value) => Changed();
    partial void OnSymbolsChanged(bool value) => Changed();
    partial void OnNoSimilarChanged(bool value) => Changed();

    [RelayCommand]
    void Regenerate()
    {
        // Setting Password also raises Strength through its NotifyPropertyChangedFor.
        Password = PasswordTools.Generate(LengthValue, Upper, Lower, Digits, Symbols, NoSimilar);
        OnPropertyChanged(nameof(StrengthText));
    }

    [RelayCommand]
    void Copy() => Ui.Copy(Password, true);

    /// <summary>Возвращает пароль на предыдущую страницу параметром «generated».</summary>
    [RelayCommand]
    Task Use()
    {
        // Goes up one level in Shell navigation and passes the password as a query parameter.
        return Shell.Current.GoToAsync("..", new ShellNavigationQueryParameters { ["generated"] = Password });
    }

    [RelayCommand]
    Task Back() => Ui.Back();
}
