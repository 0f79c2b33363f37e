// Stand-in for the authorization server: TelegramService, in memory. Its users are the Telegram
// accounts linked to users (Store.TelegramAccounts).
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public class TelegramServiceImpl : TelegramService.TelegramServiceBase
{
    private readonly Store _store;

    public TelegramServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<GetTelegramUserResponse> GetTelegramUser(GetTelegramUserRequest request, ServerCallContext context)
    {
        var account = _store.FindTelegramAccount(request.TelegramId);
        return Task.FromResult(account == null
            ? new GetTelegramUserResponse { Success = false, Message = $"Telegram user {request.TelegramId} not found" }
            : new GetTelegramUserResponse { Success = true, Message = "Telegram user found", User = account.ToTelegramUserDto() });
    }

    /// <summary>
    /// Applies the non-empty strings and is_premium.
    /// </summary>
    public override Task<UpdateTelegramUserResponse> UpdateTelegramUser(UpdateTelegramUserRequest request, ServerCallContext context)
    {
        var account = _store.FindTelegramAccount(request.TelegramId);
        if (account == null)
        {
            return Task.FromResult(new UpdateTelegramUserResponse { Success = false, Message = $"Telegram user {request.TelegramId} not found" });
        }

        if (request.Username != "") account.Username = request.Username;
        if (request.FirstName != "") account.FirstName = request.FirstName;
        if (request.LastName != "") account.LastName = request.LastName;
        if (request.LanguageCode != "") account.LanguageCode = request.LanguageCode;
        if (request.PhoneNumber != "") account.PhoneNumber = request.PhoneNumber;
        account.IsPremium = request.IsPremium;
        return Task.FromResult(new UpdateTelegramUserResponse { Success = true, Message = "Telegram user updated", User = account.ToTelegramUserDto() });
    }

    /// <summary>
    /// Deactivates every Telegram account of the user (by user id, not Telegram id).
    /// </summary>
    public override Task<DeactivateTelegramUserResponse> DeactivateTelegramUser(DeactivateTelegramUserRequest request, ServerCallContext context)
    {
        var accounts = _store.TelegramAccounts.Values.Where(a => a.UserId == request.UserId).ToList();
        foreach (var account in accounts)
        {
            account.IsActive = false;
        }
        return Task.FromResult(new DeactivateTelegramUserResponse
        {
            Success = accounts.Count > 0,
            Message = accounts.Count > 0 ? "Telegram user deactivated" : $"No Telegram user for user {request.UserId}"
        });
    }

    /// <summary>
    /// Oldest first, filtered by is_active when it is set; one 1-based page of page_size (all when
    /// page_size is 0); total_count counts every match.
    /// </summary>
    public override Task<ListTelegramUsersResponse> ListTelegramUsers(ListTelegramUsersRequest request, ServerCallContext context)
    {
        var matches = _store.TelegramAccounts.Values
            .Where(a => !request.HasIsActive || a.IsActive == request.IsActive)
            .OrderBy(a => a.CreateDate).ThenBy(a => a.TelegramId)
            .ToList();
        var response = new ListTelegramUsersResponse { Success = true, Message = "Telegram users", TotalCount = matches.Count };
        response.Users.AddRange(Store.Page(matches, request.Page, request.PageSize).Select(a => a.ToTelegramUserDto()));
        return Task.FromResult(response);
    }
}
