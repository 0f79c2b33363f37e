using System;
using System.Linq;
using AuthClient.Configuration;
using AuthClient.Http;
using AuthClient.Resilience;
using AuthClient.Services.Implementations;
using AuthClient.Services.Interfaces;
using AuthClient.TokenManagement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Extensions;

/// <summary>
/// Extension методы для регистрации AuthClient
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Добавляет AuthClient в DI контейнер с конфигурацией из IConfiguration
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configuration">Конфигурация приложения</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddAuthClient(this IServiceCollection services, IConfiguration configuration)
    {
        // Options are bound from the "AuthClient" section; a missing section binds defaults and
        // leaves the failure to Validate.
        var configurationSection = configuration.GetSection("AuthClient");
        return services.AddAuthClient(configurationSection);
    }

    /// <summary>
    /// Добавляет AuthClient в DI контейнер с конфигурацией из IConfigurationSection
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configurationSection">Секция конфигурации</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddAuthClient(this IServiceCollection services, IConfigurationSection configurationSection)
    {
        services.Configure<AuthClientOptions>(configurationSection);
        // Validation runs after every Configure, when options are first resolved rather than at
        // registration, so bad config throws on first use.
        services.PostConfigure<AuthClientOptions>(options => options.Validate());

        RegisterServices(services);

        return services;
    }

    /// <summary>
    /// Добавляет AuthClient в DI контейнер с программной конфигурацией
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегат для настройки опций</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddAuthClient(this IServiceCollection services, Action<AuthClientOptions> configureOptions)
    {
        services.Configure<AuthClientOptions>(options =>
        {
            configureOptions(options);
            // Validation here runs inside Configure, so any PostConfigure changes that follow are
            // checked only if they validate themselves.
            options.Validate();
        });

        RegisterServices(services);

        return services;
    }

    /// <summary>
    /// Добавляет AuthClient в DI контейнер с минимальной конфигурацией
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="serverUrl">URL сервера авторизации</param>
    /// <param name="serviceId">ID сервиса</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddAuthClient(this IServiceCollection services, string serverUrl, string serviceId)
    {
        return services.AddAuthClient(options =>
        {
            options.ServerUrl = serverUrl;
            options.ServiceId = serviceId;
        });
    }

    /// <summary>
    /// Регистрация основных сервисов AuthClient
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    private static void RegisterServices(IServiceCollection services)
    {
        // Регистрируем AutoMapper
        services.AddAutoMapper(typeof(ServiceCollectionExtensions).Assembly);

        // Регистрируем Token Storage
        services.AddSingleton<ITokenStorage>(serviceProvider =>
        {
            // The storage type is read when ITokenStorage is first resolved, so an invalid type
            // fails then, not at startup.
            var options = serviceProvider.GetRequiredService<IOptions<AuthClientOptions>>().Value;
            var storageOptions = options.TokenStorage;
            var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();

            return storageOptions.StorageType switch
            {
                TokenStorageType.InMemory => new InMemoryTokenStorage(Options.Create(storageOptions), loggerFactory.CreateLogger<InMemoryTokenStorage>()),
                TokenStorageType.File => new FileTokenStorage(Options.Create(storageOptions), loggerFactory.CreateLogger<FileTokenStorage>()),
                TokenStorageType.SystemKeyStore => new SystemKeyStoreTokenStorage(Options.Create(storageOptions), loggerFactory.CreateLogger<SystemKeyStoreTokenStorage>()),
                TokenStorageType.Custom => throw new InvalidOperationException("For custom storage type use AddCustomTokenStorage method"),
                _ => throw new NotSupportedException($"Storage type {storageOptions.StorageType} is not supported")
            };
        });


        // Регистрируем сервисы
        services.AddSingleton<ITokenRefreshService, TokenRefreshService>();
        // The same singleton is started and stopped by the host as a hosted service.
        services.AddHostedService(serviceProvider => (TokenRefreshService)serviceProvider.GetRequiredService<ITokenRefreshService>());
        services.AddSingleton<AutoMapperValidator>();
        services.AddHostedService<AutoMapperValidationService>();
        services.AddMemoryCache();
        // The remaining services are scoped, so they must not be resolved directly from a
        // singleton such as TokenRefreshService, which opens a scope for them.
        services.AddScoped<IAuthenticationService, AuthenticationService>();
        services.AddScoped<IUserRegistrationService, UserRegistrationService>();
        services.AddScoped<ITokenManagementService, TokenManagementService>();
        services.AddScoped<ITokenValidationService, TokenValidationService>();
        services.AddScoped<IProfileService, ProfileService>();
        services.AddScoped<ITelegramService, TelegramService>();
        services.AddScoped<IRegistrationService, RegistrationService>();
        services.AddScoped<IRoleService, RoleService>();
        services.AddScoped<ISystemRoleService, SystemRoleService>();
        services.AddScoped<IOrganizationRoleService, OrganizationRoleService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IUserRoleService, UserRoleService>();
        services.AddScoped<IOrganizationService, OrganizationService>();
        services.AddScoped<IUserOrganizationService, UserOrganizationService>();
        services.AddScoped<IUserAssignmentService, UserAssignmentService>();
        services.AddScoped<IDepartmentService, DepartmentService>();
        services.AddScoped<IPersonService, PersonService>();
        services.AddScoped<IPositionService, PositionService>();
        services.AddScoped<IEmployeeService, EmployeeService>();
        services.AddScoped<IWorkTeamService, WorkTeamService>();
        services.AddScoped<IServiceManagementService, ServiceManagementService>();
        services.AddScoped<IServiceUserAccessService, ServiceUserAccessService>();
        services.AddScoped<IServiceModuleService, ServiceModuleService>();
        services.AddScoped<ICounterpartyService, CounterpartyService>();
        services.AddScoped<ICounterpartyContactService, CounterpartyContactService>();
        services.AddScoped<IAccessLogService, AccessLogService>();
        
        // S2S Authentication сервис (SINGLETON)
        services.AddSingleton<IServiceToServiceAuthenticationService, ServiceToServiceAuthenticationService>();
        
        // S2S Authentication HTTP message handler (будет добавлен ко всем HTTP клиентам, кроме клиента AuthService)
        services.AddTransient<ServiceToServiceAuthHandler>();
        
        // Circuit Breaker Authentication HTTP message handler
        services.AddTransient<CircuitBreakerAuthHandler>();

        // Регистрируем gRPC клиенты
        RegisterGrpcClient<AuthServer.Contracts.AuthService.AuthServiceClient>(services);
        // Every client shares the same ServerUrl address and the handler chain added below; the
        // AuthService client's chain has no S2S handler.
        RegisterGrpcClient<AuthServer.Contracts.UserService.UserServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.TelegramService.TelegramServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.RegistrationService.RegistrationServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.RoleService.RoleServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.SystemRoleService.SystemRoleServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.OrganizationRoleService.OrganizationRoleServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.OrganizationService.OrganizationServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.DepartmentService.DepartmentServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.PersonService.PersonServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.EmployeeService.EmployeeServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.PositionService.PositionServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.WorkTeamService.WorkTeamServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.ServiceManagementService.ServiceManagementServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.ServiceModuleService.ServiceModuleServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.CounterpartyService.CounterpartyServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.CounterpartyContactService.CounterpartyContactServiceClient>(services);
        RegisterGrpcClient<AuthServer.Contracts.AccessLogService.AccessLogServiceClient>(services);
        
        // Унифицированная автоматическая интеграция S2S аутентификации с HTTP клиентами (кроме клиента AuthService)
        services.ConfigureAll<HttpClientFactoryOptions>(factoryOptions =>
        {
            // Проверяем, не добавлен ли уже обработчик (избегаем двойной регистрации)
            var alreadyRegistered = factoryOptions.HttpMessageHandlerBuilderActions.Any(action => 
                action.Method.Name.Contains("ServiceToServiceAuth") || 
                (action.Method.DeclaringType?.Name.Contains("ServiceToServiceAuth") ?? false));
            
            // The check matches delegate method and type names that contain
            // "ServiceToServiceAuth". The lambda added below lives in ServiceCollectionExtensions,
            // so calling AddAuthClient twice can still add the handlers twice.
            if (!alreadyRegistered)
            {
                // Добавляем обработчик с Circuit Breaker в цепочку всех HTTP клиентов
                // ВАЖНО: Circuit Breaker должен быть ПЕРВЫМ, потому что обрабатывает ошибки от остальных обработчиков
                factoryOptions.HttpMessageHandlerBuilderActions.Add(builder =>
                {
                    // The handlers are transient, so each handler chain the factory builds gets
                    // its own instances.
                    var circuitBreakerHandler = builder.Services.GetRequiredService<CircuitBreakerAuthHandler>();
                    
                    // Добавляем в правильном порядке:
                    // 1. Circuit Breaker (ПЕРВЫЙ - обрабатывает ошибки)
                    // 2. S2S Authentication (ВТОРОЙ - добавляет заголовки аутентификации)
                    builder.AdditionalHandlers.Add(circuitBreakerHandler);
                    // The AuthService client is the one IServiceToServiceAuthenticationService
                    // itself logs in with, so its chain gets no S2S handler (that would loop).
                    if (builder.Name == nameof(AuthServer.Contracts.AuthService.AuthServiceClient))
                        return;
                    var s2sAuthHandler = builder.Services.GetRequiredService<ServiceToServiceAuthHandler>();
                    // AdditionalHandlers runs in list order, outermost first, so the circuit
                    // breaker wraps the S2S handler and sees its failures.
                    builder.AdditionalHandlers.Add(s2sAuthHandler);
                });
            }
        });
    }


    /// <summary>
    /// Добавляет пользовательское хранилище токенов
    /// </summary>
    /// <typeparam name="TStorage">Тип хранилища</typeparam>
    /// <param name="services">Коллекция сервисов</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddCustomTokenStorage<TStorage>(this IServiceCollection services)
        where TStorage : class, ITokenStorage
    {
        // This replaces an earlier ITokenStorage registration only if it is called after
        // AddAuthClient, because the last registration wins when a single instance is resolved.
        services.AddSingleton<ITokenStorage, TStorage>();
        return services;
    }

    /// <summary>
    /// Настраивает токены в AuthClient
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегат для настройки опций токенов</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection ConfigureTokenStorage(this IServiceCollection services, Action<TokenStorageOptions> configureOptions)
    {
        // PostConfigure runs after the validation in the Action overload of AddAuthClient, so the
        // sub-options are validated again here.
        services.PostConfigure<AuthClientOptions>(options =>
        {
            configureOptions(options.TokenStorage);
            options.TokenStorage.Validate();
        });

        return services;
    }

    /// <summary>
    /// Настраивает обновление токенов в AuthClient
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегат для настройки опций обновления токенов</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection ConfigureTokenRefresh(this IServiceCollection services, Action<TokenRefreshOptions> configureOptions)
    {
        services.PostConfigure<AuthClientOptions>(options =>
        {
            configureOptions(options.TokenRefresh);
            options.TokenRefresh.Validate();
        });

        return services;
    }

    /// <summary>
    /// Настраивает политику повторов в AuthClient
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="configureOptions">Делегат для настройки опций повторов</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection ConfigureRetryPolicy(this IServiceCollection services, Action<RetryOptions> configureOptions)
    {
        // This applies only to options.Retry; every ConfigureX call adds another delegate, and
        // they run in the order they were registered.
        services.PostConfigure<AuthClientOptions>(options =>
        {
            configureOptions(options.Retry);
            options.Retry.Validate();
        });

        return services;
    }

    /// <summary>
    /// Регистрирует gRPC клиент
    /// </summary>
    /// <typeparam name="TClient">Тип gRPC клиента</typeparam>
    /// <param name="services">Коллекция сервисов</param>
    private static void RegisterGrpcClient<TClient>(IServiceCollection services) where TClient : class
    {
        services.AddGrpcClient<TClient>((serviceProvider, options) =>
        {
            var authClientOptions = serviceProvider.GetRequiredService<IOptions<AuthClientOptions>>().Value;
            // A null or relative ServerUrl throws from the Uri constructor when the client is
            // created.
            options.Address = new Uri(authClientOptions.ServerUrl);
        });
    }
}
