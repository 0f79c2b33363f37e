// Stand-in for the authorization server: RegistrationService, in memory. Approval creates the
// user (Store.Users) and links the applicant's Telegram account; a request that gives an e-mail
// gets a verification token, "sent" by keeping it in Store.EmailVerificationTokens.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class RegistrationServiceImpl : RegistrationService.RegistrationServiceBase
{
    private readonly Store _store;

    public RegistrationServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<SubmitRegistrationResponse> Submit(SubmitRegistrationRequest request, ServerCallContext context)
    {
        if (Pending(request.TelegramId) != null)
        {
            return Task.FromResult(new SubmitRegistrationResponse { Success = false, Message = $"A pending request exists for Telegram id {request.TelegramId}" });
        }

        var record = new RegistrationRecord
        {
            Request = new RegistrationRequestDto
            {
                Id = Store.NewId(),
                TelegramId = request.TelegramId,
                FirstName = request.FirstName,
                LastName = request.LastName,
                Username = request.Username,
                PhoneNumber = request.PhoneNumber,
                Status = RegistrationStatus.Pending,
                CreateDate = Store.Now()
            },
            Email = request.Email,
            Password = request.Password,
            LanguageCode = request.LanguageCode,
            IsPremium = request.IsPremium,
            Sequence = _store.NextRegistrationSequence()
        };
        _store.Registrations[record.Request.Id] = record;
        if (request.Email != "")
        {
            _store.EmailVerificationTokens[request.Email] = Store.NewId();
        }
        return Task.FromResult(new SubmitRegistrationResponse { Success = true, Message = "Request submitted", RequestId = record.Request.Id });
    }

    /// <summary>
    /// The latest request of the Telegram id.
    /// </summary>
    public override Task<GetRegistrationStatusResponse> GetStatus(GetRegistrationStatusRequest request, ServerCallContext context)
    {
        var latest = _store.Registrations.Values.Where(r => r.Request.TelegramId == request.TelegramId)
            .MaxBy(r => r.Sequence);
        return Task.FromResult(latest == null
            ? new GetRegistrationStatusResponse { Success = false, Message = $"No request for Telegram id {request.TelegramId}" }
            : new GetRegistrationStatusResponse { Success = true, Message = "Request found", Request = latest.Request });
    }

    public override Task<CancelRegistrationResponse> Cancel(CancelRegistrationRequest request, ServerCallContext context)
    {
        var pending = Pending(request.TelegramId);
        if (pending == null)
        {
            return Task.FromResult(new CancelRegistrationResponse { Success = false, Message = $"No pending request for Telegram id {request.TelegramId}" });
        }

        pending.Request.Status = RegistrationStatus.Cancelled;
        return Task.FromResult(new CancelRegistrationResponse { Success = true, Message = "Request cancelled" });
    }

    /// <summary>
    /// Oldest first, filtered by status when it is set; one 1-based page of page_size (all when
    /// page_size is 0); total_count counts every match.
    /// </summary>
    public override Task<ListRegistrationRequestsResponse> List(ListRegistrationRequestsRequest request, ServerCallContext context)
    {
        var matches = _store.Registrations.Values
            .Where(r => !request.HasStatus || r.Request.Status == request.Status)
            .OrderBy(r => r.Sequence)
            .ToList();
        var response = new ListRegistrationRequestsResponse
        {
            Success = true,
            Message = "Requests",
            TotalCount = matches.Count,
            Page = request.Page,
            PageSize = request.PageSize
        };
        response.Requests.AddRange(Store.Page(matches, request.Page, request.PageSize).Select(r => r.Request));
        return Task.FromResult(response);
    }

    /// <summary>
    /// Creates the user from the pending request, the non-empty fields of the approval overriding
    /// the applicant's, and links the applicant's Telegram account to it as the main one.
    /// </summary>
    public override Task<ApproveRegistrationResponse> Approve(ApproveRegistrationRequest request, ServerCallContext context)
    {
        if (!_store.Registrations.TryGetValue(request.RequestId, out var record) || record.Request.Status != RegistrationStatus.Pending)
        {
            return Task.FromResult(new ApproveRegistrationResponse { Success = false, Message = $"No pending request {request.RequestId}" });
        }

        var applicant = record.Request;
        var username = Pick(request.Username, applicant.Username);
        if (username == "" || _store.FindUserByName(username) != null)
        {
            return Task.FromResult(new ApproveRegistrationResponse { Success = false, Message = $"Username '{username}' is empty or taken" });
        }

        var user = new UserDto { Id = Store.NewId(), Username = username, Email = Pick(request.Email, record.Email), IsActive = true };
        _store.Users[user.Id] = user;
        _store.Passwords[user.Id] = record.Password;
        if (_store.FindTelegramAccount(applicant.TelegramId) == null)
        {
            var account = new TelegramAccountRecord
            {
                Id = Store.NewId(),
                UserId = user.Id,
                TelegramId = applicant.TelegramId,
                Username = applicant.Username,
                FirstName = Pick(request.FirstName, applicant.FirstName),
                LastName = Pick(request.LastName, applicant.LastName),
                LanguageCode = record.LanguageCode,
                PhoneNumber = Pick(request.PhoneNumber, applicant.PhoneNumber),
                IsPremium = record.IsPremium,
                IsMain = true,
                CreateDate = Store.Now()
            };
            _store.TelegramAccounts[account.Id] = account;
        }

        applicant.Status = RegistrationStatus.Approved;
        applicant.CreatedUserId = user.Id;
        Review(applicant, request.AdminComment, context);
        return Task.FromResult(new ApproveRegistrationResponse { Success = true, Message = "Request approved", CreatedUserId = user.Id });
    }

    public override Task<RejectRegistrationResponse> Reject(RejectRegistrationRequest request, ServerCallContext context)
    {
        if (!_store.Registrations.TryGetValue(request.RequestId, out var record) || record.Request.Status != RegistrationStatus.Pending)
        {
            return Task.FromResult(new RejectRegistrationResponse { Success = false, Message = $"No pending request {request.RequestId}" });
        }

        record.Request.Status = RegistrationStatus.Rejected;
        Review(record.Request, request.AdminComment, context);
        return Task.FromResult(new RejectRegistrationResponse { Success = true, Message = "Request rejected" });
    }

    /// <summary>
    /// A matching (email, token) verifies the address and uses the token up.
    /// </summary>
    public override Task<VerifyEmailResponse> VerifyEmail(VerifyEmailRequest request, ServerCallContext context)
    {
        var matches = _store.EmailVerificationTokens.TryGetValue(request.Email, out var token) && token == request.Token;
        if (matches)
        {
            _store.EmailVerificationTokens.TryRemove(request.Email, out _);
            _store.VerifiedEmails[request.Email] = true;
        }
        return Task.FromResult(new VerifyEmailResponse { Success = matches, Message = matches ? "Email verified" : "Invalid verification token" });
    }

    /// <summary>
    /// A new token for an address that a request gave and that is not verified yet.
    /// </summary>
    public override Task<ResendEmailVerificationResponse> ResendEmailVerification(ResendEmailVerificationRequest request, ServerCallContext context)
    {
        var known = request.Email != ""
            && _store.Registrations.Values.Any(r => string.Equals(r.Email, request.Email, StringComparison.OrdinalIgnoreCase))
            && !_store.VerifiedEmails.ContainsKey(request.Email);
        if (known)
        {
            _store.EmailVerificationTokens[request.Email] = Store.NewId();
        }
        return Task.FromResult(new ResendEmailVerificationResponse { Success = known, Message = known ? "Verification sent" : "Unknown or already verified email" });
    }

    private RegistrationRecord? Pending(long telegramId) =>
        _store.Registrations.Values.FirstOrDefault(r => r.Request.TelegramId == telegramId && r.Request.Status == RegistrationStatus.Pending);

    private static string Pick(string given, string fallback) => given != "" ? given : fallback;

    /// <summary>
    /// Records the decision: the comment, the time and the reviewer, the user whose bearer token
    /// came with the call (empty when there was none).
    /// </summary>
    private void Review(RegistrationRequestDto request, string comment, ServerCallContext context)
    {
        var bearer = context.RequestHeaders.GetValue("authorization");
        var accessToken = bearer != null && bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer[7..] : "";
        var reviewer = _store.Tokens.Values.FirstOrDefault(t => t.AccessToken == accessToken && !t.IsRevoked);
        request.ProcessingComment = comment;
        request.ProcessedDate = Store.Now();
        request.ProcessedByUserId = reviewer?.UserId ?? "";
    }
}
