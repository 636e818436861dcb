/*
 * View model for the detail screen of one vault item. Shell hands it an "id" through
 * ApplyQueryAttributes, and Load then reads that item from VaultService, marks it recent and fills
 * the header, breadcrumb, field and card properties the page binds to. While any field is a TOTP
 * field, StartTimer and StopTimer run a one-second tick that refreshes each FieldView. Commands
 * change the stored item (favorite, strength-check exclusion, move, copy, delete, history restore
 * or clear) through the vault and then usually call Load again, so the screen follows what was
 * saved. Until Load finds the item, item stays null and those commands return early.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls.Shapes;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class ItemViewModel : ObservableObject, IQueryAttributable
{
    readonly VaultService vault;
    /// <summary>
    /// Stays empty until a query supplies an id; Edit builds its route from it.
    /// </summary>
    string id = "";
    VaultItem? item;

    public ItemViewModel(VaultService vault) { this.vault = vault; }

    public ObservableCollection<FieldView> Fields { get; } = new();
    public ObservableCollection<Crumb> Crumbs { get; } = new();

    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSubtitle))] public partial string Subtitle { get; set; } = "";
    public bool HasSubtitle => Subtitle != "";
    [ObservableProperty] public partial string Icon { get; set; } = "";
    [ObservableProperty] public partial Color Color { get; set; } = Colors.Gray;
    [ObservableProperty] public partial Color Tint { get; set; } = Colors.Transparent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FavoriteIcon))] public partial bool Favorite { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotes))] public partial string Notes { get; set; } = "";
    [ObservableProperty] public partial string Dates { get; set; } = "";
    [ObservableProperty] public partial bool HasFields { get; set; }

    [ObservableProperty] public partial bool IsCard { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardNumber))] public partial bool CardRevealed { get; set; }
    [ObservableProperty] public partial string CardHolder { get; set; } = "";
    [ObservableProperty] public partial string CardExpiry { get; set; } = "";
    [ObservableProperty] public partial string CardBank { get; set; } = "";
    [ObservableProperty] public partial string CardBrand { get; set; } = "";
    [ObservableProperty] public partial Brush CardBackground { get; set; } = Brush.Transparent;
    string cardNumber = "";
    /// <summary>
    /// Built from the raw cardNumber, which is not observable, so a new number needs an explicit
    /// change notification.
    /// </summary>
    public string CardNumber => ItemInfo.FormatCard(cardNumber, CardRevealed);

    public string FavoriteIcon => Favorite ? Icons.Star : Icons.StarBorder;
    public bool HasNotes => Notes != "";

    IDispatcherTimer? timer;

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A query without "id" keeps the previous id, and a null value becomes an empty string.
        if (query.TryGetValue("id", out var value)) id = value?.ToString() ?? "";
    }

    // === Загрузка ===
    public void Load()
    {
        item = vault.GetItem(id);
        if (item == null) return;
        vault.TouchRecent(item.Id);
        var template = vault.GetTemplate(item.TemplateId);

        Title = item.Title == "" ? "Без названия" : item.Title;
        // Items from the "note" template, or with no template, show no subtitle.
        Subtitle = template == null || template.Id == "note" ? "" : template.Name;
        Crumbs.Clear();
        foreach (var crumb in Crumb.Build(vault, item.FolderId)) Crumbs.Add(crumb);
        // Picks the item's own icon, else the template icon, else the key icon.
        Icon = item.Icon == "" ? template?.Icon ?? Icons.Key : item.Icon;
        Color = Ui.ParseColor(item.Color, template?.Color ?? "#4F46E5");
        Tint = Ui.Tint(Color);
        Favorite = item.Favorite;
        Notes = item.Notes;
        Dates = $"Создано {item.Created:dd.MM.yyyy HH:mm}   ·   Изменено {item.Updated:dd.MM.yyyy HH:mm}";

        Fields.Clear();
        // A field with an empty value is still listed when it has history, so its past values can
        // be restored.
        foreach (var field in item.Fields.Where(f => f.Value != "" || f.History?.Count > 0))
        {
            var fv = new FieldView { Label = field.Label, Type = field.Type, Value = field.Value, Format = field.Format, Source = field, Owner = this };
            foreach (var past in field.History ?? new())
                fv.History.Add(new HistoryView { Entry = past, Field = fv });
            // Ticked once before it is added, so the first shown value does not wait for the
            // timer.
            fv.Tick();
            Fields.Add(fv);
        }
        HasFields = Fields.Count > 0;

        IsCard = ItemInfo.IsCard(item);
        if (IsCard)
        {
            cardNumber = ItemInfo.Find(item, FieldType.Card);
            CardHolder = ItemInfo.Find(item, null, "Владелец", "Держатель", "Имя").ToUpperInvariant();
            CardExpiry = ItemInfo.Find(item, FieldType.Expiry, "Срок");
            CardBank = ItemInfo.Find(item, null, "Банк");
            CardBrand = ItemInfo.CardBrand(cardNumber);
            // Every load starts with the number masked. If it was already false the setter raises
            // nothing, so the next line notifies CardNumber for the new number.
            CardRevealed = false;
            OnPropertyChanged(nameof(CardNumber));
            // Lowers luminosity by 0.22 with a floor of 0.08: 0.5 gives 0.28, while 0.2 would give
            // -0.02 and is raised to 0.08.
            var dark = Color.WithLuminosity(Math.Max(Color.GetLuminosity() - 0.22f, 0.08f));
            CardBackground = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color, 0),
                new GradientStop(dark, 1),
            }, new Point(0, 0), new Point(1, 1));
        }
    }

    public void StartTimer()
    {
        // Items without a TOTP field never create a timer.
        if (!Fields.Any(f => f.IsTotp)) return;
        // The timer is created once and reused on later starts.
        timer ??= Application.Current!.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        // Removing the handler before adding it keeps repeated StartTimer calls from attaching
        // OnTick twice.
        timer.Tick -= OnTick;
        timer.Tick += OnTick;
        timer.Start();
    }

    public void StopTimer() => timer?.Stop();
    /// <summary>
    /// Every field is ticked, not only the TOTP ones.
    /// </summary>
    void OnTick(object? sender, EventArgs e) { foreach (var f in Fields) f.Tick(); }

    [RelayCommand] Task Back() => Ui.Back();

    [RelayCommand]
    async Task OpenCrumb(Crumb c)
    {
        if (item == null) return;
        var path = vault.PathTo(item.FolderId);
        // The root crumb has an empty id and depth 0, and any other crumb sits one past its index
        // in the path. The entry at that depth is passed on, or the item itself when the crumb is
        // the last folder. With path [A, B], crumb A gives B and crumb B gives the item.
        var depth = c.Id == "" ? 0 : path.FindIndex(f => f.Id == c.Id) + 1;
        MainViewModel.Request(c.Id, depth < path.Count ? path[depth].Id : item.Id);
        await Shell.Current.GoToAsync("//main");
    }

    [RelayCommand] Task Edit() => Ui.GoTo("edit?id=" + id);

    [RelayCommand]
    void ToggleFavorite()
    {
        if (item == null) return;
        item.Favorite = !item.Favorite;
        vault.SaveItem(item);
        // Set from the saved item so the star matches what was stored.
        Favorite = item.Favorite;
    }

    const string SkipOn = "Исключить из проверки стойкости";
    const string SkipOff = "Вернуть в проверку стойкости";

    [RelayCommand]
    async Task More()
    {
        if (item == null) return;
        var options = new List<string>
        {
            "Переместить в группу…",
            "Копировать в группу…",
            "Создать копию здесь",
        };
        // Only items with passwords get this option, and its label shows the action that undoes
        // the current state.
        if (PasswordAudit.HasPasswords(item)) options.Add(item.SkipCheck ? SkipOff : SkipOn);
        options.Add("Удалить");
        switch (await Ui.Sheet(Title, options.ToArray()))
        {
            // Either label flips the same flag.
            case SkipOn or SkipOff:
                item.SkipCheck = !item.SkipCheck;
                vault.SaveItem(item);
                PlatformHelper.Toast(item.SkipCheck ? "Запись исключена из проверки паролей" : "Запись снова участвует в проверке паролей");
                break;
            case "Переместить в группу…":
                var moveTo = await FolderPickerViewModel.PickAsync(vault, "Переместить в…", "Переместить сюда", item.FolderId);
                // Null means the picker was cancelled. An empty id is the root and is named as
                // such in the toast.
                if (moveTo == null) break;
                vault.MoveItem(item, moveTo);
                // Reloaded so the breadcrumbs show the new folder.
                Load();
                PlatformHelper.Toast("Перемещено в «" + (moveTo == "" ? "Главная" : vault.PathText(moveTo)) + "»");
                break;
            case "Копировать в группу…":
                var copyTo = await FolderPickerViewModel.PickAsync(vault, "Копировать в…", "Копировать сюда", item.FolderId);
                if (copyTo == null) break;
                // This item is unchanged by a copy, so no reload follows.
                vault.CopyItem(item, copyTo);
                PlatformHelper.Toast("Скопировано в «" + (copyTo == "" ? "Главная" : vault.PathText(copyTo)) + "»");
                break;
            case "Создать копию здесь":
                var copy = vault.CopyItem(item, item.FolderId);
                // Shows the copy on this screen instead of stacking a second detail page: Shell keeps
                // the page of the same route and only hands it the new id, so the copy is loaded here.
                await Shell.Current.GoToAsync("../item?id=" + copy.Id);
                Load();
                break;
            case "Удалить":
                await Delete();
                break;
        }
    }

    async Task Delete()
    {
        if (item == null) return;
        // Declining the dialog leaves the item untouched.
        if (!await Ui.Confirm("Удалить запись?", "«" + Title + "» будет удалена без возможности восстановления.", "Удалить", "Отмена")) return;
        vault.DeleteItem(item.Id);
        await Ui.Back();
    }

    public async Task RestoreValue(FieldView fv, FieldHistory h)
    {
        if (item == null || fv.Source is not { } f) return;
        if (!await Ui.Confirm("Вернуть прежнее значение?", $"Поле «{f.Label}» получит значение от {h.Replaced:dd.MM.yyyy HH:mm}. Текущее значение сохранится в истории.", "Вернуть", "Отмена")) return;
        // Taken before the value is overwritten, so Track can record the current value in the
        // history.
        var before = new VaultField { Value = f.Value, Changed = f.Changed, History = f.History };
        f.Value = h.Value;
        f.Track(before, DateTime.Now);
        vault.SaveItem(item);
        // Rebuilding the FieldViews makes the new history entry visible.
        Load();
        PlatformHelper.Toast("Прежнее значение возвращено");
    }

    public async Task ClearHistory(FieldView fv)
    {
        if (item == null || fv.Source is not { } f) return;
        if (!await Ui.Confirm("Очистить историю?", "Прежние значения поля «" + f.Label + "» будут удалены без возможности восстановления.", "Очистить", "Отмена")) return;
        // With History null, the filter in Load no longer lists a field whose value is empty, so
        // such a field disappears after clearing.
        f.History = null;
        vault.SaveItem(item);
        Load();
    }

    [RelayCommand] void CopyNotes() => Ui.Copy(Notes, true);
    [RelayCommand] void ToggleCard() => CardRevealed = !CardRevealed;
    /// <summary>
    /// Only the digits are copied, without the spacing the display format adds.
    /// </summary>
    [RelayCommand] void CopyCard() => Ui.Copy(ItemInfo.Digits(cardNumber), true);
}
