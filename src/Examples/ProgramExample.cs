/*
 * Configures and runs an ASP.NET Core web app: registers controllers and token validation from
 * configuration, then sets up the request pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AuthClient.Configuration;
using AuthClient.Extensions;

namespace AuthClient.Examples;

/// <summary>
/// Пример конфигурации приложения с валидацией токенов
/// </summary>
public class ProgramExample
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Добавляем контроллеры
        builder.Services.AddControllers();

        // Добавляем валидацию токенов
        builder.Services.AddTokenValidation(builder.Configuration);

        // Services must all be registered before Build.
        var app = builder.Build();

        // Настройка pipeline
        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        app.UseHttpsRedirection();

        // Глобальная валидация токенов
        app.UseTokenValidation();
        
        // Added after UseTokenValidation; ASP.NET Core middleware runs in registration order.
        app.UseAuthorization();
        app.MapControllers();

        // Blocks until the host shuts down.
        app.Run();
    }
}
