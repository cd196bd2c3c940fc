/*
 * Reports license status, exposes the machine seed and activates from a compact token.
 */
namespace FortuneKit.Licensing;

public interface ILicenseManager
{
    LicenseStatus GetStatus();
    string CurrentMachineSeed { get; }
    LicenseStatus Activate(string compactToken);
}
