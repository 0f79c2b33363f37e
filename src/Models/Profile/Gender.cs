using System.Text.Json.Serialization;

namespace AuthClient.Models.Profile;

/// <summary>
/// Пол пользователя
/// Соответствует Gender из proto файла Profile.cs
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Gender
{
    /// <summary>
    /// Не указан
    /// Соответствует GENDER_UNSPECIFIED (0)
    /// </summary>
    None = 0,

    /// <summary>
    /// Мужской
    /// Соответствует GENDER_MALE (1)
    /// </summary>
    Male = 1,

    /// <summary>
    /// Женский
    /// Соответствует GENDER_FEMALE (2)
    /// </summary>
    Female = 2
}
