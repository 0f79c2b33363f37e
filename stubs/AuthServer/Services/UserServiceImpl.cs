// Stand-in for the authorization server: UserService, in memory. Other areas add their RPCs in
// UserServiceImpl.<Area>.cs parts of this class.
using AuthServer.Contracts;
using Grpc.Core;

namespace AuthServer.Services;

public partial class UserServiceImpl : UserService.UserServiceBase
{
    private readonly Store _store;

    public UserServiceImpl(Store store)
    {
        _store = store;
    }

    public override Task<CreateUserResponse> CreateUser(CreateUserRequest request, ServerCallContext context)
    {
        if (string.IsNullOrWhiteSpace(request.Username) || _store.FindUserByName(request.Username) != null)
        {
            return Task.FromResult(new CreateUserResponse { Success = false, Message = $"Username '{request.Username}' is empty or taken" });
        }

        var user = new UserDto { Id = Store.NewId(), Username = request.Username, Email = request.Email, IsActive = true };
        _store.Users[user.Id] = user;
        _store.Passwords[user.Id] = request.Password;
        return Task.FromResult(new CreateUserResponse { Success = true, Message = "User created", User = user });
    }

    public override Task<GetUserResponse> GetUser(GetUserRequest request, ServerCallContext context)
    {
        var user = !string.IsNullOrEmpty(request.UserId)
            ? _store.Users.GetValueOrDefault(request.UserId)
            : _store.FindUserByName(request.Username);
        return Task.FromResult(user == null
            ? new GetUserResponse { Success = false, Message = "User not found" }
            : new GetUserResponse { Success = true, Message = "User found", User = user });
    }

    /// <summary>
    /// Applies the non-empty username and email; a username another user holds is refused.
    /// </summary>
    public override Task<UpdateUserResponse> UpdateUser(UpdateUserRequest request, ServerCallContext context)
    {
        if (!_store.Users.TryGetValue(request.UserId, out var user))
        {
            return Task.FromResult(new UpdateUserResponse { Success = false, Message = "User not found" });
        }
        if (request.Username != "" && _store.FindUserByName(request.Username) is { } holder && holder.Id != user.Id)
        {
            return Task.FromResult(new UpdateUserResponse { Success = false, Message = $"Username '{request.Username}' is taken" });
        }

        if (request.Username != "") user.Username = request.Username;
        if (request.Email != "") user.Email = request.Email;
        return Task.FromResult(new UpdateUserResponse { Success = true, Message = "User updated", User = user });
    }

    public override Task<ActivateUserResponse> ActivateUser(ActivateUserRequest request, ServerCallContext context)
    {
        var found = _store.Users.TryGetValue(request.UserId, out var user);
        if (found) user!.IsActive = true;
        return Task.FromResult(new ActivateUserResponse { Success = found, Message = found ? "User activated" : "User not found" });
    }

    public override Task<DeactivateUserResponse> DeactivateUser(DeactivateUserRequest request, ServerCallContext context)
    {
        var found = _store.Users.TryGetValue(request.UserId, out var user);
        if (found) user!.IsActive = false;
        return Task.FromResult(new DeactivateUserResponse { Success = found, Message = found ? "User deactivated" : "User not found" });
    }

    /// <summary>
    /// Users whose username or email contains search (any case), by username; one 1-based page of
    /// page_size (all when page_size is 0); total_count counts every match.
    /// </summary>
    public override Task<ListUsersResponse> ListUsers(ListUsersRequest request, ServerCallContext context)
    {
        var matches = _store.Users.Values
            .Where(u => request.Search == ""
                || u.Username.Contains(request.Search, StringComparison.OrdinalIgnoreCase)
                || u.Email.Contains(request.Search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var response = new ListUsersResponse { TotalCount = matches.Count };
        response.Users.AddRange(Store.Page(matches, request.Page, request.PageSize));
        return Task.FromResult(response);
    }
}
