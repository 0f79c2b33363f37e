using AutoMapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AuthClient.Extensions;

/// <summary>
/// Startup-сервис для валидации конфигурации AutoMapper profiles
/// Проверяет что все profiles корректны до начала работы приложения
/// </summary>
internal class AutoMapperValidationService : IHostedService
{
    private readonly AutoMapperValidator _validator;

    public AutoMapperValidationService(AutoMapperValidator validator)
    {
        _validator = validator;
    }

    /// <summary>
    /// Validation runs during host start, so a throw here stops the application from starting.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _validator.Validate();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// Валидатор конфигурации AutoMapper
/// Проверяет что все profiles корректны при старте приложения
/// </summary>
internal class AutoMapperValidator
{
    private readonly IMapper _mapper;
    private readonly ILogger<AutoMapperValidator> _logger;

    public AutoMapperValidator(IMapper mapper, ILogger<AutoMapperValidator> logger)
    {
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// Only AutoMapperConfigurationException is logged here; any other exception propagates without
    /// this log entry.
    /// </summary>
    public void Validate()
    {
        try
        {
            _logger.LogInformation("Validating AutoMapper configuration...");
            _mapper.ConfigurationProvider.AssertConfigurationIsValid();
            _logger.LogInformation("AutoMapper configuration is valid");
        }
        catch (AutoMapperConfigurationException ex)
        {
            _logger.LogError(ex, "AutoMapper configuration validation failed");
            // The exception is rethrown so the host fails to start instead of running with a
            // broken mapping.
            throw;
        }
    }
}
