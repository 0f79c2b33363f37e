using System.Text.Json.Serialization;

namespace AuthClient.Models.Counterparty;

/// <summary>
/// Тип контакта (соответствует ContactType из proto)
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactType
{
    /// <summary>
    /// Email
    /// </summary>
    Email = 0,

    /// <summary>
    /// Телефон
    /// </summary>
    Phone = 1,

    /// <summary>
    /// Факс
    /// </summary>
    Fax = 2,

    /// <summary>
    /// Мобильный телефон
    /// </summary>
    Mobile = 3,

    /// <summary>
    /// Веб-сайт
    /// </summary>
    Website = 4,

    /// <summary>
    /// LinkedIn профиль
    /// </summary>
    LinkedIn = 5,

    /// <summary>
    /// Другой тип
    /// </summary>
    Other = 6
}
