/*
 * Lists accessible storage buildings through a data template built in code, showing each one as
 * its name, its capacity text and a meter bound to Percent on a 0–100 scale. Refresh compares a
 * signature made from the surroundings flag and each building's id, name, used, capacity and
 * capacity text against the previous one. Only when the signature changes does it update the
 * message line and rebind the list. The message line above the list collapses when it is empty.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Legend.Native.Services;
namespace Legend.Native;

sealed class WargaleStoragePane: UserControl {
  readonly ListBox _list; readonly TextBlock _empty; string _signature="";
  internal WargaleStoragePane(){
    _list=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent,Margin=new Thickness(6,2,6,4)};
    _empty=WargalePaneStyle.Text();
    var root=new DockPanel();_empty.Margin=new Thickness(5,7,5,7);
    DockPanel.SetDock(_empty,Dock.Top);root.Children.Add(_empty);root.Children.Add(_list);Content=root;
    _list.SetResourceReference(ForegroundProperty,"Text");
    _list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);
    // Virtualization with recycling reuses item containers while scrolling instead of creating one
    // per building.
    _list.SetValue(VirtualizingPanel.IsVirtualizingProperty,true);
    _list.SetValue(VirtualizingPanel.VirtualizationModeProperty,VirtualizationMode.Recycling);
    var containerStyle=new Style(typeof(ListBoxItem));
    // Stretching the item content lets the template, and with it the progress meter, fill the full
    // row width.
    containerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));
    _list.ItemContainerStyle=containerStyle;
    var panelTemplate=new FrameworkElementFactory(typeof(StackPanel));
    panelTemplate.SetValue(FrameworkElement.MarginProperty,new Thickness(1,4,1,6));
    var name=new FrameworkElementFactory(typeof(TextBlock));
    name.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Name"));
    name.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);
    name.SetResourceReference(TextBlock.ForegroundProperty,"Text");
    panelTemplate.AppendChild(name);
    var size=new FrameworkElementFactory(typeof(TextBlock));
    size.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("CapacityText"));
    size.SetValue(TextBlock.FontSizeProperty,11.0);
    size.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
    size.SetValue(FrameworkElement.MarginProperty,new Thickness(0,2,0,4));
    panelTemplate.AppendChild(size);
    var meter=new FrameworkElementFactory(typeof(ProgressBar));
    meter.SetValue(RangeBase.MinimumProperty,0.0);
    meter.SetValue(RangeBase.MaximumProperty,100.0);
    meter.SetValue(FrameworkElement.HeightProperty,7.0);
    // ProgressBar coerces the bound Percent into the 0–100 range set above, so out-of-range values
    // show as empty or full.
    meter.SetBinding(RangeBase.ValueProperty,new System.Windows.Data.Binding("Percent") { Mode=System.Windows.Data.BindingMode.OneWay });
    // Screen readers announce the meter using the same capacity text that is shown above it.
    meter.SetBinding(AutomationProperties.NameProperty,new System.Windows.Data.Binding("CapacityText"));
    meter.SetResourceReference(Control.ForegroundProperty,"Gold");
    meter.SetResourceReference(Control.BackgroundProperty,"Line");
    panelTemplate.AppendChild(meter);
    _list.ItemTemplate=new DataTemplate{VisualTree=panelTemplate};
    AutomationProperties.SetName(this,"Accessible storage buildings and capacity used");
  }
  internal void Refresh(WargaleTracker state){
    // Used and Capacity are part of the key alongside CapacityText, so a change in either number
    // triggers a rebind even when the displayed text stays the same.
    var signature=$"{state.HasSurroundings}|{string.Join("|",state.Storage.Select(r=>$"{r.Id}:{r.Name}:{r.Used}:{r.Capacity}:{r.CapacityText}"))}";
    if(signature==_signature)return;
    _signature=signature;
    // Three cases: outside Wargale, inside with no buildings, and buildings present, where the
    // message is blank.
    _empty.Text=!state.HasSurroundings?"Enter Wargale to see nearby storage.":state.Storage.Count==0?"No accessible storage buildings nearby.":"";
    _empty.Visibility=_empty.Text==""?Visibility.Collapsed:Visibility.Visible;
    // The list is bound directly to the tracker's Storage collection reference.
    _list.ItemsSource=state.Storage;
  }
}
