namespace AuthClient.Models.Registration;

/// <summary>
/// Статус заявки на регистрацию
/// </summary>
public enum RegistrationStatus
{
    /// <summary>
    /// Ожидает рассмотрения
    /// </summary>
    Pending,
    /// <summary>
    /// Одобрена
    /// </summary>
    Approved,
    /// <summary>
    /// Отклонена
    /// </summary>
    Rejected,
    /// <summary>
    /// Отменена пользователем
    /// </summary>
    Cancelled,
    /// <summary>
    /// Истек срок действия
    /// </summary>
    Expired
}
