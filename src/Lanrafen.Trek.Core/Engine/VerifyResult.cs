namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// The outcome of a verify: the current <see cref="StatusReport"/>, the recorded
/// schema fingerprint, the live one, and the problems found.
/// </summary>
public sealed record VerifyResult(
    StatusReport Status,
    string? RecordedFingerprint,
    string? LiveFingerprint,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// True when both fingerprints are present and they differ.
    /// </summary>
    public bool Drifted =>
        RecordedFingerprint is not null && LiveFingerprint is not null
        && !string.Equals(RecordedFingerprint, LiveFingerprint, StringComparison.Ordinal);

    /// <summary>No problems were recorded.</summary>
    public bool Ok => Problems.Count == 0;
}
