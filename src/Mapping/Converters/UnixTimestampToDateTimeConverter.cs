using AutoMapper;

namespace AuthClient.Mapping.Converters;

/// <summary>
/// Конвертер Unix timestamp в DateTime
/// </summary>
public class UnixTimestampToDateTimeConverter : IValueConverter<long, DateTime>
{
    /// <summary>
    /// Zero or a negative value means no date, so the result is DateTime.MinValue rather than
    /// 1970-01-01 or an earlier date.
    /// </summary>
    public DateTime Convert(long sourceMember, ResolutionContext context)
    {
        if (sourceMember <= 0)
        {
            return DateTime.MinValue;
        }

        // Seconds since the Unix epoch, read as UTC; for example, 86400 gives 1970-01-02 00:00
        // UTC. Values beyond the range FromUnixTimeSeconds accepts throw.
        return DateTimeOffset.FromUnixTimeSeconds(sourceMember).UtcDateTime;
    }
}

/// <summary>
/// Конвертер Unix timestamp в nullable DateTime
/// </summary>
public class UnixTimestampToNullableDateTimeConverter : IValueConverter<long, DateTime?>
{
    /// <summary>
    /// Zero or a negative value gives null, so the nullable date fields stay unset.
    /// </summary>
    public DateTime? Convert(long sourceMember, ResolutionContext context)
    {
        if (sourceMember <= 0)
        {
            return null;
        }

        return DateTimeOffset.FromUnixTimeSeconds(sourceMember).UtcDateTime;
    }
}

/// <summary>
/// Конвертер DateTime в Unix timestamp
/// </summary>
public class DateTimeToUnixTimestampConverter : IValueConverter<DateTime, long>
{
    public long Convert(DateTime sourceMember, ResolutionContext context)
    {
        // MinValue and default are the same value, so this writes 0 for "no date", which the
        // reverse converters read back as MinValue or null.
        if (sourceMember == DateTime.MinValue || sourceMember == default)
        {
            return 0;
        }

        // The DateTimeOffset constructor uses the DateTime's Kind, so a Local or Unspecified value
        // is shifted by the machine's UTC offset before the seconds are taken.
        return new DateTimeOffset(sourceMember).ToUnixTimeSeconds();
    }
}

/// <summary>
/// Конвертер nullable DateTime в Unix timestamp
/// </summary>
public class NullableDateTimeToUnixTimestampConverter : IValueConverter<DateTime?, long>
{
    public long Convert(DateTime? sourceMember, ResolutionContext context)
    {
        // Null, MinValue and default all map to 0, the same marker the reverse converter turns
        // back into null.
        if (!sourceMember.HasValue || sourceMember.Value == DateTime.MinValue || sourceMember.Value == default)
        {
            return 0;
        }

        return new DateTimeOffset(sourceMember.Value).ToUnixTimeSeconds();
    }
}

/// <summary>
/// Конвертер строки в nullable строку (пустая строка становится null)
/// </summary>
public class EmptyStringToNullConverter : IValueConverter<string?, string?>
{
    public string? Convert(string? sourceMember, ResolutionContext context)
    {
        return string.IsNullOrEmpty(sourceMember) ? null : sourceMember;
    }
}

/// <summary>
/// Конвертер nullable строки в строку (null становится пустой строкой)
/// </summary>
public class NullToEmptyStringConverter : IValueConverter<string?, string>
{
    public string Convert(string? sourceMember, ResolutionContext context)
    {
        return sourceMember ?? string.Empty;
    }
}
