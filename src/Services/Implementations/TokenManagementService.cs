/*
 * Wraps each token administration operation in one call on a generated gRPC client and turns every
 * outcome into a result object rather than an exception. Each public method follows the same path:
 * it checks its arguments locally, builds the protobuf request, and hands the call to RetryHelper
 * with the retry settings from the injected options. It then either maps a successful reply
 * through AutoMapper or turns a Success=false reply into an error result. Every outgoing call
 * carries metadata built by CreateHeaders from the same options. Nothing is kept between calls
 * except the four injected dependencies.
 */
using AutoMapper;
using Grpc.Core;
using AuthClient.Configuration;
using AuthClient.Helpers;
using AuthClient.Models.Auth;
using AuthClient.Models.Responses;
using AuthClient.Services.Interfaces;
using AuthServer.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthClient.Services.Implementations
{
    /// <summary>
    /// Error results use a small fixed set of codes: INVALID_INPUT for arguments rejected before
    /// any network call, an operation-specific *_FAILED code when the server answers with
    /// Success=false, GRPC_ERROR when an RpcException escapes the retry helper, and
    /// UNEXPECTED_ERROR for anything else.
    /// </summary>
    public class TokenManagementService : ITokenManagementService
    {
        private readonly AuthServer.Contracts.AuthService.AuthServiceClient _grpcClient;
        /// <summary>
        /// Read on every call for the retry policy and the API key, so the values come from the
        /// options instance resolved at construction.
        /// </summary>
        private readonly AuthClientOptions _options;
        private readonly ILogger<TokenManagementService> _logger;
        private readonly IMapper _mapper;

        public TokenManagementService(
            AuthServer.Contracts.AuthService.AuthServiceClient grpcClient,
            IOptions<AuthClientOptions> options,
            ILogger<TokenManagementService> logger,
            IMapper mapper)
        {
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            // A null IOptions and an IOptions whose Value is null both end here and raise
            // ArgumentNullException named options.
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        /// <summary>
        /// All of its work, including validation and logging, sits inside the try, so problems come
        /// back as an ActiveTokensResult. The request is built once and captured by the lambda
        /// given to RetryHelper, while CreateHeaders() is evaluated inside that lambda, so each
        /// invocation builds its own metadata around the same request object.
        /// </summary>
        public async Task<ActiveTokensResult> GetUserActiveTokensAsync(string userId, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(userId))
                    return ActiveTokensResult.CreateError("User ID is required", "INVALID_INPUT");

                // Pages are 1-based: page 0 or a negative page is rejected here before anything is
                // sent.
                if (page < 1)
                    return ActiveTokensResult.CreateError("Page must be greater than 0", "INVALID_INPUT");

                // The bounds are inclusive: pageSize 1 and 100 pass, while 0 and 101 return
                // INVALID_INPUT.
                if (pageSize < 1 || pageSize > 100)
                    return ActiveTokensResult.CreateError("Page size must be between 1 and 100", "INVALID_INPUT");

                _logger.LogInformation("Getting active tokens for user {UserId}, page {Page}, pageSize {PageSize}", userId, page, pageSize);

                // Prepare request
                var request = new GetUserActiveTokensRequest
                {
                    UserId = userId,
                    Page = page,
                    PageSize = pageSize
                };

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetUserActiveTokensAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    $"GetUserActiveTokens for user {userId}",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    // A reply that arrived but reports failure is not an exception; the server's
                    // own message is passed on to the caller under GET_TOKENS_FAILED.
                    _logger.LogWarning("Failed to get active tokens for user {UserId}: {Message}", userId, response.Message);
                    return ActiveTokensResult.CreateError(response.Message, "GET_TOKENS_FAILED");
                }

                // AutoMapper converts the repeated protobuf token entries into the client's
                // TokenInfo model, and the logged count is the length of this mapped list.
                var tokens = _mapper.Map<List<TokenInfo>>(response.Tokens);
                _logger.LogInformation("Successfully retrieved {Count} active tokens for user {UserId}", tokens.Count, userId);

                // tokens.Count only counts the entries in this reply, while TotalCount is passed
                // through from the server unchanged, so callers paging through results should rely
                // on the latter.
                return ActiveTokensResult.CreateSuccess(tokens, response.TotalCount, "Active tokens retrieved successfully");
            }
            catch (RpcException ex)
            {
                // This is reached only for an RpcException that RetryHelper lets through. The
                // result message carries just Status.Detail, while the third argument gets the
                // full exception text.
                _logger.LogError(ex, "gRPC error getting active tokens for user {UserId}", userId);
                return ActiveTokensResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                // The general catch also receives OperationCanceledException when
                // cancellationToken fires, so a cancelled call is returned as UNEXPECTED_ERROR
                // instead of being rethrown.
                _logger.LogError(ex, "Unexpected error getting active tokens for user {UserId}", userId);
                return ActiveTokensResult.CreateError("An unexpected error occurred while getting active tokens", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Mirrors GetUserActiveTokensAsync step for step, keyed by a service ID instead of a user
        /// ID, with the same paging rules and error codes.
        /// </summary>
        public async Task<ActiveTokensResult> GetServiceActiveTokensAsync(string serviceId, int page = 1, int pageSize = 20, CancellationToken cancellationToken = default)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(serviceId))
                    return ActiveTokensResult.CreateError("Service ID is required", "INVALID_INPUT");

                if (page < 1)
                    return ActiveTokensResult.CreateError("Page must be greater than 0", "INVALID_INPUT");

                // Same inclusive 1 to 100 range as the user variant, so both listings reject the
                // same page sizes.
                if (pageSize < 1 || pageSize > 100)
                    return ActiveTokensResult.CreateError("Page size must be between 1 and 100", "INVALID_INPUT");

                _logger.LogInformation("Getting active tokens for service {ServiceId}, page {Page}, pageSize {PageSize}", serviceId, page, pageSize);

                // Prepare request
                var request = new GetServiceActiveTokensRequest
                {
                    ServiceId = serviceId,
                    Page = page,
                    PageSize = pageSize
                };

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetServiceActiveTokensAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    $"GetServiceActiveTokens for service {serviceId}",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    _logger.LogWarning("Failed to get active tokens for service {ServiceId}: {Message}", serviceId, response.Message);
                    return ActiveTokensResult.CreateError(response.Message, "GET_TOKENS_FAILED");
                }

                var tokens = _mapper.Map<List<TokenInfo>>(response.Tokens);
                _logger.LogInformation("Successfully retrieved {Count} active tokens for service {ServiceId}", tokens.Count, serviceId);

                return ActiveTokensResult.CreateSuccess(tokens, response.TotalCount, "Active tokens retrieved successfully");
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error getting active tokens for service {ServiceId}", serviceId);
                return ActiveTokensResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error getting active tokens for service {ServiceId}", serviceId);
                return ActiveTokensResult.CreateError("An unexpected error occurred while getting active tokens", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Both the token ID and a non-blank reason must be given; whitespace-only values count as
        /// missing and stop the call before any request is built.
        /// </summary>
        public async Task<OperationResult> RevokeTokenAsync(string tokenId, string reason, CancellationToken cancellationToken = default)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(tokenId))
                    return OperationResult.CreateError("Token ID is required", "INVALID_INPUT");

                if (string.IsNullOrWhiteSpace(reason))
                    return OperationResult.CreateError("Reason is required", "INVALID_INPUT");

                _logger.LogInformation("Revoking token {TokenId} with reason: {Reason}", tokenId, reason);

                // Prepare request
                var request = new RevokeTokenRequest
                {
                    TokenId = tokenId,
                    Reason = reason
                };

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.RevokeTokenAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    $"RevokeToken {tokenId}",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    // REVOKE_FAILED means the server answered but declined or failed the
                    // revocation, unlike GRPC_ERROR, which means no usable reply came back.
                    _logger.LogWarning("Failed to revoke token {TokenId}: {Message}", tokenId, response.Message);
                    return OperationResult.CreateError(response.Message, "REVOKE_FAILED");
                }

                _logger.LogInformation("Successfully revoked token {TokenId}", tokenId);
                // The success message is built from the caller's tokenId, because nothing beyond
                // Success and Message is read from the reply here.
                return OperationResult.CreateSuccess($"Token {tokenId} has been revoked");
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error revoking token {TokenId}", tokenId);
                return OperationResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error revoking token {TokenId}", tokenId);
                return OperationResult.CreateError("An unexpected error occurred while revoking token", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Revokes many tokens for one user in a single server call. excludeCurrent is only
        /// forwarded in the request; this method does nothing else with it.
        /// </summary>
        public async Task<BulkRevokeResult> RevokeUserTokensAsync(string userId, string reason, bool excludeCurrent = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(userId))
                    return BulkRevokeResult.CreateError("User ID is required", "INVALID_INPUT");

                if (string.IsNullOrWhiteSpace(reason))
                    return BulkRevokeResult.CreateError("Reason is required", "INVALID_INPUT");

                _logger.LogInformation("Revoking tokens for user {UserId} with reason: {Reason}, excludeCurrent: {ExcludeCurrent}", userId, reason, excludeCurrent);

                // Prepare request
                var request = new RevokeUserTokensRequest
                {
                    UserId = userId,
                    Reason = reason,
                    ExcludeCurrent = excludeCurrent
                };

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.RevokeUserTokensAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    $"RevokeUserTokens for user {userId}",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    _logger.LogWarning("Failed to revoke tokens for user {UserId}: {Message}", userId, response.Message);
                    // A bulk request that the server rejects returns BULK_REVOKE_FAILED with no
                    // count, while a successful reply always carries the server's RevokedCount.
                    return BulkRevokeResult.CreateError(response.Message, "BULK_REVOKE_FAILED");
                }

                _logger.LogInformation("Successfully revoked {Count} tokens for user {UserId}", response.RevokedCount, userId);
                // A RevokedCount of 0 is still a success here, for example when the user had no
                // active tokens, so callers must read the count rather than the success flag to
                // know whether anything changed.
                return BulkRevokeResult.CreateSuccess(response.RevokedCount, $"Successfully revoked {response.RevokedCount} tokens for user {userId}");
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error revoking tokens for user {UserId}", userId);
                return BulkRevokeResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error revoking tokens for user {UserId}", userId);
                return BulkRevokeResult.CreateError("An unexpected error occurred while revoking user tokens", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Same flow as RevokeUserTokensAsync for a service, without an excludeCurrent option.
        /// Service ID and reason are both required and checked for blanks.
        /// </summary>
        public async Task<BulkRevokeResult> RevokeServiceTokensAsync(string serviceId, string reason, CancellationToken cancellationToken = default)
        {
            try
            {
                // Validate inputs
                if (string.IsNullOrWhiteSpace(serviceId))
                    return BulkRevokeResult.CreateError("Service ID is required", "INVALID_INPUT");

                if (string.IsNullOrWhiteSpace(reason))
                    return BulkRevokeResult.CreateError("Reason is required", "INVALID_INPUT");

                _logger.LogInformation("Revoking tokens for service {ServiceId} with reason: {Reason}", serviceId, reason);

                // Prepare request
                var request = new RevokeServiceTokensRequest
                {
                    ServiceId = serviceId,
                    Reason = reason
                };

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.RevokeServiceTokensAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    $"RevokeServiceTokens for service {serviceId}",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    _logger.LogWarning("Failed to revoke tokens for service {ServiceId}: {Message}", serviceId, response.Message);
                    return BulkRevokeResult.CreateError(response.Message, "BULK_REVOKE_FAILED");
                }

                _logger.LogInformation("Successfully revoked {Count} tokens for service {ServiceId}", response.RevokedCount, serviceId);
                return BulkRevokeResult.CreateSuccess(response.RevokedCount, $"Successfully revoked {response.RevokedCount} tokens for service {serviceId}");
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error revoking tokens for service {ServiceId}", serviceId);
                return BulkRevokeResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error revoking tokens for service {ServiceId}", serviceId);
                return BulkRevokeResult.CreateError("An unexpected error occurred while revoking service tokens", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Asks the server to purge expired tokens older than daysOld days. With dryRun set, the
        /// same request shape is sent and the reply's DeletedCount is treated as a count of tokens
        /// that would be deleted.
        /// </summary>
        public async Task<CleanupResult> CleanupExpiredTokensAsync(int daysOld = 30, bool dryRun = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // Validate inputs
                if (daysOld < 1)
                    return CleanupResult.CreateError("Days old must be greater than 0", "INVALID_INPUT");

                // Only the lower bound is checked: daysOld 1 is the smallest accepted value, 0 or
                // a negative number returns INVALID_INPUT, and there is no upper limit.
                _logger.LogInformation("Cleaning up expired tokens older than {Days} days, dryRun: {DryRun}", daysOld, dryRun);

                // Prepare request
                var request = new CleanupExpiredTokensRequest
                {
                    DaysOld = daysOld,
                    DryRun = dryRun
                };

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.CleanupExpiredTokensAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    $"CleanupExpiredTokens (daysOld: {daysOld}, dryRun: {dryRun})",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    _logger.LogWarning("Failed to cleanup expired tokens: {Message}", response.Message);
                    return CleanupResult.CreateError(response.Message, "CLEANUP_FAILED");
                }

                // The log wording follows dryRun, so a dry run reporting 12 logs "Would delete 12
                // expired tokens" and a real run logs "Deleted 12 expired tokens".
                _logger.LogInformation("Cleanup completed. {Action} {Count} expired tokens", 
                    dryRun ? "Would delete" : "Deleted", response.DeletedCount);

                // dryRun is passed through so the result records whether DeletedCount describes
                // deletions that happened or only a preview.
                return CleanupResult.CreateSuccess(response.DeletedCount, dryRun);
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error cleaning up expired tokens");
                return CleanupResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error cleaning up expired tokens");
                return CleanupResult.CreateError("An unexpected error occurred while cleaning up expired tokens", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Unlike the other operations, this one has no argument checks: either date may be
        /// omitted, and a start date later than the end date is sent to the server as given.
        /// </summary>
        public async Task<TokenStatisticsResult> GetTokenStatisticsAsync(DateTime? startDate = null, DateTime? endDate = null, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("Getting token statistics from {StartDate} to {EndDate}, includeDetails: {IncludeDetails}", 
                    startDate, endDate, includeDetails);

                // Prepare request
                var request = new GetTokenStatisticsRequest
                {
                    IncludeDetails = includeDetails
                };

                // Convert DateTime to Unix timestamps
                if (startDate.HasValue)
                    request.StartDate = ((DateTimeOffset)startDate.Value).ToUnixTimeSeconds();

                // DateTime is cast to DateTimeOffset, which applies the local time zone unless
                // Kind is Utc. For example, 1970-01-01 00:00 with Kind Utc becomes 0, but the same
                // value with Kind Unspecified on a UTC+2 machine becomes -7200. An omitted date
                // leaves the request field unset.
                if (endDate.HasValue)
                    request.EndDate = ((DateTimeOffset)endDate.Value).ToUnixTimeSeconds();

                // Execute with retry policy
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async () => await _grpcClient.GetTokenStatisticsAsync(request, CreateHeaders(), cancellationToken: cancellationToken),
                    _options.Retry,
                    _logger,
                    "GetTokenStatistics",
                    cancellationToken);

                // Process response
                if (!response.Success)
                {
                    _logger.LogWarning("Failed to get token statistics: {Message}", response.Message);
                    return TokenStatisticsResult.CreateError(response.Message, "GET_STATISTICS_FAILED");
                }

                // The statistics message from the reply is mapped into the client's
                // TokenStatistics model only after Success has been checked, so a failed reply
                // never reaches the mapper.
                var statistics = _mapper.Map<TokenStatistics>(response.Statistics);
                _logger.LogInformation("Successfully retrieved token statistics");

                return TokenStatisticsResult.CreateSuccess(statistics, "Token statistics retrieved successfully");
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error getting token statistics");
                return TokenStatisticsResult.CreateError($"Server communication error: {ex.Status.Detail}", "GRPC_ERROR", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error getting token statistics");
                return TokenStatisticsResult.CreateError("An unexpected error occurred while getting token statistics", "UNEXPECTED_ERROR", ex.ToString());
            }
        }

        /// <summary>
        /// Builds fresh gRPC metadata for each call, so nothing is shared between concurrent
        /// requests. Grpc.Core lowercases metadata keys, so the header goes out as x-api-key.
        /// </summary>
        private Metadata CreateHeaders()
        {
            var headers = new Metadata();

            // When no key is configured, an empty metadata collection is returned and calls go out
            // without the header. A key made only of spaces is not empty, so it is still sent.
            if (!string.IsNullOrEmpty(_options.ApiKey))
                headers.Add("X-API-Key", _options.ApiKey);

            return headers;
        }
    }
}
