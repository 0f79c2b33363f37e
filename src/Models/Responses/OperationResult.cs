namespace AuthClient.Models.Responses;

/// <summary>
/// Базовый результат операции
/// </summary>
public class BaseResult
{
    /// <summary>
    /// Успешна ли операция
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Сообщение о результате
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Код ошибки
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Подробности ошибки
    /// </summary>
    public string? ErrorDetails { get; set; }
}

/// <summary>
/// Результат операции без данных
/// </summary>
public class OperationResult : BaseResult
{
    /// <summary>
    /// Создает успешный результат
    /// </summary>
    public static OperationResult CreateSuccess(string message)
    {
        return new OperationResult { Success = true, Message = message };
    }

    /// <summary>
    /// Создает результат с ошибкой
    /// </summary>
    public static OperationResult CreateError(string message, string? errorCode = null, string? errorDetails = null)
    {
        return new OperationResult { Success = false, Message = message, ErrorCode = errorCode, ErrorDetails = errorDetails };
    }
}
