using AuthClient.Models.Responses;
using AuthClient.Models.Telegram;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for Telegram user management
/// </summary>
public interface ITelegramService
{
    /// <summary>
    /// Gets Telegram user information
    /// </summary>
    /// <param name="telegramId">Telegram user ID</param>
    /// <param name="serviceId">Service ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Telegram user result with user information</returns>
    Task<TelegramUserResult> GetTelegramUserAsync(long telegramId, string serviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates Telegram user information
    /// </summary>
    /// <param name="request">Update request</param>
    /// <param name="serviceId">Service ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Telegram user result with updated information</returns>
    Task<TelegramUserResult> UpdateTelegramUserAsync(UpdateTelegramUserRequest request, string serviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a Telegram user
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> DeactivateTelegramUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists Telegram users
    /// </summary>
    /// <param name="isActive">Filter by active status</param>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Telegram users list result</returns>
    Task<TelegramUserListResult> ListTelegramUsersAsync(bool? isActive = null, int page = 1, int pageSize = 50, CancellationToken cancellationToken = default);
}
