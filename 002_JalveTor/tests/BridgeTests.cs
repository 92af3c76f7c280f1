/*
 * Exercises the file-based bridge between the Manager and chart sessions by writing state files
 * straight into Bridge.Root and checking what Bridge reads back. WriteState fakes a chart's
 * state.txt and is reused by other tests. Each test uses its own session name, and lookups filter
 * by that id, so tests sharing the root folder stay apart. The tests cover liveness by heartbeat
 * age, refusal of a file cut off before its end line, a request and response round trip against a
 * fake responder task, one-shot launch requests, and removal of old sessions and stale request
 * files.
 */
using System.Text;
using JalveTor.Core;

namespace JalveTor.Tests;

public class BridgeTests
{
    /// <summary>
    /// Writes a complete state.txt as a chart would, with hb in the same unit Bridge.NowUtc returns
    /// and a closing end=1 line; UTF8Encoding(false) keeps a byte-order mark from preceding the
    /// first key.
    /// </summary>
    internal static void WriteState(string session, long hb, string symbol = "ES 03-27")
    {
        string dir = Path.Combine(Bridge.Root, session);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "state.txt"),
            $"session={session}\nplatform=NinjaTrader8\nterminal=ABCD\naccount=0\nsymbol={symbol}\nperiod=Minute 1\n" +
            $"digits=2\nentry=4500.25\nsl=4495.5\nlots=3\nriskpct=0.5\ncalc=1\npend=0\nlicensed=1\nplan=pro\nopenpos=1\nhb={hb}\nend=1\n",
            new UTF8Encoding(false));
    }

    [Fact]
    public void A_fresh_state_file_is_a_live_session_with_its_values_and_a_stale_one_is_not()
    {
        // The stale session's heartbeat is 60 behind now, which the test expects to fall outside
        // the live window while AllSessions still lists it.
        WriteState("live1", Bridge.NowUtc());
        WriteState("stale1", Bridge.NowUtc() - 60);
        var s = Bridge.LiveSessions().Single(x => x.SessionId == "live1");
        // terminal=ABCD surfaces as TerminalHash, riskpct as RiskPercent and openpos as
        // OpenPositions.
        Assert.Equal(("NinjaTrader8", "ABCD", "ES 03-27", "Minute 1", "pro"), (s.Platform, s.TerminalHash, s.Symbol, s.Period, s.Plan));
        // Lots is compared as 3.0, so lots=3 in the file must read back as a double.
        Assert.Equal((2, 4500.25, 4495.5, 3.0, 0.5, 1), (s.Digits, s.Entry, s.Sl, s.Lots, s.RiskPercent, s.OpenPositions));
        // calc=1 and licensed=1 must read as true and pend=0 as false.
        Assert.True(s.CalcActive && s.Licensed && !s.PendMode);
        // Badge is expected to shorten NinjaTrader8 to NT8 and join it with symbol and period by
        // single spaces.
        Assert.Equal("NT8 ES 03-27 Minute 1", s.Badge);
        Assert.DoesNotContain(Bridge.LiveSessions(), x => x.SessionId == "stale1");
        Assert.Contains(Bridge.AllSessions(), x => x.SessionId == "stale1");
    }

    [Fact]
    public void A_state_file_without_its_end_line_is_not_read()
    {
        WriteState("half1", Bridge.NowUtc());
        string path = Path.Combine(Bridge.Root, "half1", "state.txt");
        // Only the end=1 line is removed, so the file is otherwise complete; the session must
        // still be missing even from AllSessions.
        File.WriteAllText(path, File.ReadAllText(path).Replace("end=1\n", ""));
        Assert.DoesNotContain(Bridge.AllSessions(), x => x.SessionId == "half1");
    }

    [Fact]
    public async Task Send_returns_the_answer_of_the_chart_or_null_when_none_comes()
    {
        WriteState("send1", Bridge.NowUtc());
        var session = Bridge.LiveSessions().Single(x => x.SessionId == "send1");
        string dir = Path.Combine(Bridge.Root, "send1");
        // The responder plays the chart: it takes the first req_*.txt, reads its id line, deletes
        // the request and writes res_<id>.txt whose msg echoes every request line joined by
        // commas.
        var responder = Task.Run(async () =>
        {
            // The delay sits in the loop's increment part, so it runs after each continue and the
            // first check happens at once; polling stops after about 2 s (100 × 20 ms).
            for (int i = 0; i < 100; i++, await Task.Delay(20))
            {
                var req = Directory.GetFiles(dir, "req_*.txt").FirstOrDefault();
                if (req is null) continue;
                var lines = File.ReadAllLines(req);
                File.Delete(req);
                // [3..] drops the "id=" prefix.
                string id = lines.First(l => l.StartsWith("id="))[3..];
                File.WriteAllText(Path.Combine(dir, "res_" + id + ".txt"), $"id={id}\nok=1\nmsg={string.Join(",", lines)}\nend=1\n");
                return;
            }
        });
        var answer = Bridge.Send(session, "risk", new[] { new KeyValuePair<string, string>("risk", "0.5") }, 4000);
        await responder;
        Assert.NotNull(answer);
        Assert.Equal("1", Bridge.Get(answer!, "ok", ""));
        // The echo shows a cmd line in the request, and the session's symbol line followed
        // directly by the extra pair and then end=1.
        Assert.Contains("cmd=risk,", Bridge.Get(answer!, "msg", ""));
        Assert.Contains("symbol=ES 03-27,risk=0.5,end=1", Bridge.Get(answer!, "msg", ""));
        // Send is expected to delete the response file it read.
        Assert.Empty(Directory.GetFiles(dir, "res_*.txt"));

        // No responder runs now, so Send must give up after the 200 timeout, return null and
        // remove its own request file.
        Assert.Null(Bridge.Send(session, "calc", null, 200));
        Assert.Empty(Directory.GetFiles(dir, "req_*.txt"));
    }

    [Fact]
    public void A_launch_request_is_returned_once_and_old_sessions_are_collected()
    {
        // Root may not exist yet if this test runs first.
        Directory.CreateDirectory(Bridge.Root);
        File.WriteAllText(Path.Combine(Bridge.Root, "launch_chart7.txt"), "session=chart7\nend=1\n");
        // The first poll yields the session named in the launch file and consumes it, so the
        // second poll finds nothing.
        Assert.Equal("chart7", Bridge.PollLaunchRequest());
        Assert.Null(Bridge.PollLaunchRequest());

        // A heartbeat 7200 behind marks old1 for removal; keep1 is current but holds a request
        // file backdated 5 minutes that collection must delete while leaving the folder.
        WriteState("old1", Bridge.NowUtc() - 7200);
        WriteState("keep1", Bridge.NowUtc());
        string oldReq = Path.Combine(Bridge.Root, "keep1", "req_x.txt");
        File.WriteAllText(oldReq, "end=1\n");
        File.SetLastWriteTimeUtc(oldReq, DateTime.UtcNow.AddMinutes(-5));
        Bridge.CollectGarbage();
        Assert.False(Directory.Exists(Path.Combine(Bridge.Root, "old1")));
        Assert.True(Directory.Exists(Path.Combine(Bridge.Root, "keep1")));
        Assert.False(File.Exists(oldReq));
    }
}
