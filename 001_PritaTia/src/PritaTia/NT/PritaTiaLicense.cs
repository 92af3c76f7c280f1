#if NET5_0_OR_GREATER
#nullable disable
#endif
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

[assembly: InternalsVisibleTo("PritaTia.Tests")]
[assembly: InternalsVisibleTo("JalveTor.Tests")]

namespace PritaTia.NT
{
    /// <summary>What <see cref="PritaTiaLicense.Load(int)"/> found.</summary>
    public sealed class PritaTiaLicenseInfo
    {
        /// <summary>The first check the token failed, or Valid.</summary>
        public PritaTiaLicenseState State { get; internal set; }
        /// <summary>Short upper-case status for the card and the log.</summary>
        public string StatusText { get; internal set; }
        /// <summary>The token file that was read.</summary>
        public string TokenPath { get; internal set; }
        /// <summary>The plan of a valid token; empty otherwise.</summary>
        public string Plan { get; internal set; }

        /// <summary>True only for a Valid token.</summary>
        public bool IsValid
        {
            get { return State == PritaTiaLicenseState.Valid; }
        }
    }

    /// <summary>
    /// Reads the licence token <c>PritaTia.lic</c> that the Manager writes:
    /// <c>OSSK1.&lt;claims&gt;.&lt;signature&gt;</c>, base64url without padding, signed with
    /// RSA PKCS#1 v1.5 SHA-256 over the ASCII text <c>OSSK1.&lt;claims&gt;</c>.
    /// </summary>
    public static class PritaTiaLicense
    {
        const string Prefix = "OSSK1";
        const string FileName = "PritaTia.lic";

        /// <summary>
        /// The token in the shared folder, checked in the order of
        /// <see cref="PritaTiaLicenseState"/>. <paramref name="graceDays"/> days past the expiry
        /// still count as valid.
        /// </summary>
        public static PritaTiaLicenseInfo Load(int graceDays)
        {
            return Check(graceDays, DefaultTokenPath(), null);
        }

        /// <summary>The same check as <see cref="Load(int)"/> on another file.</summary>
        internal static PritaTiaLicenseInfo Load(int graceDays, string path)
        {
            return Check(graceDays, path, null);
        }

        /// <summary>Tests only: the check with a public key the test made itself.</summary>
        internal static PritaTiaLicenseInfo Load(int graceDays, string path, RSAParameters publicKey)
        {
            return Check(graceDays, path, publicKey);
        }

        /// <summary><c>&lt;ApplicationData&gt;/MetaQuotes/Terminal/Common/Files/PritaTia.lic</c>, the Manager's LicenseStore.TokenPath.</summary>
        static string DefaultTokenPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "MetaQuotes", "Terminal", "Common", "Files", FileName);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 machine id as 64 upper-case hex chars; the machine id is
        /// MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography, else the machine name.
        /// </summary>
        public static string DeviceHash()
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(MachineId()));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        static string MachineId()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(guid)) return guid;
                }
            }
            catch (Exception) { /* no registry here */ }
            return Environment.MachineName;
        }

        /// <summary>The vendor's public key for <paramref name="kid"/>. These sources hold none.</summary>
        static RSAParameters? VendorKey(long kid)
        {
            return null;
        }

        static PritaTiaLicenseInfo Check(int graceDays, string path, RSAParameters? testKey)
        {
            PritaTiaLicenseInfo info = new PritaTiaLicenseInfo();
            info.TokenPath = path ?? "";
            info.Plan = "";

            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Done(info, PritaTiaLicenseState.Missing);

            string token;
            try { token = FirstLine(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Exception) { return Done(info, PritaTiaLicenseState.Unreadable); }

            string[] parts = token.Split('.');
            if (parts.Length != 3 || parts[0] != Prefix) return Done(info, PritaTiaLicenseState.Malformed);
            byte[] claimsJson = FromB64Url(parts[1]);
            byte[] signature = FromB64Url(parts[2]);
            Claims claims = claimsJson == null ? null : ParseClaims(claimsJson);
            if (signature == null || signature.Length == 0 || claims == null
                || claims.Exp == null || string.IsNullOrEmpty(claims.Dev))
                return Done(info, PritaTiaLicenseState.Malformed);

            RSAParameters? key = testKey ?? VendorKey(claims.Kid);
            if (key == null || !Verify(key.Value, Encoding.ASCII.GetBytes(Prefix + "." + parts[1]), signature))
                return Done(info, PritaTiaLicenseState.BadSignature);

            long grace = Math.Max(0, Math.Min(36500, graceDays)) * 86400L;
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - grace > claims.Exp.Value)
                return Done(info, PritaTiaLicenseState.Expired);

            if (!string.Equals(claims.Dev.Trim(), DeviceHash(), StringComparison.OrdinalIgnoreCase))
                return Done(info, PritaTiaLicenseState.WrongDevice);

            info.Plan = string.IsNullOrEmpty(claims.Plan) ? "pro" : claims.Plan;
            return Done(info, PritaTiaLicenseState.Valid);
        }

        static PritaTiaLicenseInfo Done(PritaTiaLicenseInfo info, PritaTiaLicenseState state)
        {
            info.State = state;
            switch (state)
            {
                case PritaTiaLicenseState.Missing:      info.StatusText = "NOT ACTIVATED"; break;
                case PritaTiaLicenseState.Unreadable:   info.StatusText = "UNREADABLE"; break;
                case PritaTiaLicenseState.Malformed:    info.StatusText = "INVALID TOKEN"; break;
                case PritaTiaLicenseState.BadSignature: info.StatusText = "BAD SIGNATURE"; break;
                case PritaTiaLicenseState.Expired:      info.StatusText = "EXPIRED"; break;
                case PritaTiaLicenseState.WrongDevice:  info.StatusText = "OTHER PC"; break;
                default:                                info.StatusText = "LICENSED"; break;
            }
            return info;
        }

        static string FirstLine(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length > 0) return t;
            }
            return "";
        }

        /// <summary>Base64url without padding, or null when it is not that.</summary>
        static byte[] FromB64Url(string s)
        {
            if (s.Length % 4 == 1) return null;
            foreach (char c in s)
            {
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!ok) return null;
            }
            string t = s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4);
            try { return Convert.FromBase64String(t); }
            catch (FormatException) { return null; }
        }

        static Claims ParseClaims(byte[] json)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(json))
                    return new DataContractJsonSerializer(typeof(Claims)).ReadObject(ms) as Claims;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static bool Verify(RSAParameters key, byte[] data, byte[] signature)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(key);
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The claims the indicator reads; others are ignored.</summary>
        [DataContract]
        internal sealed class Claims
        {
            [DataMember(Name = "plan")] public string Plan;
            [DataMember(Name = "exp")] public long? Exp;
            [DataMember(Name = "dev")] public string Dev;
            [DataMember(Name = "kid")] public long Kid;
        }
    }
}
