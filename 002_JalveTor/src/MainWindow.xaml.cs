using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using JalveTor.Core;

namespace JalveTor
{
    /// <summary>
    /// PritaTia Manager: activate / deactivate this PC + show licence status + refresh the token.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly AppConfig _cfg = AppConfig.Load();
        private readonly ApiClient _api;
        private readonly DispatcherTimer _heartbeat = new DispatcherTimer();

        // Frozen brushes reused by the platform list - created once instead of per render.
        private static readonly SolidColorBrush DotOk = FrozenBrush(0x31, 0xE9, 0x81);
        private static readonly SolidColorBrush DotWarn = FrozenBrush(0xFF, 0xC9, 0x4D);

        private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>Platforms list row: display name + full paths + slot label (#1/#2 for duplicate platforms).</summary>
        private sealed class PlatformRow : INotifyPropertyChanged
        {
            private bool _calcOpen;

            public event PropertyChangedEventHandler PropertyChanged;

            public string SlotLabel { get; set; } = "";

            public PlatformRow(string platform, string hash, string folder,
                string statusLabel, string statusTip, Brush statusBrush)
            {
                Platform = platform;
                Hash = hash;
                Folder = folder;
                StatusLabel = statusLabel;
                StatusTip = statusTip;
                StatusBrush = statusBrush;
                Name = NameFor(platform);
                // "not detected" is the placeholder hash used for missing platforms, so it is not
                // shown as an ID.
                bool hasHash = hash.Length > 0 && !hash.Equals("not detected", StringComparison.OrdinalIgnoreCase);
                // A 32-character MT4/MT5 hash is moved out of Detail into FullTip only. Every
                // other hash stays inline, in front of the folder.
                Detail = MetaTrader && hash.Length == 32 ? folder : (hasHash ? hash + "  ·  " + folder : folder);
                FullTip = MetaTrader && hash.Length == 32
                    ? "Terminal ID: " + hash + "\nData folder: " + folder
                    : Detail;
            }

            public string Platform { get; }
            public string Hash { get; }
            public string Badge => Platform.Equals("NinjaTrader8", StringComparison.OrdinalIgnoreCase) ? "NT8" : Platform;
            public string Name { get; }
            /// <summary>Terminal ID + folder - the same string can appear under several slots (#1, #2...).</summary>
            public string Detail { get; }
            /// <summary>Full terminal ID + full data path - survives WPF's end-ellipsis truncation on tooltips.</summary>
            public string FullTip { get; }

            private bool MetaTrader => Platform.Equals("MT4", StringComparison.OrdinalIgnoreCase)
                || Platform.Equals("MT5", StringComparison.OrdinalIgnoreCase);

            private static string NameFor(string platform) => platform.ToUpperInvariant() switch
            {
                "MT4" => "MetaTrader 4",
                "MT5" => "MetaTrader 5",
                "CTRADER" => "cTrader Desktop",
                "NINJATRADER8" => "NinjaTrader 8",
                _ => platform
            };
            public string Folder { get; }
            /// <summary>EA STATUS - "EA installed" / "EA not installed" (from the Manager deployment pass).</summary>
            public string StatusLabel { get; }
            public string StatusTip { get; }
            public Brush StatusBrush { get; }
            /// <summary>True while this platform's calculator window is open.</summary>
            public bool CalcOpen
            {
                get => _calcOpen;
                set
                {
                    // An unchanged value returns early, so re-setting every row in SetActiveCalc
                    // raises no events.
                    if (_calcOpen == value)
                        return;
                    _calcOpen = value;
                    Raise(nameof(CalcOpen));
                    Raise(nameof(CalcLabel));
                    Raise(nameof(CalcTip));
                }
            }
            /// <summary>Button text - flips between open and close depending on the state.</summary>
            public string CalcLabel => _calcOpen ? "CLOSE CALC" : "OPEN CALC";
            public string CalcTip => _calcOpen
                ? "The PritaTia calculator is open on this platform - press to close it"
                : "Open the PritaTia calculator in its own window, linked to this platform";

            private void Raise(string name)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        private List<TerminalInfo> _terminals = new List<TerminalInfo>();
        private string _lastKey = "";
        private string _state = "unlicensed";
        private string _licPlan = "";
        private readonly UiState _ui = UiState.Load();
        private readonly DispatcherTimer _autoScan = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private readonly List<string> _logLines = new List<string>();

        private readonly DispatcherTimer _bridgePoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        private DateTime _lastBridgeGc = DateTime.UtcNow;

        private List<PlatformRow> _rows;
        private PlatformRow _activeCalcRow;   // the platform whose calculator window is open (button label + list filter)
        private bool _busy;
        private bool _formatting;
        private bool _online;
        private bool _forceKeyEntry;      // "Enter another key" pressed for a licensed PC
        private string _deactRequestId;   // id of an in-flight release request (result unknown = retry with it)
        private string _deactRequestKey;  // its key + id must never travel together with a different key
        private bool _licLifetime;        // true only when the server PROVED the licence has NO end date (perpetual)

        /// <summary>Licence facts reads - the server reported nothing usable for the field.</summary>
        private const string FactUnknown = "Unavailable";
        /// <summary>Licence facts reads - the licence genuinely carries no value for the field.</summary>
        private const string FactMissing = "Not provided";
        private DispatcherTimer _toastTimer;

        // Activity log: one window at a time; the LOG button opens or focuses it.
        private ActivityWindow _activityWin;
        // The calculator opens in its own window.
        private CalculatorWindow _calc;

        const double DefaultWidth = 1000;
        const double DefaultHeight = 720;
        const double ScreenMargin = 16;
        const double WheelLinesPerNotch = 3;
        const double WheelLineHeight = 48;

        public MainWindow()
        {
            InitializeComponent();
            WindowFrame.ApplyRoundedCorners(this);
            _api = new ApiClient(_cfg);
            // Version is shown once, in the header chip.
            var ver = typeof(MainWindow).Assembly.GetName().Version;
            // If the assembly version is null, a fixed version string is shown.
            _ver = ver is null ? "2.1.5" : ver.ToString(3);
            VersionChip.Text = "v" + _ver;
            Title = "PritaTia Manager " + _ver;
            RestoreUiState();
        }
        private readonly string _ver;

        // ---- startup ----------------------------------------------------

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The header already shows version + publisher; the log starts with the useful facts.
            Log("PritaTia Manager " + _ver + "  -  a product of PritaTia Software (BrisaNo Ltd)");
            Log("Server      : PritaTia cloud license service");
            Log("Device hash : " + Fingerprint.DeviceHash() + "   (" + Fingerprint.DeviceName() + ")");
            Log("Token file  : " + LicenseStore.TokenPath);
            Log("cTrader copy: " + LicenseStore.NeutralTokenPath);

            // Make sure the staff-facing support note exists on the machine (beside the token folder).
            LicenseStore.EnsureSupportNote();

            RefreshTerminals();
            UpdateTransfersText();

            // Keep the platform list current without touching the Refresh button.
            _autoScan.Tick += (_, _) => AutoRefreshTick();
            _autoScan.Start();

            // Poll for launch requests published by attached charts.
            _bridgePoll.Tick += (_, _) => PollBridge();
            _bridgePoll.Start();

            // Heartbeat timer: keeps the local token fresh every N hours while the app is simply open.
            _heartbeat.Interval = TimeSpan.FromHours(_cfg.HeartbeatHours);
            // Ticks fire on the dispatcher, so a heartbeat can overlap a button action.
            // HeartbeatAsync itself does not check _busy.
            _heartbeat.Tick += async (_, _) => await HeartbeatAsync(silent: true);
            _heartbeat.Start();

            await PingAndReportAsync();

            // The startup heartbeat is sent only when a token is already on disk.
            if (LicenseStore.ReadToken() is not null)
            {
                await HeartbeatAsync(silent: true);   // refresh the offline token right away
            }

            UpdateStatusFromDisk();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _heartbeat.Stop();
            _bridgePoll.Stop();
            _autoScan.Stop();
            SaveUiState();
            // Each child window is closed in its own try block, so one failure cannot stop the
            // other from closing or skip disposing the API client.
            try { _calc?.Close(); } catch { }
            try { _activityWin?.Close(); } catch { }
            _api.Dispose();
        }

        // ---- UI events --------------------------------------------------

        private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This guard stops the re-entrant TextChanged fired by the reformatting assignment
            // below.
            if (_formatting) return;
            string raw = KeyBox.Text ?? "";
            // Every non-alphanumeric character is dropped and the rest is capped at 20. For
            // example, "ossk-ab12 cd34" becomes "OSSKAB12CD34", which is formatted as
            // "OSSK-AB12-CD34".
            string digits = new string(raw.Where(ch => char.IsLetterOrDigit(ch)).ToArray()).ToUpperInvariant();
            if (digits.Length > 20) digits = digits[..20];
            string formatted = FormatKey(digits);
            if (raw != formatted)
            {
                _formatting = true;
                KeyBox.Text = formatted;
                // The caret is moved to the end, because replacing the text would otherwise reset
                // it.
                KeyBox.CaretIndex = KeyBox.Text.Length;
                _formatting = false;
            }

            bool valid = Regex.IsMatch(formatted, "^OSSK(-[A-Z0-9]{4}){4}$");
            KeyHint.Text = valid ? "✓ valid format" : (formatted.Length == 0 ? "" : "format: OSSK-XXXX-XXXX-XXXX-XXXX");
            KeyHint.Foreground = (Brush)FindResource(valid ? "Accent" : "Muted");
            KeyBorder.BorderBrush = (Brush)FindResource(valid ? "Accent" : "GlassEdge");
            KeyBorder.Effect = valid
                ? new DropShadowEffect { Color = Color.FromRgb(0x31, 0xE9, 0x81), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.35 }
                : null;
            // Activate is enabled for any non-empty text. The format check only drives the hint
            // and the border.
            ActivateButton.IsEnabled = !_busy && formatted.Length > 0;
        }

        /// <summary>First 4 characters, then dash-separated groups of 4 from raw alphanumeric characters.</summary>
        private static string FormatKey(string digits)
        {
            // Four characters or fewer get no dash. Later groups may be shorter than 4, for
            // example "ABCDE" becomes "ABCD-E".
            if (digits.Length <= 4) return digits;
            var sb = new StringBuilder(digits[..4]);
            for (int i = 4; i < digits.Length; i += 4)
            {
                sb.Append('-');
                sb.Append(digits, i, Math.Min(4, digits.Length - i));
            }
            return sb.ToString();
        }

        private void RefreshTerminals()
        {
            _terminals = TerminalScanner.Scan().ToList();
            var rows = _terminals.Select(t =>
            {
                var (label, tip, brush) = EaStatusFor(t);
                return new PlatformRow(t.Platform, t.Hash, t.DataPath, label, tip, brush);
            }).ToList();

            // Native cTrader Desktop: its terminal ID is the install folder.
            var ct = TerminalScanner.DetectCTrader();
            if (ct is not null)
            {
                rows.Add(new PlatformRow("cTrader",
                    ct.Version.Length > 0 ? "cTrader " + ct.Version : "cTrader Desktop",
                    ct.InstallPath,
                    "ready",
                    "cTrader detected. Open cTrader -> Automate -> PritaTiaCalculator and attach it to a chart. " +
                    "The licence is read from " + LicenseStore.NeutralTokenPath + ".",
                    DotOk));
            }
            else
            {
                rows.Add(new PlatformRow("cTrader", "not detected", "cTrader Desktop is not installed on this PC",
                    "not installed",
                    "Install cTrader Desktop (ctrader.com), then press Refresh platforms. The PritaTiaCalculator " +
                    "cBot ships with the PritaTia installer.",
                    DotWarn));
            }

            // NinjaTrader 8 - one NT8 installation. Show ONE row: Installed / Indicator / Live.
            var nt = TerminalScanner.DetectNinjaTrader();
            bool ntIndicatorInstalled = nt is not null && nt.IndicatorInstalled;
            BridgeSession ntLive = null;
            if (nt is not null)
            {
                // Only the first live NinjaTrader 8 session is used for the status text.
                ntLive = Bridge.LiveSessions().FirstOrDefault(s =>
                    s.Platform.Equals("NinjaTrader8", StringComparison.OrdinalIgnoreCase));
            }

            if (nt is null)
            {
                rows.Add(new PlatformRow("NinjaTrader8", "not detected", "NinjaTrader 8 is not installed on this PC",
                    "not installed",
                    "Install NinjaTrader 8 (ninjatrader.com), then press Refresh platforms. The BelvaRix " +
                    "indicator ships with the PritaTia installer.",
                    DotWarn));
            }
            else
            {
                string ntLabel = nt.Version.Length > 0 ? "NinjaTrader " + nt.Version : "NinjaTrader 8";
                string ntStatus;
                string ntTip;
                if (!ntIndicatorInstalled)
                {
                    ntStatus = "indicator missing";
                    ntTip = "NinjaTrader 8 detected but BelvaRix.dll is not in " + nt.CustomPath +
                            ". Copy the indicator there and press F5 in NinjaTrader (New > NinjaScript Editor) to compile it.";
                }
                else if (ntLive is not null)
                {
                    ntStatus = "live";
                    ntTip = "NinjaTrader 8 is publishing a live PritaTia session (" + ntLive.SessionId + ", " +
                            ntLive.Symbol + " " + ntLive.Period + "). Press OPEN CALC to drive that chart.";
                }
                else
                {
                    ntStatus = "ready";
                    ntTip = "NinjaTrader 8 and the BelvaRix indicator are installed. Add BelvaRix to a chart " +
                            "in NinjaTrader 8 to publish a live session for the calculator.";
                }
                rows.Add(new PlatformRow("NinjaTrader8", ntLabel, nt.InstallPath, ntStatus, ntTip,
                    ntIndicatorInstalled ? DotOk : DotWarn));
            }

            // Platforms can have the SAME name with DIFFERENT IDs - number them so rows are told apart (#1 / #2).
            foreach (var group in rows.GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            {
                int slot = 1;
                foreach (var row in group)
                    row.SlotLabel = "#" + (slot++);
            }

            // The note appears only when no MetaTrader folder, cTrader or NinjaTrader is found.
            // The placeholder "not detected" rows are still added.
            EmptyTerminalsNote.Visibility = _terminals.Count == 0 && ct is null && nt is null
                ? Visibility.Visible : Visibility.Collapsed;

            // Carry the open-calculator button state across the rebuild (rows are recreated).
            string keepPlatform = _activeCalcRow?.Platform;
            string keepHash = _activeCalcRow?.Hash;

            _rows = rows;
            TerminalList.ItemsSource = rows;
            _activeCalcRow = null;
            if (keepPlatform is not null)
            {
                SetActiveCalc(rows.FirstOrDefault(r =>
                    r.Platform.Equals(keepPlatform, StringComparison.OrdinalIgnoreCase) &&
                    r.Hash.Equals(keepHash ?? "", StringComparison.OrdinalIgnoreCase)));
            }

            string ctSummary = ct is null
                ? "; cTrader not detected"
                : "; cTrader " + (ct.Version.Length > 0 ? ct.Version : "Desktop") + " detected";
            string ntSummary = nt is null
                ? "; NinjaTrader not detected"
                : "; NinjaTrader " + (nt.Version.Length > 0 ? nt.Version : "8") + (ntLive is not null ? " live (" + ntLive.SessionId + ")" : " idle");
            Log("Found " + _terminals.Count + " MetaTrader folder(s)" + ctSummary + ntSummary);
        }

        /// <summary>EA deployment status for one platform (the deployment pass runs at startup + on Refresh).</summary>
        private static (string Label, string Tip, Brush Brush) EaStatusFor(TerminalInfo t)
        {
            // Any platform other than "MT4" is treated as MQL5.
            string mqlFolder = t.Platform == "MT4" ? "MQL4" : "MQL5";
            string payload = t.Platform == "MT4" ? "PritaTiaPanel.ex4" : "PritaTiaPanel.ex5";
            string experts = Path.Combine(t.DataPath, mqlFolder, "Experts");
            // PritaTiaPanel sits directly in Experts, under an PritaTia subfolder or in another subfolder.
            bool installed = Directory.Exists(experts) && (HasPayload(experts) || HasPayload(Path.Combine(experts, "PritaTia"))
                || SafeSubDirs(experts).Any(HasPayload));
            return installed
                ? ("EA installed",
                   "The PritaTia calculator payload is deployed in this terminal. Attach PritaTiaPanel to a chart to use it.",
                   DotOk)
                : ("EA not installed",
                   "The PritaTia calculator payload is not in this terminal's Experts folder yet. Run the PritaTia installer to deploy it.",
                   DotWarn);

            bool HasPayload(string dir) => File.Exists(Path.Combine(dir, payload));

            static IEnumerable<string> SafeSubDirs(string path)
            {
                try { return Directory.GetDirectories(path); }
                catch { return Array.Empty<string>(); }
            }
        }

        private void OpenCalculator_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not PlatformRow row)
            {
                ShowCalculator(null, string.Empty, null);
                return;
            }

            // Pressing the button of the platform whose window is open closes it again.
            if (ReferenceEquals(row, _activeCalcRow) && _calc is not null && _calc.IsLoaded)
            {
                _calc.Close();
                Log("Calculator: closed (" + row.Platform + ")");
                return;
            }

            var live = Bridge.LiveSessions();

            // A trading calculator is terminal-scoped: a MT4/MT5 window bound to terminal A must NOT
            // silently drive (or link to) another terminal just because it runs the same platform.
            bool wantsTerminal = (row.Platform.Equals("MT4", StringComparison.OrdinalIgnoreCase)
                || row.Platform.Equals("MT5", StringComparison.OrdinalIgnoreCase))
                && row.Hash.Length == 32;

            var session = live.FirstOrDefault(s =>
                s.Platform.Equals(row.Platform, StringComparison.OrdinalIgnoreCase) &&
                s.TerminalHash.Equals(row.Hash, StringComparison.OrdinalIgnoreCase));
            // A terminal-scoped row with no matching session stays unlinked, and session is passed
            // as null.
            if (session is null && !wantsTerminal)
            {
                // Only non-terminal-scoped platforms may borrow a live session from another instance.
                session = live.FirstOrDefault(s => s.Platform.Equals(row.Platform, StringComparison.OrdinalIgnoreCase));
            }

            if (session is null)
            {
                Log("Calculator: no live " + row.Platform + " chart in this terminal yet - the window is bound to " +
                    row.Platform + " terminal " + row.Hash +
                    " and will link as soon as that terminal publishes. Commands are NOT sent to any other " +
                    "terminal or platform.");
            }
            else
            {
                Log("Calculator: linked to " + session.Badge + " (account " + session.Account + ", terminal " + session.TerminalHash + ")");
            }
            ShowCalculator(session, row.Platform, row);
        }

        /// <summary>
        /// Open (or refocus) the calculator window. One window at a time - switching platform or session
        /// re-points the same window instead of stacking new ones.
        /// </summary>
        private void ShowCalculator(BridgeSession session, string platform, PlatformRow row)
        {
            // ID badge for the RIGHT-TOP corner: the linked terminal, or the clicked row's terminal
            // when no chart is live yet (staff see which ID the commands are bound to).
            string badgeId = session?.TerminalHash;
            // Badge fallback order: the linked session's hash first, then a 32-character row hash,
            // else empty.
            if (badgeId is null)
                badgeId = row != null && row.Hash.Length == 32 ? row.Hash : string.Empty;

            if (_calc is null || !_calc.IsLoaded)
            {
                _calc = new CalculatorWindow(session, platform, badgeId);
                _calc.SetManagerLicensed(_state == "licensed");
                // The Closed handler clears _calc and the active row. This lets a later click and
                // the auto-refresh guard treat the window as gone.
                _calc.Closed += (_, _) =>
                {
                    _calc = null;
                    SetActiveCalc(null);
                };
                _calc.Show();
                SetActiveCalc(row);
                return;
            }
            _calc.Link(session, platform, badgeId);
            _calc.SetManagerLicensed(_state == "licensed");
            if (_calc.WindowState == WindowState.Minimized)
                _calc.WindowState = WindowState.Normal;
            _calc.Activate();
            SetActiveCalc(row);
        }

        /// <summary>Track which platform's calculator window is open (button label + platform-list filter).</summary>
        private void SetActiveCalc(PlatformRow active)
        {
            _activeCalcRow = active;
            if (_rows is null) return;
            foreach (var r in _rows)
                r.CalcOpen = ReferenceEquals(r, active);
        }

        /// <summary>
        /// Poll for launch requests: an attached EA writes a request asking the Manager to open the
        /// calculator for its session. Runs only while the Manager is running.
        /// </summary>
        private void PollBridge()
        {
            // Hygiene: prune dead sessions + stale processed markers about every 10 minutes.
            if ((DateTime.UtcNow - _lastBridgeGc).TotalMinutes >= 10)
            {
                _lastBridgeGc = DateTime.UtcNow;
                Bridge.CollectGarbage();
            }

            string sessionId;
            // Any bridge read error skips this tick; the next poll retries.
            try { sessionId = Bridge.PollLaunchRequest(); } catch { return; }
            if (sessionId is null) return;

            // The request is looked up among all sessions, not only live ones. An unknown id is
            // ignored.
            var session = Bridge.AllSessions().FirstOrDefault(s => s.SessionId == sessionId);
            if (session is null) return;

            Log("Chart requested the calculator: " + session.Badge);
            // Prefer the calculator row for the SAME terminal - the request may target a non-focused
            // terminal, and the right-top badge must show that terminal's ID, not the first row's.
            var row = _rows?.FirstOrDefault(r =>
                          r.Platform.Equals(session.Platform, StringComparison.OrdinalIgnoreCase) &&
                          r.Hash.Equals(session.TerminalHash, StringComparison.OrdinalIgnoreCase))
                   ?? _rows?.FirstOrDefault(r => r.Platform.Equals(session.Platform, StringComparison.OrdinalIgnoreCase));
            ShowCalculator(session, session.Platform, row);
        }
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            string key = (KeyBox.Text ?? "").Trim();
            await ActivateCoreAsync(key);
        }

        private async Task ActivateCoreAsync(string key)
        {
            if (key.Length == 0) return;
            Busy(true);
            try
            {
                // The first scanned terminal decides the platform sent. "MT5" is sent when none is
                // found.
                string pf = _terminals.Count > 0 ? _terminals[0].Platform : "MT5";
                var hashes = _terminals.Select(t => t.Hash).ToList();

                SetStatus("ACTIVATING...", "Talking to the PritaTia cloud - one moment.", "Warning", licensed: false);
                Log("Activating as " + Fingerprint.DeviceHash() + " (" + pf + ") ...");

                var res = await _api.ActivateAsync(
                    key,
                    Fingerprint.MachineGuid(),
                    Fingerprint.DeviceName(),
                    hashes,
                    pf,
                    CancellationToken.None);

                // A success without a token is treated as a refusal. No token is written and the
                // status is re-read from disk.
                if (!res.Ok || string.IsNullOrWhiteSpace(res.Token))
                {
                    Log("Activation refused: " + (res.Error ?? "unknown") + " - " + res.Message, isError: true);
                    Warn(ExplainError(res));
                    UpdateStatusFromDisk();
                    return;
                }

                LicenseStore.WriteToken(res.Token);
                SaveLicenceDisplay(res, res.Token);
                Log("Activated. Plan=" + (res.Plan ?? "?") + "  Licence=" + DescribeLicenceEnd(res)
                    + "  Transfers left=" + (res.TransfersLeft?.ToString() ?? "?"));
                Log("Token written to " + LicenseStore.TokenPath + "  (+ " + LicenseStore.NeutralTokenPath + " for cTrader)");
                Log("Open MT5, attach PritaTia to a chart, and AutoTrading works immediately (no restart needed).");

                _forceKeyEntry = false;
                _lastKey = key;
                // If the vault write fails, activation still succeeds. Deactivate will then have
                // to ask for the key.
                if (KeyVault.Save(key))
                {
                    Log("License key stored encrypted for this Windows account (" + KeyVault.KeyPath + ").");
                }
                else
                {
                    Log("License key could not be stored encrypted - Deactivate will ask for the key.", true);
                }

                RememberTransfers(res.TransfersLeft);
                SetStatus("LICENSED", "This PC is activated - the offline licence file was written.", "Accent", licensed: true);
            }
            catch (Exception ex)
            {
                Log("Activation failed: " + ex.Message, isError: true);
                Warn(ex.Message);
            }
            finally
            {
                Busy(false);
                UpdateStatusFromDisk();
            }
        }

        private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Primary source: the key currently in the box. Then the key from the last activation this session.
            // Last resort: the DPAPI-encrypted key vault - so a customer who ONLY has the installed app can
            // release the seat without digging through email for the key.
            string key = (KeyBox.Text ?? "").Trim();
            // Key lookup order: the text box, then the last key used this session, then the DPAPI
            // vault.
            if (key.Length == 0) key = _lastKey.Trim();
            if (key.Length == 0)
            {
                string vaulted = KeyVault.Load();
                if (vaulted is not null)
                {
                    key = vaulted;
                    _lastKey = vaulted;
                    Log("Deactivate: license key read from the encrypted local store.");
                }
            }

            // With no key anywhere, the user chooses. Either type the key, or release only
            // locally, which leaves the seat used on the server.
            if (key.Length == 0)
            {
                // No key is stored on this PC - ask for it once, then the server can release the seat.
                _forceKeyEntry = true;
                ApplyKeyEntry(_state == "licensed");
                KeyBox.Focus();
                if (_state == "licensed")
                    SetStatus("LICENSED", "To release this PC the server needs the license key: type it in the box and press Deactivate again. Nothing changed yet.", "Accent", licensed: true);
                Log("Deactivate: license key required once - the key box has been reopened.", isError: true);

                var choice = MessageBox.Show(this,
                    "The license server needs the license key to release the seat, and this PC does not keep a copy of it." +
                    "\n\nYES - release this PC now, without the server. Every licence file is deleted and the calculator locks here, " +
                    "but the seat STAYS USED on the server until the key is activated on another PC." +
                    "\n\nNO - type the license key in the box and press Deactivate again, so the seat is released properly.",
                    "PritaTia Manager", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (choice != MessageBoxResult.Yes)
                {
                    Toast("Type the license key in the box, then press Deactivate again.", "warn");
                    return;
                }

                LocalOnlyRelease();
                return;
            }

            var confirm = MessageBox.Show(this,
                "Release this PC from the license?\n\nOne transfer will be consumed. After that you can activate the key on another PC (press ACTIVATE there).",
                "PritaTia Manager", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            Busy(true);
            string releasedHeadline = null;
            string releasedHint = null;
            try
            {
                // One request id per release attempt: a transport timeout after the server committed must
                // not look like a failure. Retrying reuses the SAME id so the transfer is returned once.
                if (_deactRequestId != null && !string.Equals(_deactRequestKey, key, StringComparison.Ordinal))
                    _deactRequestId = null;   // a different key is never sent together with an old request id
                _deactRequestId ??= ApiClient.NewRequestId();
                _deactRequestKey = key;

                var res = await _api.DeactivateAsync(key, Fingerprint.MachineGuid(), CancellationToken.None, _deactRequestId);
                if (!res.Ok)
                {
                    // On an unknown outcome the id and key are kept, so the next press replays the
                    // same request. On a definite refusal both are cleared, so the next attempt
                    // starts with a fresh id.
                    if (res.OutcomeUnknown)
                        Log("Deactivate: no answer from the server (" + (res.Code ?? "unknown") +
                            "). The request id was kept - pressing Deactivate again is safe and cannot use a second transfer.", isError: true);
                    else
                    {
                        _deactRequestId = null;
                        _deactRequestKey = null;
                    }
                    Log("Deactivate refused: " + (res.Code ?? "unknown") + " - " + res.Message, isError: true);
                    Warn(ExplainError(res));
                    return;
                }
                // Success clears the pair. Any later release is a new operation with a new id.
                _deactRequestId = null;
                _deactRequestKey = null;

                // Single seat: every licence file on this PC is removed so the EA, the calculator and the cBot all lock.
                int strays;
                bool wiped = WipeLocalLicence(out strays);

                // TransfersLeftNow wins when the server sends it. Otherwise the activation-style
                // TransfersLeft field is used. If both are null, the stored count is left as it
                // was.
                var remaining = res.TransfersLeftNow ?? res.TransfersLeft;
                RememberTransfers(remaining);

                if (res.Replayed)
                    Log("Deactivate: the server replayed the earlier result - no second seat was released and no " +
                        "second transfer was used. Transfers left=" + (remaining?.ToString() ?? "?") + " - the local token has been removed.");
                else
                    Log("Deactivated. Transfers left=" + (remaining?.ToString() ?? "?") + " - the local token has been removed." + (strays > 0 ? " Stray terminal copies removed: " + strays + "." : ""));

                releasedHeadline = "NOT ACTIVATED";
                if (wiped)
                {
                    releasedHint = "This PC has been successfully released from the license.";
                    Toast(releasedHint, "ok");
                }
                else
                {
                    releasedHint = "This PC has been released from the license, but the local licence file could not be " +
                        "deleted. Close every MetaTrader terminal, then press Deactivate again.";
                    Log("Deactivate: the seat was released, but " + LicenseStore.TokenPath + " could not be deleted - the file is still on disk.",
                        isError: true);
                    Warn(releasedHint + "\n\n" + LicenseStore.TokenPath);
                }
                SetStatus(releasedHeadline, releasedHint, "Warning", licensed: false);
            }
            catch (Exception ex)
            {
                Log("Deactivate failed: " + ex.Message, isError: true);
                Warn(ex.Message);
            }
            finally
            {
                Busy(false);
                UpdateStatusFromDisk();
                // UpdateStatusFromDisk in this finally block rewrites the headline from whatever
                // token is still on disk. The release headline is reapplied after it, so a token
                // that could not be deleted cannot show LICENSED again.
                if (releasedHeadline != null)
                    SetStatus(releasedHeadline, releasedHint, "Warning", licensed: false);
            }
        }

        /// <summary>
        /// Customer-confirmed LOCAL release - the server could not be told which key is active, but the customer
        /// chose to release this PC anyway. Every licence file is removed and the licence box opens with a
        /// precise explanation that the seat is still used on the server.
        /// </summary>
        private void LocalOnlyRelease()
        {
            string releasedHeadline = null;
            string releasedHint = null;
            Busy(true);
            try
            {
                int strays;
                bool wiped = WipeLocalLicence(out strays);
                releasedHeadline = "NOT ACTIVATED";

                if (wiped)
                {
                    Log("Deactivate (local only): the customer confirmed a release without the server. Local licence files removed"
                        + (strays > 0 ? " (stray terminal copies: " + strays + ")" : "") + ". The seat is still used on the server.");
                    releasedHint = "This PC has been successfully released from the license. The seat is still used on the server - activate the key on another PC when you move it.";
                    Toast("This PC has been successfully released from the license.", "ok");
                }
                else
                {
                    releasedHint = "The local licence file could not be deleted. Close every MetaTrader terminal, then press Deactivate again.";
                    Log("Deactivate (local only): " + LicenseStore.TokenPath + " could not be deleted - the file is still on disk.", isError: true);
                    Warn(releasedHint + "\n\n" + LicenseStore.TokenPath);
                }
            }
            catch (Exception ex)
            {
                Log("Deactivate (local only) failed: " + ex.Message, isError: true);
                Warn(ex.Message);
            }
            finally
            {
                Busy(false);
                UpdateStatusFromDisk();
                // As in DeactivateButton_Click, the release headline must be set after
                // UpdateStatusFromDisk, or the disk-derived status would overwrite it.
                if (releasedHeadline != null)
                    SetStatus(releasedHeadline, releasedHint, "Warning", licensed: false);
            }
        }

        /// <summary>Delete every licence + cached key from this PC. True when the primary token is really gone.</summary>
        private bool WipeLocalLicence(out int strays)
        {
            // Order: the primary token goes first, then the terminal copies, then the encrypted
            // key. The in-memory key and the key box are cleared last, so nothing still offers the
            // old key after the release.
            LicenseStore.DeleteToken();
            strays = WipeStrayLicenceCopies();
            KeyVault.Delete();
            _lastKey = string.Empty;
            _forceKeyEntry = false;
            KeyBox.Text = string.Empty;
            // A leftover file must not trick staff into thinking the product is still activated:
            // confirm the licence file is really gone.
            if (File.Exists(LicenseStore.TokenPath))
                LicenseStore.DeleteToken();
            return !File.Exists(LicenseStore.TokenPath);
        }

        /// <summary>Remove every copy of the old PritaTia.lic under every detected terminal's Files folder.</summary>
        private static int WipeStrayLicenceCopies()
        {
            // Each terminal contributes its data folder root and both its MQL5 and MQL4 Files
            // folders. A scan failure leaves the list with whatever was gathered before it.
            var candidates = new List<string>();
            try
            {
                foreach (var t in TerminalScanner.Scan())
                {
                    candidates.Add(t.DataPath);                              // .../<hash>
                    candidates.Add(Path.Combine(t.DataPath, "MQL5", "Files"));
                    candidates.Add(Path.Combine(t.DataPath, "MQL4", "Files"));
                }
            }
            catch { }

            int removed = 0;
            foreach (var dir in candidates)
            {
                string p = Path.Combine(dir, "PritaTia.lic");
                // A locked or protected file is skipped silently and not counted.
                try { if (!File.Exists(p)) continue; File.Delete(p); removed++; }
                catch { }
            }
            return removed;
        }

        /// <summary>Silent heartbeat: keep the local token fresh.</summary>
        private async Task HeartbeatAsync(bool silent)
        {
            string token = LicenseStore.ReadToken();
            if (token is null)
            {
                if (!silent) Log("No local token - nothing to refresh.");
                return;
            }

            var res = await _api.HeartbeatAsync(token, CancellationToken.None);

            // The server may have revoked/deactivated/expired the licence between heartbeats. One transient
            // broken answer (network weirdness, a half-baked response) must not destroy a valid offline token,
            // so an auth break is confirmed by ONE immediate repeat before the local token is removed.
            bool authBreak = res.Error is "revoked" or "deactivated" or "license_expired";
            if (!res.Ok && authBreak)
            {
                Log("Heartbeat said '" + res.Error + "' - confirming once before touching the licence...");
                await Task.Delay(5000);
                res = await _api.HeartbeatAsync(token, CancellationToken.None);
            }

            if (res.Ok && !string.IsNullOrWhiteSpace(res.Token))
            {
                LicenseStore.WriteToken(res.Token);
                SaveLicenceDisplay(res, res.Token);   // server may report a synced licence period here too
                RememberTransfers(res.TransfersLeft);
                if (silent)
                    Log("Heartbeat OK - token refreshed.");
                else
                {
                    Log("Token refreshed.");
                    Toast("Licence token refreshed from the server.", "ok");
                }
                RefreshLicencePanel();
            }
            else
            {
                Log("Heartbeat failed: " + (res.Error ?? "unknown") + " - " + res.Message, isError: true);
                // This is re-evaluated on the answer after the repeat. The token is deleted only
                // when the confirming call also reports an auth break.
                bool authProblem = res.Error is "revoked" or "deactivated" or "license_expired";
                if (authProblem)
                {
                    LicenseStore.DeleteToken();
                    ClearLicenceFacts();
                    Log("This licence is no longer valid on the server; the local token was removed so the calculator stops trading.", isError: true);
                    SetStatus("BLOCKED BY THE SERVER", ExplainError(res), "Danger", licensed: false);
                }
                else if (res.Error == "expired")
                {
                    // The OFFLINE token reached its 30-day TTL - the LICENCE is not lost. Say so plainly.
                    Log("The offline token reached its 30-day TTL - the licence is NOT lost. Press ACTIVATE THIS PC with your key to refresh it.", isError: true);
                }
            }
        }

        private async Task PingAndReportAsync()
        {
            _online = await _api.PingAsync(CancellationToken.None);
            Log(_online ? "Server reachable." : "Server NOT reachable - check the URL / your connection.", isError: !_online);
            UpdateCloudCard();
        }

        // ---- status rendering -------------------------------------------

        /// <summary>Refresh the Cloud card from the last connection probe + the current licence state.</summary>
        private void UpdateCloudCard()
        {
            string dotKey, text, textKey;
            if (!_online)
            {
                dotKey = "Danger";
                text = "Offline - activation and heartbeat need internet.";
                textKey = "Danger";
            }
            else if (_state == "licensed")
            {
                dotKey = "Accent";
                text = "Online - licence active";
                textKey = "Muted";
            }
            else if (_state == "problem")
            {
                dotKey = "Danger";
                text = "Online - licence blocked by the server";
                textKey = "Danger";
            }
            else
            {
                dotKey = "Warning";
                text = "Online - not activated yet";
                textKey = "Warning";
            }
            var dotBrush = (SolidColorBrush)FindResource(dotKey);
            CloudDot.Fill = dotBrush;
            CloudDot.Effect = new DropShadowEffect
            {
                Color = dotBrush.Color,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.8
            };
            ServerText.Text = text;
            ServerText.Foreground = (Brush)FindResource(textKey);
        }

        private void UpdateStatusFromDisk()
        {
            ClearLicenceFacts();

            string token = LicenseStore.ReadToken();
            if (token is null)
            {
                SetStatus("NOT ACTIVATED", "Paste your license key below, then press ACTIVATE THIS PC to unlock the calculator.", "Warning", licensed: false);
                DeviceText.Text = "This PC: " + Fingerprint.DeviceHash() + "  -  " + Fingerprint.DeviceName();
                TokenText.Text = "Token file: not created yet";
                return;
            }

            var info = LicenseStore.ParseToken(token);
            if (info is null)
            {
                SetStatus("LICENSE FILE UNREADABLE", "Press ACTIVATE THIS PC to activate again.", "Danger", licensed: false);
                DeviceText.Text = "This PC: " + Fingerprint.DeviceHash() + "  -  " + Fingerprint.DeviceName();
                TokenText.Text = "Token file: " + LicenseStore.TokenPath;
                return;
            }

            // The display record sits beside the token. Only a record whose Source is "licenses"
            // counts as proven by the server; every other source leaves the licence end unknown.
            var display = LicenseStore.ReadDisplay(info);
            // Two DIFFERENT dates, never mixed up:
            //   licUtc   = the LICENCE END (server record period) - not carried by the token's exp field
            //   tokenUtc = the rolling OFFLINE TOKEN expiry (short TTL, refreshed on every check)
            DateTime? licUtc = LicenseStore.ToUtcOrNull(display?.LicenseExpiresAt);
            DateTime? tokenUtc = LicenseStore.ToUtcOrNull(info.Exp);
            DateTime now = DateTime.UtcNow;
            bool tokenFresh = tokenUtc is DateTime tt && tt > now;
            string sourceNow = (display?.Status ?? "").Trim().ToLowerInvariant();
            bool proven = display is not null && string.Equals(display.Source, "licenses", StringComparison.OrdinalIgnoreCase);

            // One shared plan label for the header badges AND the Licence details row.
            _licPlan = PlanLabel(display, info);
            // "No expiry" is only claimed when the server PROVED it - an unknown end date never earns the badge.
            _licLifetime = IsProvenPerpetual(display);
            ShowHolder(display?.Holder);
            ShowLicenceFacts(display);

            // Order matters here. Server-proven revoked, suspended and ended states outrank the
            // token check. Only after those does an expired token show as a file problem, and only
            // a fresh token reaches LICENSED.
            if (proven && sourceNow == "revoked")
            {
                SetStatus("LICENCE REVOKED", "The server has this licence marked as revoked. Press ACTIVATE THIS PC to ask again.", "Danger", licensed: false);
            }
            else if (proven && sourceNow == "suspended")
            {
                SetStatus("LICENCE SUSPENDED", "The server has this licence marked as suspended. Contact support.", "Danger", licensed: false);
            }
            else if (proven && licUtc is DateTime lu && lu <= now)
            {
                // The licence ACTUALLY ended - shown honestly, never as a fresh 30-day status.
                SetStatus("LICENCE EXPIRED", "The licence ended on " + FormatUtcLocal(lu) + ". Renew it to keep trading.",
                    "Danger", licensed: false);
            }
            else if (!tokenFresh)
            {
                SetStatus("LICENSE FILE EXPIRED", "The offline token has run out or carries no usable date. Press ACTIVATE THIS PC to refresh it - the same PC uses no transfer.", "Danger", licensed: false);
            }
            else
            {
                SetStatus("LICENSED", LicenceHint(display, licUtc), "Accent", licensed: true);
            }

            DeviceText.Text = DeviceLine(display, info, licUtc);
            TokenText.Text = TokenLine(info, tokenUtc);
        }

        /// <summary>Redraw the plan badge + the Licence details rows from the freshest record + token we have.</summary>
        private void RefreshLicencePanel()
        {
            var info = LicenseStore.ParseToken(LicenseStore.ReadToken());
            if (info is null) return;
            var display = LicenseStore.ReadDisplay(info);
            DateTime? licUtc = LicenseStore.ToUtcOrNull(display?.LicenseExpiresAt);
            _licPlan = PlanLabel(display, info);
            _licLifetime = IsProvenPerpetual(display);
            ShowHolder(display?.Holder);
            ShowLicenceFacts(display);
            DeviceText.Text = DeviceLine(display, info, licUtc);
            TokenText.Text = TokenLine(info, LicenseStore.ToUtcOrNull(info.Exp));
            ApplyBadges(_state == "licensed");
        }

        /// <summary>
        /// Record the authoritative LICENCE END + plan next to the local offline token (which holds no licence date).
        /// A fresh activation response also names which server field the end came from; a heartbeat
        /// response may carry no source, which is then recorded as unavailable.
        /// </summary>
        private void SaveLicenceDisplay(ApiResult res, string token)
        {
            var info = LicenseStore.ParseToken(token);
            if (info is null) return;

            string expKind = string.IsNullOrWhiteSpace(res.LicenseExpKind) ? "unknown" : res.LicenseExpKind;
            string source = string.IsNullOrWhiteSpace(res.LicenseMetaSource) ? "unavailable" : res.LicenseMetaSource;
            string statusNow = string.IsNullOrWhiteSpace(res.LicenseStatus) ? "unknown" : res.LicenseStatus;
            string holderClean = LicenseStore.CleanHolder(res.LicenseHolder);

            // Header badges reflect exactly what this response reported.
            _licPlan = string.IsNullOrWhiteSpace(res.Plan) ? info.Plan : res.Plan;
            // The No expiry badge needs both conditions: the source must be "licenses" and the
            // kind must be perpetual. A perpetual kind from any other source never earns it.
            _licLifetime = source == "licenses"
                && string.Equals(expKind, "perpetual", StringComparison.OrdinalIgnoreCase);

            var rec = new LicenseDisplay(
                info.Kid,
                info.Dev,
                info.Iat,
                info.Exp,
                _licPlan,
                expKind,
                statusNow,
                holderClean,
                source,
                res.LicenseExp,   // null when unknown/invalid - the panel then says "unknown"
                LicenseStore.CleanProductId(res.LicenseProduct),
                LicenseStore.CleanLabel(res.LicenseProductName, 40),
                LicenseStore.CleanDurationKind(res.LicenseDurationKind),
                LicenseStore.CleanDurationDays(res.LicenseDurationDays),
                LicenseStore.CleanEmail(res.LicenseCustomerEmail));
            // Published BEFORE the write so the facts panel redraws synchronously with the fresh end date.
            ShowHolder(rec.Holder);
            LicenseStore.WriteDisplay(rec);
            ShowLicenceFacts(rec);
        }

        /// <summary>Forget the server-backed fields - an unknown end is shown as unknown, never guessed.</summary>
        private void ClearLicenceFacts()
        {
            _licLifetime = false;
            _licPlan = "";
            ShowHolder(null);
            ShowLicenceFacts(null);
        }

        /// <summary>
        /// "Registered to" header line - the cleaned licence holder. Nothing is invented: with
        /// no holder data the line stays hidden.
        /// </summary>
        private void ShowHolder(string raw)
        {
            if (HolderPanel is null || HolderText is null) return;
            string holder = LicenseStore.CleanHolder(raw);
            if (holder is null)
            {
                HolderText.Text = string.Empty;
                HolderPanel.Visibility = Visibility.Collapsed;
                return;
            }
            HolderText.Text = holder;
            HolderPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Licence-details panel: product, duration and expiry come from the server licence row and are
        /// shown verbatim; the name and email read "Not provided" when the licence has no such detail.
        /// </summary>
        private void ShowLicenceFacts(LicenseDisplay display)
        {
            if (FactsPackageText is null || FactsDurationText is null || FactsExpiryText is null
                || FactsRemainingText is null || FactsNameText is null || FactsEmailText is null)
                return;
            // Without a record proven by the server, every fact reads "Unavailable" and the
            // summary row is hidden.
            bool proven = display is not null && string.Equals(display.Source, "licenses", StringComparison.OrdinalIgnoreCase);
            // The compact summary is only shown for a record proven by the server.
            if (SummaryFacts is not null)
                SummaryFacts.Visibility = proven ? Visibility.Visible : Visibility.Collapsed;
            if (!proven)
            {
                SetFact(FactsPackageText, null);
                SetFact(FactsDurationText, null);
                SetFact(FactsExpiryText, null);
                SetFact(FactsRemainingText, null);
                SetFact(FactsNameText, null);
                SetFact(FactsEmailText, null);
                return;
            }

            var rec = display!;
            SetFact(FactsPackageText, rec.ProductName);
            SetFact(FactsDurationText, DurationFact(rec));
            if (string.Equals(rec.ExpKind, "perpetual", StringComparison.OrdinalIgnoreCase))
            {
                SetFact(FactsExpiryText, "No expiry (perpetual)");
                SetFact(FactsRemainingText, "No expiry");
            }
            else
            {
                DateTime? licUtc = LicenseStore.ToUtcOrNull(rec.LicenseExpiresAt);
                SetFact(FactsExpiryText, licUtc is DateTime exp ? FormatUtcLocal(exp) : null);
                SetFact(FactsRemainingText, licUtc is DateTime left ? FormatRemaining(left - DateTime.UtcNow) : null);
            }
            string name = rec.Holder;
            string email = rec.CustomerEmail;
            // An empty name or email on a proven record reads "Not provided", not "Unavailable".
            SetFact(FactsNameText, string.IsNullOrWhiteSpace(name) ? FactMissing : name);
            SetFact(FactsEmailText, string.IsNullOrWhiteSpace(email) ? FactMissing : email);
        }

        private static void SetFact(TextBlock target, string value)
        {
            if (target is null) return;
            target.Text = string.IsNullOrWhiteSpace(value) ? FactUnknown : value;
        }

        /// <summary>
        /// Customer-safe duration line - the server's own duration selection wins;
        /// the token's internal TTL is never shown as if it were the licence.
        /// </summary>
        private static string DurationFact(LicenseDisplay rec)
        {
            string kind = (rec.DurationKind ?? "").Trim().ToLowerInvariant();
            if (kind == "perpetual")
            {
                return "No expiry (perpetual)";
            }
            // Day counts are shown only for kind "days"; any other kind leaves the duration
            // "Unavailable".
            if (kind == "days" && rec.DurationDays is int days)
            {
                // A server day count reads as a real customer-safe duration.
                return days + " days";
            }
            return null;
        }

        /// <summary>True only when the authoritative server record proved the licence never expires.</summary>
        private static bool IsProvenPerpetual(LicenseDisplay display)
            => display is not null
               && string.Equals(display.Source, "licenses", StringComparison.OrdinalIgnoreCase)
               && string.Equals(display.ExpKind, "perpetual", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Plan label - the server record wins over the token claim; a missing value becomes "unknown"
        /// instead of a hard-coded tier.
        /// </summary>
        private static string PlanLabel(LicenseDisplay display, TokenInfo info)
        {
            // The display plan wins over the token plan. If both are blank, the label is
            // "unknown", which ApplyBadges hides.
            string raw = display is not null && !string.IsNullOrWhiteSpace(display.Plan) ? display.Plan : info.Plan;
            return string.IsNullOrWhiteSpace(raw) ? "unknown" : raw;
        }

        /// <summary>Technical line: plan, licence period, this PC and the device the token is bound to.</summary>
        private static string DeviceLine(LicenseDisplay display, TokenInfo info, DateTime? licUtc)
            => "Plan: " + PlanLabel(display, info) + "   |   Period: " + PeriodLabel(display, licUtc)
               + "   |   This PC: " + Fingerprint.DeviceHash()
               + "   |   Token device: " + (info.Dev.Length > 0 ? info.Dev : "?");

        /// <summary>
        /// The offline token's own validity window - it rotates on every activation/heartbeat and is NOT
        /// the licence end.
        /// </summary>
        private static string TokenLine(TokenInfo info, DateTime? tokenUtc)
        {
            string until = tokenUtc is DateTime t ? " (this one runs to " + FormatUtcLocal(t) + ")" : "";
            return "Offline token: " + LicenseStore.TokenPath
                + "   |   rotates automatically and is NOT the licence end" + until
                + "   |   terminals in token: " + (info.Terminals.Count == 0 ? "any" : string.Join(", ", info.Terminals));
        }

        /// <summary>Details-panel wording of the LICENCE period - strictly what the server record reported.</summary>
        private static string PeriodLabel(LicenseDisplay display, DateTime? licUtc)
        {
            if (display is null || !string.Equals(display.Source, "licenses", StringComparison.OrdinalIgnoreCase))
                return "unknown (server did not report it)";
            if (string.Equals(display.ExpKind, "perpetual", StringComparison.OrdinalIgnoreCase))
                return "perpetual";
            if (licUtc is DateTime lu)
            {
                var left = lu - DateTime.UtcNow;
                return left > TimeSpan.Zero
                    ? "until " + FormatUtcLocal(lu) + " (" + FormatRemaining(left) + " left)"
                    : "ended " + FormatUtcLocal(lu);
            }
            return "unknown (no usable end date)";
        }

        /// <summary>Status headline detail line - the licence period, never the token expiry.</summary>
        private static string LicenceHint(LicenseDisplay display, DateTime? licUtc)
        {
            if (display is null || !string.Equals(display.Source, "licenses", StringComparison.OrdinalIgnoreCase))
                return "Offline file verified on this PC - the licence period is unknown (this server did not report it), so no end date is shown.";
            if (string.Equals(display.ExpKind, "perpetual", StringComparison.OrdinalIgnoreCase))
                return "Offline file verified on this PC - perpetual licence (the server record carries no end date).";
            if (licUtc is DateTime lu)
            {
                var left = lu - DateTime.UtcNow;
                return left > TimeSpan.Zero
                    ? "Offline file verified on this PC - licence runs until " + FormatUtcLocal(lu) + ", " + FormatRemaining(left) + " left."
                    : "Offline file verified on this PC - the server reported an end date that has passed.";
            }
            return "Offline file verified on this PC - the server reported no usable end date, so none is shown.";
        }

        /// <summary>Human-readable SERVER licence period ("duration"/end date) for the activation log line.</summary>
        private static string DescribeLicenceEnd(ApiResult res)
        {
            string kind = res.LicenseExpKind ?? "";
            string source = res.LicenseMetaSource ?? "";
            DateTime? end = LicenseStore.ToUtcOrNull(res.LicenseExp);
            if (source == "licenses" && string.Equals(kind, "perpetual", StringComparison.OrdinalIgnoreCase))
                return "no end date (perpetual)";
            if (end is DateTime lu)
            {
                var left = lu - DateTime.UtcNow;
                return left > TimeSpan.Zero
                    ? FormatUtcLocal(lu) + " (" + FormatRemaining(left) + " left)"
                    : FormatUtcLocal(lu) + " (already in the past)";
            }
            return "unknown (the server did not report the licence period)";
        }

        /// <summary>Dual display: UTC (server time) + local wall clock.</summary>
        private static string FormatUtcLocal(DateTime utc)
            => utc.ToString("yyyy-MM-dd HH:mm") + " UTC / " + utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " local";

        private static string FormatRemaining(TimeSpan left)
        {
            if (left <= TimeSpan.Zero) return "expired";
            // Minutes and hours round up, days round down, and months use 30.44-day months with a
            // minimum of 2. For example: 90 s shows "2 min", 30 h shows "30 h", 50.9 days shows
            // "50 days", and 100 days shows "3 months".
            if (left.TotalMinutes < 60) return Math.Max(1, (int)Math.Ceiling(left.TotalMinutes)) + " min";
            if (left.TotalHours < 48) return Math.Max(1, (int)Math.Ceiling(left.TotalHours)) + " h";
            int days = (int)Math.Floor(left.TotalDays);
            if (days < 62) return days + " days";
            return Math.Max(2, (int)Math.Floor(left.TotalDays / 30.44)) + " months";
        }

        private void SetStatus(string headline, string hint, string brushKey, bool licensed)
        {
            StatusText.Text = headline;
            StatusHint.Text = hint;
            var brush = (SolidColorBrush)FindResource(brushKey);
            StatusText.Foreground = brush;
            StatusDot.Fill = brush;
            StatusDot.Effect = new DropShadowEffect
            {
                Color = brush.Color,
                BlurRadius = 10,
                ShadowDepth = 0,
                Opacity = 0.9
            };
            // The window state comes from the brush key alone: "Accent" means licensed, "Danger"
            // means problem, and anything else means unlicensed. Callers must pass a key that
            // matches the licensed flag.
            _state = brushKey == "Accent" ? "licensed" : (brushKey == "Danger" ? "problem" : "unlicensed");
            ApplyBadges(licensed);
            ApplyKeyEntry(licensed);
            UpdateCloudCard();
            // This keeps an already open calculator's licensed flag in step with every status
            // change.
            _calc?.SetManagerLicensed(_state == "licensed");
        }

        /// <summary>Header badges: "No expiry" only for lifetime licences, the UPPERCASED plan always when licensed.</summary>
        private void ApplyBadges(bool licensed)
        {
            BadgeLifetime.Visibility = licensed && _licLifetime ? Visibility.Visible : Visibility.Collapsed;
            string plan = (_licPlan ?? "").Trim();
            // "unknown" is the PlanLabel placeholder, so it never becomes a badge.
            bool showPlan = plan.Length > 0 && plan.ToUpperInvariant() != "UNKNOWN";
            BadgePro.Visibility = licensed && showPlan ? Visibility.Visible : Visibility.Collapsed;
            if (BadgeProText is not null)
                BadgeProText.Text = plan.ToUpperInvariant();
        }

        /// <summary>
        /// The key-entry row is hidden on an activated PC (the licence is already stored offline) and
        /// shown when not licensed or after "Enter another key".
        /// </summary>
        private void ApplyKeyEntry(bool licensed)
        {
            if (KeyEntryPanel is null || KeyDonePanel is null) return;
            bool entry = !licensed || _forceKeyEntry;
            KeyEntryPanel.Visibility = entry ? Visibility.Visible : Visibility.Collapsed;
            KeyDonePanel.Visibility = entry ? Visibility.Collapsed : Visibility.Visible;
            KeyTitle.Text = entry ? "LICENSE KEY" : "LICENSE";
            if (entry)
            {
                ActivateButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(KeyBox.Text);
            }
            else
            {
                // Activated with this very key - never leave a pasted key on screen; staff see a
                // confirmation and the support identifier (never the key).
                if (KeyBox.Text.Length > 0) KeyBox.Text = string.Empty;
                KeyDoneText.Text = "Activated on this PC  ·  " + Fingerprint.DeviceHash()
                    + "  ·  the licence is stored offline, no key is needed again";
            }
        }

        private void AnotherKey_Click(object sender, RoutedEventArgs e)
        {
            _forceKeyEntry = true;
            ApplyKeyEntry(licensed: _state == "licensed");
            KeyBox.Text = string.Empty;
            KeyBox.Focus();
            SetStatus("LICENSED", "Enter the new license key, then press ACTIVATE THIS PC. The current licence stays active until the new key is accepted.", "Accent", licensed: true);
            Log("Enter another key: licence box reopened (current licence still active).");
        }

        private static string ExplainError(ApiResult res) => res.Code switch
        {
            "no_such_key" => "This license key does not exist. Check for typos (0 vs O, 1 vs I) and paste it again.",
            "revoked" => "This license key has been disabled. Contact support.",
            "license_expired" => "This license key is not usable.",
            "license_metadata_unavailable" => "The license could not be checked on the server right now, so no new " +
                "license file was issued. Nothing on this PC was changed - wait a minute and press ACTIVATE THIS PC again.",
            "token_issue_failed" => "The license file could not be produced just now. Nothing extra is needed - " +
                "press the same button again; the server will finish the same request.",
            "expired" => "The local token reached its TTL. Press ACTIVATE THIS PC to refresh it (same PC = no transfer used).",
            "device_limit_reached" => "This key is already activated on another PC. Use Deactivate on that PC first (a transfer is consumed).",
            "no_transfers_left" => "No transfers remain for this license.",
            "rate_limited" => "Too many attempts from this connection. Wait a few minutes and retry.",
            "bad_request" => "The server rejected the request (missing key or device id).",
            "offline" => "The license server is unreachable. Check your internet, firewall or the server URL.",
            "timeout" => "The server did not answer in time. Retry in a moment.",
            "invalid_machine" => "Device identity could not be verified.",
            "source_ambiguous" => "More than one active source device was found. Select or deactivate the correct device first.",
            "replay_window_closed" => "This transfer request expired. Please start a new transfer.",
            "request_conflict" => "This request id was already used for a different operation. Start the operation again.",
            "invalid_request_id" => "The request could not be identified. Start the operation again.",
            "invalid_source" => "The source device could not be identified. Select the correct device and retry.",
            "invalid_key" => "This license key is not valid. Check for typos (0 vs O, 1 vs I) and paste it again.",
            "invalid_ttl" => "The server refused the license duration (server configuration problem). Contact support.",
            "not_activated" => "This PC is not activated on this licence, so there is nothing to release.",
            "already_released" => "This PC's seat was already released. Nothing else was consumed.",
            "same_device" => "The licence is already activated on this PC. No transfer is needed.",
            "no_source_seat" => "No other active device was found to move the licence from. Activate it on the other PC first.",
            "source_not_active" => "The selected source device is no longer active. Refresh the list and choose another.",
            "seat_no_longer_active" => "The source seat changed while the transfer was running. Refresh and try again.",
            "server_error" => "The license server could not process the request. Try again in a moment.",
            "client_error" => res.Message ?? "The request could not be sent from this PC.",
            _ => res.Message ?? ("Unknown error (" + (res.Code ?? "?") + ").")
        };

        /// <summary>
        /// REFRESH button: re-scan this PC's platforms, re-deploy the PritaTia payloads to any platform it finds,
        /// then rescan so the EA STATUS column reflects the result. No server call - activation/licensing stay
        /// on the Manager-written local token (no MT key, no per-platform activation).
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            DeployReport report;
            try
            {
                report = PlatformDeploy.DeployAll(TerminalScanner.Scan().ToList());
            }
            catch (Exception ex)
            {
                report = new DeployReport();
                report.Notes.Add("Deployment pass failed: " + ex.GetType().Name + ".");
            }

            RefreshTerminals();     // rescan folders + re-evaluate "EA installed / EA not installed"
            UpdateStatusFromDisk(); // keep the licence badge in sync
            foreach (var note in report.Notes) Log(note);

            if (report.Failed > 0)
            {
                Toast("Platforms rescanned - " + report.Describe() + ". Close the platform and press Refresh platforms again.", "warn");
            }
            else if (report.Copied == 0 && report.AlreadyPresent == 0)
            {
                Toast("Platforms rescanned - no PritaTia payload folder found beside the Manager.", "warn");
            }
            else
            {
                Toast("Platforms rescanned - " + report.Describe() + ".", "ok");
            }
        }

        // ---- UI state (window position, last calculator, transfer count) -------

        /// <summary>
        /// Size and place the window once - content changes (licence entry, markets, logs) must NOT
        /// resize it. Height is bounded by the work area so the window never grows off-screen; the body
        /// scrolls instead.
        /// </summary>
        private void RestoreUiState()
        {
            var area = SystemParameters.WorkArea;

            // The XAML minimums are clamped to the work area minus the margin, with a floor of
            // 400×300. For example, an 800-wide work area lowers MinWidth 820 to 784.
            MinWidth = Math.Min(MinWidth, Math.Max(400, area.Width - ScreenMargin));
            MinHeight = Math.Min(MinHeight, Math.Max(300, area.Height - ScreenMargin));

            Width = Math.Min(DefaultWidth, Math.Max(MinWidth, area.Width - ScreenMargin));
            Height = Math.Min(DefaultHeight, Math.Max(MinHeight, area.Height - ScreenMargin));
            WindowState = WindowState.Normal;
            WindowStartupLocation = WindowStartupLocation.Manual;

            // A saved position of exactly (0,0) counts as "never saved" and the window is centred.
            // Otherwise the position is clamped so the window stays inside the work area.
            if (_ui.Left != 0 || _ui.Top != 0)
            {
                double maxLeft = Math.Max(area.Left, area.Right - Width);
                double maxTop = Math.Max(area.Top, area.Bottom - Height);
                Left = Math.Min(Math.Max(_ui.Left, area.Left), maxLeft);
                Top = Math.Min(Math.Max(_ui.Top, area.Top), maxTop);
            }
            else
            {
                Left = area.Left + Math.Max(0, (area.Width - Width) / 2);
                Top = area.Top + Math.Max(0, (area.Height - Height) / 2);
            }
        }

        private void SaveUiState()
        {
            // The position is saved only from the normal state, because a minimized window's
            // Left/Top would not restore.
            if (WindowState == WindowState.Normal)
            {
                _ui.Left = Left;
                _ui.Top = Top;
            }
            if (_activeCalcRow is not null)
            {
                _ui.LastPlatform = _activeCalcRow.Platform;
                _ui.LastHash = _activeCalcRow.Hash;
            }
            _ui.Save();
        }

        /// <summary>
        /// One wheel notch scrolls a fixed number of body lines no matter which child element is under
        /// the pointer. A nested ScrollViewer that can still scroll in the wheel direction wins;
        /// otherwise the body moves.
        /// </summary>
        private void MainScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MainScrollViewer is null || e.Handled) return;

            var nested = FindNestedScrollViewer(e.OriginalSource as DependencyObject);
            // The nested search starts at the element under the pointer and walks up. When it reaches
            // MainScrollViewer itself, no inner viewer exists and the body takes the fixed step below.
            if (nested is not null && nested != MainScrollViewer && CanScroll(nested, e.Delta)) return;   // let it scroll normally

            if (!CanScroll(MainScrollViewer, e.Delta))
            {
                e.Handled = true;   // body already at the edge: do not hand the wheel to an outer container
                return;
            }

            // WPF reports 120 per notch. One notch up moves 3 lines × 48 = 144 px up, and the sign
            // of Delta sets the direction.
            double lines = (e.Delta / 120.0) * WheelLinesPerNotch;
            MainScrollViewer.ScrollToVerticalOffset(MainScrollViewer.VerticalOffset - lines * WheelLineHeight);
            e.Handled = true;
        }

        private static bool CanScroll(ScrollViewer sv, int delta)
            => delta < 0 ? sv.VerticalOffset < sv.ScrollableHeight - 0.5
                         : sv.VerticalOffset > 0.5;

        private static ScrollViewer FindNestedScrollViewer(DependencyObject node)
        {
            for (; node is not null; node = VisualOrLogicalParent(node))
                if (node is ScrollViewer sv) return sv;
            return null;
        }

        private static DependencyObject VisualOrLogicalParent(DependencyObject node)
            => node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);

        private void RememberTransfers(int? left)
        {
            // A null count leaves the stored value unchanged. A negative stored value is shown as
            // "-".
            if (!left.HasValue) return;
            _ui.TransfersLeft = left.Value;
            UpdateTransfersText();
        }

        private void UpdateTransfersText()
        {
            if (TransfersText is null) return;
            TransfersText.Text = _ui.TransfersLeft >= 0
                ? "Transfers left: " + _ui.TransfersLeft
                : "Transfers left: -";
        }

        /// <summary>Short bottom-right notification.</summary>
        private void Toast(string message, string kind = "ok")
        {
            if (ToastHost is null) return;
            Color c = kind switch
            {
                "error" => Color.FromRgb(0xFF, 0x7A, 0x88),
                "warn" => DotWarn.Color,
                _ => DotOk.Color,
            };
            ToastText.Text = message;
            ToastDot.Fill = new SolidColorBrush(c);
            ToastHost.BorderBrush = new SolidColorBrush(Color.FromArgb(0x4D, c.R, c.G, c.B));
            ToastHost.Visibility = Visibility.Visible;
            ToastHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));

            // Each new toast replaces the previous timer, so only the latest message sets the 4 s
            // hide.
            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(280));
                fade.Completed += (_, _) => ToastHost.Visibility = Visibility.Collapsed;
                ToastHost.BeginAnimation(OpacityProperty, fade);
            };
            _toastTimer.Start();
        }

        /// <summary>Every 30 s: re-scan platforms ONLY when the platform set actually changed.</summary>
        private void AutoRefreshTick()
        {
            // Only rebuild the list while this window is active, no calculator window is open and no
            // licence action is running - the 30s timer firing mid-query must not swap rows.
            if (!IsActive || _calc is not null || _busy) return;

            List<TerminalInfo> scanned;
            try { scanned = TerminalScanner.Scan().ToList(); }
            catch { return; }

            bool changed = scanned.Count != _terminals.Count;
            if (!changed)
            {
                // Hashes are compared in order, so a reorder with the same set counts as a change.
                for (int i = 0; i < scanned.Count; i++)
                {
                    if (!scanned[i].Hash.Equals(_terminals[i].Hash, StringComparison.OrdinalIgnoreCase)) { changed = true; break; }
                }
            }
            // An EA can disappear/appear without the install path changing (a partial deployment) - a
            // count-only check would leave the EA STATUS column stale until Refresh is pressed.
            if (!changed && _rows is not null)
            {
                // Both sides are sorted by hash, so only the MT4/MT5 EA labels are compared,
                // independent of order.
                var shown = _rows
                    .Where(r => r.Platform is "MT4" or "MT5")
                    .OrderBy(r => r.Hash, StringComparer.OrdinalIgnoreCase)
                    .Select(r => r.StatusLabel).ToList();
                var current = scanned.Where(t => t.Platform is "MT4" or "MT5")
                    .OrderBy(t => t.Hash, StringComparer.OrdinalIgnoreCase)
                    .Select(t => EaStatusFor(t).Label).ToList();
                changed = !shown.SequenceEqual(current);
            }
            if (!changed) return;

            RefreshTerminals();
            UpdateStatusFromDisk();
            Log("Platforms changed on this PC - list refreshed automatically.");
        }

        /// <summary>
        /// REFRESH TOKEN button: runs a full heartbeat/licence check RIGHT NOW instead of waiting for the
        /// heartbeat timer. Safe - no deactivation, no transfer consumed; revoked answers are confirmed
        /// once by HeartbeatAsync.
        /// </summary>
        private async void RefreshToken_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            if (LicenseStore.ReadToken() is null)
            {
                Toast("No licence on this PC yet - activate first.", "warn");
                return;
            }

            Busy(true);
            try
            {
                Log("Manual licence refresh requested.");
                await HeartbeatAsync(silent: false);
                UpdateStatusFromDisk();
            }
            catch (Exception ex)
            {
                Log("Manual refresh failed: " + ex.Message, isError: true);
                Warn(ex.Message);
            }
            finally
            {
                Busy(false);
            }
        }

        private void CopyHash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(Fingerprint.DeviceHash());
                Log("Device ID copied to the clipboard.");
                Toast("Device ID copied - safe to paste in a support ticket.", "ok");
            }
            catch (Exception ex)
            {
                Warn("Clipboard is busy: " + ex.Message);
            }
        }

        /// <summary>
        /// DIAG button: writes a support report (the exact text staff paste into a ticket) to the Desktop and
        /// shows it in Explorer. Contains only non-secret facts: versions, the one-way device ID, platform
        /// inventory, live sessions and the activity log - never the license key or the offline token.
        /// </summary>
        private void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var report = new StringBuilder();
                report.AppendLine("PritaTia Manager - diagnostics report");
                report.AppendLine("Generated : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " (local)");
                report.AppendLine("Version   : " + _ver);
                report.AppendLine("Windows   : " + Environment.OSVersion.VersionString + "  x64=" + Environment.Is64BitOperatingSystem);
                report.AppendLine("Runtime   : .NET " + Environment.Version);
                report.AppendLine("Device ID : " + Fingerprint.DeviceHash() + "  (" + Fingerprint.DeviceName() + ")");
                report.AppendLine("Licence   : " + _state);
                report.AppendLine("Server    : reachable=" + _online);
                report.AppendLine("Transfers : " + (_ui.TransfersLeft >= 0 ? _ui.TransfersLeft.ToString() : "unknown"));
                report.AppendLine("Token     : " + LicenseStore.TokenPath + "  exists=" + File.Exists(LicenseStore.TokenPath));
                report.AppendLine("cTrader   : " + LicenseStore.NeutralTokenPath + "  exists=" + File.Exists(LicenseStore.NeutralTokenPath));
                report.AppendLine();
                report.AppendLine("Platforms detected:");
                if (_rows is null || _rows.Count == 0)
                    report.AppendLine("  (none)");
                else
                    foreach (var r in _rows)
                        report.AppendLine("  " + r.Platform.PadRight(14) + " " + r.Hash + "  " + r.StatusLabel + "  " + r.Folder);
                report.AppendLine();
                report.AppendLine("Live chart sessions:");
                var live = Bridge.LiveSessions();
                if (live.Count == 0)
                    report.AppendLine("  (none - no EA published a session yet)");
                else
                    foreach (var s in live)
                        report.AppendLine("  " + s.Platform + "  " + s.Badge + "  account=" + s.Account + "  "
                            + s.Symbol + " " + s.Period + "  terminal=" + s.TerminalHash);
                report.AppendLine();
                report.AppendLine("Activity log:");
                foreach (var line in _logLines) report.AppendLine("  " + line);

                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "PritaTia-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt");
                File.WriteAllText(path, report.ToString());
                Log("Diagnostics written to " + path);
                // /select opens Explorer with the new file highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                Toast("Diagnostics saved to your Desktop.", "ok");
            }
            catch (Exception ex)
            {
                Warn("Could not write the diagnostics file: " + ex.Message);
            }
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Directory.CreateDirectory(LicenseStore.CommonFiles);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LicenseStore.CommonFiles + "\"") { UseShellExecute = true });
                Log("Opened " + LicenseStore.CommonFiles);
            }
            catch (Exception ex)
            {
                Warn("Could not open the folder: " + ex.Message);
            }
        }

        private void CopyPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(LicenseStore.TokenPath);
                Log("Token path copied to the clipboard.");
            }
            catch (Exception ex)
            {
                Warn("Clipboard is busy: " + ex.Message);
            }
        }

        private void MinButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }


        /// <summary>
        /// Header Activity Log button - opens (or focuses) the activity-log popup. New lines reach it
        /// from <see cref="Log"/> without reloading, and it may be open while other work runs.
        /// </summary>
        private void ActivityButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one activity window exists; its Closed handler clears the field so the next
            // click opens a new one.
            if (_activityWin is not null)
            {
                _activityWin.Activate();
                return;
            }
            _activityWin = new ActivityWindow(_logLines) { Owner = this };
            _activityWin.Closed += (_, _) => _activityWin = null;
            _activityWin.Show();
        }

        /// <summary>Opens the shipped PDF document for the customer to read - never a minified link.</summary>
        private void PrivacyButton_Click(object sender, RoutedEventArgs e) => OpenDoc("PRIVACY.pdf");

        private void EulaButton_Click(object sender, RoutedEventArgs e) => OpenDoc("EULA.pdf");

        private void OpenDoc(string fileName)
        {
            try
            {
                // Prefer the docs folder beside the exe, else next to it.
                string[] candidates =
                {
                    Path.Combine(AppContext.BaseDirectory, "docs", fileName),
                    Path.Combine(AppContext.BaseDirectory, fileName)
                };
                foreach (var c in candidates)
                {
                    if (File.Exists(c))
                    {
                        Process.Start(new ProcessStartInfo(c) { UseShellExecute = true });
                        Log("Opened " + c);
                        return;
                    }
                }
                // Fallback: say where the documents ship; the privacy policy also gets a plain-text
                // summary in the box.
                bool privacy = fileName == "PRIVACY.pdf";
                MessageBox.Show(
                    "The full documents ship with the installer (docs folder)." + (privacy ? "\n\n" +
                    "Summary: PritaTia stores your license locally. The license server only sees a one-way device hash " +
                    "and activation timestamps. Your broker credentials, account numbers and trading data are never transmitted." : ""),
                    privacy ? "PritaTia Privacy" : "PritaTia EULA", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Warn("Could not open the document: " + ex.Message);
            }
        }

        private void Busy(bool busy)
        {
            _busy = busy;
            ActivateButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(KeyBox.Text);
            DeactivateButton.IsEnabled = !busy;
            RefreshButton.IsEnabled = !busy;
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        }

        private void Log(string line, bool isError = false)
        {
            // Timestamp + full history - the diagnostics export shares every action since the app started.
            string stamped = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line;
            _logLines.Add(stamped);
            // The history is capped at the newest 500 lines, and the diagnostics export includes
            // only those.
            if (_logLines.Count > 500) _logLines.RemoveRange(0, _logLines.Count - 500);
            // Push the line into the open Activity window directly - no re-read of the full history.
            _activityWin?.Append(stamped);
        }

        private static void Warn(string message)
        {
            MessageBox.Show(message, "PritaTia Manager", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
