using AuthClient.Models.Counterparty;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с контрагентом
/// </summary>
public class CounterpartyResult : OperationResult
{
    /// <summary>
    /// Контрагент (при успехе)
    /// </summary>
    public CounterpartyInfo? Counterparty { get; set; }
}

/// <summary>
/// Результат получения списка контрагентов
/// </summary>
public class CounterpartiesListResult : OperationResult
{
    /// <summary>
    /// Контрагенты на странице
    /// </summary>
    public List<CounterpartyInfo> Counterparties { get; set; } = new();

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

/// <summary>
/// Результат операции с юрисдикционными данными контрагента
/// </summary>
public class JurisdictionDataResult : OperationResult
{
    /// <summary>
    /// Юрисдикционные данные (при успехе)
    /// </summary>
    public JurisdictionData? Data { get; set; }
}
