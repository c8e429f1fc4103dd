/*
 * Validates a license by combining local encrypted files with an online check through the CalriVik
 * provider. ValidateAsync and Validate both read the required "license.key" and the optional
 * "license.info". They fetch the info online when the local file is missing or unreadable, then
 * check it locally against the key number, hardware id and application id, and fetch it again
 * online when that local check fails. Local Result errors are turned into exceptions by
 * ThrowIfError, and server reason strings by ThrowForReason. On success the event publisher's
 * timers are armed from the license timestamps. The two public methods take the same steps, except
 * that where the async one ends with null the blocking one returns the local info.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Link.Licensing.Infrastructure.Platform;
using Link.Licensing.Model.Errors;
using Link.Licensing.Model.Exceptions;
using Link.Licensing.Model.Extensions;
using Link.Licensing.Model.Interfaces;
using Link.Licensing.Model.Models;
using Link.Licensing.Model.Requests;
using Link.Licensing.Model.Responses;

namespace Link.Licensing
{
    public sealed class LicenseValidator : ILicenseValidator
    {
        /// <summary>
        /// Used only by WriteLicenseInfoFile and WriteLicenseInfoFileAsync; every other file and
        /// network decision in this class goes through the other two fields.
        /// </summary>
        private readonly ICalriVikProvider _calriVikProvider;
        private readonly IEncryptedJsonFileProvider _encryptedJsonFileProvider;
        /// <summary>
        /// Receives the timer starts and stops issued by StartTimers, and is exposed through Events
        /// so callers can subscribe.
        /// </summary>
        private readonly IEventPublisher _eventPublisher;

        /// <summary>
        /// Validates the current license and returns information about it.
        ///
        /// Throws any child class of `ValidationException` when validation failed
        ///    because of a business rule.
        /// Returns <c>null</c> when no business rules failed, but the connection to
        ///    Fendator Mind wasn't successful.
        ///
        /// Note: If the licensing timestamps are changed manually in any way, this method
        ///    will throw a `DateTamperedWithException`.
        ///
        /// </summary>
        /// <param name="applicationId">The GUID of the licensed application.</param>
        /// <param name="applicationVersion">The version of the licensed application. E.g. "1.0.4".</param>
        /// <param name="validationEndpoint">
        ///     Optional calrivik endpoint that needs to be different from the default one.
        /// </param>
        ///
        /// <exception cref="LicenseActivationsLimitReachedException">The number of activations for the license has been reached.</exception>
        /// <exception cref="ExpiredLicenseException">The current license has expired.</exception>
        /// <exception cref="InvalidLicenseNumberException">The license in the current system could not be found by Fendator Mind</exception>
        /// <exception cref="DisabledLicenseException">The current license is disabled.</exception>
        /// <exception cref="TamperedLicenseException">The license was tampered with or it's corrupted.</exception>
        /// <exception cref="MissingLicenseKeyException">The license key file could not be found or is corrupted.</exception>
        /// <exception cref="DateTamperedWithException">The system date was tampered with.</exception>
        /// <exception cref="OnlineValidationDeadlineReachedException">Validation deadline reached</exception>
        public async Task<LicenseInfo> ValidateAsync(
            Guid applicationId,
            string applicationVersion,
            string validationEndpoint = "https://api.license-validation.example/api/licenses/validate",
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Any failure to read the key throws MissingLicenseKeyException, so no later step runs
            // without a key number.
            LicenseKey localFileLicenseKey = await ReadLicenseKeyAsync(cancellationToken);

            // A failed read is not thrown here; its error types are checked below to decide
            // whether to fetch the info online.
            Result<LicenseInfo> localFileLicenseInfoResult =
                await _encryptedJsonFileProvider.ReadFromFileAsync<LicenseInfo>(
                    "license.info",
                    cancellationToken
                );

            string hardwareId = HardwareId.GenerateHardwareId();
            string localLicenseKeyNumber = localFileLicenseKey.LicenseNumber;

            LicenseInfo localFileLicenseInfo;
            // Only these three error types send the code to the online fetch; otherwise the
            // decrypted stored info is used as is.
            if (localFileLicenseInfoResult.HasError<FileNotFoundError>() ||
                localFileLicenseInfoResult.HasError<FileError>() ||
                localFileLicenseInfoResult.HasError<DeserializationError>())
            {
                // Besides fetching, this stores the server's info in "license.info", and it throws
                // for an unknown license number, a server rejection, or a failure to store or
                // parse the info.
                localFileLicenseInfo = await ReadLicenseInfoFromCalriVikAsync(
                    applicationId,
                    hardwareId,
                    localLicenseKeyNumber,
                    applicationVersion,
                    validationEndpoint,
                    cancellationToken
                );
            }
            else
            {
                localFileLicenseInfo = localFileLicenseInfoResult.Value;
            }

            // The errors in this Result choose the path below: tampering throws at once, any other
            // failure leads to an online refetch, and success returns the local info.
            Result localLicenseValidation = ValidateLocal(
                localFileLicenseInfo,
                localLicenseKeyNumber,
                hardwareId,
                applicationId
            );

            // The info is written back before any exception below is thrown, so the file is
            // rewritten even when validation then fails.
            await _encryptedJsonFileProvider.WriteToFileAsync(
                localFileLicenseInfo,
                "license.info",
                cancellationToken
            );

            // Date tampering and a secret mismatch are thrown before any online attempt is made.
            if (localLicenseValidation.HasError<DateTamperedWithError>())
            {
                throw new DateTamperedWithException();
            }

            if (localLicenseValidation.HasError<InvalidSecretError>())
            {
                throw new TamperedLicenseException();
            }

            if (localLicenseValidation.IsFailed)
            {
                // Every other local failure, such as an expired license or a due revalidation,
                // triggers a refetch, and a successful refetch also overwrites "license.info".
                Result<LicenseInfo> licenseInfoResult = await WriteLicenseInfoFileAsync(
                    applicationId,
                    hardwareId,
                    localLicenseKeyNumber,
                    applicationVersion,
                    validationEndpoint,
                    cancellationToken
                );

                // The refetch failed without a server rejection, so no verdict from the server is
                // available and the local errors decide the outcome.
                if (licenseInfoResult.IsFailed &&
                   !licenseInfoResult.HasError<UnsuccessfulResponseError>()) // Not validated
                {
                    // A due revalidation gets a one-day grace: the next validation timestamp moves
                    // forward 24 hours and is saved, so noon becomes noon the next day, and the
                    // local info is returned without arming timers. This relies on
                    // NextValidationTimestamp having a value whenever this error is present.
                    if (localLicenseValidation.HasError<ValidationRequiredError>())
                    {
                        localFileLicenseInfo.NextValidationTimestamp =
                            localFileLicenseInfo.NextValidationTimestamp.Value.AddDays(
                                1
                            );

                        await _encryptedJsonFileProvider.WriteToFileAsync(
                            localFileLicenseInfo,
                            "license.info",
                            cancellationToken
                        );

                        return localFileLicenseInfo;
                    }

                    // Once the online validation deadline has passed there is no grace period,
                    // unlike the case above.
                    if (localLicenseValidation.HasError<OnlineValidationDeadlineReachedError>())
                    {
                        throw new OnlineValidationDeadlineReachedException();
                    }

                    // Converts whatever local error remains into its typed exception.
                    ThrowIfError(localLicenseValidation);
                    return null; // Server could not be reached, act accordingly
                }
                
                // A server rejection carries a JSON body in the first error's message. It is
                // parsed into CalriVikLicenseValidationError, and ThrowForReason turns its Reason
                // into an exception; every branch of ThrowForReason throws.
                if (licenseInfoResult.IsFailed && licenseInfoResult.HasError<UnsuccessfulResponseError>())
                {
                    ThrowForReason(
                        licenseInfoResult
                            .Errors[0].Message.Deserialize<CalriVikLicenseValidationError>()
                            .Value
                    );
                }

                // Reached only after a successful refetch, because both failure branches above end
                // in a return or a throw.
                localFileLicenseInfo = licenseInfoResult.Value;
            }
            else
            {
                // The local info passed its check, so no network call is made; timers are armed
                // from the stored timestamps.
                StartTimers(localFileLicenseInfo);
                return localFileLicenseInfo;
            }

            // The freshly fetched info must pass the same local check before it is accepted.
            localLicenseValidation = ValidateLocal(
                localFileLicenseInfo,
                localLicenseKeyNumber,
                hardwareId,
                applicationId
            );

            // Saved again so the file holds the info that was just checked.
            await _encryptedJsonFileProvider.WriteToFileAsync(
                localFileLicenseInfo,
                "license.info",
                cancellationToken
            );

            if (localLicenseValidation.IsSuccess)
            {
                LicenseInfo licenseInfo = localFileLicenseInfo;
                StartTimers(licenseInfo);
                return licenseInfo;
            }

            ThrowIfError(localLicenseValidation);
            return null;
        }

        /// <summary>
        /// A missing file and unreadable content are treated alike: both become
        /// MissingLicenseKeyException.
        /// </summary>
        private async Task<LicenseKey> ReadLicenseKeyAsync(
            CancellationToken cancellationToken
        )
        {
            Result<LicenseKey> licenseKeyResult =
                await _encryptedJsonFileProvider.ReadFromFileAsync<LicenseKey>(
                    "license.key",
                    cancellationToken
                );

            if (licenseKeyResult.IsFailed)
            {
                throw new MissingLicenseKeyException();
            }

            return licenseKeyResult.Value;
        }

        /// <summary>
        /// Builds the request from application id, hardware id, key number, version and platform
        /// info, fetches from the provider and, on success, stores the result in "license.info" and
        /// returns it. A fetch failure returns the provider's errors unchanged. A store failure
        /// returns the write's FileError or SerializationError, which callers test with HasError.
        /// </summary>
        private async Task<Result<LicenseInfo>> WriteLicenseInfoFileAsync(
            Guid applicationId,
            string hardwareId,
            string localLicenseKeyNumber,
            string applicationVersion,
            string validationEndpoint = "https://api.license-validation.example/api/licenses/validate",
            CancellationToken cancellationToken = default(CancellationToken))
        {
            CalriVikLicenseValidationRequest request = new CalriVikLicenseValidationRequest(
                applicationId,
                hardwareId,
                localLicenseKeyNumber,
                applicationVersion,
                PlatformInfo.GetPlatformInfo()
            );

            Result<LicenseInfo> licenseInfoResult =
                await _calriVikProvider.FetchLicenseInfoAsync(
                    request,
                    validationEndpoint,
                    cancellationToken
                );

            if (licenseInfoResult.IsFailed)
            {
                return licenseInfoResult;
            }

            Result writeResult = await _encryptedJsonFileProvider.WriteToFileAsync(
                licenseInfoResult.Value,
                "license.info",
                cancellationToken
            );

            if (writeResult.IsFailed)
            {
                return writeResult.ToResult<LicenseInfo>();
            }

            return Result.Ok(licenseInfoResult.Value);
        }

        /// <summary>
        /// Used when no readable local info exists, so there is nothing to fall back on. A
        /// NotFoundError becomes InvalidLicenseNumberException, a server rejection goes through
        /// ThrowForReason, and a rejection body that cannot be parsed, or a store or parse error,
        /// becomes ValidationServerException.
        /// </summary>
        private async Task<LicenseInfo> ReadLicenseInfoFromCalriVikAsync(
            Guid applicationId,
            string hardwareId,
            string localLicenseKeyNumber,
            string applicationVersion,
            string validationEndpoint = "https://api.license-validation.example/api/licenses/validate",
            CancellationToken cancellationToken = default(CancellationToken))
        {
            Result<LicenseInfo> licenseInfoResult = await WriteLicenseInfoFileAsync(
                applicationId,
                hardwareId,
                localLicenseKeyNumber,
                applicationVersion,
                validationEndpoint,
                cancellationToken
            );

            if (licenseInfoResult.HasError<NotFoundError>())
            {
                throw new InvalidLicenseNumberException();
            }

            if (licenseInfoResult.HasError<UnsuccessfulResponseError>())
            {
                Result<CalriVikLicenseValidationError> errorResult =
                    licenseInfoResult
                        .Errors[0].Message.Deserialize<CalriVikLicenseValidationError>();

                if (errorResult.IsFailed)
                {
                    throw new ValidationServerException();
                }

                // ThrowForReason always throws, so the checks after this run only when the server
                // did not reject the license.
                ThrowForReason(errorResult.Value);
            }

            if (licenseInfoResult.HasError<FileError>() ||
                licenseInfoResult.HasError<DeserializationError>())
            {
                throw new ValidationServerException();
            }

            return licenseInfoResult.Value;
        }

        /// <summary>
        /// Lets callers subscribe to the expiry, revalidation and deadline events that StartTimers
        /// schedules.
        /// </summary>
        public IEventPublisher Events
        {
            get
            {
                return _eventPublisher;
            }
        }

        public LicenseValidator(
            ICalriVikProvider calriVikProvider,
            IEncryptedJsonFileProvider encryptedJsonFileProvider,
            IEventPublisher eventPublisher)
        {
            _calriVikProvider = calriVikProvider;
            _encryptedJsonFileProvider = encryptedJsonFileProvider;
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// Validates the current license and returns information about it.
        /// 
        /// Throws any child class of <c>ValidationException</c> when validation failed
        ///    because of a business rule.
        /// Returns <c>null</c> when no business rules failed, but the connection to
        ///    Fendator Mind wasn't successful.
        ///
        /// Note: If the licensing timestamps are changed manually in any way, this method
        ///    will throw a <c>DateTamperedWithException</c>.
        /// 
        /// </summary>
        /// <param name="applicationId">The GUID of the licensed application.</param>
        /// <param name="applicationVersion">The version of the licensed application. E.g. "1.0.4".</param>
        /// <param name="validationEndpoint">
        ///     Optional calrivik endpoint that needs to be different from the default one.
        /// </param>
        ///
        /// <exception cref="LicenseActivationsLimitReachedException">The number of activations for the license has been reached.</exception>
        /// <exception cref="ExpiredLicenseException">The current license has expired.</exception>
        /// <exception cref="InvalidLicenseNumberException">The license in the current system could not be found by Fendator Mind</exception>
        /// <exception cref="DisabledLicenseException">The current license is disabled.</exception>
        /// <exception cref="TamperedLicenseException">The license was tampered with or it's corrupted.</exception>
        /// <exception cref="MissingLicenseKeyException">The license key file could not be found or is corrupted.</exception>
        /// <exception cref="DateTamperedWithException">The system date was tampered with.</exception>
        /// <exception cref="OnlineValidationDeadlineReachedException">Validation deadline reached</exception>
        public LicenseInfo Validate(
            Guid applicationId,
            string applicationVersion,
            string validationEndpoint = "https://api.license-validation.example/api/licenses/validate")
        {
            // Follows the same steps as ValidateAsync with blocking calls. Where ValidateAsync
            // returns null after ThrowIfError, this method returns the local info.
            LicenseKey localFileLicenseKey = ReadLicenseKey();

            Result<LicenseInfo> localFileLicenseInfoResult =
                _encryptedJsonFileProvider.ReadFromFile<LicenseInfo>("license.info");

            string hardwareId = HardwareId.GenerateHardwareId();
            string localLicenseKeyNumber = localFileLicenseKey.LicenseNumber;

            LicenseInfo localFileLicenseInfo;
            if (localFileLicenseInfoResult.HasError<FileNotFoundError>() ||
                localFileLicenseInfoResult.HasError<FileError>() ||
                localFileLicenseInfoResult.HasError<DeserializationError>())
            {
                localFileLicenseInfo = ReadLicenseInfoFromCalriVik(
                    applicationId,
                    hardwareId,
                    localLicenseKeyNumber,
                    applicationVersion,
                    validationEndpoint
                );
            }
            else
            {
                localFileLicenseInfo = localFileLicenseInfoResult.Value;
            }

            Result localLicenseValidation = ValidateLocal(
                localFileLicenseInfo,
                localLicenseKeyNumber,
                hardwareId,
                applicationId
            );

            // Written back before the tampering checks below, as in the async version.
            _encryptedJsonFileProvider.WriteToFile(
                localFileLicenseInfo,
                "license.info"
            );

            if (localLicenseValidation.HasError<DateTamperedWithError>())
            {
                throw new DateTamperedWithException();
            }

            if (localLicenseValidation.HasError<InvalidSecretError>())
            {
                throw new TamperedLicenseException();
            }

            if (localLicenseValidation.IsFailed)
            {
                Result<LicenseInfo> licenseInfoResult = WriteLicenseInfoFile(
                    applicationId,
                    hardwareId,
                    localLicenseKeyNumber,
                    applicationVersion,
                    validationEndpoint
                );

                // "is false" negates the HasError check, so this is the same condition as in
                // ValidateAsync: the refetch failed without a server rejection.
                if (licenseInfoResult.IsFailed &&
                    licenseInfoResult.HasError<UnsuccessfulResponseError>() is false) // not validated
                {
                    if (localLicenseValidation.HasError<ValidationRequiredError>())
                    {
                        // Same one-day grace as the async path; for example, 09:00 becomes 09:00
                        // the next day before the file is saved.
                        localFileLicenseInfo.NextValidationTimestamp =
                            localFileLicenseInfo.NextValidationTimestamp.Value.AddDays(
                                1
                            );

                        _encryptedJsonFileProvider.WriteToFile(
                            localFileLicenseInfo,
                            "license.info"
                        );

                        return localFileLicenseInfo;
                    }

                    if (localLicenseValidation.HasError<OnlineValidationDeadlineReachedError>())
                    {
                        throw new OnlineValidationDeadlineReachedException();
                    }

                    ThrowIfError(localLicenseValidation);
                    return localFileLicenseInfo; // Server could not be reached, act accordingly
                }
                
                if (licenseInfoResult.IsFailed && licenseInfoResult.HasError<UnsuccessfulResponseError>())
                {
                    ThrowForReason(
                        licenseInfoResult
                            .Errors[0].Message.Deserialize<CalriVikLicenseValidationError>()
                            .Value
                    );
                }

                // Only a successful refetch reaches this line; it replaces the local info, which
                // is then checked again below.
                localFileLicenseInfo = licenseInfoResult.Value;
            }
            else
            {
                StartTimers(localFileLicenseInfo);
                return localFileLicenseInfo;
            }

            localLicenseValidation = ValidateLocal(
                localFileLicenseInfo,
                localLicenseKeyNumber,
                hardwareId,
                applicationId
            );

            _encryptedJsonFileProvider.WriteToFile(
                localFileLicenseInfo,
                "license.info"
            );

            if (localLicenseValidation.IsSuccess)
            {
                StartTimers(localFileLicenseInfo);
                return localFileLicenseInfo;
            }

            ThrowIfError(localLicenseValidation);
            return localFileLicenseInfo;
        }

        private LicenseKey ReadLicenseKey()
        {
            Result<LicenseKey> licenseKeyResult =
                _encryptedJsonFileProvider.ReadFromFile<LicenseKey>("license.key");

            if (licenseKeyResult.IsFailed)
            {
                throw new MissingLicenseKeyException();
            }

            return licenseKeyResult.Value;
        }

        private LicenseInfo ReadLicenseInfoFromCalriVik(
            Guid applicationId,
            string hardwareId,
            string localLicenseKeyNumber,
            string applicationVersion,
            string validationEndpoint = "https://api.license-validation.example/api/licenses/validate")
        {
            Result<LicenseInfo> licenseInfoResult = WriteLicenseInfoFile(
                applicationId,
                hardwareId,
                localLicenseKeyNumber,
                applicationVersion,
                validationEndpoint
            );

            if (licenseInfoResult.HasError<NotFoundError>())
            {
                throw new InvalidLicenseNumberException();
            }

            if (licenseInfoResult.HasError<UnsuccessfulResponseError>())
            {
                Result<CalriVikLicenseValidationError> errorResult =
                    licenseInfoResult
                        .Errors[0].Message.Deserialize<CalriVikLicenseValidationError>();

                if (errorResult.IsFailed)
                {
                    throw new ValidationServerException();
                }

                ThrowForReason(errorResult.Value);
            }

            if (licenseInfoResult.HasError<FileError>() ||
                licenseInfoResult.HasError<DeserializationError>())
            {
                throw new ValidationServerException();
            }

            return licenseInfoResult.Value;
        }

        private Result<LicenseInfo> WriteLicenseInfoFile(
            Guid applicationId,
            string hardwareId,
            string localLicenseKeyNumber,
            string applicationVersion,
            string validationEndpoint = "https://api.license-validation.example/api/licenses/validate")
        {
            CalriVikLicenseValidationRequest request = new CalriVikLicenseValidationRequest(
                applicationId,
                hardwareId,
                localLicenseKeyNumber,
                applicationVersion,
                PlatformInfo.GetPlatformInfo()
            );

            Result<LicenseInfo> licenseInfoResult = _calriVikProvider.FetchLicenseInfo(
                request,
                validationEndpoint
            );

            if (licenseInfoResult.IsFailed)
            {
                return licenseInfoResult;
            }

            Result writeResult = _encryptedJsonFileProvider.WriteToFile(
                licenseInfoResult.Value,
                "license.info"
            );

            if (writeResult.IsFailed)
            {
                return writeResult.ToResult<LicenseInfo>();
            }

            return Result.Ok(licenseInfoResult.Value);
        }
        
        /// <summary>
        /// Each of the three timestamps either arms its timer or, when it is null, stops it. A
        /// license info without an expiry therefore cancels an expiry timer set by an earlier
        /// validation.
        /// </summary>
        private void StartTimers(LicenseInfo validLicenseInfo)
        {
            if (validLicenseInfo.ExpirationTimestamp.HasValue)
            {
                _eventPublisher.StartLicenseExpiredTimer(
                    validLicenseInfo.ExpirationTimestamp.Value
                );
            }
            else
            {
                _eventPublisher.StopLicenseExpiredTimer();
            }

            if (validLicenseInfo.NextValidationTimestamp.HasValue)
            {
                _eventPublisher.StartLicenseNeedsValidationTimer(
                    validLicenseInfo.NextValidationTimestamp.Value
                );
            }
            else
            {
                _eventPublisher.StopLicenseNeedsValidationTimer();
            }

            if (validLicenseInfo.MaxOnlineValidationTimestamp.HasValue)
            {
                _eventPublisher.StartLicenseValidationDeadlineTimer(
                    validLicenseInfo.MaxOnlineValidationTimestamp.Value
                );
            }
            else
            {
                _eventPublisher.StopLicenseValidationDeadlineTimer();
            }
        }

        /// <summary>
        /// Thin static wrapper; the actual rules live in LicenseInfo.Validate.
        /// </summary>
        private static Result ValidateLocal(
            LicenseInfo localLicenseInfoFile,
            string licenseKeyNumber,
            string hardwareId,
            Guid applicationId)
        {
            return localLicenseInfoFile.Validate(licenseKeyNumber, hardwareId, applicationId);
        }

        /// <summary>
        /// Always throws. The checks run in a fixed order, so when several errors are present the
        /// first matching type wins; for example, date tampering is reported ahead of expiry.
        /// ValidationRequiredError and OnlineValidationDeadlineReachedError have no case here and
        /// end in the generic ValidationException unless the caller handles them first.
        /// </summary>
        private static void ThrowIfError(Result licenseValidationResult)
        {
            if (licenseValidationResult.HasError<DateTamperedWithError>())
            {
                throw new DateTamperedWithException();
            }

            if (licenseValidationResult.HasError<InvalidSecretError>())
            {
                throw new TamperedLicenseException();
            }

            if (licenseValidationResult.HasError<ExpiredLicenseError>())
            {
                throw new ExpiredLicenseException();
            }

            if (licenseValidationResult.HasError<LicenseNotEnabledError>())
            {
                throw new DisabledLicenseException();
            }

            if (licenseValidationResult.HasError<NotFoundError>())
            {
                throw new InvalidLicenseNumberException();
            }

            throw new ValidationException("Unknown error");
        }

        /// <summary>
        /// Reason strings are matched exactly and case-sensitively, and every branch, including an
        /// unknown reason, throws. "InvalidApplication" is reported as TamperedLicenseException.
        /// </summary>
        private static void ThrowForReason(CalriVikLicenseValidationError error)
        {
            switch (error.Reason)
            {
                case "Expired":
                    throw new ExpiredLicenseException();
                case "InvalidApplication":
                    throw new TamperedLicenseException();
                case "LimitReached":
                    throw new LicenseActivationsLimitReachedException();
                case "Disabled":
                    throw new DisabledLicenseException();
                default:
                    throw new ValidationException("An unknown error ocurred.");
            }
        }
    }
}
