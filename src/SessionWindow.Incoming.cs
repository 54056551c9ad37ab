/*
 * Splits incoming game text into ANSI spans and sends each span to the main output, the
 * communicator pane or the Wargale chat pane. All writes sit between BeginOutputAppend and
 * EndOutputAppend, and the end call is in a finally block, so the captured pin and scroll state is
 * passed back even if appending throws. ResetPbrStream uses the same bracket to flush spans the
 * two routers still hold into the main output.
 */
using System.Text.Json;
using Legend.Native.Models;

namespace Legend.Native;

public partial class SessionWindow
{
    private void AppendIncoming(string text)
    {
        BeginOutputAppend(out bool pinned, out double scrollPosition);
        var plain = new System.Text.StringBuilder();
        var gameSpans = new System.Collections.Generic.List<Services.AnsiSpan>();
        var pbrSpans = new System.Collections.Generic.List<Services.AnsiSpan>();
        var chatSpans = new System.Collections.Generic.List<Services.AnsiSpan>();
        // chatOpen is read once per chunk, so showing or hiding the chat pane while this chunk is
        // processed does not change where its spans go.
        bool chatOpen = WargaleMode && _floating.TryGetValue("wargale-chat", out var chatPanel) && chatPanel.Visibility == Visibility.Visible;
        try
        {
            foreach (var span in _ansi.Parse(text))
            {
                FeedHighlightSounds(span.Text);
                // Each span passes through the PBR router first. Spans it leaves in the game
                // stream go on to the Wargale chat router, which sorts them into the game or chat
                // list. Nothing is drawn until every span has been sorted.
                _pbrRouter.Feed(span, _maravillaDetected && !WargaleMode, _store.Settings.PbrCommunicatorOnly, routed => _wargaleChatRouter.Feed(routed, chatOpen, !_store.Settings.WargaleChatInGame, game => gameSpans.Add(game), message => chatSpans.Add(message)), routed => pbrSpans.Add(routed));
            }

            // Only game spans add to the plain text handed to EndOutputAppend; communicator and
            // chat text is left out of it.
            foreach (var span in gameSpans)
            {
                plain.Append(span.Text);
                AppendSpan(span);
            }
            foreach (var span in pbrSpans)
                EnsureCommunicator().Append(span);
            foreach (var span in chatSpans)
                _wargaleChat!.Append(span);
        }
        finally
        {
            EndOutputAppend(plain.ToString(), pinned, scrollPosition);
        }
    }

    private void ResetPbrStream()
    {
        BeginOutputAppend(out bool pinned, out double scrollPosition);
        try
        {
            // Held spans from both routers go to the main output. An empty plain string is passed
            // because nothing was gathered here.
            _wargaleChatRouter.Flush(span => AppendSpan(span));
            _pbrRouter.Flush(span => AppendSpan(span));
        }
        finally { EndOutputAppend(string.Empty, pinned, scrollPosition); }
    }
}
