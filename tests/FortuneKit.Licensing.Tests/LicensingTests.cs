/*
 * Tests of the licensing jobs, joined as the product joins them: a LicenseService, a LicenseManager
 * with the PEM public key of a throwaway ECDsa key pair made here in memory, a token path inside a
 * new temporary folder and a given machine seed, and the use cases over them.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>
/// Each test gets a new instance, so every test has its own vendor key pair and its own temporary
/// folder. Dispose deletes that folder recursively, which also removes any token a test saved
/// there.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Every manager from NewManager gets this seed. Its CurrentMachineSeed is therefore this
    /// value, and a token activates here only if it lists this seed's hash or lists no hashes at
    /// all.
    /// </summary>
    private const string Seed = "TEST-PC|tester";
    private readonly ECDsa _vendorKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _folder = Directory.CreateTempSubdirectory("fortunekit-").FullName;
    private readonly LicenseService _service = new();

    /// <summary>
    /// The token sits in a "license" subfolder that the tests never create. After a successful
    /// activation the test reads the file at this path.
    /// </summary>
    private string TokenPath => Path.Combine(_folder, "license", "token.txt");

    /// <summary>
    /// A null argument selects the PEM public key of _vendorKey, so tokens from IssueFor verify. An
    /// empty string gives a manager without a verification key.
    /// </summary>
    private LicenseManager NewManager(string? publicKeyPem = null) =>
        new(_service, publicKeyPem ?? _vendorKey.ExportSubjectPublicKeyInfoPem(), TokenPath, Seed);

    /// <summary>
    /// Every issued token carries the same licence key. The machine hashes go in as given, and
    /// IssueTokenKeepsToTheLimitAndSignsSortedHashes shows that the signed payload holds them
    /// sorted.
    /// </summary>
    private string IssueFor(params string[] machineHashes) =>
        _service.IssueToken("FK-2026-0001", machineHashes, _vendorKey, "test").Compact;

    public void Dispose()
    {
        _vendorKey.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void StatusIsTrialWhenNoTokenIsSaved()
    {
        var status = new GetLicenseStatusUseCase(NewManager()).Execute();

        Assert.Equal(new LicenseStatusDto(false, "体験版", "体験版で動作しています（未認証）。"), status);
    }

    [Fact]
    public void IssuedTokenActivatesIsSavedAndIsFoundByANewManager()
    {
        var manager = NewManager();
        var token = IssueFor(_service.CreateMachineHash(manager.CurrentMachineSeed));

        // The spaces and newline around the token are trimmed away. The saved file holds the bare
        // token, and a second manager on the same path reads it back as activated.
        var activated = new ActivateLicenseUseCase(manager).Execute(" " + token + "\n");

        Assert.Equal(new LicenseStatusDto(true, "製品版", "ライセンス認証済みです。"), activated);
        Assert.Equal(token, File.ReadAllText(TokenPath));
        Assert.True(new GetLicenseStatusUseCase(NewManager()).Execute().IsActivated);
    }

    [Fact]
    public void ManualRequestCarriesTheKeyTheSeedHashAndACode()
    {
        // The licence key is trimmed before it goes into the request.
        var request = new CreateManualActivationRequestUseCase(_service).Execute("  FK-2026-0001 ", Seed);

        Assert.Equal("FK-2026-0001", request.LicenseKey);
        Assert.Equal(_service.CreateMachineHash(Seed), request.MachineHash);
        Assert.Equal("申請コードには氏名、メール、生年月日、相談内容を含めません。", request.Note);
        // The request code is base64url over JSON holding licenseKey, machineHash, a 16-character
        // requestId and a createdAt timestamp.
        using var code = JsonDocument.Parse(Base64Url.DecodeFromChars(request.RequestCode));
        Assert.Equal("FK-2026-0001", code.RootElement.GetProperty("licenseKey").GetString());
        Assert.Equal(request.MachineHash, code.RootElement.GetProperty("machineHash").GetString());
        Assert.Equal(16, code.RootElement.GetProperty("requestId").GetString()!.Length);
        Assert.True(code.RootElement.GetProperty("createdAt").TryGetDateTimeOffset(out _));
    }

    [Fact]
    public void IssueTokenKeepsToTheLimitAndSignsSortedHashes()
    {
        // Under the default policy three hashes throw, while two verify as valid in the next test.
        Assert.Throws<InvalidOperationException>(() => IssueFor("AAA", "BBB", "CCC"));

        var payload = _service.VerifyToken(IssueFor("BBB", "AAA"), _vendorKey).Payload!;

        Assert.Equal(["AAA", "BBB"], payload.MachineHashes);
        Assert.Equal("FK-2026-0001", payload.LicenseKey);
    }

    [Fact]
    public void VerifyTokenRejectsNoDotAChangedSignatureAndTooManyMachines()
    {
        var token = IssueFor("AAA", "BBB");
        var dot = token.IndexOf('.');
        // The first character after the dot is swapped between 'A' and 'B'. This changes the
        // signature part and leaves the payload part as it was.
        var changed = token[..(dot + 1)] + (token[dot + 1] == 'A' ? 'B' : 'A') + token[(dot + 2)..];
        // A policy limit of one refuses the two-machine token, yet the result still carries the
        // decoded payload next to the reason.
        var strict = new LicenseService(new LicenseActivationPolicy(1)).VerifyToken(token, _vendorKey);

        Assert.True(_service.VerifyToken(token, _vendorKey).IsValid);
        Assert.Equal("Token format is invalid.", _service.VerifyToken(token.Replace(".", ""), _vendorKey).Reason);
        Assert.Equal("Token signature is invalid.", _service.VerifyToken(changed, _vendorKey).Reason);
        Assert.False(strict.IsValid);
        Assert.Equal("Token exceeds activation limit.", strict.Reason);
        Assert.Equal(["AAA", "BBB"], strict.Payload!.MachineHashes);
    }

    [Fact]
    public void TrialWindowIsInclusiveAndIgnoresTheTimeOfDay()
    {
        // Both ends of January 1990 are inside the window and the days just outside are not. A
        // DateTime at 23:59:59 on the last day still counts.
        Assert.True(TrialInputPolicy.IsAllowed(new DateOnly(1990, 1, 1)));
        Assert.True(TrialInputPolicy.IsAllowed(new DateOnly(1990, 1, 31)));
        Assert.False(TrialInputPolicy.IsAllowed(new DateOnly(1989, 12, 31)));
        Assert.False(TrialInputPolicy.IsAllowed(new DateOnly(1990, 2, 1)));
        Assert.True(TrialInputPolicy.IsAllowed(new DateTime(1990, 1, 31, 23, 59, 59)));
        Assert.Equal(new DateOnly(1990, 1, 16), TrialInputPolicy.DefaultDate);
    }

    [Fact]
    public void ActivateFailuresStayTrialWithTheirOwnMessages()
    {
        var manager = NewManager();
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This token is signed by a key the manager doesn't know and lists no machine hashes.
        var foreign = _service.IssueToken("FK-2026-0001", [], otherKey, "test").Compact;

        Assert.Equal("認証キーが入力されていません。", manager.Activate("  ").Detail);
        // With an empty PEM the manager stays in trial mode even for a correctly signed token.
        Assert.Equal("ライセンス検証鍵が未設定のため体験版で動作しています。", NewManager("").Activate(IssueFor()).Detail);
        Assert.Equal("認証キーの形式が正しくありません。", manager.Activate("not*base64.@@@").Detail);
        Assert.Equal("認証キーが無効です（Token signature is invalid.）。", manager.Activate(foreign).Detail);
        Assert.Equal(
            LicenseStatus.Trial("この認証キーは別のPC向けに発行されています。お使いのPCの申請コードで再発行をご依頼ください。"),
            manager.Activate(IssueFor(_service.CreateMachineHash("OTHER-PC|someone"))));
        // None of the failed activations above wrote the token file. The last step shows that a
        // token listing no machine hashes activates on this machine.
        Assert.False(File.Exists(TokenPath));
        Assert.True(manager.Activate(IssueFor()).IsActivated);
    }

    [Fact]
    public void MachineHashAndManualRequestNeedTheirInput()
    {
        var hash = _service.CreateMachineHash(Seed);

        // The hash is 32 uppercase hex characters. The seed is trimmed before hashing, and a blank
        // seed, key or hash throws ArgumentException.
        Assert.Matches("^[0-9A-F]{32}$", hash);
        Assert.Equal(hash, _service.CreateMachineHash("  " + Seed + "\n"));
        Assert.Throws<ArgumentException>(() => _service.CreateMachineHash(" "));
        Assert.Throws<ArgumentException>(() => _service.CreateManualRequest(" ", hash));
        Assert.Throws<ArgumentException>(() => _service.CreateManualRequest("FK-2026-0001", ""));
    }
}
