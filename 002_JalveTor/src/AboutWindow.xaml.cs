/*
 * Runs the about dialog. It fills the version line from the assembly version and opens the support
 * address from the clicked element's Tag as a mail link. It also opens the legal PDFs through the
 * shell, reporting any failure in a message box.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace JalveTor;

/// <summary>
/// Version line plus the support contact and the Privacy / EULA document links.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        WindowFrame.ApplyRoundedCorners(this, dialog: true);
        var v = typeof(AboutWindow).Assembly.GetName().Version;
        VerText.Text = "Version " + (v?.ToString(3) ?? "2.1.5") +
                       "   ·   .NET 8   ·   Windows x64";
        // Open at the top of the legal text every time.
        Loaded += (_, _) => BodyScroll.ScrollToTop();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // A missing or non-string Tag becomes an empty string, and the click then does nothing.
        var address = (sender as FrameworkElement)?.Tag as string ?? string.Empty;
        if (address.Length == 0) return;
        try
        {
            // UseShellExecute lets the system's mailto handler open the link. If that fails, the
            // catch shows the address so the user can write by hand.
            Process.Start(new ProcessStartInfo("mailto:" + address + "?subject=PritaTia%20support")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not open your mail app.\n\nWrite to: " + address + "\n\n(" + ex.Message + ")",
                "PritaTia support", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Privacy_Click(object sender, RoutedEventArgs e) => OpenDoc("PRIVACY.pdf");
    private void Eula_Click(object sender, RoutedEventArgs e) => OpenDoc("EULA.pdf");

    /// <summary>
    /// Opens a legal PDF from the docs folder beside the exe, or from beside
    /// the exe itself.
    /// </summary>
    private void OpenDoc(string fileName)
    {
        try
        {
            // The docs subfolder is checked before the exe's own folder. The first file that
            // exists is opened and the method returns.
            foreach (var candidate in new[]
            {
                Path.Combine(AppContext.BaseDirectory, "docs", fileName),
                Path.Combine(AppContext.BaseDirectory, fileName),
            })
            {
                if (!File.Exists(candidate)) continue;
                Process.Start(new ProcessStartInfo(candidate) { UseShellExecute = true });
                return;
            }
            // Reached only when neither candidate path exists.
            MessageBox.Show("The full documents ship with the installer (docs folder).",
                "PritaTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the document: " + ex.Message,
                "PritaTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
