/*
 * Builds a floating room panel and fills it with the current room's title and styled description
 * from the room tracker. ShowRoom creates the panel once under the key "room" in the
 * floating-control dictionary; later calls only show it. RefreshRoom rebuilds the whole document
 * on every call. It shows a placeholder while no room is known, otherwise a bold title paragraph
 * followed by the ANSI-parsed description, one paragraph per line. ApplyRoomAppearance copies the
 * theme's terminal font settings and then refreshes, so runs pick up the new size.
 */
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using Legend.Native.Services;

namespace Legend.Native;

public partial class SessionWindow
{
    internal RoomTracker Room => _room;
    private void ShowRoom_Click(object sender, RoutedEventArgs e) => ShowRoom();
    internal void ShowRoom()
    {
        InitializeFloatingControls();
        if (!_floating.ContainsKey("room"))
        {
            _roomOutput = new RichTextBox { IsReadOnly = true, IsInactiveSelectionHighlightEnabled = true,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(12) };
            // Resource references make the text colour follow theme changes instead of fixing a
            // brush now.
            _roomOutput.SetResourceReference(Control.ForegroundProperty, "TerminalText");
            _roomOutput.Document.SetResourceReference(Block.ForegroundProperty, "TerminalText");
            System.Windows.Automation.AutomationProperties.SetName(_roomOutput, "Current room description");
            var body = new System.Windows.Controls.Grid();
            body.Children.Add(_roomOutput);
            var border = new System.Windows.Controls.Border { Child = body };
            border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "TerminalSurface");
            AddControl("room", "Room", border, new Size(240, 140));
            // The context menu is built after AddControl because it reads the "room" entry that
            // AddControl registers.
            _roomOutput.ContextMenu = _floating["room"].BuildMenu(true);
            ApplyRoomAppearance();
            RefreshRoom();
        }
        ShowControl("room");
    }

    private void ApplyRoomAppearance()
    {
        if (_roomOutput is null) return;
        var settings = ThemeService.CurrentSettings;
        _roomOutput.FontFamily = ThemeService.ResolveTerminalFont(settings.TerminalFont);
        _roomOutput.FontSize = settings.FontSize;
        _roomOutput.FontWeight = ThemeService.ResolveFontWeight(settings.TerminalFontWeight);
        // Line height is font size times line spacing; for example, 14 × 1.2 gives 16.8.
        _roomOutput.Document.LineHeight = settings.FontSize * settings.LineSpacing;
        RefreshRoom();
    }

    private void RefreshRoom()
    {
        if (_roomOutput is null) return;
        _roomOutput.Document.Blocks.Clear();
        if (!_room.HasRoom)
        {
            _roomOutput.Document.Blocks.Add(new Paragraph(ThemeRun(new Run("Waiting for room details from the game. Games with Wizard room tags or GMCP room information can fill this window."), "Muted")) { Margin = new Thickness(0) });
            return;
        }
        // An empty title adds no paragraph, so the description starts at the top.
        if (_room.Title.Length > 0)
            _roomOutput.Document.Blocks.Add(new Paragraph(ThemeRun(new Run(_room.Title) { FontWeight = FontWeights.Bold, FontSize = _roomOutput.FontSize }, "Gold")) { Margin = new Thickness(0, 0, 0, 8) });
        Paragraph paragraph = new() { Margin = new Thickness(0) };
        _roomOutput.Document.Blocks.Add(paragraph);
        foreach (var span in new Services.AnsiParser().Parse(_room.StyledDescription))
        {
            // A span can hold several lines. Carriage returns are dropped, and every newline after
            // the first piece opens a new paragraph. For example, "a\nb" puts "a" in the current
            // paragraph and "b" in a new one, while "a\n" leaves an empty paragraph that the next
            // span continues.
            var lines = span.Text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    paragraph = new Paragraph { Margin = new Thickness(0) };
                    _roomOutput.Document.Blocks.Add(paragraph);
                }
                // An empty piece adds no run, but its paragraph break above has already happened.
                if (lines[i].Length == 0) continue;
                // Monster highlight gets MonsterText, and so does any highlight on a WinMoo wizard
                // profile. Familiar gets FamiliarText. Uncoloured plain text gets TerminalText,
                // and spans with an ANSI foreground get no role.
                var themeRole = span.Highlight == Services.WizardHighlight.Monster || (_profile.UsesWinMooWizard && span.Highlight != Services.WizardHighlight.None)
                    ? "MonsterText"
                    : span.Highlight == Services.WizardHighlight.Familiar ? "FamiliarText"
                    : span.Foreground is null ? "TerminalText" : null;
                paragraph.Inlines.Add(ThemeRun(new Run(lines[i]) {
                    Foreground = span.Foreground is { } f ? BrushFrom(f) : FindBrush("TerminalText"),
                    Background = span.Background is { } b ? BrushFrom(b) : null,
                    FontSize = _roomOutput.FontSize,
                    FontWeight = span.Highlight != Services.WizardHighlight.None ? FontWeights.Bold : span.Bold ? FontWeights.SemiBold : _roomOutput.FontWeight
                }, themeRole, span.Highlight != Services.WizardHighlight.None ? "SpecialTextWeight" : null));
            }
        }
        // Every paragraph, title included, goes through RenderLine. The ToArray copies mean the
        // loop works over fixed lists.
        foreach (var renderedParagraph in _roomOutput.Document.Blocks.OfType<Paragraph>().ToArray()) RenderLine(renderedParagraph, renderedParagraph.Inlines.OfType<Run>().ToArray());
        // The document was replaced, so the view returns to the top.
        _roomOutput.ScrollToHome();
    }
}
