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
}
