// Stand-in for the authorization server: UserService profiles and linked Telegram accounts. A
// profile's person data is the user's person in the shared store (PersonDto.user_id).
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class UserServiceImpl
{
    /// <summary>
    /// An unknown user answers NotFound, which the client turns into a "profile not found" result.
    /// </summary>
    public override Task<GetUserProfileResponse> GetUserProfile(GetUserProfileRequest request, ServerCallContext context)
    {
        if (!_store.Users.TryGetValue(request.UserId, out var user))
        {
            throw new RpcException(new Status(StatusCode.NotFound, $"User {request.UserId} not found"));
        }
        return Task.FromResult(new GetUserProfileResponse { Success = true, Message = "Profile found", Profile = ProfileOf(user) });
    }

    /// <summary>
    /// Replaces the user's person data with the given profile, creating the person if there is none.
    /// </summary>
    public override Task<UpdateUserProfileResponse> UpdateUserProfile(UpdateUserProfileRequest request, ServerCallContext context)
    {
        if (!_store.Users.TryGetValue(request.UserId, out var user))
        {
            return Task.FromResult(new UpdateUserProfileResponse { Success = false, Message = "User not found" });
        }

        var profile = request.Profile ?? new PersonProfileDto();
        var person = PersonOf(user.Id);
        if (person == null)
        {
            person = new PersonDto { Id = Store.NewId(), UserId = user.Id, IsActive = true, CreateDate = Store.Now() };
            _store.Persons[person.Id] = person;
        }
        person.FirstName = profile.FirstName;
        person.LastName = profile.LastName;
        person.MiddleName = profile.MiddleName;
        person.BirthDate = profile.BirthDate;
        person.Gender = profile.Gender;
        person.Phone = profile.PhoneNumber;
        person.Email = profile.Email;
        person.ModifyDate = Store.Now();
        return Task.FromResult(new UpdateUserProfileResponse { Success = true, Message = "Profile updated", Profile = ProfileOf(user) });
    }

    /// <summary>
    /// Links a new Telegram account; the user's first account becomes the main one.
    /// </summary>
    public override Task<AddTelegramAccountResponse> AddTelegramAccount(AddTelegramAccountRequest request, ServerCallContext context)
    {
        if (!_store.Users.ContainsKey(request.UserId))
        {
            return Task.FromResult(new AddTelegramAccountResponse { Success = false, Message = "User not found" });
        }
        if (_store.FindTelegramAccount(request.TelegramUserId) != null)
        {
            return Task.FromResult(new AddTelegramAccountResponse { Success = false, Message = $"Telegram account {request.TelegramUserId} is already linked" });
        }

        var account = new TelegramAccountRecord
        {
            Id = Store.NewId(),
            UserId = request.UserId,
            TelegramId = request.TelegramUserId,
            Username = request.Username,
            FirstName = request.FirstName,
            LastName = request.LastName,
            LanguageCode = request.LanguageCode,
            PhoneNumber = request.PhoneNumber,
            IsMain = !_store.TelegramAccounts.Values.Any(a => a.UserId == request.UserId),
            CreateDate = Store.Now()
        };
        _store.TelegramAccounts[account.Id] = account;
        return Task.FromResult(new AddTelegramAccountResponse { Success = true, Message = "Telegram account linked" });
    }

    public override Task<SetMainTelegramAccountResponse> SetMainTelegramAccount(SetMainTelegramAccountRequest request, ServerCallContext context)
    {
        if (!_store.TelegramAccounts.TryGetValue(request.TelegramAccountId, out var main) || main.UserId != request.UserId)
        {
            return Task.FromResult(new SetMainTelegramAccountResponse { Success = false, Message = "Telegram account not found for this user" });
        }

        foreach (var account in _store.TelegramAccounts.Values.Where(a => a.UserId == request.UserId))
        {
            account.IsMain = account.Id == main.Id;
        }
        return Task.FromResult(new SetMainTelegramAccountResponse { Success = true, Message = "Main Telegram account set" });
    }

    private PersonDto? PersonOf(string userId) => _store.Persons.Values.FirstOrDefault(p => p.UserId == userId);

    private UserProfileDto ProfileOf(UserDto user)
    {
        var profile = new UserProfileDto { UserId = user.Id, Username = user.Username, Email = user.Email };
        if (PersonOf(user.Id) is { } person)
        {
            profile.Person = new PersonProfileDto
            {
                FirstName = person.FirstName,
                LastName = person.LastName,
                MiddleName = person.MiddleName,
                BirthDate = person.BirthDate,
                Gender = person.Gender,
                PhoneNumber = person.Phone,
                Email = person.Email
            };
        }
        profile.TelegramAccounts.AddRange(_store.TelegramAccounts.Values
            .Where(a => a.UserId == user.Id)
            .OrderBy(a => a.CreateDate).ThenBy(a => a.Id)
            .Select(a => a.ToAccountDto()));
        return profile;
    }
}
