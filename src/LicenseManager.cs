/*
 * Decides whether the product runs activated or as a trial by checking a compact token against a
 * PEM public key. GetStatus reads the token saved at the token path and verifies it without
 * rewriting it. Activate verifies a token the user entered and, on success, saves it so later
 * GetStatus calls find it. Every failure returns a trial status instead of throwing. Machine
 * binding compares the hash of this computer's seed, made by the injected service, with the hashes
 * listed in the token.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FortuneKit.Licensing;

public sealed class LicenseManager : ILicenseManager
{
    private readonly ILicenseService _service;
    private readonly string _tokenPath;
    private readonly string _machineSeed;
    private readonly string _publicKeyPem;

    public LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath, string? machineSeed = null)
    {
        _service = service;
        _publicKeyPem = publicKeyPem;
        _tokenPath = tokenPath;
        // The default seed joins machine name and user name with "|", so the same computer under
        // another user account yields a different seed and so a different hash.
        _machineSeed = machineSeed ?? Environment.MachineName + "|" + Environment.UserName;
    }

    public string CurrentMachineSeed => _machineSeed;

    public LicenseStatus GetStatus()
    {
        try
        {
            // A missing file is the normal unactivated case, not an error.
            if (!File.Exists(_tokenPath))
            {
                return LicenseStatus.Trial("体験版で動作しています（未認証）。");
            }

            var compact = File.ReadAllText(_tokenPath).Trim();
            return Verify(compact, false);
        }
        catch
        {
            // Any exception, such as an unreadable token file, ends in trial status instead of
            // propagating to the caller.
            return LicenseStatus.Trial("ライセンスの確認に失敗したため体験版で動作しています。");
        }
    }

    public LicenseStatus Activate(string compactToken)
    {
        if (string.IsNullOrWhiteSpace(compactToken))
        {
            return LicenseStatus.Trial("認証キーが入力されていません。");
        }

        return Verify(compactToken.Trim(), true);
    }

    /// <summary>
    /// The steps run in a fixed order: import the key, check the signature and payload through the
    /// service, check machine binding, then optionally save; each failing step returns a trial
    /// status with its own message.
    /// </summary>
    private LicenseStatus Verify(string compactToken, bool persistOnSuccess)
    {
        ECDsa? key;
        try
        {
            key = ECDsa.Create();
            key.ImportFromPem(_publicKeyPem);
        }
        catch
        {
            // An empty or malformed PEM makes the import throw, so the product keeps running as a
            // trial.
            return LicenseStatus.Trial("ライセンス検証鍵が未設定のため体験版で動作しています。");
        }

        using (key)
        {
            LicenseVerificationResult result;
            try
            {
                result = _service.VerifyToken(compactToken, key);
            }
            catch
            {
                // VerifyToken throws on bad Base64Url or JSON, and those cases land here as a
                // format message.
                return LicenseStatus.Trial("認証キーの形式が正しくありません。");
            }

            if (!result.IsValid || result.Payload is null)
            {
                return LicenseStatus.Trial("認証キーが無効です（" + result.Reason + "）。");
            }

            // A token with no machine hashes passes on any computer; otherwise this computer's
            // hash must be in the list, compared ignoring case.
            if (result.Payload.MachineHashes.Count > 0)
            {
                var current = _service.CreateMachineHash(_machineSeed);
                if (!result.Payload.MachineHashes.Contains(current, StringComparer.OrdinalIgnoreCase))
                {
                    return LicenseStatus.Trial("この認証キーは別のPC向けに発行されています。お使いのPCの申請コードで再発行をご依頼ください。");
                }
            }

            if (persistOnSuccess)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
                    File.WriteAllText(_tokenPath, compactToken);
                }
                catch
                {
                    // 永続化に失敗しても現セッションでは認証済み扱い。
                }
            }

            // This is the only activated result, and its issue time comes from the signed payload.
            return new LicenseStatus(true, "製品版", "ライセンス認証済みです。", result.Payload.IssuedAt);
        }
    }
}
