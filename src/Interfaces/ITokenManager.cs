using AuthClient.TokenManagement;
using AuthClient.Utilities;

namespace AuthClient.Interfaces;

/// <summary>
/// Менеджер данных аутентификации
/// </summary>
public interface ITokenManager
{
    /// <summary>
    /// Событие успешного обновления токенов
    /// </summary>
    event EventHandler<TokensRefreshedEventArgs>? TokensRefreshed;

    /// <summary>
    /// Событие ошибки обновления токенов
    /// </summary>
    event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

    /// <summary>
    /// Получает текущие данные аутентификации
    /// </summary>
    Task<AuthData?> GetCurrentAuthDataAsync();

    /// <summary>
    /// Сохраняет данные аутентификации
    /// </summary>
    Task StoreAuthDataAsync(AuthData authResult);
}
