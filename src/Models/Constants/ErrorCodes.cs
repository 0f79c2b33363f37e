namespace AuthClient.Models.Constants;

/// <summary>
/// Коды ошибок проверки токенов на сервере
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// Сервер не смог проверить разрешение
    /// </summary>
    public const string PermissionCheckFailed = "PERMISSION_CHECK_FAILED";

    /// <summary>
    /// Сервер не смог вернуть сервисы пользователя
    /// </summary>
    public const string GetUserServicesFailed = "GET_USER_SERVICES_FAILED";

    /// <summary>
    /// Сервер не смог вернуть информацию о токене
    /// </summary>
    public const string GetTokenInfoFailed = "GET_TOKEN_INFO_FAILED";
}
