using System.Text.Json.Serialization;

namespace AuthClient.Models.Employee;

/// <summary>
/// Статус сотрудника
/// Соответствует EmployeeStatus из proto файла
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EmployeeStatus
{
    /// <summary>
    /// Implicit values start at 0 with Active. Reordering or renaming changes numbers or JSON
    /// names.
    /// </summary>
    Active,
    OnLeave,
    Suspended,
    Terminated
}
