using AuthClient.Models.Responses;

namespace AuthClient.Services.Interfaces;

/// <summary>
/// Service for user registration and management
/// </summary>
public interface IUserRegistrationService
{
    /// <summary>
    /// Registers a new user in the system
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="email">Email address</param>
    /// <param name="password">Password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User registration result</returns>
    Task<UserRegistrationResult> RegisterUserAsync(
        string username, 
        string email, 
        string password, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user information by user ID
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User information result</returns>
    Task<UserInfoResult> GetUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user information by username
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User information result</returns>
    Task<UserInfoResult> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user information
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="username">Updated username (optional)</param>
    /// <param name="email">Updated email address (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>User information result</returns>
    Task<UserInfoResult> UpdateUserAsync(
        string userId, 
        string? username = null, 
        string? email = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a user account
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> ActivateUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a user account
    /// </summary>
    /// <param name="userId">User identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Operation result</returns>
    Task<OperationResult> DeactivateUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists users with pagination and optional search
    /// </summary>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="search">Search term (optional)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Users list result</returns>
    Task<UserListResult> ListUsersAsync(
        int page = 1, 
        int pageSize = 50, 
        string? search = null, 
        CancellationToken cancellationToken = default);
}
