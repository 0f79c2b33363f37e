using System.Text.Json.Serialization;

namespace AuthClient.Models.Counterparty;

/// <summary>
/// Роль контакта (соответствует ContactRole из proto)
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactRole
{
    /// <summary>
    /// Основной контакт
    /// </summary>
    Primary = 0,

    /// <summary>
    /// Контакт по биллингу
    /// </summary>
    Billing = 1,

    /// <summary>
    /// Технический контакт
    /// </summary>
    Technical = 2,

    /// <summary>
    /// Юридический контакт
    /// </summary>
    Legal = 3,

    /// <summary>
    /// Контакт по продажам
    /// </summary>
    Sales = 4,

    /// <summary>
    /// Контакт по поддержке
    /// </summary>
    Support = 5,

    /// <summary>
    /// Другой контакт
    /// </summary>
    Other = 6
}
