using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace JalveTor.Core
{
    /// <summary>
    /// Reads and writes the licence token (<c>PritaTia.lic</c>).
    ///
    /// The token lives in the shared licence folder (<see cref="CommonFiles"/>),
    /// which is where the platform panels read it from.
    ///
    /// The token is also mirrored to <see cref="NeutralDir"/> for other tools.
    /// The shared folder remains the one place the token is read from.
    /// </summary>
    public static class LicenseStore
    {
        public const string FileName = "PritaTia.lic";

        /// <summary>
        /// Licence display sidecar. The signed token carries only the
        /// machine-facing fields, so the display data (holder name, email,
        /// product and duration) lives next to it. It is a DISPLAY copy (see
        /// <see cref="LicenseDisplay"/>): <see cref="ReadDisplay"/> only shows
        /// it when it matches the token in use, and a mismatched or missing
        /// one simply shows nothing.
        /// </summary>
        public const string DisplayFileName = "PritaTia-License.json";

        /// <summary>
        /// Earliest plausible real expiry: 2000-01-01T00:00:00Z. Anything
        /// earlier is a forged or corrupt value, never a real licence date.
        /// </summary>
        public const long MinUnixSeconds = 946_684_800L;

        /// <summary>
        /// Latest plausible real expiry: 2100-01-01T00:00:00Z. Far enough ahead
        /// of any real licence, close enough to stop an absurd value reaching
        /// DateTimeOffset.FromUnixTimeSeconds and throwing.
        /// </summary>
        public const long MaxUnixSeconds = 4_102_444_800L;

        /// <summary>
        /// A small note left next to the token (in the shared folder and in the
        /// neutral copy) telling a purchaser where to go. It carries no secret,
        /// so it is safe there.
        /// </summary>
        public const string SupportFileName = "PritaTia-Support.txt";

        private const string SupportBody =
            "PritaTia - support contacts\r\n" +
            "==============================\r\n" +
            "\r\n" +
            "Your license file (PritaTia.lic) is in this folder. Do not edit, rename\r\n" +
            "or move it: the calculator verifies it byte-for-byte.\r\n" +
            "\r\n" +
            "Support      : support@vendor.example\r\n" +
            "Help desk    : help@vendor.example\r\n" +
            "Website      : vendor.example\r\n" +
            "\r\n" +
            "When you write, please include:\r\n" +
            "  - your license key (OSSK-XXXX-XXXX-XXXX-XXXX)\r\n" +
            "  - the PritaTia Manager version (About window)\r\n" +
            "  - your platform (MT4 / MT5 / cTrader) and what happened\r\n" +
            "\r\n" +
            "PritaTia Software, part of the Example group.\r\n";

        /// <summary>
        /// The shared licence folder - see TerminalScanner.CommonFilesPath.
        /// </summary>
        public static string CommonFiles => TerminalScanner.CommonFilesPath;

        public static string TokenPath => Path.Combine(CommonFiles, FileName);

        /// <summary>
        /// A neutral, per-user copy of the licence under the application data
        /// folder. This is a MIRROR for other tools, not what is read back.
        /// </summary>
        public static string NeutralDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PritaTia");

        public static string NeutralTokenPath => Path.Combine(NeutralDir, FileName);

        /// <summary>
        /// Install the token in the shared folder AND in the neutral mirror.
        /// Writes UTF-8 without BOM, with a trailing newline.
        /// </summary>
        public static void WriteToken(string token)
        {
            string t = (token ?? string.Empty).Trim();
            if (t.Length == 0) throw new ArgumentException("empty token", nameof(token));

            Directory.CreateDirectory(CommonFiles);
            var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            File.WriteAllText(TokenPath, t + "\n", utf8NoBom);

            WriteNeutralToken(t, utf8NoBom);
            WriteSupportNote();
        }

        /// <summary>Path of the display sidecar in the shared licence folder.</summary>
        public static string DisplayPath =>
            Path.Combine(CommonFiles, DisplayFileName);

        /// <summary>
        /// Whether <paramref name="unixSeconds"/> falls inside
        /// <see cref="MinUnixSeconds"/>..<see cref="MaxUnixSeconds"/>.
        /// </summary>
        public static bool InUnixBounds(long unixSeconds) =>
            unixSeconds >= MinUnixSeconds && unixSeconds <= MaxUnixSeconds;

        /// <summary>
        /// Converts a Unix-seconds value to a UTC <see cref="DateTime"/>, or
        /// returns null when it is missing or out of bounds.
        /// </summary>
        public static DateTime? ToUtcOrNull(long? unixSeconds)
        {
            if (unixSeconds is null) return null;
            long secs = unixSeconds.Value;
            if (!InUnixBounds(secs)) return null;
            return DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime;
        }

        /// <summary>
        /// Writes the display sidecar. Best-effort and never throws: a failed
        /// write only means no display data is shown later.
        /// </summary>
        public static void WriteDisplay(LicenseDisplay display)
        {
            try
            {
                Directory.CreateDirectory(CommonFiles);
                string json = JsonSerializer.Serialize(display);
                var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                File.WriteAllText(DisplayPath, json, utf8NoBom);
            }
            catch (Exception) { /* best-effort, see above */ }
        }

        /// <summary>
        /// Reads the display sidecar, validating it against the token it claims
        /// to describe before returning it -- a display copy left over from a
        /// previous licence or a hand-crafted file must never be able to show
        /// names or dates that don't belong to the token actually in use.
        /// <paramref name="info"/> is normally <see cref="ParseToken"/> over
        /// whatever <see cref="ReadToken"/> returned. Never throws: any problem
        /// just returns null.
        /// </summary>
        public static LicenseDisplay? ReadDisplay(TokenInfo? info)
        {
            try
            {
                if (info == null || !File.Exists(DisplayPath)) return null;

                string json = File.ReadAllText(DisplayPath);
                LicenseDisplay? d = JsonSerializer.Deserialize<LicenseDisplay>(json);
                if (d == null) return null;

                // Must actually correspond to the live token: every signed
                // field is compared, so a replaced or hand-edited sidecar
                // fails closed rather than displaying itself.
                if (d.Kid != info.Kid || d.Exp != info.Exp || d.Iat != info.Iat) return null;
                if (!string.Equals(d.Dev, info.Dev, StringComparison.Ordinal)) return null;

                // Re-validate every untrusted string before anything can print
                // it -- this data lives in a plain JSON file anyone can edit,
                // and deserialization itself never validates.
                return d with
                {
                    Holder = CleanHolder(d.Holder),
                    CustomerEmail = CleanEmail(d.CustomerEmail),
                    Product = CleanProductId(d.Product),
                    ProductName = CleanLabel(d.ProductName),
                    DurationKind = CleanDurationKind(d.DurationKind),
                    DurationDays = CleanDurationDays(d.DurationDays),
                };
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Clean a display-only email before it is stored or rendered: strip
        /// control characters and trim, then reject it if it is empty, longer
        /// than 254 characters, contains any whitespace, doesn't look like an
        /// address, or carries a key-shaped fragment.
        /// </summary>
        public static string? CleanEmail(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var builder = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c >= 0x20 && c != 0x7F) builder.Append(c);
            }
            string cleaned = builder.ToString().Trim();
            if (cleaned.Length == 0 || cleaned.Length > 254) return null;

            // Reject any embedded internal whitespace outright.
            for (int j = 0; j < cleaned.Length; j++)
            {
                if (char.IsWhiteSpace(cleaned[j])) return null;
            }

            if (!LooksLikeEmail(cleaned)) return null;
            if (ContainsKeyFragment(cleaned)) return null;
            return cleaned;
        }

        private static bool LooksLikeEmail(string s)
        {
            int at = s.IndexOf('@');
            if (at <= 0) return false;                       // needs a non-empty local part
            if (s.IndexOf('@', at + 1) >= 0) return false;   // exactly one '@'

            int dot = s.LastIndexOf('.');
            if (dot <= at + 1) return false;                 // needs a dot after the '@' (a domain + TLD)
            if (dot == s.Length - 1) return false;           // ...and at least one char after that dot
            return true;
        }

        /// <summary>
        /// Whether `s` contains a licence-key-shaped fragment: "OSSK" (case
        /// insensitive), an optional hyphen, then four ASCII letters or
        /// digits -- a pasted key has no business inside an email.
        /// </summary>
        private static bool ContainsKeyFragment(string s)
        {
            const string anchor = "OSSK";
            for (int i = 0; i + anchor.Length + 4 <= s.Length; i++)
            {
                if (!MatchesOsskAt(s, i)) continue;
                int j = i + anchor.Length;
                if (s[j] == '-') j++;              // optional single separator
                if (j + 4 > s.Length) continue;
                bool ok = true;
                for (int k = j; k < j + 4; k++)
                {
                    char c = s[k];
                    bool alnum = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
                    if (!alnum) { ok = false; break; }
                }
                if (ok) return true;
            }
            return false;
        }

        private static bool MatchesOsskAt(string s, int i)
        {
            return char.ToUpperInvariant(s[i]) == 'O'
                && char.ToUpperInvariant(s[i + 1]) == 'S'
                && char.ToUpperInvariant(s[i + 2]) == 'S'
                && char.ToUpperInvariant(s[i + 3]) == 'K';
        }

        /// <summary>
        /// Sanitise a single-line display label (e.g. the product name) for
        /// display: turn control characters into spaces and collapse
        /// space/tab runs. Returns null when empty or longer than
        /// <paramref name="max"/>.
        /// </summary>
        public static string? CleanLabel(string? raw, int max = 40)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var builder = new StringBuilder();
            char c;
            for (int i = 0; i < raw.Length; i++)
            {
                c = raw[i];
                if (c < 0x20 || c == 0x7F) builder.Append(' ');
                else builder.Append(c);
            }
            string joined = string.Join(
                " ",
                builder.ToString().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            if (joined.Length == 0 || joined.Length > max) return null;
            return joined;
        }

        /// <summary>
        /// Validate a raw <c>product</c> identifier before it is stored or
        /// rendered. This rejects rather than mangles: ids are lowercase
        /// letters, digits and (not first) underscores, 2-64 chars.
        /// </summary>
        public static string? CleanProductId(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string trimmed = raw.Trim();
            if (trimmed.Length < 2 || trimmed.Length > 64) return null;
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (i > 0 && c == '_');
                if (!ok) return null;
            }
            return trimmed;
        }

        /// <summary>
        /// Validate a raw <c>duration.kind</c> discriminator -- "days" or
        /// "perpetual" only; anything else collapses to "unknown".
        /// </summary>
        public static string CleanDurationKind(string? raw)
        {
            string s = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return s == "days" || s == "perpetual" ? s : "unknown";
        }

        /// <summary>
        /// Accept a raw <c>duration.days</c> count only inside a plausible
        /// window: at least 1 day and at most 100 years. Anything else
        /// (null, zero, negative, or absurdly large) becomes null.
        /// </summary>
        public static int? CleanDurationDays(int? raw)
        {
            if (raw is int d && d >= 1 && d <= 36_500) return d;
            return null;
        }

        /// <summary>
        /// Sanitise a display-only account-holder label before it is stored or
        /// rendered: strip control characters, collapse space/tab runs, and
        /// reject anything that looks like an email or a licence key (someone
        /// pasting the activation key into the name box by accident).
        /// </summary>
        public static string? CleanHolder(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var builder = new StringBuilder();
            char c;
            for (int i = 0; i < raw.Length; i++)
            {
                c = raw[i];
                if (c >= 0x20 && c != 0x7F) builder.Append(c);
            }

            // Collapse runs of ' ' or '\t' into single spaces.
            string collapsed = string.Join(
                " ",
                builder.ToString().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            if (collapsed.Length == 0 || collapsed.Length > 80) return null;

            if (collapsed.Contains('@')) return null;     // no emails here
            if (ContainsKeyShape(collapsed)) return null;

            // Needs at least one letter -- not just punctuation/symbols.
            bool hasLetter = false;
            foreach (char ch in collapsed)
            {
                if (char.IsLetter(ch))
                {
                    hasLetter = true;
                    break;
                }
            }
            if (!hasLetter) return null;

            return collapsed;
        }

        /// <summary>True if a string looks like it contains a licence key:
        /// an embedded "OSSK-"/"OSSK " run, or three or more alphanumeric
        /// pieces of at least four characters in a row, split by hyphens,
        /// spaces, dots or underscores.</summary>
        private static bool ContainsKeyShape(string s)
        {
            string upper = s.ToUpperInvariant();
            if (upper.Contains("OSSK-") || upper.Contains("OSSK ")) return true;

            int run = 0;
            string[] pieces = upper.Split(new[] { '-', ' ', '.', '_' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in pieces)
            {
                // A piece this short breaks the run.
                if (p.Length < 4)
                {
                    run = 0;
                    continue;
                }
                bool alnum = true;
                foreach (char c in p)
                {
                    if (!char.IsLetterOrDigit(c))
                    {
                        alnum = false;
                        break;
                    }
                }
                run = alnum ? run + 1 : 0;
                if (run >= 3) return true;
            }
            return false;
        }

        /// <summary>
        /// Write <see cref="SupportFileName"/> next to the token in both the
        /// shared licence folder and the neutral copy, so a purchaser can tell
        /// where to turn for support.
        /// </summary>
        public static void EnsureSupportNote() => WriteSupportNote();

        private static void WriteSupportNote()
        {
            var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            try
            {
                File.WriteAllText(Path.Combine(CommonFiles, SupportFileName), SupportBody, utf8NoBom);
            }
            catch (Exception) { }

            try
            {
                Directory.CreateDirectory(NeutralDir);
                File.WriteAllText(Path.Combine(NeutralDir, SupportFileName), SupportBody, utf8NoBom);
            }
            catch (Exception) { }
        }

        private static void WriteNeutralToken(string t, UTF8Encoding utf8NoBom)
        {
            try
            {
                Directory.CreateDirectory(NeutralDir);
                File.WriteAllText(NeutralTokenPath, t + "\n", utf8NoBom);
            }
            catch (Exception) { /* best-effort mirror */ }
        }

        /// <summary>
        /// Read the token from the shared licence folder: the first non-empty
        /// line, trimmed, or null when missing or unreadable.
        /// </summary>
        public static string? ReadToken()
        {
            try
            {
                if (!File.Exists(TokenPath)) return null;
                foreach (string line in File.ReadAllLines(TokenPath))
                {
                    string t = line.Trim();
                    if (t.Length > 0) return t;
                }
            }
            catch (Exception) { /* unreadable is treated as missing */ }
            return null;
        }

        /// <summary>Remove our token, its mirror and the display sidecar.</summary>
        public static bool DeleteToken()
        {
            bool ok = true;
            try
            {
                if (File.Exists(TokenPath)) File.Delete(TokenPath);
            }
            catch (Exception) { ok = false; }
            try
            {
                if (File.Exists(NeutralTokenPath)) File.Delete(NeutralTokenPath);
            }
            catch (Exception) { }
            // Best-effort: a leftover display sidecar wouldn't match a later
            // token anyway.
            try
            {
                if (File.Exists(DisplayPath)) File.Delete(DisplayPath);
            }
            catch (Exception) { }
            return ok;
        }

        /// <summary>The token's declared expiry, or null if it can't be parsed or
        /// reports an expiry outside <see cref="MinUnixSeconds"/>..<see cref="MaxUnixSeconds"/>.</summary>
        public static DateTime? TokenExpiryUtc()
        {
            var info = ParseToken(ReadToken());
            if (info is null) return null;
            return ToUtcOrNull(info.Exp);
        }

        /// <summary>
        /// Read a token's claims WITHOUT any key material. This is display-only
        /// introspection -- it can tell a purchaser what their token says,
        /// never whether its signature holds.
        /// </summary>
        public static TokenInfo? ParseToken(string? token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return null;
                string[] parts = token.Trim().Split('.');
                if (parts.Length != 3 || parts[0] != "OSSK1") return null;

                string json = Encoding.UTF8.GetString(FromB64Url(parts[1]));
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;

                string plan = root.TryGetProperty("plan", out var p) ? p.GetString() ?? "pro" : "pro";
                long exp = root.TryGetProperty("exp", out var e) && e.TryGetInt64(out long ev) ? ev : 0L;
                string dev = root.TryGetProperty("dev", out var d) ? d.GetString() ?? "" : "";
                string name = root.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "";
                long kid = root.TryGetProperty("kid", out var k) && k.TryGetInt64(out long kv) ? kv : 0L;
                long iat = root.TryGetProperty("iat", out var ia) && ia.TryGetInt64(out long iav) ? iav : 0L;

                var tags = new System.Collections.Generic.List<string>();
                if (root.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in t.EnumerateArray())
                    {
                        string? s = el.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) tags.Add(s!);
                    }
                }
                return new TokenInfo(plan, exp, dev, tags, name, kid, iat);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] FromB64Url(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                case 1: throw new FormatException("bad base64url length");
            }
            return Convert.FromBase64String(t);
        }
    }
}
