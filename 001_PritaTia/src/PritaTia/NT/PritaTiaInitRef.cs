using System;

namespace PritaTia.NT
{
    /// <summary>
    /// One streamed quote as recorded: price, when (UTC ticks) and for which instrument.
    /// </summary>
    public struct PritaTiaQuoteSample
    {
        /// <summary>No quote.</summary>
        public static readonly PritaTiaQuoteSample None = new PritaTiaQuoteSample();

        /// <summary>Quoted price.</summary>
        public double Price;
        /// <summary>UTC ticks when it arrived; 0 = never.</summary>
        public long Ticks;
        /// <summary>Full name of the instrument it was recorded for.</summary>
        public string Instrument;

        /// <summary>A sample of <paramref name="price"/> at <paramref name="ticks"/> for <paramref name="instrument"/>.</summary>
        public static PritaTiaQuoteSample Of(double price, long ticks, string instrument)
        {
            PritaTiaQuoteSample s;
            s.Price = price;
            s.Ticks = ticks;
            s.Instrument = instrument ?? "";
            return s;
        }
    }

    /// <summary>The reference price a resolve found, or not Ok.</summary>
    public sealed class PritaTiaInitReference
    {
        /// <summary>True when a usable fresh quote was found.</summary>
        public bool Ok { get; set; }
        /// <summary>The reference price; 0 when not Ok.</summary>
        public double Price { get; set; }
        /// <summary>Which quote gave it.</summary>
        public PritaTiaQuoteSource Source { get; set; }
        /// <summary>Data context the caller resolved in.</summary>
        public PritaTiaDataContext Context { get; set; }

        /// <summary>Readable name of <see cref="Source"/>.</summary>
        public string SourceName
        {
            get
            {
                switch (Source)
                {
                    case PritaTiaQuoteSource.Last:      return "Last";
                    case PritaTiaQuoteSource.BidAskMid: return "Bid/Ask mid";
                    case PritaTiaQuoteSource.Bid:       return "Bid";
                    case PritaTiaQuoteSource.Ask:       return "Ask";
                    default:                            return "none";
                }
            }
        }
    }

    /// <summary>
    /// Rules for the Calc / pending reference: which streamed quote counts, and for how long.
    /// </summary>
    public static class PritaTiaInitRef
    {
        /// <summary>Both names non-empty and equal, ignoring case and outer spaces.</summary>
        public static bool SameInstrument(string a, string b)
        {
            if (a == null || b == null) return false;
            string x = a.Trim();
            string y = b.Trim();
            if (x.Length == 0 || y.Length == 0) return false;
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A finite price above 0.</summary>
        public static bool IsUsable(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v > 0;
        }

        /// <summary>Why no live reference is available, for the given data context.</summary>
        public static string ContextMessage(PritaTiaDataContext context)
        {
            switch (context)
            {
                case PritaTiaDataContext.Live:
                    return "No fresh streamed quote for this instrument. Wait for the next tick and try again.";
                case PritaTiaDataContext.Playback:
                    return "Playback: no fresh quote from the playback feed. Start or resume playback and try again.";
                case PritaTiaDataContext.TickReplay:
                    return "The chart is replaying ticks from history, so there is no live quote yet. Wait for real-time data and try again.";
                case PritaTiaDataContext.Historical:
                    return "The chart is still loading historical data, so there is no live quote yet. Wait for real-time data and try again.";
                case PritaTiaDataContext.NoConnection:
                    return "No data connection. Connect market data and try again.";
                default:
                    return "No current market price is available. Connect market data and try again.";
            }
        }

        /// <summary>
        /// Short note of the data context, appended to a reference label. A live feed adds
        /// nothing, so no reference is labelled live; the other contexts keep their notes.
        /// </summary>
        public static string ContextSuffix(PritaTiaDataContext context)
        {
            switch (context)
            {
                case PritaTiaDataContext.Playback:     return " - playback";
                case PritaTiaDataContext.TickReplay:   return " - tick replay";
                case PritaTiaDataContext.Historical:   return " - historical";
                case PritaTiaDataContext.NoConnection: return " - no connection";
                default:                               return "";
            }
        }

        /// <summary>
        /// How long a streamed quote stays fresh, in seconds, following the chart period
        /// (<paramref name="periodKind"/> is the BarsPeriodType name, eg "Minute"): one bar of a
        /// time-based period, held to 30..300 s; 60 s for tick, volume, range and other bars.
        /// Playback clocks pause, so there the window is four times as long, at most 900 s.
        /// </summary>
        public static double FreshnessWindowSeconds(string periodKind, int periodValue, bool playback)
        {
            double n = Math.Max(1, periodValue);
            double seconds;
            switch ((periodKind ?? "").Trim().ToLowerInvariant())
            {
                case "second": seconds = n; break;
                case "minute": seconds = n * 60.0; break;
                case "day":
                case "week":
                case "month":
                case "year":   seconds = 300.0; break;
                default:       seconds = 60.0; break;
            }
            seconds = Math.Max(30.0, Math.Min(300.0, seconds));
            if (playback) seconds = Math.Min(900.0, seconds * 4.0);
            return seconds;
        }

        /// <summary>A window in seconds as DateTime ticks; 0 for a window that is not positive.</summary>
        public static long WindowTicks(double seconds)
        {
            if (!(seconds > 0)) return 0;
            // Capped at a day, far beyond any window, so the product never overflows.
            return (long)(Math.Min(seconds, 86400.0) * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// The reference from the streamed quotes. A sample counts only when it is for the
        /// chart's instrument, usable and not older than the window; a fresh Last wins, then the
        /// bid/ask mid, then the bid, then the ask. With none, the result is not Ok.
        /// </summary>
        public static PritaTiaInitReference Resolve(PritaTiaQuoteSample last, PritaTiaQuoteSample bid,
                                                    PritaTiaQuoteSample ask, string chart,
                                                    long nowTicks, long windowTicks)
        {
            bool lastOk = Fresh(last, chart, nowTicks, windowTicks);
            bool bidOk  = Fresh(bid,  chart, nowTicks, windowTicks);
            bool askOk  = Fresh(ask,  chart, nowTicks, windowTicks);

            if (lastOk) return Found(last.Price, PritaTiaQuoteSource.Last);
            if (bidOk && askOk) return Found((bid.Price + ask.Price) * 0.5, PritaTiaQuoteSource.BidAskMid);
            if (bidOk) return Found(bid.Price, PritaTiaQuoteSource.Bid);
            if (askOk) return Found(ask.Price, PritaTiaQuoteSource.Ask);
            return new PritaTiaInitReference();
        }

        static bool Fresh(PritaTiaQuoteSample s, string chart, long nowTicks, long windowTicks)
        {
            return s.Ticks > 0
                && SameInstrument(s.Instrument, chart)
                && IsUsable(s.Price)
                && nowTicks - s.Ticks <= windowTicks;
        }

        static PritaTiaInitReference Found(double price, PritaTiaQuoteSource source)
        {
            PritaTiaInitReference r = new PritaTiaInitReference();
            r.Ok = true;
            r.Price = price;
            r.Source = source;
            return r;
        }
    }
}
