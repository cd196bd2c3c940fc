/*
 * Creates and checks ECDSA-signed license tokens and builds offline request codes. IssueToken
 * serializes the payload to JSON, Base64Url-encodes it and signs the encoded text with SHA-256.
 * VerifyToken splits the token on its dot, checks the signature over that same encoded text before
 * decoding anything, then enforces the machine limit. Both use the same JSON options so payload
 * fields round-trip, and the machine hashes they carry come from CreateMachineHash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FortuneKit.Licensing;

public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, shared by issuing,
    /// verifying and request codes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LicenseActivationPolicy _policy;

    public LicenseService(LicenseActivationPolicy? policy = null)
    {
        // Without a policy the limit is two machines.
        _policy = policy ?? new LicenseActivationPolicy();
    }

    public string CreateMachineHash(string machineSeed)
    {
        if (string.IsNullOrWhiteSpace(machineSeed))
        {
            throw new ArgumentException("Machine seed is required.", nameof(machineSeed));
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(machineSeed.Trim()));
        // SHA-256 yields 32 bytes, or 64 uppercase hex characters; keeping the first 32 characters
        // keeps 16 bytes. Trimming first means surrounding whitespace in the seed does not change
        // the hash.
        return Convert.ToHexString(digest)[..32];
    }

    public ManualActivationRequest CreateManualRequest(string licenseKey, string machineHash)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("License key is required.", nameof(licenseKey));
        }

        if (string.IsNullOrWhiteSpace(machineHash))
        {
            throw new ArgumentException("Machine hash is required.", nameof(machineHash));
        }

        // Twelve random bytes encode to 16 Base64Url characters with no padding, so two requests
        // made with the same key and hash still differ.
        var requestId = Base64Url(RandomNumberGenerator.GetBytes(12));
        var createdAt = DateTimeOffset.UtcNow;
        var request = new
        {
            LicenseKey = licenseKey.Trim(),
            MachineHash = machineHash.Trim(),
            RequestId = requestId,
            CreatedAt = createdAt
        };

        var requestJson = JsonSerializer.Serialize(request, JsonOptions);
        // The request code is the Base64Url form of the camelCase JSON, so key, hash, id and time
        // travel as one copyable string.
        return new ManualActivationRequest(request.LicenseKey, request.MachineHash, requestId, createdAt, Base64Url(Encoding.UTF8.GetBytes(requestJson)));
    }

    public SignedLicenseToken IssueToken(string licenseKey, IReadOnlyCollection<string> machineHashes, ECDsa privateKey, string reason)
    {
        // The limit is checked before signing, and duplicate hashes count toward it.
        if (machineHashes.Count > _policy.MaxMachines)
        {
            throw new InvalidOperationException($"A license can activate up to {_policy.MaxMachines} machines.");
        }

        // Sorting ordinally makes the payload independent of the order the hashes were given in.
        var payload = new LicenseTokenPayload(licenseKey.Trim(), machineHashes.Order(StringComparer.Ordinal).ToArray(), DateTimeOffset.UtcNow, reason);
        var payloadJson = JsonSerializer.Serialize(payload, JsonOptions);
        var payloadBase64 = Base64Url(Encoding.UTF8.GetBytes(payloadJson));
        // The signature covers the Base64Url text rather than the raw JSON, so a verifier can
        // check it before decoding.
        var signature = privateKey.SignData(Encoding.UTF8.GetBytes(payloadBase64), HashAlgorithmName.SHA256);

        return new SignedLicenseToken(payloadBase64, Base64Url(signature));
    }

    public LicenseVerificationResult VerifyToken(string compactToken, ECDsa publicKey)
    {
        var parts = compactToken.Split('.');
        // A token with no dot, or with more than one, is rejected here.
        if (parts.Length != 2)
        {
            return new LicenseVerificationResult(false, "Token format is invalid.", null);
        }

        var payloadBase64 = parts[0];
        var signature = FromBase64Url(parts[1]);
        if (!publicKey.VerifyData(Encoding.UTF8.GetBytes(payloadBase64), signature, HashAlgorithmName.SHA256))
        {
            return new LicenseVerificationResult(false, "Token signature is invalid.", null);
        }

        var json = Encoding.UTF8.GetString(FromBase64Url(payloadBase64));
        var payload = JsonSerializer.Deserialize<LicenseTokenPayload>(json, JsonOptions);
        if (payload is null)
        {
            return new LicenseVerificationResult(false, "Token payload is invalid.", null);
        }

        // The limit is checked again against this service's policy, so a signed token listing more
        // hashes is refused while its payload is still returned.
        if (payload.MachineHashes.Count > _policy.MaxMachines)
        {
            return new LicenseVerificationResult(false, "Token exceeds activation limit.", payload);
        }

        return new LicenseVerificationResult(true, "License token is valid.", payload);
    }

    private static string Base64Url(byte[] bytes)
    {
        // Maps '+' to '-' and '/' to '_' and drops '=' padding, so encoded parts never contain the
        // '.' that separates token parts.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] FromBase64Url(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: 22 characters give (4 - 2) % 4 = 2 '=' for 24,
        // while 24 characters give 0.
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(normalized);
    }
}
