using System.Text.Json.Serialization;

namespace AuthClient.Models.Common;

/// <summary>
/// Статус сервиса в системе
/// Соответствует ServiceStatus из proto файла
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ServiceStatus
{
    /// <summary>
    /// Values are implicit from position, so reordering changes the numbers. JSON uses the names,
    /// so renaming breaks stored JSON.
    /// </summary>
    Unspecified,
    Active,
    Inactive,
    Maintenance,
    Error
}
