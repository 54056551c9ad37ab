using System.Windows;
using Legend.Native.Services;

namespace Legend.Native;

public partial class TimerWindow : Window
{
    public TimerWindow()
    {
        InitializeComponent();
    }

    public bool StopRequested { get; private set; }

    internal TimerRequest? Request { get; private set; }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The fields go through the same parser and limits as a typed /TIMER command.
        var result = TimerCommand.Parse($"/TIMER \"{SecondsBox.Text.Trim()}\" \"{NameBox.Text.Trim()}\" \"{ColorBox.Text.Trim()}\"{(LoopBox.IsChecked == true ? " loop" : "")}");
        if (result is not { Kind: TimerCommandKind.Start, Request: { } request })
        {
            ErrorText.Text = result.Message;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Request = request;
        DialogResult = true;
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopRequested = true;
        DialogResult = true;
    }
}
