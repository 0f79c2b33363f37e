using AuthClient.Models.Auth;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат регистрации учетной записи пользователя
/// </summary>
public class UserRegistrationResult : OperationResult
{
    /// <summary>
    /// Созданный пользователь (null при ошибке)
    /// </summary>
    public UserInfo? User { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static UserRegistrationResult CreateSuccess(UserInfo user, string message)
    {
        return new UserRegistrationResult { Success = true, Message = message, User = user };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new UserRegistrationResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new UserRegistrationResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат получения или изменения пользователя
/// </summary>
public class UserInfoResult : OperationResult
{
    /// <summary>
    /// Пользователь (null при ошибке)
    /// </summary>
    public UserInfo? User { get; set; }

    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static UserInfoResult CreateSuccess(UserInfo user, string message)
    {
        return new UserInfoResult { Success = true, Message = message, User = user };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new UserInfoResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new UserInfoResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}

/// <summary>
/// Результат получения списка пользователей
/// </summary>
public class UserListResult : OperationResult
{
    /// <summary>
    /// Пользователи текущей страницы
    /// </summary>
    public List<UserInfo> Users { get; set; } = new();

    /// <summary>
    /// Общее количество пользователей
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Номер страницы
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Размер страницы
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static new UserListResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new UserListResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}
