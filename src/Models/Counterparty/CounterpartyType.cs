using System.Text.Json.Serialization;

namespace AuthClient.Models.Counterparty;

/// <summary>
/// Тип контрагента (соответствует CounterpartyType из proto)
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CounterpartyType
{
    /// <summary>
    /// Не определен
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Клиент
    /// </summary>
    Client = 1,

    /// <summary>
    /// Поставщик
    /// </summary>
    Supplier = 2,

    /// <summary>
    /// Партнер
    /// </summary>
    Partner = 3,

    /// <summary>
    /// Конкурент
    /// </summary>
    Competitor = 4,

    /// <summary>
    /// Государственная организация
    /// </summary>
    Government = 5,

    /// <summary>
    /// Внутренняя организация
    /// </summary>
    Internal = 6
}
