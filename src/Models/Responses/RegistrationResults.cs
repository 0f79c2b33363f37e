using AuthClient.Models.Registration;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат подачи заявки на регистрацию
/// </summary>
public class RegistrationResult : OperationResult
{
    /// <summary>
    /// ID созданной заявки
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
}

/// <summary>
/// Результат получения статуса заявки на регистрацию
/// </summary>
public class RegistrationStatusResult : OperationResult
{
    /// <summary>
    /// Заявка (null, если сервер не вернул заявку)
    /// </summary>
    public RegistrationInfo? Request { get; set; }
}

/// <summary>
/// Результат получения списка заявок на регистрацию
/// </summary>
public class RegistrationListResult : OperationResult
{
    /// <summary>
    /// Заявки текущей страницы
    /// </summary>
    public List<RegistrationInfo> Requests { get; set; } = new();

    /// <summary>
    /// Общее количество заявок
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

/// <summary>
/// Результат одобрения заявки на регистрацию
/// </summary>
public class ApproveRegistrationResult : OperationResult
{
    /// <summary>
    /// ID созданного пользователя
    /// </summary>
    public string CreatedUserId { get; set; } = string.Empty;
}
