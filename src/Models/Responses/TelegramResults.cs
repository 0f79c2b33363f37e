using AuthClient.Models.Telegram;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат получения или изменения пользователя Telegram
/// </summary>
public class TelegramUserResult : OperationResult
{
    /// <summary>
    /// Пользователь (null при ошибке)
    /// </summary>
    public TelegramUser? User { get; set; }
}

/// <summary>
/// Результат получения списка пользователей Telegram
/// </summary>
public class TelegramUserListResult : OperationResult
{
    /// <summary>
    /// Пользователи текущей страницы
    /// </summary>
    public List<TelegramUser> Users { get; set; } = new();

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
}
