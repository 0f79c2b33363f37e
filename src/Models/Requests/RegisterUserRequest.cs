namespace AuthClient.Models.Requests;

/// <summary>
/// Данные для регистрации учетной записи пользователя
/// </summary>
public class RegisterUserRequest
{
    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Email
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Пароль
    /// </summary>
    public string Password { get; set; } = string.Empty;
}
