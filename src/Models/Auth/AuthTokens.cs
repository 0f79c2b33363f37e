using AuthClient.Models.TwoFactor;

namespace AuthClient.Models.Auth;

/// <summary>
/// Набор токенов аутентификации
/// </summary>
public class AuthTokens
{
    /// <summary>
    /// Токен доступа
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>
    /// Токен обновления
    /// </summary>
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>
    /// Время истечения токена доступа (Unix timestamp в секундах)
    /// </summary>
    public long ExpiresAt { get; set; }

    /// <summary>
    /// ID пользователя
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// ID сервиса
    /// </summary>
    public string? ServiceId { get; set; }

    /// <summary>
    /// ID организации
    /// </summary>
    public string? OrganizationId { get; set; }

    /// <summary>
    /// Статус двухфакторной аутентификации
    /// </summary>
    public TwoFactorStatus? TwoFactorStatus { get; set; }

    /// <summary>
    /// ID сессии двухфакторной аутентификации
    /// </summary>
    public string? TwoFactorSessionId { get; set; }

    /// <summary>
    /// Время истечения токена доступа (UTC)
    /// </summary>
    public DateTime ExpiresAtDateTime => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;

    /// <summary>
    /// Истек ли токен доступа
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAt;

    /// <summary>
    /// Истекает ли токен доступа в ближайшие 5 минут
    /// </summary>
    public bool NeedsRefresh => DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() >= ExpiresAt;
}
