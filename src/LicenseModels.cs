/*
 * Immutable records passed between the manager and the service: the status shown to the product,
 * the machine limit, the signed payload and its compact form, the verification outcome and offline
 * request data.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FortuneKit.Licensing;

/// <summary>
/// ライセンス状態。
/// </summary>
public sealed record LicenseStatus(bool IsActivated, string Edition, string Detail, DateTimeOffset? IssuedAt)
{
    /// <summary>ライセンスなし（体験版）。</summary>
    public static LicenseStatus Trial(string detail)
    {
        // A trial status always has IsActivated false and no issue time.
        return new LicenseStatus(false, "体験版", detail, null);
    }
}

public sealed record LicenseActivationPolicy(int MaxMachines = 2);

public sealed record LicenseTokenPayload(
    string LicenseKey,
    IReadOnlyList<string> MachineHashes,
    DateTimeOffset IssuedAt,
    string Reason);

public sealed record SignedLicenseToken(string Payload, string Signature)
{
    /// <summary>
    /// JsonIgnore keeps Compact out of serialized output; Compact joins payload and signature with
    /// the one dot that VerifyToken splits on.
    /// </summary>
    [JsonIgnore]
    public string Compact => $"{Payload}.{Signature}";
}

public sealed record LicenseVerificationResult(
    bool IsValid,
    string Reason,
    LicenseTokenPayload? Payload);

public sealed record ManualActivationRequest(
    string LicenseKey,
    string MachineHash,
    string RequestId,
    DateTimeOffset CreatedAt,
    string RequestCode);
