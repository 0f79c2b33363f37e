namespace AuthClient.Models.Department;

/// <summary>
/// Сотрудник отдела
/// </summary>
public class DepartmentUser
{
    /// <summary>
    /// ID пользователя
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Email пользователя
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Название позиции в отделе
    /// </summary>
    public string PositionTitle { get; set; } = string.Empty;

    /// <summary>
    /// Активен ли пользователь
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Является ли назначение в этот отдел основным
    /// </summary>
    public bool IsPrimaryAssignment { get; set; }
}
