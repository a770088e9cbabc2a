/*
 * Whether multitenancy is on, without fixing where the value comes from.
 */
namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}
