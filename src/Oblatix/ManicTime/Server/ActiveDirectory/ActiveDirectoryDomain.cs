/*
 * A record that carries a domain name and is compared by value.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(string Name);
