namespace Agent.Crypto;

/// <summary>
/// Custodio de la llave maestra del vault: la sella para guardarla junto al vault y la abre al
/// usarla. <see cref="ProtectionLevel"/> es el nombre que el vault registra (<c>File</c>,
/// <c>Os</c> o <c>Tpm</c>), con el que <see cref="AgentSecretStoreFactory.ProtectorForLevel"/>
/// vuelve a elegir este mismo custodio.
/// </summary>
public interface IMasterKeyProtector
{
    string ProtectionLevel { get; }

    byte[] Protect(ReadOnlySpan<byte> masterKey);

    byte[] Unprotect(ReadOnlySpan<byte> blob);
}
