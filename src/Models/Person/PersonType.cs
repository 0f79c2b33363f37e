using System.Text.Json.Serialization;

namespace AuthClient.Models.Person;

/// <summary>
/// Тип физической или юридической сущности
/// Соответствует PersonType из proto файла
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PersonType
{
    /// <summary>
    /// Implicit values: Human 0, LegalEntity 1, Bot 2. Renaming breaks JSON, which is written as
    /// strings.
    /// </summary>
    Human,
    LegalEntity,
    Bot
}
