/*
 * Tests terminal discovery and indicator deployment against folders built for the purpose:
 * MetaTrader data folders under AppData, and a NinjaTrader 8 install with its Custom folder under
 * Documents. Make joins the path parts, creates the folder and returns its path. The NinjaTrader
 * test checks that DeployAll copies the staged indicator on its first run and only reports it as
 * present on its second.
 */
using JalveTor.Core;

namespace JalveTor.Tests;

public class PlatformTests
{
    private static string Make(params string[] parts)
    {
        string p = Path.Combine(parts);
        Directory.CreateDirectory(p);
        return p;
    }

    [Fact]
    public void Scan_lists_metatrader_data_folders_and_skips_common()
    {
        string root = Path.Combine(TerminalScanner.AppData, "MetaQuotes", "Terminal");
        // A hash folder counts through its MQL4 or MQL5 subfolder; Common and a folder holding
        // neither must be skipped.
        Make(root, "aaaa1111", "MQL4");
        Make(root, "bbbb2222", "MQL5");
        Make(root, "Common", "MQL5");
        Make(root, "cccc3333", "other");
        var found = TerminalScanner.Scan();
        // The expected result lists MT5 before MT4, with the hashes upper-cased.
        Assert.Equal(new[] { ("MT5", "BBBB2222"), ("MT4", "AAAA1111") }, found.Select(t => (t.Platform, t.Hash)));
    }

    [Fact]
    public void Refresh_deploys_the_indicator_into_ninjatrader_once_and_then_finds_it_present()
    {
        string exeDir = Make(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NinjaTrader 8", "bin");
        // An empty NinjaTrader.exe under LocalApplicationData is enough for DetectNinjaTrader to
        // return an install, not null.
        File.WriteAllText(Path.Combine(exeDir, "NinjaTrader.exe"), "");
        string custom = Make(TerminalScanner.DocumentsPath, "NinjaTrader 8", "bin", "Custom");
        Assert.False(TerminalScanner.DetectNinjaTrader()!.IndicatorInstalled);

        // BelvaRix.dll staged in an nt8 folder beside the test binaries is what DeployAll copies;
        // the finally block deletes it so other tests don't find it.
        string staged = Path.Combine(Make(AppContext.BaseDirectory, "nt8"), "BelvaRix.dll");
        File.WriteAllText(staged, "payload");
        try
        {
            // No MetaTrader terminals are passed, and only the NinjaTrader action is checked.
            var first = PlatformDeploy.DeployAll(Array.Empty<TerminalInfo>());
            var nt = first.Actions.Single(a => a.Platform == "NinjaTrader8");
            Assert.Equal(("copied", Path.Combine(custom, "BelvaRix.dll")), (nt.Result, nt.Target));
            Assert.Equal("payload", File.ReadAllText(nt.Target));
            Assert.True(TerminalScanner.DetectNinjaTrader()!.IndicatorInstalled);

            // The second run finds the copied file and reports present instead of copying again.
            var second = PlatformDeploy.DeployAll(Array.Empty<TerminalInfo>());
            Assert.Equal("present", second.Actions.Single(a => a.Platform == "NinjaTrader8").Result);
        }
        finally { File.Delete(staged); }
    }
}
