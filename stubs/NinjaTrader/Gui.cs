// Stand-in for the NinjaTrader 8 host API, compile-time only; not the real thing.
// It declares just the chart pieces that BelvaRix.cs uses, with the plainest bodies. The chart
// control is a WPF control for its mouse events, cursor and dispatcher. At run time the host
// supplies the real types.
using System.Windows.Controls;

namespace NinjaTrader.Gui.Chart
{
    public class ChartControl : Control
    {
        public bool IsYAxisDisplayedRight { get; set; }
        public double AxisYRightWidth { get; set; }
        public double CanvasRight { get; set; }
    }

    public class ChartPanel
    {
        public double MinValue { get; set; }
        public double MaxValue { get; set; }
        public double ActualHeight { get; set; }
    }

    public class ChartScale
    {
        public double MinValue { get; set; }
        public double MaxValue { get; set; }

        public float GetYByValue(double value) { return 0; }
        public double GetValueByYWpf(double y) { return 0; }
    }
}

namespace NinjaTrader.Gui.Drawing
{
    public enum DashStyleHelper { Solid, Dash, DashDot }
}
