using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace AuthClient.Extensions;

/// <summary>
/// Extension методы для HttpContext для работы с аутентификацией
/// </summary>
public static class HttpContextExtensions
{
    /// <summary>
    /// Получает ID пользователя из контекста
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <returns>ID пользователя или null</returns>
    public static string? GetUserId(this HttpContext context)
    {
        // Items set earlier in the pipeline take precedence over the NameIdentifier claim; a
        // non-string item is converted with ToString, and a null item falls back to the claim.
        return context.Items["UserId"]?.ToString() ?? 
               context.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
    }

    /// <summary>
    /// Получает ID организации из контекста
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <returns>ID организации или null</returns>
    public static string? GetOrganizationId(this HttpContext context)
    {
        // Same precedence as the user ID: an Items value wins over the "organization_id" claim.
        return context.Items["OrganizationId"]?.ToString() ?? 
               context.User?.FindFirst("organization_id")?.Value;
    }

    /// <summary>
    /// Получает роли пользователя из контекста
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <returns>Список ролей</returns>
    public static List<string> GetUserRoles(this HttpContext context)
    {
        // Only a List<string> in Items is used; any other type (an array, for example) gives null
        // here and falls back to the role claims.
        var roles = context.Items["UserRoles"] as List<string>;
        // The stored list itself is returned, not a copy, so callers that modify it change Items
        // for the rest of the request.
        if (roles != null)
            return roles;

        var rolesClaims = context.User?.FindAll(ClaimTypes.Role);
        // With no user or no role claims, this returns a new empty list, never null.
        return rolesClaims?.Select(c => c.Value).ToList() ?? new List<string>();
    }

    /// <summary>
    /// Получает права пользователя из контекста
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <returns>Список прав</returns>
    public static List<string> GetUserPermissions(this HttpContext context)
    {
        // As with roles, an Items entry of any type other than List<string> is ignored in favour
        // of the "permission" claims.
        var permissions = context.Items["UserPermissions"] as List<string>;
        if (permissions != null)
            return permissions;

        var permissionsClaims = context.User?.FindAll("permission");
        return permissionsClaims?.Select(c => c.Value).ToList() ?? new List<string>();
    }

    /// <summary>
    /// Проверяет, есть ли у пользователя определенная роль
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <param name="role">Название роли</param>
    /// <returns>true если роль есть</returns>
    public static bool UserHasRole(this HttpContext context, string role)
    {
        var roles = GetUserRoles(context);
        // The match is exact and case-sensitive, because List.Contains uses the default string
        // comparer.
        return roles.Contains(role);
    }

    /// <summary>
    /// Проверяет, есть ли у пользователя определенное право
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <param name="permission">Название права</param>
    /// <returns>true если право есть</returns>
    public static bool UserHasPermission(this HttpContext context, string permission)
    {
        var permissions = GetUserPermissions(context);
        // The match is exact and case-sensitive; "Read" does not match "read".
        return permissions.Contains(permission);
    }

    /// <summary>
    /// Получает токен доступа из контекста
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <returns>Токен доступа или null</returns>
    public static string? GetAccessToken(this HttpContext context)
    {
        // A token placed in Items wins over the request header, even when the header holds a
        // different token.
        if (context.Items["AccessToken"] is string token)
            return token;

        // Попробуем найти токен в заголовке запроса
        var authHeader = context.Request.Headers["Authorization"].ToString();
        // The scheme is matched case-insensitively, so "bearer x" is accepted; a header that is
        // exactly "Bearer" without a trailing space is not.
        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "Bearer  abc " yields "abc" after skipping 7 characters and trimming.
            return authHeader.Substring("Bearer ".Length).Trim();
        }

        return null;
    }

    /// <summary>
    /// Проверяет, аутентифицирован ли пользователь
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <returns>true если пользователь аутентифицирован</returns>
    public static bool IsAuthenticated(this HttpContext context)
    {
        // Both conditions must hold: an authenticated identity with no user ID in Items or claims
        // still counts as not authenticated.
        return !string.IsNullOrEmpty(context.GetUserId()) &&
               context.User?.Identity?.IsAuthenticated == true;
    }

    /// <summary>
    /// Устанавливает токен доступа для ответа
    /// </summary>
    /// <param name="context">HTTP контекст</param>
    /// <param name="token">Новый токен доступа</param>
    public static void SetAccessToken(this HttpContext context, string token)
    {
        // This overwrites any X-New-Token already set on the response; it has to run before the
        // response starts, or setting the header fails.
        context.Response.Headers["X-New-Token"] = token;
    }
}
