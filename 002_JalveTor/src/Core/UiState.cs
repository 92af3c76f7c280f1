/*
 * Keeps the window's size, position and maximized flag, a transfers counter and the last chosen
 * platform and hash as indented JSON under the user's local app data folder. Load falls back to a
 * fresh instance whenever the file is missing or unreadable, and Save ignores any failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace JalveTor.Core;

/// <summary>
/// WHERE the window was standing, so a relaunch puts it back.
/// </summary>
public sealed class UiState
{
    public double Width { get; set; }
    public double Height { get; set; }
    public double Left { get; set; }
    public double Top { get; set; }
    public bool Maximized { get; set; }

    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalveTor");

    private static string FilePath => Path.Combine(Folder, "ui-state.json");

    public static UiState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<UiState>(File.ReadAllText(FilePath));
                // A file holding the JSON literal null deserializes to null, so it also falls back
                // to defaults.
                if (s != null) return s;
            }
        }
        catch { /* defaults */ }
        // Fresh defaults have zero size and position, TransfersLeft -1 and empty platform and
        // hash.
        return new UiState();
    }

    public void Save()
    {
        try
        {
            // Creates the folder on first save; an existing folder is left as is.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch { /* best effort */ }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Transfers left; -1 = unknown.</summary>
    public int TransfersLeft { get; set; } = -1;

    public string LastPlatform { get; set; } = "";
    public string LastHash { get; set; } = "";
}
