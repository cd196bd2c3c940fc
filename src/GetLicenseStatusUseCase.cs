/*
 * Asks the license manager for its current status and copies its three fields into a
 * LicenseStatusDto for the caller.
 */
namespace FortuneKit.Licensing;

public sealed class GetLicenseStatusUseCase
{
    private readonly ILicenseManager _manager;

    public GetLicenseStatusUseCase(ILicenseManager manager) => _manager = manager;

    public LicenseStatusDto Execute()
    {
        LicenseStatus status = _manager.GetStatus();
        return new LicenseStatusDto(status.IsActivated, status.Edition, status.Detail);
    }
}
