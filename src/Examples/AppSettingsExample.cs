/*
 * Holds a sample configuration section as a constant string; nothing here parses, loads or
 * validates it.
 */
using System.Text.Json;
using AuthClient.Configuration;

namespace AuthClient.Examples;

/// <summary>
/// Пример файла appsettings.json для настройки AuthClient
/// </summary>
public class AppSettingsExample
{
    /// <summary>
    /// Verbatim literal: each doubled quote is one quote in the JSON, and the text begins with a
    /// line break.
    /// </summary>
    public const string ExampleJson = @"
{
  ""TokenValidation"": {
    ""ValidateIssuer"": true,
    ""ValidIssuer"": ""https://your-auth-server.com"",
    ""ValidateAudience"": true,
    ""ValidAudience"": ""your-api"",
    ""ValidateLifetime"": true,
    ""ValidateIssuerSigningKey"": true,
    ""SecretKey"": ""your-secret-key-at-least-128-bits"",
    ""RequireValidToken"": true,
    ""ClockSkewMinutes"": 5,
    ""CookieName"": ""auth-token"",
    ""AllowTokenInQueryString"": false,
    ""QueryStringParameterName"": ""access_token""
  }
}";
}
