using System;
using Google.Protobuf.WellKnownTypes;
using ProtoTimestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace AuthClient.Extensions;

/// <summary>
/// Extension методы для конверсии типов между Protobuf и .NET стандартными типами
/// </summary>
public static class TypeConversionExtensions
{
    /// <summary>
    /// Конвертирует Protobuf Timestamp (long Unix timestamp) в DateTime
    /// </summary>
    /// <param name="unixTimestamp">Unix timestamp в секундах</param>
    /// <returns>DateTime в UTC</returns>
    public static DateTime ToDateTime(this long unixTimestamp)
    {
        // Zero and negative values are both treated as "no value", so dates before 1970 cannot
        // round-trip.
        if (unixTimestamp <= 0)
            return DateTime.MinValue;

        // For example, 86400 becomes 1970-01-02 00:00:00 UTC. Values outside the range
        // DateTimeOffset supports throw ArgumentOutOfRangeException.
        return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
    }

    /// <summary>
    /// Конвертирует Protobuf Timestamp (long Unix timestamp) в nullable DateTime
    /// </summary>
    /// <param name="unixTimestamp">Unix timestamp в секундах</param>
    /// <returns>DateTime в UTC или null если timestamp невалиден</returns>
    public static DateTime? ToNullableDateTime(this long unixTimestamp)
    {
        if (unixTimestamp <= 0)
            return null;

        return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
    }

    /// <summary>
    /// Конвертирует DateTime в Unix timestamp для Protobuf
    /// </summary>
    /// <param name="dateTime">DateTime для конвертации</param>
    /// <returns>Unix timestamp в секундах</returns>
    public static long ToUnixTimestamp(this DateTime dateTime)
    {
        // default(DateTime) equals MinValue, so this is a single check; it maps to 0, which
        // matches the <= 0 rule in ToDateTime.
        if (dateTime == DateTime.MinValue || dateTime == default(DateTime))
            return 0;

        // A DateTime of Unspecified kind is treated as local time here, so its offset changes the
        // result.
        return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Конвертирует nullable DateTime в Unix timestamp для Protobuf
    /// </summary>
    /// <param name="dateTime">DateTime для конвертации</param>
    /// <returns>Unix timestamp в секундах или 0 если DateTime равен null</returns>
    public static long ToUnixTimestamp(this DateTime? dateTime)
    {
        // null, MinValue and default all map to 0, which ToNullableDateTime turns back into null.
        if (!dateTime.HasValue || dateTime.Value == DateTime.MinValue || dateTime.Value == default(DateTime))
            return 0;

        return new DateTimeOffset(dateTime.Value).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Конвертирует Protobuf string в .NET string с учётом null
    /// </summary>
    /// <param name="protoString">Protobuf string</param>
    /// <returns>.NET string или null</returns>
    public static string? ToClientString(this string? protoString)
    {
        // An empty proto string becomes null, so "" and null do not round-trip as different
        // values.
        return string.IsNullOrEmpty(protoString) ? null : protoString;
    }

    /// <summary>
    /// Конвертирует .NET string в Protobuf string с учётом null
    /// </summary>
    /// <param name="clientString">.NET string</param>
    /// <returns>Protobuf string или пустая строка</returns>
    public static string ToProtoString(this string? clientString)
    {
        // Proto string fields cannot hold null, so null is sent as an empty string.
        return clientString ?? string.Empty;
    }
}
