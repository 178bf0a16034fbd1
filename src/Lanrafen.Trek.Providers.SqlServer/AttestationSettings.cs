namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// How the driver attests SQL Server's secure enclave when enclave computations are used.
/// </summary>
public sealed class AttestationSettings
{
    /// <summary>The attestation service URL.</summary>
    public string? Url { get; set; }

    /// <summary>The protocol the URL speaks; defaults to <c>AAS</c> (Microsoft Azure Attestation).</summary>
    public string Protocol { get; set; } = "AAS";
}
