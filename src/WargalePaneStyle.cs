/*
 * Small helpers that give the panes a shared look: wrapped text coloured through a dynamic
 * resource key, a vertical-only scroll container, and capitalised titles.
 */
using System.Windows;
using System.Windows.Controls;
namespace Legend.Native;

static class WargalePaneStyle {
  internal static TextBlock Text(string value="",string color="Text",double size=13){
    var text=new TextBlock{Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap};
    text.SetResourceReference(TextBlock.ForegroundProperty,color);
    return text;
  }
  internal static ScrollViewer Scroll(UIElement content)=>new(){Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  /// <summary>
  /// Only the first character is upper-cased, so "iron ore" becomes "Iron ore". Null and empty
  /// strings come back unchanged.
  /// </summary>
  internal static string Title(string value)=>string.IsNullOrEmpty(value)?value:char.ToUpperInvariant(value[0])+value[1..];
}
