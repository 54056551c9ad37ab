/*
 * Renders the resources of the tracker's current room as a two-column grid of names and unit
 * counts. Refresh builds a signature from the surroundings flag and every name:quantity pair, and
 * rebuilds the grid only when that signature differs from the previous one. A heading row comes
 * first, followed by rows for the resources and a placeholder line when there is nothing to list.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Legend.Native.Services;
namespace Legend.Native;

sealed class WargaleResourcesPane: UserControl {
  /// <summary>
  /// The built signature always contains "|", so it never equals the empty start value and the
  /// first Refresh always builds.
  /// </summary>
  readonly Grid _table; string _signature="";
  internal WargaleResourcesPane(){
    _table=new Grid{Margin=new Thickness(6,3,6,4),HorizontalAlignment=HorizontalAlignment.Stretch};
    var scroll=WargalePaneStyle.Scroll(_table); scroll.HorizontalContentAlignment=HorizontalAlignment.Stretch; Content=scroll;
    AutomationProperties.SetName(this,"Resources in your current room");
  }
  internal void Refresh(WargaleTracker state){
    var signature=$"{state.HasSurroundings}|{string.Join("|",state.Resources.Select(r=>$"{r.Name}:{r.Quantity}"))}";
    // Columns are cleared as well as rows because the next line re-adds both column definitions on
    // every rebuild.
    if(signature==_signature)return; _signature=signature; _table.Children.Clear(); _table.RowDefinitions.Clear(); _table.ColumnDefinitions.Clear();
    _table.ColumnDefinitions.Add(new ColumnDefinition()); _table.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
    AddRow("Resource","Units",true);
    if(!state.HasSurroundings){AddRow("Enter Wargale to see local supplies.","");return;}
    // Quantities use the current culture's group separators, e.g. 12345 shows as 12,345 under
    // en-US.
    foreach(var r in state.Resources)AddRow(WargalePaneStyle.Title(r.Name),r.Quantity.ToString("N0",System.Globalization.CultureInfo.CurrentCulture));
    if(state.Resources.Count==0)AddRow("No discovered deposits here.","");
  }
  void AddRow(string name,string amount,bool heading=false){
    var row=_table.RowDefinitions.Count; _table.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
    // Rows without an amount carry messages, so they wrap and span both columns. Named rows stay
    // on one line, trim with an ellipsis, and show the full name in the tooltip.
    var left=WargalePaneStyle.Text(name,heading?"Gold":"Text",12); left.Margin=new Thickness(0,2,6,2); left.TextWrapping=amount==""?TextWrapping.Wrap:TextWrapping.NoWrap; left.TextTrimming=TextTrimming.CharacterEllipsis; left.ToolTip=name; AutomationProperties.SetName(left,name);
    var right=WargalePaneStyle.Text(amount,heading?"Muted":"Text",12); right.Margin=new Thickness(0,2,0,2); right.HorizontalAlignment=HorizontalAlignment.Right; right.TextWrapping=TextWrapping.NoWrap;
    if(amount=="")Grid.SetColumnSpan(left,2);
    if(heading){left.FontWeight=FontWeights.SemiBold;right.FontWeight=FontWeights.SemiBold;}
    Grid.SetRow(left,row);Grid.SetRow(right,row);Grid.SetColumn(right,1);_table.Children.Add(left);_table.Children.Add(right);
  }
}
