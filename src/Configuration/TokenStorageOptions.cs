namespace AuthClient.Configuration;

/// <summary>
/// Опции хранения токенов
/// </summary>
public class TokenStorageOptions
{
    /// <summary>
    /// Тип хранилища токенов
    /// </summary>
    public TokenStorageType StorageType { get; set; } = TokenStorageType.InMemory;

    /// <summary>
    /// Ключ шифрования для защищенного хранения
    /// </summary>
    public string? EncryptionKey { get; set; }

    /// <summary>
    /// Включить ли шифрование токенов
    /// </summary>
    public bool EncryptTokens { get; set; } = true;

    /// <summary>
    /// Путь к файлу для хранения токенов (только для FileTokenStorage)
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Префикс для ключей в системном хранилище (только для SystemKeyStore)
    /// </summary>
    public string KeyPrefix { get; set; } = "AuthClient";

    /// <summary>
    /// Время жизни кэша токенов в памяти
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Валидация настроек
    /// </summary>
    public void Validate()
    {
        // EncryptTokens defaults to true and EncryptionKey to null, so default options fail here
        // unless a key is set or encryption is turned off.
        if (EncryptTokens && string.IsNullOrWhiteSpace(EncryptionKey))
            throw new ArgumentException("EncryptionKey is required when EncryptTokens is true", nameof(EncryptionKey));

        // FilePath is only checked for File storage; other types accept a null path.
        if (StorageType == TokenStorageType.File && string.IsNullOrWhiteSpace(FilePath))
            throw new ArgumentException("FilePath is required for File storage type", nameof(FilePath));

        // Zero passes, so a zero cache duration is valid.
        if (CacheDuration < TimeSpan.Zero)
            throw new ArgumentException("CacheDuration cannot be negative", nameof(CacheDuration));
    }
}

/// <summary>
/// Тип хранилища токенов
/// </summary>
public enum TokenStorageType
{
    /// <summary>
    /// В памяти (для тестирования)
    /// </summary>
    InMemory = 0,
    /// <summary>
    /// В файле
    /// </summary>
    File = 1,
    /// <summary>
    /// В системном хранилище
    /// </summary>
    SystemKeyStore = 2,
    /// <summary>
    /// Пользовательское хранилище
    /// </summary>
    Custom = 3
}
