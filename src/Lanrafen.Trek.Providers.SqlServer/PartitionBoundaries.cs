namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Controls whether a table can participate as the driving table when
/// deriving additional partition boundaries.
/// </summary>
public enum PartitionBoundaries
{
	/// <summary>The table's own boundary is derived from the partition function and added to the master set.</summary>
	Include,

	/// <summary>The table is excluded from boundary collection but its data is still filtered to the resulting range.</summary>
	Ignore,
}
