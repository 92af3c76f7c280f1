/*
 * Shows a log window over a list shared by reference with its creator. The text box is built from
 * the list once. Append only writes to the box, and Clear empties both the box and the shared
 * list.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalveTor;

/// <summary>
/// Live operation log. Backed by the same list as the main panel's activity
/// band, so nothing is duplicated.
/// </summary>
public partial class ActivityWindow : Window
{
    private readonly List<string> _lines;

    public ActivityWindow(List<string> sharedLines)
    {
        InitializeComponent();
        WindowFrame.ApplyRoundedCorners(this, dialog: true);
        _lines = sharedLines;
        Reload();
    }

    private void Reload()
    {
        // Each line gets a trailing newline, so ["a","b"] becomes "a\nb\n", the same format Append
        // produces.
        LogBox.Text = string.Concat(_lines.Select(l => l + Environment.NewLine));
        LogBox.ScrollToEnd();
    }

    public void Append(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(LogBox.Text); } catch { }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The list is shared, so clearing it here also empties it for the other holder.
        _lines.Clear();
        LogBox.Clear();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
