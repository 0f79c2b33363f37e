using AutoMapper;
using AuthClient.Models.AccessLog;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга AccessLogEntryDto (gRPC) в AccessLogEntry (модель клиента)
/// </summary>
public class AccessLogMappingProfile : CommonMappingProfile
{
    /// <summary>
    /// Members with the same name map directly. Empty optional text fields become null, and the
    /// unix-seconds timestamp becomes a UTC DateTime.
    /// </summary>
    public AccessLogMappingProfile()
    {
        var map = CreateMap<AccessLogEntryDto, AccessLogEntry>();
        MapEmptyStringToNull(map, dest => dest.UserId, src => src.UserId);
        MapEmptyStringToNull(map, dest => dest.Username, src => src.Username);
        MapEmptyStringToNull(map, dest => dest.ServiceId, src => src.ServiceId);
        MapEmptyStringToNull(map, dest => dest.ServiceName, src => src.ServiceName);
        MapEmptyStringToNull(map, dest => dest.Method, src => src.Method);
        MapEmptyStringToNull(map, dest => dest.IpAddress, src => src.IpAddress);
        MapEmptyStringToNull(map, dest => dest.ErrorMessage, src => src.ErrorMessage);
        MapUnixTimestamp(map, dest => dest.Timestamp, src => src.Timestamp);
    }
}
