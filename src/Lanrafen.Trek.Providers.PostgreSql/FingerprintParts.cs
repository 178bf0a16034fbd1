/*
 * Two Include-or-Ignore switches, one for fingerprint parts and one for partition boundaries.
 */
namespace Lanrafen.Trek.Providers.PostgreSql;

public enum FingerprintPart
{
    Include,
    Ignore
}

public enum PartitionBoundaries
{
    Include,
    Ignore
}
