/*
 * Contract for posting a request object to a URL with optional extra headers, getting back a typed
 * response wrapped in a Result. Both request and response types must be reference types.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

namespace Link.Licensing.Model.Interfaces
{
    public interface IJsonHttpClient
    {
        Result<TResponse> Post<TRequest, TResponse>(string url, TRequest request, IDictionary<string, string> headers = null)
        where TRequest : class
        where TResponse : class;

        Task<Result<TResponse>> PostAsync<TRequest, TResponse>(string url, TRequest request, CancellationToken cancellationToken, IDictionary<string, string> headers = null)
        where TRequest : class
        where TResponse : class;
    }
}
