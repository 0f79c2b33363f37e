namespace AuthClient.Models.Auth;

/// <summary>
/// Информация о выданном токене
/// </summary>
public class TokenInfo
{
    /// <summary>
    /// ID токена
    /// </summary>
    public string TokenId { get; set; } = string.Empty;

    /// <summary>
    /// Маскированный токен доступа
    /// </summary>
    public string AccessTokenMasked { get; set; } = string.Empty;

    /// <summary>
    /// Маскированный токен обновления
    /// </summary>
    public string RefreshTokenMasked { get; set; } = string.Empty;

    /// <summary>
    /// Время истечения (Unix timestamp в секундах)
    /// </summary>
    public long ExpiresAt { get; set; }

    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// ID сервиса
    /// </summary>
    public string ServiceId { get; set; } = string.Empty;

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>
    /// Отозван ли токен
    /// </summary>
    public bool IsRevoked { get; set; }

    /// <summary>
    /// Время создания (Unix timestamp в секундах)
    /// </summary>
    public long CreateDate { get; set; }

    /// <summary>
    /// Время последнего использования (Unix timestamp в секундах), null если не использовался
    /// </summary>
    public long? LastUsed { get; set; }
}
