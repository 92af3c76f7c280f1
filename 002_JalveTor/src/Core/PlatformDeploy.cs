using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalveTor.Core
{
    /// <summary>
    /// One file the deploy either copied or found already in place.
    /// ("Already in place", not "up to date": nothing is overwritten, so
    /// an older file that differs from the bundled one is reported honestly
    /// as present rather than pretended-current.)
    /// </summary>
    public sealed record DeployAction(
        string Platform,
        string File,
        string Target,
        string Result); // "copied" | "present" | "failed"

    /// <summary>
    /// The outcome of a deploy: every file action plus free-text notes.
    /// </summary>
    public sealed class DeployReport
    {
        /// <summary>
        /// Every file touched by a deploy lands here exactly once, so the counts below always add
        /// up to Actions.Count.
        /// </summary>
        public List<DeployAction> Actions { get; } = new();
        public List<string> Notes { get; } = new();

        /// <summary>
        /// These compare against the exact lowercase strings CopyIfMissing writes; a changed
        /// spelling there silently drops the file from every count.
        /// </summary>
        public int Copied => Actions.Count(a => a.Result == "copied");
        public int AlreadyPresent => Actions.Count(a => a.Result == "present");
        public int Failed => Actions.Count(a => a.Result == "failed");

        public string Describe()
        {
            // Platforms are listed in the order they first appear, once each, e.g. "3 file(s)
            // deployed, 1 already in place (MT5, cTrader)".
            var platforms = Actions.Select(a => a.Platform).Distinct().ToList();
            string s = $"{Copied} file(s) deployed";
            if (AlreadyPresent > 0) s += $", {AlreadyPresent} already in place";
            if (Failed > 0) s += $", {Failed} failed";
            if (platforms.Count > 0) s += $" ({string.Join(", ", platforms)})";
            return s;
        }
    }

    /// <summary>
    /// Puts the PritaTia calculators onto this machine during Manager setup:
    /// MetaTrader 4/5, cTrader and NinjaTrader 8.
    ///
    /// An existing target file is never overwritten: it is left as it is and
    /// reported as already present, whether or not its content matches this
    /// build.
    /// </summary>
    public static class PlatformDeploy
    {
        private const string Ea5 = "PritaTiaPanel.ex5";
        private const string Ea4 = "PritaTiaPanel.ex4";
        private const string Nt8 = "BelvaRix.dll";

        /// <summary>
        /// Place every platform's calculator in its location, without
        /// overwriting a file that already exists there:
        /// <list type="bullet">
        /// <item>MetaTrader: into every terminal we can find or infer from
        /// install folders, as PritaTiaPanel.ex4 (MQL4) or PritaTiaPanel.ex5
        /// (MQL5), both into Experts\PritaTia and into Experts;</item>
        /// <item>cTrader (when installed): the .cs sources always, and the
        /// .algo too when a compiled build is staged in the bundle;</item>
        /// <item>NinjaTrader 8: BelvaRix.dll into bin\Custom.</item>
        /// </list>
        /// Payloads are located by file name under the Manager's folder (its
        /// own folder, ea/, ctrader/, nt8/, then a few levels up).
        /// </summary>
        public static DeployReport DeployAll(IReadOnlyList<TerminalInfo> terminals)
        {
            var report = new DeployReport();

            // MetaTrader
            foreach ((string platform, string dataPath) in MetaTraderTargets(terminals))
            {
                bool isMt4 = platform == "MT4";
                string mqlFolder = isMt4 ? "MQL4" : "MQL5";
                string fileName = isMt4 ? Ea4 : Ea5;
                string experts = Path.Combine(dataPath, mqlFolder, "Experts");
                // A data folder without an Experts folder for its platform is skipped with no
                // note, so it never appears in the report.
                if (!Directory.Exists(experts)) continue;

                // The payload is looked up again for each terminal; when it is missing, each
                // affected data folder gets its own note.
                string? payload = FindPayload(fileName);
                if (payload == null)
                {
                    report.Notes.Add($"{fileName} is not staged beside the Manager - nothing deployed into {dataPath}");
                    continue;
                }
                // The same payload goes to two places, Experts\PritaTia and Experts itself, and
                // each gets its own action entry.
                CopyIfMissing(payload, Path.Combine(experts, "PritaTia"), fileName, platform, report);
                CopyIfMissing(payload, experts, fileName, platform, report);
            }

            // cTrader
            if (!Directory.Exists(TerminalScanner.CAlgoPath) && TerminalScanner.DetectCTrader() == null)
            {
                report.Notes.Add("cTrader is not on this PC - nothing deployed for it.");
            }
            else
            {
                // Sources go into a nested PritaTiaCalculator\PritaTiaCalculator folder under the
                // cTrader sources path.
                string sources = Path.Combine(TerminalScanner.CTraderSourcesPath, "PritaTiaCalculator", "PritaTiaCalculator");
                foreach (string f in CTraderSources)
                {
                    string? src = FindPayload(f);
                    if (src == null)
                    {
                        report.Notes.Add($"{f} is not staged beside the Manager - cTrader sources not deployed.");
                        // The first missing source stops the loop; files copied before it stay in
                        // place, and the later ones are not tried.
                        break;
                    }
                    CopyIfMissing(src, sources, f, "cTrader", report);
                }

                // The PritaTiaCalculator name is preferred, and PritaTia.algo is only used when it
                // is absent; the found file keeps its own name at the target.
                string? algo = FindPayload("PritaTiaCalculator.algo") ?? FindPayload("PritaTia.algo");
                if (algo == null)
                {
                    report.Notes.Add(
                        "No compiled cBot (.algo) is staged beside the Manager - cTrader will compile the sources itself.");
                }
                else
                {
                    string algoName = Path.GetFileName(algo);
                    CopyIfMissing(algo, TerminalScanner.CTraderRobotsPath, algoName, "cTrader", report);
                    // The same .algo is also placed beside the PritaTia sources, so one payload
                    // yields up to two cTrader actions.
                    CopyIfMissing(algo, TerminalScanner.CTraderPritaTiaSourcePath, algoName, "cTrader", report);
                }
            }

            // NinjaTrader 8
            string nt8Custom = TerminalScanner.DetectNinjaTrader()?.CustomPath
                ?? Path.Combine(TerminalScanner.DocumentsPath, "NinjaTrader 8", "bin", "Custom");
            // When no NinjaTrader install is detected, the default Documents path is used, and a
            // missing folder counts as not installed.
            if (!Directory.Exists(nt8Custom))
            {
                report.Notes.Add("NinjaTrader 8 Custom folder is not on this PC - NinjaTrader is not installed.");
            }
            else
            {
                string? dll = FindPayload(Nt8);
                if (dll == null)
                {
                    report.Notes.Add($"{Nt8} is not staged beside the Manager - NinjaTrader not deployed.");
                }
                else
                {
                    CopyIfMissing(dll, nt8Custom, Nt8, "NinjaTrader8", report);
                }
            }

            return report;
        }

        // ------------------------------------------------------------------
        // MetaTrader targets
        // ------------------------------------------------------------------

        /// <summary>
        /// Every MetaTrader installation as seen by the deployer: which
        /// platform it runs and where its terminal data folder lives. Each
        /// data folder is yielded once.
        /// </summary>
        private static IEnumerable<(string Platform, string DataPath)> MetaTraderTargets(
            IReadOnlyList<TerminalInfo> terminals)
        {
            // Paths are compared case-insensitively but not normalised, so the same folder written
            // with a trailing slash would be yielded twice.
            var seen = new List<string>();
            foreach (TerminalInfo t in terminals)
            {
                if (t.Platform is not ("MT4" or "MT5")) continue;
                // Terminals from the caller come first, so their platform label wins over the one
                // inferred from folders below.
                if (seen.Any(p => Same(p, t.DataPath))) continue;
                seen.Add(t.DataPath);
                yield return (t.Platform, t.DataPath);
            }
            // Also sweep the install folders and registry data folders for
            // terminals the list above didn't include.
            var dirs = new List<string>();
            // A failing scan only loses its own candidates; the caller's terminals have already
            // been yielded by this point.
            try { dirs.AddRange(TerminalScanner.ScanInstallDirectories()); } catch (Exception) { /* best-effort */ }
            try { dirs.AddRange(TerminalScanner.ScanRegistryDataFolders()); } catch (Exception) { /* best-effort */ }
            foreach (string dir in dirs)
            {
                // Only folders holding MQL4\Experts or MQL5\Experts count; MQL4 is checked first,
                // so a folder with both is treated as MT4.
                string? platform = PlatformOfDataFolder(dir);
                if (platform == null) continue;
                if (seen.Any(p => Same(p, dir))) continue;
                seen.Add(dir);
                yield return (platform, dir);
            }
        }

        private static bool Same(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string? PlatformOfDataFolder(string dir)
        {
            if (Directory.Exists(Path.Combine(dir, "MQL4", "Experts"))) return "MT4";
            if (Directory.Exists(Path.Combine(dir, "MQL5", "Experts"))) return "MT5";
            return null;
        }

        // ------------------------------------------------------------------
        // Source locations
        // ------------------------------------------------------------------

        /// <summary>
        /// Find a file in a bundled payload folder, searching this Manager's
        /// own folder first, then its ea/ctrader/nt8 subfolders, then walking
        /// up to eight levels up (dist, ea, nt8, ctrader and build output
        /// folders at each level).
        /// </summary>
        private static string? FindPayload(string fileName)
        {
            foreach (string root in PayloadRoots())
            {
                try
                {
                    string candidate = Path.Combine(root, fileName);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (Exception) { /* best-effort */ }
            }
            return null;
        }

        private static IEnumerable<string> PayloadRoots()
        {
            string baseDir = AppContext.BaseDirectory;
            yield return baseDir;
            yield return Path.Combine(baseDir, "ea");
            yield return Path.Combine(baseDir, "ctrader");
            yield return Path.Combine(baseDir, "nt8");
            var dir = new DirectoryInfo(baseDir);
            // The walk stops early at the drive root, so a shallow install gives fewer than eight
            // levels.
            for (int i = 0; i < 8 && dir?.Parent != null; i++)
            {
                dir = dir.Parent;
                string d = dir.FullName;
                yield return Path.Combine(d, "dist");
                yield return Path.Combine(d, "ea");
                yield return Path.Combine(d, "nt8");
                yield return Path.Combine(d, "ctrader");
                yield return Path.Combine(d, "ctrader", "bin", "Release", "net6.0");
                yield return Path.Combine(d, "src", "NinjaTrader", "bin");
            }
        }

        // ------------------------------------------------------------------
        // The one shared non-destructive copy
        // ------------------------------------------------------------------

        /// <summary>
        /// The single copy path used by every deploy step: at
        /// <paramref name="targetDir"/>, an existing <paramref name="fileName"/>
        /// is ALWAYS left untouched and recorded as present, whatever it
        /// contains. Otherwise the bundled payload is written and recorded as
        /// copied; a failure is recorded with a note.
        /// </summary>
        private static void CopyIfMissing(
            string source,
            string targetDir,
            string fileName,
            string platform,
            DeployReport report)
        {
            string target = Path.Combine(targetDir, fileName);
            try
            {
                // An existing file, whatever its content or age, is never replaced; it is only
                // recorded as present.
                if (File.Exists(target))
                {
                    report.Actions.Add(new DeployAction(platform, fileName, target, "present"));
                    return;
                }
                Directory.CreateDirectory(targetDir);
                // Because overwrite is false, a file that appears between the check and the copy
                // throws here and is recorded as failed instead of being replaced.
                File.Copy(source, target, overwrite: false);
                report.Actions.Add(new DeployAction(platform, fileName, target, "copied"));
            }
            catch (Exception ex)
            {
                // Only the exception type name goes into the note, not its message.
                report.Actions.Add(new DeployAction(platform, fileName, target, "failed"));
                report.Notes.Add(
                    $"{platform}: {fileName} could not be written to {target} ({ex.GetType().Name}).");
            }
        }

        // ------------------------------------------------------------------
        // cTrader
        // ------------------------------------------------------------------

        private static readonly string[] CTraderSources =
        {
            "PritaTiaCalculator.cs", "PritaTiaBridge.cs",
            "PritaTiaCalculator.csproj", "GlobalUsings.cs",
        };
    }
}
