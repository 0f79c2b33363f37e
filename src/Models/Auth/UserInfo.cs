namespace AuthClient.Models.Auth;

/// <summary>
/// Учетная запись пользователя
/// </summary>
public class UserInfo
{
    /// <summary>
    /// ID пользователя
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Email
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Активна ли учетная запись
    /// </summary>
    public bool IsActive { get; set; }
}
