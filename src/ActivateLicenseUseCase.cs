/*
 * Hands a compact token to the license manager's Activate and returns whatever status comes back,
 * failed or not, copied into a LicenseStatusDto.
 */
namespace FortuneKit.Licensing;

public sealed class ActivateLicenseUseCase
{
    private readonly ILicenseManager _manager;

    public ActivateLicenseUseCase(ILicenseManager manager) => _manager = manager;

    public LicenseStatusDto Execute(string compactToken)
    {
        LicenseStatus status = _manager.Activate(compactToken);
        return new LicenseStatusDto(status.IsActivated, status.Edition, status.Detail);
    }
}
