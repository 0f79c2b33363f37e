namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;
using AuthClient.Models.Profile;

/// <summary>
/// Service interface for managing user profiles in the DORDEMEX ecosystem.
/// </summary>
public interface IProfileService
{
    /// <summary>
    /// Gets the profile of a user.
    /// </summary>
    Task<UserProfileResult> GetProfileAsync(
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a user's profile.
    /// </summary>
    Task<UserProfileResult> UpdateProfileAsync(
        string userId,
        PersonProfile profile,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a Telegram account to a user's profile.
    /// </summary>
    Task<OperationResult> AddTelegramAccountAsync(
        string userId,
        TelegramAccount account,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks a Telegram account as the main account for a user.
    /// </summary>
    Task<OperationResult> SetMainTelegramAccountAsync(
        string userId,
        string telegramAccountId,
        CancellationToken cancellationToken = default);
}
