/*
 * Wraps System.IO file access so that callers get FluentResults values instead of exceptions. Each
 * read or write catches any exception and returns a failed Result carrying only the exception's
 * message, so the exception type and stack trace are lost. The async variants go through
 * StreamReader and StreamWriter so that the cancellation token reaches the read or write call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Link.Licensing.Model.Interfaces;

namespace Link.Licensing.Infrastructure.Files;

/// <summary>
/// An implementation of <see cref="IFileProvider"/>.
/// </summary>
public sealed class FileProvider : IFileProvider
{
    /// <inheritdoc />
    public bool FileExists(string path)
    {
        // File.Exists returns false instead of throwing for a null, empty or invalid path, a
        // directory, or a file the caller lacks permission to see, so false does not prove the
        // file is absent.
        return File.Exists(path);
    }

    /// <inheritdoc />
    public Result<string> ReadAllText(string path)
    {
        try
        {
            return Result.Ok(File.ReadAllText(path));
        }
        catch (Exception exception)
        {
            // Only the message survives, so callers cannot tell a missing file from an access or
            // encoding error except by its text.
            return Result.Fail(exception.Message);
        }
    }

    /// <inheritdoc />
    public Result WriteAllText(string path, string text)
    {
        try
        {
            File.WriteAllText(path, text);
            return Result.Ok();
        }
        catch (Exception exception)
        {
            return Result.Fail(exception.Message);
        }
    }

    /// <inheritdoc />
    public async Task<Result<string>> ReadAllTextAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // StreamReader detects the encoding from a byte order mark and falls back to UTF-8,
            // matching File.ReadAllText above.
            using var file = new StreamReader(path);
            return Result.Ok(await file.ReadToEndAsync(cancellationToken));
        }
        catch (Exception exception)
        {
            return Result.Fail(exception.Message);
        }
    }

    /// <inheritdoc />
    public async Task<Result> WriteAllTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        try
        {
            // Overwrites any existing file; disposal at scope end flushes the text, and an error
            // raised while flushing is still caught below.
            using var file = new StreamWriter(path);
            await file.WriteAsync(text.AsMemory(), cancellationToken);
            return Result.Ok();
        }
        catch (Exception exception)
        {
            return Result.Fail(exception.Message);
        }
    }
}
