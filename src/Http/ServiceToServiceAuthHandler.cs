using System.Net.Http.Headers;
using AuthClient.Configuration;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Http;

/// <summary>
/// 服务到服务认证Handler - 为HTTP客户端自动添加服务认证头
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
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, 
        CancellationToken cancellationToken)
    {
        // With the feature switched off, requests pass through unchanged and no token is fetched.
        if (!_options.Value.EnableServiceToServiceAuth)
        {
            _logger.LogDebug("Service-to-service auth is disabled, skipping headers");
            return await base.SendAsync(request, cancellationToken);
        }

        // 跳过对AuthServer自身的调用 (避免循环认证)
        if (request.RequestUri?.Host == new Uri(_options.Value.ServerUrl).Host)
        {
            _logger.LogDebug("Skipping auth headers for request to AuthServer itself");
            return await base.SendAsync(request, cancellationToken);
        }

        try
        {
            // A fresh token lookup is made for each request.
            var serviceToken = await _authService.GetServiceTokenAsync(cancellationToken);
            var requestId = Guid.NewGuid().ToString();

            // 添加服务认证头
            if (!request.Headers.Contains("X-Service-Token"))
            {
                request.Headers.TryAddWithoutValidation("X-Service-Token", serviceToken);
            }

            if (!request.Headers.Contains("X-Request-Id"))
            {
                // The request ID is a new GUID per request unless the caller provided one; the log
                // below shows this generated value even when the caller's header was kept.
                request.Headers.TryAddWithoutValidation("X-Request-Id", requestId);
            }

            _logger.LogDebug("Added service auth headers for request to {Url}, RequestId: {RequestId}", 
                request.RequestUri, requestId);
        }
        catch (Exception ex)
        {
            // Any failure to get the token is logged and the request is still sent, possibly
            // without headers; the service that receives it decides how to respond.
            _logger.LogError(ex, "Failed to add service auth headers for request to {Url}", request.RequestUri);
            // 继续发送请求，让服务端决定如何处理缺失的认证
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
