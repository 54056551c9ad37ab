/*
 * Shows the tracker's messages as a read-only rich-text log, filtered by a channel picker. Refresh
 * is called from outside. It rebuilds the whole document only when the message count or the
 * identity of the last message has changed, or after a channel change resets the cached count. The
 * scroll position is kept, except that a view already near the bottom follows new messages to the
 * end.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Services;
namespace Legend.Native;

sealed class WargaleConversationPane: UserControl {
  readonly WargaleTracker _state; readonly ComboBox _channel; readonly RichTextBox _output;
  /// <summary>
  /// _count starts at -1 so the first Refresh can never match a real count and always builds the
  /// document.
  /// </summary>
  WargaleMessage? _last; int _count=-1;
  internal WargaleConversationPane(WargaleTracker state){
    _channel=new ComboBox{Width=120};
    _output=new RichTextBox{IsReadOnly=true,BorderThickness=new Thickness(0),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(10)};
    _state=state;
    var root=new DockPanel();
    var bar=new WrapPanel{Margin=new Thickness(4)};
    foreach(var item in new[]{"All","Say","Whisper","Emote"})_channel.Items.Add(item);
    _channel.SelectedIndex=0;
    // Resetting _count defeats the change check, so the new filter is applied even when no new
    // message has arrived.
    _channel.SelectionChanged+=delegate{_count=-1;Refresh();};
    bar.Children.Add(_channel);
    var clear=new Button{Content="Clear this view",Padding=new Thickness(8,3,8,3)};
    clear.Click+=delegate{state.ClearMessages();};
    bar.Children.Add(clear);
    var help=new TextBlock{Text="Nearby speech and private whispers. Use SAY or WHISPER in the command bar.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8),FontSize=11};
    help.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
    _output.SetResourceReference(BackgroundProperty,"TerminalSurface"); _output.SetResourceReference(ForegroundProperty,"TerminalText");
    DockPanel.SetDock(bar,Dock.Top); root.Children.Add(bar); DockPanel.SetDock(help,Dock.Bottom); root.Children.Add(help); root.Children.Add(_output);
    Content=root;
  }
  internal void Refresh(){
    var last=_state.Messages.LastOrDefault();
    // Checking both the count and the reference of the last message catches an unchanged count
    // whose last entry was replaced.
    if(_count==_state.Messages.Count&&ReferenceEquals(_last,last))return;
    _count=_state.Messages.Count;_last=last;
    // The view counts as at the bottom within 8 units, e.g. offset 192 plus viewport 100 against
    // extent 300 gives 292 >= 292.
    var atEnd=_output.VerticalOffset+_output.ViewportHeight>=_output.ExtentHeight-8;
    var previous=_output.VerticalOffset;
    _output.Document.Blocks.Clear();
    // Item labels are lowercased, so "Whisper" matches messages whose Channel is "whisper". With
    // no selection the filter falls back to "all".
    var choice=_channel.SelectedItem?.ToString()?.ToLowerInvariant()??"all";
    foreach(var message in _state.Messages.Where(m=>choice=="all"||m.Channel==choice))_output.Document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(message.Text)){Margin=new Thickness(0,0,0,5)});
    if(atEnd)_output.ScrollToEnd(); else _output.ScrollToVerticalOffset(previous);
  }
}
