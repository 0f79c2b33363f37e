namespace AuthClient.Validation;

/// <summary>
/// Проверки входных данных клиентских сервисов
/// </summary>
public static class InputValidator
{
    /// <summary>
    /// Проверяет, что идентификатор задан (не null, не пустой и не из одних пробелов)
    /// </summary>
    /// <param name="id">Проверяемый идентификатор</param>
    /// <returns>true, если идентификатор задан</returns>
    public static bool IsValidId(string? id) => !string.IsNullOrWhiteSpace(id);
}
