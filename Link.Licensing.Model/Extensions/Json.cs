/*
 * JSON helpers over System.Text.Json that return Results. Both methods build identical options:
 * camelCase names and dictionary keys, case-insensitive property matching, and enums as strings.
 * Because of this, whatever Serialize produces, Deserialize can read back. Exceptions are caught
 * and returned as SerializationError or DeserializationError.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using FluentResults;

using Link.Licensing.Model.Errors;

namespace Link.Licensing.Model.Extensions
{
    public static class Json
    {
        public static Result<string> Serialize<T>(this T content)
        {
            try 
            {
                var serializationOptions = new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true,
                    DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                };
                // Enums are written and read by name. For example, LicenseStatus.Enabled becomes
                // "Enabled" rather than 1.
                serializationOptions.Converters.Add(new JsonStringEnumConverter());

                string serializedContent = JsonSerializer.Serialize(content, serializationOptions);
                
                return Result.Ok(serializedContent);
            }
            catch (Exception)
            {
                return Result.Fail(new SerializationError());
            }
        }

        public static Result<T> Deserialize<T>(this string content)
        {
            try
            {
                var serializationOptions = new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true,
                    DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                };
                serializationOptions.Converters.Add(new JsonStringEnumConverter());
                
                var deserializedContent = JsonSerializer.Deserialize<T>(content, serializationOptions);
                // A JSON literal null deserializes to null without throwing, so it is reported as
                // a DeserializationError as well.
                if (deserializedContent is null)
                {
                    return Result.Fail(new DeserializationError());
                }

                return Result.Ok(deserializedContent);
            }
            catch (Exception)
            {
                return Result.Fail(new DeserializationError());
            }
        }
    }
}
