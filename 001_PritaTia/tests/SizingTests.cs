using System;
using PritaTia.NT;
using Xunit;

namespace PritaTia.Tests
{
    public class SizingTests
    {
        // ES-like future: 0.25 tick, 50 per point (12.5 per tick), whole contracts 1..10.
        static readonly PritaTiaSymbolSpec Es = new PritaTiaSymbolSpec
        {
            Name = "ES 12-25", TickSize = 0.25, PointValue = 50, Digits = 2,
            VolumeStep = 1, VolumeMin = 1, VolumeMax = 10, PipsMultiplier = 1
        };

        // EURUSD-like pair: 5 digits, 1.0 per tick, lots of 0.01 up to 50, 7 commission per lot.
        static PritaTiaSymbolSpec Fx(int digits, double mult)
        {
            return new PritaTiaSymbolSpec
            {
                Name = "EURUSD", IsForex = true, TickSize = Math.Pow(10, -digits), PointValue = Math.Pow(10, digits),
                Digits = digits, VolumeStep = 0.01, VolumeMin = 0.01, VolumeMax = 50, CommissionPerLot = 7, PipsMultiplier = mult
            };
        }

        [Theory]
        [InlineData(1230, 2)]     // 10 points = 40 ticks x 12.5 = 500 a contract: 2.46 floored to 2
        [InlineData(100000, 10)]  // 200 clamped to the max
        [InlineData(100, 1)]      // 0.2 floors to 0, raised to the min
        public void Future_lots_are_floored_to_the_step_and_clamped(double riskMoney, double lots)
        {
            Assert.Equal(lots, PritaTiaMath.LotsForRisk(Es, 5000, 4990, riskMoney));
            Assert.Equal(500, PritaTiaMath.LossPerLot(Es, 10));
        }

        [Fact]
        public void Forex_lots_follow_the_risk_money_with_commission()
        {
            double risk = PritaTiaMath.RiskMoney(10000, 1);
            Assert.Equal(100, risk);
            // 50 pips = 500 ticks x 1.0 + 7 = 507 a lot: 100 / 507 = 0.197 floored to 0.19
            Assert.Equal(0.19, PritaTiaMath.LotsForRisk(Fx(5, 1), 1.10000, 1.09500, risk));
            // 147.03 / 507 is exactly 0.29 lots, a whole number of steps, and must not floor to 0.28
            Assert.Equal(0.29, PritaTiaMath.LotsForRisk(Fx(5, 1), 1.10000, 1.09500, 147.03));
            Assert.Equal(0, PritaTiaMath.RiskMoney(0, 1));
            Assert.Equal(0, PritaTiaMath.RiskMoney(10000, -1));
        }

        [Fact]
        public void TP_follows_from_RR_on_either_side_and_snaps_to_the_tick()
        {
            Assert.Equal(5020, PritaTiaMath.TakeProfitFor(5000, 4990, 2));
            Assert.Equal(4985, PritaTiaMath.TakeProfitFor(5000, 5010, 1.5));
            Assert.Equal(2, PritaTiaMath.RrOf(5000, 4990, 5020));
            Assert.Equal(5000.25, PritaTiaMath.SnapPrice(Es, 5000.13));
            Assert.Equal(1.10002, PritaTiaMath.SnapPrice(Fx(5, 1), 1.100018));
        }

        [Fact]
        public void Pip_is_the_tick_for_futures_and_the_fx_pip_times_the_multiplier()
        {
            Assert.Equal(0.25, PritaTiaMath.PipSize(Es));
            Assert.Equal(0.0001, PritaTiaMath.PipSize(Fx(5, 1)), 12);
            Assert.Equal(0.001, PritaTiaMath.PipSize(Fx(5, 10)), 12);
            Assert.Equal(0.01, PritaTiaMath.PipSize(Fx(3, 1)), 12);
            Assert.Equal(0.0001, PritaTiaMath.PipSize(Fx(4, 1)), 12);
        }
    }

    public class ResolveTests
    {
        const string Chart = "ES 12-25";
        static readonly long Now = new DateTime(2025, 6, 2, 14, 0, 0, DateTimeKind.Utc).Ticks;

        static PritaTiaQuoteSample Q(double price, int ageSeconds, string instrument = Chart)
        {
            return PritaTiaQuoteSample.Of(price, Now - ageSeconds * TimeSpan.TicksPerSecond, instrument);
        }

        [Theory]
        [InlineData(1, " es 12-25 ", 1, 1, PritaTiaQuoteSource.Last, 5000.75)]       // fresh Last wins
        [InlineData(120, Chart, 1, 1, PritaTiaQuoteSource.BidAskMid, 5000.25)]       // stale Last: mid
        [InlineData(1, "NQ 12-25", 1, 120, PritaTiaQuoteSource.Bid, 5000.0)]         // other instrument ignored
        [InlineData(1, "NQ 12-25", 120, 1, PritaTiaQuoteSource.Ask, 5000.5)]
        [InlineData(120, Chart, 120, 120, PritaTiaQuoteSource.None, 0.0)]            // nothing fresh
        public void Resolve_takes_a_fresh_Last_then_the_mid_then_bid_then_ask(
            int lastAge, string lastInstrument, int bidAge, int askAge, PritaTiaQuoteSource source, double price)
        {
            PritaTiaInitReference r = PritaTiaInitRef.Resolve(Q(5000.75, lastAge, lastInstrument), Q(5000, bidAge), Q(5000.5, askAge),
                                                              Chart, Now, PritaTiaInitRef.WindowTicks(60));
            Assert.Equal(source != PritaTiaQuoteSource.None, r.Ok);
            Assert.Equal(source, r.Source);
            Assert.Equal(price, r.Price);
        }

        [Fact]
        public void Unusable_prices_and_empty_samples_never_count()
        {
            PritaTiaInitReference r = PritaTiaInitRef.Resolve(Q(double.NaN, 1), Q(0, 1), PritaTiaQuoteSample.None,
                                                              Chart, Now, PritaTiaInitRef.WindowTicks(60));
            Assert.False(r.Ok);
            Assert.False(PritaTiaInitRef.SameInstrument("", ""));
        }

        [Theory]
        [InlineData("Minute", 1, false, 60)]
        [InlineData("Second", 5, false, 30)]
        [InlineData("Minute", 60, false, 300)]
        [InlineData("Tick", 500, false, 60)]
        [InlineData("Minute", 1, true, 240)]
        public void The_freshness_window_follows_the_chart_period(string kind, int value, bool playback, double seconds)
        {
            Assert.Equal(seconds, PritaTiaInitRef.FreshnessWindowSeconds(kind, value, playback));
        }
    }
}
