/*
 * Contract for obtaining a LicenseInfo from a validation request, in blocking and async forms.
 * Both default the endpoint to Constants.LicenseValidationEndpoint and wrap the outcome in a
 * Result.
 */
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Link.Licensing.Model.Models;
using Link.Licensing.Model.Requests;

namespace Link.Licensing.Model.Interfaces
{
    public interface ICalriVikProvider
    {
        Task<Result<LicenseInfo>> FetchLicenseInfoAsync(CalriVikLicenseValidationRequest request, string validationEndpoint = Constants.LicenseValidationEndpoint, CancellationToken cancellationToken = default);
        Result<LicenseInfo> FetchLicenseInfo(CalriVikLicenseValidationRequest request, string validationEndpoint = Constants.LicenseValidationEndpoint);
    }
}
