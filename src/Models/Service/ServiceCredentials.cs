namespace AuthClient.Models.Service;

/// <summary>
/// Учетные данные сервиса
/// </summary>
public class ServiceCredentials
{
    /// <summary>
    /// API ключ сервиса
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// API секрет сервиса
    /// </summary>
    public string ApiSecret { get; set; } = string.Empty;
}
