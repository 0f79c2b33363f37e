namespace AuthClient.Logger;

/// <summary>
/// Логгер, который TokenManager получает от приложения
/// </summary>
/// <typeparam name="T">Тип, для которого ведется журнал</typeparam>
public interface ILogHelper<T>
{
    /// <summary>
    /// Записывает предупреждение с исключением
    /// </summary>
    void LogWarning(Exception exception, string message);
}
