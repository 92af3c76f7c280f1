#if NET5_0_OR_GREATER
#nullable disable
#endif
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PritaTia.NT
{
    /// <summary>
    /// The indicator's side of the file bridge to the PritaTia Manager. Under
    /// <c>&lt;root&gt;/&lt;sessionId&gt;/</c> it rewrites <c>state.txt</c>, takes
    /// <c>req_&lt;id&gt;.txt</c> and answers with <c>res_&lt;id&gt;.txt</c>. Files are UTF-8
    /// <c>key=value</c> lines ending with <c>end=1</c>, written to NAME.tmp and moved over NAME.
    /// </summary>
    public sealed class PritaTiaBridge
    {
        const string StateFile = "state.txt";

        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>Bridge root folder.</summary>
        public string Root { get; private set; }
        /// <summary>Session id, also the session folder's name.</summary>
        public string SessionId { get; private set; }
        /// <summary>True between a successful <see cref="Init"/> and <see cref="Deinit"/>.</summary>
        public bool Ready { get; private set; }

        /// <summary>A bridge session <paramref name="sessionId"/> (cleaned) under <paramref name="root"/>.</summary>
        public PritaTiaBridge(string root, string sessionId)
        {
            Root = root ?? DefaultRoot();
            string id = Clean(sessionId);
            SessionId = id.Length > 0 ? id : "chart";
        }

        string SessionDir
        {
            get { return Path.Combine(Root, SessionId); }
        }

        /// <summary>
        /// <c>&lt;ApplicationData&gt;/MetaQuotes/Terminal/Common/Files/PritaTiaBridge</c>, the
        /// folder the Manager's Bridge reads.
        /// </summary>
        public static string DefaultRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "MetaQuotes", "Terminal", "Common", "Files", "PritaTiaBridge");
        }

        /// <summary>Creates the session folder and sets <see cref="Ready"/>; false when it cannot.</summary>
        public bool Init()
        {
            try
            {
                Directory.CreateDirectory(SessionDir);
                Ready = true;
            }
            catch (Exception)
            {
                Ready = false;
            }
            return Ready;
        }

        /// <summary>Clears <see cref="Ready"/> and removes the session folder.</summary>
        public void Deinit()
        {
            Ready = false;
            try
            {
                if (Directory.Exists(SessionDir)) Directory.Delete(SessionDir, true);
            }
            catch (Exception) { }
        }

        /// <summary>Replaces <c>state.txt</c> with <paramref name="text"/>; false when not ready or the write failed.</summary>
        public bool Publish(string text)
        {
            if (!Ready) return false;
            try
            {
                // The folder is made again if a sweep removed it.
                Directory.CreateDirectory(SessionDir);
                return WriteAtomic(Path.Combine(SessionDir, StateFile), text ?? "");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The complete <c>req_*.txt</c> of this session, oldest first; each file taken is
        /// deleted. A file without <c>end=1</c> is left for a later poll.
        /// </summary>
        public List<PritaTiaRequest> Poll()
        {
            List<PritaTiaRequest> list = new List<PritaTiaRequest>();
            if (!Ready || !Directory.Exists(SessionDir)) return list;

            List<FileInfo> files = new List<FileInfo>();
            try
            {
                foreach (FileInfo f in new DirectoryInfo(SessionDir).GetFiles("req_*.txt"))
                    if (f.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) files.Add(f);
            }
            catch (Exception) { return list; }
            files.Sort((a, b) => a.LastWriteTimeUtc != b.LastWriteTimeUtc
                ? a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc)
                : string.CompareOrdinal(a.Name, b.Name));

            foreach (FileInfo f in files)
            {
                Dictionary<string, string> kv = ReadKeyValues(f.FullName);
                if (kv == null) continue;

                PritaTiaRequest r = new PritaTiaRequest();
                string fromName = f.Name.Substring(4, f.Name.Length - 8);
                r.Id = Get(kv, "id", fromName);
                r.Cmd = Get(kv, "cmd", "");
                long ts;
                r.Ts = long.TryParse(Get(kv, "ts", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out ts) ? ts : 0;
                r.Symbol = Get(kv, "symbol", "");
                r.Risk = Get(kv, "risk", "");

                try { File.Delete(f.FullName); }
                catch (Exception) { continue; } // not taken: another reader may have it
                list.Add(r);
            }
            return list;
        }

        /// <summary>Writes <c>res_&lt;id&gt;.txt</c> with id, ok (1/0), msg and ticket.</summary>
        public bool Respond(string id, bool ok, string msg, string ticket)
        {
            string clean = Clean(id);
            if (clean.Length == 0) return false;
            StringBuilder sb = new StringBuilder();
            sb.Append("id=").Append(OneLine(id)).Append('\n');
            sb.Append("ok=").Append(ok ? "1" : "0").Append('\n');
            sb.Append("msg=").Append(OneLine(msg)).Append('\n');
            sb.Append("ticket=").Append(OneLine(ticket)).Append('\n');
            sb.Append("end=1\n");
            try
            {
                Directory.CreateDirectory(SessionDir);
                return WriteAtomic(Path.Combine(SessionDir, "res_" + clean + ".txt"), sb.ToString());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the session folders under <see cref="DefaultRoot"/> whose <c>state.txt</c> is
        /// older than <paramref name="seconds"/>, or missing.
        /// </summary>
        public static int SweepStale(int seconds)
        {
            return SweepStale(DefaultRoot(), seconds);
        }

        internal static int SweepStale(string root, int seconds)
        {
            int removed = 0;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-Math.Max(0, seconds));
            foreach (string dir in Directory.GetDirectories(root))
            {
                try
                {
                    string state = Path.Combine(dir, StateFile);
                    if (File.Exists(state) && File.GetLastWriteTimeUtc(state) >= cutoff) continue;
                    Directory.Delete(dir, true);
                    removed++;
                }
                catch (Exception) { }
            }
            return removed;
        }

        /// <summary>Letters, digits, '-' and '_' kept, anything else turned into '_'.</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary><paramref name="value"/> with <paramref name="digits"/> decimals, invariant culture; "0" for NaN or infinity.</summary>
        public static string D(double value, int digits)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
            int d = Math.Max(0, Math.Min(15, digits));
            return value.ToString("F" + d.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>Now as Unix seconds UTC.</summary>
        public static long NowUtc()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        static string OneLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        }

        static string Get(Dictionary<string, string> kv, string key, string fallback)
        {
            string v;
            return kv.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>The keys of a complete file, or null when it is unreadable or has no end=1.</summary>
        static Dictionary<string, string> ReadKeyValues(string path)
        {
            string text;
            try { text = File.ReadAllText(path, Utf8); }
            catch (Exception) { return null; }

            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.Ordinal);
            bool complete = false;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1);
                if (key == "end" && value.Trim() == "1") complete = true;
                kv[key] = value;
            }
            return complete ? kv : null;
        }

        /// <summary>Writes NAME.tmp, then moves it over NAME, so a reader never sees half a file.</summary>
        static bool WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, Utf8);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return true;
        }
    }
}
