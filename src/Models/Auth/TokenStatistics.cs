namespace AuthClient.Models.Auth;

/// <summary>
/// Статистика выданных токенов
/// </summary>
public class TokenStatistics
{
    /// <summary>
    /// Всего токенов
    /// </summary>
    public int TotalTokens { get; set; }

    /// <summary>
    /// Действующих токенов
    /// </summary>
    public int ActiveTokens { get; set; }

    /// <summary>
    /// Истекших токенов
    /// </summary>
    public int ExpiredTokens { get; set; }

    /// <summary>
    /// Отозванных токенов
    /// </summary>
    public int RevokedTokens { get; set; }
}
