namespace AuthClient.Utilities;

/// <summary>
/// Данные аутентификации, которые TokenManager передает в ITokenStore и получает из него
/// </summary>
public class AuthData
{
}
