// Stand-in for the authorization server: issues the JWTs (HS256) that its login RPCs hand out,
// signed with the key from appsettings.json and carrying the claims the client library reads.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace AuthServer;

/// <summary>
/// Issues and checks the stand-in's access tokens.
/// </summary>
public class TokenIssuer
{
    private readonly string _issuer;
    private readonly string _audience;
    private readonly SymmetricSecurityKey _key;

    /// <summary>
    /// Lifetime of an access token.
    /// </summary>
    public TimeSpan AccessTokenLifetime { get; set; }

    /// <summary>
    /// Lifetime of a refresh token.
    /// </summary>
    public TimeSpan RefreshTokenLifetime { get; }

    public TokenIssuer(IConfiguration configuration)
    {
        _issuer = configuration["Jwt:Issuer"]!;
        _audience = configuration["Jwt:Audience"]!;
        _key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:SigningKey"]!));
        AccessTokenLifetime = TimeSpan.FromMinutes(configuration.GetValue("Jwt:AccessTokenMinutes", 60));
        RefreshTokenLifetime = TimeSpan.FromDays(configuration.GetValue("Jwt:RefreshTokenDays", 7));
    }

    /// <summary>
    /// Creates a signed access token. Returns the token, its id (jti) and its expiry in unix seconds.
    /// </summary>
    public (string Token, string TokenId, long ExpiresAt) Issue(
        string subjectId,
        string name,
        string serviceId,
        string organizationId,
        IEnumerable<string> roles,
        IEnumerable<string> permissions)
    {
        var tokenId = Guid.NewGuid().ToString("N");
        var expires = DateTime.UtcNow.Add(AccessTokenLifetime);
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, subjectId),
            new(JwtRegisteredClaimNames.Jti, tokenId),
            new("username", name),
            new("service_id", serviceId),
            new("organization_id", organizationId)
        };
        claims.AddRange(roles.Distinct().Select(r => new Claim("role", r)));
        claims.AddRange(permissions.Distinct().Select(p => new Claim("permission", p)));

        var token = new JwtSecurityToken(
            issuer: _issuer,
            audience: _audience,
            claims: claims,
            notBefore: DateTime.UtcNow.AddSeconds(-1),
            expires: expires,
            signingCredentials: new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));

        return (new JwtSecurityTokenHandler().WriteToken(token), tokenId, new DateTimeOffset(expires).ToUnixTimeSeconds());
    }

    /// <summary>
    /// Checks the signature, issuer, audience and lifetime; returns the principal or null.
    /// </summary>
    public ClaimsPrincipal? Validate(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
            return handler.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = _issuer,
                ValidAudience = _audience,
                IssuerSigningKey = _key,
                ClockSkew = TimeSpan.Zero
            }, out _);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
