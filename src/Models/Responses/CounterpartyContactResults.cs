using AuthClient.Models.Counterparty;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с контактом контрагента
/// </summary>
public class CounterpartyContactResult : OperationResult
{
    /// <summary>
    /// Контакт (при успехе)
    /// </summary>
    public CounterpartyContact? Contact { get; set; }
}

/// <summary>
/// Результат получения списка контактов контрагентов
/// </summary>
public class CounterpartyContactsListResult : OperationResult
{
    /// <summary>
    /// Контакты
    /// </summary>
    public List<CounterpartyContact> Contacts { get; set; } = new();

    /// <summary>
    /// Общее количество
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
