/*
 * Drives one page that either edits a vault record or edits an item template, with the mode chosen
 * once from the Shell query in ApplyQueryAttributes. Loading fills the shared Fields collection
 * from a record, a template or nothing, and then stores a text snapshot so IsDirty can compare the
 * live state against it. Field commands rewrite Fields in place, swapping in copies from With when
 * the type or format changes. SaveCore turns Fields back into template fields or vault fields and
 * stores them through VaultService. It then refreshes the snapshot before navigating away. The
 * password generator round trip goes through generatorTarget and a later ApplyQueryAttributes
 * call.
 */
namespace Elbelio.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Elbelio.Models;
using Elbelio.Services;

// Создание и редактирование записи хранилища и ее шаблона
public partial class EditViewModel : ObservableObject, IQueryAttributable
{
    readonly VaultService vault;
    /// <summary>
    /// Record being edited. It is null for a new record and in template mode, and SaveCore uses
    /// that null to decide between creating and updating and where to go afterwards.
    /// </summary>
    VaultItem item;
    /// <summary>
    /// Template edited in place. It stays null for a new template or a copy, so saving gives it a
    /// fresh Guid id and the delete and reset actions do nothing.
    /// </summary>
    ItemTemplate template;
    /// <summary>
    /// Template id written into the record on save. SaveAsTemplate repoints it to the template it
    /// just stored.
    /// </summary>
    string templateId = "";
    /// <summary>
    /// Set by the first full attribute pass, so later passes cannot reload fields or subscribe
    /// twice.
    /// </summary>
    bool initialized;
    /// <summary>
    /// Text form of the state as last loaded or saved. Every path that leaves after a save or
    /// delete rebuilds it, so the page no longer counts as dirty.
    /// </summary>
    string snapshot = "";
    /// <summary>
    /// Field waiting for a generated value. Generate sets it and the next "generated" query clears
    /// it.
    /// </summary>
    FieldEdit generatorTarget;

    public EditViewModel(VaultService vault) => this.vault = vault;

    /// <summary>
    /// Rows shown on the page, in the order they are saved.
    /// </summary>
    public ObservableCollection<FieldEdit> Fields { get; } = [];
    public ObservableCollection<ColorChoice> ColorChoices { get; } = [];
    public ObservableCollection<IconChoice> IconChoices { get; } = [];

    [ObservableProperty] bool isTemplateMode;
    /// <summary>
    /// Records are the default mode; LoadTemplate switches this off.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMenu))] bool isItemMode = true;
    [ObservableProperty] string pageTitle = "";
    [ObservableProperty] string name = "";
    [ObservableProperty] string icon = Icons.Key;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Color), nameof(Tint))] string colorHex = "#4F46E5";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FolderText))] string folderId = "";
    /// <summary>
    /// An empty folder id means the root, so only a nested folder gets a path after the separator.
    /// </summary>
    public string FolderText => FolderId == "" ? "Главная" : "Главная › " + vault.PathText(FolderId);
    [ObservableProperty] bool favorite;
    [ObservableProperty] bool skipCheck;
    [ObservableProperty] string notes = "";
    [ObservableProperty] bool showAppearance;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMenu))] bool isExisting;

    /// <summary>
    /// Computed from the collection, so its change notice is raised by hand from the
    /// CollectionChanged handler set up in ApplyQueryAttributes.
    /// </summary>
    public bool HasPasswordField => Fields.Any(f => f.Type == FieldType.Password);
    /// <summary>
    /// Records always get a menu, because saving as a template is offered for them. Templates get
    /// one only once they exist.
    /// </summary>
    public bool HasMenu => IsItemMode || IsExisting;
    [ObservableProperty] bool canReset;
    /// <summary>
    /// ColorHex may be any text, so "#4F46E5" is passed as the fallback color.
    /// </summary>
    public Color Color => Ui.ParseColor(ColorHex, "#4F46E5");
    public Color Tint => Ui.Tint(Color);

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Возврат из настроек генератора
        if (query.TryGetValue("generated", out var generated))
        {
            // The value is used only if a field asked for it and it is a string. The target is
            // cleared either way, and the return keeps this pass away from initialization.
            if (generatorTarget != null && generated is string text)
            {
                generatorTarget.Value = text;
                generatorTarget.IsRevealed = true;
            }
            generatorTarget = null;
            return;
        }
        // Shell повторно передает атрибуты при входе на страницу, основное состояние инициализируется один раз
        if (initialized) return;
        initialized = true;
        // Q gives "" for a missing key or a null value, so every branch below only tests against
        // "".
        string Q(string key) => query.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

        // Keys are checked in priority order: id edits a record, template starts a new record, tid
        // edits a template, copy duplicates one, and none gives a blank template.
        var editId = Q("id");
        if (editId != "")
        {
            LoadItem(vault.GetItem(editId));
        }
        else
        {
            var newBy = Q("template");
            if (newBy != "")
            {
                // Новая запись по шаблону, без строки шаблонов
                NewItem(vault.GetTemplate(newBy));
                // The folder is kept only if the vault finds it. For example, folder=abc with no
                // such folder puts the record at the root.
                FolderId = vault.GetFolder(Q("folder")) != null ? Q("folder") : "";
            }
            else
            {
                var edit = Q("tid");
                var copy = Q("copy");
                if (edit != "")
                {
                    LoadTemplate(vault.GetTemplate(edit), false);
                }
                else if (copy != "")
                {
                    LoadTemplate(vault.GetTemplate(copy), true);
                }
                else
                {
                    LoadTemplate(null, false);
                }
            }
        }
        // The choice lists are built after loading, so the marked color matches the loaded
        // ColorHex, compared ignoring case.
        foreach (var c in BuiltInTemplates.Colors)
            ColorChoices.Add(new() { Hex = c, IsSelected = c.Equals(ColorHex, StringComparison.OrdinalIgnoreCase) });
        foreach (var c in Icons.Choices)
            IconChoices.Add(new() { Glyph = c });
        // SetIcon marks the selection and puts an icon missing from the default list at the front.
        if (Icon != "") SetIcon(Icon);
        // Taken after everything is loaded, so a page that was just opened is not dirty.
        snapshot = Snapshot();
        // Runs only once because of the initialized guard, so the handler is attached a single
        // time.
        Fields.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasPasswordField));
        OnPropertyChanged(nameof(HasPasswordField));
    }

    void NewItem(ItemTemplate t)
    {
        // A missing template falls back to the built-in "note" template.
        t ??= BuiltInTemplates.All.First(x => x.Id == "note");
        templateId = t.Id;
        PageTitle = t.Name;
        Icon = t.Icon;
        ColorHex = t.Color;
        // Options are copied with ToList, so editing them leaves the template's lists alone. New
        // rows are revealed and empty, except that date fields of the "diary" template start with
        // today's date in dd.MM.yyyy form.
        foreach (var f in t.Fields)
            Fields.Add(new() { Owner = this, Label = f.Label, Type = f.Type, Format = f.Format, Options = f.Options?.ToList() ?? [], IsRevealed = true, Value = t.Id == "diary" && f.Type == FieldType.Date ? DateTime.Today.ToString("dd.MM.yyyy") : "" });
    }

    void LoadItem(VaultItem i)
    {
        // A missing record leaves the defaults, with item null and IsExisting false, so saving
        // would create a new record.
        if (i == null) return;
        item = i;
        IsExisting = true;
        templateId = i.TemplateId;
        var t = vault.GetTemplate(i.TemplateId);
        PageTitle = "Редактирование";
        Name = i.Title;
        // Icon and color come from the record first, then from its template, then from the fixed
        // defaults.
        Icon = i.Icon != "" ? i.Icon : t?.Icon ?? Icons.Key;
        ColorHex = i.Color != "" ? i.Color : t?.Color ?? "#4F46E5";
        FolderId = i.FolderId;
        Favorite = i.Favorite;
        SkipCheck = i.SkipCheck;
        Notes = i.Notes;
        foreach (var f in i.Fields)
            Fields.Add(new() { Owner = this, Label = f.Label, Type = f.Type, Format = f.Format, Value = f.Value, Options = f.Options?.ToList() ?? [], Source = f });
    }

    // Шаблон: существующий, копия существующего (copy) или новый (t == null)
    void LoadTemplate(ItemTemplate t, bool copy)
    {
        IsTemplateMode = true;
        IsItemMode = false;
        // Only an in-place edit keeps the template. A copy or a new template leaves it null, which
        // sets the title and the new id on save.
        if (t != null && !copy)
        {
            template = t;
            IsExisting = true;
        }
        PageTitle = template != null ? "Шаблон" : "Новый шаблон";
        // Reset is offered only for an in-place template that the vault reports as modified.
        CanReset = template != null && vault.IsTemplateModified(template.Id);
        Name = t == null ? "" : copy ? t.Name + " (мой)" : t.Name;
        Icon = t?.Icon ?? Icons.Category;
        ColorHex = t?.Color ?? "#EC4899";
        foreach (var f in t?.Fields ?? [])
            Fields.Add(new() { Owner = this, Label = f.Label, Type = f.Type, Format = f.Format, Options = f.Options?.ToList() ?? [], IsTemplateMode = true });
    }

    /// <summary>
    /// Joins every saved property and each field's label, type, value, options and format, using
    /// the control characters \x01 and \x02 as separators. Moving a field changes the order and so
    /// the snapshot.
    /// </summary>
    string Snapshot() => string.Join("\x01", new[] { Name, Icon, ColorHex, FolderId, Favorite.ToString(), SkipCheck.ToString(), Notes }
        .Concat(Fields.Select(f => $"{f.Label}\x02{f.Type}\x02{f.Value}\x02{f.OptionsText}\x02{FieldTypes.FormatText(f.Format)}")));

    /// <summary>
    /// Recomputed on every read, so undoing an edit by hand clears the dirty state again.
    /// </summary>
    public bool IsDirty => Snapshot() != snapshot;

    // Раскроет или свернет панель внешнего вида
    [RelayCommand]
    void ToggleAppearance() => ShowAppearance = !ShowAppearance;

    [RelayCommand]
    void PickColor(ColorChoice c)
    {
        ColorHex = c.Hex;
        // Exactly one choice stays marked, matched by reference.
        foreach (var x in ColorChoices)
            x.IsSelected = x == c;
    }

    [RelayCommand]
    void PickIcon(IconChoice c) => SetIcon(c.Glyph);

    [RelayCommand]
    async Task MoreIcons()
    {
        // A null result means the picker was closed without a choice.
        var picked = await IconPickerViewModel.PickAsync(Icon, Color);
        if (picked != null)
            SetIcon(picked);
    }

    void SetIcon(string glyph)
    {
        Icon = glyph;
        // An icon picked from the full picker gets its own chip at the front, so it can be shown
        // as selected.
        if (!IconChoices.Any(x => x.Glyph == glyph))
            IconChoices.Insert(0, new() { Glyph = glyph });
        foreach (var x in IconChoices)
            x.IsSelected = x.Glyph == glyph;
    }

    [RelayCommand]
    async Task PickFolder()
    {
        // A null result means the picker was cancelled, and the folder is kept.
        var picked = await FolderPickerViewModel.PickAsync(vault, "Группа записи", "Выбрать эту группу", FolderId, null);
        if (picked != null)
            FolderId = picked;
    }

    [RelayCommand]
    async Task AddField()
    {
        // names runs parallel to FieldTypes.All, so the index of the chosen name maps back to its
        // type.
        var names = FieldTypes.All.Select(FieldTypes.Name).ToArray();
        var choice = await Ui.Sheet("Тип нового поля", names);
        if (choice == null) return;
        var type = FieldTypes.All[Array.IndexOf(names, choice)];
        // Название поля
        var label = await Ui.Prompt("Новое поле", "Название поля", FieldTypes.Name(type));
        // A null label means cancel. An empty label falls back to the type name.
        if (label == null) return;
        var f = new FieldEdit { Owner = this, Label = label == "" ? FieldTypes.Name(type) : label, Type = type, IsTemplateMode = IsTemplateMode, IsRevealed = true };
        // A list field is added only once it has at least one option.
        if (type == FieldType.Choice && !await EditOptions(f))
            return;
        Fields.Add(f);
    }

    // Действия с одним полем
    public async Task FieldMenu(FieldEdit f)
    {
        var actions = new List<string> { "Переименовать", "Изменить тип" };
        if (f.Type == FieldType.Choice) actions.Add("Варианты списка");
        if (FieldTypes.CanFormat(f.Type)) actions.Add("Настройки поля");
        var idx = Fields.IndexOf(f);
        // Position decides which moves appear. With four fields and idx 2, the menu offers to top,
        // up and down, but not to bottom, because 2 < 2 fails.
        if (idx > 1) actions.Add("В самый верх");
        if (idx > 0) actions.Add("Переместить вверх");
        if (idx < Fields.Count - 1) actions.Add("Переместить вниз");
        if (idx < Fields.Count - 2) actions.Add("В самый низ");
        actions.Add("Удалить поле");
        var act = await Ui.Sheet(f.Label, actions.ToArray());
        switch (act)
        {
            case "Переименовать":
                var n = await Ui.Prompt("Название поля", "", f.Label);
                // A cancelled or empty name keeps the old label.
                if (n != null && n != "") f.Label = n;
                break;
            case "Изменить тип":
                {
                    var names = FieldTypes.All.Select(FieldTypes.Name).ToArray();
                    var c = await Ui.Sheet("Тип поля", names);
                    if (c == null) return;
                    // With builds a new row for the other type, and assigning it by index raises a
                    // Replace change. A list type without options asks for options, and cancelling
                    // keeps the old field.
                    var nf = f.With(FieldTypes.All[Array.IndexOf(names, c)]);
                    if (nf.Type == FieldType.Choice && nf.Options.Count == 0 && !await EditOptions(nf)) return;
                    Fields[Fields.IndexOf(f)] = nf;
                    break;
                }
            case "Варианты списка":
                await EditOptions(f);
                break;
            case "Настройки поля":
                await EditFormat(f);
                break;
            case "Переместить вверх":
                Fields.Move(idx, idx - 1);
                break;
            case "Переместить вниз":
                Fields.Move(idx, idx + 1);
                break;
            case "В самый верх":
                Fields.Move(idx, 0);
                break;
            case "В самый низ":
                Fields.Move(idx, Fields.Count - 1);
                break;
            case "Удалить поле":
                // Поля с введенным значением не удаляются молча
                if (f.Value == "" || await Ui.Confirm("Удалить поле?", $"Поле «{f.Label}» и его значение будут удалены.", "Удалить"))
                    Fields.Remove(f);
                break;
        }
    }

    // Маска значения, размещение, режим ввода, ограничения длины
    async Task EditFormat(FieldEdit f)
    {
        // The sheet opens again after each change until it is dismissed. Each option label
        // includes its current value, and the choice is found by comparing those strings.
        while (true)
        {
            // A null format is read as an empty one.
            var fmt = f.Format ?? new();
            var mask = "Маска: " + (string.IsNullOrEmpty(fmt.Mask) ? "нет" : fmt.Mask);
            var max = "Длина не больше: " + (fmt.MaxLength is > 0 ? fmt.MaxLength.ToString() : "без ограничения");
            var digits = "Только цифры: " + (fmt.DigitsOnly ? "да" : "нет");
            var hidden = "Скрывать значение: " + (fmt.Hidden ? "да" : "нет");
            var options = new List<string> { mask, max, digits, hidden };
            if (!fmt.IsEmpty) options.Add("Сбросить настройки");
            var act = await Ui.Sheet("Настройки поля «" + f.Label + "»", options.ToArray());
            if (act == null) return;
            // Новый формат собирается из копии текущего
            var next = new FieldFormat { Mask = fmt.Mask, MaxLength = fmt.MaxLength, DigitsOnly = fmt.DigitsOnly, Hidden = fmt.Hidden };
            if (act == mask)
            {
                // A mask needs at least one '0'. "00 00 000000" passes, "AB-CD" is rejected, and
                // empty text clears the mask.
                var value = await Ui.Prompt("Маска", "0 - цифра, остальные символы вставляются сами. Пусто - без маски.", fmt.Mask ?? "", "00 00 000000");
                if (value == null) continue;
                value = value.Trim();
                if (value != "" && !value.Contains('0'))
                {
                    await Ui.Alert("Маска", "В маске нет ни одной цифры 0.");
                    continue;
                }
                next.Mask = value == "" ? null : value;
            }
            else if (act == max)
            {
                var value = await Ui.Prompt("Длина не больше", "Число символов. Пусто - без ограничения.", fmt.MaxLength?.ToString() ?? "", "20");
                if (value == null) continue;
                // Text that is not a number, or a value of zero or less, clears the limit. "20"
                // gives 20, while "0" gives none.
                next.MaxLength = int.TryParse(value.Trim(), out var n) && n > 0 ? n : null;
            }
            else if (act == digits)
            {
                next.DigitsOnly = !fmt.DigitsOnly;
            }
            else if (act == hidden)
            {
                next.Hidden = !fmt.Hidden;
            }
            else
            {
                // The only option left is the reset, which starts from an empty format.
                next = new();
            }
            var idx = Fields.IndexOf(f);
            // If the field is no longer in Fields, the loop stops without applying anything.
            if (idx < 0) return;
            // An empty format is stored as null. With adapts the value to the new format.
            var changed = f.With(f.Type, next.IsEmpty ? null : next);
            // Значение приводится к новому формату, изменение значения подтверждается
            if (changed.Value != f.Value && !await Ui.Confirm("Значение изменится", f.IsSecret
                ? "Текущее значение не подходит под новые настройки и будет изменено."
                : "Текущее значение не подходит под новые настройки и станет «" + changed.Value + "».", "Применить"))
                continue;
            // f now points at the replacement, so the next pass reads the new format and index.
            f = changed;
            Fields[idx] = f;
        }
    }

    // Варианты выпадающего списка, true если список есть
    async Task<bool> EditOptions(FieldEdit f)
    {
        var text = await Ui.Prompt("Варианты списка", "Перечислите через запятую", f.OptionsText, "RDP, SSH, VPN");
        if (text == null) return false;
        // Parts are split on commas, trimmed, cleared of blanks and deduplicated. For example,
        // "RDP, SSH,,RDP" gives [RDP, SSH].
        var list = text.Split(',').Select(s => s.Trim()).Where(s => s != "").Distinct().ToList();
        // On cancel or an empty list the old options stay and false is returned, which lets
        // callers drop the change.
        if (list.Count == 0) return false;
        f.Options = list;
        return true;
    }

    // Ключ 2FA из картинки с QR-кодом
    public async Task ReadQr(FieldEdit f)
    {
        string text;
        try
        {
            text = await QrReader.PickAndDecodeAsync();
        }
        catch (Exception e)
        {
            // Any failure while picking or decoding is shown as its message instead of being
            // thrown.
            await Ui.Alert("QR-код", e.Message);
            return;
        }
        // null means the picker was cancelled, while "" means no code was found in the image.
        if (text == null) return;
        if (text == "")
        {
            await Ui.Alert("QR-код", "На картинке не найден QR-код. Попробуйте снимок, где код целиком в кадре и достаточно крупный.");
        }
        else if (text.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase))
        {
            await Ui.Alert("QR-код", "Это QR-код переноса из Google Authenticator, такой формат пока не поддерживается. Возьмите ключ на сайте (обычно ссылка «Не удается отсканировать?») или настройте 2FA заново.");
        }
        else if (!Totp.IsValid(text))
        {
            await Ui.Alert("QR-код", "QR-код прочитан, но ключа 2FA в нем нет.");
        }
        else
        {
            // Only text that Totp.IsValid accepts is written into the field.
            f.Value = text;
            PlatformHelper.Toast("Ключ 2FA прочитан");
        }
    }

    // Переход к генератору, результат вернется в ApplyQueryAttributes
    public Task Generate(FieldEdit f)
    {
        generatorTarget = f;
        // pick=1 opens the generator for picking a value. The result arrives as the "generated"
        // attribute.
        return Ui.GoTo("generator?pick=1");
    }

    [RelayCommand]
    Task Save() => SaveCore(false);

    async Task SaveCore(bool stay)
    {
        // Trimmed back into Name, so the snapshot and the stored title match.
        Name = Name.Trim();
        if (Name == "")
        {
            await Ui.Alert(PageTitle, IsTemplateMode ? "Введите название шаблона" : "Введите название записи");
            return;
        }
        if (IsTemplateMode)
        {
            var t = new ItemTemplate
            {
                Id = template?.Id ?? Guid.NewGuid().ToString("N"),
                Name = Name,
                Icon = Icon,
                Color = ColorHex,
                Fields = Fields.Select(f => new TemplateField { Label = LabelOf(f), Type = f.Type, Options = OptionsOf(f), Format = FormatOf(f) }).ToList()
            };
            vault.SaveTemplate(t);
            snapshot = Snapshot();
            // stay keeps the page open and only applies in template mode. The record path below
            // always navigates.
            if (!stay)
                await Ui.Back();
            return;
        }
        // A new record starts from the current template id.
        var item = this.item ?? new VaultItem { TemplateId = templateId };
        item.Title = Name;
        item.TemplateId = templateId;
        item.Icon = Icon;
        item.Color = ColorHex;
        item.FolderId = FolderId;
        // Group is always cleared; placement is carried by FolderId.
        item.Group = "";
        item.Favorite = Favorite;
        item.SkipCheck = SkipCheck;
        item.Notes = Notes.Trim();
        // Every field is tracked with the same time. Track gets the original stored field, which
        // is null for rows added on this page.
        var now = DateTime.Now;
        item.Fields = Fields.Select(f =>
        {
            var v = new VaultField { Label = LabelOf(f), Type = f.Type, Value = ValueOf(f), Options = OptionsOf(f), Format = FormatOf(f) };
            v.Track(f.Source, now);
            return v;
        }).ToList();
        vault.SaveItem(item);
        vault.TouchRecent(item.Id);
        snapshot = Snapshot();
        // A new record replaces this page with its item page. An existing record just goes back.
        if (this.item == null)
            await Shell.Current.GoToAsync("../item?id=" + item.Id);
        else
            await Ui.Back();
    }

    /// <summary>
    /// A blank or whitespace label is stored as the type's name.
    /// </summary>
    static string LabelOf(FieldEdit f) => f.Label.Trim() != "" ? f.Label.Trim() : FieldTypes.Name(f.Type);
    /// <summary>
    /// Options are kept only for a list field that has some, and they are copied. Every other field
    /// stores null.
    /// </summary>
    static List<string> OptionsOf(FieldEdit f) => f.Type == FieldType.Choice && f.Options.Count > 0 ? [.. f.Options] : null;

    // Формат имеет смысл только у типов, для которых его задают; остальные формат теряют
    static FieldFormat FormatOf(FieldEdit f) => f.Format is { IsEmpty: false } x && FieldTypes.CanFormat(f.Type) ? x : null;

    // Пустой флажок сохраняется как неотмеченный
    static string ValueOf(FieldEdit f) => f.Type == FieldType.Check && f.Value == "" ? FieldTypes.CheckedText(false) : f.Value.Trim();

    [RelayCommand]
    public async Task Cancel()
    {
        // Confirmation is asked only when something changed. The snapshot is then reset before
        // leaving.
        if (IsDirty && !await Ui.Confirm("Выйти без сохранения?", "Внесенные изменения будут потеряны.", "Выйти", "Остаться"))
            return;
        snapshot = Snapshot();
        await Ui.Back();
    }

    // Меню записи и шаблона
    [RelayCommand]
    async Task More()
    {
        var actions = new List<string>();
        if (IsItemMode) actions.Add("Сохранить как шаблон");
        // Delete needs an existing record, or an existing template whose BuiltIn is false. A null
        // template yields null, which is not false.
        if (IsExisting && (IsItemMode || template?.BuiltIn == false)) actions.Add(IsItemMode ? "Удалить запись" : "Удалить шаблон");
        if (IsExisting && IsTemplateMode)
        {
            actions.Add("Новая запись по шаблону");
            actions.Add("Создать копию шаблона");
        }
        if (CanReset) actions.Add("Вернуть стандартный вид");
        if (actions.Count == 0) return;
        var choice = await Ui.Sheet(PageTitle, actions.ToArray());
        switch (choice)
        {
            case "Сохранить как шаблон":
                await SaveAsTemplate();
                break;
            case "Удалить запись":
                // Deleting a record goes up two levels with "../..".
                if (item == null || !await Ui.Confirm("Удалить запись?", "«" + item.Title + "» будет удалена без возможности восстановления.", "Удалить"))
                    break;
                vault.DeleteItem(item.Id);
                snapshot = Snapshot();
                await Shell.Current.GoToAsync("../..");
                break;
            case "Удалить шаблон":
                if (template == null || !await Ui.Confirm("Удалить шаблон?", "Записи, созданные по шаблону, останутся без изменений.", "Удалить"))
                    break;
                vault.DeleteTemplate(template.Id);
                snapshot = Snapshot();
                await Ui.Back();
                break;
            case "Новая запись по шаблону":
            case "Создать копию шаблона":
                if (template == null) break;
                // Иначе несохраненные правки шаблона потеряются при новой навигации для этой же страницы
                if (IsDirty && !await Ui.Confirm("Сохранить изменения?", "Сначала сохраним изменения этого шаблона.", "Сохранить"))
                    break;
                // Pending edits are saved with stay set, so this page is still open for the
                // navigation below.
                if (IsDirty) await SaveCore(true);
                var key = choice == "Новая запись по шаблону" ? "template" : "copy";
                var id = template.Id;
                // Возврат к списку и новый переход, иначе в той же странице ApplyQueryAttributes не вызовется
                await Shell.Current.GoToAsync("..", false);
                await Shell.Current.GoToAsync("edit?" + key + "=" + id);
                break;
            case "Вернуть стандартный вид":
                if (template != null && await Ui.Confirm("Вернуть стандартный вид?", "Ваши изменения этого шаблона будут отменены. Созданные записи не изменятся.", "Вернуть"))
                {
                    // Reset calls DeleteTemplate with this template's id, the same call the delete
                    // action uses.
                    vault.DeleteTemplate(template.Id);
                    snapshot = Snapshot();
                    await Ui.Back();
                }
                break;
        }
    }

    async Task SaveAsTemplate()
    {
        var name = await Ui.Prompt("Новый шаблон", "Название шаблона", Name);
        // A cancelled or empty name aborts the save.
        if (string.IsNullOrEmpty(name)) return;
        var t = new ItemTemplate
        {
            Name = name,
            Icon = Icon,
            Color = ColorHex,
            Fields = Fields.Select(f => new TemplateField { Label = LabelOf(f), Type = f.Type, Options = OptionsOf(f), Format = FormatOf(f) }).ToList()
        };
        vault.SaveTemplate(t);
        // The id is read from t after SaveTemplate, and the record is linked to the new template
        // when it is next saved.
        templateId = t.Id;
        PlatformHelper.Toast("Шаблон «" + name + "» сохранен");
    }
}
