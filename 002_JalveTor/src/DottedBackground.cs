using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalveTor
{
    // Sci-fi world map coordinate grid: latitude rows bunching toward the
    // horizon, longitude meridians converging to it, and dots that swim
    // along them. Rendered via DrawingContext so it costs almost nothing.
    public sealed class DottedBackground : FrameworkElement
    {
        // Precomputed dot brushes bucketed by opacity so this stays allocation
        // free at runtime. Index 0 is fully transparent; indices 1..16 map to
        // opacity 1/16..1. The per-dot fade is baked into the brush's alpha
        // channel.
        private const double Gap = 26.0; // world coordinate grid pitch (px)
        private const int Levels = 16;
        private static readonly Brush[] DotBrushes = BuildBuckets(Color.FromRgb(255, 255, 255));
        private static readonly Brush[] AccentBrushes = BuildBuckets(Color.FromRgb(49, 233, 129));
        private static readonly Brush BaseBrush = BuildBase();
        private static readonly Brush GlowBrush = BuildGlow();
        private static readonly Brush TopFade = BuildTopFade();

        private readonly DispatcherTimer _timer;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public DottedBackground()
        {
            // Without clipping, the wide meridians near the bottom would draw outside the element.
            ClipToBounds = true; // long meridians project far past the panel edge
            IsHitTestVisible = false;
            Focusable = false;

            // ~30 FPS: motion is slow and purely ambient.
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33.0)
            };
            // Each tick only invalidates; all motion is computed from the stopwatch inside
            // OnRender.
            _timer.Tick += (_, _) => InvalidateVisual();

            Loaded += (_, _) => Start();
            Unloaded += (_, _) => Stop();
            // Hidden panels release the timer.
            IsVisibleChanged += (_, _) => { if (IsVisible) Start(); else Stop(); };
        }

        private void Start()
        {
            // When client-area animation is turned off, a single static frame is drawn and the
            // timer stays stopped.
            if (!SystemParameters.ClientAreaAnimation)
            {
                InvalidateVisual(); // honor "Animate controls and elements" = off
                return;
            }

            // Guards against restarting the timer when Loaded and IsVisibleChanged both fire.
            if (!_timer.IsEnabled)
            {
                _timer.Start();
            }
        }

        private void Stop()
        {
            _timer.Stop();
        }

        private static Brush[] BuildBuckets(Color c)
        {
            // Levels + 1 entries so that bucket indices 0..Levels are all valid.
            var brushes = new Brush[Levels + 1];
            brushes[0] = Brushes.Transparent;
            for (int i = 1; i <= Levels; i++)
            {
                // Alpha steps by 255 / 16, e.g. i = 4 gives 64.
                var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255.0 * i / Levels), c.R, c.G, c.B));
                // Freezing makes the shared static brushes immutable and usable from any element
                // instance.
                brush.Freeze();
                brushes[i] = brush;
            }

            return brushes;
        }

        private static Brush BuildBase()
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x0E, 0x0E, 0x0F), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x13, 0x13, 0x15), 0.45));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x08, 0x08, 0x09), 1.0));
            brush.Freeze();
            return brush;
        }

        private static Brush BuildGlow()
        {
            var brush = new RadialGradientBrush
            {
                Center = new Point(0.5, 1.06), // just below bottom edge
                GradientOrigin = new Point(0.5, 1.06),
                RadiusX = 0.85,
                RadiusY = 0.95
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x1C, 0x31, 0xE9, 0x81), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x07, 0x31, 0xE9, 0x81), 0.55));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x31, 0xE9, 0x81), 1.0));
            brush.Freeze();
            return brush;
        }

        private static Brush BuildTopFade()
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x0C, 0x0C, 0x0D), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x0C, 0x0C, 0x0D), 1.0));
            brush.Freeze();
            return brush;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Clamped to 1 so a panel not yet measured still yields a valid rect and at least four
            // columns, keeping cols - 1 from reaching zero.
            double w = Math.Max(1.0, ActualWidth);
            double h = Math.Max(1.0, ActualHeight);

            var full = new Rect(0, 0, w, h);
            dc.DrawRectangle(BaseBrush, null, full);
            dc.DrawRectangle(GlowBrush, null, full);

            // The stopwatch never stops with the timer, so after a pause the phase jumps to the
            // current time rather than resuming where it left off.
            double t = _clock.Elapsed.TotalMilliseconds;
            double span = h * 0.98;
            const int rows = 44;
            double vanishX = w * 0.5;
            for (int row = 0; row < rows; row++)
            {
                double r = (double)row / (rows - 1); // 0 at the bottom, 1 at the horizon

                // Rows bunch toward the horizon as they approach the top.
                double screenY = h - span * Math.Pow(r, 0.45);

                double dist = 1.0 - r; // 1 at the bottom, 0 at the horizon
                double halfWidth = 0.30 + dist * 1.55; // world meridians converge into the vanishing point
                // Three extra columns leave slack for dots culled at the edges, e.g. w = 800 gives
                // ceil(30.8) + 3 = 34 columns.
                int cols = (int)Math.Ceiling(w / Gap) + 3;
                for (int col = 0; col < cols; col++)
                {
                    double u = (double)col / (cols - 1) - 0.5; // world longitude, -0.5..0.5
                    double x = vanishX + u * w * halfWidth;

                    // The 20 px margin keeps dots whose swim or radius could still reach the
                    // visible edge.
                    if (x < -20 || x > w + 20)
                    {
                        continue;
                    }

                    // Swim: dots oscillate vertically, with the swell
                    // depending on both longitude and latitude so the
                    // meridians move independently.
                    double swim = Math.Sin(dist * 7.4 + t * 0.0013 + u * 3.3) * (2.0 + dist * 17.0)
                        + Math.Cos(u * 5.2 + t * 0.00085) * (1.0 + dist * 7.5);

                    // Meridians fade out away from the vanishing-point center.
                    double meridian = 1.0 - Math.Min(1.0, Math.Abs(u) * (1.55 + dist * 0.55));
                    // At the bottom (dist = 1) meridians vanish at |u| ≥ 1 / 2.1 ≈ 0.48, while at
                    // the horizon the factor 1.55 never reaches zero for |u| ≤ 0.5.
                    if (meridian <= 0)
                    {
                        continue;
                    }

                    // The brightest plain dot is 0.26 at the bottom center, which maps to bucket
                    // round(0.26 * 16) = 4.
                    double alpha = (0.035 + dist * 0.225) * meridian;
                    if (alpha <= 0.012)
                    {
                        continue;
                    }

                    // A sparse set of nodes glows in the accent green.
                    bool accent = ((row * 31 + col * 17) % 53) == 0;
                    if (accent)
                    {
                        alpha *= 1.25;
                    }

                    // Alpha is quantized so each dot reuses a frozen brush instead of allocating
                    // one per frame; accent dots peak at 0.325, i.e. bucket 5.
                    int bucket = (int)Math.Round(alpha * Levels);
                    if (bucket <= 0)
                    {
                        continue;
                    }

                    // Keeps any future alpha above 1 inside the brush arrays.
                    if (bucket > Levels)
                    {
                        bucket = Levels;
                    }

                    double radius = 0.6 + dist * 1.9;
                    var brush = accent ? AccentBrushes[bucket] : DotBrushes[bucket];
                    double drawRadius = accent ? radius * 1.3 : radius;

                    // Swim adds up to about 27.5 px of vertical offset at the bottom row,
                    // shrinking to about 3 px at the horizon.
                    dc.DrawEllipse(brush, null, new Point(x, screenY + swim), drawRadius, drawRadius);
                }
            }

            // Fade straight into the page color at the top edge without a
            // hard seam.
            dc.DrawRectangle(TopFade, null, new Rect(0, 0, w, Math.Min(h * 0.22, 150.0)));
        }
    }
}
