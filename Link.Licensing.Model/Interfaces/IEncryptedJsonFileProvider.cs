/*
 * Contract for reading and writing typed content at a path, synchronously or asynchronously, with
 * each outcome returned as a Result.
 */
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

namespace Link.Licensing.Model.Interfaces
{
    public interface IEncryptedJsonFileProvider
    {
        Result<T> ReadFromFile<T>(string path);
        Result WriteToFile<T>(T content, string path);
        Task<Result<T>> ReadFromFileAsync<T>(string path, CancellationToken cancellationToken);
        Task<Result> WriteToFileAsync<T>(T content, string path, CancellationToken cancellationToken);
    }
}
