// Example caller of the Link.Licensing library: registers it, writes license.key and
// hardware.dat in the current folder, then validates the licence against the server given as the
// first argument (by default the stand-in licence server of stubs/Server, which refuses it).
using Link.Licensing;
using Link.Licensing.Extensions;
using Microsoft.Extensions.DependencyInjection;

string endpoint = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/licenses/validate";
using ServiceProvider services = new ServiceCollection().AddLicensing().BuildServiceProvider();

Console.WriteLine("license.key: " + services.GetRequiredService<ILicenseKeyGenerator>().GenerateLicenseKeyFile("LIC-0001"));
Console.WriteLine("hardware.dat: " + services.GetRequiredService<IOfflineLicenseValidationDataGenerator>()
    .GenerateEncryptedLicenseDataForOfflineValidation("LIC-0001"));

ILicenseValidator validator = services.GetRequiredService<ILicenseValidator>();
Guid applicationId = Guid.Parse("3f2a6c1e-0b7d-4e59-9a43-2d8c5e7f1b60");
try
{
    Console.WriteLine("Validate: " + validator.Validate(applicationId, "1.0.0", endpoint).Status);
}
catch (Exception exception)
{
    Console.WriteLine("Validate refused: " + exception.GetType().Name);
}
try
{
    Console.WriteLine("ValidateAsync: " + (await validator.ValidateAsync(applicationId, "1.0.0", endpoint)).Status);
}
catch (Exception exception)
{
    Console.WriteLine("ValidateAsync refused: " + exception.GetType().Name);
}
