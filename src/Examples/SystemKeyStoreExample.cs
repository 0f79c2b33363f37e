/*
 * Runs four console demos of SystemKeyStoreTokenStorage one after another, each building
 * TokenStorageOptions with Options.Create, constructing the storage and saving AuthTokens before
 * reading them back. The demos differ by KeyPrefix and by which storage calls they make: full
 * reads, single-token reads, overwrite, update and clear, and failure handling. Main awaits each
 * demo in turn with no catch, so an exception in one demo skips all that follow. Only the fourth
 * demo catches exceptions.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AuthClient.Configuration;
using AuthClient.Services.Implementations;
using AuthClient.Models.Auth;

namespace AuthClient.Examples;

/// <summary>
/// Пример использования SystemKeyStore с префиксом ключей
/// </summary>
public class SystemKeyStoreExample
{
    public static async Task Main(string[] args)
    {
        // Пример 1: Использование настроек по умолчанию
        await Example1_DefaultSettings();

        // Пример 2: Пользовательский префикс
        await Example2_CustomKeyPrefix();

        // Пример 3: Несколько пользователей
        await Example3_MultipleUsers();

        // Пример 4: Обработка ошибок платформы
        await Example4_PlatformErrors();
    }

    private static async Task Example1_DefaultSettings()
    {
        Console.WriteLine("=== Пример 1: Настройки по умолчанию ===");
        
        // Options.Create only wraps the object in IOptions; TokenStorageOptions.Validate is not
        // called on this path, so its checks do not apply here.
        var options = Options.Create(new TokenStorageOptions
        {
            StorageType = TokenStorageType.SystemKeyStore
            // KeyPrefix будет "AuthClient" по умолчанию
        });

        // Where the platform has no key store, construction throws TokenStorageException. Nothing
        // in Main catches it outside Example4, so that ends the program.
        var storage = new SystemKeyStoreTokenStorage(options);

        // Создаем тестовые токены
        var tokens = new AuthTokens
        {
            AccessToken = "default_access_token",
            RefreshToken = "default_refresh_token",
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            UserId = "user123",
            ServiceId = "service1",
            OrganizationId = "org1"
        };

        // Сохраняем токены
        await storage.SaveTokensAsync(tokens);
        // The prefix in this message is literal text equal to the KeyPrefix default, not read back
        // from options or storage.
        Console.WriteLine($"Токены сохранены с префиксом по умолчанию: AuthClient");

        // Загружаем токены
        var loadedTokens = await storage.GetTokensAsync();
        // The ?. operator turns a missing result into an empty value in the message instead of a
        // NullReferenceException.
        Console.WriteLine($"Получены токены для пользователя: {loadedTokens?.UserId}");
        Console.WriteLine();
    }

    private static async Task Example2_CustomKeyPrefix()
    {
        Console.WriteLine("=== Пример 2: Пользовательский KeyPrefix ===");
        
        var options = Options.Create(new TokenStorageOptions
        {
            StorageType = TokenStorageType.SystemKeyStore,
            KeyPrefix = "MyApp_Production"
        });

        var storage = new SystemKeyStoreTokenStorage(options);

        // Создаем тестовые токены
        var tokens = new AuthTokens
        {
            AccessToken = "custom_prefix_access_token",
            RefreshToken = "custom_prefix_refresh_token",
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            UserId = "user456",
            ServiceId = "service2",
            OrganizationId = "org2"
        };

        // Сохраняем токены
        await storage.SaveTokensAsync(tokens);
        Console.WriteLine($"Токены сохранены с пользовательским префиксом: MyApp_Production");

        // Проверяем наличие токенов
        var hasTokens = await storage.HasValidTokensAsync();
        Console.WriteLine($"Есть валидные токены: {hasTokens}");

        // Получаем отдельные токены
        var accessToken = await storage.GetAccessTokenAsync();
        var refreshToken = await storage.GetRefreshTokenAsync();

        // With the token saved above, "custom_prefix_access_token" prints as "custom_pre..."; a
        // null token prints as just "...", while a non-null token under 10 characters would make
        // Substring throw ArgumentOutOfRangeException.
        Console.WriteLine($"Access Token: {accessToken?.Substring(0, 10)}...");
        // Same rule: "custom_prefix_refresh_token" prints as "custom_pre...".
        Console.WriteLine($"Refresh Token: {refreshToken?.Substring(0, 10)}...");
        Console.WriteLine();
    }

    /// <summary>
    /// Both users' tokens go through one storage object with the "MultiUserApp" prefix; the demo
    /// switches user by saving again rather than by using separate storage.
    /// </summary>
    private static async Task Example3_MultipleUsers()
    {
        Console.WriteLine("=== Пример 3: Несколько пользователей ===");
        
        var options = Options.Create(new TokenStorageOptions
        {
            StorageType = TokenStorageType.SystemKeyStore,
            KeyPrefix = "MultiUserApp"
        });

        var storage = new SystemKeyStoreTokenStorage(options);

        // Пользователь 1
        var user1Tokens = new AuthTokens
        {
            AccessToken = "user1_access_token",
            RefreshToken = "user1_refresh_token",
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            UserId = "alice",
            ServiceId = "service1",
            OrganizationId = "org1"
        };

        // Сохраняем токены пользователя 1
        await storage.SaveTokensAsync(user1Tokens);
        Console.WriteLine($"Сохранены токены для пользователя: alice");

        // Проверяем токены
        var loadedUser1 = await storage.GetTokensAsync();
        Console.WriteLine($"Текущий пользователь: {loadedUser1?.UserId}");

        // Смена пользователя - перезаписываем токены
        var user2Tokens = new AuthTokens
        {
            AccessToken = "user2_access_token",
            RefreshToken = "user2_refresh_token",
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            UserId = "bob",
            ServiceId = "service1",
            OrganizationId = "org2"
        };

        // Uses the same storage object and KeyPrefix as alice's save, so the read that follows
        // shows whose tokens the store returns after a second save.
        await storage.SaveTokensAsync(user2Tokens);
        Console.WriteLine($"\nПереключились на пользователя: bob");
        
        var loadedUser2 = await storage.GetTokensAsync();
        Console.WriteLine($"Текущий пользователь: {loadedUser2?.UserId}");

        // Обновление токенов для пользователя 2
        user2Tokens.AccessToken = "user2_updated_access_token";
        // user2Tokens is changed in place: only AccessToken differs from what was saved, while
        // RefreshToken, ExpiresAt and the ids stay as before.
        await storage.UpdateTokensAsync(user2Tokens);
        Console.WriteLine($"\nОбновлены токены для пользователя bob");

        // Очистка токенов
        await storage.ClearTokensAsync();
        Console.WriteLine($"\nТокены очищены");

        // Проверка после очистки
        var hasTokens = await storage.HasValidTokensAsync();
        Console.WriteLine($"Есть токены после очистки: {hasTokens}");
        Console.WriteLine();
    }

    private static async Task Example4_PlatformErrors()
    {
        Console.WriteLine("=== Пример 4: Обработка ошибок платформы ===");
        
        // Everything is inside this try, so a storage error (TokenStorageException where the
        // platform has no key store) lands in the outer catch.
        try
        {
            var options = Options.Create(new TokenStorageOptions
            {
                StorageType = TokenStorageType.SystemKeyStore,
                KeyPrefix = "ErrorHandlingApp"
            });

            var storage = new SystemKeyStoreTokenStorage(options);

            // Попытка получить несуществующие токены
            var nonExistentTokens = await storage.GetTokensAsync();
            // On a first run nothing is stored under this prefix, so a null result is reported as
            // normal rather than as an error.
            if (nonExistentTokens == null)
            {
                Console.WriteLine("Токены не найдены (это нормально для первого запуска)");
            }

            // Попытка сохранить null токены
            try
            {
                // null! only silences the nullable-reference warning; null still reaches
                // SaveTokensAsync. Only ArgumentNullException is handled here, so any other
                // exception type goes to the outer catch.
                await storage.SaveTokensAsync(null!);
            }
            catch (ArgumentNullException ex)
            {
                Console.WriteLine($"Обработана ошибка: {ex.Message}");
            }

            // Попытка работы с истекшими токенами
            var expiredTokens = new AuthTokens
            {
                AccessToken = "expired_access_token",
                RefreshToken = "expired_refresh_token",
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeSeconds(), // Истек 10 минут назад
                UserId = "expired_user",
                ServiceId = "service1",
                OrganizationId = "org1"
            };

            // ExpiresAt is Unix seconds 600 below the current time, so it is already in the past
            // when this save runs.
            await storage.SaveTokensAsync(expiredTokens);
            
            var hasValidTokens = await storage.HasValidTokensAsync();
            // The label states false as the expected value; the printed value is whatever
            // HasValidTokensAsync returns.
            Console.WriteLine($"Есть валидные токены (должно быть false): {hasValidTokens}");

            var expiredLoaded = await storage.GetTokensAsync();
            // IsExpired and NeedsRefresh are read from the loaded copy; if GetTokensAsync returned
            // null, both lines print an empty value.
            Console.WriteLine($"Токены истекли: {expiredLoaded?.IsExpired}");
            Console.WriteLine($"Токены требуют обновления: {expiredLoaded?.NeedsRefresh}");

        }
        catch (Exception ex)
        {
            // Reports the exception type, so an exception from the storage is shown by name.
            Console.WriteLine($"Ошибка: {ex.GetType().Name} - {ex.Message}");
            // Printed for any exception caught here, after the type and message line.
            Console.WriteLine("Системное хранилище ключей не удалось использовать");
        }
    }
}
