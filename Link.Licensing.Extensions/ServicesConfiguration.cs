/*
 * Registers the licensing services with a dependency injection container in one extension call, so
 * a host calls AddLicensing once at startup and resolves them from the container afterwards.
 */
using Link.Licensing.Infrastructure.Files;
using Link.Licensing.Infrastructure.Http;
using Link.Licensing.Model.Interfaces;
using Link.Licensing.Providers;
using Microsoft.Extensions.DependencyInjection;

namespace Link.Licensing.Extensions
{
    public static class ServicesConfiguration
    {
        public static IServiceCollection AddLicensing(this IServiceCollection services)
        {
            // Typed-client registration: each JsonHttpClient gets its HttpClient from
            // IHttpClientFactory, which pools and reuses the underlying handlers.
            services.AddHttpClient<IJsonHttpClient, JsonHttpClient>();
            // Each singleton below is built once per container and shared by every consumer.
            services.AddSingleton<IFileProvider, FileProvider>();
            services.AddSingleton<ICalriVikProvider, CalriVikProvider>();
            services.AddSingleton<IEncryptedJsonFileProvider, EncryptedJsonFileProvider>();
            services.AddSingleton<ILicenseValidator, LicenseValidator>();
            services.AddSingleton<ILicenseKeyGenerator, LicenseKeyGenerator>();
            services.AddSingleton<IOfflineLicenseValidationDataGenerator, OfflineLicenseValidationDataGenerator>();
            services.AddSingleton<IEventPublisher, EventPublisher>();

            // Returning the same collection lets callers chain further registrations.
            return services;
        }
    }
}
