/*
 * Lets the user pick a destination folder one tree level at a time. Excluded folders are hidden,
 * so their subtrees cannot be entered from here. PickAsync builds the view model, opens the
 * starting level, pushes the page and awaits a completion source. Choose completes that source
 * with the folder being shown; Close or Cancel completes it with null. Open refills the rows and
 * breadcrumbs, and GoUp and NewFolder move through the tree with it.
 */
namespace Elbelio.ViewModels;

using System.Collections.ObjectModel;
using Elbelio.Models;
using Elbelio.Services;
using Elbelio.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>Folder tree picker in separate page. `Current` holds the folder being shown.</summary>
public partial class FolderPickerViewModel : ObservableObject
{
    private readonly VaultService vault;
    private readonly HashSet<string> exclude;
    /// <summary>
    /// Completed at most once: TrySetResult makes later Choose or Cancel calls no-ops, so the first
    /// outcome wins.
    /// </summary>
    private readonly TaskCompletionSource<string?> result = new();

    public ObservableCollection<FolderRow> Folders { get; } = new();
    public ObservableCollection<Crumb> Crumbs { get; } = new();
    [ObservableProperty] private string current = "";
    [ObservableProperty] private bool isEmpty;
    public string Title { get; }
    public string ActionText { get; }

    public FolderPickerViewModel(VaultService vault, string title, string action, IEnumerable<string>? exclude)
    {
        this.vault = vault;
        this.exclude = exclude?.ToHashSet() ?? new();
        Title = title;
        ActionText = action;
    }
    
    /// <summary>Opens the picker with the `start` folder as an initially selected folder.</summary>
    public static async Task<string?> PickAsync(VaultService vault, string title, string action, string start, IEnumerable<string>? exclude = null)
    {
        var vm = new FolderPickerViewModel(vault, title, action, exclude);
        var path = vault.PathTo(start);
        // With path A/B/C and B excluded, i is 1 and the picker opens A. With A excluded it opens
        // the top level, and with none excluded it opens start.
        var i = path.FindIndex(f => vm.exclude.Contains(f.Id));      // start inside a folder being moved -> its parent
        vm.Open(i >= 0 ? (i == 0 ? "" : path[i - 1].Id) : start);

        await Shell.Current.Navigation.PushAsync(new FolderPickerPage(vm));
        return await vm.Result;  // `null` means cancelled
    }
    public Task<string?> Result => result.Task;
    /// <summary>Displays the subfolders of the given folder.</summary>
    public void Open(string folderId)
    {
        // An unknown or empty id falls back to the top level, written as the empty string.
        Current = vault.GetFolder(folderId) != null ? folderId : "";
        Folders.Clear();
        foreach (var f in vault.SubFolders(Current).Where(f => !exclude.Contains(f.Id)))
        {
            var color = FolderLook.Color(f);
            Folders.Add(new FolderRow { Id = f.Id, Name = f.Name, Icon = FolderLook.Icon(f), Color = color, Tint = Ui.Tint(color), Info = FolderLook.CountText(vault.CountItems(f.Id)) });
        }
        IsEmpty = Folders.Count == 0;
        Crumbs.Clear();
        foreach (var c in Crumb.Build(vault, Current)) Crumbs.Add(c);
    }

    public bool GoUp()
    {
        // The result reports whether a level was climbed; at the top nothing changes.
        if (Current == "") return false;                              // already on top ("Home")
        Open(vault.GetFolder(Current)?.ParentId ?? "");
        return true;
    }
    /// <summary>Cancel = "null".</summary>
    public void Cancel() => result.TrySetResult(null);


    [RelayCommand]
    private async Task Close() { Cancel(); await Shell.Current.Navigation.PopAsync(); }

    [RelayCommand]
    private async Task Choose() { result.TrySetResult(Current); await Shell.Current.Navigation.PopAsync(); }

    /// <summary>Creates a nested folder.</summary>
    [RelayCommand]
    private async Task NewFolder()
    {
        var name = await Ui.Prompt("Новая группа", vault.PathText(Current) is var p && p != "" ? $"Внутри «{p}»" : "На первом уровне", "", "");
        if (string.IsNullOrEmpty(name)) return;  // window closed without "OK" = cancel
        var folder = vault.EnsureFolder(Current, name);                  // an existing folder is opened instead
        // Lands inside the new or found folder, ready to be chosen.
        Open(folder.Id);
    }
}
