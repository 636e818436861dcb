/*
 * Drives the password audit screen: it runs PasswordAudit on a background thread over a copy of
 * the vault's items and spreads the result over four tabs of rows. Load and the age picker start
 * BuildAsync, which loops until the built state matches the vault's change counter and the chosen
 * age in months, then refreshes tab counts, the summary and the visible rows. Opening a record
 * remembers its row so that a later rebuild can scroll back to it. Replacing a reused password
 * goes either through a prompt or through the generator page, whose result comes back via
 * ApplyQueryAttributes and the pending group.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class AuditViewModel : ObservableObject, IQueryAttributable
{
    VaultService vault;

    /// <summary>
    /// Tab constants double as indexes into Tabs and Hints, so all three must keep the same order.
    /// </summary>
    const int TabWeak = 0, TabReused = 1, TabOld = 2, TabSkipped = 3;

    AuditResult? result;
    /// <summary>
    /// Starting at -1 makes the first Load see a difference from any vault counter and build.
    /// </summary>
    int builtChanges = -1;
    int builtMonths;
    /// <summary>
    /// Guards against overlapping builds; a second call while one runs returns at once, and the
    /// running loop picks up the newer state instead.
    /// </summary>
    bool building;
    /// <summary>
    /// Group waiting for a password from the generator page; set in Replace, consumed in
    /// ApplyQueryAttributes.
    /// </summary>
    AuditGroup? pendingGroup;
    /// <summary>
    /// Holds the Value of each expanded reused group, so expansion survives rebuilds.
    /// </summary>
    readonly HashSet<string> expanded = new();

    static readonly int[] AgeMonths = { 6, 12, 24 };
    /// <summary>
    /// Indexed by tab; the empty entry for the old tab makes HasHint false there.
    /// </summary>
    static readonly string[] Hints =
    {
        "Короткие, простые или популярные пароли - их легко подобрать.",
        "Один пароль в разных записях: утечка на одном сайте открывает " +
        "доступ к остальным. Пароль можно заменить сразу во всей группе.",
        "",
        "Эти записи не проверяются. Вернуть запись в проверку можно в ее " +
        "меню «⋮».",
    };

    [ObservableProperty] int ageIndex = -1;

    partial void OnAgeIndexChanged(int value)
    {
        // Returning when the setting already matches stops Load's initial assignment from starting
        // a redundant build.
        if (value < 0 || AppSettings.AuditMonths == AgeMonths[value]) return;
        AppSettings.AuditMonths = AgeMonths[value];
        _ = BuildAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOldTab), nameof(Hint), nameof(HasHint))]
    int selectedTab = -1;

    public bool IsOldTab => SelectedTab == TabOld;
    public string Hint => SelectedTab < 0 ? "" : Hints[SelectedTab];
    public bool HasHint => Hint != "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    bool isBusy;

    public string EmptyText =>
        IsBusy && result == null ? "Проверяю пароли…" : "Не найдено";

    [ObservableProperty] string summary = "";

    public ObservableCollection<AuditRow> Rows { get; } = new();
    public AuditTab[] Tabs { get; }

    public List<string> AgeOptions { get; } = new()
    {
        "6 месяцев", "1 год", "2 года",
    };

    public AuditViewModel(VaultService vault)
    {
        this.vault = vault;
        Tabs = new[]
        {
            new AuditTab { Index = TabWeak,
                Label = "слабые", Color = Color.FromArgb("#E5484D") },
            new AuditTab { Index = TabReused,
                Label = "повторяются", Color = Color.FromArgb("#F59E0B") },
            new AuditTab { Index = TabOld,
                Label = "давно не менялись",
                Color = Color.FromArgb("#3F37C9") },
            new AuditTab { Index = TabSkipped,
                Label = "исключены", Color = Color.FromArgb("#6B6F82") },
        };
    }

    /// <summary>
    /// The first call maps the saved month setting to a picker index, falling back to index 1 when
    /// it is not in AgeMonths: a saved 18 gives index 1, which writes 12 back and builds.
    /// </summary>
    public void Load()
    {
        if (AgeIndex < 0)
        {
            int i = Array.IndexOf(AgeMonths, AppSettings.AuditMonths);
            AgeIndex = i < 0 ? 1 : i;
        }

        // Builds only when the vault or the age setting moved since the last build.
        if (vault.Changes != builtChanges ||
            AppSettings.AuditMonths != builtMonths)
            _ = BuildAsync();
    }

    async Task BuildAsync()
    {
        if (building) return;
        building = true;
        IsBusy = true;
        try
        {
            // Loops because the vault or setting can change while the audit awaits; each pass
            // records the state it audits before running.
            while (vault.Changes != builtChanges ||
                AppSettings.AuditMonths != builtMonths)
            {
                builtChanges = vault.Changes;
                builtMonths = AppSettings.AuditMonths;

                // The audit runs off the UI thread on this list copy and a local month value, so
                // later vault edits cannot change its input mid-run.
                var snapshot = vault.Items.ToList();
                int months = builtMonths;
                result = await Task.Run(() =>
                    PasswordAudit.Run(snapshot, months));
            }

            Tabs[TabWeak].Count = result.Weak.Count;
            // The reused tab counts records across all groups, not the number of groups.
            Tabs[TabReused].Count = result.Reused.Sum(g => g.Items.Count);
            Tabs[TabOld].Count = result.Old.Count;
            Tabs[TabSkipped].Count = result.Skipped.Count;

            int problems = result.Weak.Count + result.Reused.Count +
                           result.Old.Count;
            Summary = result.Checked == 0 ? "В записях нет паролей для проверки"
                : problems == 0
                    ? "Проверено паролей: " + result.Checked + ". Замечаний нет"
                    : "Проверено паролей: " + result.Checked;

            // Первой открывается первая вкладка с замечаниями
            int first = SelectedTab >= 0 ? SelectedTab
                : Array.FindIndex(Tabs,
                    t => t.Count > 0 && t.Index != TabSkipped);
            // An already chosen tab is kept; otherwise the first non-skipped tab with entries
            // opens, e.g. weak 0 and reused 3 gives the reused tab, and weak is used when none has
            // entries.
            ShowTab(first < 0 ? TabWeak : first);
            // Runs after the rows are rebuilt, so the scroll target exists in Rows.
            RestorePosition();
        }
        finally
        {
            building = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    void SelectTab(AuditTab tab) => ShowTab(tab.Index);

    /// <summary>
    /// Rebuilds Rows from the current result and marks exactly one tab selected; with no result yet
    /// the list stays empty.
    /// </summary>
    void ShowTab(int index)
    {
        SelectedTab = index;
        foreach (var t in Tabs) t.IsSelected = t.Index == index;
        Rows.Clear();
        if (result == null) return;

        switch (index)
        {
            case TabWeak:
                foreach (var h in result.Weak)
                    Rows.Add(Row(h.Item, h.Detail));
                break;

            case TabReused:
                // Drops remembered expansions for groups that vanished from the result, keeping
                // the set bounded.
                expanded.IntersectWith(
                    result.Reused.Select(g => g.Value));
                foreach (var g in result.Reused)
                {
                    // Each group becomes one header row with its records as children, built with
                    // inGroup so Open can find the parent.
                    Rows.Add(new AuditRow
                    {
                        IsGroup = true,
                        Title = "Один пароль в " + g.Items.Count + " " +
                                MainViewModel.Plural(g.Items.Count,
                                    "записи", "записях", "записях"),
                        Group = g,
                        Children = g.Items.Select(i => Row(i, "", true))
                            .ToList(),
                        IsExpanded = expanded.Contains(g.Value),
                    });
                }
                break;

            case TabOld:
                foreach (var h in result.Old)
                    Rows.Add(Row(h.Item, h.Detail));
                break;

            case TabSkipped:
                // Skipped records are sorted by title here using NameOrder; the other tabs keep
                // the result's order.
                foreach (var i in result.Skipped
                    .OrderBy(i => i.Title, NameOrder.Instance))
                    Rows.Add(Row(i, ""));
                break;
        }
    }

    /// <summary>
    /// Colour falls back from the record to its template to a fixed default; the icon likewise
    /// falls back from record to template to the key icon.
    /// </summary>
    AuditRow Row(VaultItem i, string detail, bool inGroup = false)
    {
        var tpl = vault.GetTemplate(i.TemplateId);
        var color = Ui.ParseColor(i.Color, tpl?.Color ?? "#4F46E5");
        return new AuditRow
        {
            Id = i.Id,
            Title = i.Title == "" ? "Без названия" : i.Title,
            Detail = detail,
            Icon = i.Icon == "" ? tpl?.Icon ?? Icons.Key : i.Icon,
            Color = color,
            Tint = Ui.Tint(color),
            InGroup = inGroup,
        };
    }

    [RelayCommand]
    Task Back() => Ui.Back();

    /// <summary>Просит страницу проскроллить к строке - так возврат из
    /// записи приходится на те же строки, а не на начало списка.</summary>
    public event Action<AuditRow>? ScrollRequested;

    string lastOpenedId = "";
    int lastOpenedIndex = -1;

    [RelayCommand]
    Task Open(AuditRow r)
    {
        // Group rows do not navigate; they are expanded through ToggleGroup instead.
        if (r.IsGroup) return Task.CompletedTask;
        lastOpenedId = r.Id;
        // Для записи из группы запоминается строка самой группы
        var top = r.InGroup
            ? Rows.FirstOrDefault(x => x.Children.Contains(r)) ?? r : r;
        // Index of the top-level row, used when the record itself is gone after a rebuild.
        lastOpenedIndex = Rows.IndexOf(top);
        return Ui.GoTo("item?id=" + r.Id);
    }

    /// <summary>Возвращает прокрутку к последней открытой записи, а если
    /// ее уже нет в списке - к строке на ее прежнем месте.</summary>
    void RestorePosition()
    {
        if (lastOpenedId == "" || Rows.Count == 0) return;
        var row = Rows.FirstOrDefault(x => x.Id == lastOpenedId ||
            x.Children.Any(c => c.Id == lastOpenedId));
        // If the record is gone, the row now at its old index is used, clamped to the list end:
        // old index 5 with 3 rows scrolls to Rows[2].
        row ??= lastOpenedIndex >= 0
            ? Rows[Math.Min(lastOpenedIndex, Rows.Count - 1)] : null;
        if (row != null) ScrollRequested?.Invoke(row);
    }

    [RelayCommand]
    void ToggleGroup(AuditRow r)
    {
        var g = r.Group;
        if (g == null) return;
        // The expanded set is updated alongside the row so ShowTab restores the state after a
        // rebuild.
        r.IsExpanded = !r.IsExpanded;
        if (r.IsExpanded) expanded.Add(g.Value);
        else expanded.Remove(g.Value);
    }

    [RelayCommand]
    void RevealGroup(AuditRow r) => r.IsRevealed = !r.IsRevealed;

    [RelayCommand]
    async Task Replace(AuditRow r)
    {
        var g = r.Group;
        if (g == null) return;

        string how = await Ui.Sheet(
            "Новый пароль для " + g.Items.Count + " " +
            MainViewModel.Plural(g.Items.Count,
                "записи", "записей", "записей"),
            new[] { "Сгенерировать…", "Ввести вручную" });

        if (how == "Сгенерировать…")
        {
            // Remembered before navigating, because the generated password returns later through
            // ApplyQueryAttributes.
            pendingGroup = g;
            await Ui.GoTo("generator?pick=1");
        }
        else if (how == "Ввести вручную")
        {
            string? pwd = await Ui.Prompt("Новый пароль",
                "Заменит текущий пароль в " + g.Items.Count + " " +
                MainViewModel.Plural(g.Items.Count,
                    "записи", "записях", "записях"), "", "");
            // A cancelled or empty prompt changes nothing.
            if (!string.IsNullOrEmpty(pwd)) await ApplyReplace(g, pwd);
        }
    }

    // BeginInvokeOnMainThread обязателен: Confirm и Toast показывают диалоги,
    // а ApplyQueryAttributes вызывается навигацией - MAUI не даст открыть
    // диалог, пока стек навигации еще разворачивается, и диалог просто не
    // появится
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("generated", out var v) &&
            v is string pwd && pendingGroup != null)
        {
            // Cleared before the replace is queued, so a repeated delivery of the query cannot
            // apply the password twice.
            var g = pendingGroup;
            pendingGroup = null;
            MainThread.BeginInvokeOnMainThread(
                async () => await ApplyReplace(g, pwd));
        }
        // Clearing the query stops the same "generated" value from being applied again when the
        // page is next navigated to; single-use parameters are read-only and never come again.
        if (!query.IsReadOnly) query.Clear();
    }

    async Task ApplyReplace(AuditGroup g, string pwd)
    {
        // Choosing the group's current password does nothing.
        if (pwd == g.Value) return;
        // Passwords that are common or estimated at level 2 or lower need an extra confirmation.
        if (CommonPasswords.Contains(pwd) ||
            PasswordTools.Estimate(pwd).Level <= 2)
        {
            if (!await Ui.Confirm("Слабый пароль",
                "Новый пароль слабый или популярный. Все равно использовать?",
                "Использовать", "Отмена"))
                return;
        }

        int n = g.Items.Count;
        if (!await Ui.Confirm("Заменить пароль?",
            "Пароль будет заменен в " + n + " " +
            MainViewModel.Plural(n, "записи", "записях", "записях") +
            ". Прежний сохранится в истории каждой записи.\n\n" +
            "Elbelio меняет пароль только в записях - на самих сайтах и в " +
            "программах его нужно сменить отдельно.",
            "Заменить", "Отмена"))
            return;

        // The toast reports the count the vault returns, which can differ from the number of
        // records in the group.
        int done = vault.ReplacePassword(
            g.Items.Select(i => i.Id).ToList(), g.Value, pwd);
        PlatformHelper.Toast("Пароль заменен в " + done + " " +
            MainViewModel.Plural(done, "записи", "записях", "записях"));

        // Rebuilds so the group disappears or shrinks when the vault's change counter moved.
        await BuildAsync();
    }

    [RelayCommand]
    async Task GroupMenu(AuditRow r)
    {
        var g = r.Group;
        if (g == null) return;

        // У группы один пароль и одно решение "исключить его из проверки":
        // у каждой записи этой группы разбор показывает общий пароль, одну
        // и ту же силу и то же число повторов - проверять их по отдельности
        // незачем, а исключить по отдельности - значит снова находить
        // весь список причин, почему запись в нем появилась.
        if (await Ui.Sheet(r.Title, new[] { "Исключить все из проверки" }) !=
            "Исключить все из проверки") return;

        if (!await Ui.Confirm("Исключить из проверки?",
            "Записи группы (" + g.Items.Count + ") перестанут проверяться. " +
            "Вернуть запись в проверку можно в ее меню «⋮».",
            "Исключить", "Отмена")) return;

        // Marks every record of the group at once and rebuilds, moving them to the skipped tab.
        vault.SetSkipCheck(g.Items.Select(i => i.Id).ToList(), true);
        await BuildAsync();
    }
}
