// STAND-IN: this is not the Microsoft.Data.SqlClient.AlwaysEncrypted.AzureKeyVaultProvider package
// (which is not served here). Azure Key Vault is a cloud key service and is not rebuilt: the class
// keeps the package's namespace, name and the two constructors trek calls, and every key operation
// throws, saying that Key Vault cannot be reached here.
using Azure.Core;

namespace Microsoft.Data.SqlClient.AlwaysEncrypted.AzureKeyVaultProvider;

/// <summary>Stand-in for the Azure Key Vault column master key store provider.</summary>
public class SqlColumnEncryptionAzureKeyVaultProvider : SqlColumnEncryptionKeyStoreProvider
{
    private readonly TokenCredential tokenCredential;
    private readonly string[] trustedEndpoints;

    /// <summary>Creates the provider with the credential used to sign in to Key Vault.</summary>
    public SqlColumnEncryptionAzureKeyVaultProvider(TokenCredential tokenCredential)
        : this(tokenCredential, [])
    {
    }

    /// <summary>Creates the provider with the credential and the Key Vault endpoints key paths may point at.</summary>
    public SqlColumnEncryptionAzureKeyVaultProvider(TokenCredential tokenCredential, string[] trustedEndpoints)
    {
        this.tokenCredential = tokenCredential ?? throw new ArgumentNullException(nameof(tokenCredential));
        this.trustedEndpoints = trustedEndpoints ?? throw new ArgumentNullException(nameof(trustedEndpoints));
    }

    /// <inheritdoc />
    public override byte[] DecryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] encryptedColumnEncryptionKey) =>
        throw Unreachable(masterKeyPath);

    /// <inheritdoc />
    public override byte[] EncryptColumnEncryptionKey(string masterKeyPath, string encryptionAlgorithm, byte[] columnEncryptionKey) =>
        throw Unreachable(masterKeyPath);

    /// <inheritdoc />
    public override byte[] SignColumnMasterKeyMetadata(string masterKeyPath, bool allowEnclaveComputations) =>
        throw Unreachable(masterKeyPath);

    /// <inheritdoc />
    public override bool VerifyColumnMasterKeyMetadata(string masterKeyPath, bool allowEnclaveComputations, byte[] signature) =>
        throw Unreachable(masterKeyPath);

    private static InvalidOperationException Unreachable(string masterKeyPath) =>
        new($"Azure Key Vault can't be reached here: this build carries only a stand-in for the Azure Key Vault key store provider, so the column master key '{masterKeyPath}' cannot be used.");
}
