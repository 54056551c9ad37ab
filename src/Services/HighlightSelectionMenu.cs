/*
 * Adds a menu item that captures the output's selected text each time the menu opens and enables
 * only for non-blank text; clicking it opens a HighlightWindow owned by the output's window with
 * that text.
 */
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class HighlightSelectionMenu
{
    public static void AddTo(ContextMenu menu, RichTextBox output, AppStore store)
    {
        var selectedText = "";
        var item = new MenuItem { Header = "Add highlight string", IsEnabled = false };
        // Inserts at the third position, or at the end when the menu has fewer than two items.
        menu.Items.Insert(Math.Min(2, menu.Items.Count), item);
        menu.Opened += (_, _) =>
        {
            selectedText = output.Selection.Text;
            item.IsEnabled = !string.IsNullOrWhiteSpace(selectedText);
        };
        item.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(selectedText)) return;
            new HighlightWindow(store, selectedText) { Owner = Window.GetWindow(output) }.Show();
        };
    }
}
