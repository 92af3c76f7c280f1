using System.Collections.Generic;

namespace JalveTor.Core;

public sealed record TokenInfo
{
    public string Plan { get; init; }
    public long Exp { get; init; }
    public string Dev { get; init; }
    /// <summary>
    /// Assigned as given, so whatever list the caller passes is exposed here.
    /// </summary>
    public IReadOnlyList<string> Terminals { get; init; }
    public string Nonce { get; init; }
    public long Kid { get; init; }
    public long Iat { get; init; }

    /// <summary>
    /// Kid and Iat default to 0 when omitted, so 0 is the only sign a caller did not supply them.
    /// </summary>
    public TokenInfo(
        string Plan,
        long Exp,
        string Dev,
        IReadOnlyList<string> Terminals,
        string Nonce,
        long Kid = 0,
        long Iat = 0)
    {
        this.Plan = Plan;
        this.Exp = Exp;
        this.Dev = Dev;
        this.Terminals = Terminals;
        this.Nonce = Nonce;
        this.Kid = Kid;
        this.Iat = Iat;
    }
}

/// <summary>라이선스 조회 표시용.</summary>
public sealed record LicenseDisplay
{
    public long Kid { get; init; }
    public string? Dev { get; init; }
    public long Iat { get; init; }
    public long Exp { get; init; }
    public string? Plan { get; init; }
    public string? ExpKind { get; init; }
    /// <summary>
    /// Status is the only string field typed non-nullable here.
    /// </summary>
    public string Status { get; init; }
    public string? Holder { get; init; }
    public string? Source { get; init; }
    /// <summary>
    /// Nullable, unlike Exp, so a missing license expiry shows as null rather than 0.
    /// </summary>
    public long? LicenseExpiresAt { get; init; }

    // ── 선택 필드 (null 허용) ──────────────────────────────────────
    public string? Product { get; init; }
    public string? ProductName { get; init; }
    public string? DurationKind { get; init; }
    public int? DurationDays { get; init; }
    public string? CustomerEmail { get; init; }

    /// <summary>
    /// The last five parameters default to null, so callers that pass only the first ten still
    /// compile and leave those fields unset.
    /// </summary>
    public LicenseDisplay(
        long Kid,
        string? Dev,
        long Iat,
        long Exp,
        string? Plan,
        string? ExpKind,
        string Status,
        string? Holder,
        string? Source,
        long? LicenseExpiresAt,
        string? Product = null,
        string? ProductName = null,
        string? DurationKind = null,
        int? DurationDays = null,
        string? CustomerEmail = null)
    {
        this.Kid = Kid;
        this.Dev = Dev;
        this.Iat = Iat;
        this.Exp = Exp;
        this.Plan = Plan;
        this.ExpKind = ExpKind;
        this.Status = Status;
        this.Holder = Holder;
        this.Source = Source;
        this.LicenseExpiresAt = LicenseExpiresAt;
        this.Product = Product;
        this.ProductName = ProductName;
        this.DurationKind = DurationKind;
        this.DurationDays = DurationDays;
        this.CustomerEmail = CustomerEmail;
    }
}
