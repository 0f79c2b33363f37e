/*
 * Outgoing HTTP requests pass through this delegating handler. When service-to-service auth is
 * enabled in the options, it gets a service token from the injected service and adds it, with a
 * newly generated request id, as headers before forwarding to the inner handler. Requests whose
 * host matches the host of the configured server URL are forwarded without headers. Any failure
 * while getting the token or adding headers is logged, and the request is still sent.
 */
using System.Net.Http.Headers;
using AuthClient.Configuration;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Http;

/// <summary>
/// Handler аутентификации сервис-сервис - автоматически добавляет заголовки аутентификации сервиса в HTTP клиенты
/// </summary>
public class ServiceToServiceAuthHandler : DelegatingHandler
{
    private readonly IServiceToServiceAuthenticationService _authService;
    private readonly IOptions<AuthClientOptions> _options;
    private readonly ILogger<ServiceToServiceAuthHandler> _logger;

    public ServiceToServiceAuthHandler(
        IServiceToServiceAuthenticationService authService,
        IOptions<AuthClientOptions> options,
        ILogger<ServiceToServiceAuthHandler> logger)
    {
        // Null dependencies fail at construction rather than on the first request.
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, 
        CancellationToken cancellationToken)
    {
        // The flag is read on every send; when it is off, no token is requested and the request is
        // forwarded unchanged.
        if (!_options.Value.EnableServiceToServiceAuth)
        {
            _logger.LogDebug("Service-to-service auth is disabled, skipping headers");
            return await base.SendAsync(request, cancellationToken);
        }

        // Пропускаем вызовы к самому AuthServer (избегаем циклической аутентификации)
        if (request.RequestUri?.Host == new Uri(_options.Value.ServerUrl).Host)
        {
            _logger.LogDebug("Skipping auth headers for request to AuthServer itself");
            return await base.SendAsync(request, cancellationToken);
        }

        try
        {
            // The token is fetched before either header is touched, so if this call throws,
            // neither header is added.
            var serviceToken = await _authService.GetServiceTokenAsync(cancellationToken);
            var requestId = Guid.NewGuid().ToString();

            // Добавляем заголовки аутентификации сервиса
            if (!request.Headers.Contains("X-Service-Token"))
            {
                // A header the caller already set is left as it is; TryAddWithoutValidation adds
                // the token string without header-format parsing.
                request.Headers.TryAddWithoutValidation("X-Service-Token", serviceToken);
            }

            if (!request.Headers.Contains("X-Request-Id"))
            {
                request.Headers.TryAddWithoutValidation("X-Request-Id", requestId);
            }

            _logger.LogDebug("Added service auth headers for request to {Url}, RequestId: {RequestId}", 
                request.RequestUri, requestId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add service auth headers for request to {Url}", request.RequestUri);
            // Продолжаем отправку запроса, сервер сам решает, как обработать отсутствие аутентификации
        }

        // Reached after both the success path and the logged-failure path.
        return await base.SendAsync(request, cancellationToken);
    }
}
