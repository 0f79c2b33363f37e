using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DordeMex.AuthServer.Contracts.Protos;
using AuthClient.Exceptions;
using AuthClient.Models.Auth;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace AuthClient.Services.Implementations;

/// <summary>
/// Результат проверки fingerprint токена
/// </summary>
public class FingerprintVerificationResult
{
    /// <summary>
    /// Действителен ли токен
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Данные токена (если валидный)
    /// </summary>
    public FingerprintTokenPayload? Payload { get; set; }

    /// <summary>
    /// Данные Telegram пользователя (если найден и валидирован)
    /// </summary>
    public DordeMex.AuthServer.Contracts.Protos.TelegamUserInfo.TelegramMiniAppUserData? TelegramUserData { get; set; }

    /// <summary>
    /// Сообщение об ошибке (если не валидный)
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Код ошибки
    /// </summary>
    public FingerprintTokenErrorCode? ErrorCode { get; set; }

    /// <summary>
    /// Leaves IsValid false and every other member null.
    /// </summary>
    public FingerprintVerificationResult()
    {
        // Empty constructor for deserialization
    }

    /// <summary>
    /// Only the error message and code are passed here; TelegramUserData is not set by this
    /// constructor.
    /// </summary>
    public FingerprintVerificationResult(bool isValid, FingerprintTokenPayload? payload = null, string? errorMessage = null, FingerprintTokenErrorCode? errorCode = null)
    {
        IsValid = isValid;
        Payload = payload;
        ErrorMessage = errorMessage;
        ErrorCode = errorCode;
    }
}

/// <summary>
/// Payload fingerprint токена
/// </summary>
[JsonConverter(typeof(FingerprintTokenPayloadJsonConverter))]
public class FingerprintTokenPayload
{
    /// <summary>
    /// Идентификатор сервиса
    /// </summary>
    public string ServiceId { get; set; } = null!;

    /// <summary>
    /// Дата и время создания токена
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Идентификатор пользователя in auth
    /// </summary>
    public string AuthUserId { get; set; } = null!;

    /// <summary>
    /// Идентификатор пользователя в Telegram
    /// </summary>
    public string TelegramUserId { get; set; } = null!;

    /// <summary>
    /// IP адрес пользователя
    /// </summary>
    public string UserIpAddress { get; set; } = null!;

    /// <summary>
    /// User-Agent браузера
    /// </summary>
    public string UserAgent { get; set; } = null!;

    /// <summary>
    /// Отпечаток устройства
    /// </summary>
    public string DeviceFingerprint { get; set; } = null!;

    /// <summary>
    /// Leaves the non-nullable strings null despite their declared defaults; the JSON converter
    /// never uses this constructor.
    /// </summary>
    public FingerprintTokenPayload()
    {
        // Empty constructor for deserialization
    }

    public FingerprintTokenPayload(
        string serviceId,
        DateTime createdAt,
        string authUserId,
        string telegramUserId,
        string userIpAddress,
        string userAgent,
        string deviceFingerprint)
    {
        ServiceId = serviceId;
        CreatedAt = createdAt;
        AuthUserId = authUserId;
        TelegramUserId = telegramUserId;
        UserIpAddress = userIpAddress;
        UserAgent = userAgent;
        DeviceFingerprint = deviceFingerprint;
    }

    /// <summary>
    /// Конвертирует в строку с разделителем |
    /// </summary>
    public override string ToString()
    {
        // Fields are joined with '|' in declaration order. CreatedAt uses the round-trip "O"
        // format, e.g. 2024-01-01T00:00:00.0000000Z.
        return $"{ServiceId}|{CreatedAt:O}|{AuthUserId}|{TelegramUserId}|{UserIpAddress}|{UserAgent}|{DeviceFingerprint}";
    }
}

/// <summary>
/// Custom JSON converter for FingerprintTokenPayload
/// </summary>
public class FingerprintTokenPayloadJsonConverter : JsonConverter<FingerprintTokenPayload>
{
    /// <summary>
    /// Builds the payload by hand so that missing fields become empty strings instead of null.
    /// </summary>
    public override FingerprintTokenPayload? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected StartObject token");

        string? serviceId = null;
        DateTime createdAt = default;
        string? authUserId = null;
        string? telegramUserId = null;
        string? userIpAddress = null;
        string? userAgent = null;
        string? deviceFingerprint = null;

        while (reader.Read())
        {
            // EndObject ends the payload. A stream that ends without it returns whatever fields
            // were read so far.
            if (reader.TokenType == JsonTokenType.EndObject)
                break;

            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("Expected PropertyName token");

            string propertyName = reader.GetString()!;
            // Moves from the property name to its value before the switch reads it.
            reader.Read();

            switch (propertyName)
            {
                case "ServiceId":
                    serviceId = reader.GetString();
                    break;
                case "CreatedAt":
                    // Parses the "O" text written by Write with its value and Kind, whatever the
                    // current culture. A null value throws.
                    createdAt = DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    break;
                case "AuthUserId":
                    authUserId = reader.GetString();
                    break;
                case "TelegramUserId":
                    telegramUserId = reader.GetString();
                    break;
                case "UserIpAddress":
                    userIpAddress = reader.GetString();
                    break;
                case "UserAgent":
                    userAgent = reader.GetString();
                    break;
                case "DeviceFingerprint":
                    deviceFingerprint = reader.GetString();
                    break;
                default:
                    // Skip steps over the whole value, including nested objects or arrays, so
                    // unknown properties are ignored.
                    reader.Skip();
                    break;
            }
        }

        // Any field that is absent becomes an empty string. A missing CreatedAt stays
        // default(DateTime).
        return new FingerprintTokenPayload(
            serviceId ?? string.Empty,
            createdAt,
            authUserId ?? string.Empty,
            telegramUserId ?? string.Empty,
            userIpAddress ?? string.Empty,
            userAgent ?? string.Empty,
            deviceFingerprint ?? string.Empty);
    }

    /// <summary>
    /// Property names match the names Read expects, so the JSON round-trips through this converter.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FingerprintTokenPayload value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("ServiceId", value.ServiceId);
        // Writes the "O" format so that DateTime.Parse in Read gets back the same value and Kind.
        writer.WriteString("CreatedAt", value.CreatedAt.ToString("O"));
        writer.WriteString("AuthUserId", value.AuthUserId);
        writer.WriteString("TelegramUserId", value.TelegramUserId);
        writer.WriteString("UserIpAddress", value.UserIpAddress);
        writer.WriteString("UserAgent", value.UserAgent);
        writer.WriteString("DeviceFingerprint", value.DeviceFingerprint);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Код ошибки проверки fingerprint токена
/// </summary>
public enum FingerprintTokenErrorCode
{
}
