/*
 * Drives the main list through a headless host that starts with a created vault. Folders and items
 * are written straight into the vault, then the tests work MainViewModel's commands, row taps and
 * long presses, and check its rows, titles, summaries and crumbs. Item refreshes the list after
 * each save so the rows reflect the vault; Folder does not. Picker starts a command that waits on
 * a picker page, pumps the host so that page opens, and hands back the unfinished task. The test
 * can then finish the picker and run the task to its end. Replies queued in host.Answers are used
 * by the prompts in the order the commands ask them.
 */
using Elbelio.Host;
using Elbelio.Models;
using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Elbelio.Tests;

public class MainListTests
{
    /// <summary>Saves an item as the edit page does and shows the list again.</summary>
    static VaultItem Item(HeadlessHost host, string title, string folder = "", bool favorite = false,
        string template = BuiltInTemplates.NoteId, string notes = "", params VaultField[] fields)
    {
        // The params array is spread into a new list, so a call with no fields gives the item an
        // empty field list.
        var item = new VaultItem { Title = title, FolderId = folder, Favorite = favorite, TemplateId = template, Notes = notes, Fields = [.. fields] };
        App.Vault(host).SaveItem(item);
        // The list is rebuilt right after the save, so Rows read straight after Item already
        // include the new record.
        App.Vm<MainViewModel>(host).Refresh();
        return item;
    }

    /// <summary>
    /// No refresh follows here, so each test that calls this adds its folders before at least one
    /// Item call rebuilds the list.
    /// </summary>
    static VaultFolder Folder(HeadlessHost host, string name, string parent = "") => App.Vault(host).EnsureFolder(parent, name);

    static string[] Titles(MainViewModel vm) => vm.Rows.Select(r => r.Title).ToArray();

    /// <summary>
    /// Single throws on a missing or repeated title, so the tests keep titles unique among the rows
    /// on screen.
    /// </summary>
    static ListRow Row(MainViewModel vm, string title) => vm.Rows.Single(r => r.Title == title);

    /// <summary>Starts a command that opens a picker page and returns the task and the picker's view model.</summary>
    static (Task, T) Picker<T>(HeadlessHost host, Func<Task> command)
    {
        // The command is only started here; it stays pending until the picker it opened is closed.
        var task = command();
        // Pumping lets the navigation run, so the picker page and its view model exist before
        // App.Vm looks them up.
        host.Pump();
        return (task, App.Vm<T>(host));
    }

    [Fact]
    public void BrowsesFoldersWithCrumbs()
    {
        using var host = App.Created();
        var vm = App.Vm<MainViewModel>(host);
        // An empty vault shows this summary, no rows and an empty-state heading.
        Assert.Equal("Хранилище пусто", vm.Summary);
        Assert.Empty(vm.Rows);
        Assert.Equal("Здесь будут ваши данные", vm.EmptyTitle);

        var banks = Folder(host, "Банки");
        var cards = Folder(host, "Карты", banks.Id);
        Item(host, "Сбер", cards.Id);
        Item(host, "Яндекс");
        Item(host, "Почта", favorite: true);
        // A ValidUntil date five days ahead in dd.MM.yyyy format is what makes Паспорт show under
        // «Скоро истекает».
        Item(host, "Паспорт", template: BuiltInTemplates.DocumentId,
            fields: new VaultField { Label = "Действителен до", Type = FieldType.ValidUntil, Value = DateTime.Today.AddDays(5).ToString("dd.MM.yyyy") });
        // Root order is the three special rows, then folders, then items with the favourite Почта
        // ahead of Паспорт and Яндекс. Сбер lives inside Карты and is not listed, yet the summary
        // counts all four records.
        Assert.Equal(["Избранное", "Недавние", "Скоро истекает", "Банки", "Почта", "Паспорт", "Яндекс"], Titles(vm));
        Assert.Equal("4 записи", vm.Summary);

        // Tapping a special row replaces the list with its filtered records; UpCommand then
        // returns to the root.
        host.Run(() => vm.RowTapped(Row(vm, "Скоро истекает")));
        Assert.Equal(["Паспорт"], Titles(vm));
        vm.UpCommand.Execute(null);
        host.Run(() => vm.RowTapped(Row(vm, "Банки")));
        host.Run(() => vm.RowTapped(Row(vm, "Карты")));
        // Inside a folder the title becomes the folder's name and the summary counts only the
        // records directly listed there.
        Assert.Equal(("Карты", "1 запись"), (vm.Title, vm.Summary));
        Assert.Equal(["Сбер"], Titles(vm));
        // Crumbs run from the root through each parent, and only the last one is marked as the
        // current folder.
        Assert.Equal(["Главная", "Банки", "Карты"], vm.Crumbs.Select(c => c.Name));
        Assert.True(vm.Crumbs[2].IsLast);
        // The crumb bar has its own row below both headers; search, banner, list and add button follow it.
        var crumbs = host.Page!.FindByName<ScrollView>("CrumbScroll");
        var grid = (Grid)crumbs.Parent;
        Assert.True(crumbs.IsVisible);
        // Seven children in declaration order: two share row 0, and the crumb bar alone takes row
        // 1.
        Assert.Equal([0, 0, 1, 2, 3, 4, 5], grid.Children.Select(c => grid.GetRow(c)));

        // Opening the middle crumb goes back to Банки, whose only row is the subfolder Карты.
        vm.OpenCrumbCommand.Execute(vm.Crumbs[1]);
        Assert.Equal(["Карты"], Titles(vm));
        vm.UpCommand.Execute(null);
        Assert.True(vm.IsRoot);
        Assert.Equal("Elbelio", vm.Title);
    }

    [Fact]
    public void SearchFindsNamesNotesTemplatesAndOpenFieldsOnly()
    {
        using var host = App.Created();
        var vm = App.Vm<MainViewModel>(host);
        Folder(host, "Ivanovo");
        Item(host, "Почта", template: BuiltInTemplates.LoginId,
            fields: [new VaultField { Label = "Логин", Type = FieldType.Text, Value = "ivan@mail.ru" },
                     new VaultField { Label = "Пароль", Type = FieldType.Password, Value = "s3cret-key" }]);
        Item(host, "Дача", notes: "Ключи у Ивана, ivan");
        Item(host, "Дом", template: BuiltInTemplates.WifiId);

        // «ivan» matches the folder name Ivanovo, Дача's notes and Почта's open Логин field.
        // Results list the folder first, then items in title order.
        vm.Search = "ivan";
        Assert.Equal(["Ivanovo", "Дача", "Почта"], Titles(vm));
        Assert.Equal("Найдено: 3", vm.Summary);
        // Дом has no fields or notes, so it is found through its Wi-Fi template.
        vm.Search = "wi-fi";
        Assert.Equal(["Дом"], Titles(vm));
        // The text exists only in a Password field, so nothing matches and the empty heading
        // switches to the no-results text.
        vm.Search = "s3cret";
        Assert.Empty(vm.Rows);
        Assert.Equal("Ничего не найдено", vm.EmptyTitle);

        vm.ClearSearchCommand.Execute(null);
        Assert.Equal("Elbelio", vm.Title);
        // Clearing the search restores the root. «Скоро истекает» is absent because no record has
        // a ValidUntil date.
        Assert.Equal(["Избранное", "Недавние", "Ivanovo", "Дача", "Дом", "Почта"], Titles(vm));
    }

    [Fact]
    public void CreatesAndEditsFolderLook()
    {
        using var host = App.Created();
        var vm = App.Vm<MainViewModel>(host);
        // «Группу» answers the choice that AddCommand asks, so a folder edit page opens instead of
        // an item page.
        host.Answers.Enqueue("Группу");
        host.Run(() => vm.AddCommand.ExecuteAsync(null));
        var edit = App.Vm<FolderEditViewModel>(host);
        // Saving with no name shows a message and stays on the edit page.
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.Contains(host.Shown, s => s.Contains("Введите название группы"));
        Assert.IsType<FolderEditPage>(host.Page);

        edit.Name = "Банки";
        // Picking the fourth colour selects only it; the earlier selection is dropped.
        var color = edit.ColorChoices[3];
        edit.PickColorCommand.Execute(color);
        Assert.Equal([color], edit.ColorChoices.Where(c => c.IsSelected));
        var swatches = host.Page!.GetVisualTreeDescendants().OfType<FlexLayout>().First().Children.Cast<Border>();
        Assert.Equal([0, 0, 0, 3], swatches.Take(4).Select(b => b.StrokeThickness)); // the page marks the tapped swatch
        edit.PickIconCommand.Execute(edit.IconChoices[2]);
        Assert.True(edit.IconChoices[2].IsSelected);

        // MoreIconsCommand stays pending while the icon picker is open. A search collapses the
        // groups into one «Найдено:» group.
        var (more, icons) = Picker<IconPickerViewModel>(host, () => edit.MoreIconsCommand.ExecuteAsync(null));
        icons.Search = "банк";
        Assert.StartsWith("Найдено:", icons.Groups.Single().Title);
        var glyph = icons.Groups[0][0].Glyph;
        // Choose closes the picker, and running the pending command afterwards copies the chosen
        // glyph into the edit view model.
        host.Run(() => icons.Choose(icons.Groups[0][0]));
        host.Run(() => more);
        Assert.Equal(glyph, edit.Icon);
        // The glyph from the larger picker ends up among the quick choices and is marked selected.
        Assert.True(edit.IconChoices.Single(c => c.Glyph == glyph).IsSelected);

        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.IsType<MainPage>(host.Page);
        var folder = App.Vault(host).Folders.Single();
        // The folder stores the colour as its hex string, while the list row below shows the
        // choice's Color value.
        Assert.Equal(("Банки", glyph, color.Hex), (folder.Name, folder.Icon, folder.Color));
        var row = Row(vm, "Банки");
        Assert.Equal((glyph, color.Color), (row.Icon, row.Color));

        // The folder is opened first because FolderMenuCommand acts on the folder being shown.
        host.Run(() => vm.RowTapped(row));
        host.Answers.Enqueue("Изменить группу");
        host.Run(() => vm.FolderMenuCommand.ExecuteAsync(null));
        edit = App.Vm<FolderEditViewModel>(host);
        Assert.Equal("Банки", edit.Name);
        edit.PickColorCommand.Execute(edit.ColorChoices[0]);
        edit.PickIconCommand.Execute(edit.IconChoices.Single(c => c.Glyph == Icons.Folder));
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.Equal(("", ""), (folder.Icon, folder.Color));
        vm.UpCommand.Execute(null);
        // With an empty icon stored, the row falls back to Icons.Folder.
        Assert.Equal(Icons.Folder, Row(vm, "Банки").Icon);
    }

    [Fact]
    public void FolderMenuMovesAndDeletesFolder()
    {
        using var host = App.Created();
        var vm = App.Vm<MainViewModel>(host);
        var work = Folder(host, "Работа");
        Folder(host, "Проекты", work.Id);
        var home = Folder(host, "Дом");
        var mail = Item(host, "Почта", work.Id);
        host.Run(() => vm.RowTapped(Row(vm, "Работа")));

        host.Answers.Enqueue("Переместить группу");
        var (move, picker) = Picker<FolderPickerViewModel>(host, () => vm.FolderMenuCommand.ExecuteAsync(null));
        // The picker's root lists only Дом. Работа, the folder being moved, is not offered as a
        // target.
        Assert.Equal(["Дом"], picker.Folders.Select(f => f.Name));
        picker.Open(home.Id);
        host.Answers.Enqueue("Архив");
        // «Архив» answers the name prompt; the new folder is made inside Дом, and the picker moves
        // into it.
        host.Run(() => picker.NewFolderCommand.ExecuteAsync(null));
        var archive = App.Vault(host).Folders.Single(f => f.Name == "Архив");
        Assert.Equal((home.Id, archive.Id), (archive.ParentId, picker.Current));
        host.Run(() => picker.ChooseCommand.ExecuteAsync(null));
        // The move command finishes only after Choose closes the picker; the view stays in Работа,
        // now under Дом › Архив.
        host.Run(() => move);
        Assert.Equal(archive.Id, work.ParentId);
        Assert.Equal(["Главная", "Дом", "Архив", "Работа"], vm.Crumbs.Select(c => c.Name));

        host.Answers.Enqueue("Удалить группу");
        host.Answers.Enqueue("Перенести содержимое на уровень выше");
        // Cancelling at the final confirmation leaves the folder in place.
        host.Answers.Enqueue("Отмена");
        host.Run(() => vm.FolderMenuCommand.ExecuteAsync(null));
        Assert.NotNull(App.Vault(host).GetFolder(work.Id));

        host.Answers.Enqueue("Удалить группу");
        host.Answers.Enqueue("Перенести содержимое на уровень выше");
        // Confirming deletes Работа and moves its record and subfolder up into Архив, which the
        // view then shows.
        host.Answers.Enqueue("Удалить");
        host.Run(() => vm.FolderMenuCommand.ExecuteAsync(null));
        Assert.Null(App.Vault(host).GetFolder(work.Id));
        Assert.Equal(archive.Id, mail.FolderId);
        Assert.Equal("Архив", vm.Title);
        // In Архив the moved subfolder Проекты lists ahead of the moved record Почта.
        Assert.Equal(["Проекты", "Почта"], Titles(vm));

        vm.UpCommand.Execute(null);
        host.Answers.Enqueue("Удалить группу");
        host.Answers.Enqueue("Удалить вместе с содержимым");
        host.Answers.Enqueue("Удалить");
        // Deleting with contents first asks for confirmation quoting how many folders and records
        // go, then clears the vault.
        host.Run(() => vm.FolderMenuCommand.ExecuteAsync(null));
        Assert.Contains(host.Asked, q => q.Contains("Будет удалено групп: 1, записей: 1."));
        Assert.Empty(App.Vault(host).Folders);
        Assert.Empty(App.Vault(host).Items);
        // With nothing left, the summary falls back to the empty-vault text.
        Assert.Equal("Хранилище пусто", vm.Summary);
    }

    [Fact]
    public void SelectionMovesCopiesDeletesAndEdits()
    {
        using var host = App.Created();
        var vm = App.Vm<MainViewModel>(host);
        var box = Folder(host, "Ящик");
        Item(host, "Билет");
        Item(host, "Код");
        // A long press starts selection with Билет. The tap that follows adds Код to the selection
        // instead of opening it.
        vm.RowLongPressed(Row(vm, "Билет"));
        host.Run(() => vm.RowTapped(Row(vm, "Код")));
        Assert.Equal("Выбрано: 2", vm.SelectionText);
        // With two records selected, editing is not offered.
        Assert.False(vm.CanEditSelection);

        var (move, picker) = Picker<FolderPickerViewModel>(host, () => vm.MoveSelectedCommand.ExecuteAsync(null));
        picker.Open(box.Id);
        host.Run(() => picker.ChooseCommand.ExecuteAsync(null));
        host.Run(() => move);
        Assert.Contains("Перемещено: 2", host.Shown);
        // Once the move completes, selection mode ends and a count message is shown.
        Assert.False(vm.IsSelecting);
        Assert.All(App.Vault(host).Items, i => Assert.Equal(box.Id, i.FolderId));

        host.Run(() => vm.RowTapped(Row(vm, "Ящик")));
        host.Answers.Enqueue("Выбрать несколько");
        // «Выбрать несколько» from the folder menu enters selection mode inside Ящик.
        host.Run(() => vm.FolderMenuCommand.ExecuteAsync(null));
        vm.SelectAllCommand.Execute(null);
        (move, picker) = Picker<FolderPickerViewModel>(host, () => vm.CopySelectedCommand.ExecuteAsync(null));
        // No other folder is opened in the picker, so the copies land next to the originals in
        // Ящик and get the « (копия)» suffix.
        host.Run(() => picker.ChooseCommand.ExecuteAsync(null));
        host.Run(() => move);
        Assert.Contains("Скопировано: 2", host.Shown);
        Assert.Equal(["Билет", "Билет (копия)", "Код", "Код (копия)"], Titles(vm));

        vm.RowLongPressed(Row(vm, "Код"));
        (move, picker) = Picker<FolderPickerViewModel>(host, () => vm.CopySelectedCommand.ExecuteAsync(null));
        // Copying into the root, where no record has that title, keeps the plain title Код.
        picker.Open("");
        host.Run(() => picker.ChooseCommand.ExecuteAsync(null));
        host.Run(() => move);
        Assert.Single(App.Vault(host).Items, i => i.Title == "Код" && i.FolderId == "");

        vm.RowLongPressed(Row(vm, "Билет (копия)"));
        host.Run(() => vm.RowTapped(Row(vm, "Код (копия)")));
        host.Answers.Enqueue("Удалить");
        host.Run(() => vm.DeleteSelectedCommand.ExecuteAsync(null));
        // Deleting the selection asks first, quoting the record count.
        Assert.Contains(host.Asked, q => q.Contains("Будет удалено записей: 2."));
        Assert.Equal(["Билет", "Код"], Titles(vm));

        vm.UpCommand.Execute(null);
        vm.RowLongPressed(Row(vm, "Ящик"));
        // With just the one folder Ящик selected, editing is offered and opens that folder's edit
        // page.
        Assert.True(vm.CanEditSelection);
        host.Run(() => vm.EditSelectedCommand.ExecuteAsync(null));
        Assert.Equal("Ящик", App.Vm<FolderEditViewModel>(host).Name);
    }

    [Fact]
    public void BackupBannerLeadsToBackupPage()
    {
        using var host = App.Created();
        var vm = App.Vm<MainViewModel>(host);
        // The banner stays hidden while the vault is empty and appears once it has a record and no
        // backup exists.
        Assert.False(vm.ShowBackupBanner);
        Item(host, "Почта");
        Assert.True(vm.ShowBackupBanner);
        Assert.Equal("Резервная копия еще не создавалась", vm.BackupText);

        host.Run(() => vm.BackupCommand.ExecuteAsync(null));
        var backup = App.Vm<BackupViewModel>(host);
        // Making an automatic copy from the backup page hides the banner once the user returns to
        // the main page.
        host.Run(() => backup.CreateAutoNowCommand.ExecuteAsync(null));
        host.Run(() => backup.BackCommand.ExecuteAsync(null));
        Assert.False(vm.ShowBackupBanner);
        // After the copy, the text shows today's date.
        Assert.Equal($"Последняя копия {DateTime.Today:dd.MM.yyyy}", vm.BackupText);
    }
}
