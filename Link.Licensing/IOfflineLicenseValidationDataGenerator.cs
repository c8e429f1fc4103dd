using System.Threading;
using System.Threading.Tasks;

using FluentResults;

namespace Link.Licensing;

/// <summary>
/// Contract for producing the encrypted licence payload used when validating without reaching the
/// service. Success or failure is reported through Result. The async form requires an explicit
/// cancellation token, with no default.
/// </summary>
public interface IOfflineLicenseValidationDataGenerator
{
    /// <summary>
    /// Genera la carga útil cifrada para la validación offline de licencias.
    /// </summary>
    /// <param name="reportedLicenseNumber">Número de licencia reportado.</param>
    /// <returns>Un <see cref="Result"/> con el resultado de la operación.</returns>
    Result GenerateEncryptedLicenseDataForOfflineValidation(string reportedLicenseNumber);

    /// <summary>
    /// Genera la carga útil cifrada para la validación offline de licencias de forma asíncrona.
    /// </summary>
    /// <param name="reportedLicenseNumber">Número de licencia reportado.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Una tarea que contiene un <see cref="Result"/> con el resultado de la operación.</returns>
    Task<Result> GenerateEncryptedLicenseDataForOfflineValidationAsync(string reportedLicenseNumber, CancellationToken cancellationToken);
}
