using AuthClient.Models.Auth;
using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Интерфейс для служб аутентификации и авторизации
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Аутентификация пользователя по логину и паролю
    /// </summary>
    Task<AuthenticationResult> LoginAsync(
        string username,
        string password,
        string serviceId,
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Аутентификация пользователя через Telegram
    /// </summary>
    Task<AuthenticationResult> LoginTelegramAsync(
        long telegramId,
        string serviceId,
        string? password = null,
        string? organizationId = null,
        TelegramUserInfo? telegramUserInfo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Выход пользователя из системы
    /// </summary>
    Task<OperationResult> LogoutAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Обновление access token
    /// </summary>
    Task<AuthenticationResult> RefreshTokenAsync(
        string refreshToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Смена пароля пользователя
    /// </summary>
    Task<OperationResult> ChangePasswordAsync(
        string userId,
        string currentPassword,
        string newPassword,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs a user in by Telegram id plus phone number for the given service; organizationId is
    /// optional.
    /// </summary>
    Task<AuthenticationResult> LoginByTelegramAndPhoneAsync(
        long telegramId,
        string phoneNumber,
        string serviceId,
        string? organizationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Аутентификация сервиса API ключом и секретом
    /// </summary>
    Task<AuthenticationResult> LoginServiceAsync(
        string apiKey,
        string apiSecret,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Завершает двухфакторную аутентификацию и получает токены доступа
    /// </summary>
    Task<CompleteTwoFactorResult> CompleteTwoFactorAuthAsync(
        string twoFactorSessionId,
        string verificationCode,
        string? organizationId = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Пакетная валидация доступа пользователя к сервису по нескольким разрешениям
    /// </summary>
    Task<ServiceAccessValidationResult> ValidateServiceAccessBatchAsync(
        string serviceId,
        List<string> permissionCodes,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Обновляет токен сервиса по refresh token (без X-Service-Authorization)
    /// </summary>
    Task<AuthenticationResult> RefreshServiceTokenAsync(
        string refreshToken,
        CancellationToken cancellationToken = default);
}
