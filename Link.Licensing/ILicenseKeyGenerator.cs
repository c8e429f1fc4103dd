using System.Threading.Tasks;
using FluentResults;

using System.Threading;

namespace Link.Licensing;

/// <summary>
/// Contract for producing the licence key file for one licence number. Both members report success
/// or failure through Result rather than exceptions, and the async form accepts cancellation.
/// </summary>
public interface ILicenseKeyGenerator
{
    /// <summary>
    /// Genera la clave de licencia (license key file) para la licencia indicada.
    /// </summary>
    /// <param name="licenseNumber">Número de licencia</param>
    /// <param name="cancellationToken">Token de cancelación</param>
    /// <returns>Una tarea que contiene un <see cref="Result"/> con el resultado de la operación.</returns>
    Task<Result> GenerateLicenseKeyFileAsync(string licenseNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Genera la clave de licencia (license key file) para la licencia indicada.
    /// </summary>
    /// <param name="licenseNumber">Número de licencia</param>
    /// <returns>Un <see cref="Result"/> con el resultado de la operación.</returns>
    Result GenerateLicenseKeyFile(string licenseNumber);
}
