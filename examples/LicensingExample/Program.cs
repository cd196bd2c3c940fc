/*
 * Wires the library as its caller does and walks the licence flow for the key given as the first
 * argument: a throwaway ECDsa key pair made in memory stands for the vendor's key, the token goes
 * to a new temporary folder, and each step prints what the use cases answer.
 */
using System.Security.Cryptography;

namespace FortuneKit.Licensing;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project examples/LicensingExample -- LICENSE-KEY");
            return 1;
        }

        using var vendorKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKeyPem = vendorKey.ExportSubjectPublicKeyInfoPem();
        var tokenPath = Path.Combine(Directory.CreateTempSubdirectory("fortunekit-").FullName, "license.token");
        var service = new LicenseService();
        var manager = new LicenseManager(service, publicKeyPem, tokenPath);

        Print("status", new GetLicenseStatusUseCase(manager).Execute());
        Print("empty key", new ActivateLicenseUseCase(manager).Execute(""));

        var request = new CreateManualActivationRequestUseCase(service).Execute(args[0], manager.CurrentMachineSeed);
        Console.WriteLine($"request: key {request.LicenseKey}, machine hash {request.MachineHash}");
        Console.WriteLine($"request code: {request.RequestCode}");
        Console.WriteLine($"note: {request.Note}");

        var token = service.IssueToken(request.LicenseKey, [request.MachineHash], vendorKey, "example");
        Print("activate", new ActivateLicenseUseCase(manager).Execute(token.Compact));
        Print("status", new GetLicenseStatusUseCase(new LicenseManager(service, publicKeyPem, tokenPath)).Execute());
        Console.WriteLine(TrialInputPolicy.RangeNotice);
        return 0;
    }

    private static void Print(string step, LicenseStatusDto status) =>
        Console.WriteLine($"{step}: {status.Edition} (activated: {status.IsActivated}) {status.Detail}");
}
