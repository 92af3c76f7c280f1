// Stand-in for the NinjaTrader 8 host API, compile-time only; not the real thing.
// It declares just the bar series and market data that BelvaRix.cs uses, with the plainest
// bodies. At run time the host supplies the real types.
using System;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum MarketDataType { Last, Bid, Ask }

    // BelvaRix.cs only prints the period type, so no value is declared.
    public enum BarsPeriodType { }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class BarsSeries
    {
        public int Count { get; set; }
    }

    public class Bars
    {
        public int Count { get; set; }
        public bool IsInReplayMode { get; set; }
        public bool IsTickReplay { get; set; }
        public BarsSeries BarsSeries { get; set; }

        public double GetClose(int index) { return 0; }
    }

    public class MarketDataEventArgs : EventArgs
    {
        public Instrument Instrument { get; set; }
        public MarketDataType MarketDataType { get; set; }
        public double Price { get; set; }
    }
}
