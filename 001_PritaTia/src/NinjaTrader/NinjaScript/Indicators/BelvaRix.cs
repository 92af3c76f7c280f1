/*
 * Turns a NinjaTrader price chart into a risk calculator that sizes a trade from a percentage of
 * the account balance, shows stop, target and entry lines with a summary card, and places,
 * brackets, moves and closes orders on the instrument. Data comes in through OnBarUpdate,
 * OnMarketData and a 400 ms dispatcher heartbeat. These feed Recompute (geometry and size),
 * SyncLevelObjects (native horizontal lines) and Render (card change tracking), while OnRender
 * only draws cached bitmaps. Commands arrive as PritaTiaRequest objects that PollBridge reads and
 * Execute dispatches, and PublishBridge writes back a key=value snapshot of the chart. A static
 * instance list makes one instance per instrument primary, and a licence reloaded at most once a
 * minute gates the lines, the card rows and the order commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Drawing;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using PritaTia.NT;
using SharpDX;
using SharpDX.Direct2D1;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Windows.Media.Color;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// PritaTia risk calculator for NinjaTrader 8.
    /// </summary>
    public class BelvaRix : Indicator
    {
        #region Constants

        // Draw tag of the info object that older versions left on the chart.
        private const string TagInfo        = "PritaTiaNT_Info";
        /// <summary>
        /// Order names double as identifiers: FindLiveOrder, CancelPendings and the bracket check
        /// find this indicator's own stop, target and entry orders by exact, case-sensitive name,
        /// so renaming one stops break-even, stop dragging, cancel and the bracket-present check
        /// from finding them.
        /// </summary>
        private const string OrderNameSl    = "PritaTia SL";
        private const string OrderNameTp    = "PritaTia TP";
        private const string OrderNameEntry = "PritaTia";

        /// <summary>
        /// Grab zone half-height in screen pixels; PickLine converts it into a price tolerance
        /// through PricePerPixel, so the zone stays the same on screen at any zoom.
        /// </summary>
        private const float GrabPixels = 8f;

        // Chart plausibility guard for streamed quotes: a quote is only used when it
        // sits within this fraction of the chart's own current price (the last bar close).
        private const double ChartAgreementFraction = 0.0025;

        // The allowed quote-vs-close gap is never tighter than this many ticks.
        private const double ChartAgreementMinTicks = 20.0;

        #endregion

        #region State

        /// <summary>
        /// Set only as a side effect of BuildSpec; it selects whole-contract sizing in ApplyVolume
        /// and the CONTRACTS / PTS wording in the formatters.
        /// </summary>
        private bool   isFuture;
        /// <summary>
        /// Built lazily by BuildSpec wherever it is still null; its volume, commission and
        /// multiplier fields are refreshed from the inputs on every Recompute through ApplyVolume.
        /// </summary>
        private PritaTiaSymbolSpec spec;

        /// <summary>
        /// Reloaded at most every 60 s by OnBarUpdate or the heartbeat; null or not IsValid hides
        /// the lines, reduces the card to licence rows, blocks the order commands and zeroes the
        /// published levels.
        /// </summary>
        private PritaTiaLicenseInfo lic;
        private const string OkMsgLicenceRequired = "License Required. Activate PritaTia to unlock.";

        /// <summary>
        /// Exists only on the primary instance with InpBridgeEnabled, created at DataLoaded or on
        /// promotion; each bridge path checks both null and Ready before use.
        /// </summary>
        private PritaTiaBridge bridge;

        /// <summary>
        /// Offscreen card image, valid only on the render target that built it; DisposeBrushes
        /// releases it whenever the target changes or the indicator terminates.
        /// </summary>
        private SharpDX.Direct2D1.Bitmap cardBitmap;
        /// <summary>
        /// Set once Render has removed the info tag and the three label tags a single time for this
        /// instance.
        /// </summary>
        private bool legacyCleared;
        /// <summary>
        /// Log-once flags, so a failure that repeats on every frame prints a single line.
        /// </summary>
        private bool cardErrorLogged;
        private bool cardFitLogged;

        // card bitmap cache
        private string cardKey   = "";
        /// <summary>
        /// cardDirty forces DrawCard to rebuild the bitmap on the next frame; cardKey is the model
        /// signature the card was last built for, and emptying it makes the next Render see the
        /// content as changed.
        /// </summary>
        private bool   cardDirty = true;
        /// <summary>
        /// cardW and cardH are the unscaled sizes from PritaTiaCard.Build; the drawn rectangle is
        /// each multiplied by cardScale.
        /// </summary>
        private float  cardScale = 1f;
        private float  cardW     = 1f;
        private float  cardH     = 1f;

        // timers of the heartbeat work
        private DateTime lastLicenseCheck = DateTime.MinValue;
        /// <summary>
        /// Throttle stamps for the heartbeat: publish at most once per second, poll at most every
        /// 250 ms.
        /// </summary>
        private DateTime lastPublish      = DateTime.MinValue;
        private DateTime lastPoll         = DateTime.MinValue;

        // calculated values (recomputed from the lines)
        private double entryPrice;
        /// <summary>
        /// The calculator set: entry follows the frozen anchor or the bar close, and SL / TP follow
        /// the stop distance and RR unless pinned.
        /// </summary>
        private double slPrice;
        private double tpPrice;
        private double lots;
        private double riskMoney;
        /// <summary>
        /// Price size of one pip from PritaTiaMath.PipSize; InpSLPips is multiplied by it into a
        /// price distance and DistanceText divides by it.
        /// </summary>
        private double pipSize;

        // calc state
        private bool   calcLinesOn;
        /// <summary>
        /// A pinned line keeps its dragged price through every Recompute; a new Calc set and the
        /// refresh command clear both pins, and the open command's repair sets both.
        /// </summary>
        private bool   slPinned;
        private bool   tpPinned;

        // pending geometry
        private bool   pendMode;
        /// <summary>
        /// The pending set is independent of the calculator set: Recompute only re-sizes pendLots,
        /// while arming, clamping, repair and dragging move the prices.
        /// </summary>
        private double pendEntry;
        private double pendSl;
        private double pendTp;
        private double pendLots;

        // order execution
        private bool      wantBracket;
        /// <summary>
        /// Entry whose fill MaintainBrackets waits for, so the stop and target can be seated on the
        /// real position.
        /// </summary>
        private Order entryOrder;
        // guards the wish, the entry and the wanted levels between the data and UI threads
        private readonly object bracketLock = new object();
        /// <summary>
        /// NaN means no leg: SubmitBracket skips the stop or target whose wanted price is NaN or
        /// not positive.
        /// </summary>
        private double    wantSl = double.NaN;
        private double    wantTp = double.NaN;

        /// <summary>
        /// Only set by the override command and only published to the bridge; once on it stays on
        /// for the life of this instance.
        /// </summary>
        private bool overrideOn;
        /// <summary>
        /// Counts successful market entries from PlaceMarket and is published as tradestoday; it
        /// starts at zero with each new instance.
        /// </summary>
        private int  tradesOpened;

        // last logged fitted stop distance (-1 = nothing logged yet)
        private double lastFitDist = -1.0;

        // chart geometry, refreshed on every OnRender
        private ChartScale lastScale;

        // line dragging
        private DragTarget dragTarget = DragTarget.None;
        /// <summary>
        /// Cursor price and line price at mouse down; a move sets the line to start + (mouse -
        /// grab), so the line keeps its offset from the cursor instead of jumping to it.
        /// </summary>
        private double     dragGrabPrice;
        private double     dragStartPrice;
        /// <summary>
        /// Guards against subscribing the chart mouse handlers twice or unsubscribing ones never
        /// added.
        /// </summary>
        private bool       mouseHooked;

        // heartbeat timer
        private DispatcherTimer heartbeat;

        // brushes
        private SharpDX.Direct2D1.Brush brSl;
        private SharpDX.Direct2D1.Brush brTp;
        private SharpDX.Direct2D1.Brush brEntry;
        private SharpDX.Direct2D1.Brush brSlHi;
        private SharpDX.Direct2D1.Brush brTpHi;
        private SharpDX.Direct2D1.Brush brEntryHi;
        /// <summary>
        /// Target that created the six SharpDX brushes; EnsureBrushes disposes and recreates them
        /// when RenderTarget differs from it.
        /// </summary>
        private SharpDX.Direct2D1.RenderTarget brushTarget;

        // level slots
        private const int LvlSl    = 0;
        /// <summary>
        /// Slot numbers index the lvl* and lbl* arrays, the badge bitmap arrays and LabelAccent, so
        /// every slot-based table must keep SL, TP, ENTRY in this order.
        /// </summary>
        private const int LvlTp    = 1;
        private const int LvlEntry = 2;

        /// <summary>
        /// Draw.HorizontalLine with an existing tag updates that object, so each level keeps one
        /// line on the chart under its tag.
        /// </summary>
        private const string TagSl       = "PritaTiaNT_SL";
        private const string TagTp       = "PritaTiaNT_TP";
        private const string TagEntry    = "PritaTiaNT_ENTRY";
        /// <summary>
        /// Label tags are only ever removed, by RecordLevelLabel, ClearLevelObjects and Render; the
        /// visible level flags are the owner-drawn bitmaps of DrawLevelBadges.
        /// </summary>
        private const string TagSlLbl    = "PritaTiaNT_SL_LBL";
        private const string TagTpLbl    = "PritaTiaNT_TP_LBL";
        private const string TagEntryLbl = "PritaTiaNT_ENTRY_LBL";

        /// <summary>
        /// True once any level line has been drawn; ClearLevelObjects uses these two flags to skip
        /// work when nothing is on the chart.
        /// </summary>
        private bool lvlObjectsOn;
        private bool lblObjectsOn;

        private SharpDX.Direct2D1.RenderTarget lblTarget; // cached level-label bitmaps belong to this target
        private bool lblBuildErrorLogged;
        /// <summary>
        /// Collects changes from DrawLevelNative, RecordLevelLabel and ClearLevelObjects so
        /// FlushLevelRepaint issues a single InvalidateVisual for a whole sync pass.
        /// </summary>
        private bool lvlSyncChanged;

        private bool drawnLicensed; // licensed/unlicensed state the card was drawn for

        // number of bridge requests handled
        private int handledRequests;

        // frozen reference set created by Calc, bound to the instrument it was created on
        private bool   calcAnchorActive;
        /// <summary>
        /// Log-once flags for the off-screen and instrument-change messages; arming, Calc
        /// activation, a connection change or a new anchor re-enable them.
        /// </summary>
        private bool   calcOutLogged;
        private bool   pendingOutLogged;
        private bool   calcReanchorLogged;
        /// <summary>
        /// NaN means no frozen set: Recompute then anchors the entry on the live bar close instead.
        /// </summary>
        private double calcAnchorPrice      = double.NaN;
        private string calcAnchorSource     = "";
        /// <summary>
        /// Instrument the frozen set was created on; Recompute and DataLoaded discard the set when
        /// the chart instrument no longer matches it.
        /// </summary>
        private string calcAnchorInstrument = "";

        // streamed quotes for the chart instrument
        private double   mktLast   = double.NaN;
        /// <summary>
        /// NaN marks a side not received since the last reset.
        /// </summary>
        private double   mktBid    = double.NaN;
        private double   mktAsk    = double.NaN;
        /// <summary>
        /// UTC receipt times; LivePrice uses the Last time for its 3-minute window and
        /// TryResolveLiveReference passes all three as sample times to PritaTiaInitRef.Resolve.
        /// MinValue means never received.
        /// </summary>
        private DateTime mktLastAt = DateTime.MinValue;
        private DateTime mktBidAt  = DateTime.MinValue;
        private DateTime mktAskAt  = DateTime.MinValue;
        /// <summary>
        /// Instrument the stored quotes belong to; TryResolveLiveReference rejects the quotes when
        /// it no longer matches the chart.
        /// </summary>
        private string   quoteInstrument = "";

        // one owning instance per instrument
        private bool isPrimary = true;
        /// <summary>
        /// Static, so every instance in the process shares it; RegisterInstance and
        /// UnregisterInstance lock the list itself around each read and change.
        /// </summary>
        private static readonly List<BelvaRix> LiveInstances = new List<BelvaRix>();

        /// <summary>
        /// Which line a drag moves: the Calc targets apply while the calculator set is shown, the
        /// Pend targets while pendMode is on. The calculator entry has no target because it follows
        /// the anchor.
        /// </summary>
        private enum DragTarget
        {
            None,
            CalcSl,
            CalcTp,
            PendEntry,
            PendSl,
            PendTp
        }

        #endregion

        #region Inputs

        /// <summary>
        /// Percent of SizingBalance risked per trade; the risk command overwrites it at runtime
        /// with any positive parsed value.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Risk % of account", GroupName = "1.Essential", Order = 1)]
        [Range(0.01, 100)]
        public double InpRiskPercent { get; set; }

        /// <summary>
        /// Multiplies the DPI factor for both the card and the level flags; 1.0 keeps the
        /// DPI-derived size.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Panel scale", GroupName = "1.Essential", Order = 2, Description = "Size of the panel. 1.0 = standard.")]
        [Range(0.5, 4.0)]
        public double InpPanelScale { get; set; }

        /// <summary>
        /// Mapped to the card anchor by ToAnchor; any value other than the three named corners
        /// falls back to bottom-left.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Panel corner", GroupName = "1.Essential", Order = 3, Description = "Corner of the chart the panel is anchored to.")]
        public PritaTiaCardCorner InpPanelCorner { get; set; }

        // hidden - the sizing balance is read from the selected account, this is only the fallback
        [NinjaScriptProperty]
        [Browsable(false)]
        public double InpAccountSize { get; set; }

        [NinjaScriptProperty]
        [Browsable(false)]
        public bool InpUseAccountBalance { get; set; }

        /// <summary>
        /// When non-empty, PickAccount returns only the connected account whose name matches the
        /// trimmed value case-insensitively, and null when none does.
        /// </summary>
        [NinjaScriptProperty]
        [Browsable(false)]
        public string InpAccountName { get; set; }

        [NinjaScriptProperty]
        [Browsable(false)]
        public PritaTiaDirection InpDirection { get; set; }

        /// <summary>
        /// Multiplied by pipSize into a price distance and then capped by FitStopDistance; the
        /// default reuses ChartAgreementMinTicks.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Initial stop distance", GroupName = "2.Initial values", Order = 1,
                 Description = "Only the starting value of the SL line. Drag the SL line and this is overridden - the line is the truth.")]
        [Range(0.1, 100000)]
        public double InpSLPips { get; set; }

        /// <summary>
        /// Feeds PritaTiaMath.TakeProfitFor for every target line and the whole-trade cap in
        /// FitStopDistance.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Initial risk / reward", GroupName = "2.Initial values", Order = 2,
                 Description = "Only the starting value of the TP line. Drag the TP line and this is overridden - the line is the truth.")]
        [Range(0.1, 100)]
        public double InpRR { get; set; }

        /// <summary>
        /// Copied into spec.CommissionPerLot on each Recompute and published as commission.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Commission per lot", GroupName = "3.Sizing", Order = 1)]
        [Range(0, 10000)]
        public double InpCommissionPerLot { get; set; }

        /// <summary>
        /// Ignored for futures, where ApplyVolume forces a step and minimum of one contract.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Size step", GroupName = "3.Sizing", Order = 2)]
        [Range(0.000001, 100000)]
        public double InpLotStep { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Minimum size", GroupName = "3.Sizing", Order = 3)]
        [Range(0.000001, 100000)]
        public double InpMinLots { get; set; }

        /// <summary>
        /// For futures, ApplyVolume rounds it to a whole number of contracts, at least one.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Maximum size", GroupName = "3.Sizing", Order = 4)]
        [Range(0.000001, 1000000)]
        public double InpMaxLots { get; set; }

        /// <summary>
        /// Used by both the custom and the partial commands; the half command uses a fixed 50
        /// instead.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Partial close %", GroupName = "3.Sizing", Order = 5)]
        [Range(1, 100)]
        public double InpPartialClosePerc { get; set; }

        /// <summary>
        /// Copied into spec.PipsMultiplier for PritaTiaMath.PipSize.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Pip multiplier (FX only)", GroupName = "3.Sizing", Order = 6,
                 Description = "FX only. Index and futures instruments use their own tick size, detected automatically.")]
        [Range(0.0001, 10000)]
        public double InpPipsMultiplier { get; set; }

        /// <summary>
        /// Off hides the lines and flags and disables line dragging in OnChartMouseDown.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Show SL / TP lines", GroupName = "4.Display", Order = 1,
                 Description = "Show the draggable SL and TP lines on the chart.")]
        public bool InpShowLines { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Show panel", GroupName = "4.Display", Order = 2)]
        public bool InpShowInfo { get; set; }

        /// <summary>
        /// Applied to the SL / TP lines and to the pending entry; the calculator entry line is
        /// drawn at width 1.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Line width", GroupName = "4.Display", Order = 3)]
        [Range(1, 10)]
        public int InpLineWidth { get; set; }

        /// <summary>
        /// Off makes FitStopDistance return the configured distance with only the 4-tick floor
        /// applied.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Fit lines to visible chart", GroupName = "4.Display", Order = 4,
                 Description = "Keep the SL / TP lines inside the visible price range. Off = the lines stay at the prices you dragged them to.")]
        public bool InpFitLinesToView { get; set; }

        /// <summary>
        /// Read when the bridge session would be created: at DataLoaded for a primary instance or
        /// on promotion of a duplicate.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Manager bridge", GroupName = "5.Bridge & licence", Order = 1,
                 Description = "Publish this chart to the PritaTia Manager. One chart per instrument may hold the bridge.")]
        public bool InpBridgeEnabled { get; set; }

        /// <summary>
        /// Passed to PritaTiaLicense.Load on each reload.
        /// </summary>
        [NinjaScriptProperty]
        [Display(Name = "Licence grace days", GroupName = "5.Bridge & licence", Order = 2,
                 Description = "Days the panel keeps working offline after the licence last checked in.")]
        [Range(0, 365)]
        public int InpLicenseGraceDays { get; set; }

        #endregion

        #region NinjaTrader lifecycle

        /// <summary>
        /// Lifecycle: defaults, then per-run setup at DataLoaded (instance registration, spec,
        /// licence, bridge, mouse and heartbeat), one full pass at Realtime, and teardown at
        /// Terminated.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Description  = "PritaTia risk calculator for NinjaTrader 8: draggable SL/TP lines, pending orders, order execution, licence gate and PritaTia Manager bridge.";
                Name         = "BelvaRix";
                // OnEachTick runs OnBarUpdate on every incoming tick in realtime, so recompute,
                // bracket checks and the card update per tick.
                Calculate    = Calculate.OnEachTick;
                IsOverlay    = true;
                DisplayInDataBox = false;
                DrawOnPricePanel = true;
                PaintPriceMarkers = false;
                // Keeps the indicator processing while its chart is not the active window, so
                // bracket maintenance continues.
                IsSuspendedWhileInactive = false;

                InpRiskPercent         = 0.50;
                InpAccountSize         = 10000;
                InpUseAccountBalance   = true;
                InpAccountName         = "";
                InpDirection           = PritaTiaDirection.Long;
                // The default stop distance borrows the ChartAgreementMinTicks value.
                InpSLPips              = ChartAgreementMinTicks;
                InpFitLinesToView      = true;
                InpRR                  = 2.0;
                InpPipsMultiplier      = 1.0;
                InpCommissionPerLot    = 0;
                InpLotStep             = 1;
                InpMinLots             = 1;
                InpMaxLots             = 1000;
                InpPartialClosePerc    = 50;
                InpShowLines           = true;
                InpShowInfo            = true;
                InpLineWidth           = 3;
                InpPanelCorner         = PritaTiaCardCorner.BottomLeft;
                InpPanelScale          = 1;
                InpBridgeEnabled       = true;
                InpLicenseGraceDays    = 0;
            }
            else if (State == State.DataLoaded)
            {
                // duplicate detection first, so an extra instance never takes the bridge
                RegisterInstance();

                // The spec and licence are built before the primary check, so a duplicate still
                // has them for its own OnRender guard.
                spec  = BuildSpec();
                lic   = PritaTiaLicense.Load(InpLicenseGraceDays);
                lastLicenseCheck = DateTime.UtcNow;

                // Quotes from a previous run are dropped and the stored quotes are bound to the
                // instrument loaded now.
                ResetMarketQuotes();
                try
                {
                    quoteInstrument = Instrument == null ? "" : (Instrument.FullName ?? "");
                }
                catch
                {
                    quoteInstrument = "";
                }

                // a frozen preview set is bound to the instrument it was created on
                string newInstrument = ChartInstrumentName();
                // Only runs when a frozen set survives into this DataLoaded with a known,
                // different instrument; an empty name on either side keeps the set.
                if (calcAnchorActive && !double.IsNaN(calcAnchorPrice)
                    && newInstrument.Length > 0 && calcAnchorInstrument.Length > 0
                    && !PritaTiaInitRef.SameInstrument(calcAnchorInstrument, newInstrument))
                {
                    Print("PritaTia: chart loaded on " + newInstrument + ", but the frozen preview set belongs to "
                          + calcAnchorInstrument + " - the old set was discarded. Open Calc to create a new set for "
                          + newInstrument + ".");
                    ClearCalcAnchor();
                    calcLinesOn  = false;
                    pendMode     = false;
                }

                // only one instance per instrument owns the bridge and the drawn lines
                if (!isPrimary)
                {
                    Print("PritaTia: duplicate BelvaRix ignored on " + Instrument.FullName
                          + " - keep ONE PritaTia indicator on this chart");
                    // A duplicate returns before the bridge, mouse hook and heartbeat;
                    // UnregisterInstance starts them if this instance is later promoted.
                    return;
                }

                // remove bridge sessions left behind by earlier runs
                try { PritaTiaBridge.SweepStale(240); }
                catch { }

                if (InpBridgeEnabled)
                {
                    // The session id combines instrument, bar period and loaded bar count, built
                    // by BuildSessionId.
                    bridge = new PritaTiaBridge(PritaTiaBridge.DefaultRoot(), BuildSessionId());
                    bridge.Init();
                    Print("PritaTia: bridge session " + bridge.SessionId + " root " + bridge.Root);
                }

                // Both return without a ChartControl, so a run with no chart gets neither dragging
                // nor the heartbeat.
                HookMouse();
                StartHeartbeat();
                Print("PritaTia: licence -> " + lic.StatusText + "  dev=" + PritaTiaLicense.DeviceHash() + "  file=" + lic.TokenPath);
            }
            else if (State == State.Realtime)
            {
                // One full pass at the switch to realtime, so lines, card and bridge snapshot are
                // current without waiting for a tick or heartbeat.
                Recompute();
                Render();
                PublishBridge();
            }
            else if (State == State.Terminated)
            {
                // Unregistering first lets another instance on the same instrument take over
                // before this one tears down its bridge and draw objects.
                UnregisterInstance();
                UnhookMouse();
                StopHeartbeat();
                DisposeBrushes();
                // the frozen set is per indicator instance
                calcAnchorActive = false;
                calcAnchorPrice  = double.NaN;
                calcAnchorSource = "";
                calcAnchorInstrument = "";
                ResetMarketQuotes();
                if (bridge != null) { bridge.Deinit(); bridge = null; }
                ClearLevelObjects();
                RemoveDrawObject(TagInfo);
            }
        }

        protected override void OnBarUpdate()
        {
            // A duplicate does no work on bar updates.
            if (!isPrimary) return;
            // Waits until at least four bars are loaded before any calculation.
            if (CurrentBar < 3) return;

            DateTime now = DateTime.UtcNow;
            // Same 60 s licence reload as the heartbeat; whichever runs first refreshes
            // lastLicenseCheck and the other skips.
            if (lic == null || (now - lastLicenseCheck).TotalSeconds >= 60)
            {
                bool wasValid = (lic != null && lic.IsValid);
                lic = PritaTiaLicense.Load(InpLicenseGraceDays);
                lastLicenseCheck = now;
                if (lic.IsValid != wasValid)
                    Print("PritaTia: licence changed -> " + lic.StatusText);
            }

            // drop drawn lines and pending state as soon as the licence fails
            LockdownPurge();

            // Recompute runs before Render so the card signature reflects the new geometry;
            // MaintainBrackets uses only the stored wanted levels, not the recomputed ones.
            Recompute();
            MaintainBrackets();
            Render();
        }

        #endregion

        #region Market data

        // Stores quotes for the chart instrument only; never renders.
        protected override void OnMarketData(MarketDataEventArgs e)
        {
            try
            {
                // Zero or negative prices never overwrite a stored quote.
                if (e == null || e.Price <= 0) return;

                string instrument = "";
                try { if (e.Instrument != null) instrument = e.Instrument.FullName ?? ""; }
                catch { instrument = ""; }
                // A quote without an instrument name cannot be matched to the chart and is
                // dropped.
                if (instrument.Length == 0) return;

                // a quote for any other instrument is never recorded here
                string chart = ChartInstrumentName();
                if (chart.Length == 0) return;
                if (!PritaTiaInitRef.SameInstrument(instrument, chart)) return;
                // The first matching quote after a reset binds quoteInstrument to the chart
                // instrument.
                if (quoteInstrument.Length == 0) quoteInstrument = chart;

                DateTime now = DateTime.UtcNow;
                // Only Last, Bid and Ask are stored; other market data types fall through
                // unchanged.
                if (e.MarketDataType == MarketDataType.Last)
                { mktLast = e.Price; mktLastAt = now; }
                else if (e.MarketDataType == MarketDataType.Bid)
                { mktBid = e.Price; mktBidAt = now; }
                else if (e.MarketDataType == MarketDataType.Ask)
                { mktAsk = e.Price; mktAskAt = now; }
            }
            catch
            {
                // never break the indicator on a quote
            }
        }

        #endregion

        #region Heartbeat

        /// <summary>
        /// Idempotent, and a no-op without a chart; the timer delivers ticks on the chart's
        /// dispatcher thread.
        /// </summary>
        private void StartHeartbeat()
        {
            if (heartbeat != null) return;
            if (ChartControl == null) return;

            // 400 ms background-priority timer on the chart dispatcher: runs the licence
            // re-check, bracket maintenance, level sync and the bridge handshake, also when
            // no bars are updating
            heartbeat = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, OnHeartbeat, ChartControl.Dispatcher);
            heartbeat.Start();
        }

        /// <summary>
        /// Stopping and dropping the reference lets StartHeartbeat create a fresh timer on a later
        /// promotion.
        /// </summary>
        private void StopHeartbeat()
        {
            if (heartbeat == null) return;
            heartbeat.Stop();
            heartbeat = null;
        }

        /// <summary>
        /// Runs the licence, bracket and level work first, then the bridge work only when a bridge
        /// is ready, so lines and brackets are maintained without a bridge.
        /// </summary>
        private void OnHeartbeat(object sender, EventArgs e)
        {
            try
            {
                // Outside Historical, Transition and Realtime the series and account state may not
                // be available, so the tick does nothing.
                if (State != State.Realtime && State != State.Transition && State != State.Historical)
                    return;

                DateTime now = DateTime.UtcNow;

                // the licence is re-checked on time, so a locked panel tears its drawn lines
                // down even when OnBarUpdate is not firing
                if (lic == null || (now - lastLicenseCheck).TotalSeconds >= 60)
                {
                    bool wasValid = (lic != null && lic.IsValid);
                    lic = PritaTiaLicense.Load(InpLicenseGraceDays);
                    lastLicenseCheck = now;
                    if (lic.IsValid != wasValid)
                        Print("PritaTia: licence changed -> " + lic.StatusText);
                }
                LockdownPurge();

                MaintainBrackets();
                SyncLevelObjects();

                if (bridge == null || !bridge.Ready) return;

                // publish the chart state once a second
                if ((now - lastPublish).TotalMilliseconds >= 1000)
                {
                    lastPublish = now;
                    Recompute();
                    PublishBridge();
                }

                // poll the bridge for requests every 250 ms
                if ((now - lastPoll).TotalMilliseconds >= 250)
                {
                    lastPoll = now;
                    PollBridge();
                }
            }
            catch (Exception ex)
            {
                // never break the chart, and never stay silent
                Print("PritaTia heartbeat: " + ex.Message);
            }
        }

        #endregion

        #region Live context: quotes, context, children

        /// <summary>
        /// Reads tick size and point value from the master instrument and derives the display
        /// digits from the tick size; volume limits then come from the inputs.
        /// </summary>
        private PritaTiaSymbolSpec BuildSpec()
        {
            PritaTiaSymbolSpec s = new PritaTiaSymbolSpec();
            s.Name       = Instrument.FullName;
            InstrumentType itype = Instrument.MasterInstrument.InstrumentType;
            s.IsForex    = (itype == InstrumentType.Forex);
            isFuture     = (itype == InstrumentType.Future);
            s.TickSize   = Instrument.MasterInstrument.TickSize;
            s.PointValue = Instrument.MasterInstrument.PointValue;
            s.Digits     = GuessDigits(s.TickSize);

            // ApplyVolume runs after isFuture is set, because it branches on it.
            ApplyVolume(s);
            return s;
        }

        // Futures are sized in whole contracts: step 1, minimum 1.
        private void ApplyVolume(PritaTiaSymbolSpec s)
        {
            // Futures: a max input of 2.6 becomes 3 contracts, and 0.4 becomes 1 through the
            // Math.Max floor.
            if (s == null) return;
            if (isFuture)
            {
                s.VolumeStep = 1;
                s.VolumeMin  = 1;
                s.VolumeMax  = Math.Max(1, Math.Round(InpMaxLots));
            }
            else
            {
                s.VolumeStep = InpLotStep;
                s.VolumeMin  = InpMinLots;
                s.VolumeMax  = InpMaxLots;
            }
            s.CommissionPerLot = InpCommissionPerLot;
            s.PipsMultiplier   = InpPipsMultiplier;
        }

        /// <summary>
        /// A tick size of zero or less yields 2 digits instead of asking PritaTiaMath.VolumeDigits.
        /// </summary>
        private static int GuessDigits(double tick)
        {
            if (tick <= 0) return 2;
            return PritaTiaMath.VolumeDigits(tick);
        }

        /// <summary>
        /// Composes "nt8_" + cleaned instrument + "_" + cleaned period such as "Minute5" + "_" +
        /// loaded bar count, or "chart" in place of the period when no period is known.
        /// </summary>
        private string BuildSessionId()
        {
            string period = BarsPeriod != null ? BarsPeriod.BarsPeriodType.ToString() + BarsPeriod.Value.ToString(CultureInfo.InvariantCulture) : "chart";
            return "nt8_" + PritaTiaBridge.Clean(Instrument.FullName) + "_" + PritaTiaBridge.Clean(period) + "_" + BarsCountSafe();
        }

        /// <summary>
        /// Returns "0" when the bars series cannot be read, so the session id can still be built.
        /// </summary>
        private string BarsCountSafe()
        {
            try
            {
                return BarsArray[0].BarsSeries.Count.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "0";
            }
        }

        // True when a primary series is bound and at least one bar is loaded.
        private bool HasBars
        {
            get
            {
                // Any exception while the series is not bound reads as "no bars".
                try { return BarsInProgress >= 0 && Bars != null && CurrentBar >= 0; }
                catch { return false; }
            }
        }

        // Visible y-range as a span: chart scale first, then the chart panel, then the
        // high/low of the last 60 bars.
        private double VisibleSpan()
        {
            // First source giving hi > lo wins: e.g. a scale of 4000..4050 gives 50 and the later
            // sources are skipped; a failed read resets both ends so the next source is tried.
            double lo = 0.0;
            double hi = 0.0;

            try
            {
                ChartScale sc = lastScale;
                if (sc != null)
                {
                    lo = Math.Min(sc.MinValue, sc.MaxValue);
                    hi = Math.Max(sc.MinValue, sc.MaxValue);
                }
            }
            catch { lo = 0.0; hi = 0.0; }

            if (!(hi > lo))
            {
                try
                {
                    ChartPanel panel = ChartPanel;
                    if (panel != null)
                    {
                        lo = Math.Min(panel.MinValue, panel.MaxValue);
                        hi = Math.Max(panel.MinValue, panel.MaxValue);
                    }
                }
                catch { lo = 0.0; hi = 0.0; }
            }

            if (!(hi > lo) && HasBars)
            {
                try
                {
                    // Looks back at most 60 bars, fewer on a short chart: with CurrentBar 20 the
                    // window is 21 bars.
                    int window = Math.Min(60, CurrentBar + 1);
                    hi = double.MinValue;
                    lo = double.MaxValue;
                    for (int k = 0; k < window; k++)
                    {
                        hi = Math.Max(hi, High[k]);
                        lo = Math.Min(lo, Low[k]);
                    }
                }
                catch { return 0.0; }
            }

            double span = hi - lo;
            // An empty or broken range yields 0, which FitStopDistance treats as "no visible
            // range".
            if (double.IsNaN(span) || double.IsInfinity(span)) return 0.0;
            return span > 0.0 ? span : 0.0;
        }

        // Fit a requested stop distance (price units) into the visible chart, so the
        // stop and the target stay inside the visible range. Never below 4 ticks.
        private double FitStopDistance(double requested)
        {
            // The floor is 4 ticks, e.g. 1.0 for a 0.25 tick; with no valid tick size the floor is
            // 0 and no fitting happens.
            double floor = (spec != null && spec.TickSize > 0) ? spec.TickSize * 4.0 : 0;

            // A zero, negative or NaN request is replaced by the floor.
            if (!(requested > 0)) requested = floor;

            // Without a tick size the request comes back unchanged, possibly zero or negative;
            // callers substitute their own fallback distance.
            if (floor <= 0) return requested;
            if (!InpFitLinesToView) return Math.Max(requested, floor);

            double visible = VisibleSpan();
            if (!(visible > 0.0)) return Math.Max(requested, floor);

            // the stop stays within 22% of the span, the whole trade within 40%
            double capSl    = visible * 0.22;
            double capTrade = visible * 0.40 / Math.Max(1.0, InpRR);
            double cap      = Math.Max(floor, Math.Min(capSl, capTrade));

            double fitted = Math.Min(requested, cap);
            if (fitted < floor) fitted = floor;

            // logged once per material change
            double drift = Math.Abs(fitted - lastFitDist);
            if (lastFitDist < 0 || drift > Math.Max(floor, fitted * 0.20))
            {
                lastFitDist = fitted;
                Print("PritaTia: lines fitted to the visible range " + Fmt(visible) + " -> stop distance " + Fmt(fitted) + " (configured " + Fmt(requested) + ")");
            }
            return fitted;
        }

        // Live price read from the most recently loaded bar.
        private double SafeClose
        {
            // Returns 0 without bars or on a failed read; callers treat a non-positive value as no
            // price.
            get { try { return HasBars ? Close[0] : 0; } catch { return 0; } }
        }

        // Live price from the streamed quotes: a Last younger than 3 minutes, then the
        // bid/ask mid, then either side, then the bar close.
        private double LivePrice
        {
            get
            {
                // Only Last has an age limit; bid and ask are used however old they are until a
                // reset clears them.
                if (mktLastAt != DateTime.MinValue && (DateTime.UtcNow - mktLastAt).TotalSeconds <= 180.0
                    && !double.IsNaN(mktLast) && mktLast > 0) return mktLast;
                // Example: bid 99.9 and ask 100.1 give 100.0 when no fresh Last exists.
                if (!double.IsNaN(mktBid) && !double.IsNaN(mktAsk) && mktBid > 0 && mktAsk > 0)
                    return (mktBid + mktAsk) * 0.5;
                if (!double.IsNaN(mktBid) && mktBid > 0) return mktBid;
                if (!double.IsNaN(mktAsk) && mktAsk > 0) return mktAsk;
                return SafeClose;
            }
        }

        // A side quote is used only while it is within 5% of the live price; otherwise
        // the live price is returned.
        private double LiveBid
        {
            get
            {
                // Example: with live 100 the bid must be within 5.0 of it; a bid of 94 is rejected
                // and 100 is returned instead.
                double live = LivePrice;
                if (!double.IsNaN(mktBid) && mktBid > 0 && Math.Abs(mktBid - live) < live * 0.05) return mktBid;
                return live;
            }
        }

        private double LiveAsk
        {
            get
            {
                double live = LivePrice;
                if (!double.IsNaN(mktAsk) && mktAsk > 0 && Math.Abs(mktAsk - live) < live * 0.05) return mktAsk;
                return live;
            }
        }

        // never carry a quote or filter state across instruments
        private void ResetMarketQuotes()
        {
            // Clears quotes and their times together, so the freshness checks see "never received"
            // rather than an old time.
            mktLast = double.NaN;
            mktBid  = double.NaN;
            mktAsk  = double.NaN;
            mktLastAt = DateTime.MinValue;
            mktBidAt  = DateTime.MinValue;
            mktAskAt  = DateTime.MinValue;
            quoteInstrument = "";
        }

        // A lost connection or a change of price status resets every stored quote.
        protected override void OnConnectionStatusUpdate(NinjaTrader.Cbi.ConnectionStatusEventArgs connectionStatusUpdate)
        {
            try
            {
                // Resets on any price status change or any status other than Connected, including
                // the event that reports the reconnect.
                if (connectionStatusUpdate == null) return;
                bool priceStatusChanged = (connectionStatusUpdate.PriceStatus != connectionStatusUpdate.PreviousPriceStatus);
                bool lostConnection     = (connectionStatusUpdate.Status != NinjaTrader.Cbi.ConnectionStatus.Connected);
                if (!priceStatusChanged && !lostConnection) return;
                ResetMarketQuotes();
                // re-arm the off-screen diagnostics
                pendingOutLogged = false;
                calcOutLogged    = false;
            }
            catch { }
        }

        // True for a playback connection or a series in replay mode.
        private bool IsPlaybackContext()
        {
            // Each source is checked in its own try, so one that throws does not hide the others.
            try
            {
                if (Connection.PlaybackConnection != null) return true;
            }
            catch { }

            try
            {
                foreach (Connection c in Connection.Connections)
                {
                    if (c != null && c.Options != null
                        && c.Options.Provider == Provider.Playback) return true;
                }
            }
            catch { }

            try
            {
                if (Bars != null && Bars.IsInReplayMode) return true;
            }
            catch { }

            return false;
        }

        // True if any feed is connected.
        private bool AnyConnectedFeed()
        {
            // One connected connection of any kind counts.
            try
            {
                foreach (Connection c in Connection.Connections)
                    if (c != null && c.Status == ConnectionStatus.Connected) return true;
            }
            catch { }
            return false;
        }

        // Freshness window in seconds for a live quote, following the chart period.
        private double FreshnessWindowSeconds()
        {
            // Period kind and value are read from the chart, with "" and 0 when unavailable;
            // PritaTiaInitRef.FreshnessWindowSeconds turns them into seconds, taking playback into
            // account.
            string kind = "";
            int    val  = 0;
            try
            {
                if (BarsPeriod != null)
                {
                    kind = BarsPeriod.BarsPeriodType.ToString();
                    val  = BarsPeriod.Value;
                }
            }
            catch { kind = ""; val = 0; }

            return PritaTiaInitRef.FreshnessWindowSeconds(kind, val, IsPlaybackContext());
        }

        /// <summary>
        /// Empty string on no instrument or a failed read; callers treat empty as unknown and skip
        /// instrument comparisons.
        /// </summary>
        private string ChartInstrumentName()
        {
            try
            {
                if (Instrument == null) return "";
                return Instrument.FullName ?? "";
            }
            catch { return ""; }
        }

        // data context: Playback / Historical / TickReplay / Live / NoConnection
        private PritaTiaDataContext DataContext()
        {
            // Playback wins over everything; Historical or Transition map to TickReplay or
            // Historical; otherwise no connected feed gives NoConnection and anything else is
            // Live.
            if (IsPlaybackContext()) return PritaTiaDataContext.Playback;
            try
            {
                if (State == State.Historical || State == State.Transition)
                {
                    bool tickReplay = false;
                    try { if (Bars != null) tickReplay = Bars.IsTickReplay; }
                    catch { tickReplay = false; }
                    return tickReplay ? PritaTiaDataContext.TickReplay : PritaTiaDataContext.Historical;
                }
            }
            catch { }
            if (!AnyConnectedFeed()) return PritaTiaDataContext.NoConnection;
            return PritaTiaDataContext.Live;
        }

        // The one reference resolver for Calc and the pending arm. The chart's current
        // bar close is the anchor; a streamed quote is only reported in the log.
        private bool TryResolveInitReference(out double price, out string source, out string reason, out bool isLive)
        {
            // Tries the streamed quote only to report it in the log; the returned price, source
            // and reason always come from TryResolveChartReference.
            price  = 0;
            source = "";
            reason = "";
            isLive = false;

            double livePriceCandidate  = 0.0;
            string liveSourceCandidate = "";
            string liveReasonCandidate = "";
            bool liveAvailable = false;
            try
            {
                // An exception from the live attempt is turned into its reason text, so it cannot
                // stop the chart resolve.
                liveAvailable = TryResolveLiveReference(
                    out livePriceCandidate, out liveSourceCandidate, out liveReasonCandidate);
            }
            catch (Exception exLive)
            {
                liveAvailable = false;
                livePriceCandidate = 0.0;
                liveSourceCandidate = "";
                liveReasonCandidate = exLive.Message;
            }

            if (!TryResolveChartReference(out price, out source, out reason, out isLive))
                return false;

            // isLive is reset after the chart resolve, so a successful result is reported as not
            // live and Execute adds the NOT LIVE note.
            isLive = false;
            if (liveAvailable)
            {
                Print("PritaTia: a streamed quote was available (" + liveSourceCandidate + " " + Fmt(livePriceCandidate)
                      + ") but the ACTIVE CHART SERIES is the anchor - entry " + Fmt(price)
                      + " - so the preview lines are drawn on the candles. The set is not marked live.");
            }
            else
            {
                Print("PritaTia: no live reference available (" + liveReasonCandidate
                      + ") - creating the preview set from the chart series instead.");
            }
            return true;
        }

        // Live streamed quote, allowed only when it was recorded for this instrument,
        // is fresh for the chart period and agrees with the chart's bar close.
        private bool TryResolveLiveReference(out double price, out string source, out string reason)
        {
            // The default reason covers the early exits; later failures overwrite it with a
            // context message.
            price  = 0;
            source = "";
            reason = "No current market price is available. Connect market data and try again.";

            if (spec == null) spec = BuildSpec();
            if (spec == null || !HasBars) return false;
            if (!PritaTiaInitRef.IsUsable(spec.TickSize))
            {
                reason = "This instrument's tick size is not valid, so a price cannot be snapped to its tick grid. Check the instrument and try again.";
                return false;
            }

            // Only Playback and Live contexts may use a streamed quote; historical, tick replay
            // and no-connection contexts stop here.
            PritaTiaDataContext context = DataContext();
            if (context == PritaTiaDataContext.NoConnection
                || context == PritaTiaDataContext.Historical
                || context == PritaTiaDataContext.TickReplay)
            {
                reason = PritaTiaInitRef.ContextMessage(context);
                return false;
            }

            string chart = ChartInstrumentName();
            if (chart.Length == 0)
            {
                reason = PritaTiaInitRef.ContextMessage(context);
                return false;
            }

            // a streamed quote is usable only when it was recorded for this instrument
            if (!PritaTiaInitRef.SameInstrument(chart, quoteInstrument))
            {
                reason = PritaTiaInitRef.ContextMessage(context);
                return false;
            }
            // Captured once so all three samples carry the same instrument name.
            string quoteInstrumentHere = quoteInstrument;

            // A side with no value or no receipt time stays None and is ignored by
            // PritaTiaInitRef.Resolve.
            PritaTiaQuoteSample lastSample = PritaTiaQuoteSample.None;
            PritaTiaQuoteSample bidSample = PritaTiaQuoteSample.None;
            PritaTiaQuoteSample askSample = PritaTiaQuoteSample.None;
            if (!double.IsNaN(mktLast) && mktLastAt != DateTime.MinValue)
                lastSample = PritaTiaQuoteSample.Of(mktLast, mktLastAt.Ticks, quoteInstrumentHere);
            if (!double.IsNaN(mktBid) && mktBidAt != DateTime.MinValue)
                bidSample = PritaTiaQuoteSample.Of(mktBid, mktBidAt.Ticks, quoteInstrumentHere);
            if (!double.IsNaN(mktAsk) && mktAskAt != DateTime.MinValue)
                askSample = PritaTiaQuoteSample.Of(mktAsk, mktAskAt.Ticks, quoteInstrumentHere);

            // The freshness window follows the chart period and is converted to DateTime ticks for
            // Resolve.
            long window = PritaTiaInitRef.WindowTicks(FreshnessWindowSeconds());
            PritaTiaInitReference resolved = PritaTiaInitRef.Resolve(
                lastSample, bidSample, askSample, chart, DateTime.UtcNow.Ticks, window);

            if (resolved == null || !resolved.Ok)
            {
                reason = PritaTiaInitRef.ContextMessage(context);
                return false;
            }
            resolved.Context = context;

            // plausibility against the chart's own current price
            double chartClose = SafeClose;
            if (!QuoteAgreesWithChart(resolved.Price, chartClose))
            {
                Print("PritaTia: streamed " + resolved.SourceName + " quote " + resolved.Price.ToString("0.#####")
                      + " does not agree with this chart's current bar close " + chartClose.ToString("0.#####")
                      + " - using the chart series instead.");
                reason = "A streamed quote is available for this instrument but it does not agree with this chart's own last bar close, so it is not used as the reference and the chart series is used instead.";
                return false;
            }

            // The accepted quote is snapped to the tick grid before use; a result that is not
            // usable after snapping is rejected.
            double snapped = PritaTiaMath.SnapPrice(spec, resolved.Price);
            if (!PritaTiaInitRef.IsUsable(snapped))
            {
                reason = PritaTiaInitRef.ContextMessage(context);
                return false;
            }
            price  = snapped;
            source = resolved.SourceName;
            reason = "";
            return true;
        }

        // current chart series close (bar 0), never labelled live
        private bool TryResolveChartReference(out double price, out string source, out string reason, out bool isLive)
        {
            // All outputs are set first so every early return hands back empty values.
            price  = 0;
            source = "";
            reason = "";
            isLive = false;

            if (spec == null) spec = BuildSpec();
            if (spec == null || !HasBars)
            {
                reason = "No current market price is available. Connect market data and try again.";
                return false;
            }
            if (!PritaTiaInitRef.IsUsable(spec.TickSize))
            {
                reason = "This instrument's tick size is not valid, so a price cannot be snapped to its tick grid. Check the instrument and try again.";
                return false;
            }

            string contextSuffix = PritaTiaInitRef.ContextSuffix(DataContext());
            double close = 0;
            try
            {
                // Reads the close by absolute bar index; SafeClose is the fallback when that
                // yields nothing positive.
                if (Bars != null && CurrentBar >= 0)
                    close = Bars.GetClose(CurrentBar);
            }
            catch { close = 0; }
            if (!(close > 0))
                close = SafeClose;
            string label = "chart current bar close (chart series)";
            if (!(close > 0))
            {
                reason = "No current market price is available. Connect market data and try again.";
                return false;
            }
            // The close is snapped to the tick grid; e.g. 4012.30 on a 0.25 grid becomes a grid
            // price chosen by PritaTiaMath.SnapPrice.
            double snapped = PritaTiaMath.SnapPrice(spec, close);
            if (!PritaTiaInitRef.IsUsable(snapped))
            {
                reason = "No current market price is available. Connect market data and try again.";
                return false;
            }
            price  = snapped;
            // The source text carries the context suffix, and Execute shows it in its NOT LIVE
            // message.
            source = label + contextSuffix;
            reason = "";
            return true;
        }

        private bool QuoteAgreesWithChart(double quote, double chartClose)
        {
            // An unusable quote never agrees; an unusable chart close means nothing to compare and
            // the quote is accepted.
            if (!PritaTiaInitRef.IsUsable(quote)) return false;
            // no chart reference to cross-check against
            if (!PritaTiaInitRef.IsUsable(chartClose)) return true;

            double diff = Math.Abs(quote - chartClose);
            // Example: close 4000, tick 0.25: fraction gives 10.0, tick allowance 5.0, allowed
            // 10.0, so a quote of 4008 agrees and 4012 does not.
            double tickAllowance = (spec != null && spec.TickSize > 0)
                ? spec.TickSize * ChartAgreementMinTicks : 0.0;
            double allowed = chartClose * ChartAgreementFraction;
            if (tickAllowance > allowed) allowed = tickAllowance;
            return diff <= allowed;
        }

        /// <summary>
        /// Freezes the entry for Recompute; the anchor stays until Calc is switched off, an order
        /// is placed, the licence fails or the instrument changes.
        /// </summary>
        private void SetCalcAnchor(double price, string source)
        {
            calcAnchorActive = true;
            calcAnchorPrice  = price;
            calcAnchorSource = source == null ? "" : source;
            calcAnchorInstrument = ChartInstrumentName(); // owned by this frozen set
            calcReanchorLogged   = false;                 // a later instrument change may log once
        }

        /// <summary>
        /// Resets all four anchor fields, so Recompute falls back to the live bar close.
        /// </summary>
        private void ClearCalcAnchor()
        {
            calcAnchorActive = false;
            calcAnchorPrice  = double.NaN;
            calcAnchorSource = "";
            calcAnchorInstrument = "";
        }

        #endregion

        #region Maths and bridge state

        /// <summary>
        /// Recomputes pip size, the calculator set, the risk money and both sizes; called from bar
        /// updates, the heartbeat, commands and mouse release.
        /// </summary>
        private void Recompute()
        {
            if (spec == null) spec = BuildSpec();
            // Runs on every call, so changed size inputs take effect without rebuilding the spec.
            ApplyVolume(spec);
            // Without bars the previous geometry stays as it was.
            if (!HasBars) return;

            pipSize = PritaTiaMath.PipSize(spec);

            // the frozen anchor is bound to the instrument it was created on: after an
            // instrument switch the old set is discarded
            string currentChart = ChartInstrumentName();
            if (calcAnchorActive && !double.IsNaN(calcAnchorPrice)
                && currentChart.Length > 0 && calcAnchorInstrument.Length > 0
                && !PritaTiaInitRef.SameInstrument(calcAnchorInstrument, currentChart))
            {
                string oldInstrument = calcAnchorInstrument;
                ClearCalcAnchor();
                calcLinesOn  = false;
                pendMode     = false;
                if (!calcReanchorLogged)
                {
                    calcReanchorLogged = true;
                    Print("PritaTia: chart instrument changed from " + oldInstrument + " to " + currentChart
                          + ", so the frozen preview set of the old instrument was discarded instead of being re-used on this one."
                          + " Open Calc to create a new set for " + currentChart + ".");
                }
            }

            // A frozen Calc set keeps its entry fixed while price moves; otherwise the entry
            // tracks the bar close.
            double anchor = (calcAnchorActive && !double.IsNaN(calcAnchorPrice))
                ? calcAnchorPrice
                : SafeClose;

            entryPrice = PritaTiaMath.SnapPrice(spec, anchor);

            // The configured distance, after fitting into the visible chart range, drives the
            // unpinned stop.
            double stopDistance = FitStopDistance(InpSLPips * pipSize);

            // each pinned line keeps its own price; only the other one follows from RR
            if (!slPinned)
            {
                // The stop goes below the entry unless a pinned target sits below the entry, e.g.
                // entry 100, distance 5, target pinned at 90 gives a stop of 105.
                bool tpAbove = !tpPinned || tpPrice >= entryPrice;
                slPrice = PritaTiaMath.SnapPrice(spec, tpAbove ? entryPrice - stopDistance : entryPrice + stopDistance);
            }
            if (!tpPinned)
            {
                // An unpinned target follows from entry, stop and InpRR; a pinned one keeps its
                // dragged price.
                tpPrice = PritaTiaMath.SnapPrice(spec, PritaTiaMath.TakeProfitFor(entryPrice, slPrice, InpRR));
            }

            // Risk money comes from the account balance or the configured size, and the size
            // follows from it and the stop distance.
            riskMoney = PritaTiaMath.RiskMoney(SizingBalance(), InpRiskPercent);
            lots      = PritaTiaMath.LotsForRisk(spec, entryPrice, slPrice, riskMoney);

            // The pending set is re-sized with the current risk money but its prices are left
            // untouched.
            if (pendMode)
            {
                pendLots = PritaTiaMath.LotsForRisk(spec, pendEntry, pendSl, riskMoney);
            }
        }

        // calculated long or short, from the levels themselves
        private bool IsLongSetup { get { return tpPrice > slPrice; } }

        // The side of an open position on this chart instrument, when one exists.
        private bool TryLiveSide(out bool isLong)
        {
            // isLong defaults to true; any failure reads as "no position" and returns false.
            isLong = true;
            try
            {
                Account acc   = PickAccount();
                Position pos  = FindPosition(acc);
                if (pos == null) return false;
                isLong = (pos.MarketPosition == MarketPosition.Long);
                return true;
            }
            catch { return false; }
        }

        // a live position wins over the line guess
        private bool DisplayIsLong
        {
            // An open position's side wins over the side implied by the lines.
            get
            {
                bool isLong;
                if (!TryLiveSide(out isLong)) return IsLongSetup;
                return isLong;
            }
        }

        // True only when entry sits strictly between SL and TP, beyond half a tick.
        private bool SetupStraddles
        {
            get
            {
                // Half a tick of tolerance; without a spec the tolerance is 0.
                double tol = (spec != null) ? spec.TickSize * 0.5 : 0;
                return Straddles(entryPrice, slPrice, tpPrice, tol);
            }
        }

        /// <summary>
        /// Example: entry 100, levels 99 and 102, tol 0.125: 99.125 &lt; 100 &lt; 101.875, so the
        /// setup straddles; levels closer together than tol never straddle.
        /// </summary>
        private static bool Straddles(double entry, double a, double b, double tol)
        {
            if (double.IsNaN(entry) || double.IsNaN(a) || double.IsNaN(b)) return false;
            if (double.IsInfinity(entry) || double.IsInfinity(a) || double.IsInfinity(b)) return false;
            double lo = Math.Min(a, b);
            double hi = Math.Max(a, b);
            if (hi - lo <= tol) return false;
            return entry > lo + tol && entry < hi - tol;
        }

        // sizing balance: the account's cash value, else the configured size
        private double SizingBalance()
        {
            // Uses the account's USD cash value when positive; no account, a non-positive value or
            // a failed read falls back to InpAccountSize.
            Account acc = PickAccount();
            if (acc != null)
            {
                try
                {
                    double bal = acc.Get(AccountItem.CashValue, Currency.UsDollar);
                    if (bal > 0) return bal;
                }
                catch { }
            }
            return InpAccountSize;
        }

        private double ActualMoneyRisk
        {
            get
            {
                // Money lost at the stop for the current calculator size; 0 before the spec
                // exists.
                if (spec == null) return 0;
                return PritaTiaMath.LossPerLot(spec, Math.Abs(entryPrice - slPrice)) * lots;
            }
        }

        private double ActualRr
        {
            get { return PritaTiaMath.RrOf(entryPrice, slPrice, tpPrice); }
        }

        private double PendRr
        {
            get { return PritaTiaMath.RrOf(pendEntry, pendSl, pendTp); }
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Old brushes and bitmaps belong to the old target, so all are disposed before creating
        /// new ones on the new target.
        /// </summary>
        public override void OnRenderTargetChanged()
        {
            DisposeBrushes();
            brushTarget = null;
            if (RenderTarget == null) return;
            CreateBrushes();
        }

        /// <summary>
        /// Called every frame: disposes brushes tied to a previous target, then creates only those
        /// still missing; a creation failure is ignored and retried next frame.
        /// </summary>
        private void EnsureBrushes()
        {
            if (RenderTarget == null) return;

            // brushes are tied to the target that created them
            if (brushTarget != null && brushTarget != RenderTarget) DisposeBrushes();
            brushTarget = RenderTarget;

            if (brSl != null && brTp != null && brEntry != null
                && brSlHi != null && brTpHi != null && brEntryHi != null) return;

            try { CreateBrushes(); }
            catch { }
        }

        // creates only the brushes that are still missing
        private void CreateBrushes()
        {
            // Each brush is created only when missing, so a partial earlier failure is completed
            // without replacing existing brushes.
            if (RenderTarget == null) return;
            brushTarget = RenderTarget;
            if (brSl == null)      brSl      = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.94f, 0.31f, 0.37f, 1.0f));
            if (brTp == null)      brTp      = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.20f, 0.83f, 0.51f, 1.0f));
            if (brEntry == null)   brEntry   = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(1.00f, 0.84f, 0.25f, 1.0f));
            if (brSlHi == null)    brSlHi    = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(1.00f, 0.62f, 0.66f, 1.0f));
            if (brTpHi == null)    brTpHi    = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(0.56f, 1.00f, 0.75f, 1.0f));
            if (brEntryHi == null) brEntryHi = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(1.00f, 0.95f, 0.62f, 1.0f));
        }

        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            // lastScale is written on every frame, so drag hit-testing, VisibleSpan and
            // ClampPendingToView use the scale of the latest render.
            base.OnRender(chartControl, chartScale);

            // record the scale for the drag hit-test; no repaint is requested from here
            lastScale = chartScale;

            // Before DataLoaded there is no spec, so nothing is drawn.
            if (RenderTarget == null || chartScale == null || spec == null) return;

            // a duplicate instance draws nothing
            if (!isPrimary) return;

            // Only the card is drawn here when lines are off or unlicensed; otherwise the level
            // flags and off-screen checks come first and the card is drawn last, on top.
            EnsureBrushes();

            // without lines (or without a licence) only the card is drawn
            if (!(InpShowLines && lic != null && lic.IsValid))
            {
                DrawCard(chartControl);
                return;
            }

            DrawLevelBadges(chartControl, chartScale);

            // Only one diagnostic applies per frame: the pending set when pendMode is on,
            // otherwise the calculator set.
            if (pendMode)       WarnPendingIfOffscreen(chartScale, pendEntry, pendSl, pendTp);
            else if (calcLinesOn) WarnCalcIfOffscreen(chartScale, entryPrice, slPrice, tpPrice);

            DrawCard(chartControl);
        }

        // Owner-drawn level flags: one bitmap per level, placed at the right edge of the
        // price area just above its line (below it when there is no room above).
        private void DrawLevelBadges(ChartControl chartControl, ChartScale chartScale)
        {
            // Draws nothing unless lines are shown, licensed, a set is active and SyncLevelObjects
            // has placed the native lines.
            if (RenderTarget == null || chartScale == null) return;
            if (!InpShowLines || lic == null || !lic.IsValid) return;
            if (!pendMode && !calcLinesOn) return;
            if (!lvlObjectsOn) return;

            Size2F size = RenderTarget.Size;
            if (size.Width < 8f || size.Height < 8f) return;

            // Device pixels per DIP: a 1920 px target on a 1280 DIP control gives 1.5; unusable
            // results fall back to 1.
            float dpi = 1f;
            try
            {
                double dipWidth = chartControl != null ? chartControl.ActualWidth : 0;
                if (dipWidth > 0) dpi = (float)(size.Width / dipWidth);
            }
            catch { dpi = 1f; }
            if (!(dpi > 0.05f) || float.IsNaN(dpi) || float.IsInfinity(dpi)) dpi = 1f;

            float userScale = (float)(InpPanelScale > 0 ? InpPanelScale : 1.0);
            // Example: dpi 1.5 and panel scale 1.0 give 1.5; dpi is clamped to 0.75..3 before the
            // user scale multiplies it.
            float scale     = (float)Math.Max(0.75, Math.Min(3.0, dpi)) * userScale;

            // Flag bitmaps belong to the target that built them and are rebuilt after a target
            // change.
            if (lblTarget != null && lblTarget != RenderTarget) DisposeLabelBitmaps();
            lblTarget = RenderTarget;

            float margin = 8f * dpi;
            float right  = size.Width;
            // The right edge is pulled in to the right-hand price axis and to the canvas right
            // edge, both converted to device pixels.
            try
            {
                if (chartControl != null && chartControl.IsYAxisDisplayedRight && chartControl.AxisYRightWidth > 0)
                {
                    float axis = (float)(chartControl.AxisYRightWidth * dpi);
                    if (axis > 0f && axis < size.Width * 0.9f) right = size.Width - axis;
                }
                if (chartControl != null)
                {
                    double canvasRight = chartControl.CanvasRight;
                    if (canvasRight > 0)
                    {
                        float px = (float)(canvasRight * dpi);
                        if (px > 0f && px < right) right = px;
                    }
                }
            }
            catch { right = size.Width; }

            float labelRight = right - margin;
            // An edge left of a quarter of the width is treated as bad and the full width is used
            // instead.
            if (!(labelRight > size.Width * 0.25f)) labelRight = size.Width - margin;
            if (labelRight < margin) labelRight = margin;
            float gap = 1f * dpi;

            // In pending mode all three slots are drawn; in calculator mode the entry slot is
            // skipped.
            for (int slot = 0; slot < 3; slot++)
            {
                string text;
                double price;
                bool   hot;
                if (pendMode)
                {
                    if (slot == LvlEntry)
                    {
                        price = pendEntry;
                        hot   = dragTarget == DragTarget.PendEntry;
                        text  = EntryLabelText("PEND ENTRY", pendEntry);
                        if (string.IsNullOrEmpty(text)) text = "PEND ENTRY";
                    }
                    else if (slot == LvlSl)
                    {
                        price = pendSl;
                        hot   = dragTarget == DragTarget.PendSl;
                        text  = BadgeText("PEND SL", pendEntry, pendSl);
                    }
                    else
                    {
                        price = pendTp;
                        hot   = dragTarget == DragTarget.PendTp;
                        text  = BadgeText("PEND TP", pendEntry, pendTp);
                    }
                }
                else if (slot == LvlSl)
                {
                    price = slPrice;
                    hot   = dragTarget == DragTarget.CalcSl;
                    text  = BadgeText("SL", entryPrice, slPrice);
                }
                else
                {
                    // no calc ENTRY flag
                    if (slot != LvlTp) continue;
                    price = tpPrice;
                    hot   = dragTarget == DragTarget.CalcTp;
                    text  = BadgeText("TP", entryPrice, tpPrice);
                }

                // A slot with no text or a non-finite price is skipped, and a bitmap that cannot
                // be built skips the slot for this frame.
                if (string.IsNullOrEmpty(text) || double.IsNaN(price) || double.IsInfinity(price)) continue;
                if (!EnsureLabelBitmap(slot, text, hot, scale)) continue;

                float w = lblPxW[slot];
                float h = lblPxH[slot];
                if (!(w > 0f && h > 0f)) continue;

                float y;
                try { y = chartScale.GetYByValue(price); }
                catch { continue; }
                // Flags whose line lies more than one flag height outside the panel are not drawn.
                if (float.IsNaN(y) || float.IsInfinity(y) || y < -h || y > size.Height + h) continue;

                // Placement: right-aligned to the edge, above the line by one gap; e.g. y 40, h
                // 30, gap 1.5, margin 12 gives top 8.5 < 12, so the flag moves below the line to
                // 41.5.
                float x = labelRight - w;
                if (x < margin) x = margin;
                float top = y - h - gap;
                if (top < margin) top = y + gap;
                float maxTop = size.Height - h - margin;
                if (maxTop < 0f) maxTop = 0f;
                if (top > maxTop) top = maxTop;
                if (top < 0f) top = 0f;

                RenderTarget.DrawBitmap(lblBitmap[slot], new SharpDX.RectangleF(x, top, w, h), 1f, BitmapInterpolationMode.Linear);
            }
        }

        // builds the flag bitmap once per distinct (text, hot, scale)
        private bool EnsureLabelBitmap(int slot, string text, bool hot, float scale)
        {
            // The key holds text and hot state; the scale is compared separately with a 0.02
            // tolerance, so tiny DPI jitter does not rebuild the bitmap.
            string key = text + "|" + (hot ? "1" : "0");
            if (lblBitmap[slot] != null && lblKey[slot] == key && Math.Abs(scale - lblScale[slot]) <= 0.02f)
                return true;

            try
            {
                // The old bitmap is released before building, so a failed build leaves the slot
                // empty rather than stale.
                if (lblBitmap[slot] != null) { lblBitmap[slot].Dispose(); lblBitmap[slot] = null; }
                lblKey[slot] = null;

                float w, h;
                SharpDX.Direct2D1.Bitmap bmp = PritaTiaCard.BuildTag(RenderTarget, text, LabelAccent(slot, hot), scale, out w, out h);
                if (bmp == null) return false;

                lblBitmap[slot] = bmp;
                // BuildTag returns unscaled sizes; the stored pixel sizes are multiplied by the
                // scale.
                lblPxW[slot]    = w * scale;
                lblPxH[slot]    = h * scale;
                lblScale[slot]  = scale;
                lblKey[slot]    = key;
                return true;
            }
            catch (Exception ex)
            {
                if (!lblBuildErrorLogged)
                {
                    lblBuildErrorLogged = true;
                    Print("PritaTia level label: " + ex.Message);
                }
                if (lblBitmap[slot] != null)
                {
                    try { lblBitmap[slot].Dispose(); } catch { }
                    lblBitmap[slot] = null;
                }
                lblKey[slot] = null;
                return false;
            }
        }

        /// <summary>
        /// Colours match InitLevelBrushes for each slot, normal and hot, so flag and line read as
        /// one level.
        /// </summary>
        private static System.Drawing.Color LabelAccent(int slot, bool hot)
        {
            if (slot == LvlSl)
                return hot ? System.Drawing.Color.FromArgb(255, 255, 158, 168) : System.Drawing.Color.FromArgb(255, 240, 79, 94);
            if (slot == LvlTp)
                return hot ? System.Drawing.Color.FromArgb(255, 143, 255, 191) : System.Drawing.Color.FromArgb(255, 51, 212, 130);
            return hot ? System.Drawing.Color.FromArgb(255, 255, 242, 158) : System.Drawing.Color.FromArgb(255, 255, 214, 64);
        }

        private void DisposeLabelBitmaps()
        {
            // Resets every slot's cache fields so the next EnsureLabelBitmap rebuilds.
            for (int i = 0; i < 3; i++)
            {
                if (lblBitmap[i] != null)
                {
                    try { lblBitmap[i].Dispose(); } catch { }
                    lblBitmap[i] = null;
                }
                lblKey[i]   = null;
                lblScale[i] = 0f;
                lblPxW[i]   = 0f;
                lblPxH[i]   = 0f;
            }
        }

        #endregion

        #region Level lines and labels

        // the three level slots: 0 = SL, 1 = TP, 2 = ENTRY
        private readonly double[] lvlPrice   = new double[] { double.NaN, double.NaN, double.NaN };
        /// <summary>
        /// Last drawn state per slot; DrawLevelNative compares against it to skip redundant
        /// redraws.
        /// </summary>
        private readonly bool[]   lvlHot     = new bool[3];
        /// <summary>
        /// -1 never equals a real width, so the first draw after a clear always goes through.
        /// </summary>
        private readonly int[]    lvlWidth   = new int[] { -1, -1, -1 };
        /// <summary>
        /// Marks slots whose line already has its lock and hit-test settings; cleared with the
        /// objects so a recreated line is set up again.
        /// </summary>
        private readonly bool[]   lvlSeeded  = new bool[3];
        private readonly Brush[]  lvlBrush   = new Brush[3];
        private readonly Brush[]  lvlBrushHi = new Brush[3];

        /// <summary>
        /// Only the recorded text, price and hot state are stored per slot; RecordLevelLabel
        /// compares against them to report changes.
        /// </summary>
        private readonly string[] lblText  = new string[3];
        private readonly double[] lblPrice = new double[] { double.NaN, double.NaN, double.NaN };
        private readonly bool[]   lblHot   = new bool[3];

        // cached flag bitmaps
        private SharpDX.Direct2D1.Bitmap[] lblBitmap = new SharpDX.Direct2D1.Bitmap[3];
        /// <summary>
        /// Cache key per slot, compared by EnsureLabelBitmap; null forces a rebuild.
        /// </summary>
        private string[] lblKey = new string[3];
        private float[]  lblPxW = new float[3];
        private float[]  lblPxH = new float[3];
        private float[]  lblScale = new float[3];

        // frozen brushes for the native horizontal lines
        private void InitLevelBrushes()
        {
            // Created once; the SL slot doubles as the "already created" marker for all six.
            if (lvlBrush[LvlSl] != null) return;

            lvlBrush[LvlSl]      = MakeBrush(240, 79, 94, 255);   // SL  red
            lvlBrush[LvlTp]      = MakeBrush(51, 212, 130, 255);  // TP  green
            lvlBrush[LvlEntry]   = MakeBrush(255, 214, 64, 255);  // ENTRY yellow
            lvlBrushHi[LvlSl]    = MakeBrush(255, 158, 168, 255);
            lvlBrushHi[LvlTp]    = MakeBrush(143, 255, 191, 255);
            lvlBrushHi[LvlEntry] = MakeBrush(255, 242, 158, 255);
        }

        // a solid media brush, frozen on create
        private static Brush MakeBrush(byte r, byte g, byte b, byte a)
        {
            // Arguments come as r, g, b, a while FromArgb takes alpha first; freezing makes the
            // brush usable from other threads.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            try { brush.Freeze(); } catch { }
            return brush;
        }

        // Draws ONE of the three level lines. slot: 0 = SL, 1 = TP, 2 = ENTRY. The draw
        // object is rebuilt only when its price, hot state or width changes.
        private void DrawLevelNative(int slot, string tag, double price, bool hot, int width, DashStyleHelper dash)
        {
            // Slots outside 0..2 and non-finite prices are ignored; widths below 1 are raised to
            // 1.
            if (slot < 0 || slot > 2) return;
            if (double.IsNaN(price) || double.IsInfinity(price)) return;
            InitLevelBrushes();
            if (width < 1) width = 1;

            // Unchanged price, hot state and width return early, so the heartbeat can call this
            // every 400 ms cheaply.
            if (lvlObjectsOn && lvlPrice[slot] == price && lvlHot[slot] == hot && lvlWidth[slot] == width)
                return;
            lvlSyncChanged = true;

            Brush br = (hot ? lvlBrushHi[slot] : lvlBrush[slot]);
            // The false argument keeps the line out of the chart's automatic scaling, so a distant
            // level does not stretch the price axis.
            HorizontalLine line = Draw.HorizontalLine(this, tag, false, price, br, dash, width);
            // Lock and hit-test settings are applied once per drawn object; mouse handling is done
            // by the indicator's own handlers.
            if (line != null && !lvlSeeded[slot])
            {
                // locked and outside hit-testing: the panel handles the dragging itself
                try
                {
                    line.IsLocked = true;
                    line.IgnoresUserInput = true;
                    line.IsInHitTest = false;
                    lvlSeeded[slot] = true;
                }
                catch { }
            }
            lvlPrice[slot] = price;
            lvlHot[slot]   = hot;
            lvlWidth[slot] = width;
            lvlObjectsOn   = true;
        }

        // "HEAD distance", the distance carrying its unit
        private string LevelLabelText(string head, double refPrice, double priceMeasured)
        {
            // Example: head "SL", entry 1.1000, level 1.0985 with a pip of 0.0001 gives "SL  15
            // PIPS".
            if (double.IsNaN(refPrice) || double.IsInfinity(refPrice)) return null;
            if (double.IsNaN(priceMeasured) || double.IsInfinity(priceMeasured)) return null;
            return head + "  " + DistanceText(refPrice, priceMeasured);
        }

        // the entry label shows its price
        private string EntryLabelText(string head, double price)
        {
            // Uses PriceText, so the entry shows grouped digits such as "PEND ENTRY  4,012.25".
            if (double.IsNaN(price) || double.IsInfinity(price)) return null;
            return head + "  " + PriceText(price);
        }

        // SL / TP flag text: the distance from entry, or the head alone without an entry
        private string BadgeText(string head, double entry, double price)
        {
            // A missing or non-positive entry still gives a flag, with only the head text.
            if (double.IsNaN(price) || double.IsInfinity(price)) return null;
            if (double.IsNaN(entry) || double.IsInfinity(entry) || !(entry > 0))
                return head;
            return head + "  " + DistanceText(entry, price);
        }

        // Records a level label; a null/empty text or non-finite price retires it.
        private void RecordLevelLabel(int slot, string tag, string text, double price, bool hot)
        {
            // Empty text or a non-finite price retires the slot: its tag is removed and the stored
            // state cleared, but only when something was recorded.
            if (slot < 0 || slot > 2) return;
            if (string.IsNullOrEmpty(text) || double.IsNaN(price) || double.IsInfinity(price))
            {
                if (lblText[slot] != null)
                {
                    try { RemoveDrawObject(tag); }
                    catch { }
                    lblText[slot]  = null;
                    lblPrice[slot] = double.NaN;
                    lblHot[slot]   = false;
                    lvlSyncChanged = true;
                }
                return;
            }

            // Identical text, price and hot state is a no-op, so no repaint is requested.
            if (lblText[slot] == text && lblPrice[slot] == price && lblHot[slot] == hot)
                return;

            lblText[slot]  = text;
            lblPrice[slot] = price;
            lblHot[slot]   = hot;
            lblObjectsOn   = true;
            lvlSyncChanged = true;
        }

        // Reconciles the level lines and labels with the current geometry. Called from
        // the state handlers, the heartbeat, command execution and dragging - never from OnRender.
        private void SyncLevelObjects()
        {
            // Duplicates and setup or teardown states do nothing.
            if (!isPrimary) return;

            if (State == State.Undefined || State == State.SetDefaults || State == State.Configure
                || State == State.DataLoaded || State == State.Terminated || State == State.Finalized)
                return;

            // During historical processing only the last two bars do the sync, avoiding a draw for
            // every historical bar.
            if (State == State.Historical && Bars != null && CurrentBar < Bars.Count - 2)
                return;

            // Lines off, no licence or no active set removes every level object.
            if (!(InpShowLines && lic != null && lic.IsValid) || (!pendMode && !calcLinesOn))
            {
                ClearLevelObjects();
                FlushLevelRepaint();
                return;
            }

            // Pending mode draws three lines with labels; calculator mode draws a thin, never-hot
            // entry line plus SL and TP, and retires the entry label.
            int lineW = Math.Max(1, InpLineWidth);

            if (pendMode)
            {
                DrawLevelNative(LvlEntry, TagEntry, pendEntry, dragTarget == DragTarget.PendEntry, lineW, DashStyleHelper.Solid);
                DrawLevelNative(LvlSl,    TagSl,    pendSl,    dragTarget == DragTarget.PendSl,    lineW, DashStyleHelper.DashDot);
                DrawLevelNative(LvlTp,    TagTp,    pendTp,    dragTarget == DragTarget.PendTp,    lineW, DashStyleHelper.Dash);

                RecordLevelLabel(LvlEntry, TagEntryLbl, EntryLabelText("PEND ENTRY", pendEntry), pendEntry, dragTarget == DragTarget.PendEntry);
                RecordLevelLabel(LvlSl,    TagSlLbl,    LevelLabelText("PEND SL", pendEntry, pendSl), pendSl,    dragTarget == DragTarget.PendSl);
                RecordLevelLabel(LvlTp,    TagTpLbl,    LevelLabelText("PEND TP", pendEntry, pendTp), pendTp,    dragTarget == DragTarget.PendTp);
            }
            else
            {
                DrawLevelNative(LvlEntry, TagEntry, entryPrice, false, 1, DashStyleHelper.Solid);
                DrawLevelNative(LvlSl,    TagSl,    slPrice,    dragTarget == DragTarget.CalcSl, lineW, DashStyleHelper.DashDot);
                DrawLevelNative(LvlTp,    TagTp,    tpPrice,    dragTarget == DragTarget.CalcTp, lineW, DashStyleHelper.Dash);

                RecordLevelLabel(LvlSl, TagSlLbl, LevelLabelText("SL", entryPrice, slPrice), slPrice, dragTarget == DragTarget.CalcSl);
                RecordLevelLabel(LvlTp, TagTpLbl, LevelLabelText("TP", entryPrice, tpPrice), tpPrice, dragTarget == DragTarget.CalcTp);
                // no calc ENTRY label
                RecordLevelLabel(LvlEntry, TagEntryLbl, null, double.NaN, false);
            }

            FlushLevelRepaint();
        }

        // Drops the drawn lines and any pending state the moment the licence is not valid.
        private void LockdownPurge()
        {
            // Runs on every bar update and heartbeat but returns at once while the licence is
            // valid.
            if (lic != null && lic.IsValid) return;
            // With nothing drawn and no active set it returns silently, so the message prints once
            // per lockdown.
            if (!lvlObjectsOn && !lblObjectsOn && !pendMode && !calcLinesOn) return;

            pendMode = false;
            calcLinesOn = false;
            ClearCalcAnchor();
            ClearLevelObjects();
            FlushLevelRepaint();
            cardDirty = true;
            cardKey = "";
            Print("PritaTia: licence not valid - preview lines and readout cleared ("
                  + (lic != null ? lic.StatusText : "no licence") + ")");
        }

        // Removes the whole preview set (after an order was placed).
        private void ClearPreviewLevels()
        {
            // Drops both sets and the frozen anchor and removes the native lines, with one
            // repaint.
            pendMode = false;
            calcLinesOn = false;
            ClearCalcAnchor();
            ClearLevelObjects();
            FlushLevelRepaint();
        }

        private void ClearLevelObjects()
        {
            // Returns when nothing is drawn; each removal is guarded separately so one failure
            // does not keep the others.
            if (!lvlObjectsOn && !lblObjectsOn) return;
            try { RemoveDrawObject(TagSl); } catch { }
            try { RemoveDrawObject(TagTp); } catch { }
            try { RemoveDrawObject(TagEntry); } catch { }
            try { RemoveDrawObject(TagSlLbl); } catch { }
            try { RemoveDrawObject(TagTpLbl); } catch { }
            try { RemoveDrawObject(TagEntryLbl); } catch { }
            for (int i = 0; i < 3; i++)
            {
                lvlPrice[i]  = double.NaN;
                lvlHot[i]    = false;
                lvlWidth[i]  = -1;
                lvlSeeded[i] = false;
                lblText[i]   = null;
                lblPrice[i]  = double.NaN;
                lblHot[i]    = false;
            }
            lvlObjectsOn = false;
            lblObjectsOn = false;
            lvlSyncChanged = true;
        }

        // ONE repaint for everything the level objects changed.
        private void FlushLevelRepaint()
        {
            // Clears the flag before repainting so a repaint request is made once per batch.
            if (!lvlSyncChanged) return;
            lvlSyncChanged = false;
            RefreshChart();
        }

        // logs once when none of the pending levels is inside the visible range
        private void WarnPendingIfOffscreen(ChartScale chartScale, double entry, double sl, double tp)
        {
            // Logs once until ArmPending or a connection change re-enables it; any single level
            // inside the range suppresses it.
            if (pendingOutLogged) return;
            try
            {
                double lo = Math.Min(chartScale.MinValue, chartScale.MaxValue);
                double hi = Math.Max(chartScale.MinValue, chartScale.MaxValue);
                bool anyVisible = (entry >= lo && entry <= hi) || (sl >= lo && sl <= hi) || (tp >= lo && tp <= hi);
                if (anyVisible) return;

                pendingOutLogged = true;
                Print("PritaTia: pending levels outside the visible chart range - entry " + Fmt(entry) + " / sl " + Fmt(sl)
                      + " / tp " + Fmt(tp) + " vs chart " + Fmt(lo) + ".." + Fmt(hi));
            }
            catch { }
        }

        // logs once when none of the calculator levels is inside the visible range
        private void WarnCalcIfOffscreen(ChartScale chartScale, double entry, double sl, double tp)
        {
            // Logs once until a Calc activation or a connection change re-enables it.
            if (calcOutLogged) return;
            try
            {
                double lo = Math.Min(chartScale.MinValue, chartScale.MaxValue);
                double hi = Math.Max(chartScale.MinValue, chartScale.MaxValue);
                bool anyVisible = (entry >= lo && entry <= hi) || (sl >= lo && sl <= hi) || (tp >= lo && tp <= hi);
                if (anyVisible) return;

                calcOutLogged = true;
                Print("PritaTia: calculator levels outside the visible chart range - entry " + Fmt(entry) + " / sl " + Fmt(sl)
                      + " / tp " + Fmt(tp) + " vs chart " + Fmt(lo) + ".." + Fmt(hi));
            }
            catch { }
        }

        private void DisposeBrushes()
        {
            // Also marks the card dirty and drops the flag bitmaps, because both belong to the
            // render target being released.
            if (cardBitmap != null) { cardBitmap.Dispose(); cardBitmap = null; }
            cardDirty = true;
            DisposeLabelBitmaps();
            lblTarget = null;
            if (brSl != null)      { brSl.Dispose();      brSl = null; }
            if (brTp != null)      { brTp.Dispose();      brTp = null; }
            if (brEntry != null)   { brEntry.Dispose();   brEntry = null; }
            if (brSlHi != null)    { brSlHi.Dispose();    brSlHi = null; }
            if (brTpHi != null)    { brTpHi.Dispose();    brTpHi = null; }
            if (brEntryHi != null) { brEntryHi.Dispose(); brEntryHi = null; }
        }

        // Syncs the levels and marks the card dirty when its content changed.
        private void Render()
        {
            // Syncs the native lines, then decides whether the card must be rebuilt by comparing
            // the model signature and licence state.
            bool licensed = lic != null && lic.IsValid;
            SyncLevelObjects();

            // one-time removal of draw objects left by older versions
            if (!legacyCleared)
            {
                // This first removal is unguarded while the label removals each have their own
                // try.
                RemoveDrawObject(TagInfo);
                try { RemoveDrawObject(TagSlLbl); } catch { }
                try { RemoveDrawObject(TagTpLbl); } catch { }
                try { RemoveDrawObject(TagEntryLbl); } catch { }
                legacyCleared = true;
            }

            // With the panel hidden the key is cleared, so turning it back on rebuilds the card; a
            // repaint is requested on every call here.
            if (!InpShowInfo)
            {
                if (cardKey.Length > 0)
                {
                    cardKey = "";
                    cardDirty = true;
                }
                RefreshChart();
                return;
            }

            // The signature of a freshly built model is compared, so any change in a displayed
            // value marks the card dirty.
            string key = BuildCardModel().Signature();
            if (key != cardKey || licensed != drawnLicensed)
            {
                cardKey = key;
                drawnLicensed = licensed;
                cardDirty = true;
                RefreshChart();
            }
        }

        /// <summary>
        /// Requests a WPF repaint of the chart; a failure is ignored.
        /// </summary>
        private void RefreshChart()
        {
            try
            {
                if (ChartControl != null) ChartControl.InvalidateVisual();
            }
            catch { }
        }

        #endregion

        #region Formatting

        /// <summary>
        /// Fixed-point with the instrument's digits, e.g. 4012.25 with Digits 2 gives "4012.25";
        /// non-finite values print "-".
        /// </summary>
        private string Fmt(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            return v.ToString("F" + (spec != null ? spec.Digits : 2).ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point independent of the user's locale.
        /// </summary>
        private static string Inv(double v, string fmt)
        {
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Grouped format: 4012.25 with Digits 2 gives "4,012.25"; zero or missing digits fall back
        /// to 2.
        /// </summary>
        private string PriceText(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "-";
            int digits = (spec != null && spec.Digits > 0) ? spec.Digits : 2;
            return v.ToString("N" + digits.ToString(), CultureInfo.InvariantCulture);
        }

        // LOTS for FX/CFD, CONTRACTS for futures
        private string SizeLabel
        {
            get { return isFuture ? "CONTRACTS" : "LOTS"; }
        }

        private string SizeText(double qty)
        {
            // Futures show whole contracts; other instruments use digits derived from the volume
            // step, with 0.01 assumed when no spec exists.
            int digits = isFuture ? 0 : PritaTiaMath.VolumeDigits(spec != null ? spec.VolumeStep : 0.01);
            return qty.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture);
        }

        // distance in pips (FX) or points, with its unit
        private string DistanceText(double entry, double stop)
        {
            // Example: distance 0.0150 with a 0.0001 pip gives 150 units, printed "150 PIPS"; 12.5
            // units print "12.5"; a zero pip size divides by 1.
            double dist = Math.Abs(entry - stop);
            double pip  = pipSize > 0 ? pipSize : 1.0;
            double units = dist / pip;
            string unit = isFuture ? " PTS" : (spec != null && spec.IsForex ? " PIPS" : " PTS");
            return Inv(units, units >= 100 ? "0" : "0.#") + unit;
        }

        #endregion

        #region Card

        /// <summary>
        /// Unlicensed returns licence rows only, a missing spec returns a loading chip, and
        /// otherwise the seven trade rows are built from the pending set when armed, else from the
        /// calculator set.
        /// </summary>
        private PritaTiaCardModel BuildCardModel()
        {
            PritaTiaCardModel m = new PritaTiaCardModel();
            bool licensed = lic != null && lic.IsValid;
            bool bridgeUp = bridge != null && bridge.Ready;

            m.Title       = "PRITATIA";
            m.Subtitle    = "NINJATRADER 8  ·  v2.1.25-nt8";
            m.FooterDot   = bridgeUp;
            m.FooterRight = bridgeUp ? "BRIDGE" : "OFFLINE";
            m.FooterTone  = bridgeUp ? PritaTiaTone.Up : PritaTiaTone.Warn;

            if (!licensed)
            {
                m.Chip       = "UNLICENSED";
                m.ChipTone   = PritaTiaTone.Down;
                m.FooterLeft = "ACTIVATE THIS PC TO UNLOCK";
                m.Rows.Add(new PritaTiaCardRow { Label = "STATUS",  Value = lic != null ? lic.StatusText : "NO LICENCE", Tone = PritaTiaTone.Down });
                m.Rows.Add(new PritaTiaCardRow { Label = "ACTION",  Value = "OPEN PRITATIA MANAGER", Tone = PritaTiaTone.Warn });
                m.Rows.Add(new PritaTiaCardRow { Label = "THIS PC", Value = ShortHash(PritaTiaLicense.DeviceHash()), Tone = PritaTiaTone.Neutral, Divider = false });
                return m;
            }

            if (spec == null)
            {
                m.Chip     = "LOADING";
                m.ChipTone = PritaTiaTone.Warn;
                return m;
            }

            bool   pend  = pendMode;
            double entry = pend ? pendEntry : entryPrice;
            double sl    = pend ? pendSl    : slPrice;
            double tp    = pend ? pendTp    : tpPrice;
            double size  = pend ? pendLots  : lots;
            double rr    = pend ? PendRr    : ActualRr;
            // Money at the stop for the shown size, from PritaTiaMath.LossPerLot times size.
            double atStop = PritaTiaMath.LossPerLot(spec, Math.Abs(entry - sl)) * size;

            bool liveLong = false;
            // Only the calculator view consults the live position; the pending view reads its side
            // from the lines.
            bool hasLive  = !pend && TryLiveSide(out liveLong);
            bool isLong   = pend ? tp > sl : (hasLive ? liveLong : IsLongSetup);
            // The calculator chip counts as valid with an open position even when the lines do not
            // straddle.
            bool valid    = pend ? Straddles(entry, sl, tp, spec.TickSize * 0.5) : (hasLive || SetupStraddles);

            if (pend)
            {
                m.Chip     = "PENDING";
                m.ChipTone = PritaTiaTone.Warn;
            }
            else if (!valid)
            {
                m.Chip     = "CHECK LINES";
                m.ChipTone = PritaTiaTone.Warn;
            }
            else
            {
                m.Chip     = isLong ? "LONG" : "SHORT";
                m.ChipTone = isLong ? PritaTiaTone.Up : PritaTiaTone.Down;
            }

            Account acc = PickAccount();
            string accName = acc != null ? acc.Name : "none";
            double balance = SizingBalance();
            // Red when the money at the stop exceeds the risk budget by more than 2%: risk 100 and
            // 103 at the stop turns it red, 101 does not.
            PritaTiaTone atStopTone = (atStop > riskMoney * 1.02 && riskMoney > 0) ? PritaTiaTone.Down : PritaTiaTone.Neutral;

            m.Rows.Add(new PritaTiaCardRow { Label = "ENTRY",   Value = PriceText(entry), Tone = pend ? PritaTiaTone.Warn : PritaTiaTone.Neutral });
            m.Rows.Add(new PritaTiaCardRow { Label = "STOP",    Value = PriceText(sl), Suffix = DistanceText(entry, sl), Tone = PritaTiaTone.Down });
            m.Rows.Add(new PritaTiaCardRow { Label = "TARGET",  Value = PriceText(tp), Suffix = Inv(rr, "0.00") + "R", Tone = PritaTiaTone.Up });
            m.Rows.Add(new PritaTiaCardRow { Label = "SIZE",    Value = SizeText(size), Suffix = SizeLabel, Tone = size > 0 ? PritaTiaTone.Neutral : PritaTiaTone.Down });
            m.Rows.Add(new PritaTiaCardRow { Label = "RISK",    Value = Inv(InpRiskPercent, "0.00") + "%", Suffix = PriceText(riskMoney), Tone = PritaTiaTone.Neutral });
            m.Rows.Add(new PritaTiaCardRow { Label = "AT STOP", Value = PriceText(atStop), Suffix = "USD", Tone = atStopTone });
            m.Rows.Add(new PritaTiaCardRow { Label = "ACCOUNT", Value = accName, Suffix = PriceText(balance), Tone = PritaTiaTone.Neutral, Divider = false });

            // Footer shows tick size and value per tick from the spec.
            m.FooterLeft = "TICK " + Inv(spec.TickSize, "0.####") + "  ·  " + Inv(spec.TickValue, "0.##") + " PER TICK";
            return m;
        }

        /// <summary>
        /// Hashes over 20 characters are shortened to the first 10 and last 8 with an ellipsis; a
        /// 32-character hash shows 19 characters.
        /// </summary>
        private static string ShortHash(string h)
        {
            if (string.IsNullOrEmpty(h)) return "-";
            if (h.Length > 20) return h.Substring(0, 10) + "…" + h.Substring(h.Length - 8);
            return h;
        }

        /// <summary>
        /// TopLeft, TopRight and BottomRight map directly; anything else is bottom-left.
        /// </summary>
        private static PritaTiaCardAnchor ToAnchor(PritaTiaCardCorner corner)
        {
            switch (corner)
            {
                case PritaTiaCardCorner.TopLeft:     return PritaTiaCardAnchor.TopLeft;
                case PritaTiaCardCorner.TopRight:    return PritaTiaCardAnchor.TopRight;
                case PritaTiaCardCorner.BottomRight: return PritaTiaCardAnchor.BottomRight;
                default:                           return PritaTiaCardAnchor.BottomLeft;
            }
        }

        // Card drawn to an offscreen bitmap (rebuilt when dirty or rescaled), blitted per frame.
        private void DrawCard(ChartControl chartControl)
        {
            // Rebuilds the bitmap only when dirty, missing or rescaled by more than 0.02, then
            // draws it each frame at the chosen corner.
            if (RenderTarget == null || !InpShowInfo) return;

            Size2F size = RenderTarget.Size;
            float dpi = 1f;
            try
            {
                double dipWidth = chartControl != null ? chartControl.ActualWidth : 0;
                if (dipWidth > 0) dpi = (float)(size.Width / dipWidth);
            }
            catch { dpi = 1f; }
            if (!(dpi > 0.05f) || float.IsNaN(dpi) || float.IsInfinity(dpi)) dpi = 1f;

            float userScale = (float)(InpPanelScale > 0 ? InpPanelScale : 1.0);
            float scale     = (float)Math.Max(0.75, Math.Min(3.0, dpi)) * userScale;

            try
            {
                if (cardBitmap == null || cardDirty || Math.Abs(scale - cardScale) > 0.02f)
                {
                    if (cardBitmap != null) { cardBitmap.Dispose(); cardBitmap = null; }
                    cardScale  = scale;
                    cardBitmap = PritaTiaCard.Build(RenderTarget, BuildCardModel(), cardScale, out cardW, out cardH);
                    cardDirty  = false;
                }
            }
            catch (Exception ex)
            {
                if (!cardErrorLogged)
                {
                    cardErrorLogged = true;
                    Print("PritaTia card: " + ex.Message);
                }
                if (cardBitmap != null) { cardBitmap.Dispose(); cardBitmap = null; }
                return;
            }

            if (cardBitmap == null) return;

            float w = cardW * cardScale;
            float h = cardH * cardScale;
            if (!(w > 0f) || !(h > 0f)) return;

            // The chart panel height replaces the target height when it is smaller, keeping the
            // card inside the price panel.
            float panelHeight = size.Height;
            try
            {
                ChartPanel panel = ChartPanel;
                if (panel != null && panel.ActualHeight > 0)
                {
                    float px = (float)panel.ActualHeight * dpi;
                    if (px > 2f && px < panelHeight) panelHeight = px;
                }
            }
            catch { }

            // When the card does not fit, Place clamps it to the panel edge and the size shortfall
            // is logged once.
            PritaTiaPlacement place = PritaTiaCard.Place(size.Width, panelHeight, w, h, dpi, ToAnchor(InpPanelCorner));
            if (!place.Fits && !cardFitLogged)
            {
                cardFitLogged = true;
                Print("PritaTia card: chart panel is too small for the whole card. Needs " + Inv(place.RequiredW / dpi, "0") + " x "
                      + Inv(place.RequiredH / dpi, "0") + " DIP, panel has " + Inv(size.Width / dpi, "0") + " x "
                      + Inv(panelHeight / dpi, "0") + " DIP. The card is clamped to the panel edge; all rows are still drawn.");
            }

            RenderTarget.DrawBitmap(cardBitmap, new SharpDX.RectangleF(place.X, place.Y, w, h), 1f, BitmapInterpolationMode.Linear);
        }

        #endregion

        #region Pending geometry

        // Re-lands the pending set at the current view when none of its levels is visible,
        // keeping the stop distance and RR.
        private void ClampPendingToView()
        {
            // Needs pending mode, a recorded scale, a spec and a pip size; otherwise nothing
            // moves.
            if (!pendMode || lastScale == null || spec == null || pipSize <= 0) return;

            double lo, hi;
            try
            {
                lo = Math.Min(lastScale.MinValue, lastScale.MaxValue);
                hi = Math.Max(lastScale.MinValue, lastScale.MaxValue);
            }
            catch { return; }
            if (!(hi > lo)) return;

            // If any one level is visible the set is left where it is.
            if (InRange(pendEntry, lo, hi) || InRange(pendSl, lo, hi) || InRange(pendTp, lo, hi)) return;

            // Example: view 4000..4050, stop distance 5 gives entry 4020 and stop 4015, with the
            // target from RR above.
            double center = (lo + hi) * 0.5;
            double stopDistance = FitStopDistance(InpSLPips * pipSize);
            if (!(stopDistance > 0)) stopDistance = spec.TickSize * ChartAgreementMinTicks;

            pendEntry = PritaTiaMath.SnapPrice(spec, center - stopDistance);
            pendSl    = PritaTiaMath.SnapPrice(spec, pendEntry - stopDistance);
            pendTp    = PritaTiaMath.SnapPrice(spec, PritaTiaMath.TakeProfitFor(pendEntry, pendSl, InpRR));
            pendLots  = PritaTiaMath.LotsForRisk(spec, pendEntry, pendSl, riskMoney);

            Print("PritaTia: pending levels were outside the visible range - re-anchored to " + Fmt(lo) + ".." + Fmt(hi)
                  + " (entry " + Fmt(pendEntry) + " sl " + Fmt(pendSl) + " tp " + Fmt(pendTp) + ")");
        }

        // False for a NaN or infinite value.
        private static bool InRange(double v, double lo, double hi)
        {
            // Inclusive at both ends.
            return !double.IsNaN(v) && !double.IsInfinity(v) && v >= lo && v <= hi;
        }

        // Arms the pending set below the live price: entry one stop distance below,
        // SL one more stop distance below the entry, TP from RR.
        private void ArmPending(bool on)
        {
            // Turning off only clears the flag; SyncLevelObjects removes the lines on its next
            // pass.
            pendMode = on;
            if (!on) return;

            if (spec == null) spec = BuildSpec();
            if (spec == null) { pendMode = false; return; }

            // Uses LivePrice (fresh Last, then mid, then a side, then the close), unlike
            // ArmPendingAtReference, which takes an already resolved price.
            double live = LivePrice;
            if (!(live > 0))
            {
                pendMode = false;
                Print("PritaTia: pending arm cancelled - no live price on " + Instrument.FullName);
                return;
            }

            double price = PritaTiaMath.SnapPrice(spec, live);

            double stopDistance = FitStopDistance(InpSLPips * pipSize);
            if (!(stopDistance > 0)) stopDistance = spec.TickSize * ChartAgreementMinTicks;

            // Example: price 100, distance 5 gives entry 95 and stop 90; the target from RR lands
            // above the entry, so the set starts as a buy below the market.
            pendEntry = PritaTiaMath.SnapPrice(spec, price - stopDistance);
            pendSl    = PritaTiaMath.SnapPrice(spec, pendEntry - stopDistance);
            pendTp    = PritaTiaMath.SnapPrice(spec, PritaTiaMath.TakeProfitFor(pendEntry, pendSl, InpRR));
            pendLots  = PritaTiaMath.LotsForRisk(spec, pendEntry, pendSl, riskMoney);

            pendingOutLogged = false; // a fresh arm re-arms the off-screen diagnostic
            cardDirty = true;
            cardKey = "";

            Print("PritaTia: pending armed " + Instrument.FullName + " live " + Fmt(live)
                  + " close " + Fmt(SafeClose) + " -> entry " + Fmt(pendEntry)
                  + " sl " + Fmt(pendSl) + " tp " + Fmt(pendTp));
        }

        // Pending arm at an already resolved reference price.
        private void ArmPendingAtReference(double reference, string source)
        {
            // pendMode is cleared first and set only after all levels are computed, so a failure
            // leaves pending mode off.
            pendMode = false;

            if (spec == null) spec = BuildSpec();
            if (spec == null) return;
            if (!PritaTiaInitRef.IsUsable(reference) || !(reference > 0))
            {
                Print("PritaTia: pending arm cancelled - no usable reference on " + Instrument.FullName);
                return;
            }

            double price = PritaTiaMath.SnapPrice(spec, reference);
            // A distance that comes back non-positive falls back to 20 ticks.
            double stopDistance = FitStopDistance(InpSLPips * pipSize);
            if (!(stopDistance > 0)) stopDistance = spec.TickSize * ChartAgreementMinTicks;

            pendEntry = PritaTiaMath.SnapPrice(spec, price - stopDistance);
            pendSl    = PritaTiaMath.SnapPrice(spec, pendEntry - stopDistance);
            pendTp    = PritaTiaMath.SnapPrice(spec, PritaTiaMath.TakeProfitFor(pendEntry, pendSl, InpRR));
            pendLots  = PritaTiaMath.LotsForRisk(spec, pendEntry, pendSl, riskMoney);
            pendMode = true;
            pendingOutLogged = false;

            cardDirty = true;
            cardKey = "";

            Print("PritaTia: pending armed " + Instrument.FullName + " ref " + Fmt(price)
                + " (" + (source == null ? "" : source) + ") close " + Fmt(SafeClose)
                + " -> entry " + Fmt(pendEntry)
                + " sl " + Fmt(pendSl) + " tp " + Fmt(pendTp));
        }

        #endregion

        #region Command execution

        /// <summary>
        /// Checks ownership, age, chart symbol and licence, then dispatches the command; msg and
        /// ticket go back through the bridge response.
        /// </summary>
        private bool Execute(PritaTiaRequest r, out string msg, out string ticket)
        {
            msg = "";
            ticket = "";

            // a duplicate instance never answers a request
            if (!isPrimary)
            {
                msg = "Duplicate PritaTia indicators on this chart - only the first one trades. Remove the extra ones.";
                return false;
            }

            long now = PritaTiaBridge.NowUtc();
            // A zero timestamp skips the age check; the gap is in PritaTiaBridge.NowUtc units,
            // which the message treats as seconds.
            if (r.Ts > 0 && now - r.Ts > 10)
            {
                msg = "Request expired (older than 10s)";
                return false;
            }

            // blank symbol = this chart; otherwise a case-insensitive match
            if (!string.IsNullOrEmpty(r.Symbol) && !string.Equals(r.Symbol, Instrument.FullName, StringComparison.OrdinalIgnoreCase))
            {
                msg = "Wrong chart: request was for " + r.Symbol;
                return false;
            }

            // Commands are matched in lower case, so "CALC" and "calc" are the same.
            string cmd = (r.Cmd ?? "").ToLowerInvariant();

            // Without a licence risk and calc are refused, except calc while the lines are on,
            // which turns them off; refresh passes this gate.
            if (lic == null || !lic.IsValid)
            {
                // without a licence only switching the calculator lines off is allowed
                if (cmd == "risk" || cmd == "calc")
                {
                    if (!(cmd == "calc" && calcLinesOn))
                    {
                        msg = "License Required. Activate PritaTia to unlock. (" + (lic != null ? lic.StatusText : "no licence") + ")";
                        return false;
                    }
                }
            }

            if (cmd == "risk")
            {
                double value;
                // Invariant parsing: "0.5" is accepted, "0,5" is not; zero or negative is refused.
                if (!double.TryParse(r.Risk, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value <= 0)
                {
                    msg = "Bad risk value";
                    return false;
                }
                InpRiskPercent = value;
                Recompute();
                Render();
                PublishBridge();
                msg = "Risk set to " + value.ToString("0.00", CultureInfo.InvariantCulture) + "%  ->  "
                      + SizeText(lots) + " " + SizeLabel.ToLowerInvariant();
                return true;
            }

            // Calc toggles: on builds a fresh anchored set and clears the pins, off drops the
            // anchor and lines.
            if (cmd == "calc")
            {
                if (calcLinesOn)
                {
                    calcLinesOn = false;
                    ClearCalcAnchor();
                    cardDirty = true;
                    cardKey = "";
                    Render();
                    RefreshChart();
                    PublishBridge();
                    msg = "Calculator lines OFF";
                    return true;
                }

                // every activation builds a fresh set from the current reference and drops the pins
                double refPrice;
                string refSource;
                string refReason;
                bool refLive;
                // A failed resolve returns its reason unchanged as the response text.
                if (!TryResolveInitReference(out refPrice, out refSource, out refReason, out refLive))
                {
                    msg = refReason;
                    return false;
                }
                SetCalcAnchor(refPrice, refSource);
                calcLinesOn = true;
                slPinned = false;
                tpPinned = false;
                pendMode = false;
                calcOutLogged = false;
                cardDirty = true;
                cardKey = "";
                Recompute();
                Render();
                RefreshChart();
                PublishBridge();
                Print("PritaTia: calculator lines created from " + refSource + " " + Fmt(refPrice)
                      + " close " + Fmt(SafeClose) + " -> entry " + Fmt(entryPrice) + " sl " + Fmt(slPrice) + " tp " + Fmt(tpPrice));
                msg = refLive ? "Calculator lines ON - drag the red / green lines"
                              : "Calculator lines ON - drag the red / green lines (NOT LIVE: " + refSource + ")";
                return true;
            }

            // Unpins both lines so the next Recompute puts them back at the calculated distance
            // and RR; the anchor is kept.
            if (cmd == "refresh")
            {
                slPinned = false;
                tpPinned = false;
                cardDirty = true;
                Recompute();
                Render();
                PublishBridge();
                msg = "Lines restored to the calculator values";
                return true;
            }

            // Every command below this point needs a valid licence.
            if (lic == null || !lic.IsValid)
            {
                msg = "License Required. Activate PritaTia to unlock. (" + (lic != null ? lic.StatusText : "no licence") + ")";
                return false;
            }

            // Toggles the pending set; turning it on replaces the calculator set and its anchor.
            if (cmd == "pending" || cmd == "pendmode")
            {
                string pendNote = "";
                if (pendMode)
                {
                    ArmPending(false);
                }
                else
                {
                    // pendMode is armed only by a successful resolve
                    double refPrice;
                    string refSource;
                    string refReason;
                    bool refLive;
                    if (!TryResolveInitReference(out refPrice, out refSource, out refReason, out refLive))
                    {
                        msg = refReason;
                        return false;
                    }
                    // pendNote flags the set as not live and names its chart source.
                    pendNote = refLive ? "" : " (NOT LIVE: " + refSource + ")";
                    calcLinesOn = false;
                    ClearCalcAnchor();
                    ArmPendingAtReference(refPrice, refSource);
                    if (!pendMode)
                    {
                        msg = "Pending lines were not created";
                        return false;
                    }
                }
                cardDirty = true;
                cardKey = "";
                Render();
                RefreshChart();
                PublishBridge();
                msg = pendMode
                    ? "PENDING armed - ENTRY " + Fmt(pendEntry) + " / STOP " + Fmt(pendSl) + " / TARGET " + Fmt(pendTp)
                      + " (" + (pendTp > pendSl ? "BUY" : "SELL") + ") - drag the yellow lines" + pendNote
                    : "Pending lines removed";
                return true;
            }

            if (cmd == "override")
            {
                overrideOn = true;
                // Published at once so the bridge sees the new state before the next heartbeat
                // publish.
                PublishBridge(); // the Manager sees the state without waiting for the next heartbeat
                msg = "Risk override ON for today";
                return true;
            }

            string det = "";
            bool ok;
            switch (cmd)
            {
                // Lines that do not straddle are rebuilt around the entry on the target's side,
                // then both are pinned so Recompute keeps the repaired prices.
                case "open":
                    {
                        // lines that do not straddle the entry are repaired first, keeping their side
                        if (!SetupStraddles)
                        {
                            bool tpAbove = (tpPrice > slPrice);
                            double stopDistance = Math.Abs(entryPrice - slPrice);
                            // Fallback distances: the configured distance or 4 ticks, whichever is
                            // larger, then 20 ticks.
                            if (!(stopDistance > 0)) stopDistance = Math.Max(InpSLPips * pipSize, spec.TickSize * 4.0);
                            if (!(stopDistance > 0)) stopDistance = spec.TickSize * ChartAgreementMinTicks;

                            slPrice = PritaTiaMath.SnapPrice(spec, tpAbove ? entryPrice - stopDistance : entryPrice + stopDistance);
                            tpPrice = PritaTiaMath.SnapPrice(spec, PritaTiaMath.TakeProfitFor(entryPrice, slPrice, InpRR));
                            slPinned = true;
                            tpPinned = true;
                            cardDirty = true;
                            cardKey = "";
                            Print("PritaTia: lines repaired -> SL " + Fmt(slPrice) + " TP " + Fmt(tpPrice));
                        }

                        // The side comes from the lines and the size from the calculated lots,
                        // rounded down to at least 1.
                        ok = PlaceMarket(IsLongSetup, PlannedQty(lots), slPrice, tpPrice, out det, out ticket);
                        // a placed order clears the preview lines
                        if (ok) ClearPreviewLevels();
                        break;
                    }

                case "pendopen":
                    {
                        // Needs an account before arming, so a missing connection does not leave a
                        // pending set armed.
                        Account acc = PickAccount();
                        if (acc == null)
                        {
                            ok = false;
                            det = "No connected NinjaTrader account";
                            break;
                        }
                        // arm the pending geometry from the live price if it is not up yet
                        if (!pendMode) ArmPending(true);
                        if (!pendMode)
                        {
                            ok = false;
                            det = "No live price on " + Instrument.FullName + " - cannot arm the pending set";
                            break;
                        }
                        // The set is brought into view and made valid before placing, in that
                        // order, so repair works on the re-landed prices.
                        ClampPendingToView();
                        RepairPendingGeometry();
                        ok = PlacePending(acc, out det, out ticket);
                        if (ok) ClearPreviewLevels();
                        break;
                    }

                case "pendcancel":
                    ok = CancelPendings(out det);
                    break;

                case "be":
                case "slentry": // stop at entry
                    ok = BreakEven(out det);
                    break;

                // half closes a fixed 50%; custom and partial both use InpPartialClosePerc.
                case "half":
                    ok = ClosePercent(50, out det);
                    break;

                case "custom":
                    ok = ClosePercent(InpPartialClosePerc, out det);
                    break;

                case "double":
                    ok = DoubleOrder(out det, out ticket);
                    break;

                case "partial":
                    ok = ClosePercent(InpPartialClosePerc, out det);
                    break;

                case "closeall":
                    ok = CloseAll(out det);
                    break;

                default:
                    ok = false;
                    det = "Unknown command: " + r.Cmd;
                    break;
            }

            // Every switch command re-renders and publishes, whether it succeeded or not.
            Render();
            PublishBridge();
            msg = det;
            return ok;
        }

        #endregion

        #region Trading helpers

        // Account resolution: the named account if configured; otherwise a connected
        // account holding a position on this instrument (a live one before a Sim one),
        // then one with a working order, then the first live, then the first Sim account.
        private Account PickAccount()
        {
            // Without a configured name the preference runs: an account holding a position here
            // (non-Sim beats Sim), then one with a working order here, then the first non-Sim
            // account, then the first Sim account.
            Account withPosition = null;
            Account withOrder    = null;
            Account firstLive    = null;
            Account firstSim     = null;
            try
            {
                foreach (Account acc in Account.All)
                {
                    // Only connected accounts are considered at all.
                    if (acc == null || acc.ConnectionStatus != ConnectionStatus.Connected) continue;

                    if (!string.IsNullOrEmpty(InpAccountName))
                    {
                        // With a configured name, a non-matching account is skipped, so a name not
                        // found yields null.
                        if (string.Equals(acc.Name, InpAccountName.Trim(), StringComparison.OrdinalIgnoreCase))
                            return acc;
                        continue;
                    }

                    // Sim is decided by name prefix, case-insensitive.
                    bool sim = acc.Name != null && acc.Name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase);
                    if (HasPositionOnInstrument(acc))
                    {
                        if (withPosition == null) withPosition = acc;
                        else if (IsSimAccount(withPosition) && !sim) withPosition = acc;
                    }
                    if (withOrder == null && HasWorkingOrderOnInstrument(acc)) withOrder = acc;
                    if (firstLive == null && !sim) firstLive = acc;
                    if (firstSim == null && sim) firstSim = acc;
                }
            }
            catch { }

            if (withPosition != null) return withPosition;
            if (withOrder != null) return withOrder;
            if (firstLive != null) return firstLive;
            return firstSim;
        }

        // simulation accounts are named Sim101 / Sim102 / ...
        private static bool IsSimAccount(Account a)
        {
            // A null account counts as Sim.
            return a == null || (a.Name != null && a.Name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase));
        }

        private bool HasPositionOnInstrument(Account a)
        {
            return FindPosition(a) != null;
        }

        /// <summary>
        /// Matches by exact FullName and any live order state from IsLiveState.
        /// </summary>
        private bool HasWorkingOrderOnInstrument(Account a)
        {
            if (a == null) return false;
            try
            {
                foreach (Order ord in a.Orders)
                {
                    if (ord == null || ord.Instrument == null) continue;
                    if (ord.Instrument.FullName != Instrument.FullName) continue;
                    if (IsLiveState(ord.OrderState)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The first non-flat, non-zero position on this chart's instrument; null when flat, on no
        /// account or on a failed read.
        /// </summary>
        private Position FindPosition(Account acc)
        {
            if (acc == null) return null;
            try
            {
                foreach (Position p in acc.Positions)
                    if (p != null && p.Instrument != null
                        && p.Instrument.FullName == Instrument.FullName
                        && p.MarketPosition != MarketPosition.Flat
                        && p.Quantity != 0)
                        return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Quantity of the position found on this instrument, or 0.
        /// </summary>
        private int PritaTiaPositionCount(Account acc)
        {
            Position p = FindPosition(acc);
            return (p != null) ? p.Quantity : 0;
        }

        /// <summary>
        /// PartFilled counts as live and Filled does not; MaintainBrackets tests Filled separately.
        /// </summary>
        private static bool IsLiveState(OrderState s)
        {
            return s == OrderState.Working
                || s == OrderState.Accepted
                || s == OrderState.Submitted
                || s == OrderState.TriggerPending
                || s == OrderState.ChangePending
                || s == OrderState.ChangeSubmitted
                || s == OrderState.PartFilled;
        }

        /// <summary>
        /// First live order on this instrument with exactly this name.
        /// </summary>
        private Order FindLiveOrder(Account acc, string name)
        {
            if (acc == null) return null;
            try
            {
                foreach (Order o in acc.Orders)
                    if (o != null && o.Instrument != null
                        && o.Instrument.FullName == Instrument.FullName
                        && IsLiveState(o.OrderState)
                        && string.Equals(o.Name, name, StringComparison.Ordinal))
                        return o;
            }
            catch { }
            return null;
        }

        // Whole quantity, rounded down, at least 1.
        private int PlannedQty(double lotSize)
        {
            // Rounds down with a tiny epsilon: 2.99999995 becomes 3 and 2.7 becomes 2; anything
            // below 1 becomes 1.
            int q = (int)Math.Floor(lotSize + 0.0000001);
            if (q < 1) q = 1;
            return q;
        }

        // Seats the bracket once the entry has really filled.
        private void MaintainBrackets()
        {
            // OnBarUpdate and the heartbeat call this from two threads; the lock lets only one of
            // them see the wish and submit the bracket.
            lock (bracketLock)
            {
                if (!wantBracket) return;

                // entry vanished: rejected, cancelled, expired
                if (entryOrder != null)
                {
                    OrderState s = entryOrder.OrderState;
                    // A part-filled entry keeps the wish until it has filled in full, so the
                    // bracket covers the whole fill.
                    if (s == OrderState.PartFilled) return;
                    // Filled counts as alive. A rejected, cancelled or otherwise finished entry
                    // drops the wanted bracket, unless it filled in part first; that part is
                    // then covered.
                    bool dead = !(IsLiveState(s) || s == OrderState.Filled) && entryOrder.Filled == 0;
                    if (dead)
                    {
                        wantBracket = false;
                        entryOrder = null;
                        return;
                    }
                }

                // The bracket covers the whole position found on the account, not just the entry's
                // quantity.
                Account acc = PickAccount();
                Position pos = FindPosition(acc);
                if (acc == null || pos == null) return; // nothing filled yet: keep the want and retry
                // A live stop with the indicator's stop name counts as already bracketed, so the
                // wish is dropped without submitting.
                if (FindLiveOrder(acc, OrderNameSl) != null) { wantBracket = false; entryOrder = null; return; }

                // A failed submit keeps the wish so the next bar update or heartbeat tries again.
                if (SubmitBracket(acc, pos, wantSl, wantTp))
                {
                    wantBracket = false;
                    entryOrder = null;
                }
            }
        }

        private bool SubmitBracket(Account acc, Position pos, double sl, double tp)
        {
            try
            {
                // Legs close the position: sell for a long, buy for a short, for the whole
                // position quantity.
                bool isLong = (pos.MarketPosition == MarketPosition.Long);
                int  qty    = pos.Quantity;
                if (qty <= 0) return false;

                // One OCO id shared by both legs, fresh per submission from the instrument id and
                // the current time, so filling one leg cancels the other.
                string oco = "OK" + Instrument.Id.ToString(CultureInfo.InvariantCulture) + "_" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
                List<Order> legs = new List<Order>();

                // Stop-market leg at the stop price; a NaN or non-positive stop leaves it out.
                if (!double.IsNaN(sl) && sl > 0)
                    legs.Add(acc.CreateOrder(Instrument, isLong ? OrderAction.Sell : OrderAction.Buy,
                             OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Day, qty, 0, sl, oco, OrderNameSl, DateTime.MaxValue, null));
                if (!double.IsNaN(tp) && tp > 0)
                    legs.Add(acc.CreateOrder(Instrument, isLong ? OrderAction.Sell : OrderAction.Buy,
                             OrderType.Limit, OrderEntry.Manual, TimeInForce.Day, qty, tp, 0, oco, OrderNameTp, DateTime.MaxValue, null));

                // With neither level valid nothing is sent and the caller keeps waiting.
                if (legs.Count == 0) return false;
                acc.Submit(legs);
                Print("PritaTia: bracket submitted SL " + Fmt(sl) + " TP " + Fmt(tp) + " qty " + qty.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Print("PritaTia: bracket failed - " + ex.Message);
                return false;
            }
        }

        // Market entry; the bracket is seated by MaintainBrackets once it fills.
        private bool PlaceMarket(bool isLong, int qty, double sl, double tp, out string msg, out string ticket)
        {
            // Sends a market entry and records the wanted stop and target for MaintainBrackets to
            // seat after the fill.
            msg = ""; ticket = "";
            Account acc = PickAccount();
            if (acc == null) { msg = "No connected NinjaTrader account - enable a connection first"; return false; }

            // keep SL and TP on the correct side of the market, at least 4 ticks away
            try
            {
                // Long example, tick 0.25, bid 100: a stop at 101 is moved to 99 (4 ticks below
                // the bid), and a target at or below the ask moves to 4 ticks above it.
                double bidNow = LiveBid, askNow = LiveAsk;
                double stopGap = spec.TickSize * 4.0;
                if (isLong)
                {
                    if (!(sl > 0) || sl >= bidNow) sl = PritaTiaMath.SnapPrice(spec, bidNow - stopGap);
                    if (!(tp > 0) || tp <= askNow) tp = PritaTiaMath.SnapPrice(spec, askNow + stopGap);
                }
                else
                {
                    if (!(sl > 0) || sl <= askNow) sl = PritaTiaMath.SnapPrice(spec, askNow + stopGap);
                    if (!(tp > 0) || tp >= bidNow) tp = PritaTiaMath.SnapPrice(spec, bidNow - stopGap);
                }
            }
            catch { }

            try
            {
                // Market entry named OrderNameEntry, day order, no OCO.
                Order o = acc.CreateOrder(Instrument, isLong ? OrderAction.Buy : OrderAction.Sell,
                                          OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                                          qty, 0, 0, "", OrderNameEntry, DateTime.MaxValue, null);
                acc.Submit(new [] { o });

                // The wish is recorded under the lock so the other thread sees entry, stop and
                // target together.
                lock (bracketLock)
                {
                    entryOrder  = o;
                    wantBracket = true;
                    wantSl      = sl;
                    wantTp      = tp;
                }
                tradesOpened++;

                ticket = o.Id.ToString(CultureInfo.InvariantCulture);
                msg = "Market " + (isLong ? "BUY" : "SELL") + " " + qty.ToString() + " " + Instrument.FullName
                      + " on " + acc.Name + " (SL " + Fmt(sl) + " / TP " + Fmt(tp) + ")";
                Print("PritaTia: " + msg);
                return true;
            }
            catch (Exception ex)
            {
                msg = "Order rejected: " + ex.Message;
                return false;
            }
        }

        // LIMIT when the entry sits on the favourable side of the market, STOP otherwise.
        // SL/TP are bracketed on fill.
        private bool PlacePending(Account acc, out string msg, out string ticket)
        {
            // Arms from the live price if needed and repairs the geometry before choosing the
            // order type.
            msg = ""; ticket = "";
            if (!pendMode) ArmPending(true);
            if (!pendMode) { msg = "No live price - cannot build the pending set"; return false; }

            RepairPendingGeometry();

            double live = LivePrice;
            if (live <= 0) { msg = "No price on the chart - cannot place a pending order"; return false; }

            // side follows the displayed geometry
            bool   isLong = (pendTp > pendSl);
            OrderType type;
            double lmt = 0.0, stp = 0.0;

            // never arm the broker AT the market
            double tickGap = spec.TickSize * 2.0;
            // Example, tick 0.25 gives a gap of 0.5: a long entry at 99.75 with live 100 is nudged
            // to 99.5.
            if (Math.Abs(pendEntry - live) < tickGap)
            {
                pendEntry = PritaTiaMath.SnapPrice(spec, isLong ? (live - tickGap) : (live + tickGap));
                Print("PritaTia: pending entry was on the market - nudged to " + Fmt(pendEntry));
            }

            // Buy below the market rests as a limit, buy above as a stop-market; the reverse for a
            // sell.
            if (isLong)
            {
                if (pendEntry < live)
                {
                    type = OrderType.Limit;
                    lmt  = pendEntry;
                }
                else
                {
                    type = OrderType.StopMarket;
                    stp  = pendEntry;
                }
            }
            else
            {
                if (pendEntry > live)
                {
                    type = OrderType.Limit;
                    lmt  = pendEntry;
                }
                else
                {
                    type = OrderType.StopMarket;
                    stp  = pendEntry;
                }
            }

            // Size from the pending lots, rounded down to at least 1.
            int qty = PlannedQty(pendLots);

            try
            {
                Order o = acc.CreateOrder(Instrument, isLong ? OrderAction.Buy : OrderAction.Sell,
                                          type, OrderEntry.Manual, TimeInForce.Day,
                                          qty, lmt, stp, "", OrderNameEntry, DateTime.MaxValue, null);
                acc.Submit(new [] { o });

                lock (bracketLock)
                {
                    entryOrder  = o;
                    wantBracket = true;
                    wantSl      = pendSl;
                    wantTp      = pendTp;
                }

                ticket = o.Id.ToString(CultureInfo.InvariantCulture);
                msg = type.ToString() + " " + (isLong ? "BUY" : "SELL") + " " + qty.ToString()
                      + " @ " + Fmt(pendEntry) + " (SL " + Fmt(pendSl) + " / TP " + Fmt(pendTp) + ")";
                Print("PritaTia: pending " + msg);
                return true;
            }
            catch (Exception ex)
            {
                msg = "Pending order rejected: " + ex.Message;
                return false;
            }
        }

        // With an open position: adds its own quantity on the same side. Without one:
        // a protected market order of twice the calculated size.
        private bool DoubleOrder(out string msg, out string ticket)
        {
            // Flat: a market order of twice the planned size on the lines' side. In a position:
            // adds the position's own quantity on its side.
            msg = ""; ticket = "";
            Account acc = PickAccount();
            Position pos = FindPosition(acc);

            if (pos == null)
            {
                if (!SetupStraddles)
                {
                    msg = "Misplaced lines: STOP and TARGET must sit on opposite sides of the entry price";
                    return false;
                }
                return PlaceMarket(IsLongSetup, PlannedQty(lots) * 2, slPrice, tpPrice, out msg, out ticket);
            }

            bool   isLong = (pos.MarketPosition == MarketPosition.Long);
            // The add uses the position quantity, at least 1; no bracket wish is recorded for it.
            int    add    = Math.Max(pos.Quantity, 1);

            try
            {
                Order o = acc.CreateOrder(Instrument, isLong ? OrderAction.Buy : OrderAction.Sell,
                                          OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                                          add, 0, 0, "", OrderNameEntry, DateTime.MaxValue, null);
                acc.Submit(new [] { o });

                ticket = o.Id.ToString(CultureInfo.InvariantCulture);
                msg = "Doubled position: +" + add.ToString() + " on " + acc.Name;
                return true;
            }
            catch (Exception ex)
            {
                msg = "Double rejected: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Moves the stop named OrderNameSl to the position's average price, snapped to the tick
        /// grid.
        /// </summary>
        private bool BreakEven(out string msg)
        {
            msg = "";
            Account acc = PickAccount();
            Position pos = FindPosition(acc);
            if (pos == null || acc == null) { msg = "No open position on this chart"; return false; }

            Order sl = FindLiveOrder(acc, OrderNameSl);
            if (sl == null) { msg = "No PritaTia stop to move - open the trade from PritaTia first"; return false; }

            try
            {
                sl.StopPrice = PritaTiaMath.SnapPrice(spec, pos.AveragePrice);
                acc.Change(new [] { sl });
                msg = "Stop moved to entry " + Fmt(pos.AveragePrice);
                return true;
            }
            catch (Exception ex)
            {
                msg = "BE rejected: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Example: 5 open at 50% closes floor(2.5) = 2; 1 open at 50% closes 1; the result is kept
        /// between 1 and the position quantity.
        /// </summary>
        private bool ClosePercent(double pct, out string msg)
        {
            msg = "";
            Account acc = PickAccount();
            Position pos = FindPosition(acc);
            if (acc == null || pos == null) { msg = "No open position on this chart"; return false; }

            int qty = (int)Math.Floor(pos.Quantity * (pct / 100.0));
            if (qty < 1) qty = 1;
            if (qty > pos.Quantity) qty = pos.Quantity;

            bool isLong = (pos.MarketPosition == MarketPosition.Long);
            try
            {
                Order o = acc.CreateOrder(Instrument, isLong ? OrderAction.Sell : OrderAction.Buy,
                                          OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                                          qty, 0, 0, "", OrderNameEntry, DateTime.MaxValue, null);
                acc.Submit(new [] { o });
                msg = "Closed " + pct.ToString("0.#", CultureInfo.InvariantCulture) + "% (" + qty.ToString() + " of " + pos.Quantity.ToString() + ")";
                return true;
            }
            catch (Exception ex)
            {
                msg = "Partial close rejected: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Closes the whole position with a market order, then cancels the live stop and target
        /// legs found by name.
        /// </summary>
        private bool CloseAll(out string msg)
        {
            msg = "";
            Account acc = PickAccount();
            Position pos = FindPosition(acc);
            if (acc == null || pos == null) { msg = "Nothing to close on this chart"; return false; }

            int qty = pos.Quantity;
            bool isLong = (pos.MarketPosition == MarketPosition.Long);
            try
            {
                Order o = acc.CreateOrder(Instrument, isLong ? OrderAction.Sell : OrderAction.Buy,
                                          OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                                          qty, 0, 0, "", OrderNameEntry, DateTime.MaxValue, null);
                acc.Submit(new [] { o });

                // take the protective legs down with it
                Order sl = FindLiveOrder(acc, OrderNameSl);
                Order tp = FindLiveOrder(acc, OrderNameTp);
                List<Order> kill = new List<Order>();
                if (sl != null) kill.Add(sl);
                if (tp != null) kill.Add(tp);
                if (kill.Count > 0) acc.Cancel(kill);

                wantBracket = false;
                entryOrder  = null;
                msg = "Closing " + qty.ToString() + " " + Instrument.FullName;
                return true;
            }
            catch (Exception ex)
            {
                msg = "Close rejected: " + ex.Message;
                return false;
            }
        }

        #endregion

        #region Line dragging

        // A released calculator SL moves the live protective stop, unless that would
        // cross the market.
        private void PushStopToBroker(DragTarget released)
        {
            // Only a released calculator stop is pushed, and only when a position and a live stop
            // named OrderNameSl exist.
            if (released != DragTarget.CalcSl) return;

            Account acc = PickAccount();
            if (acc == null) return;
            Position pos = FindPosition(acc);
            if (pos == null) return; // no position yet, the line is only a levels hint

            Order sl = FindLiveOrder(acc, OrderNameSl);
            if (sl == null) return;

            try
            {
                double target = PritaTiaMath.SnapPrice(spec, slPrice);
                // A change of less than half a tick is not sent.
                if (Math.Abs(sl.StopPrice - target) < spec.TickSize * 0.5) return;

                bool isLong = (pos.MarketPosition == MarketPosition.Long);
                // The new stop must stay below the bid for a long and above the ask for a short;
                // otherwise it is only logged.
                if (isLong  && target >= LiveBid) { Print("PritaTia: stop not moved - a long stop must stay below " + Fmt(LiveBid)); return; }
                if (!isLong && target <= LiveAsk) { Print("PritaTia: stop not moved - a short stop must stay above " + Fmt(LiveAsk)); return; }

                sl.StopPrice = target;
                acc.Change(new [] { sl });
                Print("PritaTia: live stop moved to " + Fmt(target));
            }
            catch (Exception ex)
            {
                Print("PritaTia: stop move rejected - " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels every live order here named OrderNameEntry and drops any waiting bracket wish.
        /// </summary>
        private bool CancelPendings(out string msg)
        {
            msg = "";
            Account acc = PickAccount();
            if (acc == null) { msg = "No connected account"; return false; }

            List<Order> kill = new List<Order>();
            try
            {
                foreach (Order o in acc.Orders)
                    if (o != null && o.Instrument != null
                        && o.Instrument.FullName == Instrument.FullName
                        && IsLiveState(o.OrderState)
                        && string.Equals(o.Name, OrderNameEntry, StringComparison.Ordinal))
                        kill.Add(o);
            }
            catch { }

            if (kill.Count == 0) { msg = "No PritaTia working order on this chart"; return false; }

            try
            {
                acc.Cancel(kill);
                wantBracket = false;
                entryOrder = null;
                msg = "Cancelled " + kill.Count.ToString() + " PritaTia order(s)";
                return true;
            }
            catch (Exception ex)
            {
                msg = "Cancel rejected: " + ex.Message;
                return false;
            }
        }

        #endregion

        #region Bridge IO

        // publishes the chart state to the PritaTia Manager
        private void PublishBridge()
        {
            // Publishes nothing without a ready bridge; each field is one key=value line ending
            // with end=1.
            if (bridge == null || !bridge.Ready) return;

            Account acc = PickAccount();
            // Balance and equity start at the configured size and take the account's USD cash
            // value when it is positive.
            double bal = InpAccountSize;
            double eq  = InpAccountSize;
            int    openPos = 0;
            // the configured size is used only when the account cannot be read
            if (acc != null)
            {
                try
                {
                    double realBal = acc.Get(AccountItem.CashValue, Currency.UsDollar);
                    if (realBal > 0) { bal = realBal; eq = realBal; }
                    Position pos = FindPosition(acc);
                    if (pos != null) openPos = pos.Quantity;
                }
                catch { }
            }

            // Without a licence every calculator and pending level is published as 0.
            bool lv = (lic != null && lic.IsValid);
            bool dPend   = lv && pendMode;
            double dEntry = lv ? entryPrice : 0.0;
            double dSl    = lv ? slPrice    : 0.0;
            double dTp    = lv ? tpPrice    : 0.0;
            double dLots  = lv ? lots       : 0.0;
            double dRisk  = lv ? ActualMoneyRisk : 0.0;

            double dpEntry = dPend ? pendEntry : 0.0;
            double dpSl    = dPend ? pendSl    : 0.0;
            double dpTp    = dPend ? pendTp    : 0.0;
            double dpLots  = dPend ? pendLots  : 0.0;
            // Money at the pending stop for the pending size.
            double dpRisk  = dPend ? PritaTiaMath.LossPerLot(spec, Math.Abs(pendEntry - pendSl)) * pendLots : 0.0;

            StringBuilder sb = new StringBuilder();
            sb.Append("proto=").Append(1).Append('\n');
            sb.Append("session=").Append(bridge.SessionId).Append('\n');
            sb.Append("platform=").Append("NinjaTrader8").Append('\n');
            sb.Append("terminal=").Append(PritaTiaLicense.DeviceHash()).Append('\n');
            sb.Append("account=0\n");
            sb.Append("broker=NinjaTrader\n");
            sb.Append("server=NinjaTrader\n");
            sb.Append("symbol=").Append(Instrument.FullName).Append('\n');
            sb.Append("period=").Append(BarsPeriod != null ? (BarsPeriod.BarsPeriodType.ToString() + " " + BarsPeriod.Value.ToString()) : "chart").Append('\n');
            sb.Append("version=").Append("2.1.25-nt8").Append('\n');
            // The advertised command list; each name is handled by Execute.
            sb.Append("caps=risk,calc,refresh,open,double,be,slentry,partial,custom,half,closeall,pending,pendmode,pendopen,pendcancel\n");
            sb.Append("digits=").Append(spec.Digits).Append('\n');
            // tick size doubles as the "point"
            sb.Append("point=").Append(PritaTiaBridge.D(spec.TickSize, 8)).Append('\n');
            sb.Append("ticksize=").Append(PritaTiaBridge.D(spec.TickSize, 8)).Append('\n');
            sb.Append("tickvalue=").Append(PritaTiaBridge.D(spec.TickValue, 8)).Append('\n');
            sb.Append("volstep=").Append(PritaTiaBridge.D(spec.VolumeStep, 8)).Append('\n');
            sb.Append("volmin=").Append(PritaTiaBridge.D(spec.VolumeMin, 8)).Append('\n');
            sb.Append("volmax=").Append(PritaTiaBridge.D(spec.VolumeMax, 8)).Append('\n');
            sb.Append("pip=").Append(PritaTiaBridge.D(pipSize, 8)).Append('\n');
            sb.Append("commission=").Append(PritaTiaBridge.D(InpCommissionPerLot, 2)).Append('\n');
            sb.Append("bid=").Append(PritaTiaBridge.D(LiveBid, spec.Digits)).Append('\n');
            sb.Append("ask=").Append(PritaTiaBridge.D(LiveAsk, spec.Digits)).Append('\n');
            sb.Append("close=").Append(PritaTiaBridge.D(SafeClose, spec.Digits)).Append('\n');
            sb.Append("balance=").Append(PritaTiaBridge.D(bal, 2)).Append('\n');
            sb.Append("equity=").Append(PritaTiaBridge.D(eq,  2)).Append('\n');
            sb.Append("freemargin=").Append(PritaTiaBridge.D(eq, 2)).Append('\n');
            sb.Append("entry=").Append(PritaTiaBridge.D(dEntry, spec.Digits)).Append('\n');
            sb.Append("sl=").Append(PritaTiaBridge.D(dSl,     spec.Digits)).Append('\n');
            sb.Append("tp=").Append(PritaTiaBridge.D(dTp,     spec.Digits)).Append('\n');
            sb.Append("lots=").Append(PritaTiaBridge.D(dLots, 2)).Append('\n');
            sb.Append("size=").Append(SizeText(dLots)).Append('\n');
            sb.Append("sizelabel=").Append(SizeLabel).Append('\n'); // LOTS for FX/CFD, CONTRACTS for futures
            sb.Append("isfuture=").Append(isFuture ? "1" : "0").Append('\n');
            sb.Append("riskpct=").Append(PritaTiaBridge.D(InpRiskPercent, 2)).Append('\n');
            sb.Append("moneyrisk=").Append(PritaTiaBridge.D(dRisk, 2)).Append('\n');
            sb.Append("tradestoday=").Append(tradesOpened.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("maxtrades=0\n");
            sb.Append("dailylosspct=0\n");
            sb.Append("daypl=0\n");
            sb.Append("blocked=0\n");
            sb.Append("override=").Append(overrideOn ? "1" : "0").Append('\n');
            sb.Append("calc=").Append(calcLinesOn ? "1" : "0").Append('\n');
            sb.Append("pend=").Append(dPend ? "1" : "0").Append('\n');
            sb.Append("pe=").Append(PritaTiaBridge.D(dpEntry, spec.Digits)).Append('\n');
            sb.Append("psl=").Append(PritaTiaBridge.D(dpSl, spec.Digits)).Append('\n');
            sb.Append("ptp=").Append(PritaTiaBridge.D(dpTp, spec.Digits)).Append('\n');
            sb.Append("pendlots=").Append(PritaTiaBridge.D(dpLots, 2)).Append('\n');
            sb.Append("pendrisk=").Append(PritaTiaBridge.D(dpRisk, 2)).Append('\n');
            bool sideLong;
            bool hasLivePosition = TryLiveSide(out sideLong);
            // The side of an open position wins; otherwise the lines decide.
            sb.Append("dir=").Append((hasLivePosition ? sideLong : IsLongSetup) ? "long" : "short").Append('\n');
            sb.Append("posside=").Append(hasLivePosition ? (sideLong ? "long" : "short") : "flat").Append('\n');
            sb.Append("setupok=").Append(SetupStraddles ? "1" : "0").Append('\n');
            sb.Append("licensed=").Append((lic != null && lic.IsValid) ? "1" : "0").Append('\n');
            sb.Append("plan=").Append(lic != null ? lic.Plan : "").Append('\n');
            sb.Append("openpos=").Append(openPos.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("hb=").Append(PritaTiaBridge.NowUtc()).Append('\n');
            sb.Append("end=1\n");
            bridge.Publish(sb.ToString());
        }

        private void PollBridge()
        {
            // Each request is executed in order and answered by its Id; an exception becomes a
            // failed response with its message, and a failing response is ignored.
            List<PritaTiaRequest> reqs = bridge.Poll();
            if (reqs == null || reqs.Count == 0) return;

            foreach (PritaTiaRequest r in reqs)
            {
                if (r == null) continue;

                handledRequests++;
                string msg;
                string ticket = "";
                bool ok;
                try { ok = Execute(r, out msg, out ticket); }
                catch (Exception ex)
                {
                    ok = false;
                    msg = "Command '" + r.Cmd + "' failed: " + ex.Message;
                    Print("PritaTia: command '" + r.Cmd + "' threw: " + ex.ToString());
                }

                try { bridge.Respond(r.Id, ok, msg, ticket); }
                catch { }
            }
        }

        #endregion

        #region Drag support

        /// <summary>
        /// Same instrument means equal FullName; a failed read counts as different.
        /// </summary>
        private bool IsSameInstrument(BelvaRix other)
        {
            try
            {
                return other != null && other.Instrument != null && Instrument != null
                    && other.Instrument.FullName == Instrument.FullName;
            }
            catch { return false; }
        }

        // the first instance on an instrument becomes primary; later ones stay passive
        private void RegisterInstance()
        {
            // Clears nulls and any earlier entry of this instance, then becomes primary only if no
            // primary is registered on the same instrument.
            lock (LiveInstances)
            {
                LiveInstances.RemoveAll(p => p == null || p == this);
                isPrimary = true;
                foreach (BelvaRix p in LiveInstances)
                {
                    if (!IsSameInstrument(p)) continue;
                    if (p.isPrimary) { isPrimary = false; break; }
                }
                LiveInstances.Add(this);
            }
        }

        private void UnregisterInstance()
        {
            // After removing this instance, a departing primary hands over to the first
            // non-primary instance on the same instrument, unless a primary already exists there.
            lock (LiveInstances)
            {
                bool wasPrimary = isPrimary;
                LiveInstances.RemoveAll(p => p == null || p == this);
                if (!wasPrimary) return;

                // promote the next instance on the same instrument, unless one is already primary
                foreach (BelvaRix p in LiveInstances)
                {
                    if (!IsSameInstrument(p)) continue;
                    if (p.isPrimary) break;
                    p.isPrimary = true;
                    // The promoted instance's card is marked changed so it redraws at once.
                    p.cardDirty = true;
                    p.cardKey = "";
                    try { p.RefreshChart(); }
                    catch { }
                    // A passive instance stopped at DataLoaded before the bridge session, the
                    // mouse hook and the heartbeat, so the promoted one starts them now.
                    try
                    {
                        if (p.InpBridgeEnabled && p.bridge == null)
                        {
                            p.bridge = new PritaTiaBridge(PritaTiaBridge.DefaultRoot(), p.BuildSessionId());
                            p.bridge.Init();
                        }
                        p.HookMouse();
                        p.StartHeartbeat();
                    }
                    catch { }
                    return;
                }
            }
        }

        // Makes the pending set a valid shape: entry strictly between SL and TP. The
        // stop distance and side are kept; TP follows from RR.
        private void RepairPendingGeometry()
        {
            // Missing levels re-arm from the live price; a set that does not straddle gets a new
            // stop and target around the kept entry.
            if (spec == null) spec = BuildSpec();
            if (spec == null) return;

            if (pendEntry <= 0 || pendSl <= 0 || pendTp <= 0)
            {
                ArmPending(true);
                return;
            }
            if (!Straddles(pendEntry, pendSl, pendTp, spec.TickSize * 0.5))
            {
                // Example: entry 95, stop 96, target 100 (a buy): distance 1, so the stop moves to
                // 94 and the target follows from RR.
                bool isLong = pendTp > pendSl;
                double stopDistance = Math.Abs(pendEntry - pendSl);
                if (!(stopDistance > 0))
                    stopDistance = FitStopDistance(InpSLPips * pipSize);
                if (!(stopDistance > 0))
                    stopDistance = spec.TickSize * ChartAgreementMinTicks; // last resort
                pendSl = PritaTiaMath.SnapPrice(spec, isLong ? pendEntry - stopDistance : pendEntry + stopDistance);
                pendTp = PritaTiaMath.SnapPrice(spec, PritaTiaMath.TakeProfitFor(pendEntry, pendSl, InpRR));
                Print("PritaTia: pending geometry repaired -> entry " + Fmt(pendEntry) + " sl " + Fmt(pendSl) + " tp " + Fmt(pendTp));
            }

            pendLots = PritaTiaMath.LotsForRisk(spec, pendEntry, pendSl, riskMoney);
            cardDirty = true;
            cardKey = "";
        }

        /// <summary>
        /// Subscribes once to the chart's mouse events; requires a chart.
        /// </summary>
        private void HookMouse()
        {
            if (mouseHooked || ChartControl == null) return;
            ChartControl.MouseLeftButtonDown += OnChartMouseDown;
            ChartControl.MouseMove           += OnChartMouseMove;
            ChartControl.MouseLeftButtonUp   += OnChartMouseUp;
            ChartControl.MouseLeave          += OnChartMouseLeave;
            mouseHooked = true;
            Print("PritaTia: SL/TP drag enabled on the chart");
        }

        private void UnhookMouse()
        {
            if (!mouseHooked || ChartControl == null) return;
            ChartControl.MouseLeftButtonDown -= OnChartMouseDown;
            ChartControl.MouseMove           -= OnChartMouseMove;
            ChartControl.MouseLeftButtonUp   -= OnChartMouseUp;
            ChartControl.MouseLeave          -= OnChartMouseLeave;
            mouseHooked = false;
        }

        /// <summary>
        /// Restores the arrow cursor when leaving the chart, unless a drag is in progress.
        /// </summary>
        private void OnChartMouseLeave(object sender, MouseEventArgs e)
        {
            if (dragTarget == DragTarget.None && ChartControl != null)
                ChartControl.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Starts a drag on a left click within the grab zone of a visible line, when lines are
        /// shown and licensed.
        /// </summary>
        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
            if (!InpShowLines || lic == null || !lic.IsValid || ChartControl == null || lastScale == null) return;

            // grabbing a line is mouse down, moving it is hover, releasing it is mouse up
            System.Windows.Point p = e.GetPosition(ChartControl);
            DragTarget target = PickLine(lastScale, p.Y);
            if (target == DragTarget.None) return;

            dragTarget     = target;
            // Cursor price converted from WPF coordinates with the scale of the last render.
            dragGrabPrice  = lastScale.GetValueByYWpf(p.Y);
            dragStartPrice = LinePrice(target);
            if (double.IsNaN(dragGrabPrice) || double.IsNaN(dragStartPrice))
            {
                dragTarget = DragTarget.None;
                return;
            }

            ChartControl.Cursor = Cursors.SizeNS;
            // Capturing the mouse keeps move and release events coming while the cursor leaves the
            // chart.
            ChartControl.CaptureMouse();
            // Marking the click handled keeps the chart from acting on the same click.
            e.Handled = true;
            Print("PritaTia: grabbed " + target.ToString() + " at " + Fmt(dragStartPrice));
        }

        /// <summary>
        /// Time of the last level sync during a drag, used for the 40 ms throttle.
        /// </summary>
        private DateTime dragSyncAt = DateTime.MinValue;

        /// <summary>
        /// Without a drag it only sets the hover cursor; during a drag it moves the line and
        /// repaints.
        /// </summary>
        private void OnChartMouseMove(object sender, MouseEventArgs e)
        {
            if (ChartControl == null || lastScale == null) return;

            if (dragTarget == DragTarget.None)
            {
                // hover affordance only: advertise the draggable lines
                if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                {
                    System.Windows.Point hoverPoint = e.GetPosition(ChartControl);
                    DragTarget hoverTarget = PickLine(lastScale, hoverPoint.Y);
                    ChartControl.Cursor = (hoverTarget != DragTarget.None) ? Cursors.SizeNS : Cursors.Arrow;
                }
                return;
            }

            System.Windows.Point p = e.GetPosition(ChartControl);
            double mousePrice = lastScale.GetValueByYWpf(p.Y);
            if (double.IsNaN(mousePrice)) return;

            // Example: grabbed at 4010 on a line at 4000, cursor now at 4015: the line moves to
            // 4005, keeping its 10-point offset.
            double price = dragStartPrice + (mousePrice - dragGrabPrice);
            if (spec != null) price = PritaTiaMath.SnapPrice(spec, price);

            SetLinePrice(dragTarget, price);
            e.Handled = true;

            // level objects are synced at most every 40 ms while dragging
            DateTime now = DateTime.UtcNow;
            if ((now - dragSyncAt).TotalMilliseconds >= 40)
            {
                dragSyncAt = now;
                SyncLevelObjects();
            }
            // A repaint is requested on every move, even when the level sync is throttled.
            RefreshChart();
        }

        /// <summary>
        /// Ends the drag, pushes a moved calculator stop to the broker, then recomputes, syncs,
        /// re-renders and publishes.
        /// </summary>
        private void OnChartMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (dragTarget == DragTarget.None) return;
            DragTarget released = dragTarget;
            // Cleared before the calls below so the released line is drawn as not hot.
            dragTarget = DragTarget.None;

            try { ChartControl.ReleaseMouseCapture(); } catch { }
            if (ChartControl != null) ChartControl.Cursor = Cursors.Arrow;

            // The broker is asked first, using the line's dragged price; Recompute keeps that
            // price because the drag pinned it.
            PushStopToBroker(released);
            Recompute();
            SyncLevelObjects();
            Render();
            PublishBridge();
            e.Handled = true;
            Print("PritaTia: SL " + Fmt(slPrice) + "  TP " + Fmt(tpPrice));
        }

        /// <summary>
        /// Returns the nearest line within the tolerance: e.g. 0.25 price per pixel times 8 pixels
        /// gives 2.0.
        /// </summary>
        private DragTarget PickLine(ChartScale chartScale, double mouseY)
        {
            double pxPrice = PricePerPixel(chartScale, mouseY);
            if (pxPrice <= 0) return DragTarget.None;
            double tol = pxPrice * GrabPixels;

            double mousePrice = chartScale.GetValueByYWpf(mouseY);
            if (double.IsNaN(mousePrice) || double.IsInfinity(mousePrice)) return DragTarget.None;

            DragTarget best = DragTarget.None;
            double bestDist = double.MaxValue;

            // Pending lines take precedence; in calculator mode only SL and TP can be grabbed.
            if (pendMode)
            {
                Consider(mousePrice, DragTarget.PendEntry, pendEntry, tol, ref best, ref bestDist);
                Consider(mousePrice, DragTarget.PendSl,    pendSl,    tol, ref best, ref bestDist);
                Consider(mousePrice, DragTarget.PendTp,    pendTp,    tol, ref best, ref bestDist);
            }
            else if (calcLinesOn)
            {
                Consider(mousePrice, DragTarget.CalcSl, slPrice, tol, ref best, ref bestDist);
                Consider(mousePrice, DragTarget.CalcTp, tpPrice, tol, ref best, ref bestDist);
            }
            return best;
        }

        /// <summary>
        /// A candidate wins only when strictly closer, so on a tie the earlier one is kept.
        /// </summary>
        private static void Consider(double mousePrice, DragTarget t, double price, double tol,
                                     ref DragTarget best, ref double bestDist)
        {
            if (double.IsNaN(price) || double.IsInfinity(price)) return;
            double d = Math.Abs(mousePrice - price);
            if (d <= tol && d < bestDist) { bestDist = d; best = t; }
        }

        /// <summary>
        /// Price per pixel averaged over 10 px around the cursor: 2.5 between y-5 and y+5 gives
        /// 0.25.
        /// </summary>
        private double PricePerPixel(ChartScale chartScale, double y)
        {
            try
            {
                double a = chartScale.GetValueByYWpf(y - 5);
                double b = chartScale.GetValueByYWpf(y + 5);
                double d = Math.Abs(a - b) / 10.0;
                return d > 0 ? d : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// NaN for None, which makes OnChartMouseDown abort the grab.
        /// </summary>
        private double LinePrice(DragTarget t)
        {
            switch (t)
            {
                case DragTarget.CalcSl:    return slPrice;
                case DragTarget.CalcTp:    return tpPrice;
                case DragTarget.PendEntry: return pendEntry;
                case DragTarget.PendSl:    return pendSl;
                case DragTarget.PendTp:    return pendTp;
            }
            return double.NaN;
        }

        // a dragged calculator line is pinned
        private void SetLinePrice(DragTarget t, double price)
        {
            // Dragging a calculator line pins it; pending lines need no pin because Recompute
            // never moves them.
            switch (t)
            {
                case DragTarget.CalcSl:    slPrice    = price; slPinned = true; break;
                case DragTarget.CalcTp:    tpPrice    = price; tpPinned = true; break;
                case DragTarget.PendEntry: pendEntry  = price;                   break;
                case DragTarget.PendSl:    pendSl     = price;                   break;
                case DragTarget.PendTp:    pendTp     = price;                   break;
            }
            // The card is marked changed on every move so the next frame shows the new values.
            cardDirty = true;
            cardKey = "";
        }

        #endregion
    }
}
