/*
 * Runs the indicator's PritaTiaBridge and the Manager's Bridge in one process against the same
 * folder. A chart publishes its state, the Manager sees it as live, then sends a command that the
 * chart polls for and answers. Deinit must then remove the session. The second test requires both
 * parts to derive the same device hash.
 */
using JalveTor.Core;
using PritaTia.NT;

namespace JalveTor.Tests;

/// <summary>The Manager and the indicator through the shared bridge folder and the device hash.</summary>
public class TwoPartsTests
{
    [Fact]
    public async Task A_published_chart_is_live_and_takes_and_answers_the_managers_command()
    {
        // The id "nt8 chart:1" is looked up later as nt8_chart_1, so the space and the colon must
        // become underscores.
        var chart = new PritaTiaBridge(PritaTiaBridge.DefaultRoot(), "nt8 chart:1");
        Assert.True(chart.Init());
        // D(18000.25, 2) formats the bid to 2 digits, and Bridge must parse it back as 18000.25.
        chart.Publish("session=" + chart.SessionId + "\nplatform=NinjaTrader8\nsymbol=NQ 03-27\nbid=" +
                      PritaTiaBridge.D(18000.25, 2) + "\nlicensed=1\nhb=" + PritaTiaBridge.NowUtc() + "\nend=1\n");
        var session = Bridge.LiveSessions().Single(s => s.SessionId == "nt8_chart_1");
        Assert.Equal(("NQ 03-27", 18000.25, true), (session.Symbol, session.Bid, session.Licensed));

        // The task answers the first polled request and returns it, or returns null if Respond
        // fails or nothing arrives within about 2 s.
        var indicator = Task.Run(async () =>
        {
            for (int i = 0; i < 100; i++, await Task.Delay(20))
                foreach (var r in chart.Poll())
                    return chart.Respond(r.Id, true, "risk " + r.Risk + " on " + r.Symbol, "42") ? r : null;
            return null;
        });
        var answer = Bridge.Send(session, "risk", new[] { new KeyValuePair<string, string>("risk", "0.75") }, 4000);
        var taken = await indicator;
        Assert.Equal(("risk", "0.75"), (taken!.Cmd, taken.Risk));
        // The fourth argument given to Respond comes back in the answer as ticket.
        Assert.Equal(("1", "risk 0.75 on NQ 03-27", "42"), (answer!["ok"], answer["msg"], answer["ticket"]));

        chart.Deinit();
        Assert.DoesNotContain(Bridge.AllSessions(), s => s.SessionId == "nt8_chart_1");
    }

    [Fact]
    public void Both_parts_compute_the_same_device_hash() =>
        Assert.Equal(Fingerprint.DeviceHash(), PritaTiaLicense.DeviceHash());
}
