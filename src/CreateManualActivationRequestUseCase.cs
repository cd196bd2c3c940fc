/*
 * Builds an offline activation request. The machine seed is hashed first, then the hash and the
 * license key are turned into a manual request, and its fields are returned together with a fixed
 * Japanese notice.
 */
namespace FortuneKit.Licensing;

public sealed record ManualActivationRequestDto(
    string LicenseKey,
    string MachineHash,
    string RequestCode,
    string Note);

public sealed class CreateManualActivationRequestUseCase
{
    private readonly ILicenseService _licenseService;

    public CreateManualActivationRequestUseCase(ILicenseService licenseService)
    {
        _licenseService = licenseService;
    }

    public ManualActivationRequestDto Execute(string licenseKey, string machineSeed)
    {
        // The hash must come first because CreateManualRequest takes the hash, not the raw seed.
        string machineHash = _licenseService.CreateMachineHash(machineSeed);
        ManualActivationRequest request = _licenseService.CreateManualRequest(licenseKey, machineHash);
        // The fixed note tells the user that the request code holds no name, email, birth date or
        // consultation content.
        return new ManualActivationRequestDto(
            request.LicenseKey,
            request.MachineHash,
            request.RequestCode,
            "申請コードには氏名、メール、生年月日、相談内容を含めません。");
    }
}
