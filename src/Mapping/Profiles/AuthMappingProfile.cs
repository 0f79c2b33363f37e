using AuthClient.Mapping.Converters;
using AuthClient.Models.Auth;
using AuthClient.Models.Profile;
using AuthClient.Models.Telegram;
using AuthServer.Contracts;

namespace AuthClient.Mapping.Profiles;

/// <summary>
/// Профиль маппинга пользователей, токенов, профилей и пользователей Telegram
/// </summary>
public class AuthMappingProfile : CommonMappingProfile
{
    /// <summary>
    /// Dates travel as Unix seconds and go through the converters of CommonMappingProfile
    /// (0 gives DateTime.MinValue or null). Every other member maps by name.
    /// </summary>
    public AuthMappingProfile()
    {
        // Учетные записи
        CreateMap<UserDto, UserInfo>();

        // Токены: the contract's token strings land in the masked members, as in
        // TokenValidationService.GetTokenInfoAsync; last_used 0 means never used.
        CreateMap<TokenInfoDto, TokenInfo>()
            .ForMember(dest => dest.AccessTokenMasked, opt => opt.MapFrom(src => src.AccessToken))
            .ForMember(dest => dest.RefreshTokenMasked, opt => opt.MapFrom(src => src.RefreshToken))
            .ForMember(dest => dest.LastUsed, opt => opt.MapFrom(src => src.LastUsed > 0 ? src.LastUsed : (long?)null));

        CreateMap<TokenStatisticsDto, TokenStatistics>();

        // Профили
        CreateMap<UserProfileDto, UserProfile>();

        MapNullableUnixTimestamp(CreateMap<PersonProfileDto, PersonProfile>(),
                dest => dest.BirthDate, src => src.BirthDate)
            .ForMember(dest => dest.Gender, opt => opt.MapFrom(src => (Gender)src.Gender));

        MapUnixTimestamp(CreateMap<TelegramAccountDto, TelegramAccount>(),
                dest => dest.CreateDate, src => src.CreateDate)
            .ForMember(dest => dest.Status, opt => opt.MapFrom(src => (TelegramAccountStatus)src.Status));

        // Client profile to contract: a protobuf string setter rejects null, so null strings are
        // sent as "" and a null birth date as 0. The birth date is a calendar date, so its clock
        // time is taken as UTC whatever its kind, and no time zone moves it to another day.
        CreateMap<PersonProfile, PersonProfileDto>()
            .ForMember(dest => dest.FirstName, opt => opt.MapFrom(src => src.FirstName ?? string.Empty))
            .ForMember(dest => dest.LastName, opt => opt.MapFrom(src => src.LastName ?? string.Empty))
            .ForMember(dest => dest.MiddleName, opt => opt.MapFrom(src => src.MiddleName ?? string.Empty))
            .ForMember(dest => dest.PhoneNumber, opt => opt.MapFrom(src => src.PhoneNumber ?? string.Empty))
            .ForMember(dest => dest.Email, opt => opt.MapFrom(src => src.Email ?? string.Empty))
            .ForMember(dest => dest.Gender, opt => opt.MapFrom(src => (int)src.Gender))
            .ForMember(dest => dest.BirthDate,
                opt => opt.ConvertUsing<DateTime?>(new NullableDateTimeToUnixTimestampConverter(),
                    src => src.BirthDate.HasValue ? DateTime.SpecifyKind(src.BirthDate.Value, DateTimeKind.Utc) : null));

        // Пользователи Telegram
        MapNullableUnixTimestamp(
                MapUnixTimestamp(CreateMap<TelegramUserDto, TelegramUser>(),
                    dest => dest.CreateDate, src => src.CreateDate),
                dest => dest.LastLoginDate, src => src.LastLoginDate);
    }
}
