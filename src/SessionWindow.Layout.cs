/*
 * Builds the whole session window in code: menus, header, mode indicators, status bar,
 * disconnected notice and the main grid. The terminal and command frames start inside a collapsed
 * staging grid. Colours come from resource references, so theme changes apply live.
 * RegisterElementNames runs last, after every element exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Legend.Native;

public partial class SessionWindow
{
    private static readonly string[] LayoutKinds =
    {
        "output", "command", "roundtime", "hands", "compass", "statuses",
        "room", "vitals", "gmcp", "hand-details", "map", "pbr",
        "wargale-journal", "wargale-conversations", "wargale-chat",
        "wargale-resources", "wargale-storage", "wargale-weather", "wargale-worlds", "timer",
    };

    public void InitializeComponent()
    {
        PreviewKeyDown += Game_KeyDown;
        SessionRoot = new DockPanel();

        SessionMenu = new Menu();
        DockPanel.SetDock(SessionMenu, Dock.Top);
        SessionMenu.Items.Add(LayoutMenu("_Session",
            LayoutMenuItem("_Connect", Connect_Click),
            LayoutMenuItem("_Disconnect", Disconnect_Click),
            LayoutMenuItem("_Rest Mode", ToggleRestMode_Click),
            new Separator(),
            LayoutMenuItem("_New Window", NewWindow_Click),
            LayoutMenuItem("_Close", Close_Click)));
        SessionMenu.Items.Add(LayoutMenu("_View",
            LayoutMenuItem("_Find in Output", FindOutput_Click),
            LayoutMenuItem("_Resume Live Output", ResumeOutput_Click),
            new Separator(),
            LayoutMenuItem("Window _Layouts", WindowLayouts_Click),
            LayoutMenuItem("Output", ShowOutput_Click),
            LayoutMenuItem("Room", ShowRoom_Click),
            LayoutMenuItem("Command Input", ShowCommand_Click),
            LayoutMenuItem("Roundtime", ShowRoundtime_Click),
            LayoutMenuItem("Hands", ShowHands_Click),
            LayoutMenuItem("Exits", ShowCompass_Click),
            LayoutMenuItem("Status & Conditions", ShowStatuses_Click),
            LayoutMenuItem("Vitals", ShowVitals_Click),
            LayoutMenuItem("Reset Floating Windows", ResetFloating_Click),
            new Separator(),
            LayoutMenuItem("Toggle Side Panel", ToggleSide_Click),
            LayoutMenuItem("Float GMCP Inspector", FloatGmcp_Click),
            LayoutMenuItem("Hand Updates", HandUpdates_Click)));

        WargaleMapMenu = LayoutMenuItem("_Map", ShowMap_Click);
        WargaleJournalMenu = LayoutMenuItem("_Journal", WargaleJournal_Click);
        WargaleWeatherMenu = LayoutMenuItem("_Weather", WargaleWeather_Click);
        WargaleWorldsMenu = LayoutMenuItem("W_orlds", WargaleWorlds_Click);
        WargaleResourcesMenu = LayoutMenuItem("_Resources", WargaleResources_Click);
        WargaleStorageMenu = LayoutMenuItem("_Storage", WargaleStorage_Click);
        WargaleConversationMenu = LayoutMenuItem("_Conversations", WargaleConversation_Click);
        WargaleChatMenu = LayoutMenuItem("C_hat", WargaleChat_Click);
        WargaleMenu = LayoutMenu("_Wargale", WargaleMapMenu, WargaleJournalMenu, WargaleWeatherMenu, WargaleWorldsMenu,
            WargaleResourcesMenu, WargaleStorageMenu, WargaleConversationMenu, WargaleChatMenu);
        SessionMenu.Items.Add(WargaleMenu);

        MapMenuItem = LayoutMenuItem("_Map", ShowMap_Click);
        PbrMenuItem = LayoutMenuItem("_PBR Communicator", ShowPbrCommunicator_Click);
        MaravillaMenu = LayoutMenu("_Maravilla", MapMenuItem, PbrMenuItem);
        SessionMenu.Items.Add(MaravillaMenu);

        SessionMenu.Items.Add(LayoutMenu("_Tools",
            LayoutMenuItem("_Timer", Timer_Click),
            LayoutMenuItem("_Stop Timer", StopTimer_Click),
            new Separator(),
            LayoutMenuItem("_Options", Options_Click),
            LayoutMenuItem("_Function Keys", FunctionKeys_Click),
            LayoutMenuItem("_Highlights", Highlights_Click),
            LayoutMenuItem("_Aliases", Aliases_Click),
            LayoutMenuItem("A_ppearance", Appearance_Click)));
        SessionMenu.Items.Add(LayoutMenu("S_cripts",
            LayoutMenuItem("Script _Center", Scripts_Click),
            LayoutMenuItem("_Pause Script", PauseScript_Click),
            LayoutMenuItem("_Resume Script", ResumeScript_Click),
            LayoutMenuItem("_Stop Script", StopScript_Click)));
        SessionMenu.Items.Add(LayoutMenu("_Log",
            LayoutMenuItem("_Start Log", StartLog_Click),
            LayoutMenuItem("S_top Log", StopLog_Click)));
        SessionMenu.SetResourceReference(BackgroundProperty, "Charcoal");
        SessionMenu.SetResourceReference(ForegroundProperty, "Text");

        ConnectionDot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        HeaderWorldName = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        HeaderEndpoint = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        HeaderEndpoint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var headerButtons = new StackPanel { Orientation = Orientation.Horizontal };
        headerButtons.Children.Add(LayoutButton("Connect", Connect_Click));
        headerButtons.Children.Add(LayoutButton("Scripts", Scripts_Click));
        headerButtons.Children.Add(LayoutButton("Side Panel", ToggleSide_Click));
        DockPanel.SetDock(headerButtons, Dock.Right);
        var headerDock = new DockPanel();
        headerDock.Children.Add(headerButtons);
        headerDock.Children.Add(ConnectionDot);
        headerDock.Children.Add(HeaderWorldName);
        headerDock.Children.Add(HeaderEndpoint);
        SessionHeader = new Border { Padding = new Thickness(10, 6, 10, 6), Child = headerDock };
        SessionHeader.SetResourceReference(Border.BackgroundProperty, "Charcoal");
        DockPanel.SetDock(SessionHeader, Dock.Top);

        var scriptRunning = new StackPanel { Orientation = Orientation.Horizontal };
        scriptRunning.Children.Add(new TextBlock { Text = "Script running", VerticalAlignment = VerticalAlignment.Center });
        scriptRunning.Children.Add(LayoutButton("Stop", StopScript_Click));
        ScriptRunningIndicator = new Border { Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(4), CornerRadius = new CornerRadius(4), Child = scriptRunning, Visibility = Visibility.Collapsed };
        RestModeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var restMode = new StackPanel { Orientation = Orientation.Horizontal };
        restMode.Children.Add(RestModeText);
        restMode.Children.Add(LayoutButton("End", EndRestMode_Click));
        RestModeIndicator = new Border { Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(4), CornerRadius = new CornerRadius(4), Child = restMode, Visibility = Visibility.Collapsed };
        ModeIndicators = new WrapPanel();
        ModeIndicators.Children.Add(ScriptRunningIndicator);
        ModeIndicators.Children.Add(RestModeIndicator);
        DockPanel.SetDock(ModeIndicators, Dock.Top);

        StateText = new TextBlock();
        ProfileText = new TextBlock();
        LoggingStateText = new TextBlock { Text = "Log: off" };
        ScriptStateText = new TextBlock();
        RestStateText = new TextBlock();
        RestStatusItem = new StatusBarItem { Content = RestStateText };
        RestStatusSeparator = new Separator();
        WargaleContextText = new TextBlock();
        WargaleContextItem = new StatusBarItem { Content = WargaleContextText };
        SessionStatusBar = new StatusBar();
        SessionStatusBar.Items.Add(new StatusBarItem { Content = StateText });
        SessionStatusBar.Items.Add(new Separator());
        SessionStatusBar.Items.Add(new StatusBarItem { Content = ProfileText });
        SessionStatusBar.Items.Add(new Separator());
        SessionStatusBar.Items.Add(new StatusBarItem { Content = LoggingStateText });
        SessionStatusBar.Items.Add(new Separator());
        SessionStatusBar.Items.Add(new StatusBarItem { Content = ScriptStateText });
        SessionStatusBar.Items.Add(RestStatusSeparator);
        SessionStatusBar.Items.Add(RestStatusItem);
        SessionStatusBar.Items.Add(WargaleContextItem);
        SessionStatusBar.SetResourceReference(BackgroundProperty, "Charcoal");
        DockPanel.SetDock(SessionStatusBar, Dock.Bottom);

        var reconnect = LayoutButton("Connect", Connect_Click);
        DockPanel.SetDock(reconnect, Dock.Right);
        DisconnectedNoticeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var noticeDock = new DockPanel();
        noticeDock.Children.Add(reconnect);
        noticeDock.Children.Add(DisconnectedNoticeText);
        DisconnectedNotice = new Border { Padding = new Thickness(10, 6, 10, 6), Child = noticeDock, Visibility = Visibility.Collapsed };
        DockPanel.SetDock(DisconnectedNotice, Dock.Bottom);

        SideColumn = new ColumnDefinition { Width = new GridLength(290) };
        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition());
        main.ColumnDefinitions.Add(SideColumn);

        Workspace = new Canvas { ClipToBounds = true };
        Workspace.SizeChanged += Workspace_SizeChanged;

        var closeFind = LayoutButton("×", CloseOutputSearch_Click);
        FindTextBox = new TextBox { MinWidth = 180, Margin = new Thickness(4, 0, 0, 0) };
        FindTextBox.TextChanged += FindTextChanged;
        FindTextBox.PreviewKeyDown += FindText_KeyDown;
        FindMatchCase = new CheckBox { Content = "Match case", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        FindMatchCase.Checked += FindTextChanged;
        FindMatchCase.Unchecked += FindTextChanged;
        FindStatusText = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var findPanel = new StackPanel { Orientation = Orientation.Horizontal };
        findPanel.Children.Add(closeFind);
        findPanel.Children.Add(FindTextBox);
        findPanel.Children.Add(LayoutButton("Previous", FindPrevious_Click));
        findPanel.Children.Add(LayoutButton("Next", FindNext_Click));
        findPanel.Children.Add(FindMatchCase);
        findPanel.Children.Add(FindStatusText);
        FindBar = new Border { Padding = new Thickness(6), Child = findPanel, Visibility = Visibility.Collapsed };
        FindBar.SetResourceReference(Border.BackgroundProperty, "Charcoal");

        Output = new RichTextBox { IsReadOnly = true, IsInactiveSelectionHighlightEnabled = true, BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Output.SetResourceReference(BackgroundProperty, "TerminalSurface");
        Output.SetResourceReference(ForegroundProperty, "TerminalText");
        Output.SizeChanged += Output_SizeChanged;
        Grid.SetRow(Output, 1);

        ReadingNoticeText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var readingPanel = new StackPanel { Orientation = Orientation.Horizontal };
        readingPanel.Children.Add(ReadingNoticeText);
        readingPanel.Children.Add(LayoutButton("Resume", ResumeOutput_Click));
        ReadingNotice = new Border { Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(8), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Child = readingPanel, Visibility = Visibility.Collapsed };
        ReadingNotice.SetResourceReference(Border.BackgroundProperty, "Charcoal");
        Grid.SetRow(ReadingNotice, 1);

        ReadingColumn = new Grid();
        ReadingColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ReadingColumn.RowDefinitions.Add(new RowDefinition());
        ReadingColumn.Children.Add(FindBar);
        ReadingColumn.Children.Add(Output);
        ReadingColumn.Children.Add(ReadingNotice);
        ReadingColumn.SetResourceReference(Panel.BackgroundProperty, "Ink");
        TerminalFrame = new Border { Child = ReadingColumn };
        TerminalFrame.SetResourceReference(Border.BackgroundProperty, "Charcoal");

        WargalePauseIcon = new System.Windows.Shapes.Path { Width = 10, Height = 12, Stretch = Stretch.Uniform, Data = Geometry.Parse("M0,0 H3 V12 H0 Z M7,0 H10 V12 H7 Z") };
        WargalePauseIcon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Text");
        WargalePauseButton = new Button { Content = WargalePauseIcon, Padding = new Thickness(6, 3, 6, 3), Visibility = Visibility.Collapsed };
        WargalePauseButton.Click += WargalePause_Click;
        DockPanel.SetDock(WargalePauseButton, Dock.Left);
        var send = LayoutButton("Send", Send_Click);
        DockPanel.SetDock(send, Dock.Right);
        HiddenInputButton = LayoutButton("Hidden Input", ReviewHiddenInput_Click);
        HiddenInputButton.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(HiddenInputButton, Dock.Right);
        CommandPrompt = new TextBlock { Text = ">", Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(CommandPrompt, Dock.Left);

        CommandBox = new TextBox { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
        CommandBox.PreviewKeyDown += CommandBox_KeyDown;
        CommandBox.TextChanged += CommandBox_CaretChanged;
        CommandBox.SelectionChanged += CommandBox_CaretChanged;
        CommandBox.SizeChanged += CommandBox_CaretChanged;
        StaticCaret = new Border { Width = 2, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        CommandInputHost = new Grid();
        CommandInputHost.Children.Add(CommandBox);
        CommandInputHost.Children.Add(StaticCaret);

        var commandDock = new DockPanel();
        commandDock.Children.Add(WargalePauseButton);
        commandDock.Children.Add(send);
        commandDock.Children.Add(HiddenInputButton);
        commandDock.Children.Add(CommandPrompt);
        commandDock.Children.Add(CommandInputHost);
        CommandFrame = new Border { Padding = new Thickness(6), Child = commandDock };
        CommandFrame.SetResourceReference(Border.BackgroundProperty, "Charcoal");

        ControlStaging = new Grid { Visibility = Visibility.Collapsed };
        ControlStaging.Children.Add(TerminalFrame);
        ControlStaging.Children.Add(CommandFrame);

        var gmcpModule = new FrameworkElementFactory(typeof(TextBlock));
        gmcpModule.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Services.GmcpDisplayEntry.Module)));
        gmcpModule.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var gmcpPayload = new FrameworkElementFactory(typeof(TextBlock));
        gmcpPayload.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Services.GmcpDisplayEntry.Payload)));
        gmcpPayload.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        gmcpPayload.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var gmcpEntry = new FrameworkElementFactory(typeof(StackPanel));
        gmcpEntry.AppendChild(gmcpModule);
        gmcpEntry.AppendChild(gmcpPayload);
        GmcpList = new ListBox { BorderThickness = new Thickness(0), ItemTemplate = new DataTemplate { VisualTree = gmcpEntry } };
        ScrollViewer.SetHorizontalScrollBarVisibility(GmcpList, ScrollBarVisibility.Disabled);
        WorldName = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        var worldPanel = new StackPanel { Margin = new Thickness(8) };
        worldPanel.Children.Add(WorldName);
        worldPanel.Children.Add(LayoutButton("Clear Output", Clear_Click));
        SideTabs = new TabControl();
        SideTabs.Items.Add(new TabItem { Header = "GMCP", Content = GmcpList });
        SideTabs.Items.Add(new TabItem { Header = "World", Content = worldPanel });
        SideTabs.SetResourceReference(BackgroundProperty, "Charcoal");
        Grid.SetColumn(SideTabs, 1);

        ScriptGlowEffect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 0 };
        ScriptGlowBorder = new Border { BorderThickness = new Thickness(2), IsHitTestVisible = false, Effect = ScriptGlowEffect, Visibility = Visibility.Collapsed };
        ScriptGlowBorder.SetResourceReference(Border.BorderBrushProperty, "Gold");
        Grid.SetColumnSpan(ScriptGlowBorder, 2);

        main.Children.Add(Workspace);
        main.Children.Add(ControlStaging);
        main.Children.Add(SideTabs);
        main.Children.Add(ScriptGlowBorder);

        SessionRoot.Children.Add(SessionMenu);
        SessionRoot.Children.Add(SessionHeader);
        SessionRoot.Children.Add(ModeIndicators);
        SessionRoot.Children.Add(SessionStatusBar);
        SessionRoot.Children.Add(DisconnectedNotice);
        SessionRoot.Children.Add(main);
        Content = SessionRoot;
        RegisterElementNames();
    }

    /// <summary>
    /// Items can be MenuItems or Separators, added in the given order.
    /// </summary>
    private static MenuItem LayoutMenu(string header, params object[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    private static MenuItem LayoutMenuItem(string header, RoutedEventHandler click)
    {
        var item = new MenuItem { Header = header };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Every button gets the same left margin and padding.
    /// </summary>
    private static Button LayoutButton(string content, RoutedEventHandler click)
    {
        var button = new Button { Content = content, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
        button.Click += click;
        return button;
    }
}
