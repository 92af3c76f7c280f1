using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PritaTia.NT;
using Xunit;

namespace PritaTia.Tests
{
    public class LicenseTests : TempDir
    {
        // The test's own key pair; the indicator holds no key, only the internal overload takes one.
        static readonly RSA Key = new RSACryptoServiceProvider(2048);
        static readonly RSAParameters Pub = Key.ExportParameters(false);
        static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static string B64(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        string Token(string claims, RSA signer)
        {
            string head = "OSSK1." + B64(Encoding.UTF8.GetBytes(claims));
            byte[] sig = signer.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return head + "." + B64(sig);
        }

        static string Claims(long exp, string dev, string plan = "pro")
        {
            return "{\"plan\":\"" + plan + "\",\"exp\":" + exp + ",\"dev\":\"" + dev + "\",\"n\":\"x\",\"kid\":1,\"iat\":" + Now + ",\"t\":[\"a\"]}";
        }

        string Write(string token)
        {
            File.WriteAllText(In("PritaTia.lic"), token + "\n");
            return In("PritaTia.lic");
        }

        [Fact]
        public void No_token_file_is_Missing()
        {
            PritaTiaLicenseInfo info = PritaTiaLicense.Load(0, In("PritaTia.lic"));
            Assert.Equal(PritaTiaLicenseState.Missing, info.State);
            Assert.False(info.IsValid);
            Assert.Equal(In("PritaTia.lic"), info.TokenPath);
        }

        [Theory]
        [InlineData("not a token")]
        [InlineData("OSSK2.e30.AAAA")]
        [InlineData("OSSK1.e30=.AAAA")]
        [InlineData("OSSK1.bm90IGpzb24.AAAA")]                // "not json"
        [InlineData("OSSK1.eyJkZXYiOiJBQiJ9.AAAA")]           // {"dev":"AB"}: no exp
        [InlineData("OSSK1.eyJleHAiOjEsImRldiI6IkFCIn0.A")]   // bad signature base64
        public void A_token_not_of_the_format_is_Malformed(string token)
        {
            Assert.Equal(PritaTiaLicenseState.Malformed, PritaTiaLicense.Load(0, Write(token), Pub).State);
        }

        [Fact]
        public void A_token_signed_with_a_key_the_indicator_does_not_hold_is_BadSignature()
        {
            string path = Write(Token(Claims(Now + 86400, PritaTiaLicense.DeviceHash()), Key));
            Assert.Equal(PritaTiaLicenseState.BadSignature, PritaTiaLicense.Load(365, path).State);

            RSA other = new RSACryptoServiceProvider(2048);
            Assert.Equal(PritaTiaLicenseState.BadSignature, PritaTiaLicense.Load(0, path, other.ExportParameters(false)).State);
        }

        [Fact]
        public void An_expired_token_is_Expired_but_still_valid_inside_the_grace_days()
        {
            string path = Write(Token(Claims(Now - 2 * 86400, PritaTiaLicense.DeviceHash()), Key));
            Assert.Equal(PritaTiaLicenseState.Expired, PritaTiaLicense.Load(0, path, Pub).State);
            Assert.True(PritaTiaLicense.Load(3, path, Pub).IsValid);
        }

        [Fact]
        public void A_token_for_another_device_is_WrongDevice()
        {
            string path = Write(Token(Claims(Now + 86400, new string('A', 64)), Key));
            Assert.Equal(PritaTiaLicenseState.WrongDevice, PritaTiaLicense.Load(0, path, Pub).State);
        }

        [Fact]
        public void A_good_token_for_this_device_is_Valid_with_its_plan()
        {
            string path = Write(Token(Claims(Now + 86400, PritaTiaLicense.DeviceHash().ToLowerInvariant(), "elite"), Key));
            PritaTiaLicenseInfo info = PritaTiaLicense.Load(0, path, Pub);
            Assert.True(info.IsValid);
            Assert.Equal(PritaTiaLicenseState.Valid, info.State);
            Assert.Equal("elite", info.Plan);
        }
    }
}
