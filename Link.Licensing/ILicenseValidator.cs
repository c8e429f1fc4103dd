using System;
using System.Threading;
using System.Threading.Tasks;

using Link.Licensing.Model.Requests;
using Link.Licensing.Model.Models;
using Link.Licensing.Model.Interfaces;

namespace Link.Licensing
{
    /// <summary>
    /// Representa una interfaz para validar información de licencia.
    /// </summary>
    public interface ILicenseValidator
    {
        /// <summary>
        /// Evento para suscribirse a la información generada por el validador de licencia.
        /// </summary>
        IEventPublisher Events { get; }

        /// <summary>
        /// Valida la licencia utilizando el endpoint proporcionado.
        /// </summary>
        /// <param name="applicationId">Identificador de la aplicación.</param>
        /// <param name="applicationVersion">Versión de la aplicación.</param>
        /// <param name="validationEndpoint">Endpoint de validación.</param>
        /// <returns>La respuesta de validación de la licencia.</returns>
        LicenseInfo Validate(Guid applicationId, string applicationVersion, string validationEndpoint = "https://api.license-service.example/api/licenses/validate");

        /// <summary>
        /// Valida la licencia de forma asíncrona utilizando el endpoint proporcionado.
        /// </summary>
        /// <param name="applicationId">Identificador de la aplicación.</param>
        /// <param name="applicationVersion">Versión de la aplicación.</param>
        /// <param name="validationEndpoint">Endpoint de validación.</param>
        /// <param name="cancellationToken">Token de cancelación.</param>
        /// <returns>La respuesta de validación de la licencia.</returns>
        Task<LicenseInfo> ValidateAsync(Guid applicationId, string applicationVersion, string validationEndpoint = "https://api.license-service.example/api/licenses/validate", CancellationToken cancellationToken = default);
    }
}
