/*
 * Authenticates requests from an HTTP Basic Authorization header. It decodes the base64
 * "user:password" pair, looks up a ManicTime-type user by lower-cased username and checks the
 * password hash. A missing header, another scheme or a header with no parameter gives no result,
 * so other schemes can still handle the request. Malformed or wrong credentials fail. On success
 * the ticket's identity carries the user id and username claims; UserContextMiddleware later
 * parses that id. A challenge adds a WWW-Authenticate header asking for Basic credentials in
 * UTF-8.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Signs in the server's own user accounts with HTTP Basic credentials. Locked, archived and
/// deleted users are refused.
/// </summary>
public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        string credentials;
        try
        {
            // Invalid base64 throws FormatException, which is answered as a failed sign-in rather
            // than an error; for example, "YTpi" decodes to "a:b".
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Invalid credentials.");
        }

        // The split is at the first colon, so a password may itself contain colons: "a:b:c" gives
        // user "a" and password "b:c".
        var separator = credentials.IndexOf(':');
        if (separator < 0)
        {
            return AuthenticateResult.Fail("Invalid credentials.");
        }

        var username = credentials[..separator];
        // The key is the lower-cased username, so "Ann" and "ann" look up the same user.
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserType.ManicTime, username.ToLowerInvariant()), Context.RequestAborted).ConfigureAwait(false);
        // SingleOrDefault throws if the query returns more than one user.
        var user = users.SingleOrDefault();
        // Every refusal gives the same message, so the response does not tell an unknown user from
        // a wrong password; a non-null lock secret means the account is locked.
        if (user == null || user.Archived || user.Deleted || user.LockSecret != null || user.Password == null
            || !passwordHasher.VerifyPassword(user.Password, credentials[(separator + 1)..]))
        {
            return AuthenticateResult.Fail("Invalid username or password.");
        }

        // NameIdentifier holds the numeric user id that UserContextMiddleware parses.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"Server\", charset=\"UTF-8\"";
        return base.HandleChallengeAsync(properties);
    }
}
