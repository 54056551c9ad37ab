/*
 * Starts the WPF app either normally or in a verification mode chosen by command-line flags or the
 * LEGEND_VERIFY environment variable. A normal launch applies the saved theme and shows the main
 * window. The scoped modes for highlights, input and wargale skip the main window, run their
 * checks in an async method and shut down from there. The full regression opens a set of session
 * and tool windows, then runs parser, history, logging, scripting, appearance and window checks
 * from a one-shot dispatcher timer. Every verification path writes a key=value report to
 * native-window-smoke.txt and exits with 0 on pass, 1 on failure and 2 on a startup exception.
 */
using Legend.Native.Models;
using Legend.Native.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Legend.Native;

public partial class App : System.Windows.Application
{
    public App()
    {
        // Any crash that reaches this handler overwrites the report with passed=False, so a
        // harness reading the file never sees a stale pass. The empty catch keeps a failed write
        // from throwing out of the handler.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt"),
                    $"passed=False; unhandled={e.ExceptionObject}");
            }
            catch { }
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Each verify flag also sets LEGEND_VERIFY, so later checks only need to test the
        // variable. --verify-icons takes the full-regression path and branches off inside the
        // timer tick.
        if (e.Args.Contains("--verify-windows") || e.Args.Contains("--verify-icons") || e.Args.Contains("--verify-wargale") || e.Args.Contains("--verify-input") || e.Args.Contains("--verify-highlights"))
            Environment.SetEnvironmentVariable("LEGEND_VERIFY", "1");
        // Low-impact mode needs both variables set to 1. It forces software rendering for the
        // whole process and lowers the process priority. The Win32Exception from a refused
        // priority change is ignored, so the run continues at normal priority.
        if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1" &&
            Environment.GetEnvironmentVariable("LEGEND_VERIFY_LOW_IMPACT") == "1")
        {
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Win32Exception) { }
        }
        if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1")
        {
            // The new style is based on the current implicit Window style, so its setters are
            // kept. Windows become fully transparent, are not activated and stay out of the
            // taskbar, yet they still load and lay out so they can be inspected.
            var hiddenWindowStyle = new Style(typeof(Window), (Style)Resources[typeof(Window)]);
            hiddenWindowStyle.Setters.Add(new Setter(UIElement.OpacityProperty, 0.0));
            hiddenWindowStyle.Setters.Add(new Setter(Window.ShowActivatedProperty, false));
            hiddenWindowStyle.Setters.Add(new Setter(Window.ShowInTaskbarProperty, false));
            Resources[typeof(Window)] = hiddenWindowStyle;
        }
        // A style keyed by typeof(Window) is applied implicitly only to windows of exactly that
        // type, so the same style is copied to every concrete Window subclass in the assembly.
        // This runs after the hidden style is installed, so in verify mode all subclasses are
        // hidden too.
        foreach (var type in typeof(App).Assembly.GetTypes().Where(type =>
                     typeof(Window).IsAssignableFrom(type) && !type.IsAbstract))
            Resources[type] = Resources[typeof(Window)];
        if (e.Args.Contains("--verify-highlights"))
        {
            // No window is shown in the scoped modes, so the default shutdown mode could end the
            // app early. VerifyHighlights calls Shutdown itself when done. Its task is discarded
            // because the method catches its own exceptions.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = VerifyHighlights();
            return;
        }
        if (e.Args.Contains("--verify-input"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = VerifyInput();
            return;
        }
        if (e.Args.Contains("--verify-wargale"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = VerifyWargale();
            return;
        }
        try
        {
            // The saved settings are applied before MainWindow is constructed, so theme resources
            // already exist when its XAML loads.
            ThemeService.Apply(AppStore.Load().Settings);
            new MainWindow().Show();
            // A normal launch ends here and everything below runs only under verification.
            if (!e.Args.Contains("--verify-windows") && Environment.GetEnvironmentVariable("LEGEND_VERIFY") != "1") return;
            var loggingPath = Path.Combine(Environment.CurrentDirectory, "native-logger-smoke.txt");
            // Any log left by an earlier run is removed so the checks read only this run's output.
            if (File.Exists(loggingPath)) File.Delete(loggingPath);
            // Two logger sessions write to the same path. The check requires all three texts and
            // the Disconnected event to be present and the ESC character to be absent. That means
            // the second Start must append rather than overwrite, and ANSI escape codes must be
            // stripped from logged text.
            using (var logger = new SessionLogger())
            {
                logger.Start(loggingPath, "Verification");
                logger.WriteEvent("Connected");
                logger.WriteText("\u001b[32mWelcome back\u001b[0m\n");
                logger.WriteEvent("Disconnected");
                logger.WriteEvent("Connected");
                logger.WriteText("Second welcome\n");
            }
            using (var reopened = new SessionLogger())
            {
                reopened.Start(loggingPath, "Verification reopened");
                reopened.WriteText("Third welcome\n");
            }
            var loggingText = File.ReadAllText(loggingPath);
            File.Delete(loggingPath);
            var loggingOk = loggingText.Contains("Welcome back") && loggingText.Contains("Second welcome")
                && loggingText.Contains("Third welcome") && !loggingText.Contains("\u001b")
                && loggingText.Contains("Disconnected");
            // Both session windows share one store. Together with MainWindow and the five tool
            // windows this opens eight windows, which is the minimum the pass condition demands.
            var store = new AppStore();
            var first = new SessionWindow(new ConnectionProfile { Name = "Verification One" }, store)
            { Left = 120, Top = 100, Width = 900, Height = 620 };
            var second = new SessionWindow(new ConnectionProfile { Name = "Verification Two" }, store)
            { Left = 260, Top = 180, Width = 820, Height = 560 };
            first.Show();
            second.Show();
            new OptionsWindow(store).Show();
            var appearance = new AppearanceWindow(store);
            var highlights = new HighlightWindow(store, null);
            var aliases = new AliasWindow(store);
            // The script engine gets a send callback that does nothing, an echo callback that
            // discards text and a null third argument.
            var scripts = new ScriptWindow(
                new WizardScriptEngine(_ => Task.CompletedTask, _ => { }, null), store, Guid.NewGuid());
            appearance.Show();
            highlights.Show();
            aliases.Show();
            scripts.Show();
            // The checks run on the first tick, 800 ms after start, once the dispatcher has
            // processed the window loads. The tick stops the timer first, so the checks run only
            // once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            timer.Tick += async (_, _) =>
            {
                timer.Stop();
                // Snapshot of every open window, hidden ones included, used by the window-level
                // checks.
                var windows = System.Windows.Application.Current.Windows.Cast<Window>().ToList();
                // Icons-only mode reports only the icon result, marks
                // fullRegressionCompleted=False and exits without running the other checks.
                if (e.Args.Contains("--verify-icons") ||
                    Environment.GetEnvironmentVariable("LEGEND_VERIFY_ICONS_ONLY") == "1")
                {
                    var iconsOnly = WindowIconChecks.Run(windows);
                    var iconOutput = Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt");
                    File.WriteAllText(iconOutput,
                        $"passed={iconsOnly}; scope=Icons; windows={windows.Count}; windowIcons={iconsOnly}; fullRegressionCompleted=False");
                    Shutdown(iconsOnly ? 0 : 1);
                    return;
                }
                // Every open window must allow resizing, with or without a grip.
                var resizable = windows.All(w =>
                    w.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip);
                var visualWindows = windows.OfType<AppearanceWindow>().Any()
                    && windows.OfType<HighlightWindow>().Any()
                    && windows.OfType<AliasWindow>().Any()
                    && windows.OfType<ScriptWindow>().Any();
                // Previous walks back from the newest entry: "look", then "north". Next then walks
                // forward: "look", and one step past the end gives the empty string.
                var history = new CommandHistory(new List<string> { "north", "look" });
                var historyOk = history.Previous("") == "look" && history.Previous("") == "north"
                    && history.Next("") == "look" && history.Next("") == "";
                // Red (SGR 31) must become one segment with the expected hex foreground. The reset
                // must end it, leaving " safe" as a second segment.
                var ansi = new AnsiParser().Parse("\u001b[31mDanger\u001b[0m safe");
                var ansiOk = ansi.Count == 2 && ansi[0].Text == "Danger" && ansi[0].Foreground == "#D76C6C" &&
                             ansi[1].Text == " safe";
                var telnet = new TelnetParser();
                // Telnet IAC SB (255 250) opens a subnegotiation that is still unfinished when the
                // first chunk ends. The parser must carry it across calls: the second chunk
                // finishes it with IAC SE (255 240). The expected result is text "A" and then "B",
                // plus exactly one subnegotiation whose Data is "Room", without the option byte.
                var telnetFrame = telnet.Process([(byte)'A', 255, 250, 201, (byte)'R']);
                var telnetResidual = telnet.Process([(byte)'o', (byte)'o', (byte)'m', 255, 240, (byte)'B']);
                var telnetOk = telnetFrame.Text.SequenceEqual([(byte)'A']) &&
                               telnetResidual.Text.SequenceEqual([(byte)'B']) &&
                               telnetResidual.Subnegotiations.Count == 1 &&
                               System.Text.Encoding.ASCII.GetString(telnetResidual.Subnegotiations[0].Data) == "Room";
                // The async checks are awaited one after another, so they never overlap on the UI
                // thread.
                var scriptingOk = await VerifyWizardScript();
                var scriptRegressions = await ScriptRegressionChecks.Run();
                var timerScripts = await first.VerifyTimerScriptAsync();
                var inputFeatures = await InputFeatureChecks.Run();
                var floatingControls = FloatingControlChecks.Run();
                var wizardConnection = await WizardConnectionChecks.Run();
                var functionKeys = await FunctionKeyChecks.Run();
                var iconChecks = WindowIconChecks.Run(windows);
                // The & operator binds tighter than &&, so the whole expression is a plain
                // conjunction and every flag must be true. Eight windows with at least seven
                // distinct titles are also required.
                var passed = iconChecks & functionKeys & wizardConnection & floatingControls & scriptRegressions & timerScripts & inputFeatures
                             && windows.Count >= 8 && resizable && visualWindows
                             && windows.Select(w => w.Title).Distinct().Count() >= 7 && ansiOk & telnetOk & historyOk
                             && loggingOk & scriptingOk;
                var output = Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt");
                // Every flag is written separately so a failing check can be identified from the
                // report alone.
                File.WriteAllText(output,
                    $"passed={passed}; windows={windows.Count}; visualWindows={visualWindows}; titles={string.Join(" | ", windows.Select(w => w.Title))}; resizable={resizable}; ansi={ansiOk}; telnetChunking={telnetOk}; history={historyOk}; loggingAppend={loggingOk}; wizardScript={scriptingOk}; timerScripts={timerScripts}; inputFeatures={inputFeatures}; scriptRegressions={scriptRegressions}; floatingControls={floatingControls}; wizardConnection={wizardConnection}; functionKeys={functionKeys}; windowIcons={iconChecks}");
                Shutdown(passed ? 0 : 1);
            };
            // The catch below covers only the synchronous setup up to this point. Exceptions
            // thrown later inside the tick handler are not caught there.
            timer.Start();
        }
        catch (Exception ex)
        {
            // Setup failures are reported with the exception text and exit code 2, which keeps
            // them apart from check failures (1).
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt"),
                $"passed=False; startup-error={ex}");
            Shutdown(2);
        }
    }

    /// <summary>
    /// The send callback records each command. When "look north" is sent, it feeds "Obvious exits:
    /// south" back to the engine 30 ms later on a pool thread, so the text arrives while the script
    /// waits in matchwait. The engine variable is declared before it is assigned so the lambda can
    /// refer to it.
    /// </summary>
    private static async Task<bool> VerifyWizardScript()
    {
        var sent = new List<string>();
        var echoed = "";
        WizardScriptEngine? engine = null;
        engine = new WizardScriptEngine(command =>
        {
            sent.Add(command);
            if (command == "look north")
                _ = Task.Run(async () =>
                {
                    await Task.Delay(30);
                    engine?.Feed("Obvious exits: south");
                });
            return Task.CompletedTask;
        }, text => echoed += text, null);
        // Trace: gosub setup sets direction to north and the counter to 1+1=2, then returns. The
        // script sends "look north", waits for "Obvious exits", jumps to seen, sees %c = 2 and
        // goes to done. It then echoes "done" plus %1, the quoted argument "alpha beta" kept as
        // one word.
        await engine.RunAsync("""
                              gosub setup
                              put look %direction
                              match seen Obvious exits
                              matchwait
                              seen:
                              if %c = 2 then goto done
                              echo wrong
                              exit
                              setup:
                              setvariable direction north
                              counter set 1
                              counter add 1
                              return
                              done:
                              echo done %1
                              exit
                              """, "\"alpha beta\"");
        // Exactly one command may be sent and the wrong branch must not echo. The appearance
        // checks run only after the script checks.
        return sent.SequenceEqual(["look north"]) && echoed.Contains("done alpha beta") && !echoed.Contains("wrong")
               && VerifyAppearance();
    }

    /// <summary>
    /// A fixed theme makes the color checks repeatable. The sound check runs only if the
    /// synchronous checks passed. An exception is appended to the errors file and leaves passed
    /// false, but the report is still written and Shutdown is still called.
    /// </summary>
    private async Task VerifyHighlights()
    {
        var passed = false;
        try
        {
            ThemeService.Apply(new Legend.Native.Models.LegendSettings
            {
                Theme = "verdant",
                NightMode = true
            });
            passed = HighlightColorChecks.Run() && HighlightSelectionChecks.Run() && WordSelectionChecks.Run();
            if (passed) passed = await HighlightSoundChecks.Run();
        }
        catch (Exception ex)
        {
            var output = Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt");
            File.AppendAllText(output, ex + "\n");
        }

        // Records whether low-impact software rendering was active during the run.
        var lowImpact = System.Windows.Media.RenderOptions.ProcessRenderMode ==
                        System.Windows.Interop.RenderMode.SoftwareOnly;
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt"),
            $"passed={passed}; scope=Highlights; softwareRendering={lowImpact}; fullRegressionCompleted=False");
        Shutdown(passed ? 0 : 1);
    }

    /// <summary>
    /// Same pattern as VerifyHighlights: function keys are checked first, then command sending only
    /// if they passed.
    /// </summary>
    private async Task VerifyInput()
    {
        var passed = false;
        try
        {
            ThemeService.Apply(new Legend.Native.Models.LegendSettings
            {
                Theme = "verdant",
                NightMode = true
            });
            passed = await FunctionKeyChecks.Run();
            if (passed) passed = await CommandSendingChecks.Run();
        }
        catch (Exception ex)
        {
            var output = Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt");
            File.AppendAllText(output, ex + "\n");
        }

        var lowImpact = System.Windows.Media.RenderOptions.ProcessRenderMode ==
                        System.Windows.Interop.RenderMode.SoftwareOnly;
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt"),
            $"passed={passed}; scope=Input; softwareRendering={lowImpact}; fullRegressionCompleted=False");
        Shutdown(passed ? 0 : 1);
    }

    /// <summary>
    /// Same pattern, but the result is written both as JSON and as the usual text report.
    /// </summary>
    private async Task VerifyWargale()
    {
        var passed = false;
        try
        {
            ThemeService.Apply(new Legend.Native.Models.LegendSettings
            {
                Theme = "verdant",
                NightMode = true
            });
            passed = await WargaleModeChecks.Run();
        }
        catch (Exception exception)
        {
            var output = Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt");
            File.AppendAllText(output, exception + "\n");
        }

        var lowImpact = System.Windows.Media.RenderOptions.ProcessRenderMode ==
                        System.Windows.Interop.RenderMode.SoftwareOnly;
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "wargale-field-checks.json"),
            System.Text.Json.JsonSerializer.Serialize(new { passed, scope = "Wargale mode, field controls, protocol and layout checks", softwareRendering = lowImpact, fullRegressionCompleted = false }));
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "native-window-smoke.txt"),
            $"passed={passed}; scope=Wargale; softwareRendering={lowImpact}; fullRegressionCompleted=False");
        Shutdown(passed ? 0 : 1);
    }

    /// <summary>
    /// Applies each of the four themes in day and night mode, then one custom settings object,
    /// checking the resources ThemeService produces. The original settings are restored and the
    /// event handler removed even if a check throws.
    /// </summary>
    private static bool VerifyAppearance()
    {
        var themes = new[] { "atlas", "ember", "verdant", "moonlit" };
        var initial = ThemeService.CurrentSettings;
        var changes = 0;
        Action onAppearanceChanged = () => changes++;
        ThemeService.AppearanceChanged += onAppearanceChanged;
        var allThemesPassed = true;
        var lightAccentPassed = false;
        var typographyPassed = false;
        var controlStylePassed = false;
        var densityPassed = false;
        var readingWidthPassed = false;
        var translucencyPassed = false;
        var sessionWeightPassed = false;
        var commandTextPassed = false;
        var framePassed = false;
        try
        {
            // Eight combinations in all. Each needs a DrawingBrush background and terminal text
            // with contrast of at least 4.5 against the terminal surface composited over Ink. The
            // semantic colors need at least 3.0 against Ink, and the command accent at least 4.5
            // against the composited command surface.
            allThemesPassed = themes.All(theme => new[] { true, false }.All(night =>
            {
                var settings = new Legend.Native.Models.LegendSettings
                {
                    Theme = theme, NightMode = night, UseTexture = true, TextureOpacity = 0.20
                };
                ThemeService.Apply(settings);
                var terminalText = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources[
                    "TerminalText"]).Color;
                var terminal = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["TerminalSurface"])
                    .Color;
                var ink = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["Ink"]).Color;
                var commandAccent = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources[
                    "CommandTextAccent"]).Color;
                var commandSurface = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources[
                    "CommandSurface"]).Color;
                var semanticContrast = new[] { "Success", "Danger", "Info" }.All(key =>
                    ThemeService.ContrastRatio(
                        ((System.Windows.Media.SolidColorBrush)Application.Current.Resources[key]).Color, ink) >= 3.0);
                return ThemeService.CreateBackground(settings) is System.Windows.Media.DrawingBrush &&
                       ThemeService.ContrastRatio(terminalText, ThemeService.Composite(terminal, ink)) >= 4.5 &&
                       semanticContrast && ThemeService.Composite(commandSurface, ink) is var commandComposited &&
                       ThemeService.ContrastRatio(commandAccent, commandComposited) >= 4.5;
            }));
            ThemeService.Apply(new Legend.Native.Models.LegendSettings
            {
                AccentColor = "#F4E6B6", UiFont = "Verdana", UiFontSize = 17, UiDensity = "spacious",
                CornerRadius = 10, ReadingWidth = 900, TerminalOpacity = 0.65, TerminalFontWeight = "semibold",
                CommandTextStyle = "muted", TerminalFrameStyle = "defined"
            });
            var accent = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["Gold"])
                .Color;
            var accentOn = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["AccentOn"])
                .Color;
            // A pale accent must still get an AccentOn color that reaches contrast 4.5 against it.
            lightAccentPassed = ThemeService.ContrastRatio(accent, accentOn) >= 4.5;
            typographyPassed = Application.Current.Resources["UiFontSize"] is double size
                               && Math.Abs(size - 17) < 0.01
                               && Application.Current.Resources["UiFontFamily"] is System.Windows.Media.FontFamily
                                   family && family.Source == "Verdana";
            // With CornerRadius 10 the checks expect ControlRadius 10 and PanelRadius 13.
            // "spacious" density is expected to give padding of 18 left and 11 top.
            controlStylePassed =
                Application.Current.Resources["ControlRadius"] is System.Windows.CornerRadius controlRadius
                && Math.Abs(controlRadius.TopLeft - 10) < 0.01
                && Application.Current.Resources["PanelRadius"] is System.Windows.CornerRadius panelRadius
                && Math.Abs(panelRadius.TopLeft - 13) < 0.01;
            densityPassed =
                Application.Current.Resources["ControlPadding"] is System.Windows.Thickness padding
                && Math.Abs(padding.Left - 18) < 0.01 && Math.Abs(padding.Top - 11) < 0.01;
            // All on an empty sequence is true, so these window checks pass vacuously when no
            // SessionWindow is open. In the full regression two are open.
            readingWidthPassed = Application.Current.Windows.OfType<SessionWindow>().All(window =>
                window.FindName("ReadingColumn") is System.Windows.FrameworkElement column &&
                Math.Abs(column.MaxWidth - 900) < 0.01);
            var overlay = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["TerminalSurface"])
                .Color;
            // TerminalOpacity 0.65 should lower the surface alpha below 200. Only then is
            // Composite tested: alpha 128 white over black gives R = 255 × 128 / 255 = 128. If the
            // alpha stays at 200 or above, translucencyPassed stays false.
            if (overlay.A < 200)
            {
                overlay = ThemeService.Composite(System.Windows.Media.Color.FromArgb(128, 255, 255, 255),
                    System.Windows.Media.Colors.Black);
                translucencyPassed = overlay.R == 128;
            }
            sessionWeightPassed = Application.Current.Windows.OfType<SessionWindow>().All(window =>
                window.FindName("Output") is System.Windows.Controls.Control output &&
                output.FontWeight == FontWeights.SemiBold);
            var muted = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["Muted"])
                .Color;
            commandTextPassed = Application.Current.Windows.OfType<SessionWindow>().All(window =>
                window.FindName("CommandBox") is System.Windows.Controls.Control command &&
                command.Foreground is System.Windows.Media.SolidColorBrush brush && brush.Color == muted);
            framePassed = Application.Current.Windows.OfType<SessionWindow>().All(window =>
                window.FindName("TerminalFrame") is System.Windows.Controls.Border border &&
                border.BorderThickness.Left == 1 && border.BorderBrush is System.Windows.Media.SolidColorBrush
                    borderBrush && borderBrush.Color == accent);
        }
        finally
        {
            // Restoring happens before unsubscribing, so the restore is counted: 4 themes × 2
            // modes + 1 custom apply + 1 restore = 10 changes.
            ThemeService.Apply(initial);
            ThemeService.AppearanceChanged -= onAppearanceChanged;
        }

        return allThemesPassed && lightAccentPassed && typographyPassed && controlStylePassed &&
               densityPassed && readingWidthPassed && translucencyPassed && sessionWeightPassed && commandTextPassed
               && framePassed &&
               changes == themes.Length * 2 + 2 &&
               Math.Abs(ThemeService.ContrastRatio(System.Windows.Media.Colors.White, System.Windows.Media.Colors.Black) - 21) <
               0.01 &&
               ThemeService.TryColor("#C17DFF", out _) && !ThemeService.TryColor("not-a-color", out _);
    }
}
