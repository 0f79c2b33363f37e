// Stand-in for the authorization server: AuthService sign-ins by Telegram account, the second
// factor, refresh, sign-out and password change, answered from the store.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class AuthServiceImpl
{
    public override Task<AuthResponse> LoginTelegram(LoginTelegramRequest request, ServerCallContext context)
    {
        var account = _store.FindTelegramAccount(request.TelegramId);
        var user = account == null || !account.IsActive ? null : _store.Users.GetValueOrDefault(account.UserId);
        if (account == null || user == null || !user.IsActive
            || (request.Password != "" && _store.Passwords.GetValueOrDefault(user.Id) != request.Password))
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Unknown Telegram user or wrong password" });
        }

        // The Telegram profile data the client sends with the sign-in refreshes the stored account.
        if (request.Username != "") account.Username = request.Username;
        if (request.FirstName != "") account.FirstName = request.FirstName;
        if (request.LastName != "") account.LastName = request.LastName;
        if (request.LanguageCode != "") account.LanguageCode = request.LanguageCode;
        account.LastLoginDate = Store.Now();
        return Task.FromResult(IssueTokens(user.Id, user.Username, request.ServiceId, request.OrganizationId, isService: false));
    }

    public override Task<AuthResponse> LoginByTelegramAndPhone(LoginByTelegramAndPhoneRequest request, ServerCallContext context)
    {
        var account = _store.FindTelegramAccount(request.TelegramId);
        var user = account == null || !account.IsActive ? null : _store.Users.GetValueOrDefault(account.UserId);
        if (account == null || user == null || !user.IsActive || account.PhoneNumber != request.PhoneNumber)
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "No active Telegram user with this phone number" });
        }

        account.LastLoginDate = Store.Now();
        return Task.FromResult(IssueTokens(user.Id, user.Username, request.ServiceId, request.OrganizationId, isService: false));
    }

    public override Task<AuthResponse> CompleteTwoFactorAuth(CompleteTwoFactorAuthRequest request, ServerCallContext context)
    {
        if (!_store.TwoFactorSessions.TryGetValue(request.SessionId, out var session))
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Unknown two-factor session" });
        }
        // A wrong code keeps the session open, so the user can try again.
        if (session.Code != request.VerificationCode)
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Wrong verification code" });
        }

        _store.TwoFactorSessions.TryRemove(request.SessionId, out _);
        var user = _store.Users.GetValueOrDefault(session.UserId);
        if (user == null || !user.IsActive)
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "User not found or inactive" });
        }
        var organizationId = request.OrganizationId != "" ? request.OrganizationId : session.OrganizationId;
        return Task.FromResult(IssueTokens(user.Id, user.Username, session.ServiceId, organizationId, isService: false));
    }

    /// <summary>
    /// Swaps a known, unrevoked, unexpired refresh token for a new pair with the same identity;
    /// the old pair is revoked. Serves user and service tokens alike.
    /// </summary>
    public override Task<AuthResponse> RefreshToken(RefreshTokenRequest request, ServerCallContext context)
    {
        var record = _store.Tokens.Values.FirstOrDefault(t => t.RefreshToken == request.RefreshToken);
        if (record == null || record.IsRevoked || record.RefreshExpiresAt <= Store.Now())
        {
            return Task.FromResult(new AuthResponse { Success = false, Message = "Invalid or expired refresh token" });
        }

        record.IsRevoked = true;
        var subjectId = record.IsServiceToken ? record.ServiceId : record.UserId;
        return Task.FromResult(IssueTokens(subjectId, record.Username, record.ServiceId, record.OrganizationId, record.IsServiceToken));
    }

    public override Task<LogoutResponse> Logout(LogoutRequest request, ServerCallContext context)
    {
        var record = _store.Tokens.Values.FirstOrDefault(t => t.AccessToken == request.AccessToken);
        if (record == null)
        {
            return Task.FromResult(new LogoutResponse { Success = false, Message = "Unknown token" });
        }

        record.IsRevoked = true;
        return Task.FromResult(new LogoutResponse { Success = true, Message = "Logged out" });
    }

    public override Task<ChangePasswordResponse> ChangePassword(ChangePasswordRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId)
            || _store.Passwords.GetValueOrDefault(request.UserId) != request.CurrentPassword)
        {
            return Task.FromResult(new ChangePasswordResponse { Success = false, Message = "Unknown user or wrong current password" });
        }

        _store.Passwords[request.UserId] = request.NewPassword;
        return Task.FromResult(new ChangePasswordResponse { Success = true, Message = "Password changed" });
    }
}
