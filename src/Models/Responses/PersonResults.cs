using AuthClient.Models.Person;

namespace AuthClient.Models.Responses;

/// <summary>
/// Результат операции с физическим лицом
/// </summary>
public class PersonResult : OperationResult
{
    /// <summary>
    /// Физическое лицо (null при ошибке или если сервер его не вернул)
    /// </summary>
    public PersonInfo? Person { get; set; }
}

/// <summary>
/// Результат получения списка физических лиц
/// </summary>
public class PersonsListResult : OperationResult
{
    /// <summary>
    /// Физические лица
    /// </summary>
    public List<PersonInfo> Persons { get; set; } = new();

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
