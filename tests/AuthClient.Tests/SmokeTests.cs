using AuthClient.Services.Interfaces;

namespace AuthClient.Tests;

public class SmokeTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public SmokeTests(StandInServer server) => _server = server;

    [Fact]
    public async Task Register_then_login()
    {
        using var provider = _server.CreateClient();
        var registration = StandInServer.Get<IUserRegistrationService>(provider);
        var auth = StandInServer.Get<IAuthenticationService>(provider);
        var registered = await registration.RegisterUserAsync("smoke", "s@x", "Secret#123");
        Assert.True(registered.Success, registered.Message);
        var login = await auth.LoginAsync("smoke", "Secret#123", "test-service");
        Assert.True(login.Success, login.Message);
    }
}
