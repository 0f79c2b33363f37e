using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace AuthClient.Helpers;

/// <summary>
/// Помощник для работы с JWT токенами
/// </summary>
public static class TokenHelper
{
    /// <summary>
    /// Получить ClaimsPrincipal из токена
    /// </summary>
    public static ClaimsPrincipal? GetClaimsFromToken(string token)
    {
        // ReadJwtToken only parses the token. It does not check the signature, issuer or lifetime,
        // and any parse failure gives null.
        try
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadJwtToken(token);

            // Claims keep the type names found in the payload, so the lookups below try both URI
            // and short names.
            var identity = new ClaimsIdentity(jwtToken.Claims, "jwt");
            return new ClaimsPrincipal(identity);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Получить значение утверждения из токена
    /// </summary>
    public static string? GetClaimValue(string token, string claimType)
    {
        return GetClaimsFromToken(token)?.FindFirst(claimType)?.Value;
    }

    /// <summary>
    /// Получить значение идентификатора пользователя из токена
    /// </summary>
    public static string? GetUserIdFromToken(string token)
    {
        // The first claim type found wins, in the order listed.
        return GetClaimValue(token, ClaimTypes.NameIdentifier) ??
               GetClaimValue(token, "sub") ??
               GetClaimValue(token, "user_id");
    }

    /// <summary>
    /// Получить имя пользователя из токена
    /// </summary>
    public static string? GetUsernameFromToken(string token)
    {
        return GetClaimValue(token, ClaimTypes.Name) ??
               GetClaimValue(token, "username") ??
               GetClaimValue(token, "preferred_username");
    }

    /// <summary>
    /// Получить дату истечения токена
    /// </summary>
    public static DateTime? GetTokenExpiration(string token)
    {
        var expClaim = GetClaimValue(token, "exp");
        // A missing or non-numeric exp gives null.
        if (expClaim != null && long.TryParse(expClaim, out var expUnix))
        {
            return Extensions.TypeConversionExtensions.ToDateTime(expUnix);
        }
        return null;
    }

    /// <summary>
    /// Проверить, истек ли токен
    /// </summary>
    public static bool IsTokenExpired(string token)
    {
        var expiration = GetTokenExpiration(token);
        // A token with no readable exp counts as not expired.
        return expiration.HasValue && expiration.Value < DateTime.UtcNow;
    }

    /// <summary>
    /// Маскировать токен для логирования
    /// </summary>
    public static string MaskToken(string token, int visibleChars = 4)
    {
        // Tokens of visibleChars * 2 characters or fewer return only "***", so no part of them is
        // shown.
        if (string.IsNullOrEmpty(token) || token.Length <= visibleChars * 2)
            return "***";

        var start = token.Substring(0, visibleChars);
        var end = token.Substring(token.Length - visibleChars);
        // Because the token is longer than both ends together, at least three stars are always
        // shown. For example, a 10-character token with 4 visible characters gives 4 + 3 + 4 = 11
        // characters.
        var maskedLength = Math.Max(3, token.Length - visibleChars * 2);
        var masked = new string('*', maskedLength);

        return $"{start}{masked}{end}";
    }

    /// <summary>
    /// Сгенерировать уникальный идентификатор для токена
    /// </summary>
    public static string GenerateTokenId()
    {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Проверить формат JWT токена
    /// </summary>
    public static bool IsValidJwtFormat(string token)
    {
        // Only the count of dot-separated parts is checked; the parts are not decoded.
        if (string.IsNullOrWhiteSpace(token))
            return false;

        return token.Split('.').Length == 3;
    }

    /// <summary>
    /// Получить роли из токена
    /// </summary>
    public static string[] GetRolesFromToken(string token)
    {
        var principal = GetClaimsFromToken(token);
        if (principal == null)
            return Array.Empty<string>();

        // Union and Distinct drop duplicate values. A value holding several space-separated names
        // stays a single entry.
        return principal.FindAll(ClaimTypes.Role)
            .Union(principal.FindAll("role"))
            .Union(principal.FindAll("roles"))
            .Select(c => c.Value)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Получить разрешения из токена
    /// </summary>
    public static string[] GetPermissionsFromToken(string token)
    {
        var principal = GetClaimsFromToken(token);
        if (principal == null)
            return Array.Empty<string>();

        // A space-separated scope claim is returned as one value, not split into separate
        // permissions.
        return principal.FindAll("permission")
            .Union(principal.FindAll("permissions"))
            .Union(principal.FindAll("scope"))
            .Select(c => c.Value)
            .Distinct()
            .ToArray();
    }
}
