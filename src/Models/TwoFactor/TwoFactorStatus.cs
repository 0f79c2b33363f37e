using System.Text.Json.Serialization;

namespace AuthClient.Models.TwoFactor;

/// <summary>
/// Статус двухфакторной аутентификации
/// Соответствует TwoFactorStatus из proto файла
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TwoFactorStatus
{
    /// <summary>
    /// 2FA не требуется
    /// </summary>
    NotRequired,

    /// <summary>
    /// Требуется 2FA
    /// </summary>
    Required,

    /// <summary>
    /// 2FA пройдена
    /// </summary>
    Completed,

    /// <summary>
    /// 2FA не пройдена
    /// </summary>
    Failed,

    /// <summary>
    /// Ожидает ввода кода
    /// </summary>
    Pending
}
