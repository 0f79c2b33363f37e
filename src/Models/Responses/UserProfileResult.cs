using AuthClient.Models.Profile;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат получения или изменения профиля пользователя
/// </summary>
public class UserProfileResult : OperationResult
{
    /// <summary>
    /// Профиль (null при ошибке)
    /// </summary>
    public UserProfile? Profile { get; set; }
}
