/*
 * Drives the main list screen of an unlocked vault. The string field current chooses the view:
 * root (""), a folder id, or one of three special keys. Refresh rebuilds Rows, Crumbs, the title,
 * the summary, the empty-state texts and the backup banner from VaultService on every call. A
 * non-blank Search overrides the view with matches across all folders and items. Other screens
 * request navigation through the static Request pair, which Appearing consumes; a pending focusId
 * is turned into a ScrollRequested event at the end of the next Refresh. Selection mode flags
 * rows, and the move, copy and delete commands map selected rows back to vault objects and apply
 * changes inside vault.Batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

/// <summary>
/// Главный экран — список, хлебные крошки (Crumbs) и режим выбора.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Keys for the special views, compared against current; IsSpecial separates them from folder
    /// ids and from the root value "".
    /// </summary>
    public const string FavKey = "*fav";
    public const string RecentKey = "*recent";
    public const string ExpKey = "*exp";

    /// <summary>
    /// Static, so a navigation request can be placed without an instance; Appearing reads
    /// pendingFolder once and sets it back to null.
    /// </summary>
    static string pendingFolder;
    static string pendingFocus;

    readonly VaultService vault;
    /// <summary>
    /// Either "" for the root, one of the special keys, or a folder id; every view decision in
    /// Refresh branches on it.
    /// </summary>
    string current = "";
    /// <summary>
    /// Id of the row to scroll to after the next Refresh; Refresh clears it whether or not the row
    /// is found.
    /// </summary>
    string focusId;

    public MainViewModel(VaultService vault)
    {
        this.vault = vault;
    }

    public event Action<ListRow> ScrollRequested;

    public ObservableCollection<ListRow> Rows { get; } = [];
    public ObservableCollection<Crumb> Crumbs { get; } = [];

    [ObservableProperty] string search = "";
    [ObservableProperty] string title = "Elbelio";
    [ObservableProperty] double titleSize = 28;
    [ObservableProperty] string summary = "";
    [ObservableProperty] bool isRoot = true;
    [ObservableProperty] bool isFolder;
    [ObservableProperty] bool showCrumbs;
    [ObservableProperty] string emptyTitle = "";
    [ObservableProperty] string emptyText = "";
    [ObservableProperty] bool showBackupBanner;
    [ObservableProperty] string backupText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNormalHeader), nameof(ShowFab))] bool isSelecting;
    [ObservableProperty] string selectionText = "";
    [ObservableProperty] bool canEditSelection;

    public bool ShowNormalHeader => !IsSelecting;
    public bool ShowFab => !IsSelecting;

    /// <summary>
    /// Whitespace-only text counts as no search, so typing spaces keeps the normal view.
    /// </summary>
    bool IsSearch => Search.Trim() != "";

    static bool IsSpecial(string key) => key == FavKey || key == RecentKey || key == ExpKey;

    public static void Request(string folderId, string focusId)
    {
        pendingFolder = folderId;
        pendingFocus = focusId;
    }

    /// <summary>
    /// Each change of Search rebuilds the list. The generated setter skips equal values, so Search
    /// = "" refreshes only when text was present; in that case OpenFolder ends up refreshing twice.
    /// </summary>
    partial void OnSearchChanged(string value) => Refresh();

    public void Refresh()
    {
        // While locked, nothing is rebuilt and the collections keep their previous contents.
        if (!vault.IsUnlocked) return;

        // A folder that no longer exists falls back to the root, so the title lookup below never
        // calls Name on a missing folder.
        if (!IsSpecial(current) && current != "" && vault.GetFolder(current) == null)
            current = "";

        IsRoot = current == "";
        IsFolder = !IsRoot && !IsSpecial(current);
        // Crumbs are hidden during search because results come from many folders.
        ShowCrumbs = IsFolder && !IsSearch;
        TitleSize = IsRoot ? 28 : 22;

        Title = IsSearch ? "Поиск" : current switch
        {
            "" => "Elbelio",
            FavKey => "Избранное",
            RecentKey => "Недавние",
            ExpKey => "Скоро истекает",
            _ => vault.GetFolder(current).Name
        };

        List<ListRow> rows = IsSearch ? SearchRows() : current switch
        {
            FavKey => vault.Items.Where(i => i.Favorite)
                .OrderBy(i => i.Title, NameOrder.Instance)
                .Select(i => ItemRow(i, true)).ToList(),
            RecentKey => vault.Recent(AppSettings.RecentCount).Select(i => ItemRow(i, true)).ToList(),
            ExpKey => ExpiringRows(),
            _ => FolderRows(current)
        };

        // Rows are replaced rather than diffed; each new row takes the current selection mode so
        // the check marks stay visible while selecting.
        Rows.Clear();
        foreach (var row in rows)
        {
            row.SelectionMode = IsSelecting;
            Rows.Add(row);
        }

        // Root reports the total number of items, not Rows.Count, because root rows also hold the
        // special entries and folders. Special views count their own rows.
        int count = IsSearch ? rows.Count : current switch
        {
            "" => vault.Items.Count,
            FavKey or RecentKey or ExpKey => rows.Count,
            _ => vault.CountItems(current)
        };

        // Search with 3 hits gives "Найдено: 3"; an empty root gives "Хранилище пусто"; any other
        // count goes through FolderLook.CountText.
        Summary = IsSearch ? $"Найдено: {count}"
            : count == 0 && IsRoot ? "Хранилище пусто"
            : FolderLook.CountText(count);

        if (IsSearch)
        {
            EmptyTitle = "Ничего не найдено";
            EmptyText = "Поиск идет по названиям записей и групп, полям и заметкам";
        }
        else
        {
            (EmptyTitle, EmptyText) = current switch
            {
                "" => ("Здесь будут ваши данные", "Нажмите «+», чтобы добавить запись или группу"),
                FavKey => ("Нет избранных записей", "Отметьте запись звездочкой, и она появится здесь"),
                RecentKey => ("Пока пусто", "Здесь появятся записи, которые вы открывали или создавали"),
                ExpKey => ("Сроки в порядке", "Здесь появятся записи, у которых истекает поле «Срок действия» или срок карты"),
                _ => ("Группа пуста", "Нажмите «+», чтобы добавить запись или вложенную группу")
            };
        }

        Crumbs.Clear();
        if (ShowCrumbs)
        {
            foreach (var crumb in Crumb.Build(vault, current))
                Crumbs.Add(crumb);
        }

        var lastBackup = AppSettings.LastAnyBackup;
        // Shown only at the root, outside search, with at least one item, when the last backup is
        // over 30 days old. DateTime.MinValue, which means no backup yet, always passes the age
        // test.
        ShowBackupBanner = IsRoot && !IsSearch && vault.Items.Count > 0 && (DateTime.Now - lastBackup).TotalDays > 30;
        BackupText = lastBackup == DateTime.MinValue
            ? "Резервная копия еще не создавалась"
            : $"Последняя копия {lastBackup:dd.MM.yyyy}";

        // Rows were just replaced, so the selection counter and CanEditSelection are recomputed
        // from them.
        UpdateSelection();

        // One-shot focus: the id is cleared before the event is raised, and no event is raised if
        // the row is absent.
        if (focusId != null)
        {
            var target = Rows.FirstOrDefault(r => r.Id == focusId);
            focusId = null;
            if (target != null)
                ScrollRequested?.Invoke(target);
        }
    }

    /// <summary>
    /// focusId is assigned after Search is cleared. The Refresh triggered by clearing Search
    /// therefore runs without the new focus, and the explicit Refresh below uses it.
    /// </summary>
    public void Appearing()
    {
        if (pendingFolder != null)
        {
            string folder = pendingFolder;
            pendingFolder = null;
            IsSelecting = false;
            current = folder;
            Search = "";
            focusId = pendingFocus;
        }
        Refresh();
    }

    /// <summary>
    /// ExpiringMode 0 turns the view off. Otherwise items keep only an upper bound on the date, so
    /// dates already past are included. The earliest date comes first, and titles break ties.
    /// </summary>
    List<VaultItem> Expiring()
    {
        if (AppSettings.ExpiringMode == 0) return [];

        DateTime limit = AppSettings.ExpiringLimit;
        return vault.Items
            .Select(i => (Item: i, Until: ItemInfo.ValidUntil(i)))
            .Where(x => x.Until.HasValue && x.Until <= limit)
            .OrderBy(x => x.Until)
            .ThenBy(x => x.Item.Title, NameOrder.Instance)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>
    /// Value is present because Expiring kept only items with a date; the date text replaces the
    /// usual subtitle.
    /// </summary>
    List<ListRow> ExpiringRows() =>
        Expiring().Select(i => ItemRow(i, true, ItemInfo.ValidText(ItemInfo.ValidUntil(i).Value))).ToList();

    /// <summary>
    /// At the root of a non-empty vault, Favorites and Recent rows always come first, and the
    /// expiring row only when it has at least one item. After them come subfolders, then items with
    /// favorites first and the rest by title.
    /// </summary>
    List<ListRow> FolderRows(string folderId)
    {
        var rows = new List<ListRow>();
        bool vaultEmpty = vault.Items.Count == 0 && vault.Folders.Count == 0;

        if (folderId == "" && !vaultEmpty)
        {
            int favCount = vault.Items.Count(i => i.Favorite);
            int recentCount = vault.Recent(AppSettings.RecentCount).Count();
            rows.Add(Special(FavKey, "Избранное", Icons.Star, "#F59E0B", favCount));
            rows.Add(Special(RecentKey, "Недавние", Icons.History, "#0EA5E9", recentCount));
            int expCount = Expiring().Count;
            if (expCount > 0)
                rows.Add(Special(ExpKey, "Скоро истекает", Icons.EventBusy, "#EF4444", expCount));
        }

        rows.AddRange(vault.SubFolders(folderId).Select(f => FolderRow(f, false)));
        rows.AddRange(vault.ItemsIn(folderId)
            .OrderByDescending(i => i.Favorite)
            .ThenBy(i => i.Title, NameOrder.Instance)
            .Select(i => ItemRow(i, false)));
        return rows;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test under the current culture, and null strings
    /// never match. Folders match on name. Items match on title, notes, template name, or the value
    /// or label of a field that FieldTypes.IsSensitive does not flag, so sensitive field values are
    /// never searched. Folder hits are listed before item hits, and each group is sorted by name.
    /// </summary>
    List<ListRow> SearchRows()
    {
        string q = Search.Trim();
        bool Match(string s) => s != null && s.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        var rows = vault.Folders
            .Where(f => Match(f.Name))
            .OrderBy(f => f.Name, NameOrder.Instance)
            .Select(f => FolderRow(f, true))
            .ToList();

        rows.AddRange(vault.Items
            .Where(i => Match(i.Title) || Match(i.Notes) || Match(vault.GetTemplate(i.TemplateId)?.Name)
                || i.Fields.Any(f => !FieldTypes.IsSensitive(f.Type, f.Format) && (Match(f.Value) || Match(f.Label))))
            .OrderBy(i => i.Title, NameOrder.Instance)
            .Select(i => ItemRow(i, true)));
        return rows;
    }

    /// <summary>
    /// The hex color is parsed once and used both as the row color and as the source of its tint.
    /// </summary>
    static ListRow Special(string key, string title, string icon, string color, int count)
    {
        var c = Color.FromArgb(color);
        return new ListRow
        {
            Kind = RowKind.Special,
            Id = key,
            Title = title,
            Icon = icon,
            Color = c,
            Tint = Ui.Tint(c),
            Subtitle = FolderLook.CountText(count)
        };
    }

    /// <summary>
    /// withPath adds the parent path, which search results need because they come from different
    /// folders.
    /// </summary>
    ListRow FolderRow(VaultFolder f, bool withPath)
    {
        var c = FolderLook.Color(f);
        return new ListRow
        {
            Kind = RowKind.Folder,
            Id = f.Id,
            Title = f.Name,
            Subtitle = FolderLook.CountText(vault.CountItems(f.Id)),
            Path = withPath ? vault.PathText(f.ParentId) : "",
            Icon = FolderLook.Icon(f),
            Color = c,
            Tint = Ui.Tint(c)
        };
    }

    /// <summary>
    /// Color falls back from the item's own color to the template color, then to a fixed default.
    /// The icon is the item's own unless it is empty, then the template icon, then Icons.Key. An
    /// empty title shows a placeholder.
    /// </summary>
    ListRow ItemRow(VaultItem i, bool withPath, string subtitle = null)
    {
        var template = vault.GetTemplate(i.TemplateId);
        var c = Ui.ParseColor(i.Color, template?.Color ?? "#4F46E5");
        return new ListRow
        {
            Kind = RowKind.Item,
            Id = i.Id,
            Title = i.Title == "" ? "Без названия" : i.Title,
            Subtitle = subtitle ?? ItemInfo.Subtitle(i, template),
            Path = withPath ? vault.PathText(i.FolderId) : "",
            Icon = i.Icon != "" ? i.Icon : template?.Icon ?? Icons.Key,
            Color = c,
            Tint = Ui.Tint(c),
            Favorite = i.Favorite
        };
    }

    /// <summary>
    /// Picks which row to highlight after moving up. Leaving a special view for the root focuses
    /// the special row whose Id is that key. From a folder, take the list from
    /// vault.PathTo(current), for example [A, B, C]. OpenFolder("A") gives next = 1 and focuses B.
    /// OpenFolder("") gives next = 0 and focuses A. An id outside the list gives FindIndex -1, so
    /// next = 0, onPath is false and nothing is focused.
    /// </summary>
    public void OpenFolder(string folderId)
    {
        if (IsSpecial(current))
        {
            focusId = folderId == "" ? current : null;
        }
        else if (current != "")
        {
            var path = vault.PathTo(current);
            int next = folderId == "" ? 0 : path.FindIndex(f => f.Id == folderId) + 1;
            bool onPath = folderId == "" || next > 0;
            focusId = onPath && next < path.Count ? path[next].Id : null;
        }

        current = folderId;
        Search = "";
        Refresh();
    }

    /// <summary>
    /// Back steps down in order: leave selection, then clear the search, then go up one level. It
    /// returns false only at the root with neither active, leaving that case to the caller. A
    /// missing folder resolves to the root.
    /// </summary>
    public bool GoBack()
    {
        if (IsSelecting)
        {
            CancelSelection();
            return true;
        }
        if (IsSearch)
        {
            Search = "";
            return true;
        }
        if (current == "") return false;

        OpenFolder(IsSpecial(current) ? "" : vault.GetFolder(current)?.ParentId ?? "");
        return true;
    }

    /// <summary>
    /// While selecting, a tap only toggles selectable rows. Otherwise an item row is remembered as
    /// focusId so that returning scrolls back to it. Folder and special rows open in place, since
    /// their Id is a folder id or special key.
    /// </summary>
    public async Task RowTapped(ListRow row)
    {
        if (IsSelecting)
        {
            if (!row.CanSelect) return;
            row.IsSelected = !row.IsSelected;
            UpdateSelection();
            return;
        }

        if (row.Kind == RowKind.Item)
        {
            focusId = row.Id;
            await Ui.GoTo("item?id=" + row.Id);
        }
        else
        {
            OpenFolder(row.Id);
        }
    }

    /// <summary>
    /// A long press on a selectable row enters selection mode if needed and always selects that
    /// row, never deselects it.
    /// </summary>
    public void RowLongPressed(ListRow row)
    {
        if (!row.CanSelect) return;

        if (!IsSelecting)
        {
            IsSelecting = true;
            foreach (var r in Rows)
                r.SelectionMode = true;
        }
        row.IsSelected = true;
        UpdateSelection();
    }

    [RelayCommand]
    void OpenCrumb(Crumb c) => OpenFolder(c.Id);

    [RelayCommand]
    void Up() => GoBack();

    [RelayCommand]
    async Task Add()
    {
        // New entries go into the current folder only inside a real folder; at the root or in a
        // special view they are created at the root.
        string target = IsFolder ? current : "";
        string choice = await Ui.Sheet(target == "" ? "Создать" : "Создать в «" + Title + "»", ["Запись", "Группу"]);
        if (choice == "Запись")
            await Ui.GoTo("newitem?folder=" + target);
        else if (choice == "Группу")
            await Ui.GoTo("folderedit?parent=" + target);
    }

    [RelayCommand]
    async Task FolderMenu()
    {
        var f = vault.GetFolder(current);
        if (f == null) return;

        // A dismissed sheet matches no case and does nothing.
        string choice = await Ui.Sheet(f.Name, ["Изменить группу", "Переместить группу", "Удалить группу", "Выбрать несколько"]);
        switch (choice)
        {
            case "Изменить группу":
                await Ui.GoTo("folderedit?id=" + f.Id);
                break;
            case "Переместить группу":
                // The folder's own id is passed as excluded from the picker. The list refreshes
                // only if MoveFolder reports success.
                string target = await FolderPickerViewModel.PickAsync(vault, "Переместить в…", "Переместить сюда", f.ParentId, [f.Id]);
                if (target != null && vault.MoveFolder(f, target))
                    Refresh();
                break;
            case "Удалить группу":
                // After a delete, the view moves to the parent because the current folder is gone.
                if (await DeleteAsync([f], []))
                    OpenFolder(f.ParentId);
                break;
            case "Выбрать несколько":
                IsSelecting = true;
                foreach (var r in Rows)
                    r.SelectionMode = true;
                UpdateSelection();
                break;
        }
    }

    [RelayCommand]
    Task Settings() => Ui.GoTo("settings");

    [RelayCommand]
    Task Generator() => Ui.GoTo("generator");

    [RelayCommand]
    Task Backup() => Ui.GoTo("backup");

    [RelayCommand]
    void Lock() => App.Current.Lock();

    [RelayCommand]
    void ClearSearch() => Search = "";

    /// <summary>
    /// Rows whose ids no longer resolve are dropped by OfType instead of yielding nulls.
    /// </summary>
    List<VaultFolder> SelectedFolders =>
        Rows.Where(r => r.IsSelected && r.Kind == RowKind.Folder)
            .Select(r => vault.GetFolder(r.Id))
            .OfType<VaultFolder>()
            .ToList();

    List<VaultItem> SelectedItems =>
        Rows.Where(r => r.IsSelected && r.Kind == RowKind.Item)
            .Select(r => vault.GetItem(r.Id))
            .OfType<VaultItem>()
            .ToList();

    /// <summary>
    /// Editing is offered only when exactly one row is selected and it is a folder.
    /// </summary>
    void UpdateSelection()
    {
        int count = Rows.Count(r => r.IsSelected);
        SelectionText = $"Выбрано: {count}";
        CanEditSelection = count == 1 && Rows.First(r => r.IsSelected).Kind == RowKind.Folder;
    }

    [RelayCommand]
    void CancelSelection()
    {
        IsSelecting = false;
        foreach (var r in Rows)
        {
            r.IsSelected = false;
            r.SelectionMode = false;
        }
    }

    [RelayCommand]
    void SelectAll()
    {
        // Works as a toggle: if every selectable row is already selected, all are cleared. With no
        // selectable rows, All is true, so the loop has nothing to change.
        bool allSelected = Rows.Where(r => r.CanSelect).All(r => r.IsSelected);
        foreach (var r in Rows.Where(r => r.CanSelect))
            r.IsSelected = !allSelected;
        UpdateSelection();
    }

    [RelayCommand]
    async Task EditSelected()
    {
        var folder = SelectedFolders.FirstOrDefault();
        // The folder is read before CancelSelection, which clears IsSelected and would empty
        // SelectedFolders.
        CancelSelection();
        if (folder != null)
            await Ui.GoTo("folderedit?id=" + folder.Id);
    }

    [RelayCommand]
    Task MoveSelected() => TransferSelected(false);

    [RelayCommand]
    Task CopySelected() => TransferSelected(true);

    /// <summary>
    /// The selection is captured before the picker awaits. Selected folder ids are excluded as
    /// targets, and a null target means the picker was cancelled. The toast count comes from the
    /// captured lists, for example 2 folders + 3 items gives "Перемещено: 5".
    /// </summary>
    async Task TransferSelected(bool copy)
    {
        var fs = SelectedFolders;
        var its = SelectedItems;
        if (fs.Count + its.Count == 0) return;

        string target = await FolderPickerViewModel.PickAsync(vault,
            copy ? "Копировать в…" : "Переместить в…",
            copy ? "Копировать сюда" : "Переместить сюда",
            IsFolder ? current : "",
            fs.Select(f => f.Id));
        if (target == null) return;

        vault.Batch(() =>
        {
            foreach (var f in fs)
            {
                if (copy) vault.CopyFolder(f, target);
                else vault.MoveFolder(f, target);
            }
            foreach (var i in its)
            {
                if (copy) vault.CopyItem(i, target);
                else vault.MoveItem(i, target);
            }
        });

        int count = fs.Count + its.Count;
        CancelSelection();
        Refresh();
        PlatformHelper.Toast($"{(copy ? "Скопировано" : "Перемещено")}: {count}");
    }

    [RelayCommand]
    async Task DeleteSelected()
    {
        if (await DeleteAsync(SelectedFolders, SelectedItems))
        {
            CancelSelection();
            Refresh();
        }
    }

    /// <summary>
    /// The content question is asked only if some selected folder is not empty; dismissing it
    /// cancels everything. The answer is read by its prefix. The confirm text counts nested items
    /// only when content is deleted: 2 items plus folders holding 5 items gives "записей: 7". Items
    /// are deleted before folders, and true is returned only after deletion.
    /// </summary>
    async Task<bool> DeleteAsync(List<VaultFolder> fs, List<VaultItem> its)
    {
        if (fs.Count + its.Count == 0) return false;

        bool withContent = false;
        var nonEmpty = fs.Where(f => !vault.IsEmpty(f.Id)).ToList();
        if (nonEmpty.Count > 0)
        {
            string choice = await Ui.Sheet(
                nonEmpty.Count == 1 && fs.Count == 1 ? "Группа «" + fs[0].Name + "» не пуста" : "В выбранных группах есть содержимое",
                ["Перенести содержимое на уровень выше", "Удалить вместе с содержимым"]);
            if (choice == null) return false;
            withContent = choice.StartsWith("Удалить");
        }

        int itemCount = its.Count + (withContent ? fs.Sum(f => vault.CountItems(f.Id)) : 0);
        var parts = new List<string>();
        if (fs.Count > 0) parts.Add($"групп: {fs.Count}");
        if (itemCount > 0) parts.Add($"записей: {itemCount}");

        if (!await Ui.Confirm("Удалить?",
                "Будет удалено " + string.Join(", ", parts) + ". Восстановить можно только из резервной копии.",
                "Удалить", "Отмена"))
            return false;

        vault.Batch(() =>
        {
            foreach (var i in its)
                vault.DeleteItem(i.Id);
            foreach (var f in fs)
                vault.DeleteFolder(f.Id, withContent);
        });
        return true;
    }

    /// <summary>
    /// Russian plural choice on the last two digits: 21 gives one, 23 gives few, 12 and 111 (which
    /// becomes 11) give many, and 0 gives many.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        n = Math.Abs(n) % 100;
        int last = n % 10;
        if (n > 10 && n < 20) return many;
        if (last > 1 && last < 5) return few;
        if (last == 1) return one;
        return many;
    }
}
