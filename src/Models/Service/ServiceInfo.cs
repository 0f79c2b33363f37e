using AuthClient.Models.Common;

namespace AuthClient.Models.Service;

/// <summary>
/// Информация о зарегистрированном сервисе
/// </summary>
public class ServiceInfo
{
    /// <summary>
    /// ID сервиса
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Код сервиса
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Название сервиса
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Описание сервиса
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Статус сервиса
    /// </summary>
    public ServiceStatus Status { get; set; }
}
