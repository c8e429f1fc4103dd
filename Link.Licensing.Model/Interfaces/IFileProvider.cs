/*
 * Abstraction over plain text file access: an existence check plus whole-file reads and writes,
 * synchronous or async. Reads and writes return Results rather than raw values.
 */
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

namespace Link.Licensing.Model.Interfaces
{
    public interface IFileProvider
    {
        bool FileExists(string path);
        Result<string> ReadAllText(string path);
        Result WriteAllText(string path, string text);
        Task<Result<string>> ReadAllTextAsync(string path, CancellationToken cancellationToken);
        Task<Result> WriteAllTextAsync(string path, string text, CancellationToken cancellationToken);
    }
}
