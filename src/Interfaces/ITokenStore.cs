using AuthClient.Utilities;

namespace AuthClient.Interfaces;

/// <summary>
/// Хранилище данных аутентификации, которое TokenManager получает от приложения
/// </summary>
public interface ITokenStore
{
    /// <summary>
    /// Задает тип claim, по которому хранилище связывает данные
    /// </summary>
    void Binding(string claimType);

    /// <summary>
    /// Читает сохраненные данные аутентификации
    /// </summary>
    Task<AuthData?> GetKeysAsync();

    /// <summary>
    /// Сохраняет данные аутентификации
    /// </summary>
    Task StoreKeysAsync(AuthData authData);
}
