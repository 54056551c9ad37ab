using System.Windows;

namespace Legend.Native;

public partial class TextPromptWindow : Window
{
    public string? Answer { get; private set; }

    public TextPromptWindow(string title, string message, string label, string initial = "")
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        AnswerLabel.Content = label;
        AnswerBox.Text = initial;
        AnswerBox.SelectAll();
        Loaded += (_, _) => AnswerBox.Focus();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Answer = AnswerBox.Text;
        DialogResult = true;
    }
}
