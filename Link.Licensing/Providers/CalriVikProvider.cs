/*
 * Fetches license information from a remote validation endpoint by posting a request through the
 * injected JSON HTTP client. Both the async and sync methods follow the same path: pick an API key
 * for the endpoint, send it as an x-api-key header, pass on any failure, or copy the response
 * fields into a LicenseInfo. The only state is the injected client, set in the constructor.
 */
using FluentResults;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Link.Licensing.Model.Interfaces;
using Link.Licensing.Model.Models;
using Link.Licensing.Model.Requests;
using Link.Licensing.Model.Responses;
using System;

namespace Link.Licensing.Providers;

/// <summary>
/// Implementación del proveedor para CalriVik.
/// </summary>
public sealed class CalriVikProvider : ICalriVikProvider
{
    private readonly IJsonHttpClient _httpClient;

    /// <summary>
    /// The key is chosen by an exact, case-sensitive ordinal match against the default endpoint.
    /// Any other string gets the default key, including the same URL with a trailing slash or
    /// different casing.
    /// </summary>
    private string GetEnvironmentApiKey(string validationEndpoint)
    {
        if (validationEndpoint.Equals("https://api.license-service.example/api/licenses/validate"))
        {
            return "YOUR_PRODUCTION_API_KEY";
        }

        return "YOUR_DEFAULT_API_KEY";
    }

    public CalriVikProvider(IJsonHttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<Result<LicenseInfo>> FetchLicenseInfoAsync(CalriVikLicenseValidationRequest request, string validationEndpoint = "https://api.license-service.example/api/licenses/validate", CancellationToken cancellationToken = default)
    {
        // The header dictionary is built fresh on each call, so nothing is shared between
        // requests.
        var apiKey = GetEnvironmentApiKey(validationEndpoint);
        var headers = new Dictionary<string, string>
        {
            { "x-api-key", apiKey }
        };

        Result<CalriVikLicenseValidationResponse> result = await _httpClient.
            PostAsync<CalriVikLicenseValidationRequest, CalriVikLicenseValidationResponse>(
                validationEndpoint, request, cancellationToken, headers);

        // On failure, the errors are carried into a Result<LicenseInfo> unchanged, so the caller
        // sees the client's failure and no LicenseInfo is built.
        if (result.IsFailed)
        {
            return result.ToResult<LicenseInfo>(null!);
        }

        var response = result.Value;

        // The arguments are positional, so their order must match the LicenseInfo constructor's
        // parameter order.
        return Result.Ok(new LicenseInfo(
            response.LicenseNumber,
            response.HasAutomaticUpdates,
            response.Status,
            response.Quotas,
            response.ApplicationId,
            response.Secret,
            response.ExpirationPeriodInSeconds,
            response.ValidationPeriodInDays,
            response.MaxDaysWithoutLicenseValidation));
    }

    /// <inheritdoc />
    public Result<LicenseInfo> FetchLicenseInfo(CalriVikLicenseValidationRequest request, string validationEndpoint = "https://api.license-service.example/api/licenses/validate")
    {
        var apiKey = GetEnvironmentApiKey(validationEndpoint);
        var headers = new Dictionary<string, string>
        {
            { "x-api-key", apiKey }
        };

        // Same key selection, header and mapping as the async method, but with no cancellation
        // token.
        Result<CalriVikLicenseValidationResponse> result = _httpClient.
            Post<CalriVikLicenseValidationRequest, CalriVikLicenseValidationResponse>(
                validationEndpoint, request, headers);

        if (result.IsFailed)
        {
            return result.ToResult<LicenseInfo>(null);
        }

        var response = result.Value;

        return Result.Ok(new LicenseInfo(
            response.LicenseNumber,
            response.HasAutomaticUpdates,
            response.Status,
            response.Quotas,
            response.ApplicationId,
            response.Secret,
            response.ExpirationPeriodInSeconds,
            response.ValidationPeriodInDays,
            response.MaxDaysWithoutLicenseValidation));
    }
}
