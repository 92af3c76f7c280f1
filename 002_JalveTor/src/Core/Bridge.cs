using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace JalveTor.Core;

/// <summary>
/// One chart session as its <c>state.txt</c> tells it (keys written by the indicator's
/// PublishBridge).
/// </summary>
public sealed class BridgeSession
{
    private readonly Dictionary<string, string> _values;

    private BridgeSession(Dictionary<string, string> values) => _values = values;

    public string SessionId => S("session");
    public string Platform => S("platform");
    public string TerminalHash => S("terminal");
    public string Account => S("account");
    public string Broker => S("broker");
    public string Symbol => S("symbol");
    public string Period => S("period");
    public string EaVersion => S("version");
    public string Plan => S("plan");
    public int Digits => (int)D("digits");
    public double Pip => D("pip");
    public double VolumeStep => D("volstep");
    public double Bid => D("bid");
    public double Ask => D("ask");
    public double Balance => D("balance");
    public double Equity => D("equity");
    public double FreeMargin => D("freemargin");
    public double Entry => D("entry");
    public double Sl => D("sl");
    public double Tp => D("tp");
    public double Lots => D("lots");
    public double RiskPercent => D("riskpct");
    public double MoneyRisk => D("moneyrisk");
    public int TradesToday => (int)D("tradestoday");
    public int MaxTrades => (int)D("maxtrades");
    public double DayPl => D("daypl");
    public double DailyLossPct => D("dailylosspct");
    public bool DailyBlocked => S("blocked") == "1";
    public bool OverrideOn => S("override") == "1";
    public bool CalcActive => S("calc") == "1";
    public bool PendMode => S("pend") == "1";
    public double PendEntry => D("pe");
    public double PendSl => D("psl");
    public double PendTp => D("ptp");
    public double PendLots => D("pendlots");
    public bool Licensed => S("licensed") == "1";
    public int OpenPositions => (int)D("openpos");

    /// <summary>Whole seconds since the indicator's last heartbeat.</summary>
    public long Age => Bridge.NowUtc() - (long)D("hb");
    public bool Fresh => Age >= 0 && Age <= 10;

    /// <summary>Short label of the chart: platform short name, symbol and period.</summary>
    public string Badge =>
        ((Platform.Equals("NinjaTrader8", StringComparison.OrdinalIgnoreCase) ? "NT8" : Platform) + " " + Symbol + " " + Period).Trim();

    private string S(string key) => _values.TryGetValue(key, out var s) ? s : "";

    private double D(string key) =>
        double.TryParse(S(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    internal static BridgeSession? Read(string stateFile)
    {
        var v = Bridge.ReadFile(stateFile);
        return v is null ? null : new BridgeSession(v);
    }
}

/// <summary>
/// The Manager's side of the file bridge to the chart indicators: sessions publish
/// <c>state.txt</c>, the Manager writes <c>req_&lt;id&gt;.txt</c> and waits for <c>res_&lt;id&gt;.txt</c>.
/// </summary>
public static class Bridge
{
    /// <summary>The shared bridge folder (the indicator's PritaTiaBridge.DefaultRoot()).</summary>
    public static string Root => Path.Combine(TerminalScanner.CommonFilesPath, "PritaTiaBridge");

    public static long NowUtc() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Every session folder whose state.txt reads.</summary>
    public static List<BridgeSession> AllSessions()
    {
        var list = new List<BridgeSession>();
        if (!Directory.Exists(Root)) return list;
        foreach (var dir in Directory.GetDirectories(Root))
        {
            var s = BridgeSession.Read(Path.Combine(dir, "state.txt"));
            if (s is not null) list.Add(s);
        }
        return list;
    }

    public static List<BridgeSession> LiveSessions() => AllSessions().Where(s => s.Fresh).ToList();

    /// <summary>
    /// Writes one request for the session and waits up to <paramref name="timeoutMs"/> for its
    /// answer; null when none came (the unanswered request is taken back).
    /// </summary>
    public static Dictionary<string, string>? Send(BridgeSession session, string cmd,
        IEnumerable<KeyValuePair<string, string>>? args, int timeoutMs)
    {
        string dir = Path.Combine(Root, session.SessionId);
        string id = Guid.NewGuid().ToString("N");
        var lines = new List<KeyValuePair<string, string>>
        {
            new("id", id), new("cmd", cmd),
            new("ts", NowUtc().ToString(CultureInfo.InvariantCulture)), new("symbol", session.Symbol)
        };
        if (args is not null) lines.AddRange(args);
        string req = Path.Combine(dir, "req_" + id + ".txt");
        WriteFile(req, lines);

        string res = Path.Combine(dir, "res_" + id + ".txt");
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        do
        {
            var answer = ReadFile(res);
            if (answer is not null)
            {
                TryDelete(res);
                return answer;
            }
            Thread.Sleep(50);
        } while (DateTime.UtcNow < until);
        TryDelete(req);
        return null;
    }

    public static string Get(Dictionary<string, string> dict, string key, string fallback) =>
        dict.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>Takes the oldest launch request and returns its session id, or null.</summary>
    public static string? PollLaunchRequest()
    {
        if (!Directory.Exists(Root)) return null;
        var file = new DirectoryInfo(Root).GetFiles("launch_*.txt").OrderBy(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (file is null) return null;
        TryDelete(file.FullName);
        return Path.GetFileNameWithoutExtension(file.Name).Substring("launch_".Length);
    }

    /// <summary>Removes sessions not fresh for an hour, and request/answer files older than a minute.</summary>
    public static void CollectGarbage()
    {
        if (!Directory.Exists(Root)) return;
        var now = DateTime.UtcNow;
        foreach (var dir in new DirectoryInfo(Root).GetDirectories())
        {
            try
            {
                var s = BridgeSession.Read(Path.Combine(dir.FullName, "state.txt"));
                if (s is null ? now - dir.LastWriteTimeUtc > TimeSpan.FromHours(1) : s.Age > 3600)
                {
                    dir.Delete(true);
                    continue;
                }
                foreach (var f in dir.GetFiles("re?_*.txt"))
                    if (now - f.LastWriteTimeUtc > TimeSpan.FromMinutes(1)) f.Delete();
            }
            catch { /* in use; next round */ }
        }
    }

    /// <summary>key=value lines of a complete file (one with end=1), or null.</summary>
    internal static Dictionary<string, string>? ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var v = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) v[line[..eq]] = line[(eq + 1)..];
            }
            return Get(v, "end", "") == "1" ? v : null;
        }
        catch { return null; }
    }

    private static void WriteFile(string path, IEnumerable<KeyValuePair<string, string>> lines)
    {
        var sb = new StringBuilder();
        foreach (var kv in lines)
            sb.Append(kv.Key).Append('=').Append(kv.Value.Replace("\r", " ").Replace("\n", " ")).Append('\n');
        sb.Append("end=1\n");
        File.WriteAllText(path + ".tmp", sb.ToString(), new UTF8Encoding(false));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* gone already */ }
    }
}
