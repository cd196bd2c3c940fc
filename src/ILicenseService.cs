/*
 * Groups the license cryptography: hashing machine seeds, building manual requests, issuing tokens
 * signed with an ECDsa private key for several machine hashes, and verifying tokens with the
 * public key.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace FortuneKit.Licensing;

public interface ILicenseService
{
    string CreateMachineHash(string machineSeed);
    ManualActivationRequest CreateManualRequest(string licenseKey, string machineHash);
    SignedLicenseToken IssueToken(
        string licenseKey,
        IReadOnlyCollection<string> machineHashes,
        ECDsa privateKey,
        string reason);
    LicenseVerificationResult VerifyToken(string compactToken, ECDsa publicKey);
}
