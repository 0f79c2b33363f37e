// Stand-in for the authorization server: AuthService token validation and permission checks,
// answered from the tokens it issued and the roles and permissions in the store.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class AuthServiceImpl
{
    public override Task<ValidateTokenResponse> ValidateToken(ValidateTokenRequest request, ServerCallContext context)
    {
        var record = FindLiveToken(request.Token);
        if (record == null || (!string.IsNullOrEmpty(request.ServiceId) && record.ServiceId != request.ServiceId))
        {
            return Task.FromResult(new ValidateTokenResponse { IsValid = false });
        }

        record.LastUsed = Store.Now();
        var response = new ValidateTokenResponse
        {
            IsValid = true,
            UserId = record.UserId,
            ServiceId = record.ServiceId,
            OrganizationId = record.OrganizationId
        };
        if (!record.IsServiceToken)
        {
            response.Roles.AddRange(_store.RoleNamesOf(record.UserId, record.ServiceId, record.OrganizationId));
            response.Permissions.AddRange(_store.PermissionCodesOf(record.UserId, record.ServiceId, record.OrganizationId));
        }
        return Task.FromResult(response);
    }

    public override Task<CheckUserPermissionResponse> CheckUserPermission(CheckUserPermissionRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new CheckUserPermissionResponse { Success = false, Message = "User not found" });
        }

        var granted = _store.PermissionCodesOf(request.UserId, request.ServiceId, request.OrganizationId)
            .Contains(request.PermissionCode);
        return Task.FromResult(new CheckUserPermissionResponse
        {
            Success = true,
            HasPermission = granted,
            Message = granted ? "Permission granted" : "Permission denied"
        });
    }

    public override Task<GetUserAvailableServicesResponse> GetUserAvailableServices(GetUserAvailableServicesRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new GetUserAvailableServicesResponse { Success = false, Message = "User not found" });
        }

        var response = new GetUserAvailableServicesResponse { Success = true, Message = "Services found" };
        foreach (var group in _store.RolesOf(request.UserId).GroupBy(r => r.ServiceId))
        {
            var service = _store.Services.GetValueOrDefault(group.Key);
            var item = new AvailableServiceDto { ServiceId = group.Key, ServiceName = service?.Name ?? "", ServiceCode = service?.Code ?? "" };
            item.Organizations.AddRange(group.Select(r => r.OrganizationId).Where(o => o != "").Distinct());
            item.Roles.AddRange(_store.RoleNamesOf(request.UserId, group.Key));
            response.Services.Add(item);
        }
        return Task.FromResult(response);
    }

    public override Task<GetTokenInfoResponse> GetTokenInfo(GetTokenInfoRequest request, ServerCallContext context)
    {
        return Task.FromResult(_store.Tokens.TryGetValue(request.TokenId, out var record)
            ? new GetTokenInfoResponse { Success = true, Message = "Token found", Token = ToTokenInfoDto(record) }
            : new GetTokenInfoResponse { Success = false, Message = "Token not found" });
    }

    /// <summary>
    /// The issued, unrevoked, unexpired token with this access token and a valid signature.
    /// </summary>
    private TokenRecord? FindLiveToken(string accessToken)
    {
        var record = _store.Tokens.Values.FirstOrDefault(t => t.AccessToken == accessToken);
        return record == null || !IsActiveToken(record) || _tokenIssuer.Validate(accessToken) == null
            ? null
            : record;
    }

    private TokenInfoDto ToTokenInfoDto(TokenRecord record) => new()
    {
        TokenId = record.TokenId,
        AccessToken = Mask(record.AccessToken),
        RefreshToken = Mask(record.RefreshToken),
        ExpiresAt = record.ExpiresAt,
        UserId = record.UserId,
        Username = record.Username,
        ServiceId = record.ServiceId,
        ServiceName = _store.Services.GetValueOrDefault(record.ServiceId)?.Name ?? "",
        IsRevoked = record.IsRevoked,
        CreateDate = record.CreateDate,
        LastUsed = record.LastUsed
    };

    private static string Mask(string token) => token.Length <= 12 ? "***" : $"{token[..6]}***{token[^4..]}";
}
