/*
 * Lets a request through only if it carries a service token that is authorized for this client's
 * configured ServiceId. A request without X-Service-Token gets 401. A request whose token
 * IServiceToServiceAuthenticationService does not authorize gets 403. Only an authorized request
 * reaches the next delegate. In both refusals only the status code is set and the body is left
 * empty.
 */
using AuthClient.Configuration;
using AuthClient.Services.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Middleware;

/// <summary>
/// Middleware принимающей стороны: проверяет сервисный токен (заголовок X-Service-Token,
/// который добавляет ServiceToServiceAuthHandler) через AuthServer
/// </summary>
public class ServiceToServiceAuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IServiceToServiceAuthenticationService _authService;
    private readonly IOptions<AuthClientOptions> _options;
    private readonly ILogger<ServiceToServiceAuthMiddleware> _logger;

    /// <summary>
    /// Создает middleware
    /// </summary>
    public ServiceToServiceAuthMiddleware(
        RequestDelegate next,
        IServiceToServiceAuthenticationService authService,
        IOptions<AuthClientOptions> options,
        ILogger<ServiceToServiceAuthMiddleware> logger)
    {
        // Null dependencies throw here, when the middleware is constructed, instead of on a later
        // request.
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Пропускает запрос только с сервисным токеном, которому разрешен доступ к этому сервису
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        // A missing header reads as "", and repeated header values are joined with commas.
        var serviceToken = context.Request.Headers["X-Service-Token"].ToString();
        if (string.IsNullOrEmpty(serviceToken))
        {
            _logger.LogWarning("Request to {Path} has no service token", context.Request.Path);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        // X-Request-Id is optional; without it an empty id is passed along. RequestAborted cancels
        // the check if the caller disconnects.
        var requestId = context.Request.Headers["X-Request-Id"].ToString();
        var result = await _authService.ValidateAccessFromTokenAsync(
            serviceToken, _options.Value.ServiceId, requestId, context.RequestAborted);

        if (!result.IsAuthorized)
        {
            _logger.LogWarning("Service access denied for request {RequestId}: {Message}", requestId, result.Message);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        await _next(context);
    }
}
