/*
 * Fills the templates screen with two groups: Custom from the vault's custom templates, and
 * BuiltIn from built-in vault templates, each flagged if modified. The commands navigate back, to
 * a new-template editor, or to the editor for a chosen template by its id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elbelio.Models;
using Elbelio.Services;

namespace Elbelio.ViewModels;

public partial class TemplatesViewModel : ObservableObject
{
    private readonly VaultService vault;
    public ObservableCollection<TemplateTile> Custom { get; } = [];
    public ObservableCollection<TemplateTile> BuiltIn { get; } = [];
    [ObservableProperty] private bool hasCustom;

    public TemplatesViewModel(VaultService vault) { this.vault = vault; }

    public void Load()
    {
        // Clearing first keeps repeated Load calls from duplicating tiles.
        Custom.Clear(); BuiltIn.Clear();
        foreach (var t in vault.CustomTemplates) Custom.Add(TemplateTile.From(t, false));
        foreach (var t in vault.Templates.Where(t => t.BuiltIn)) BuiltIn.Add(TemplateTile.From(t, vault.IsTemplateModified(t.Id)));
        // HasCustom is set only here and does not follow later changes to Custom.
        HasCustom = Custom.Count > 0;
    }

    [RelayCommand] private Task Back() => Ui.Back();
    [RelayCommand] private Task Add() => Ui.GoTo("edit?newtemplate=1");
    [RelayCommand] private Task Open(TemplateTile t) => Ui.GoTo("edit?tid=" + t.Id);
}
