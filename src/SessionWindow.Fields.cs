/*
 * Declares SessionWindow's fields: the named controls and the session's private state.
 * RegisterElementNames gives the window a new NameScope and registers each non-null internal
 * instance field under its own field name. That registration is what lets FindName("Output") and
 * similar lookups in the check classes work. Private fields are never registered, so a control
 * meant to be found by name must be declared internal, and it must already be set when
 * RegisterElementNames runs.
 */
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

public partial class SessionWindow
{
    // The elements that InitializeComponent builds.
    internal DockPanel SessionRoot;
    internal Menu SessionMenu;
    /// <summary>
    /// Declared internal like the other elements, so each is registered and can be found by its
    /// field name.
    /// </summary>
    internal MenuItem WargaleMapMenu, WargaleJournalMenu, WargaleWeatherMenu, WargaleWorldsMenu, WargaleResourcesMenu,
        WargaleStorageMenu, WargaleConversationMenu, WargaleChatMenu, WargaleMenu, MapMenuItem, PbrMenuItem, MaravillaMenu;
    internal Border ConnectionDot, SessionHeader, ScriptRunningIndicator, RestModeIndicator, DisconnectedNotice, FindBar,
        ReadingNotice, TerminalFrame, StaticCaret, CommandFrame, ScriptGlowBorder;
    internal TextBlock HeaderWorldName, HeaderEndpoint, RestModeText, StateText, ProfileText, LoggingStateText, ScriptStateText,
        RestStateText, WargaleContextText, DisconnectedNoticeText, FindStatusText, ReadingNoticeText, CommandPrompt, WorldName;
    internal WrapPanel ModeIndicators;
    internal StatusBarItem RestStatusItem, WargaleContextItem;
    internal Separator RestStatusSeparator;
    internal StatusBar SessionStatusBar;
    internal ColumnDefinition SideColumn;
    internal Canvas Workspace;
    internal TextBox FindTextBox, CommandBox;
    internal CheckBox FindMatchCase;
    internal RichTextBox Output;
    internal Grid ReadingColumn, CommandInputHost, ControlStaging;
    internal System.Windows.Shapes.Path WargalePauseIcon;
    internal Button WargalePauseButton, HiddenInputButton;
    internal ListBox GmcpList;
    internal TabControl SideTabs;
    internal System.Windows.Media.Effects.DropShadowEffect ScriptGlowEffect;

    private AppStore _store;
    private ConnectionProfile _profile;
    private RoomTracker _room;
    private WizardScriptEngine _scripts;
    private CommandHistory _history;
    private WizardTagFilter _wizardTags;
    /// <summary>
    /// These panes and windows may not exist yet, so code using them must check for null.
    /// </summary>
    private MapPane? _mapPane;
    private PbrCommunicatorPane? _pbrPane;
    private ScriptWindow? _scriptWindow;
    private RichTextBox? _roomOutput;
    private VitalsControl? _vitalsControl;
    private TimerGauge? _customTimerGauge;
    private TimerRequest? _customTimerRequest;
    private Paragraph? _currentParagraph;
    private HighlightSoundTrigger? _highlightSoundTrigger;
    private NumpadMessageFilter? _numpadFilter;
    private InputCharacterInspection? _pasteInspection;
    private CancellationTokenSource? _mapLoadCancellation;
    private Task? _mapSyncTask;
    private DispatcherTimer? _restTimer;
    /// <summary>
    /// One optional tuple of a character name, a world name and a running flag; null means nothing
    /// is pending.
    /// </summary>
    private (string? Character, string? World, bool Running)? _pausePending;
    /// <summary>
    /// A (Start, End) pair, or null when no range is held.
    /// </summary>
    private (int Start, int End)? _selectedOutputRange;
    private double? _pendingWheelOffset;
    private ChannelMessagePane? _wargaleChat;
    private WargaleConversationPane? _wargaleConversations;
    private WargaleJournalPane? _wargaleJournal;
    private WargaleMapPane? _wargaleMap;
    private WargaleResourcesPane? _wargaleResources;
    private WargaleStoragePane? _wargaleStorage;
    private WargaleWeatherPane? _wargaleWeather;
    private WargaleWorldsPane? _wargaleWorlds;
    /// <summary>
    /// All flags start false and all counters start at 0 until other parts of the class set them.
    /// </summary>
    private bool _changingOutput, _commandFocusQueued, _followOutputQueued, _functionKeyBusy, _inputContextMenuOpen,
        _keyboardNavigation, _mapLocationRequested, _mapLocationRequestPending, _mapRoomReady, _mapStopping, _maravillaDetected,
        _outputScrollIntent, _processingInputPaste, _restCommandSending, _restoreAfterMouseClick, _sendingCommand, _sessionClosing;
    private int _inputPasteRevision, _mapConnectionVersion, _mapRequestVersion, _outputScrollIntentVersion, _unreadOutputLines;

    /// <summary>Registers every element under its field name, as a window loaded from XAML does, so FindName finds it.</summary>
    private void RegisterElementNames()
    {
        // A fresh scope replaces any earlier one. A second call therefore registers the names
        // again without the duplicate-name error that RegisterName raises within one scope.
        NameScope.SetNameScope(this, new NameScope());
        foreach (var field in typeof(SessionWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            if (field.IsAssembly && field.GetValue(this) is { } element) RegisterName(field.Name, element);
    }

    /// <summary>A read command waiting to be sent unseen in place of a journal button's own; nothing queues one, so the button's command is sent.</summary>
    private string? NextReadCommandHidden() => null;
}
