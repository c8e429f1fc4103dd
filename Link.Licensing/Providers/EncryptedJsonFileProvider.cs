/*
 * Stores objects as encrypted JSON text through an IFileProvider. Writing serializes, encrypts and
 * writes the text; reading checks that the file exists, reads the text, decrypts it and
 * deserializes it. Results carry specific error types: FileNotFoundError for a missing file, the
 * file provider's own errors for a failed read, FileError for a failed write, and
 * SerializationError for any exception during a write. LicenseValidator relies on these types to
 * choose its fallbacks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Link.Licensing.Model.Errors;
using Link.Licensing.Model.Extensions;
using Link.Licensing.Model.Interfaces;

namespace Link.Licensing.Providers
{
    public sealed class EncryptedJsonFileProvider : IEncryptedJsonFileProvider
    {
        private readonly IFileProvider _fileProvider;

        public EncryptedJsonFileProvider(IFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
        }

        public Result<T> ReadFromFile<T>(string path)
        {
            // Checking for the file first lets callers tell a missing file (FileNotFoundError)
            // apart from a failed read.
            if (_fileProvider.FileExists(path) is false)
            {
                return Result.Fail(new FileNotFoundError());
            }

            Result<string> readResult = _fileProvider.ReadAllText(path);

            if (readResult.IsFailed)
            {
                return readResult.ToResult<T>();
            }

            // The Result from Deserialize is returned directly, so its error types reach the
            // caller.
            return readResult.Value.Decrypt().Deserialize<T>();
        }

        public Result WriteToFile<T>(T content, string path)
        {
            try
            {
                // Serialize returns a Result, and taking .Value on a failed Result throws, so a
                // serialization failure lands in the catch below just as an exception from
                // encryption would.
                string serializedContent = content.Serialize().Value.Encrypt();

                // The file provider's own errors are replaced by a single FileError.
                if (_fileProvider.WriteAllText(path, serializedContent).IsFailed)
                {
                    return Result.Fail(new FileError());
                }

                return Result.Ok();
            }
            catch (Exception)
            {
                // Every exception in the try becomes SerializationError, including one thrown by
                // the file provider's write call.
                return Result.Fail(new SerializationError());
            }
        }

        public async Task<Result<T>> ReadFromFileAsync<T>(
            string path,
            CancellationToken cancellationToken)
        {
            if (_fileProvider.FileExists(path) is false)
            {
                return Result.Fail(new FileNotFoundError());
            }

            Result<string> readResult = await _fileProvider.ReadAllTextAsync(
                path, cancellationToken
            );

            if (readResult.IsFailed)
            {
                return readResult.ToResult<T>();
            }

            return readResult.Value.Decrypt().Deserialize<T>();
        }

        public async Task<Result> WriteToFileAsync<T>(
            T content,
            string path,
            CancellationToken cancellationToken)
        {
            try
            {
                string serializedContent = content.Serialize().Value.Encrypt();

                // Same flow as WriteToFile; an exception raised while awaiting the write, such as
                // a cancellation exception, is also reported as SerializationError.
                if ((await _fileProvider.WriteAllTextAsync(
                        path, serializedContent, cancellationToken)).IsFailed)
                {
                    return Result.Fail(new FileError());
                }

                return Result.Ok();
            }
            catch (Exception)
            {
                return Result.Fail(new SerializationError());
            }
        }
    }
}
