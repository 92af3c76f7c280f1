using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace JalveTor.Core;

/// <summary>One local MetaTrader terminal: its folder and the 32-char hex hash that names it.</summary>
public sealed record TerminalInfo(string Platform, string DataPath, string Hash);

/// <summary>
/// Finds every MetaTrader terminal on this machine. The folder name under
/// %APPDATA%\MetaQuotes\Terminal is the terminal's 32-char hex hash.
/// </summary>
public static class TerminalScanner
{
    public static string AppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string CommonFilesPath =>
        Path.Combine(AppData, "MetaQuotes", "Terminal", "Common", "Files");

    public static string DocumentsPath =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public static string CAlgoPath => Path.Combine(DocumentsPath, "cAlgo");
    public static string CTraderSourcesPath => Path.Combine(CAlgoPath, "Sources", "Robots");
    public static string CTraderRobotsPath => Path.Combine(CAlgoPath, "Robots");
    public static string CTraderPritaTiaSourcePath => Path.Combine(CTraderSourcesPath, "PritaTia");

    /// <summary>
    /// Checks the Program Files folders for MetaTrader installs.
    /// </summary>
    public static IReadOnlyList<string> ScanInstallDirectories()
    {
        var found = new List<string>();

        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        // GetFolderPath returns an empty string when the folder does not exist, so empty roots are
        // dropped before listing.
        foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r)))
        {
            foreach (var dir in SafeDirectories(root))
            {
                // The same folder can come back through both Program Files roots on a 32-bit
                // system, hence the case-insensitive duplicate check.
                if (IsMetaTraderInstall(dir) && !found.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    found.Add(dir);
            }
        }

        return found;
    }

    private static bool IsMetaTraderInstall(string dir)
    {
        try
        {
            if (File.Exists(Path.Combine(dir, "terminal.exe")) ||
                File.Exists(Path.Combine(dir, "terminal64.exe")))
                return true;
        }
        catch { /* fall through to the folder-shape check */ }

        // Reached also when the exe check throws; a folder with MQL4\Experts or MQL5\Experts
        // counts even without an exe.
        return Directory.Exists(Path.Combine(dir, "MQL4", "Experts")) ||
               Directory.Exists(Path.Combine(dir, "MQL5", "Experts"));
    }

    /// <summary>
    /// Data folders named in HKCU\Software\MetaQuotes\Terminal, one subkey per terminal.
    /// Values are taken as paths only when they point at a real data folder.
    /// </summary>
    public static IReadOnlyList<string> ScanRegistryDataFolders()
    {
        var found = new List<string>();
        var paths = new[]
        {
            @"Software\MetaQuotes\Terminal",
            @"Software\WOW6432Node\MetaQuotes\Terminal"
        };
        foreach (var root in paths)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(root);
                if (key is null) continue;
                foreach (var terminalHash in key.GetSubKeyNames())
                {
                    using var sub = key.OpenSubKey(terminalHash);
                    if (sub is null) continue;
                    foreach (var name in sub.GetValueNames())
                    {
                        // Non-string values such as DWORDs are skipped; only string values can
                        // name a folder.
                        if (sub.GetValue(name) is not string s) continue;
                        if (string.IsNullOrWhiteSpace(s) || !Directory.Exists(s)) continue;
                        // An existing folder that has none of MQL4, MQL5, config or bases is still
                        // rejected, so unrelated path values are ignored.
                        if (!LooksLikeDataFolder(s)) continue;
                        if (!found.Contains(s, StringComparer.OrdinalIgnoreCase))
                            found.Add(s);
                    }
                }
            }
            catch { /* registry access can fail (policy); deep scan still runs */ }
        }
        return found;
    }

    /// <summary>
    /// Finds cTrader installs from the Windows uninstall registry entries, which
    /// catches installs outside the folders checked directly. Only the registry
    /// entries are read; a folder counts when it holds cTrader.exe.
    /// </summary>
    public static IReadOnlyList<string> ScanCTraderRegistry()
    {
        var found = new List<string>();
        var hives = new[] { Registry.LocalMachine, Registry.CurrentUser };
        var uninstallRoots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        foreach (var hive in hives)
        {
            foreach (var root in uninstallRoots)
            {
                try
                {
                    using var key = hive.OpenSubKey(root);
                    if (key is null) continue;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        using var entry = key.OpenSubKey(sub);
                        if (entry is null) continue;
                        var name = entry.GetValue("DisplayName") as string ?? string.Empty;
                        // A DisplayName containing either "ctrader" or "spotware" in any case
                        // qualifies; a missing name becomes empty and is skipped.
                        if (name.IndexOf("ctrader", StringComparison.OrdinalIgnoreCase) < 0 &&
                            name.IndexOf("spotware", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // InstallLocation and DisplayIcon may both point at the same folder; the
                        // duplicate check below keeps one.
                        foreach (var raw in new[]
                                 {
                                     entry.GetValue("InstallLocation") as string,
                                     entry.GetValue("DisplayIcon") as string
                                 })
                        {
                            var folder = NormaliseToFolder(raw);
                            if (folder is null) continue;
                            if (!File.Exists(Path.Combine(folder, "cTrader.exe"))) continue;
                            if (!found.Contains(folder, StringComparer.OrdinalIgnoreCase))
                                found.Add(folder);
                        }
                    }
                }
                catch { /* registry access can fail (policy); other sources still run */ }
            }
        }
        return found;
    }

    /// <summary>Registry values are often an exe path (with an icon index after a comma) or a folder.</summary>
    private static string? NormaliseToFolder(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim().Trim('"');
        var comma = s.IndexOf(',');
        // Only a comma after the first character cuts the string, e.g. "C:\x\cTrader.exe,0"
        // becomes "C:\x\cTrader.exe"; the quotes are trimmed again because they may sit inside the
        // comma.
        if (comma > 0) s = s.Substring(0, comma).Trim().Trim('"');
        if (s.Length == 0) return null;
        try
        {
            // A file path yields its parent folder; a folder path is kept as is.
            if (File.Exists(s)) return Path.GetDirectoryName(s);
            if (Directory.Exists(s)) return s;
        }
        catch { /* invalid path characters */ }
        return null;
    }

    /// <summary>Names of the cBot folders.</summary>
    public static IReadOnlyList<string> ScanCTraderRobots()
    {
        var found = new List<string>();
        var roots = new[]
        {
            CTraderRobotsPath,
            Path.Combine(CAlgoPath, "Data", "cBots")
        };
        foreach (var root in roots)
        {
            // Names from both roots are merged, so a cBot present in both appears once, compared
            // case-insensitively.
            foreach (var dir in SafeDirectories(root))
            {
                var name = Path.GetFileName(dir);
                if (string.IsNullOrEmpty(name)) continue;
                if (!found.Contains(name, StringComparer.OrdinalIgnoreCase))
                    found.Add(name);
            }
        }
        return found;
    }

    /// <summary>
    /// Reads the terminal folders off disk. No process is ever launched.
    /// </summary>
    public static IReadOnlyList<TerminalInfo> Scan()
    {
        var found = new List<TerminalInfo>();

        var terminalRoot = Path.Combine(AppData, "MetaQuotes", "Terminal");
        if (!Directory.Exists(terminalRoot))
            return found;

        // Skip the shared Common folder and anything that is not shaped like a data folder.
        foreach (var dir in SafeDirectories(terminalRoot))
        {
            var name = Path.GetFileName(dir);
            // Common holds shared files for all terminals and is not a terminal of its own.
            if (string.IsNullOrEmpty(name) || name.Equals("Common", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!LooksLikeDataFolder(dir))
                continue;

            var platform = Directory.Exists(Path.Combine(dir, "MQL4")) ? "MT4"
                        : Directory.Exists(Path.Combine(dir, "MQL5")) ? "MT5"
                        : "MT";

            // The folder name is upper-cased as the hash, so a hash held elsewhere in another case
            // still matches a TerminalInfo.
            found.Add(new TerminalInfo(platform, dir, name.ToUpperInvariant()));
        }

        // MT5 first, then MT4, each group by hash so the picker reads in a stable order.
        return found
               .OrderBy(t => t.Platform == "MT5" ? 0 : t.Platform == "MT4" ? 1 : 2)
               .ThenBy(t => t.Hash, StringComparer.Ordinal)
               .ToList();
    }

    /// <summary>
    /// Any listing failure, such as a missing or access-denied folder, yields an empty list instead
    /// of an exception.
    /// </summary>
    private static IEnumerable<string> SafeDirectories(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>cTrader install on this PC; the most recently written cTrader.exe wins.</summary>
    public static CTraderInfo? DetectCTrader()
    {
        var found = new List<string>();
        foreach (var dir in SafeDirectories(Path.Combine(
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Spotware", "cTrader")))
        {
            var exe = Path.Combine(dir, "cTrader.exe");
            if (File.Exists(exe)) found.Add(exe);
        }
        foreach (var folder in new[]
        {
            @"C:\Program Files\Spotware cTrader",
            @"C:\Program Files (x86)\Spotware cTrader",
            @"C:\Program Files\cTrader"
        })
        {
            var exe = Path.Combine(folder, "cTrader.exe");
            if (File.Exists(exe)) found.Add(exe);
        }

        // Installs elsewhere, found through the uninstall registry
        foreach (var fromRegistry in ScanCTraderRegistry())
        {
            var exe = Path.Combine(fromRegistry, "cTrader.exe");
            if (File.Exists(exe)) found.Add(exe);
        }

        // The same exe may be listed more than once from different sources; ordering by newest
        // write time picks one, and unreadable times sort last.
        var exePath = found
            .OrderByDescending(p =>
            {
                try { return File.GetLastWriteTimeUtc(p); }
                catch { return DateTime.MinValue; }
            })
            .FirstOrDefault();
        // No candidate exe found anywhere means no cTrader result.
        if (exePath is null) return null;

        var version = string.Empty;
        try
        {
            // FileVersion can be null; the version is then empty rather than null.
            version = FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? string.Empty;
        }
        catch { /* no readable version — leave it empty */ }
        return new CTraderInfo(exePath, version);
    }

    public static NinjaTraderInfo? DetectNinjaTrader()
    {
        var found = new List<string>();
        // The custom folder is reported even when it does not exist; IndicatorInstalled is then
        // false.
        var customPath = Path.Combine(DocumentsPath, "NinjaTrader 8", "bin", "Custom");

        foreach (var folder in new[]
        {
            @"C:\Program Files\NinjaTrader 8",
            @"C:\Program Files (x86)\NinjaTrader 8",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NinjaTrader 8")
        })
        {
            var exe = Path.Combine(folder, "bin", "NinjaTrader.exe");
            if (File.Exists(exe)) found.Add(exe);
        }

        // Newest write time wins among the three candidate folders; an unreadable time ranks last.
        var exePath = found
            .OrderByDescending(p =>
            {
                try { return File.GetLastWriteTimeUtc(p); }
                catch { return DateTime.MinValue; }
            })
            .FirstOrDefault();
        if (exePath is null) return null;

        var version = string.Empty;
        try
        {
            version = FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? string.Empty;
        }
        catch { /* no readable version — leave it empty */ }

        var indicator = false;
        try
        {
            // Only the presence of BelvaRix.dll in the custom folder is checked, not its
            // version.
            indicator = File.Exists(Path.Combine(customPath, "BelvaRix.dll"));
        }
        catch { /* unreadable custom folder — not fatal */ }

        return new NinjaTraderInfo(exePath, version, customPath, indicator);
    }

    /// <summary>
    /// Any one of these four subfolders is enough to count as a data folder.
    /// </summary>
    private static bool LooksLikeDataFolder(string dir) =>
        Directory.Exists(Path.Combine(dir, "MQL5")) ||
        Directory.Exists(Path.Combine(dir, "MQL4")) ||
        Directory.Exists(Path.Combine(dir, "config")) ||
        Directory.Exists(Path.Combine(dir, "bases"));

    public sealed record CTraderInfo(string InstallPath, string Version);

    public sealed record NinjaTraderInfo(string InstallPath, string Version, string CustomPath, bool IndicatorInstalled);
}
