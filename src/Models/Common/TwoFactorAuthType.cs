using System.Text.Json.Serialization;

namespace AuthClient.Models.Common;

/// <summary>
/// Тип двухфакторной аутентификации
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TwoFactorAuthType
{
    /// <summary>
    /// Двухфакторная аутентификация отключена
    /// </summary>
    Disabled,

    /// <summary>
    /// Двухфакторная аутентификация требуется всегда при входе
    /// </summary>
    Always,

    /// <summary>
    /// 2FA для одноразовых действий (смена пароля, важные операции)
    /// </summary>
    OneTime,

    /// <summary>
    /// 2FA проверяется периодически (каждые N дней/неделю)
    /// </summary>
    Periodic
}
