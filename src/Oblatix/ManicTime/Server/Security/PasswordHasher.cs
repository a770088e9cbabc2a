using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes and checks passwords through ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<ServerUser> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null!, password);

    public bool VerifyPassword(string hashedPassword, string password) =>
        _hasher.VerifyHashedPassword(null!, hashedPassword, password) != PasswordVerificationResult.Failed;
}
