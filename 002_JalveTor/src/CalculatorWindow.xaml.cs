/*
 * Drives a linked chart session from a small desktop panel. A 500 ms timer polls the bridge for
 * live sessions, keeps or picks one that fits the preferred platform and terminal hash, and paints
 * its snapshot. Keypad and risk buttons send one command at a time through SendAsync, which
 * re-checks the licence, freshness, platform and terminal before anything is sent. While a command
 * is in flight, `_busy` pauses polling, and polling resumes as soon as the command finishes. The
 * licence state comes from two places, the manager flag and the session's own flag, and it decides
 * whether keys, levels and lots show or are locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalveTor.Core;

namespace JalveTor
{
    /// <summary>
    /// The PritaTia calculator as a desktop window: a slim panel that drives the live MT4/MT5/cTrader chart
    /// that has PritaTia open, over <see cref="Bridge"/> (one command per call, state polled by the panel's timer).
    /// The trade actions themselves are carried out by the EA.
    /// </summary>
    public partial class CalculatorWindow : Window
    {
        public const string LicenceRequiredMsg = "License Required. Activate PritaTia to unlock.";
        private const string LockedLabel = "LOCKED";
        private const string LockedDash = "--";
        /// <summary>
        /// Window size at zoom 1.0. ApplyZoom multiplies these by the current step and caps the
        /// result to the work area.
        /// </summary>
        private const double BaseWidth = 430, BaseHeight = 492;
        /// <summary>
        /// `_zoom` indexes this array, so its starting value of 2 selects 1.0. The zoom buttons
        /// move one step at a time and stop at either end.
        /// </summary>
        private static readonly double[] ZoomSteps = { 0.75, 0.85, 1.0, 1.15, 1.3 };

        /// <summary>
        /// Ticks run on the UI thread, so Poll and Render can touch controls directly. The timer
        /// starts in Window_Loaded and stops in Window_Closed.
        /// </summary>
        private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// An empty `_preferPlatform` means any platform is accepted. `_preferHash` binds the
        /// window to one terminal only when it is 32 hex characters.
        /// </summary>
        private string _preferPlatform, _preferHash = "";
        private BridgeSession? _session;
        private List<BridgeSession> _live = new();
        /// <summary>
        /// Set while SendAsync awaits the bridge. It makes Poll return at once and makes further
        /// sends no-ops, so only one command is ever in flight.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// A status message stays on screen until this UTC time. Until then the periodic "Live
        /// from" text does not overwrite it.
        /// </summary>
        private DateTime _statusUntil = DateTime.MinValue;
        private string _stamp = "";                          // snapshot signature -> repaint only on change
        /// <summary>
        /// Manager-side licence flag, changed only through SetManagerLicensed. It is combined with
        /// the session's own Licensed flag.
        /// </summary>
        private bool _mgrLicensed = true;
        /// <summary>
        /// Mirrors the current keypad state so SetKeysEnabled can skip the walk over the buttons
        /// when nothing changes.
        /// </summary>
        private bool _keysOn = true;
        /// <summary>
        /// Stops ShowLicenceAlert from stacking a second message box while one is still open.
        /// </summary>
        private bool _alertOpen;
        private int _zoom = 2;
        /// <summary>
        /// Last status text and error flag actually written, so repeated SetStatus calls with the
        /// same values skip the UI update.
        /// </summary>
        private string _lastStatus = "";
        private bool _lastStatusError;

        public CalculatorWindow() : this(null, "", null) { }

        public CalculatorWindow(BridgeSession? session, string preferPlatform, string? preferHash = null)
        {
            InitializeComponent();
            _preferPlatform = preferPlatform ?? string.Empty;
            // The session's own hash takes priority over the passed hash, so a window opened on a
            // session is bound to that session's terminal.
            _preferHash = session?.TerminalHash ?? preferHash ?? string.Empty;
            _session = session;
            var v = typeof(MainWindow).Assembly.GetName().Version;
            VersionChip.Text = "v" + (v?.ToString(3) ?? "2.1.0");
            // Every tick runs Poll, which returns at once while a command is being sent.
            _poll.Tick += (_, _) => Poll();
            ApplyZoom();   // first layoutenv met de werkelijke schermomvang
            // Paints at once when a session is supplied. Otherwise the panel stays as laid out
            // until the first Poll.
            if (session != null) Render(session);
        }

        // ---------------------------------------------------------------- link / poll

        /// <summary>Re-point at a fresh session (offered again by the tray icon).</summary>
        public void Link(BridgeSession? session, string preferPlatform, string? preferHash = null)
        {
            _preferPlatform = preferPlatform ?? string.Empty;
            // A null preferHash keeps the current binding, while an empty string clears it because
            // it fails the 32-hex check.
            if (preferHash != null) _preferHash = preferHash;
            if (session == null) { _session = null; ShowOffline(WaitText()); return; }
            // A session from another platform is refused here and not rendered; Poll may later
            // pick a matching one.
            if (Mismatch(session)) { _session = null; ShowOffline(WaitText()); return; }
            _preferHash = session.TerminalHash;
            _session = session;
            Render(session);
        }

        /// <summary>
        /// With no preferred platform this is always false, so any platform matches.
        /// </summary>
        private bool Mismatch(BridgeSession s) =>
            _preferPlatform.Length > 0 && !s.Platform.Equals(_preferPlatform, StringComparison.OrdinalIgnoreCase);

        /// <summary>Exactly 32 hex characters — tolerates an empty or malformed hash from a shell.</summary>
        private static bool LooksLikeTerminalHash(string? h)
        {
            // Null or wrong length fails at once. Otherwise every character must be 0-9, a-f or
            // A-F.
            if (h == null || h.Length != 32) return false;
            foreach (var c in h) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>This window is bound to one terminal → only posts/sessions from that terminal.</summary>
        private bool BoundToTerminal => LooksLikeTerminalHash(_preferHash);

        /// <summary>
        /// A session with an empty hash is never treated as the wrong terminal, even when the
        /// window is bound.
        /// </summary>
        private bool WrongTerminal(BridgeSession s) =>
            BoundToTerminal && s.TerminalHash.Length > 0 &&
            !s.TerminalHash.Equals(_preferHash, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Shortens a hash to its first eight characters for status and wait texts; shorter hashes
        /// are shown whole.
        /// </summary>
        private string ShortHash(string hash) => hash.Length <= 8 ? hash : hash[..8];

        private string WaitText() =>
            $"Waiting for a live {(_preferPlatform.Length > 0 ? _preferPlatform : "MT4 / MT5 / cTrader")} chart" +
            $"{(BoundToTerminal ? $" (terminal {ShortHash(_preferHash)})" : "")} " +
            "- attach PritaTia to a chart in that terminal to link this window. " +
            "(No commands are sent to any other terminal or platform.)";

        /// <summary>
        /// Chooses a session to link to when the sticky one is gone. It filters by platform first,
        /// then applies the terminal binding.
        /// </summary>
        private BridgeSession? PickForBinding()
        {
            var q = _live.AsEnumerable();
            if (_preferPlatform.Length > 0)
                q = q.Where(s => s.Platform.Equals(_preferPlatform, StringComparison.OrdinalIgnoreCase));
            if (BoundToTerminal)
            {
                // The exact bound terminal wins when it is live.
                var byHash = q.FirstOrDefault(s => s.TerminalHash.Equals(_preferHash, StringComparison.OrdinalIgnoreCase));
                if (byHash != null) return byHash;
                // If the bound terminal is absent but exactly one distinct non-empty hash is live,
                // the window rebinds to it. For example, the only candidates all carry hash X, so
                // `_preferHash` becomes X and the first of them is returned. With two or more
                // distinct hashes it returns null, and Poll shows the wait text.
                var hashes = q.Select(x => x.TerminalHash).Where(h => h.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (hashes.Count == 1)
                {
                    _preferHash = hashes[0];
                    return q.First(x => x.TerminalHash.Equals(hashes[0], StringComparison.OrdinalIgnoreCase));
                }
                return null;
            }
            // Unbound windows take the first live session that matches the platform, or any live
            // session if no platform is set.
            return q.FirstOrDefault();
        }

        /// <summary>
        /// ApplyZoom runs again here because the constructor's call can come before the window is
        /// shown, which falls back to the XAML size.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) { ApplyZoom(); Poll(); _poll.Start(); }
        private void Window_Closed(object sender, EventArgs e) => _poll.Stop();
        private void Window_StateChanged(object? sender, EventArgs e)
        {
            // Restoring from minimized or maximized re-applies the zoomed size and re-centres the
            // window if it is off screen.
            if (WindowState == WindowState.Normal) ApplyZoom();
        }

        // ---------------------------------------------------------------- chrome: drag / zoom / close

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { /* fires when over a button - ignore */ }
        }

        /// <summary>
        /// Each button moves one index through ZoomSteps, and ApplyZoom then disables whichever
        /// button sits at the end.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) { if (_zoom < ZoomSteps.Length - 1) { _zoom++; ApplyZoom(); } }
        private void ZoomOut_Click(object sender, RoutedEventArgs e) { if (_zoom > 0) { _zoom--; ApplyZoom(); } }

        private void ApplyZoom()
        {
            var scale = ZoomSteps[_zoom];
            // Scaling is done by resizing the window, not by a layout transform, so any transform
            // on the card is cleared.
            if (RootCard != null) RootCard.LayoutTransform = null;

            // Schaal het venster zelf mee, begrensd door het werkgebied (de taakbalk blijft vrij).
            try
            {
                var workArea = SystemParameters.WorkArea;
                // Size is capped to the work area less 60 px but never below MinWidth/MinHeight.
                // For example, at step 1.3 the height 492×1.3 = 639.6 becomes 540 on a 600 px high
                // work area, provided MinHeight ≤ 540.
                double w = Math.Min(BaseWidth * scale, Math.Max(MinWidth, workArea.Width - 60));
                double h = Math.Min(BaseHeight * scale, Math.Max(MinHeight, workArea.Height - 60));
                Width = w;
                Height = h;
                // Buiten beeld geraakt? Dan opnieuw centreren in het werkgebied.
                if (Left < workArea.Left || Left > workArea.Right - 120 || Top < workArea.Top || Top > workArea.Bottom - 120)
                {
                    Left = workArea.Left + Math.Max(0, (workArea.Width - w) / 2);
                    Top = workArea.Top + Math.Max(0, (workArea.Height - h) / 2);
                }
            }
            catch { /* nog niet getoond - dan geldt de standaardgrootte uit XAML */ }

            if (ZoomInBtn != null) ZoomInBtn.IsEnabled = _zoom < ZoomSteps.Length - 1;
            if (ZoomOutBtn != null) ZoomOutBtn.IsEnabled = _zoom > 0;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Poll()
        {
            // Also keeps `_session` from being swapped while SendAsync holds its own copy.
            if (_busy) return;                                       // a click is mid-flight; don't fight it

            List<BridgeSession> live;
            // A failing bridge read is treated as no live sessions, so the panel goes offline
            // instead of throwing on the timer.
            try { live = Bridge.LiveSessions(); } catch { live = new List<BridgeSession>(); }
            _live = live;

            // An empty session list drops the link, which Cycle and SendAsync then see as null.
            if (live.Count == 0) { _session = null; ShowOffline("No live chart. Open PritaTia on an MT4 / MT5 / cTrader chart."); return; }

            // Sticky: same session while it still matches the platform and terminal.
            if (_session != null)
            {
                // Sticky match by SessionId. The fresh object replaces the old one so later sends
                // use current data.
                var byKey = live.FirstOrDefault(s => s.SessionId == _session.SessionId);
                if (byKey != null && !Mismatch(byKey) && !WrongTerminal(byKey))
                {
                    _session = byKey;
                    Render(byKey);
                    return;
                }
            }

            // Falls back to PickForBinding when the old session is gone or no longer fits the
            // platform or terminal.
            var pick = PickForBinding();
            if (pick == null)
            {
                _session = null;
                ShowOffline(WaitText());
                return;
            }

            // Adopting the pick's hash binds the window to that terminal for later polls, even if
            // it started unbound. An empty hash still leaves the window unbound.
            _preferHash = pick.TerminalHash;
            _session = pick;
            Render(pick);
        }

        // ---------------------------------------------------------------- render

        private void ShowOffline(string why)
        {
            // Clearing the stamp makes the next Render repaint fully, even if the snapshot equals
            // the one shown before going offline.
            _stamp = "";
            LinkDot.Fill = Res("Warning");
            LinkText.Text = "No chart linked";
            SessionSub.Text = why;
            SessionSub.ToolTip = why;
            SideText.Text = "-"; SideText.Foreground = Res("Muted");
            SideBadge.Background = Brs("#14FFFFFF"); SideBadge.BorderBrush = Brs("#2EFFFFFF");
            EntryText.Text = "-"; SlText.Text = "-"; TpText.Text = "-";
            LotsText.Text = "—";
            RiskMoneyText.Text = "-"; RiskPctText.Text = "-"; RrText.Text = "-"; PipsText.Text = "-";
            MarketText.Text = "bid -  ask -"; BalanceText.Text = "bal -"; TradesText.Text = "-/- trades"; DayPlText.Text = "P/L -";
            ResetPending();
            SetChip(ChipCalc, ChipCalcText, "LINES OFF", Res("Muted"));
            SetChip(ChipPos, ChipPosText, "NO POSITION", Res("Muted"));
            SetChip(ChipLimit, ChipLimitText, "LIMITS -", Res("Muted"));
            SetChip(ChipPlan, ChipPlanText, "LICENCE -", Res("Muted"));
            // Offline, the keys follow only the manager flag, because there is no session licence
            // to combine with it.
            SetKeysEnabled(_mgrLicensed);
            if (_mgrLicensed) SetStatus(why);
            else              SetStatus(LicenceRequiredMsg, error: true);
        }

        private void Render(BridgeSession s)
        {
            // Both flags must be true for keys, levels, lots, risk and the pending card to show.
            // Otherwise they show LOCKED or "--".
            bool manageKeyData = _mgrLicensed && s.Licensed;     // Keys locked → no setup or lots on screen
            // Runs before the stamp check, so a change in licence state always enables or locks
            // the keys.
            SetKeysEnabled(manageKeyData);

            // Volledige snapshot-handtekening: parameters, prijzen, P/L, chips en licentie.
            var stamp = string.Join("|", s.SessionId, s.Badge, s.Broker, s.Account, s.Period,
                s.EaVersion, s.Digits, s.Pip, s.VolumeStep,
                s.Bid, s.Ask, s.Balance, s.Equity, s.FreeMargin, s.Entry, s.Sl, s.Tp, s.Lots,
                s.RiskPercent, s.MoneyRisk, s.TradesToday, s.MaxTrades, s.DayPl, s.DailyLossPct,
                s.CalcActive, s.OpenPositions, s.OverrideOn, s.DailyBlocked,
                s.Licensed, s.Plan, s.PendMode, s.PendEntry, s.PendSl, s.PendTp, s.PendLots);
            // The stamp leaves out Age, so an unchanged snapshot still refreshes the "updated Ns
            // ago" status here without repainting anything else.
            if (stamp == _stamp)
            {
                if (!manageKeyData) SetStatus(LicenceRequiredMsg, error: true);
                else if (s.Age >= 0 && DateTime.UtcNow >= _statusUntil)
                    SetStatus($"Live from {s.Badge}  ·  updated {s.Age}s ago");
                return;
            }

            _stamp = stamp;
            LinkDot.Fill = Res("Accent");
            LinkText.Text = s.Badge;
            // Strips the PERIOD prefix, so "PERIOD_H1" becomes "H1". An empty result hides the
            // timeframe from the subtitle.
            var tf = s.Period.Replace("PERIOD_", "").Replace("PERIOD", "");
            SessionSub.Text = $"{(s.Broker.Length > 0 ? s.Broker : $"account {s.Account}")}  ·  #{s.Account}" +
                              (tf.Length > 0 ? $"  ·  {tf}" : "");
            SessionSub.ToolTip = $"Broker: {(s.Broker.Length > 0 ? s.Broker : "-")}\n" +
                                 $"Account: {s.Account}\n" +
                                 $"Timeframe: {(tf.Length > 0 ? tf : "-")}\n" +
                                 $"EA version: {s.EaVersion}\n" +
                                 $"Platform: {s.Platform}";

            // Non-positive digits fall back to two decimals for all prices.
            int digits = s.Digits > 0 ? s.Digits : 2;
            // Direction is only inferred with both stops set and keys licensed. TP above SL means
            // BUY, anything else SELL.
            bool setups = manageKeyData && s.Sl > 0 && s.Tp > 0;
            bool isBuy = setups && s.Tp > s.Sl;
            if (setups)
            {
                SideText.Text = isBuy ? "BUY" : "SELL";
                SideText.Foreground = isBuy ? Res("Accent") : Res("Danger");
                SideBadge.Background = Brs(isBuy ? "#1F31E981" : "#1FFF4D5E");
                SideBadge.BorderBrush = Brs(isBuy ? "#6631E981" : "#66FF4D5E");
            }
            else
            {
                SideText.Text = "-"; SideText.Foreground = Res("Muted");
                SideBadge.Background = Brs("#14FFFFFF"); SideBadge.BorderBrush = Brs("#2EFFFFFF");
            }

            if (manageKeyData)
            {
                EntryText.Text = s.Entry > 0 ? Fmt(s.Entry, digits) : "-";
                SlText.Text = s.Sl > 0 ? Fmt(s.Sl, digits) : "-";
                TpText.Text = s.Tp > 0 ? Fmt(s.Tp, digits) : "-";
            }
            else
            {
                EntryText.Text = LockedDash;
                SlText.Text = LockedDash;
                TpText.Text = LockedDash;
            }

            // Decimal places for lots come from the volume step, for example 0.01 → 2 and 1 → 0.
            int volumeDigits = VolumeDigits(s.VolumeStep);
            // Zero lots shows at least two zero decimals, so step 1 gives "0.00" and step 0.001
            // gives "0.000".
            LotsText.Text = !manageKeyData ? LockedDash : s.Lots > 0 ? s.Lots.ToString($"F{volumeDigits}", CultureInfo.InvariantCulture) : "0." + new string('0', Math.Max(volumeDigits, 2));
            RiskMoneyText.Text = !manageKeyData ? LockedLabel : s.MoneyRisk > 0 ? $"${Num(s.MoneyRisk)}" : "-";
            RiskPctText.Text = !manageKeyData ? LockedLabel : s.RiskPercent > 0 ? $"{s.RiskPercent.ToString("0.##", CultureInfo.InvariantCulture)}% of balance" : "-";
            // Stop and reward distances are absolute, so both buy and sell work. For example,
            // entry 1.1000, SL 1.0950 and TP 1.1100 give dr 0.0050 and rw 0.0100, shown as "1 :
            // 2.00".
            double dr = manageKeyData && s.Entry > 0 && s.Sl > 0 ? Math.Abs(s.Entry - s.Sl) : 0;
            double rw = manageKeyData && s.Entry > 0 && s.Tp > 0 ? Math.Abs(s.Tp - s.Entry) : 0;
            RrText.Text = !manageKeyData ? LockedLabel : dr > 0 && rw > 0 ? $"1 : {(rw / dr).ToString("0.00", CultureInfo.InvariantCulture)}" : "-";
            // Pips divide the stop distance by Pip, or by 1 when Pip is non-positive. With Pip
            // 0.0001 the example above shows "50 pips".
            PipsText.Text = !manageKeyData ? LockedDash : dr > 0 ? $"{(dr / (s.Pip > 0 ? s.Pip : 1)).ToString("0.#", CultureInfo.InvariantCulture)} pips" : "-";

            MarketText.Text = $"bid {Fmt(s.Bid, digits)}  ask {Fmt(s.Ask, digits)}";
            // Equity is added only when it differs from balance by more than 0.005, for example
            // "bal $1,000.00  eq $985.20".
            BalanceText.Text = $"bal ${Num(s.Balance)}" + (Math.Abs(s.Equity - s.Balance) > 0.005 ? $"  eq ${Num(s.Equity)}" : "");
            TradesText.Text = $"{s.TradesToday}/{s.MaxTrades} trades";
            // Zero P/L prints "+$0.00" but stays muted in colour, since only strictly positive or
            // negative values get a colour.
            DayPlText.Text = $"P/L {(s.DayPl >= 0 ? "+" : "-")}${Num(Math.Abs(s.DayPl))}";
            DayPlText.Foreground = s.DayPl > 0 ? Res("Accent") : s.DayPl < 0 ? Res("Danger") : Res("Muted");

            // ---- status chips
            if (!manageKeyData) SetChip(ChipCalc, ChipCalcText, LockedLabel, Res("Danger"));
            else if (s.CalcActive) SetChip(ChipCalc, ChipCalcText, "LINES ON CHART", Res("Accent"));
            else SetChip(ChipCalc, ChipCalcText, "LINES OFF", Res("Muted"));

            // The position count and the limits chip are shown even when locked, because they do
            // not depend on licensing.
            if (s.OpenPositions > 0) SetChip(ChipPos, ChipPosText, $"{s.OpenPositions} {(s.OpenPositions == 1 ? "POSITION" : "POSITIONS")}", Res("Accent"));
            else SetChip(ChipPos, ChipPosText, "NO POSITION", Res("Muted"));

            // Override takes precedence over the blocked state. Both show the daily loss
            // percentage unless override is on.
            if (s.OverrideOn) SetChip(ChipLimit, ChipLimitText, "OVERRIDE ON", Res("Warning"));
            else if (s.DailyBlocked) SetChip(ChipLimit, ChipLimitText, $"LIMITS BLOCKED · {s.DailyLossPct.ToString("0.##", CultureInfo.InvariantCulture)}% max", Res("Danger"));
            else SetChip(ChipLimit, ChipLimitText, $"LIMITS OK · {s.DailyLossPct.ToString("0.##", CultureInfo.InvariantCulture)}% max", Res("Muted"));

            if (manageKeyData) SetChip(ChipPlan, ChipPlanText, s.Plan.Length > 0 ? s.Plan.ToUpperInvariant() : "LICENSED", Res("Accent"));
            else               SetChip(ChipPlan, ChipPlanText, "NO LICENCE", Res("Danger"));

            // The pending card gets the same digits and lot precision as the main setup.
            RenderPending(s, digits, volumeDigits, manageKeyData);

            // A licence error is written on every changed snapshot, so it keeps its 8 s hold and
            // is never replaced by the live status.
            if (!manageKeyData) SetStatus(LicenceRequiredMsg, error: true);
            else if (s.Age >= 0 && DateTime.UtcNow >= _statusUntil)
                SetStatus($"Live from {s.Badge}  ·  updated {s.Age}s ago");
        }

        private void RenderPending(BridgeSession s, int digits, int volumeDigits, bool licOk)
        {
            // Locked: the card is dimmed and its fields masked whether or not pending mode is on.
            if (!licOk)
            {
                PendingCard.Opacity = 0.5;
                PendStateText.Text = LockedLabel; PendStateText.Foreground = Res("Danger");
                PendEntryText.Text = LockedDash; PendSlText.Text = LockedDash; PendTpText.Text = LockedDash; PendLotsText.Text = LockedDash;
                return;
            }
            // Pending mode off uses the same dimmed "OFF" look as the offline panel.
            if (!s.PendMode) { ResetPending(); return; }
            PendingCard.Opacity = 1.0;
            // Side is shown only when all three pending levels are set. Otherwise the state reads
            // plain "ACTIVE" in warning colour.
            bool hasLevels = s.PendEntry > 0 && s.PendSl > 0 && s.PendTp > 0;
            bool buy = hasLevels && s.PendTp > s.PendSl;
            PendStateText.Text = hasLevels ? (buy ? "BUY · ACTIVE" : "SELL · ACTIVE") : "ACTIVE";
            PendStateText.Foreground = hasLevels ? (buy ? Res("Accent") : Res("Danger")) : Res("Warning");
            PendEntryText.Text = s.PendEntry > 0 ? Fmt(s.PendEntry, digits) : "-";
            PendSlText.Text = s.PendSl > 0 ? Fmt(s.PendSl, digits) : "-";
            PendTpText.Text = s.PendTp > 0 ? Fmt(s.PendTp, digits) : "-";
            PendLotsText.Text = s.PendLots > 0 ? s.PendLots.ToString($"F{volumeDigits}", CultureInfo.InvariantCulture) : "-";
        }

        private void ResetPending()
        {
            PendingCard.Opacity = 0.5;
            PendStateText.Text = "OFF"; PendStateText.Foreground = Res("Muted");
            PendEntryText.Text = "-"; PendSlText.Text = "-"; PendTpText.Text = "-"; PendLotsText.Text = "-";
        }

        /// <summary>
        /// The chip border takes the same brush as its text, so one call recolours the whole chip.
        /// </summary>
        private void SetChip(Border chip, TextBlock text, string value, Brush fg)
        {
            text.Text = value;
            text.Foreground = fg;
            chip.BorderBrush = fg;
        }

        // ---------------------------------------------------------------- cycle live sessions

        private void PrevSession_Click(object sender, RoutedEventArgs e) => Cycle(-1);
        private void NextSession_Click(object sender, RoutedEventArgs e) => Cycle(1);

        private void Cycle(int delta)
        {
            // Candidates for switching use the same platform and terminal filters as binding. A
            // bound window only cycles within its terminal.
            var list = _preferPlatform.Length > 0
                ? _live.Where(s => s.Platform.Equals(_preferPlatform, StringComparison.OrdinalIgnoreCase)).ToList()
                : _live;
            if (BoundToTerminal)
                list = list.Where(s => s.TerminalHash.Equals(_preferHash, StringComparison.OrdinalIgnoreCase)).ToList();
            // Nothing matches, so an error status is shown and the current link is left as it is.
            if (list.Count == 0) { SetStatus($"No live {(_preferPlatform.Length > 0 ? _preferPlatform + " " : "")}chart to switch to.", true); return; }
            // The current session's index in the filtered list. Adding delta plus Count before the
            // modulo wraps both ways: with 3 entries, index 0 and delta −1 give (0−1+3)%3 = 2, and
            // index 2 and +1 give 0.
            var i = _session == null ? -1 : list.FindIndex(s => s.SessionId == _session.SessionId);
            // Zonder huidige sessie (-1) begin je altijd bij de EERST gevonden.
            i = i < 0 ? 0 : (i + delta + list.Count) % list.Count;
            // The pick stays until the next Poll, which keeps it while it still matches by
            // SessionId.
            _session = list[i];
            Render(list[i]);
        }

        // ---------------------------------------------------------------- license lock (Calculator Keys)

        /// <summary>True only when the Manager license is active and the linked chart (if any) is licensed.</summary>
        private bool LicOk => _mgrLicensed && (_session == null || _session.Licensed);

        /// <summary>
        /// Called from outside the window. Nothing happens when the flag is unchanged.
        /// </summary>
        public void SetManagerLicensed(bool licensed)
        {
            if (_mgrLicensed == licensed) return;
            _mgrLicensed = licensed;
            // Without this, an unchanged snapshot would take Render's early return and skip the
            // lock labels.
            _stamp = "";                                       // force repaint of lock state
            if (_session != null) Render(_session);
            else ApplyLockState();
        }

        private void ApplyLockState()
        {
            bool ok = LicOk;
            SetKeysEnabled(ok);
            if (!ok) SetStatus(LicenceRequiredMsg, error: true);
        }

        /// <summary>
        /// Only keypad buttons with a non-empty string Tag are toggled, so buttons without a
        /// command tag keep their state. The overlay covers the keypad while keys are off.
        /// </summary>
        private void SetKeysEnabled(bool on)
        {
            if (_keysOn == on) return;
            _keysOn = on;
            if (KeypadGrid != null)
                foreach (var ch in KeypadGrid.Children)
                    if (ch is Button b && b.Tag is string t && t.Length > 0)
                        b.IsEnabled = on;
            if (KeyLockOverlay != null) KeyLockOverlay.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The status is set on every call, but the modal box opens only if none is already
        /// showing.
        /// </summary>
        private void ShowLicenceAlert()
        {
            SetStatus(LicenceRequiredMsg, error: true);
            if (_alertOpen) return;
            _alertOpen = true;
            try { MessageBox.Show(this, LicenceRequiredMsg, "PritaTia", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { _alertOpen = false; }
        }

        /// <summary>
        /// Marking the click handled keeps it from reaching the controls beneath the overlay.
        /// </summary>
        private void KeyLockOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { e.Handled = true; ShowLicenceAlert(); }

        // ---------------------------------------------------------------- send commands

        private async void Key_Click(object sender, RoutedEventArgs e)
        {
            // Licence is checked before anything else, so clicks on a locked panel only raise the
            // alert.
            if (!LicOk) { ShowLicenceAlert(); return; }
            if (sender is not Button b) return;
            // The button's Tag is the command name. A missing Tag becomes "", which SendAsync
            // ignores.
            await SendAsync(b.Tag as string ?? "");
        }

        private async void Risk_Click(object sender, RoutedEventArgs e)
        {
            if (!LicOk) { ShowLicenceAlert(); return; }
            if (sender is not Button b) return;
            // The Tag holds the risk value, sent as the "risk" argument of a "risk" command. Empty
            // tags send nothing.
            var v = b.Tag as string ?? "";
            if (v.Length == 0) return;
            await SendAsync("risk", new[] { new KeyValuePair<string, string>("risk", v) });
        }

        private async Task SendAsync(string cmd, IEnumerable<KeyValuePair<string, string>>? args = null)
        {
            // Also guards against double clicks: a second click while busy is dropped silently.
            if (_busy || cmd.Length == 0) return;
            if (!LicOk) { ShowLicenceAlert(); return; }
            // A local copy keeps the target fixed even if `_session` changes during the await.
            var session = _session;
            // Stale sessions (Fresh false) are refused like a missing link.
            if (session == null || !session.Fresh) { SetStatus("No live chart. Open PritaTia on a chart first.", true); return; }
            // Platform and terminal are re-checked at send time, because Cycle or Link may have
            // linked a session the binding rejects.
            if (Mismatch(session))
            { SetStatus($"Blocked: this window is bound to {_preferPlatform} but the linked chart is {session.Platform}. Nothing was sent.", true); return; }
            if (WrongTerminal(session))
            { SetStatus($"Blocked: this window is bound to terminal {ShortHash(_preferHash)} but the linked chart is terminal {ShortHash(session.TerminalHash)}. Nothing was sent.", true); return; }

            // From here the finally block always clears `_busy` and polls at once, so the panel
            // shows the EA's new state without waiting for the next tick.
            _busy = true;
            SetStatus($"Sending {Pretty(cmd)} to {session.Badge}...");
            try
            {
                // The bridge client blocks for up to ~4s waiting for the EA - keep that off the UI thread.
                var result = await Task.Run(() => Bridge.Send(session, cmd, args, 4000));
                // A null result means no reply, so there is no ok or msg to read.
                if (result == null) { SetStatus($"No answer from {session.Badge}. Is the chart still open and the licence valid?", true); return; }

                // Success only when the reply's "ok" field is exactly "1". The message and ticket
                // are optional and appended when present.
                bool ok = Bridge.Get(result, "ok", "") == "1";
                string msg = Bridge.Get(result, "msg", "");
                string ticket = Bridge.Get(result, "ticket", "");
                if (ok) SetStatus((msg.Length > 0 ? msg : "Done") + (ticket.Length > 0 ? $"  (ticket {ticket})" : ""));
                else    SetStatus($"Rejected: {(msg.Length > 0 ? msg : "unknown reason")}", error: true);
            }
            catch (Exception ex) { SetStatus($"Bridge error: {ex.Message}", error: true); }
            finally { _busy = false; Poll(); }
        }

        /// <summary>
        /// Maps command codes to the labels used in the "Sending …" status. Unknown codes are shown
        /// as they are.
        /// </summary>
        private static string Pretty(string cmd) => cmd switch
        {
            "be" => "AUTO BE",
            "calc" => "OPEN CALC",
            "double" => "DOUBLE ORDER",
            "refresh" => "REFRESH",
            "partial" => "PARTIAL TP",
            "slentry" => "SL @ ENTRY",
            "closeall" => "CLOSE ALL",
            "open" => "OPEN TRADE",
            "half" => "CLOSE 50%",
            "custom" => "CLOSE CUSTOM",
            "override" => "OVERRIDE",
            "pending" => "PENDING LINES",
            "pendmode" => "PENDING LINES",
            "pendopen" => "OPEN PENDING",
            "risk" => "RISK",
            _ => cmd,
        };

        /// <summary>
        /// Every call pushes the hold time forward, 8 s for errors and 4 s otherwise, even when the
        /// text is unchanged and the UI write is skipped.
        /// </summary>
        private void SetStatus(string text, bool error = false)
        {
            _statusUntil = DateTime.UtcNow.AddSeconds(error ? 8 : 4);
            if (text == _lastStatus && error == _lastStatusError) return;
            _lastStatus = text;
            _lastStatusError = error;
            StatusText.Text = text;
            StatusText.Foreground = error ? Res("Danger") : Res("Muted");
        }

        // ---------------------------------------------------------------- helpers

        private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

        /// <summary>
        /// Freezable-brush per hex-kleur, gecached. Render() roept Brs() bij elke veranderde snapshot aan - zonder
        /// cache werden daarbij steeds nieuwe SolidColorBrush's aangemaakt die meteen weer weg waren.
        /// Bevroren = veilig om te delen tussen de borders.
        /// </summary>
        private static readonly Dictionary<string, Brush> _brushCache = new();
        /// <summary>
        /// Lookups and stores are locked separately while conversion runs outside the lock. An
        /// invalid hex string caches Gray, so it is converted only once.
        /// </summary>
        private static Brush Brs(string hex)
        {
            lock (_brushCache)
                if (_brushCache.TryGetValue(hex, out var cached)) return cached;
            Brush b;
            try
            {
                var sb = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
                // Frozen brushes cannot change, so one instance can be shared by every border
                // using that colour.
                sb.Freeze();
                b = sb;
            }
            catch { b = Brushes.Gray; }
            lock (_brushCache) _brushCache[hex] = b;
            return b;
        }

        /// <summary>
        /// Negative digits are clamped to 0. Invariant culture keeps a dot separator on every
        /// system locale.
        /// </summary>
        private static string Fmt(double v, int digits) => v.ToString($"F{Math.Max(digits, 0)}", CultureInfo.InvariantCulture);
        /// <summary>
        /// Thousands separators start at 1000, for example 1234.5 → "1,234.50" and 999.5 →
        /// "999.50".
        /// </summary>
        private static string Num(double v) => v.ToString(v >= 1000 ? "#,0.00" : "0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the fewest decimals, 0 to 8, that round to the step within 1e-9. For 0.01, d=0
        /// and d=1 leave a 0.01 gap and d=2 matches, so it returns 2. Non-positive or unmatched
        /// steps give 2.
        /// </summary>
        private static int VolumeDigits(double step)
        {
            if (step <= 0) return 2;
            for (int d = 0; d <= 8; d++) if (Math.Abs(Math.Round(step, d) - step) < 1e-9) return d;
            return 2;
        }
    }
}
