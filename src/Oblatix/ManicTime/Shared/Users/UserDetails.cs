/*
 * Carries an optional name and email of a user; either may be null.
 */
namespace Oblatix.ManicTime.Shared.Users;

public record UserDetails(string? Name, string? Email);
