namespace AuthClient.Models.Telegram;

/// <summary>
/// Статус запроса на регистрацию в мессенджере
/// </summary>
public enum TelegramRegistrationStatus
{
    /// <summary>
    /// Ожидает рассмотрения
    /// </summary>
    Pending,

    /// <summary>
    /// Одобрен
    /// </summary>
    Approved,

    /// <summary>
    /// Отклонен
    /// </summary>
    Rejected,

    /// <summary>
    /// Отменен пользователем
    /// </summary>
    Cancelled,

    /// <summary>
    /// Время ожидания истекло
    /// </summary>
    Expired
}
