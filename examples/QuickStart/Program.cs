// QuickStart: registers a user on the authorization server (by default the stand-in on
// http://127.0.0.1:5050), signs in, validates the token and prints each result.
using AuthClient.Extensions;
using AuthClient.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

// A first command-line argument, when given, replaces the default server address.
var serverUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5050";

var services = new ServiceCollection();
services.AddLogging();
services.AddAuthClient(options =>
{
    options.ServerUrl = serverUrl;
    options.ServiceId = "quickstart";
    options.TokenStorage.EncryptionKey = "quickstart-encryption-key";
});
using var provider = services.BuildServiceProvider();
// Services are resolved from a scope, so any scoped registration gets one instance that is
// disposed with the scope when the program ends.
using var scope = provider.CreateScope();

// The "N" format gives 32 hex digits, so the string is 11 + 32 = 43 characters, and [..20] keeps
// "quickstart-" plus the first 9 digits.
var username = $"quickstart-{Guid.NewGuid():N}"[..20];
var registration = await scope.ServiceProvider.GetRequiredService<IUserRegistrationService>()
    .RegisterUserAsync(username, $"{username}@example.com", "Quick#Start1");
Console.WriteLine($"Register {username}: {registration.Success} ({registration.Message}), id {registration.User?.Id}");

var login = await scope.ServiceProvider.GetRequiredService<IAuthenticationService>()
    .LoginAsync(username, "Quick#Start1", "quickstart");
Console.WriteLine($"Sign in: {login.Success} ({login.Message}), token expires {login.Tokens?.ExpiresAtDateTime:u}");

var validation = await scope.ServiceProvider.GetRequiredService<ITokenValidationService>()
    .ValidateTokenAsync(login.Tokens?.AccessToken ?? "", "quickstart");
Console.WriteLine($"Validate token: valid {validation.IsValid}, user {validation.UserId}");
