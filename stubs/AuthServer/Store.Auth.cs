// Stand-in for the authorization server: the state that only sign-in, profiles, Telegram users and
// registration requests read: two-factor sessions, linked Telegram accounts, registration requests
// and e-mail verification tokens.
using System.Collections.Concurrent;
using AuthServer.Contracts;

namespace AuthServer;

/// <summary>
/// An open two-factor sign-in: whose it is, where it signs in, and the code the server "sent".
/// </summary>
public record TwoFactorSession(string UserId, string ServiceId, string OrganizationId, string Code);

/// <summary>
/// A Telegram account linked to a user. It is both a profile's Telegram account and a
/// TelegramService user.
/// </summary>
public class TelegramAccountRecord
{
    public string Id { get; init; } = "";
    public string UserId { get; init; } = "";
    public long TelegramId { get; init; }
    public string Username { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string LanguageCode { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public bool IsPremium { get; set; }
    public bool IsMain { get; set; }
    public bool IsActive { get; set; } = true;
    public long CreateDate { get; init; }
    public long LastLoginDate { get; set; }

    /// <summary>The account as a profile lists it; status 1 active, 2 blocked.</summary>
    public TelegramAccountDto ToAccountDto() => new()
    {
        Id = Id,
        TelegramUserId = TelegramId,
        Username = Username,
        FirstName = FirstName,
        LastName = LastName,
        LanguageCode = LanguageCode,
        PhoneNumber = PhoneNumber,
        IsMain = IsMain,
        Status = IsActive ? 1 : 2,
        CreateDate = CreateDate
    };

    /// <summary>The account as TelegramService returns it.</summary>
    public TelegramUserDto ToTelegramUserDto() => new()
    {
        UserId = UserId,
        TelegramId = TelegramId,
        Username = Username,
        FirstName = FirstName,
        LastName = LastName,
        LanguageCode = LanguageCode,
        PhoneNumber = PhoneNumber,
        IsPremium = IsPremium,
        IsActive = IsActive,
        CreateDate = CreateDate,
        LastLoginDate = LastLoginDate
    };
}

/// <summary>
/// A registration request with what the applicant sent that the request DTO does not show.
/// </summary>
public class RegistrationRecord
{
    public RegistrationRequestDto Request { get; init; } = new();
    public string Email { get; init; } = "";
    public string Password { get; init; } = "";
    public string LanguageCode { get; init; } = "";
    public bool IsPremium { get; init; }

    /// <summary>Order of submission (create dates are whole seconds).</summary>
    public long Sequence { get; init; }
}

public partial class Store
{
    private long _registrationSequence;

    /// <summary>Open two-factor sessions by session id.</summary>
    public ConcurrentDictionary<string, TwoFactorSession> TwoFactorSessions { get; } = new();

    /// <summary>Linked Telegram accounts by account id.</summary>
    public ConcurrentDictionary<string, TelegramAccountRecord> TelegramAccounts { get; } = new();

    /// <summary>Registration requests by id.</summary>
    public ConcurrentDictionary<string, RegistrationRecord> Registrations { get; } = new();

    /// <summary>The e-mail verification token last "sent" to each address.</summary>
    public ConcurrentDictionary<string, string> EmailVerificationTokens { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Verified e-mail addresses.</summary>
    public ConcurrentDictionary<string, bool> VerifiedEmails { get; } = new(StringComparer.OrdinalIgnoreCase);

    public long NextRegistrationSequence() => Interlocked.Increment(ref _registrationSequence);

    public TelegramAccountRecord? FindTelegramAccount(long telegramId) =>
        TelegramAccounts.Values.FirstOrDefault(a => a.TelegramId == telegramId);
}
