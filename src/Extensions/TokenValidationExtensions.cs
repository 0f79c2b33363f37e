using System;
using AuthClient.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AuthClient.Extensions;

/// <summary>
/// Extension методы для регистрации TokenValidationMiddleware
/// </summary>
public static class TokenValidationExtensions
{
    /// <summary>
    /// Добавляет TokenValidationMiddleware в настройки опций
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configuration">Конфигурация приложения</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddTokenValidation(this IServiceCollection services, IConfiguration configuration)
    {
        // The "TokenValidation" section is bound once, here; without the section the middleware
        // gets the defaults.
        services.AddSingleton(configuration.GetSection("TokenValidation").Get<TokenValidationOptions>() ?? new TokenValidationOptions());
        services.AddSingleton<TokenValidationMiddleware>();
        return services;
    }

    /// <summary>
    /// Добавляет TokenValidationMiddleware с программной настройкой
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегат для настройки опций</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddTokenValidation(this IServiceCollection services, Action<TokenValidationOptions> configureOptions)
    {
        // The options are built once, right here, and registered as a singleton instance, so later
        // changes to the delegate's captured state have no effect.
        if (configureOptions == null)
            throw new ArgumentNullException(nameof(configureOptions));

        var options = new TokenValidationOptions();
        configureOptions(options);

        services.AddSingleton(options);
        services.AddSingleton<TokenValidationMiddleware>();
        return services;
    }

    /// <summary>
    /// Использует TokenValidationMiddleware в пайплайне ASP.NET Core
    /// </summary>
    /// <param name="app">Построитель приложения</param>
    /// <returns>Построитель приложения для цепочки вызовов</returns>
    public static IApplicationBuilder UseTokenValidation(this IApplicationBuilder app)
    {
        // The middleware is registered as a singleton, so UseMiddleware resolves that same
        // instance from DI, and it must hold no per-request state.
        return app.UseMiddleware<TokenValidationMiddleware>();
    }

    /// <summary>
    /// Использует ServiceToServiceAuthMiddleware для самого клиента (проактивная аутентификация)
    /// </summary>
    /// <param name="app">Построитель приложения</param>
    /// <returns>Построитель приложения для цепочки вызовов</returns>
    public static IApplicationBuilder UseAuthClient(this IApplicationBuilder app)
    {
        // ServiceToServiceAuthMiddleware is convention-based, so it needs no registration of its
        // own; it takes IServiceToServiceAuthenticationService, which AddAuthClient registers.
        return app.UseMiddleware<ServiceToServiceAuthMiddleware>();
    }
}

/// <summary>
/// Middleware опции для валидации токенов
/// </summary>
public class TokenValidationOptions
{
    /// <summary>
    /// Действительный издатель токена
    /// </summary>
    public string? ValidIssuer { get; set; }

    /// <summary>
    /// Действительная аудитория токена
    /// </summary>
    public string? ValidAudience { get; set; }

    /// <summary>
    /// Секретный ключ для подписи токена
    /// </summary>
    public string? SecretKey { get; set; }

    /// <summary>
    /// Имя cookie для токена
    /// </summary>
    public string CookieName { get; set; } = "auth-token";

    /// <summary>
    /// Имя параметра в query string для токена
    /// </summary>
    public string QueryStringParameterName { get; set; } = "access_token";

    /// <summary>
    /// Разрешать ли токен в query string
    /// </summary>
    public bool AllowTokenInQueryString { get; set; } = false;

    /// <summary>
    /// Проверять ли издателя токена
    /// </summary>
    public bool ValidateIssuer { get; set; } = true;

    /// <summary>
    /// Проверять ли аудиторию токена
    /// </summary>
    public bool ValidateAudience { get; set; } = true;

    /// <summary>
    /// Обязательно ли наличие валидного токена
    /// </summary>
    public bool RequireValidToken { get; set; } = true;

    /// <summary>
    /// Проверять ли срок жизни токена
    /// </summary>
    public bool ValidateLifetime { get; set; } = true;

    /// <summary>
    /// Проверять ли подпись токена
    /// </summary>
    public bool ValidateIssuerSigningKey { get; set; } = true;

    /// <summary>
    /// Допустимое расхождение часов при проверке времени жизни токена (в минутах)
    /// </summary>
    public int ClockSkewMinutes { get; set; } = 5;
}
