using System.Text.Json.Serialization;

namespace AuthClient.Models.ServiceModule;

/// <summary>
/// Тип модуля сервиса
/// Соответствует ServiceModuleType из proto файла
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ServiceModuleType
{
    /// <summary>
    /// Implicit values by position, Standard 0 to Custom 4. Insert new members at the end to keep
    /// the numbers.
    /// </summary>
    Standard,
    System,
    Admin,
    Analytics,
    Custom
}
