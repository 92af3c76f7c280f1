using System;
using System.IO;
using System.Linq;
using PritaTia.NT;
using Xunit;

namespace PritaTia.Tests
{
    public class BridgeTests : TempDir
    {
        PritaTiaBridge Open(string session)
        {
            PritaTiaBridge b = new PritaTiaBridge(Dir, session);
            Assert.True(b.Init());
            return b;
        }

        [Fact]
        public void Publish_replaces_state_txt_whole_and_Deinit_removes_the_session()
        {
            PritaTiaBridge b = Open("nt8_ES 12-25/x");
            Assert.Equal("nt8_ES_12-25_x", b.SessionId);
            string state = Path.Combine(Dir, b.SessionId, "state.txt");

            Assert.True(b.Publish("session=a\nhb=1\nend=1\n"));
            Assert.True(b.Publish("session=" + b.SessionId + "\nhb=2\nend=1\n"));
            Assert.Equal("session=nt8_ES_12-25_x\nhb=2\nend=1\n", File.ReadAllText(state));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(state)));   // no .tmp left

            b.Deinit();
            Assert.False(b.Ready);
            Assert.False(Directory.Exists(Path.GetDirectoryName(state)));
            Assert.False(b.Publish("end=1\n"));
        }

        [Fact]
        public void Poll_takes_complete_requests_and_Respond_writes_the_answer()
        {
            PritaTiaBridge b = Open("s1");
            string dir = Path.Combine(Dir, "s1");
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(dir, "req_" + id + ".txt"),
                "id=" + id + "\ncmd=risk\nts=1750000000\nsymbol=ES 12-25\nrisk=0.5\nend=1\n");
            File.WriteAllText(Path.Combine(dir, "req_half.txt"), "id=half\ncmd=open\n");

            PritaTiaRequest r = Assert.Single(b.Poll());
            Assert.Equal(new object[] { id, "risk", 1750000000L, "ES 12-25", "0.5" }, new object[] { r.Id, r.Cmd, r.Ts, r.Symbol, r.Risk });
            Assert.False(File.Exists(Path.Combine(dir, "req_" + id + ".txt")));
            Assert.True(File.Exists(Path.Combine(dir, "req_half.txt")));   // incomplete: left alone
            Assert.Empty(b.Poll());

            Assert.True(b.Respond(id, true, "Risk set\r\nto 0.50%", "42"));
            Assert.Equal("id=" + id + "\nok=1\nmsg=Risk set to 0.50%\nticket=42\nend=1\n",
                         File.ReadAllText(Path.Combine(dir, "res_" + id + ".txt")));
            Assert.True(b.Respond(id, false, "Bad risk value", ""));
            Assert.Contains("ok=0\n", File.ReadAllText(Path.Combine(dir, "res_" + id + ".txt")));
        }

        [Fact]
        public void SweepStale_removes_sessions_with_an_old_or_no_state()
        {
            foreach (string s in new[] { "fresh", "old", "none" }) Open(s);
            File.WriteAllText(Path.Combine(Dir, "fresh", "state.txt"), "end=1\n");
            File.WriteAllText(Path.Combine(Dir, "old", "state.txt"), "end=1\n");
            File.SetLastWriteTimeUtc(Path.Combine(Dir, "old", "state.txt"), DateTime.UtcNow.AddMinutes(-10));
            File.WriteAllText(Path.Combine(Dir, "launch_fresh.txt"), "end=1\n");

            Assert.Equal(2, PritaTiaBridge.SweepStale(Dir, 240));
            Assert.Equal(new[] { "fresh" }, Directory.GetDirectories(Dir).Select(Path.GetFileName).ToArray());
            Assert.True(File.Exists(Path.Combine(Dir, "launch_fresh.txt")));
        }

        [Theory]
        [InlineData(1.23456, 2, "1.23")]
        [InlineData(4500, 0, "4500")]
        [InlineData(double.NaN, 2, "0")]
        [InlineData(double.PositiveInfinity, 5, "0")]
        public void D_formats_invariant_with_fixed_decimals(double value, int digits, string text)
        {
            Assert.Equal(text, PritaTiaBridge.D(value, digits));
        }
    }
}
