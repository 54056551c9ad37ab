/*
 * Runs macro keys, flags hidden characters in the command input, returns keyboard focus to the
 * command box, and saves or applies window layouts for one session window. Numpad keys reach
 * InvokeMacroAsync through a message filter built once the window has a handle. The macro reads
 * the user binding or a default, parses it into a template and asks one question per placeholder.
 * It then either drafts text into CommandBox or sends commands through the session. Both macro
 * paths hold _functionKeyBusy while they run and queue command focus when they finish. Focus
 * restore runs at ContextIdle and is gated by ProtectCommandFocus. Layouts pass
 * ValidateSavedLayout and are then scaled from the saved workspace size to the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

/// <summary>
/// One connected world. It owns a TCP session and an AppStore so the
/// settings window can edit this world without touching other worlds.
/// </summary>
public partial class SessionWindow : Window
{
	/// <summary>A user binding overrides a configured key; its default runs otherwise.</summary>
	internal async Task<bool> InvokeMacroAsync(string id, bool repeat = false)
	{
		// False means no macro claimed the key. Every later exit returns true, so the key counts
		// as handled even when nothing is sent.
		if (id is null || !HasMacro(id)) return false;
		// Auto-repeat presses, and presses that arrive while a macro, a command send or closing is
		// under way, are swallowed rather than queued.
		if (repeat || _functionKeyBusy || _sendingCommand || _sessionClosing) return true;
		var name = MacroKeys.Label(id);
		var bound = MacroKeys.ReadBindings(_store, _profile.Id).GetValueOrDefault(id);
		// Numpad Enter with no user binding repeats the last typed command instead of running a
		// default template.
		if (string.IsNullOrEmpty(bound) && id == "NumEnter")
			return await RepeatLastCommandAsync(name);
		string command;
		if (!string.IsNullOrEmpty(bound))
		{
			// A stored binding that can't be read is reported, and the key still counts as
			// handled, so the default command does not run in its place.
			if (!FunctionKeyCommands.TryRead(bound, out command))
			{
				SetStatus(StateText, name + " needs to be entered again in Tools > Macro keys.", "Danger");
				return true;
			}
			// Bindings marked legacy for this profile and key are converted from their old text
			// form before parsing.
			if (MacroKeys.IsLegacy(_store, _profile.Id, id)) command = MacroKeys.LegacyText(command);
		}
		else command = MacroKeys.DefaultCommand(id);
		MacroTemplate template;
		try { template = MacroTemplate.Parse(command); }
		catch (Exception error)
		{
			SetStatus(StateText, $"{name}: {error.Message} Edit it in Tools > Macro keys.", "Danger");
			return true;
		}
		// Draft templates only fill the input bar, so they work offline. Templates that send need
		// a live connection.
		if (!template.IsDraft && !_session.IsConnected)
		{
			SetStatus(StateText, $"Connect to this world before using {name}.", "Muted");
			return true;
		}

		// Set before the first prompt, so a second press during the dialogs hits the busy check.
		// The finally block clears it on every exit.
		_functionKeyBusy = true;
		try
		{
			var answers = new List<string>();
			// One question per placeholder, in order, and answers[i] fills placeholder i+1. For
			// example, PromptCount 2 asks "question 1 of 2" and then "question 2 of 2".
			for (var index = 0; index < template.PromptCount; index++)
			{
				string? answer;
				// When LEGEND_VERIFY is "1" and a callback is assigned, the callback supplies each
				// answer instead of a modal dialog.
				if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1" && MacroQuestionForVerification is not null)
				{
					answer = MacroQuestionForVerification(command, index + 1, template.PromptCount);
				}
				else
				{
					var prompt = new TextPromptWindow(
						$"Legend — {name}, question {index + 1} of {template.PromptCount}",
						$"Fill in placeholder {index + 1} (\\?) in this macro:\n{command}\n\nNothing is sent until every question is answered. Cancel stops the whole macro.",
						"Your answer",
						"")
					{
						Owner = this
					};
					answer = prompt.ShowDialog() == true ? prompt.Answer : null;
				}
				// A canceled dialog, or the session starting to close while it was open, stops the
				// whole macro before anything is expanded or sent.
				if (answer is null || _sessionClosing)
				{
					SetStatus(StateText, $"{name} canceled. Nothing was sent.", "Muted");
					return true;
				}
				answers.Add(answer);
			}
			var result = template.Expand(answers);
			// A draft replaces the input text and puts the caret at the template's cursor position
			// instead of sending.
			if (result.Draft is not null)
			{
				ShowControl("command", true);
				_history.Reset();
				CommandBox.Text = result.Draft;
				CommandBox.CaretIndex = result.Cursor;
				SetStatus(StateText, $"{name} is ready in the input bar. Fill it in, then press Enter.", "Info");
				return true;
			}
			// The connection was only checked before the prompts, so a false result is still
			// reported as not connected.
			var sent = await _session.SendCommandsAsync(result.Commands);
			SetStatus(StateText, sent
				? $"{name} sent ({result.Commands.Count} {(result.Commands.Count == 1 ? "command" : "commands")})."
				: $"{name} was not sent. Connect to this world first.", sent ? "Info" : "Muted");
			return true;
		}
		catch (InvalidDataException error) { SetStatus(StateText, $"{name}: {error.Message} Nothing was sent.", "Danger"); return true; }
		catch { SetStatus(StateText, $"{name} was interrupted. Check the game before trying again.", "Danger"); return true; }
		finally
		{
			// Every exit path, including cancel and errors, ends by queuing focus back to the
			// input bar.
			_functionKeyBusy = false;
			QueueCommandFocus();
		}
	}

	/// <summary>Capture is suspended while any session UI is in use.</summary>
	internal bool CanUseMacro(DependencyObject? focused) =>
		IsEnabled && !_inputContextMenuOpen && !_openInputMenus.Any(item => item.IsSubmenuOpen) && !ProtectCommandFocus(focused);

	/// <summary>
	/// Uses the same busy guard and status pattern as InvokeMacroAsync, but sends the session's
	/// last typed command as a one-item list.
	/// </summary>
	private async Task<bool> RepeatLastCommandAsync(string name)
	{
		if (!_session.IsConnected)
		{
			SetStatus(StateText, $"Connect to this world before using {name}.", "Muted");
			return true;
		}
		var command = _session.LastTypedCommand;
		// Null means nothing has been typed during this connection.
		if (command is null)
		{
			SetStatus(StateText, "No typed command to repeat yet in this connection.", "Muted");
			return true;
		}
		_functionKeyBusy = true;
		try
		{
			var sent = await _session.SendCommandsAsync([command]);
			SetStatus(StateText, sent
				? "Numpad Enter repeated the last typed command."
				: "The command was not repeated. Check your connection.", sent ? "Info" : "Muted");
			return true;
		}
		catch { SetStatus(StateText, "Repeat was interrupted. Check the game before trying again.", "Danger"); return true; }
		finally
		{
			_functionKeyBusy = false;
			QueueCommandFocus();
		}
	}

	private void InitializeHiddenInput()
	{
		CommandBox.TextChanged += (_, _) =>
		{
			// An edit that is not part of a paste drops the stored paste inspection, so the
			// "Paste:" badge describes only the latest paste until the user types.
			if (!_processingInputPaste) _pasteInspection = null;
			RefreshHiddenInput();
		};
		DataObject.AddPastingHandler(CommandBox, InspectInputPaste);
		RefreshHiddenInput();
	}

	private void InspectInputPaste(object sender, DataObjectPastingEventArgs e)
	{
		// Unicode text is preferred, with plain text as the fallback. Data that is not a string
		// leaves the paste uninspected.
		var format = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
			? DataFormats.UnicodeText : DataFormats.Text;
		if (e.DataObject.GetData(format) is not string pasted) return;
		var inspection = InputCharacterInspector.Inspect(pasted);
		// An empty result is stored as null, so RefreshHiddenInput falls through to the no-issues
		// label.
		_pasteInspection = inspection.Count == 0 ? null : inspection;
		_processingInputPaste = true;
		// The revision counter lets only the latest paste's deferred callback clear the flag. A
		// callback queued before a newer paste returns without acting.
		var revision = ++_inputPasteRevision;
		// The callback runs later on the dispatcher. TextChanged fires for the pasted text while
		// _processingInputPaste is still true, which keeps the paste inspection.
		Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
		{
			if (revision != _inputPasteRevision) return;
			_processingInputPaste = false;
			RefreshHiddenInput();
		});
	}

	private void RefreshHiddenInput()
	{
		// The current text is reinspected on every refresh. Issues still in the text take priority
		// over those from the last paste.
		_inputInspection = InputCharacterInspector.Inspect(CommandBox.Text);
		var current = _inputInspection.Count > 0;
		var inspection = current ? _inputInspection : _pasteInspection;
		// Example: clean text after a paste with 3 issues gives count 3 and "Paste: 3". Text
		// holding 2 issues gives "Hidden: 2" whatever the paste held.
		var count = inspection?.Count ?? 0;
		var label = count == 0 ? "No hidden characters in input"
			: current ? $"Input contains {count} hidden or unusual characters. Review hidden characters."
			: $"The latest paste contained {count} hidden or unusual characters. Review the paste.";
		// The old name is compared before the new one is set, so the live-region event fires only
		// when the label changes, not on every keystroke.
		var announce = AutomationProperties.GetName(HiddenInputButton) != label;
		HiddenInputButton.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
		HiddenInputButton.Content = current ? $"Hidden: {count}" : $"Paste: {count}";
		AutomationProperties.SetName(HiddenInputButton, label);
		// The tooltip names only the first issue. Inspection is non-null in that branch because
		// count is above zero.
		HiddenInputButton.ToolTip = count == 0 ? null
			: label + "\n" + (current ? "Position " : "Paste position ") + inspection!.Issues[0].Position
				+ ": " + inspection.Issues[0].Name + ". Ordinary text stays masked in the review.";
		if (announce && count > 0)
			UIElementAutomationPeer.FromElement(HiddenInputButton)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
	}

	private void ReviewHiddenInput_Click(object sender, RoutedEventArgs e)
	{
		// A null _inputInspection makes this comparison false, so the paste inspection is used.
		var current = _inputInspection?.Count > 0;
		var inspection = current ? _inputInspection : _pasteInspection;
		if (inspection is null || inspection.Count == 0) return;
		// The first issue is selected only for a review of the current text. ReferenceEquals skips
		// the selection if the text changed while the dialog was open, because every refresh
		// assigns a new inspection.
		if (new InputCharacterReviewWindow(inspection, current) { Owner = this }.ShowDialog() == true && current && ReferenceEquals(inspection, _inputInspection))
		{
			var issue = inspection.Issues[0];
			CommandBox.Focus();
			CommandBox.Select(issue.Start, issue.Length);
		}
	}

	/// <summary>Feeds any newly-arrived text to the sound trigger so it can match
	/// sound-bearing highlight rules.</summary>
	private void FeedHighlightSounds(string text)
	{
		// Trigger and failure handler are created on first use, so the Failed handler is attached
		// only once.
		if (_highlightSoundTrigger is null)
		{
			_highlightSoundTrigger = new HighlightSoundTrigger(rule => _highlightSoundPlayer.Play(rule.SoundFile));
			_highlightSoundPlayer.Failed += message => SetStatus(StateText, message, "Info");
		}
		// Highlights are read from the store on each call, so rule edits apply to the next text
		// fed in.
		_highlightSoundTrigger.Feed(text, _store.Highlights);
	}

	/// <summary>
	/// Focus returns to CommandBox after activation, first render, menu closes and plain left
	/// clicks, unless keyboard navigation or a protected element is involved.
	/// </summary>
	private void InitializeCommandFocus()
	{
		Activated += (_, _) => QueueCommandFocus();
		ContentRendered += (_, _) => QueueCommandFocus();
		Deactivated += (_, _) => _restoreAfterMouseClick = false;
		// Registered with handledEventsToo, so submenus that mark the event handled are still
		// tracked in the open-menu set.
		AddHandler(MenuItem.SubmenuOpenedEvent, new RoutedEventHandler((_, e) =>
		{
			if (e.OriginalSource is MenuItem item) _openInputMenus.Add(item);
		}), true);
		AddHandler(MenuItem.SubmenuClosedEvent, new RoutedEventHandler((_, e) =>
		{
			if (e.OriginalSource is MenuItem item) _openInputMenus.Remove(item);
			QueueCommandFocus();
		}), true);
		ContextMenuOpening += (_, _) => _inputContextMenuOpen = true;
		ContextMenuClosing += (_, _) => { _inputContextMenuOpen = false; QueueCommandFocus(); };
		PreviewKeyDown += (_, e) =>
		{
			// Alt combinations arrive as Key.System, with the actual key in SystemKey.
			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			// Tab, F10 and Alt mean the user is moving focus by keyboard. Auto-refocus stays off
			// until a key is pressed inside the command box or the left button is pressed.
			if (key is Key.Tab or Key.F10 or Key.LeftAlt or Key.RightAlt)
			{
				_keyboardNavigation = true;
			}
			else if (CommandBox.IsKeyboardFocusWithin)
			{
				_keyboardNavigation = false;
			}
		};
		AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
		{
			if (e.ChangedButton != MouseButton.Left) return;
			_keyboardNavigation = false;
			// The restore decision is taken at mouse-down from the pressed element and checked
			// again at mouse-up against the release target. Both must be unprotected.
			_restoreAfterMouseClick = !ProtectCommandFocus(e.OriginalSource as DependencyObject);
		}), true);
		AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler((_, e) =>
		{
			if (e.ChangedButton != MouseButton.Left) return;
			var restore = _restoreAfterMouseClick;
			_restoreAfterMouseClick = false;
			if (restore && !ProtectCommandFocus(e.OriginalSource as DependencyObject)) QueueCommandFocus();
		}), true);
	}

	private void QueueCommandFocus()
	{
		// Repeated requests collapse into one pending dispatcher callback until it runs.
		if (_commandFocusQueued || _sessionClosing) return;
		_commandFocusQueued = true;
		// ContextIdle runs after input and layout work, so the focused element and menu state read
		// here are where focus has settled.
		Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
		{
			_commandFocusQueued = false;
			var menuOpen = _inputContextMenuOpen || _openInputMenus.Any(item => item.IsSubmenuOpen);
			if (CanRestoreCommandFocus(Keyboard.FocusedElement as DependencyObject, IsActive, menuOpen, _keyboardNavigation))
				CommandBox.Focus();
		});
	}

	/// <summary>
	/// Every condition must hold. For example, a non-empty output selection or an active mouse
	/// capture such as a drag blocks the refocus.
	/// </summary>
	internal bool CanRestoreCommandFocus(DependencyObject? focused, bool active, bool menuOpen = false, bool keyboardNavigation = false) =>
		_store.Settings.AutoFocusCommand && active && IsEnabled && !_sessionClosing
			&& !menuOpen && !keyboardNavigation && Mouse.Captured is null
			&& CommandBox.IsVisible && CommandBox.IsEnabled && Output.Selection.IsEmpty
			&& !ProtectCommandFocus(focused);

	/// <summary>Real work and user selections keep their existing focus.</summary>
	internal bool ProtectCommandFocus(DependencyObject? source)
	{
		// Walks from the element toward the root, and the first match decides. CommandBox is
		// tested before the TextBoxBase rule, so clicks inside it are not protected.
		for (var current = source; current is not null; current = FocusParent(current))
		{
			if (current is MapPane or PbrCommunicatorPane) return true; // interactive panes keep their focus
			if (current == CommandBox) return false;
			if (current == FindBar) return true;
			// Output keeps focus only while text is selected in it, so a selection being copied is
			// not lost.
			if (current == Output) return !Output.Selection.IsEmpty;
			if (current is FloatingPanel { IsKeyboardAdjusting: true }) return true;
			if (current is TextBoxBase or PasswordBox or Selector or RangeBase or Thumb or MenuBase or MenuItem or Hyperlink) return true;
			// Reaching another window root protects its focus. Reaching this window ends the walk
			// unprotected.
			if (current is Window transientWindow) return transientWindow != this;
		}
		return false;
	}

	/// <summary>
	/// Content elements use their logical parent. Visuals use the visual parent and fall back to
	/// the logical Parent at a visual root. Anything else uses the logical tree.
	/// </summary>
	private static DependencyObject? FocusParent(DependencyObject value) =>
		(value as FrameworkContentElement)?.Parent
		?? (value is Visual or Visual3D
			? VisualTreeHelper.GetParent(value) ?? (value as FrameworkElement)?.Parent
			: LogicalTreeHelper.GetParent(value));

	private void WindowLayouts_Click(object sender, RoutedEventArgs e) => new WindowLayoutsWindow(this, _store) { Owner = this }.ShowDialog();

	/// <summary>
	/// Floating controls are initialized and layout updated first, so actual sizes and panel bounds
	/// are current.
	/// </summary>
	internal SavedLayout CaptureSavedLayout()
	{
		InitializeFloatingControls();
		UpdateLayout();
		// Outside Normal state, RestoreBounds gives the normal-state rectangle, so a maximized
		// window saves its restore size plus the IsMaximized flag.
		var bounds = WindowState == WindowState.Normal
			? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
		return new SavedLayout
		{
			Window = new WindowLayout
			{
				Left = bounds.Left,
				Top = bounds.Top,
				Width = bounds.Width,
				Height = bounds.Height,
				IsMaximized = WindowState == WindowState.Maximized,
				SidePanelWidth = SideColumn.Width.Value
			},
			WorkspaceWidth = Workspace.ActualWidth,
			WorkspaceHeight = Workspace.ActualHeight,
			Panels = _floating.ToDictionary(p => p.Key, p => new SavedPanel
			{
				Left = p.Value.Bounds.Left,
				Top = p.Value.Bounds.Top,
				Width = p.Value.Width,
				Height = p.Value.Height,
				Visible = p.Value.Visibility == Visibility.Visible,
				Order = Panel.GetZIndex(p.Value)
			})
		};
	}

	internal static void ValidateSavedLayout(SavedLayout? layout)
	{
		// Accepts finite values greater than 0 and at most 100000.
		static bool Positive(double value) => double.IsFinite(value) && value > 0 && value <= 100000;
		if (layout is null || layout.Version != 1 || layout.Window is null || layout.Panels is null
			|| !Positive(layout.WorkspaceWidth) || !Positive(layout.WorkspaceHeight)
			|| !Positive(layout.Window.Width) || !Positive(layout.Window.Height)
			|| !double.IsFinite(layout.Window.Left) || !double.IsFinite(layout.Window.Top)
			|| !double.IsFinite(layout.Window.SidePanelWidth)
			|| layout.Window.SidePanelWidth < 0 || layout.Window.SidePanelWidth > 4000)
			throw new InvalidDataException("This saved layout is not valid for this version of Legend.");
		// Output and the command bar are required, and every other kind is optional.
		if (!layout.Panels.ContainsKey("command") || !layout.Panels.ContainsKey("output"))
			throw new InvalidDataException("The layout needs game output and a command bar.");
		// Panel positions may be zero but not negative, and every kind must appear in LayoutKinds.
		foreach (var (kind, panel) in layout.Panels)
			if (!LayoutKinds.Contains(kind) || panel is null || !Positive(panel.Width) || !Positive(panel.Height)
				|| !double.IsFinite(panel.Left) || !double.IsFinite(panel.Top) || panel.Left < 0 || panel.Top < 0)
				throw new InvalidDataException("This layout has an invalid panel.");
	}

	internal void ApplySavedLayout(SavedLayout layout)
	{
		ValidateSavedLayout(layout);
		// The JSON round trip means the rest of the method works on a separate object graph rather
		// than the caller's instance.
		layout = System.Text.Json.JsonSerializer.Deserialize<SavedLayout>(
			System.Text.Json.JsonSerializer.Serialize(layout))!;
		InitializeFloatingControls();
		// Placement is applied and layout updated first, so Workspace's actual size reflects the
		// new window before the scale factors are computed.
		ApplyWindowPlacement(layout.Window!);
		UpdateLayout();
		// Optional panels named in the layout are created first, so their saved bounds can be
		// applied.
		foreach (var kind in layout.Panels!.Keys) EnsureOptionalControl(kind);
		// Example: saved workspace width 1000 and current width 1500 give horizontal 1.5. A panel
		// saved at Left 200, Width 300 becomes 300 and 450.
		var horizontal = Workspace.ActualWidth / layout.WorkspaceWidth;
		var vertical = Workspace.ActualHeight / layout.WorkspaceHeight;
		foreach (var (kind, panel) in _floating)
		{
			if (layout.Panels.TryGetValue(kind, out var saved))
			{
				panel.SetBounds(new Rect(saved.Left * horizontal, saved.Top * vertical,
					saved.Width * horizontal, saved.Height * vertical));
				// The command bar is always visible and sits at z 10000. Other panels are clamped
				// to 0–9999, so none can cover it.
				panel.Visibility = kind == "command" || saved.Visible ? Visibility.Visible : Visibility.Collapsed;
				Panel.SetZIndex(panel, kind == "command" ? 10000 : Math.Clamp(saved.Order, 0, 9999));
			}
			else panel.Visibility = kind == "command" ? Visibility.Visible : Visibility.Collapsed;
			panel.Capture();
		}
		// The applied layout is saved immediately.
		SaveLayout();
	}

	private void ApplyWindowPlacement(WindowLayout layout)
	{
		// Switching to Normal first makes the size and position below the restore bounds. Maximize
		// is reapplied at the end.
		WindowState = WindowState.Normal;
		var work = SystemParameters.WorkArea;
		var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
			SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
		// Size is clamped between the minimum and the virtual desktop size. A non-finite value
		// falls back to 1180 by 760.
		var width = double.IsFinite(layout.Width)
			? Math.Clamp(layout.Width, MinWidth, Math.Max(MinWidth, desktop.Width)) : 1180;
		var height = double.IsFinite(layout.Height)
			? Math.Clamp(layout.Height, MinHeight, Math.Max(MinHeight, desktop.Height)) : 760;
		var left = layout.Left;
		var top = layout.Top;
		// The window must lie horizontally inside the virtual desktop, and its top must sit at
		// least 60 units above the desktop bottom. Otherwise it is shrunk to the primary work area
		// and centered there.
		if (!double.IsFinite(left) || !double.IsFinite(top)
			|| left < desktop.Left || left + width > desktop.Right
			|| top < desktop.Top || top + 60 > desktop.Bottom)
		{
			width = Math.Min(width, Math.Max(MinWidth, work.Width));
			height = Math.Min(height, Math.Max(MinHeight, work.Height));
			// Example: a work area 1920 wide starting at 0 with width 1180 gives left 370.
			left = work.Left + Math.Max(0, (work.Width - width) / 2);
			top = work.Top + Math.Max(0, (work.Height - height) / 2);
		}
		Width = width;
		Height = height;
		Left = left;
		Top = top;
		WindowStartupLocation = WindowStartupLocation.Manual;
		// Example: width 1180 limits the side column to 820, leaving at least 360 for the rest. A
		// non-finite value gives 0.
		SideColumn.Width = new GridLength(double.IsFinite(layout.SidePanelWidth)
			? Math.Clamp(layout.SidePanelWidth, 0, Math.Max(0, width - 360)) : 0);
		if (layout.IsMaximized) WindowState = WindowState.Maximized;
	}

	private void EnsureOptionalControl(string kind)
	{
		// Kinds already present are left alone, and unknown kinds match no case and create
		// nothing.
		if (_floating.ContainsKey(kind)) return;
		switch (kind)
		{
			case "room":
				ShowRoom();
				break;
			case "map":
				ShowMap();
				break;
			case "pbr":
				ShowPbrCommunicator();
				break;
			case "wargale-journal":
				ShowWargaleJournal();
				break;
			case "wargale-conversations":
				ShowWargaleConversations();
				break;
			case "wargale-chat":
				ShowWargaleChat();
				break;
			case "wargale-resources":
				ShowWargaleResources();
				break;
			case "wargale-storage":
				ShowWargaleStorage();
				break;
			case "wargale-weather":
				ShowWargaleWeather();
				break;
			case "wargale-worlds":
				ShowWargaleWorlds();
				break;
			case "vitals":
				ShowVitals();
				break;
			case "gmcp":
				// These two kinds are opened through their menu click handlers.
				FloatGmcp_Click(this, new RoutedEventArgs());
				break;
			case "hand-details":
				HandUpdates_Click(this, new RoutedEventArgs());
				break;
		}
	}

	private void RestoreOptionalControls()
	{
		// Stored z-orders are read per profile before any panel is shown. -1 marks kinds with no
		// stored entry.
		var savedOrder = LayoutKinds.ToDictionary(kind => kind, kind =>
			_store.WindowLayouts.GetValueOrDefault($"{_profile.Id}:floating:{kind}")?.ZIndex ?? -1);
		// Only kinds stored as visible are created, in this fixed order.
		foreach (var kind in new[] { "room", "vitals", "gmcp", "hand-details", "map", "pbr", "wargale-journal", "wargale-conversations", "wargale-chat", "wargale-resources", "wargale-storage", "wargale-weather", "wargale-worlds" })
			if (_store.WindowLayouts.TryGetValue($"{_profile.Id}:floating:{kind}", out var layout) && layout.IsVisible)
				EnsureOptionalControl(kind);
		foreach (var (kind, panel) in _floating)
		{
			// Stored order is applied only when an entry exists, and the command bar is pinned at
			// 10000.
			if (savedOrder[kind] >= 0)
				Panel.SetZIndex(panel, kind == "command" ? 10000 : savedOrder[kind]);
			panel.Capture();
		}
	}

	private void InitializeMacroInput()
	{
		// The filter needs the native window handle, which exists only after SourceInitialized.
		SourceInitialized += (_, _) =>
		{
			_numpadFilter = new NumpadMessageFilter(
				new System.Windows.Interop.WindowInteropHelper(this).Handle,
				() => IsActive && CanUseMacro(Keyboard.FocusedElement as DependencyObject),
				NumpadMessageFilter.PhysicalModifiers, HasMacro, (id, repeat) => _ = InvokeMacroAsync(id, repeat));
		};
		Closed += (_, _) => { _numpadFilter?.Dispose(); _numpadFilter = null; };
	}

	/// <summary>The map pane, or null.</summary>
	internal MapPane? Maps => _mapPane;
	internal bool MaravillaDetected => _maravillaDetected;
	/// <summary>
	/// The map counts as open only while its panel is visible and the session is not closing.
	/// </summary>
	private bool MapOpen => !_sessionClosing && _floating.TryGetValue("map", out var panel) && panel.Visibility == Visibility.Visible;
}
