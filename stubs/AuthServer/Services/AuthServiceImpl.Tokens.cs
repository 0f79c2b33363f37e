// Stand-in for the authorization server: AuthService token management (active tokens, revocation,
// cleanup, statistics) over the tokens it issued.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class AuthServiceImpl
{
    public override Task<ActiveTokensResponse> GetUserActiveTokens(GetUserActiveTokensRequest request, ServerCallContext context) =>
        Task.FromResult(ActiveTokenPage(t => !t.IsServiceToken && t.UserId == request.UserId, request.Page, request.PageSize));

    /// <summary>
    /// Tokens issued to the service itself (LoginService), not user tokens for that service.
    /// </summary>
    public override Task<ActiveTokensResponse> GetServiceActiveTokens(GetServiceActiveTokensRequest request, ServerCallContext context) =>
        Task.FromResult(ActiveTokenPage(t => t.IsServiceToken && t.ServiceId == request.ServiceId, request.Page, request.PageSize));

    public override Task<RevokeTokenResponse> RevokeToken(RevokeTokenRequest request, ServerCallContext context)
    {
        if (!_store.Tokens.TryGetValue(request.TokenId, out var record))
        {
            return Task.FromResult(new RevokeTokenResponse { Success = false, Message = "Token not found" });
        }

        record.IsRevoked = true;
        return Task.FromResult(new RevokeTokenResponse { Success = true, Message = $"Token revoked: {request.Reason}" });
    }

    /// <summary>
    /// exclude_current would spare the caller's own token, but the client sends no caller token with
    /// these calls (only X-API-Key), so every active token of the user is revoked.
    /// </summary>
    public override Task<BulkRevokeTokensResponse> RevokeUserTokens(RevokeUserTokensRequest request, ServerCallContext context) =>
        Task.FromResult(RevokeActiveTokens(t => !t.IsServiceToken && t.UserId == request.UserId));

    public override Task<BulkRevokeTokensResponse> RevokeServiceTokens(RevokeServiceTokensRequest request, ServerCallContext context) =>
        Task.FromResult(RevokeActiveTokens(t => t.IsServiceToken && t.ServiceId == request.ServiceId));

    /// <summary>
    /// Deletes (or with dry_run only counts) tokens that expired more than days_old days ago.
    /// </summary>
    public override Task<CleanupExpiredTokensResponse> CleanupExpiredTokens(CleanupExpiredTokensRequest request, ServerCallContext context)
    {
        var cutoff = Store.Now() - request.DaysOld * 86400L;
        var old = _store.Tokens.Values.Where(t => t.ExpiresAt < cutoff).Select(t => t.TokenId).ToList();
        if (!request.DryRun)
        {
            foreach (var tokenId in old)
            {
                _store.Tokens.TryRemove(tokenId, out _);
            }
        }
        return Task.FromResult(new CleanupExpiredTokensResponse
        {
            Success = true,
            Message = request.DryRun ? "Dry run" : "Expired tokens deleted",
            DeletedCount = old.Count
        });
    }

    /// <summary>
    /// Counts the tokens created within [start_date, end_date]; a 0 bound is open.
    /// </summary>
    public override Task<GetTokenStatisticsResponse> GetTokenStatistics(GetTokenStatisticsRequest request, ServerCallContext context)
    {
        var now = Store.Now();
        var tokens = _store.Tokens.Values
            .Where(t => (request.StartDate == 0 || t.CreateDate >= request.StartDate)
                && (request.EndDate == 0 || t.CreateDate <= request.EndDate))
            .ToList();
        return Task.FromResult(new GetTokenStatisticsResponse
        {
            Success = true,
            Message = "Token statistics",
            Statistics = new TokenStatisticsDto
            {
                TotalTokens = tokens.Count,
                ActiveTokens = tokens.Count(t => !t.IsRevoked && t.ExpiresAt > now),
                ExpiredTokens = tokens.Count(t => !t.IsRevoked && t.ExpiresAt <= now),
                RevokedTokens = tokens.Count(t => t.IsRevoked)
            }
        });
    }

    private static bool IsActiveToken(TokenRecord record) => !record.IsRevoked && record.ExpiresAt > Store.Now();

    /// <summary>
    /// One 1-based page of the matching active tokens, oldest first; total_count counts them all.
    /// </summary>
    private ActiveTokensResponse ActiveTokenPage(Func<TokenRecord, bool> match, int page, int pageSize)
    {
        var active = _store.Tokens.Values.Where(t => match(t) && IsActiveToken(t))
            .OrderBy(t => t.CreateDate).ThenBy(t => t.TokenId).ToList();
        var response = new ActiveTokensResponse { Success = true, Message = "Active tokens", TotalCount = active.Count };
        response.Tokens.AddRange(active.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize).Select(ToTokenInfoDto));
        return response;
    }

    private BulkRevokeTokensResponse RevokeActiveTokens(Func<TokenRecord, bool> match)
    {
        var active = _store.Tokens.Values.Where(t => match(t) && IsActiveToken(t)).ToList();
        foreach (var record in active)
        {
            record.IsRevoked = true;
        }
        return new BulkRevokeTokensResponse { Success = true, Message = "Tokens revoked", RevokedCount = active.Count };
    }
}
