// Stand-in for the NinjaTrader 8 host API, compile-time only; not the real thing.
// It declares just the indicator base, its lifecycle and the drawing tool that BelvaRix.cs uses,
// with the plainest bodies. At run time the host supplies the real types.
using System;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Drawing;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
    public enum State { Undefined, SetDefaults, Configure, DataLoaded, Historical, Transition, Realtime, Terminated, Finalized }

    public enum Calculate { OnEachTick }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator
    {
        public State State { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }

        public Instrument Instrument { get; set; }
        public Bars Bars { get; set; }
        public Bars[] BarsArray { get; set; }
        public BarsPeriod BarsPeriod { get; set; }
        public int BarsInProgress { get; set; }
        public int CurrentBar { get; set; }
        public double[] High { get; set; }
        public double[] Low { get; set; }
        public double[] Close { get; set; }

        public ChartControl ChartControl { get; set; }
        public ChartPanel ChartPanel { get; set; }
        public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }
        protected virtual void OnMarketData(MarketDataEventArgs marketDataUpdate) { }
        protected virtual void OnConnectionStatusUpdate(ConnectionStatusEventArgs connectionStatusUpdate) { }
        protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
        public virtual void OnRenderTargetChanged() { }

        /// <summary>
        /// Print discards its text here; NinjaTrader writes it to the NinjaScript output window.
        /// </summary>
        public void Print(string text) { }
        public void RemoveDrawObject(string tag) { }
    }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    public class HorizontalLine
    {
        public bool IsLocked { get; set; }
        public bool IgnoresUserInput { get; set; }
        public bool IsInHitTest { get; set; }
    }

    public static class Draw
    {
        public static HorizontalLine HorizontalLine(Indicator owner, string tag, bool isAutoScale, double y,
                                                    System.Windows.Media.Brush brush, DashStyleHelper dashStyle, int width)
        {
            // Draws nothing and returns null here; NinjaTrader draws the line and returns it.
            return null;
        }
    }
}
