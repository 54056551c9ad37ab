/*
 * Runs self-checks of the highlight sound feature and reports the first unmet expectation through
 * VerificationFailure.At(). Run first checks how an older saved rule deserializes. It then drives
 * HighlightSoundTrigger through split bursts, line breaks and a very long line, and checks
 * HighlightSounds.Resolve on rejected references and on every bundled preset. Next it copies the
 * MP3 preset to a uniquely named temp file that acts as a user-picked sound. Finally it runs
 * CheckEditor against the editor window and plays sounds through HighlightSoundPlayer, deleting
 * the temp copy in finally however the checks end.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Legend.Native;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class HighlightSoundChecks
{
    internal static async Task<bool> Run()
    {
        // A saved rule without a SoundFile property must come back with an empty sound, so older
        // rules stay silent.
        if (JsonSerializer.Deserialize<HighlightRule>("{\"Text\":\"old rule\"}")!.SoundFile != "") return VerificationFailure.At();
        // first and muted share their text, but muted has no sound, so the trigger ignores it and
        // it must never add to played.
        var first = new HighlightRule { Text = "red dragon", SoundFile = HighlightSounds.Presets[0].File };
        var second = new HighlightRule { Text = "[literal]+", CaseSensitive = true, SoundFile = HighlightSounds.Presets[1].File, HighlightWholeLine = true };
        var muted = new HighlightRule { Text = "red dragon" };
        var played = new List<Guid>();
        var trigger = new HighlightSoundTrigger(rule => played.Add(rule.Id));
        // Carry is 9 here because both rule texts are 10 characters long, so "A RED " is kept
        // whole as the tail and joins the next burst.
        trigger.Feed("A RED ", [first, second, muted]);
        if (played.Count != 0) return VerificationFailure.At();
        // The joined line fires first once, case-insensitively, despite two hits; second is
        // case-sensitive, so "[LITERAL]+" must not fire it.
        trigger.Feed("DRAGON, red dragon. [LITERAL]+", [first, second, muted]);
        if (!played.SequenceEqual([first.Id])) return VerificationFailure.At();
        // The tail "LITERAL]+" plus this burst contains "[literal]+", so second plays once; first
        // is already marked for this line.
        trigger.Feed(" [literal]+ [literal]+", [first, second, muted]);
        if (!played.SequenceEqual([first.Id, second.Id])) return VerificationFailure.At();
        trigger.Feed(" more text", [first, second, muted]);
        if (played.Count != 2) return VerificationFailure.At();
        // After removing \r this splits into "", "red dragon", "red", "dragon", "". Each newline
        // resets per-line state, so only "red dragon" plays and "red\ndragon" never joins across
        // the break.
        trigger.Feed("\r\nred dragon\r\nred\ndragon\n", [first, second, muted]);
        if (played.Count != 3) return VerificationFailure.At();
        // Reset clears the played set, so the same text can sound again.
        trigger.Reset();
        trigger.Feed("red dragon", [first]);
        if (played.Count != 4) return VerificationFailure.At();
        // The leading "\n" ends the previous line; the long line still matches at its end, and the
        // carried tail stays at 9 characters.
        trigger.Feed("\n" + new string('x', 100_000) + "red dragon", [first]);
        if (played.Count != 5) return VerificationFailure.At();
        // With no rules, carry is 0 and the call must finish without playing anything.
        trigger.Feed("anything\n", []);
        // Web addresses and relative paths that are not presets must resolve to null.
        if (HighlightSounds.Resolve("https://example.com/sound.mp3") != null || HighlightSounds.Resolve("../sound.wav") != null)
            return VerificationFailure.At();
        foreach (var choice in HighlightSounds.Presets)
        {
            var file = HighlightSounds.Resolve(choice.File);
            // Every bundled file must exist under the app directory and be at least 44 bytes long.
            if (file == null || !File.Exists(file) || new FileInfo(file).Length < 44) return VerificationFailure.At();
        }
        // The copy has a fully qualified path containing spaces, which Resolve returns directly
        // instead of matching it against presets.
        var pcFile = Path.Combine(Path.GetTempPath(), $"Legend selected sound {Guid.NewGuid():N}.mp3");
        // Single requires exactly one MP3 preset among the bundled choices.
        File.Copy(HighlightSounds.Resolve(HighlightSounds.Presets.Single(item => item.File.EndsWith(".mp3")).File)!, pcFile);
        try
        {
            if (!CheckEditor(pcFile)) return false;
            // Plays one preset reference and one full path. Failed completes the wait with false,
            // and the 10-second limit ends WaitAsync with a TimeoutException rather than false.
            foreach (var file in new[] { first.SoundFile, pcFile })
            {
                using var player = new HighlightSoundPlayer();
                var opened = new TaskCompletionSource<bool>();
                player.Opened += () => opened.TrySetResult(true);
                player.Failed += _ => opened.TrySetResult(false);
                player.Play(file);
                if (!await opened.Task.WaitAsync(TimeSpan.FromSeconds(10))) return VerificationFailure.At();
                player.Stop();
            }
            // Play raises Failed synchronously for a missing file, so failure is already set
            // before the check below.
            using var missing = new HighlightSoundPlayer();
            var failure = "";
            missing.Failed += message => failure = message;
            missing.Play(pcFile + ".missing");
            return failure.Contains("not found") || VerificationFailure.At();
        }
        finally
        {
            // Removes the temp copy even when a check fails or throws.
            File.Delete(pcFile);
        }
    }

    private static bool CheckEditor(string pcFile)
    {
        var store = new AppStore();
        // Saved so that finally can restore the theme that the layout check changes.
        var previous = ThemeService.CurrentSettings;
        HighlightWindow? window = null;
        try
        {
            // Zero opacity and ShowActivated false keep the window unseen and unfocused while it
            // still lays out.
            window = new HighlightWindow(store, "dragon") { ShowActivated = false, Opacity = 0 };
            window.Show();
            window.UpdateLayout();
            var soundBox = (ComboBox)window.FindName("SoundBox");
            var addButton = (Button)window.FindName("AddHighlightButton");
            // 17 items is the 16 presets plus one more choice; the initial selection has an empty
            // file and preview starts disabled.
            if (soundBox.Items.Count != 17 || ((HighlightSounds.Choice)soundBox.SelectedItem!).File != "" ||
                ((Button)window.FindName("PreviewSoundButton")).IsEnabled) return VerificationFailure.At();
            // Index 1 is the first preset; selecting it adds no rule but enables preview.
            soundBox.SelectedIndex = 1;
            if (store.Highlights.Count != 0 || !((Button)window.FindName("PreviewSoundButton")).IsEnabled) return VerificationFailure.At();
            // Clicking add stores the rule with Presets[0] and returns the sound box to the empty
            // choice.
            addButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var added = store.Highlights.Single();
            if (added.SoundFile != HighlightSounds.Presets[0].File || ((HighlightSounds.Choice)soundBox.SelectedItem).File != "")
                return VerificationFailure.At();
            var rules = (ListBox)window.FindName("Rules");
            // With a rule selected in Rules, add updates that rule instead of adding another, as
            // the count of 1 confirms.
            rules.SelectedItem = added;
            window.SelectSound(pcFile);
            addButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (store.Highlights.Count != 1 || added.SoundFile != pcFile || HighlightSounds.Resolve(added.SoundFile) != pcFile)
                return VerificationFailure.At();
            // The full path must survive a JSON round trip of the store.
            var serialized = JsonSerializer.Serialize(store);
            if (JsonSerializer.Deserialize<AppStore>(serialized)!.Highlights.Single().SoundFile != pcFile) return VerificationFailure.At();
            // Choosing no sound and then closing without clicking add must leave the rule's sound
            // unchanged.
            rules.SelectedItem = added;
            window.SelectSound("");
            window.Close();
            if (added.SoundFile != pcFile) return VerificationFailure.At();

            // A second window, built without text, must show the saved full path as the selected
            // sound once the rule is selected.
            window = new HighlightWindow(store) { ShowActivated = false, Opacity = 0 };
            window.Show();
            rules = (ListBox)window.FindName("Rules");
            rules.SelectedItem = added;
            if (((HighlightSounds.Choice)((ComboBox)window.FindName("SoundBox")).SelectedItem!).File != pcFile) return VerificationFailure.At();
            // A missing file can still be saved, and the window reports it in SoundStatus with
            // "not found".
            window.SelectSound(pcFile + ".missing");
            ((Button)window.FindName("AddHighlightButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            rules.SelectedItem = added;
            if (added.SoundFile != pcFile + ".missing" ||
                !((TextBlock)window.FindName("SoundStatus")).Text.Contains("not found")) return VerificationFailure.At();
            // Choosing no sound and applying it clears the sound while keeping the text "dragon".
            window.SelectSound("");
            ((Button)window.FindName("AddHighlightButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (added.SoundFile != "" || added.Text != "dragon") return VerificationFailure.At();

            // At minimum size, with a large font and spacious density, the sound box's
            // ScrollViewer must be scrollable, and bringing the add button into view must scroll
            // it down.
            ThemeService.Apply(new LegendSettings { UiFontSize = 18, UiDensity = "spacious" });
            window.Width = window.MinWidth;
            window.Height = window.MinHeight;
            window.UpdateLayout();
            var scroll = FindScrollViewer((DependencyObject)window.FindName("SoundBox"));
            if (scroll == null || scroll.ScrollableHeight <= 0) return VerificationFailure.At();
            ((FrameworkElement)window.FindName("AddHighlightButton")).BringIntoView();
            window.UpdateLayout();
            return scroll.VerticalOffset > 0 || VerificationFailure.At();
        }
        finally
        {
            // Closes the window and restores the saved theme however the checks end.
            window?.Close();
            ThemeService.Apply(previous);
        }
    }

    /// <summary>
    /// Walks up the visual tree from current and returns the nearest ScrollViewer ancestor, or null
    /// once it reaches the root.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject current)
    {
        for (var parent = VisualTreeHelper.GetParent(current); parent != null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is ScrollViewer scroll) return scroll;
        return null;
    }
}
