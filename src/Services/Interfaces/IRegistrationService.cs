namespace AuthClient.Services.Interfaces;

using AuthClient.Models.Responses;
using AuthClient.Models.Registration;

/// <summary>
/// Service interface for local registration in the DORDEMEX ecosystem.
/// </summary>
public interface IRegistrationService
{
    /// <summary>
    /// Submits a registration request.
    /// </summary>
    Task<RegistrationResult> SubmitRegistrationAsync(
        RegistrationRequest request,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the status of a registration request.
    /// </summary>
    Task<RegistrationStatusResult> GetRegistrationStatusAsync(
        long telegramId,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels a registration request.
    /// </summary>
    Task<OperationResult> CancelRegistrationAsync(
        long telegramId,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists registration requests with pagination and filtering.
    /// </summary>
    Task<RegistrationListResult> ListRegistrationRequestsAsync(
        string serviceId,
        RegistrationStatus? status = null,
        int page = 1,
        int pageSize = 50,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Approves a registration request.
    /// </summary>
    Task<ApproveRegistrationResult> ApproveRegistrationAsync(
        ApproveRegistrationRequest request,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rejects a registration request.
    /// </summary>
    Task<OperationResult> RejectRegistrationAsync(
        string requestId,
        string adminComment,
        string serviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifies an email address with a verification token.
    /// </summary>
    Task<OperationResult> VerifyEmailAsync(
        string email,
        string token,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resends an email verification token.
    /// </summary>
    Task<OperationResult> ResendEmailVerificationAsync(
        string email,
        CancellationToken cancellationToken = default);
}
