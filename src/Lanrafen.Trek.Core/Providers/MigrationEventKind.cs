/*
 * Nine event kinds, from deploy and revert through tag and repair.
 */
using System.Security.Cryptography;
using Lanrafen.Trek.Core.Hashing;

namespace Lanrafen.Trek.Core.Providers;

public enum MigrationEventKind
{
    Deploy, Revert, Fail, Baseline, Repeatable, Verify, Tag, Resource, Repair,
}
