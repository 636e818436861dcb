/*
 * Drives the item screens headlessly through xUnit, checking vault contents, navigation and the
 * host's recorded messages. Each test builds a host and reaches view models and pages through App
 * helpers. Prompts are answered ahead of time by queueing strings in host.Answers, in the order
 * the code is expected to ask. host.Asked and host.Shown gather the questions and notices that the
 * asserts then check. host.Run awaits a command to completion, and host.Pump lets pending UI work
 * settle. Helpers at the end set up a viewed or edited item, find EditPage rows, tap row buttons,
 * read the clipboard, and build RFC 6238 codes and QR PNG files.
 */
using Elbelio.Host;
using Elbelio.Models;
using Elbelio.Services;
using Elbelio.ViewModels;
using Elbelio.Views;
using System.IO.Compression;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Elbelio.Tests;

public class ItemTests
{
    /// <summary>
    /// Walks the whole add flow: the Add command offers every built-in template, and picking
    /// «diary» opens the editor with today's date filled in and the open folder's path shown.
    /// </summary>
    [Fact]
    public void NewItemFromTemplateIsSavedInItsFolder()
    {
        using var host = App.Created();
        var vault = host.Services.GetRequiredService<VaultService>();
        var folder = new VaultFolder { Name = "Личное" };
        vault.SaveFolder(folder);
        var main = App.Vm<MainViewModel>(host);
        main.OpenFolder(folder.Id);
        // Answers the first prompt that the Add command raises, before the template tiles appear.
        host.Answers.Enqueue("Запись");
        host.Run(() => main.AddCommand.ExecuteAsync(null));
        var tiles = App.Vm<NewItemViewModel>(host).Templates;
        Assert.Equal(BuiltInTemplates.All.Select(t => t.Name), tiles.Select(t => t.Name));

        host.Run(() => App.Vm<NewItemViewModel>(host).PickCommand.ExecuteAsync(tiles.Single(t => t.Id == "diary")));
        var edit = App.Vm<EditViewModel>(host);
        Assert.Equal(["Дата", "Текст"], edit.Fields.Select(f => f.Label));
        Assert.Equal(DateTime.Today.ToString("dd.MM.yyyy"), edit.Fields[0].Value);
        Assert.Equal("Главная › Личное", edit.FolderText);
        // Saving with an empty name must show the error under the template's name and store
        // nothing.
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.Contains("Дневник: Введите название записи", host.Shown);
        Assert.Empty(vault.Items);

        // Surrounding spaces are trimmed on save, so the stored title is «Отпуск».
        edit.Name = "  Отпуск ";
        edit.Fields[1].Value = "Море";
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        var item = Assert.Single(vault.Items);
        Assert.Equal(("Отпуск", "diary", folder.Id, "Море"), (item.Title, item.TemplateId, item.FolderId, item.Fields[1].Value));
        // The new item is also the most recent one, and saving moves on to its ItemPage.
        Assert.Equal(item, vault.Recent(1).Single());
        var view = App.Vm<ItemViewModel>(host);
        Assert.IsType<ItemPage>(host.Page);
        Assert.Equal(("Отпуск", "Дневник"), (view.Title, view.Subtitle));
        Assert.Equal(["Дата", "Текст"], view.Fields.Select(f => f.Label));
    }

    /// <summary>
    /// Covers typing into rows and adding one field of each type with its matching control. It also
    /// runs each type's own action: card formatting, picking a date, the password generator and
    /// reading a TOTP key from a QR image. It ends by checking what lands in the vault.
    /// </summary>
    [Fact]
    public void EditRowsTakeTypedValuesAndFieldsOfEachKind()
    {
        using var host = Editing(out var vault, out var edit);
        Entry(host, 0).Text = "bob";
        Assert.Equal("bob", edit.Fields[0].Value);

        // Only a type and a label are queued, with no options list, so the Choice field is not
        // added and the count stays at two.
        host.Answers.Enqueue("Список выбора");
        host.Answers.Enqueue("Протокол");
        host.Run(() => edit.AddFieldCommand.ExecuteAsync(null));
        Assert.Equal(2, edit.Fields.Count);
        foreach (var type in FieldTypes.All)
        {
            host.Answers.Enqueue(FieldTypes.Name(type));
            // An empty label answer makes the field take its type's name as its label, which the
            // label check after the loop relies on.
            host.Answers.Enqueue("");
            // Choice also asks for options; the repeated, unevenly spaced entry checks trimming
            // and duplicate removal, leaving RDP and SSH.
            if (type == FieldType.Choice) host.Answers.Enqueue("RDP, SSH,RDP");
            host.Run(() => edit.AddFieldCommand.ExecuteAsync(null));
        }
        Assert.Equal(FieldTypes.All.Select(FieldTypes.Name), edit.Fields.Skip(2).Select(f => f.Label));
        Assert.Equal(["RDP", "SSH"], edit.Fields.Single(f => f.Type == FieldType.Choice).Options);
        var rows = Rows(host);
        foreach (var f in edit.Fields)
        {
            var row = rows[edit.Fields.IndexOf(f)];
            Assert.Same(f, row.BindingContext);
            Type kind = f.Type switch
            {
                FieldType.Choice => typeof(Picker), FieldType.Check => typeof(CheckBox),
                FieldType.Multiline or FieldType.SecretText => typeof(Editor), _ => typeof(Entry),
            };
            // Entry and Editor both derive from InputView, so one query covers the text rows;
            // exactly one control of the kind chosen for the type must be in the row.
            Assert.Single(In<InputView>(row).Concat<View>(In<Picker>(row)).Concat(In<CheckBox>(row)), v => v.GetType() == kind);
        }

        var card = edit.Fields.IndexOf(edit.Fields.Single(f => f.Type == FieldType.Card));
        // Dashes, extra spaces and the stray letter are dropped: the 16 digits come back grouped
        // by four, in both the Entry and the field.
        Entry(host, card).Text = "4111-1111 1111 1111x";
        host.Pump();
        Assert.Equal(("4111 1111 1111 1111", "4111 1111 1111 1111"), (Entry(host, card).Text, edit.Fields[card].Value));
        In<CheckBox>(rows[edit.Fields.IndexOf(edit.Fields.Single(f => f.Type == FieldType.Check))]).Single().IsChecked = true;
        In<Picker>(rows[edit.Fields.IndexOf(edit.Fields.Single(f => f.Type == FieldType.Choice))]).Single().SelectedItem = "SSH";

        var date = edit.Fields.Single(f => f.Type == FieldType.Date);
        host.Answers.Enqueue("05.06.2025");
        // The queued string answers the date prompt that the row's button raises.
        Tap(host, rows[edit.Fields.IndexOf(date)], date.PickDateCommand);
        Assert.Equal("05.06.2025", date.Value);

        var password = edit.Fields[1];
        // Generating opens the generator in pick mode; Use returns to EditPage and writes the
        // generated password into the field.
        Tap(host, rows[1], password.GenerateCommand);
        var generator = App.Vm<GeneratorViewModel>(host);
        Assert.True(generator.IsPickMode);
        host.Run(() => generator.UseCommand.ExecuteAsync(null));
        Assert.IsType<EditPage>(host.Page);
        Assert.Equal(generator.Password, password.Value);

        var totp = edit.Fields.Single(f => f.Type == FieldType.Totp);
        const string Key = "otpauth://totp/Site:anna?secret=JBFHX9CSUMMI2IFV&issuer=Site";
        // A 160×160 QR image of the otpauth URI is written to a temp PNG, and its path is queued
        // as the picked file.
        host.Answers.Enqueue(Png(new ZXing.QrCode.QRCodeWriter().encode(Key, ZXing.BarcodeFormat.QR_CODE, 160, 160)));
        Tap(host, rows[edit.Fields.IndexOf(totp)], totp.ReadQrCommand);
        Assert.Equal((Key, "Ключ распознан: Site · anna"), (totp.Value, totp.TotpInfo));
        Assert.Contains("Ключ 2FA прочитан", host.Shown);
        // An empty 40×40 matrix holds no code, so reading fails with a notice and the key read
        // before stays in place.
        host.Answers.Enqueue(Png(new ZXing.Common.BitMatrix(40, 40)));
        Tap(host, rows[edit.Fields.IndexOf(totp)], totp.ReadQrCommand);
        Assert.Contains(host.Shown, s => s.StartsWith("QR-код: На картинке не найден QR-код"));
        Assert.Equal(Key, totp.Value);

        edit.Name = "Почта";
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        var stored = vault.Items.Single().Fields;
        // Stored values, in order: the two original fields, then one per type looked up by type;
        // the checked box is saved as «Да».
        Assert.Equal(["bob", generator.Password, "4111 1111 1111 1111", "Да", "05.06.2025", Key, "SSH"],
            new[] { stored[0].Value, stored[1].Value }.Concat(new[] { FieldType.Card, FieldType.Check, FieldType.Date, FieldType.Totp, FieldType.Choice }
                .Select(t => stored.Single(f => f.Type == t).Value)));
    }

    /// <summary>
    /// Exercises each entry of a field's menu: rename, retype with options, editing the options, a
    /// max-length setting with its warning, then moving, and deleting with and without a confirm.
    /// </summary>
    [Fact]
    public void FieldMenuRenamesRetypesFormatsMovesAndDeletes()
    {
        using var host = Editing(out var vault, out var edit);
        // Queues the answers, then taps the menu button of row i; the rows are looked up again on
        // each call.
        void Menu(int i, params string[] answers)
        {
            foreach (var a in answers) host.Answers.Enqueue(a);
            Tap(host, Rows(host)[i], edit.Fields[i].MenuCommand);
        }
        Menu(0, "Переименовать", "Имя");
        Assert.Equal("Имя", edit.Fields[0].Label);
        var login = edit.Fields[0];
        // No options answer is queued, so the retype must leave the same field object in row 0.
        Menu(0, "Изменить тип", "Список выбора");
        Assert.Same(login, edit.Fields[0]);
        Menu(0, "Изменить тип", "Список выбора", "anna, bob");
        Assert.Equal((FieldType.Choice, "anna", "anna, bob"), (edit.Fields[0].Type, edit.Fields[0].Value, edit.Fields[0].OptionsText));
        Assert.Single(In<Picker>(Rows(host)[0]));
        Menu(0, "Варианты списка", "anna, bob, eve");
        Assert.Equal(["anna", "bob", "eve"], edit.Fields[0].Options);

        // Setting max length 5 warns that the value will change. The first pass cancels at that
        // warning and the second applies it, so the question is asked twice and «old-secret» is
        // cut to «old-s».
        Menu(1, "Настройки поля", "Длина не больше: без ограничения", "5", "Отмена", "Длина не больше: без ограничения", "5", "Применить");
        Assert.Equal(2, host.Asked.Count(q => q.StartsWith("Значение изменится")));
        Assert.Equal(("old-s", 5), (edit.Fields[1].Value, edit.Fields[1].MaxLength));
        // Once the limit is set, typed text is cut: eight letters become «abcde» in both the Entry
        // and the field.
        Entry(host, 1).Text = "abcdefgh";
        host.Pump();
        Assert.Equal(("abcde", "abcde"), (Entry(host, 1).Text, edit.Fields[1].Value));

        Menu(0, "Переместить вниз");
        Assert.Equal(["Пароль", "Имя"], edit.Fields.Select(f => f.Label));
        // After the move, row 1 is «Имя» and row 0 is «Пароль». The delete on row 1 is cancelled
        // at the confirm, and the delete on row 0 is confirmed, leaving «Имя».
        Menu(1, "Удалить поле", "Отмена");
        Menu(0, "Удалить поле", "Удалить");
        Assert.Equal("Имя", Assert.Single(edit.Fields).Label);
        Assert.Equal(2, host.Asked.Count(q => q.StartsWith("Удалить поле?")));
        // With an empty value the delete goes through without asking, so the question count stays
        // at two.
        edit.Fields[0].Value = "";
        Menu(0, "Удалить поле");
        Assert.Empty(edit.Fields);
        Assert.Equal(2, host.Asked.Count(q => q.StartsWith("Удалить поле?")));
    }

    /// <summary>
    /// Covers the editor's colour, icon and folder choices, its flags and notes, and the discard
    /// prompt. It also checks saving as a template, cancelling after a change and deleting the item
    /// from the More menu.
    /// </summary>
    [Fact]
    public void EditLooksFolderFlagsNotesAndMenu()
    {
        using var host = Editing(out var vault, out var edit);
        var folder = vault.EnsureFolder("", "Работа");
        edit.ToggleAppearanceCommand.Execute(null);
        Assert.True(edit.ShowAppearance);
        edit.PickColorCommand.Execute(edit.ColorChoices.Single(c => c.Hex == "#EF4444"));
        edit.PickIconCommand.Execute(edit.IconChoices[3]);
        var icon = edit.IconChoices[3].Glyph;
        // The pick command stays pending while the folder picker is open. Pump brings the picker
        // up, choosing a folder finishes it, and only then is the pending task awaited.
        var pick = edit.PickFolderCommand.ExecuteAsync(null);
        host.Pump();
        var picker = App.Vm<FolderPickerViewModel>(host);
        picker.Open(folder.Id);
        host.Run(() => picker.ChooseCommand.ExecuteAsync(null));
        host.Run(() => pick);
        Assert.Equal("Главная › Работа", edit.FolderText);
        edit.Favorite = edit.SkipCheck = true;
        edit.Notes = " заметка ";

        // Answering «Остаться» keeps the editor open with its unsaved changes.
        host.Answers.Enqueue("Остаться");
        host.Run(() => edit.CancelCommand.ExecuteAsync(null));
        Assert.Contains("Выйти без сохранения?: Внесенные изменения будут потеряны. [Выйти | Остаться]", host.Asked);
        // Saving as a template takes the current colour, icon and field labels, and the item saved
        // afterwards points at that template's id.
        host.Answers.Enqueue("Сохранить как шаблон");
        host.Answers.Enqueue("Мой вход");
        host.Run(() => edit.MoreCommand.ExecuteAsync(null));
        var template = vault.CustomTemplates.Single();
        Assert.Equal(("Мой вход", "#EF4444", icon), (template.Name, template.Color, template.Icon));
        Assert.Equal(["Логин", "Пароль"], template.Fields.Select(f => f.Label));
        Assert.Contains("Шаблон «Мой вход» сохранен", host.Shown);
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.IsType<ItemPage>(host.Page);
        var item = vault.Items.Single();
        // The notes come back trimmed, and both flags are stored on the item.
        Assert.Equal((template.Id, "#EF4444", icon, folder.Id, true, true, "заметка"),
            (item.TemplateId, item.Color, item.Icon, item.FolderId, item.Favorite, item.SkipCheck, item.Notes));

        host.Run(() => App.Vm<ItemViewModel>(host).EditCommand.ExecuteAsync(null));
        edit = App.Vm<EditViewModel>(host);
        edit.Name = "Другое";
        // «Выйти» throws away the rename, so the stored title stays «Почта».
        host.Answers.Enqueue("Выйти");
        host.Run(() => edit.CancelCommand.ExecuteAsync(null));
        Assert.Equal("Почта", vault.Items.Single().Title);
        host.Run(() => App.Vm<ItemViewModel>(host).EditCommand.ExecuteAsync(null));
        edit = App.Vm<EditViewModel>(host);
        // Deleting asks for a confirm; after it the vault is empty and navigation ends on
        // MainPage.
        host.Answers.Enqueue("Удалить запись");
        host.Answers.Enqueue("Удалить");
        host.Run(() => edit.MoreCommand.ExecuteAsync(null));
        Assert.Empty(vault.Items);
        Assert.IsType<MainPage>(host.Page);
    }

    [Fact]
    public void ItemPageMasksCopiesOpensAndCountsTotp()
    {
        // RFC 6238's SHA1 key "12345678901234567890", with a two-second period.
        const string Key = "otpauth://totp/X?secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ&period=2";
        // The empty «Пусто» field is expected to be left off the item page, as the label check
        // below shows.
        using var host = Viewing(out _, out var view, F("Пароль", FieldType.Password, "p@ss"), F("Сайт", FieldType.Url, "example.com/a"),
            F("FTP", FieldType.Url, "ftp://files"), F("Телефон", FieldType.Phone, "+7 (900) 123-45-67"), F("Почта", FieldType.Email, "a@b.ru"),
            F("2FA", FieldType.Totp, Key), F("Пусто", FieldType.Text, ""));
        Assert.Equal(["Пароль", "Сайт", "FTP", "Телефон", "Почта", "2FA"], view.Fields.Select(f => f.Label));
        var password = view.Fields[0];
        // The mask is eight dots whatever the length; «p@ss» has four characters.
        Assert.Equal("••••••••", password.DisplayValue);
        password.RevealCommand.Execute(null);
        Assert.Equal("p@ss", password.DisplayValue);
        password.CopyCommand.Execute(null);
        host.Pump();
        Assert.Equal(("p@ss", Words.Copied(true)), (Clip(), host.Shown.Last()));

        var shown = host.Shown.Count;
        // Taps the actions of Сайт, FTP, Телефон and Почта. A scheme-less address gets https and
        // ftp is refused with a notice. The phone keeps only the plus and digits, and the email
        // becomes mailto.
        foreach (var f in view.Fields.Skip(1).Take(4)) f.ActionCommand.Execute(null);
        host.Pump();
        Assert.Equal(["open: https://example.com/a", "Открываются только ссылки http и https", "open: tel:+79001234567", "open: mailto:a@b.ru"],
            host.Shown.Skip(shown));

        var totp = view.Fields[5];
        // Accepts the code for the current two-second step or the one before it, since the step
        // can change between reading the value and checking it. At Unix second 1001 the steps are
        // 500 and 499.
        bool Current(string shown)
        {
            var period = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 2;
            return new[] { period, period - 1 }.Select(Rfc6238).Contains(shown.Replace(" ", ""));
        }
        var first = totp.DisplayValue;
        Assert.True(Current(first), first);
        // With a two-second period, one or two seconds are left.
        Assert.Matches("^Новый код через [12] секунд[уы]$", totp.TotpLeft);
        totp.CopyCommand.Execute(null);
        // The copied code has the display's grouping space taken out.
        Assert.Equal(first.Replace(" ", ""), Clip());
        // Pumps in 100 ms slices for three seconds, longer than one period, so at least one step
        // boundary passes and the shown code must change.
        for (var end = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < end;) host.Pump(TimeSpan.FromMilliseconds(100));
        Assert.NotEqual(first, totp.DisplayValue);
        Assert.True(Current(totp.DisplayValue), totp.DisplayValue);
    }

    /// <summary>
    /// A card item shows the brand, the number masked to its last four digits, the holder in
    /// capitals, the expiry and the bank. Toggling reveals the full number, and copy puts only the
    /// digits on the clipboard.
    /// </summary>
    [Fact]
    public void CardShowsBrandMaskedNumberAndCopiesDigits()
    {
        using var host = Viewing(out _, out var view, F("Номер карты", FieldType.Card, "4111 1111 1111 1111"),
            F("Владелец", FieldType.Text, "Ivan Petrov"), F("Срок действия", FieldType.Expiry, "12/30"), F("Банк", FieldType.Text, "Т-Банк"));
        Assert.True(view.IsCard);
        Assert.Equal(("VISA", "•••• •••• •••• 1111", "IVAN PETROV", "12/30", "Т-Банк"),
            (view.CardBrand, view.CardNumber, view.CardHolder, view.CardExpiry, view.CardBank));
        view.ToggleCardCommand.Execute(null);
        Assert.Equal("4111 1111 1111 1111", view.CardNumber);
        view.Fields[0].CopyCommand.Execute(null);
        Assert.Equal("4111111111111111", Clip());
    }

    /// <summary>
    /// Changing a password keeps the old value in history. Restoring swaps current and old values,
    /// and clearing removes the history from the stored field.
    /// </summary>
    [Fact]
    public void ChangedPasswordKeepsHistoryToRestoreAndClear()
    {
        using var host = Viewing(out var vault, out var view, F("Пароль", FieldType.Password, "first"));
        host.Run(() => view.EditCommand.ExecuteAsync(null));
        var edit = App.Vm<EditViewModel>(host);
        edit.Fields[0].Value = "second";
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        var field = view.Fields.Single();
        Assert.Equal("second", field.Value);
        Assert.Equal("first", Assert.Single(field.History).Entry.Value);
        Assert.NotNull(vault.Items.Single().Fields[0].Changed);

        host.Answers.Enqueue("Вернуть");
        // Restoring after the «Вернуть» confirm makes «first» current again and moves «second»
        // into history, both on the page and in the vault.
        host.Run(() => field.History[0].RestoreCommand.ExecuteAsync(null));
        field = view.Fields.Single();
        Assert.Equal(("first", "second"), (field.Value, Assert.Single(field.History).Entry.Value));
        Assert.Equal("first", vault.Items.Single().Fields[0].Value);
        host.Answers.Enqueue("Очистить");
        host.Run(() => field.ClearHistoryCommand.ExecuteAsync(null));
        Assert.False(view.Fields.Single().HasHistory);
        Assert.Null(vault.Items.Single().Fields[0].History);
    }

    [Fact]
    public void ItemMenuMovesCopiesSkipsAndDeletes()
    {
        using var host = Viewing(out var vault, out var view, F("Пароль", FieldType.Password, "first"));
        var item = vault.Items.Single();
        var folder = vault.EnsureFolder("", "Работа");
        view.ToggleFavoriteCommand.Execute(null);
        Assert.True(view.Favorite && item.Favorite);
        // Starts the More command without awaiting it and lets the folder picker appear. It then
        // chooses the folder with the given id, where "" is the root shown as «Главная», and only
        // then awaits the menu command.
        void PickFolder(string menu, string id)
        {
            host.Answers.Enqueue(menu);
            var more = view.MoreCommand.ExecuteAsync(null);
            host.Pump();
            var picker = App.Vm<FolderPickerViewModel>(host);
            picker.Open(id);
            host.Run(() => picker.ChooseCommand.ExecuteAsync(null));
            host.Run(() => more);
        }
        PickFolder("Переместить в группу…", folder.Id);
        Assert.Equal(folder.Id, vault.GetItem(item.Id)!.FolderId);
        Assert.Equal(["Главная", "Работа"], view.Crumbs.Select(c => c.Name));
        // Copying to the root leaves the original in Работа and adds a same-titled item at the
        // root.
        PickFolder("Копировать в группу…", "");
        Assert.Equal(("Почта", ""), (vault.Items.Single(i => i.Id != item.Id).Title, vault.Items.Single(i => i.Id != item.Id).FolderId));
        Assert.Contains("Скопировано в «Главная»", host.Shown);

        host.Answers.Enqueue("Исключить из проверки стойкости");
        host.Run(() => view.MoreCommand.ExecuteAsync(null));
        Assert.True(vault.GetItem(item.Id)!.SkipCheck);
        host.Answers.Enqueue("Вернуть в проверку стойкости");
        host.Run(() => view.MoreCommand.ExecuteAsync(null));
        Assert.False(vault.GetItem(item.Id)!.SkipCheck);

        // Duplicating here names the copy «Почта (копия)», puts it in the item's current folder
        // and opens its page.
        host.Answers.Enqueue("Создать копию здесь");
        host.Run(() => view.MoreCommand.ExecuteAsync(null));
        view = App.Vm<ItemViewModel>(host);
        Assert.Equal("Почта (копия)", view.Title);
        var copy = vault.Items.Single(i => i.Title == "Почта (копия)");
        Assert.Equal(folder.Id, copy.FolderId);
        // Only the menu choice is queued, with no confirm answer, so the copy must survive.
        host.Answers.Enqueue("Удалить");
        host.Run(() => view.MoreCommand.ExecuteAsync(null));
        Assert.NotNull(vault.GetItem(copy.Id));
        host.Answers.Enqueue("Удалить");
        host.Answers.Enqueue("Удалить");
        host.Run(() => view.MoreCommand.ExecuteAsync(null));
        Assert.Null(vault.GetItem(copy.Id));
        // Two items remain: the original and the copy made at the root.
        Assert.Equal(2, vault.Items.Count);
        Assert.IsType<MainPage>(host.Page);
    }

    /// <summary>
    /// Checks that the generator follows its options and copies the password. The options are
    /// written to the data folder and read back by a second host opened on the same folder.
    /// </summary>
    [Fact]
    public void GeneratorFollowsOptionsKeepsThemAndCopies()
    {
        var data = App.NewFolder();
        using (var host = App.Created(data))
        {
            var gen = App.Go<GeneratorViewModel>(host, "generator");
            Assert.Equal(20, gen.Password.Length);
            // The slider value 12.4 is kept as 12, as the reloaded Length shows.
            gen.Length = 12.4;
            gen.Upper = gen.Symbols = false;
            Assert.Matches("^[a-z0-9]{12}$", gen.Password);
            // Twelve characters from 33 give 12 × log2 33 ≈ 12 × 5.04 ≈ 60.5, shown as 61 bits.
            Assert.Equal("Средний · 61 бит", gen.StrengthText); // 33 characters once 0, 1 and l are left out
            // With every character class switched off, lowercase is kept on, so the password is
            // twelve lowercase letters.
            gen.Lower = gen.Digits = false;
            Assert.True(gen.Lower);
            Assert.Matches("^[a-z]{12}$", gen.Password);
            gen.CopyCommand.Execute(null);
            Assert.Equal(gen.Password, Clip());
        }
        using var again = App.Unlocked(data);
        var kept = App.Go<GeneratorViewModel>(again, "generator");
        Assert.Equal((12.0, false, true, false, false), (kept.Length, kept.Upper, kept.Lower, kept.Digits, kept.Symbols));
        Assert.Equal(12, kept.Password.Length);
    }

    /// <summary>
    /// Follows templates through the list page: adding a custom one, overriding and resetting a
    /// built-in, copying, starting an item from a template, and deleting.
    /// </summary>
    [Fact]
    public void TemplatesAreAddedOverriddenResetCopiedUsedAndDeleted()
    {
        using var host = App.Created();
        var vault = host.Services.GetRequiredService<VaultService>();
        var list = App.Go<TemplatesViewModel>(host, "templates");
        Assert.Empty(list.Custom);
        Assert.Equal(BuiltInTemplates.All.Select(t => t.Name), list.BuiltIn.Select(t => t.Name));
        // Queues the answers, runs the opener, then returns the page's binding context as an
        // EditViewModel.
        EditViewModel Edit(Func<Task> open, params string[] answers)
        {
            foreach (var a in answers) host.Answers.Enqueue(a);
            host.Run(open);
            return (host.Page!.BindingContext as EditViewModel)!;
        }

        var edit = Edit(() => list.AddCommand.ExecuteAsync(null));
        Assert.Equal((true, "Новый шаблон"), (edit.IsTemplateMode, edit.PageTitle));
        host.Answers.Enqueue("Пароль");
        host.Answers.Enqueue("Ключ");
        host.Run(() => edit.AddFieldCommand.ExecuteAsync(null));
        // In template mode the Password row shows no Entry for a value.
        Assert.Empty(In<Entry>(Rows(host)[0]));
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.Contains("Новый шаблон: Введите название шаблона", host.Shown);
        edit.Name = "Сервер";
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        // Info lists the template's field labels, here just «Ключ».
        Assert.Equal(("Сервер", "Ключ"), (list.Custom.Single().Name, list.Custom.Single().Info));

        // Saving a built-in template under a new name overrides it. Its Info gains «Изменен», and
        // the vault returns the new name for id «login».
        edit = Edit(() => list.OpenCommand.ExecuteAsync(list.BuiltIn[0]));
        edit.Name = "Вход";
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.Equal(("Вход", "Изменен · Логин, Пароль, Сайт"), (list.BuiltIn[0].Name, list.BuiltIn[0].Info));
        Assert.Equal("Вход", vault.GetTemplate("login")!.Name);
        edit = Edit(() => list.OpenCommand.ExecuteAsync(list.BuiltIn[0]));
        // Reset, with its confirm, restores the built-in name and clears the modified flag.
        Edit(() => edit.MoreCommand.ExecuteAsync(null), "Вернуть стандартный вид", "Вернуть");
        Assert.Equal(("Логин и пароль", "Логин, Пароль, Сайт"), (list.BuiltIn[0].Name, list.BuiltIn[0].Info));
        Assert.False(vault.IsTemplateModified("login"));
        edit = Edit(() => list.OpenCommand.ExecuteAsync(list.BuiltIn[1]));
        // Nothing is queued, so the menu question is only recorded; for an unmodified built-in
        // template it offers these three choices.
        host.Run(() => edit.MoreCommand.ExecuteAsync(null));
        Assert.Equal("Шаблон [Новая запись по шаблону | Создать копию шаблона | Отмена]", host.Asked.Last());
        host.Run(() => edit.CancelCommand.ExecuteAsync(null));

        edit = Edit(() => list.OpenCommand.ExecuteAsync(list.Custom[0]));
        // A copy of a custom template gets «(мой)» added to its name.
        edit = Edit(() => edit.MoreCommand.ExecuteAsync(null), "Создать копию шаблона");
        Assert.Equal("Сервер (мой)", edit.Name);
        host.Run(() => edit.SaveCommand.ExecuteAsync(null));
        Assert.Equal(["Сервер", "Сервер (мой)"], list.Custom.Select(t => t.Name));
        edit = Edit(() => list.OpenCommand.ExecuteAsync(list.Custom[1]));
        // Starting an item from a template opens the editor in item mode, titled with the template
        // name, and its one field row now has an Entry.
        edit = Edit(() => edit.MoreCommand.ExecuteAsync(null), "Новая запись по шаблону");
        Assert.Equal((true, "Сервер (мой)", "Ключ"), (edit.IsItemMode, edit.PageTitle, edit.Fields.Single().Label));
        Assert.Single(In<Entry>(Rows(host)[0]));
        host.Run(() => edit.CancelCommand.ExecuteAsync(null));

        edit = Edit(() => list.OpenCommand.ExecuteAsync(list.Custom[1]));
        // Deleting with a confirm removes the copy and leaves only «Сервер».
        Edit(() => edit.MoreCommand.ExecuteAsync(null), "Удалить шаблон", "Удалить");
        Assert.Equal("Сервер", list.Custom.Single().Name);
        Assert.Single(vault.CustomTemplates);
    }

    static VaultField F(string label, FieldType type, string value) => new() { Label = label, Type = type, Value = value };

    /// <summary>An item named «Почта» with the fields, shown on its page.</summary>
    static HeadlessHost Viewing(out VaultService vault, out ItemViewModel view, params VaultField[] fields)
    {
        var host = App.Created();
        vault = host.Services.GetRequiredService<VaultService>();
        // The item is saved under the «login» template, then opened through the route «item?id=…».
        var item = new VaultItem { TemplateId = "login", Title = "Почта", Fields = [.. fields] };
        vault.SaveItem(item);
        host.Run(() => Shell.Current.GoToAsync("item?id=" + item.Id));
        view = App.Vm<ItemViewModel>(host);
        return host;
    }

    /// <summary>
    /// Reads the Windows clipboard text, blocking until the async read finishes.
    /// </summary>
    static string Clip() => Windows.ApplicationModel.DataTransfer.Clipboard.GetContent().GetTextAsync().GetAwaiter().GetResult();

    /// <summary>The 6-digit RFC 6238 code of the RFC's SHA1 key for the time step.</summary>
    static string Rfc6238(long step)
    {
        // HOTP needs a big-endian counter; BitConverter gives bytes in machine order, which is
        // little-endian on the usual platforms, so they are reversed.
        var counter = BitConverter.GetBytes(step);
        Array.Reverse(counter);
        var h = System.Security.Cryptography.HMACSHA1.HashData("12345678901234567890"u8.ToArray(), counter);
        // Dynamic truncation: the low four bits of the last hash byte pick an offset from 0 to 15.
        // Four bytes from there form a 31-bit number, and its last six decimal digits are the
        // code.
        var o = h[^1] & 15;
        return ((((h[o] & 0x7F) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }

    /// <summary>An item with a login and a password, opened from its page for editing.</summary>
    static HeadlessHost Editing(out VaultService vault, out EditViewModel edit)
    {
        // Row 0 is Логин «anna» and row 1 is Пароль «old-secret»; the tests index rows by these
        // positions.
        var host = Viewing(out vault, out var view, F("Логин", FieldType.Text, "anna"), F("Пароль", FieldType.Password, "old-secret"));
        host.Run(() => view.EditCommand.ExecuteAsync(null));
        edit = App.Vm<EditViewModel>(host);
        return host;
    }

    /// <summary>The rows EditPage's FieldTemplateSelector made for the fields, in order.</summary>
    static IList<View> Rows(HeadlessHost host) =>
        ((EditPage)host.Page!).FindByName<VerticalStackLayout>("FieldList").Children.Cast<View>().ToList();

    /// <summary>
    /// Searches the whole visual subtree, so controls nested inside a row are found too.
    /// </summary>
    static IEnumerable<T> In<T>(Element row) => row.GetVisualTreeDescendants().OfType<T>();

    /// <summary>
    /// Single fails unless the row holds exactly one Entry.
    /// </summary>
    static Entry Entry(HeadlessHost host, int row) => In<Entry>(Rows(host)[row]).Single();

    /// <summary>Presses the row's button bound to the command and waits for what it does.</summary>
    static void Tap(HeadlessHost host, View row, ICommand command)
    {
        // Hidden buttons are ignored, and Single fails unless exactly one visible button is bound
        // to the command.
        var button = In<Button>(row).Single(b => b.Command == command && b.IsVisible);
        // The command is run as an IAsyncRelayCommand so that host.Run can wait for its task.
        host.Run(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)button.Command).ExecuteAsync(null));
    }

    /// <summary>Writes the matrix as a grey PNG file (black where set) and returns its path.</summary>
    static string Png(ZXing.Common.BitMatrix m)
    {
        // Raw image data: each row is filter byte 0 (no filtering) followed by one byte per pixel,
        // 0 where the matrix is set and 255 where clear.
        var pixels = new MemoryStream();
        // leaveOpen keeps pixels readable after the ZLibStream is disposed, and that disposal
        // flushes the compressed data.
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            for (int y = 0; y < m.Height; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < m.Width; x++) z.WriteByte(m[x, y] ? (byte)0 : (byte)255);
            }
        var file = new MemoryStream();
        // The fixed signature every PNG file starts with.
        file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // Each chunk is the data length, big-endian, then the type and data, then a CRC-32 over
        // the type and data.
        void Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            file.Write(Big(data.Length));
            file.Write(body);
            uint crc = ~0u;
            foreach (var b in body)
            {
                crc ^= b;
                // Bitwise CRC-32 with the reflected polynomial 0xEDB88320. 0u - (crc & 1) is all
                // ones when the low bit is set and zero otherwise, so the polynomial is XORed in
                // only then.
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            // The CRC is inverted at the end and written big-endian like the length.
            file.Write(Big((int)~crc));
        }
        // IHDR holds width, height, bit depth 8 and colour type 0 (greyscale), followed by zeros
        // for compression, filter and no interlace.
        Chunk("IHDR", [.. Big(m.Width), .. Big(m.Height), 8, 0, 0, 0, 0]);
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        // Each call gets a fresh temp subdirectory, so every returned path is distinct.
        var path = Path.Combine(Directory.CreateTempSubdirectory("elbelio-qr-").FullName, "code.png");
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    /// <summary>
    /// Big-endian bytes of n: 160 gives 0, 0, 0, 160.
    /// </summary>
    static byte[] Big(int n) => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];
}
