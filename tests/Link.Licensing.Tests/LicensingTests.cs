/*
 * Checks the services that AddLicensing registers. It confirms that each one resolves and that the
 * generators write license.key and hardware.dat in encrypted form. It also covers how Validate and
 * ValidateAsync handle a missing key, a server refusal, a rejected or future-dated license.info
 * and a passed online deadline, and it tests the event timers. Each test gets its own service
 * provider and working folder, and Dispose puts the old folder back and deletes the temporary one.
 * Parallel runs are disabled for the assembly because every test changes the current directory,
 * which the whole process shares.
 */
using Link.Licensing.Extensions;
using Link.Licensing.Model.Exceptions;
using Link.Licensing.Model.Interfaces;
using Link.Licensing.Model.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Link.Licensing.Tests;

// The library reads and writes its files in the current folder, so each test runs in a new one.
// "Refusing" is the licence stand-in of stubs/Server, which the README's test command starts.
public sealed class LicensingTests : IDisposable
{
    private const string Refusing = "http://127.0.0.1:5080/api/licenses/validate";
    /// <summary>
    /// Used where the request must fail to connect, which the test expects of port 1 on the
    /// loopback address.
    /// </summary>
    private const string Unreachable = "http://127.0.0.1:1/api/licenses/validate";
    private static readonly Guid ApplicationId = Guid.Parse("3f2a6c1e-0b7d-4e59-9a43-2d8c5e7f1b60");

    /// <summary>
    /// Field initialisers run before the constructor body, so the previous folder is captured
    /// before it is changed. xUnit builds a new instance, folder and provider for each test.
    /// </summary>
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("licensing").FullName;
    private readonly ServiceProvider _services = new ServiceCollection().AddLicensing().BuildServiceProvider();

    public LicensingTests() => Directory.SetCurrentDirectory(_folder);

    public void Dispose()
    {
        _services.Dispose();
        // The old folder is restored before the delete because Windows will not delete a process's
        // current directory.
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(_folder, true);
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Writes license.key for LIC-0001 first, since validation without it throws
    /// MissingLicenseKeyException.
    /// </summary>
    private ILicenseValidator KeyedValidator()
    {
        Assert.True(Get<ILicenseKeyGenerator>().GenerateLicenseKeyFile("LIC-0001").IsSuccess);
        return Get<ILicenseValidator>();
    }

    private void WriteLicenseInfo(LicenseInfo info) =>
        Assert.True(Get<IEncryptedJsonFileProvider>().WriteToFile(info, "license.info").IsSuccess);

    [Fact]
    public void AddLicensingResolvesEveryService()
    {
        Type[] services = { typeof(IJsonHttpClient), typeof(IFileProvider), typeof(ICalriVikProvider), typeof(IEncryptedJsonFileProvider),
            typeof(ILicenseValidator), typeof(ILicenseKeyGenerator), typeof(IOfflineLicenseValidationDataGenerator), typeof(IEventPublisher) };
        Assert.All(services, service => Assert.NotNull(_services.GetRequiredService(service)));
        // The validator exposes the same publisher the provider resolves, so handlers added
        // through either see the same events.
        Assert.Same(Get<IEventPublisher>(), Get<ILicenseValidator>().Events);
    }

    [Fact]
    public async Task GeneratorsWriteEncryptedLicenseKeyAndHardwareData()
    {
        Assert.True((await Get<ILicenseKeyGenerator>().GenerateLicenseKeyFileAsync("LIC-0001")).IsSuccess);
        Assert.True((await Get<IOfflineLicenseValidationDataGenerator>().GenerateEncryptedLicenseDataForOfflineValidationAsync("LIC-0002", default)).IsSuccess);

        // The plain licence number is absent from the file, yet reading it through the encrypted
        // provider gives it back. This shows the key is stored encrypted and round-trips.
        Assert.DoesNotContain("LIC-0001", File.ReadAllText("license.key"));
        Assert.Equal("LIC-0001", Get<IEncryptedJsonFileProvider>().ReadFromFile<LicenseKey>("license.key").Value.LicenseNumber);
        LocalLicenseInfo hardware = Get<IEncryptedJsonFileProvider>().ReadFromFile<LocalLicenseInfo>("hardware.dat").Value;
        Assert.Equal(("LIC-0002", HardwareId.GenerateHardwareId()), (hardware.LicenseNumber, hardware.HardwareId));
    }

    [Fact]
    public async Task ValidationNeedsTheLicenseKey()
    {
        Assert.Throws<MissingLicenseKeyException>(() => Get<ILicenseValidator>().Validate(ApplicationId, "1.0.0", Refusing));
        await Assert.ThrowsAsync<MissingLicenseKeyException>(() => Get<ILicenseValidator>().ValidateAsync(ApplicationId, "1.0.0", Refusing));
    }

    [Fact]
    public async Task TheServersRefusalIsThrownAndNothingIsCached()
    {
        ILicenseValidator validator = KeyedValidator();
        Assert.Throws<DisabledLicenseException>(() => validator.Validate(ApplicationId, "1.0.0", Refusing));
        await Assert.ThrowsAsync<DisabledLicenseException>(() => validator.ValidateAsync(ApplicationId, "1.0.0", Refusing));
        Assert.False(File.Exists("license.info"));
    }

    [Fact]
    public async Task LocalLicenseInfoIsCheckedBeforeTheServer()
    {
        ILicenseValidator validator = KeyedValidator();
        LicenseInfo info = new LicenseInfo("LIC-0001", false, LicenseStatus.Enabled, null, ApplicationId, "not-the-secret", 3600, 30, 60);
        WriteLicenseInfo(info);
        // This info is rejected as tampered rather than being sent to the refusing server. The
        // same instance is then rewritten for each later case.
        Assert.Throws<TamperedLicenseException>(() => validator.Validate(ApplicationId, "1.0.0", Refusing));

        // A last validation a day ahead of the clock is reported as date tampering.
        info.LastValidationTimestamp = DateTime.UtcNow.AddDays(1);
        WriteLicenseInfo(info);
        await Assert.ThrowsAsync<DateTamperedWithException>(() => validator.ValidateAsync(ApplicationId, "1.0.0", Refusing));

        // Past the online deadline the server decides; when it cannot be reached the deadline does.
        info.LastValidationTimestamp = null;
        info.MaxOnlineValidationTimestamp = DateTime.UtcNow.AddDays(-1);
        WriteLicenseInfo(info);
        Assert.Throws<OnlineValidationDeadlineReachedException>(() => validator.Validate(ApplicationId, "1.0.0", Unreachable));
        await Assert.ThrowsAsync<OnlineValidationDeadlineReachedException>(() => validator.ValidateAsync(ApplicationId, "1.0.0", Unreachable));
        Assert.Throws<DisabledLicenseException>(() => validator.Validate(ApplicationId, "1.0.0", Refusing));
    }

    [Fact]
    public void EventTimersFireAtTheirTimeUnlessStopped()
    {
        IEventPublisher events = Get<IEventPublisher>();
        using SemaphoreSlim expired = new(0), needsValidation = new(0), deadline = new(0);
        events.LicenseExpiredEvent += (_, _) => expired.Release();
        events.LicenseNeedsValidationEvent += (_, _) => needsValidation.Release();
        events.LicenseValidationDeadlineEvent += (_, _) => deadline.Release();

        // Expiry is due in 200 ms, needs-validation is already past and should fire at once, and
        // the deadline timer is stopped right after it starts. The semaphores count each release,
        // so an early event is not lost.
        events.StartLicenseExpiredTimer(DateTime.UtcNow.AddMilliseconds(200));
        events.StartLicenseNeedsValidationTimer(DateTime.UtcNow.AddDays(-1));
        events.StartLicenseValidationDeadlineTimer(DateTime.UtcNow.AddMilliseconds(200));
        events.StopLicenseValidationDeadlineTimer();

        Assert.True(needsValidation.Wait(1000));
        Assert.False(expired.Wait(50));
        Assert.True(expired.Wait(2000));
        // 500 ms is well past the deadline timer's 200 ms, so silence here shows the stop took
        // effect.
        Assert.False(deadline.Wait(500));
    }
}
