using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

public partial class AliasWindow : Window
{
    private readonly AppStore _store;
    public AliasWindow(AppStore store)
    {
        InitializeComponent();
        _store=store;
        Rules.SelectionChanged += (_,_)=>LoadSelected();
        Refresh();
    }
    private void Refresh()
    {
        Rules.ItemsSource=null;
        Rules.ItemsSource=_store.Aliases.OrderBy(a=>a.Alias).ToList();
        AliasCountText.Text=$"{_store.Aliases.Count} {(_store.Aliases.Count==1?"ALIAS":"ALIASES")}";
        EmptyAliasesPanel.Visibility=_store.Aliases.Count==0?Visibility.Visible:Visibility.Collapsed;
    }
    private void LoadSelected()
    {
        if(Rules.SelectedItem is not AliasRule a)return;
        AliasEditorHeading.Text="EDIT ALIAS";
        AddAliasButton.Content="Save alias";
        AliasBox.Text=a.Alias;
        ExpansionBox.Text=a.Expansion;
    }
    private void ClearEditor()
    {
        // This fires SelectionChanged, but LoadSelected returns early when nothing is selected.
        Rules.SelectedItem=null;
        AliasEditorHeading.Text="NEW ALIAS";
        AddAliasButton.Content="Add alias";
        AliasBox.Clear();
        ExpansionBox.Clear();
    }
    private void Add_Click(object? s,RoutedEventArgs e)
    {
        var alias=AliasBox.Text?.Trim()??"";
        var exp=ExpansionBox.Text?.Trim()??"";
        // An alias must be a single token with no inner whitespace; invalid input is silently
        // ignored.
        if(alias.Length==0||exp.Length==0||alias.Any(char.IsWhiteSpace))return;
        var editing=Rules.SelectedItem as AliasRule;
        // Any other rule with the same alias, ignoring case, is dropped first, so adding a
        // duplicate replaces the old rule and saving an edit can't leave two matching aliases.
        _store.Aliases.RemoveAll(a=>a.Id!=editing?.Id&&a.Alias.Equals(alias,StringComparison.OrdinalIgnoreCase));
        if(editing is null)_store.Aliases.Add(new(){Alias=alias,Expansion=exp});
        else{editing.Alias=alias;editing.Expansion=exp;}
        _store.Save();Refresh();ClearEditor();
    }
    private void Remove_Click(object? s,RoutedEventArgs e)
    {
        if(Rules.SelectedItem is AliasRule a)
        {_store.Aliases.RemoveAll(x=>x.Id==a.Id);_store.Save();Refresh();ClearEditor();}
    }
}
