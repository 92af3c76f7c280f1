/*
 * Checks the licence token store: writing, parsing and deleting a token, the display sidecar that
 * is tied to one token, and the cleaners for holder names and emails. Token builds a string of the
 * form OSSK1.<claims as unpadded base64url>.c2ln, and the test expects ParseToken to accept it
 * with that fixed last part.
 */
using System.Text;
using JalveTor.Core;

namespace JalveTor.Tests;

public class LicenseStoreTests
{
    /// <summary>
    /// The standard Base64 text becomes base64url: padding is trimmed, + becomes - and / becomes _.
    /// </summary>
    internal static string Token(string claimsJson) =>
        "OSSK1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claimsJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";

    [Fact]
    public void Token_and_display_sidecar_read_back_as_the_status_reads_them()
    {
        // The claims plan, exp, dev, kid and t are expected back as Plan, Exp, Dev, Kid and
        // Terminals.
        LicenseStore.WriteToken(Token("{\"plan\":\"pro\",\"exp\":4000000000,\"dev\":\"ABC\",\"n\":\"x1\",\"kid\":3,\"iat\":1700000000,\"t\":[\"MT5\"]}"));
        var info = LicenseStore.ParseToken(LicenseStore.ReadToken());
        Assert.NotNull(info);
        Assert.Equal(("pro", 4000000000L, "ABC", 3L), (info!.Plan, info.Exp, info.Dev, info.Kid));
        Assert.Equal(new[] { "MT5" }, info.Terminals);

        LicenseStore.WriteDisplay(new LicenseDisplay(3, "ABC", 1700000000, 4000000000, "pro", "days", "active",
            "Ann Lee", "licenses", 4100000000, CustomerEmail: "ann@example.com"));
        var shown = LicenseStore.ReadDisplay(info);
        // DurationKind was written as days but is expected back as unknown.
        Assert.Equal(("Ann Lee", "ann@example.com", "unknown"), (shown!.Holder, shown.CustomerEmail, shown.DurationKind));

        // A sidecar written for another token is never shown.
        Assert.Null(LicenseStore.ReadDisplay(info with { Exp = info.Exp + 1 }));
        // DeleteToken reports true when it removed a token, and afterwards ReadToken gives null.
        Assert.True(LicenseStore.DeleteToken());
        Assert.Null(LicenseStore.ReadToken());
    }

    /// <summary>
    /// Refused are an empty string, a different prefix, and a middle part that is not valid
    /// base64url.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("OSSK2.e30.c2ln")]
    [InlineData("OSSK1.!!.c2ln")]
    public void ParseToken_refuses_what_is_not_a_token(string token) => Assert.Null(LicenseStore.ParseToken(token));

    [Fact]
    public void Cleaners_refuse_keys_and_bad_emails()
    {
        // Strings shaped like a licence key or an email are refused as holder names, while runs of
        // spaces and tabs collapse to one space and the ends are trimmed.
        Assert.Null(LicenseStore.CleanHolder("OSSK-AB12-CD34-EF56-GH78"));
        Assert.Null(LicenseStore.CleanHolder("a@b.com"));
        Assert.Equal("Ann Lee", LicenseStore.CleanHolder("  Ann \t Lee "));
        // An address with no dot in its domain is refused, as is one beginning with ossk; a valid
        // one comes back trimmed.
        Assert.Null(LicenseStore.CleanEmail("ann@example"));
        Assert.Null(LicenseStore.CleanEmail("ossk1234@example.com"));
        Assert.Equal("ann@example.com", LicenseStore.CleanEmail(" ann@example.com "));
    }
}
