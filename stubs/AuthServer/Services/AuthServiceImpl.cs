// Stand-in for the authorization server: AuthService, in memory. Sign-ins issue real JWTs
// (TokenIssuer). Other areas add their RPCs in AuthServiceImpl.<Area>.cs parts of this class.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class AuthServiceImpl : AuthService.AuthServiceBase
{
    private readonly Store _store;
    private readonly TokenIssuer _tokenIssuer;

    public AuthServiceImpl(Store store, TokenIssuer tokenIssuer)
    {
        _store = store;
        _tokenIssuer = tokenIssuer;
    }

    public override Task<AuthResponse> LoginUser(LoginUserRequest request, ServerCallContext context)
    {
        var user = _store.FindUserByName(request.Username);
        if (user == null || !user.IsActive || _store.Passwords.GetValueOrDefault(user.Id) != request.Password)
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Invalid username or password" });
        }

        // A sign-in to an organization created with two-factor authentication on gets a session and
        // no tokens yet; the code goes to the user out of band and CompleteTwoFactorAuth finishes
        // the sign-in with it.
        if (_store.OrganizationTwoFactors.TryGetValue(request.OrganizationId, out var twoFactor) && twoFactor.Enabled)
        {
            var sessionId = Store.NewId();
            _store.TwoFactorSessions[sessionId] = new TwoFactorSession(
                user.Id, request.ServiceId, request.OrganizationId, Random.Shared.Next(0, 1_000_000).ToString("D6"));
            return Task.FromResult(new AuthResponse
            {
                Success = true,
                Message = "Two-factor authentication required",
                UserId = user.Id,
                ServiceId = request.ServiceId,
                OrganizationId = request.OrganizationId,
                TwoFactorStatus = new TwoFactorStatus { Required = true, SessionId = sessionId }
            });
        }

        return Task.FromResult(IssueTokens(user.Id, user.Username, request.ServiceId, request.OrganizationId, isService: false));
    }

    /// <summary>
    /// Issues and records a token pair; a user's token carries its roles and permissions for the
    /// service and organization.
    /// </summary>
    private AuthResponse IssueTokens(string subjectId, string name, string serviceId, string organizationId, bool isService)
    {
        var roles = isService ? new List<string>() : _store.RoleNamesOf(subjectId, serviceId, organizationId);
        var permissions = isService ? new List<string>() : _store.PermissionCodesOf(subjectId, serviceId, organizationId);
        var (accessToken, tokenId, expiresAt) = _tokenIssuer.Issue(subjectId, name, serviceId, organizationId, roles, permissions);
        var record = new TokenRecord
        {
            TokenId = tokenId,
            AccessToken = accessToken,
            RefreshToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
            UserId = isService ? "" : subjectId,
            Username = name,
            ServiceId = serviceId,
            OrganizationId = organizationId,
            IsServiceToken = isService,
            ExpiresAt = expiresAt,
            RefreshExpiresAt = Store.Now() + (long)_tokenIssuer.RefreshTokenLifetime.TotalSeconds,
            CreateDate = Store.Now()
        };
        _store.Tokens[tokenId] = record;

        return new AuthResponse
        {
            Success = true,
            Message = "Authenticated",
            AccessToken = accessToken,
            RefreshToken = record.RefreshToken,
            ExpiresAt = expiresAt,
            UserId = record.UserId,
            ServiceId = serviceId,
            OrganizationId = organizationId
        };
    }
}
