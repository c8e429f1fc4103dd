/*
 * Posts a request object as JSON to a URL and turns the reply into a FluentResults value, in a
 * blocking form and an async form that follow the same steps. Optional headers are added to the
 * request message, the injected HttpClient sends it, and the status code is checked. A 404 gives
 * NotFoundError and a 400 gives UnsuccessfulResponseError with the body text. Any other status,
 * including other error codes such as 500, has its body deserialized into TResponse. Transport
 * failures and timeouts become NetworkError, and any other exception propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Link.Licensing.Model.Errors;
using Link.Licensing.Model.Extensions;
using Link.Licensing.Model.Interfaces;
using FluentResults;

namespace Link.Licensing.Infrastructure.Http;

public sealed class JsonHttpClient : IJsonHttpClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here, so its lifetime, base address and timeout
    /// are set outside this class.
    /// </summary>
    private readonly HttpClient _httpClient;

    public JsonHttpClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
    
    public Result<TResponse> Post<TRequest, TResponse>(string url, TRequest request, IDictionary<string, string>? headers = null)
        where TRequest : class
        where TResponse : class
    {
        var jsonContent = JsonContent.Create(request);
        
        try
        {
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);

            if (headers is not null)
            {
                // Headers go on the request message, not its content, so a content header such as
                // Content-Type makes HttpRequestHeaders.Add throw, and that exception is not
                // caught below.
                foreach (var keyValuePair in headers)
                    httpRequest.Headers.Add(keyValuePair.Key, keyValuePair.Value);
            }

            httpRequest.Content = jsonContent;
            
            // Blocks the calling thread until the response arrives; with no token, only
            // HttpClient.Timeout bounds the wait, and a timeout surfaces as TaskCanceledException
            // and so as NetworkError.
            var response = _httpClient.SendAsync(httpRequest).GetAwaiter().GetResult();

            // The body stream can be read once, so each branch below calls ReadToEnd at most once.
            using var reader = new StreamReader(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult());
            
            if (response.StatusCode == HttpStatusCode.NotFound)
                return Result.Fail(new NotFoundError());
            
            if (response.StatusCode == HttpStatusCode.BadRequest)
                return Result.Fail(new UnsuccessfulResponseError(reader.ReadToEnd()));

            // A 500 with an HTML body also reaches this step, fails to deserialize and is reported
            // as InvalidResponseTypeError rather than as a server error.
            var deserializedResponse = reader.ReadToEnd().Deserialize<TResponse>();

            // The deserializer's own errors are replaced by InvalidResponseTypeError, so the parse
            // detail is dropped.
            if (deserializedResponse.IsFailed)
                return Result.Fail(new InvalidResponseTypeError<TResponse>());

            return Result.Ok(deserializedResponse.Value);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return Result.Fail(new NetworkError());
        }
    }

    public async Task<Result<TResponse>> PostAsync<TRequest, TResponse>(string url, TRequest request, CancellationToken cancellationToken, IDictionary<string, string>? headers = null)
        where TRequest : class
        where TResponse : class
    {
        var jsonContent = JsonContent.Create(request);
        
        try
        {
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);

            if (headers is not null)
            {
                foreach (var keyValuePair in headers)
                    httpRequest.Headers.Add(keyValuePair.Key, keyValuePair.Value);
            }

            httpRequest.Content = jsonContent;
            
            // Cancelling the token, like an HttpClient timeout, throws TaskCanceledException and
            // is reported as NetworkError, so callers cannot tell cancellation from a network
            // fault.
            var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
            
            if (response.StatusCode == HttpStatusCode.NotFound)
                return Result.Fail(new NotFoundError());
            
            if (response.StatusCode == HttpStatusCode.BadRequest)
                return Result.Fail(new UnsuccessfulResponseError(await response.Content.ReadAsStringAsync()));

            var deserializedResponse = (await response.Content.ReadAsStringAsync()).Deserialize<TResponse>();

            if (deserializedResponse.IsFailed)
                return Result.Fail(new InvalidResponseTypeError<TResponse>());

            return Result.Ok(deserializedResponse.Value);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return Result.Fail(new NetworkError());
        }
    }
}
