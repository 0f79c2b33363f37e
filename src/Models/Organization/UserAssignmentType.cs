using System.Text.Json.Serialization;

namespace AuthClient.Models.Organization;

/// <summary>
/// Тип назначения пользователя
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UserAssignmentType
{
    /// <summary>
    /// Назначение в категорию должности организации
    /// </summary>
    OrganizationPosition,

    /// <summary>
    /// Назначение роли в конкретном сервисе
    /// </summary>
    ServiceRole,

    /// <summary>
    /// Назначение роли в организации
    /// </summary>
    OrganizationRole,

    /// <summary>
    /// Комбинированное назначение (должность + роль сервиса + роль организации)
    /// </summary>
    Combined,

    /// <summary>
    /// Временное назначение (стажировка, проект)
    /// </summary>
    Temporary,

    /// <summary>
    /// Делегированное полномочие
    /// </summary>
    Delegated
}
