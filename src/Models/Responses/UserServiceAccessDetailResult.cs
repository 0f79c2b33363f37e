using AuthClient.Models.Auth;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат получения подробных доступов пользователя к сервисам
/// </summary>
public class UserServiceAccessDetailResult : OperationResult
{
    /// <summary>
    /// Доступы к сервисам
    /// </summary>
    public List<UserServiceAccess> ServiceAccess { get; set; } = new();
}
