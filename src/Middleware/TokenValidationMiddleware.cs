/*
 * Validates a JWT on each request locally with JwtSecurityTokenHandler, without calling the
 * server. The validation parameters are built once in the constructor from TokenValidationOptions.
 * Each request then looks for a token and validates it. A valid token fills context.User and
 * context.Items. Without a valid token the request gets 401 or passes on anonymously, depending on
 * RequireValidToken. As an IMiddleware it is created through dependency injection.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using AuthClient.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace AuthClient.Middleware;

/// <summary>
/// Middleware для локальной валидации JWT токенов входящих запросов
/// </summary>
public class TokenValidationMiddleware : IMiddleware
{
    private readonly TokenValidationOptions _options;
    private readonly ILogger<TokenValidationMiddleware> _logger;
    private readonly JwtSecurityTokenHandler _tokenHandler = new();
    /// <summary>
    /// Built once, so changes made to the options object after construction are not seen.
    /// </summary>
    private readonly TokenValidationParameters _parameters;

    /// <summary>
    /// Создает middleware; без зарегистрированных опций используются значения по умолчанию
    /// </summary>
    public TokenValidationMiddleware(ILogger<TokenValidationMiddleware> logger, TokenValidationOptions? options = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? new TokenValidationOptions();
        _parameters = new TokenValidationParameters
        {
            ValidateIssuer = _options.ValidateIssuer,
            ValidIssuer = _options.ValidIssuer,
            ValidateAudience = _options.ValidateAudience,
            ValidAudience = _options.ValidAudience,
            ValidateLifetime = _options.ValidateLifetime,
            ValidateIssuerSigningKey = _options.ValidateIssuerSigningKey,
            IssuerSigningKey = string.IsNullOrEmpty(_options.SecretKey)
                ? null
                : new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_options.SecretKey)),
            ClockSkew = TimeSpan.FromMinutes(_options.ClockSkewMinutes)
        };
    }

    /// <summary>
    /// Проверяет токен запроса и передает запрос дальше
    /// </summary>
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var token = GetToken(context);
        var principal = token == null ? null : ValidateToken(token);

        // Null covers both "no token found" and "token rejected", and both are handled the same
        // way.
        if (principal == null)
        {
            if (_options.RequireValidToken)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            // Without RequireValidToken the request goes on with context.User and the Items
            // entries left unset.
            await next(context);
            return;
        }

        context.User = principal;
        context.Items["AccessToken"] = token;
        // The handler's default inbound claim map turns a JWT sub claim into NameIdentifier and
        // role into ClaimTypes.Role, while organization_id and permission keep their names. Absent
        // claims give null ids and empty lists.
        context.Items["UserId"] = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        context.Items["OrganizationId"] = principal.FindFirst("organization_id")?.Value;
        context.Items["UserRoles"] = principal.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList();
        context.Items["UserPermissions"] = principal.FindAll("permission").Select(c => c.Value).ToList();

        await next(context);
    }

    /// <summary>
    /// Токен из заголовка Authorization, затем из cookie, затем (если разрешено) из query string
    /// </summary>
    private string? GetToken(HttpContext context)
    {
        var token = context.GetAccessToken();
        if (!string.IsNullOrEmpty(token))
            return token;

        if (context.Request.Cookies.TryGetValue(_options.CookieName, out var cookieToken) && !string.IsNullOrEmpty(cookieToken))
            return cookieToken;

        if (_options.AllowTokenInQueryString)
        {
            // A repeated parameter is joined with commas; for example, ?t=a&t=b gives "a,b".
            var queryToken = context.Request.Query[_options.QueryStringParameterName].ToString();
            if (!string.IsNullOrEmpty(queryToken))
                return queryToken;
        }

        return null;
    }

    private ClaimsPrincipal? ValidateToken(string token)
    {
        try
        {
            return _tokenHandler.ValidateToken(token, _parameters, out _);
        }
        catch (Exception ex)
        {
            // Any exception, such as an expired token, a bad signature or a malformed string, is
            // logged with its message only and becomes null, so a rejected token is treated like a
            // missing one.
            _logger.LogWarning("Token validation failed: {Message}", ex.Message);
            return null;
        }
    }
}
