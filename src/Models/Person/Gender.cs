using System.Text.Json.Serialization;

namespace AuthClient.Models.Person;

/// <summary>
/// Пол человека
/// Соответствует Gender из Common.proto
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Gender
{
    /// <summary>
    /// Implicit values in this order: NotSpecified 0, Male 1, Female 2. JSON uses these names.
    /// </summary>
    NotSpecified,
    Male,
    Female
}
