using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

/// <summary>
/// Crea el vault cifrado del agente, eligiendo un protector de KEK acorde al SO
/// y al nivel que declare el vault (véase <see cref="ProtectorFor"/>).
/// </summary>
public static class AgentSecretStoreFactory
{
    /// <summary>
    /// Crea el vault en la ruta absoluta de <paramref name="vaultDirectory"/> con el
    /// protector que da <see cref="ProtectorFor"/>.
    /// </summary>
    /// <param name="vaultDirectory">
    /// Ruta que pidió el caller (puede ser relativa) — por eso se resuelve a ruta
    /// absoluta y se pasa explícita al store y a
    /// <see cref="IMasterKeyProtector"/>, sin depender del directorio de trabajo
    /// del proceso.
    /// </param>
    public static ISecretStore Create(string vaultDirectory)
    {
        var fullVaultDirectory = ResolveVaultDirectory(vaultDirectory);
        // The protector is chosen from the same absolute path the vault will use, so a declared
        // level is read from the right directory.
        var protector = ProtectorFor(fullVaultDirectory);
        return new OrbitVault(fullVaultDirectory, protector);
    }

    /// <summary>
    /// El protector que toca para <paramref name="vaultDirectory"/>. Si el vault
    /// declara un nivel de protección (el destino de un resellado pendiente, o si
    /// no el de su cabecera), se usa ese exactamente, sin sustituirlo por el
    /// «mejor disponible». Solo un vault sin nivel declarado usa
    /// <see cref="BestAvailableProtector"/>.
    /// </summary>
    public static IMasterKeyProtector ProtectorFor(string vaultDirectory)
    {
        var fullVaultDirectory = ResolveVaultDirectory(vaultDirectory);
        // A pending reseal target takes precedence over the header level, so an interrupted reseal
        // reopens with the protector it was moving to.
        var declared = OrbitVault.ReadResealTarget(fullVaultDirectory)
                       ?? OrbitVault.ReadSealedProtectionLevel(fullVaultDirectory);
        return declared is not null
            ? ProtectorForLevel(declared)
            : BestAvailableProtector();
    }

    /// <summary>
    /// El protector de <paramref name="level"/>. Falla cerrado con un nivel
    /// desconocido: otro protector no abriría la clave maestra y dejaría las
    /// entradas del vault inaccesibles.
    /// </summary>
    public static IMasterKeyProtector ProtectorForLevel(string level) => level switch
    {
        "Tpm" => OperatingSystem.IsWindows()
            ? new WindowsCngTpmProtector(serverFirmwareOnly: true)
            : new Tpm2SystemdCredsProtector(),
        "Os" => new DpapiMasterKeyProtector(),
        "File" => new FileMasterKeyProtector(),
        _ => throw new System.Security.Cryptography.CryptographicException(
            $"El vault dice estar sellado con '{level}', que no es un protector conocido. " +
            "No se abre con otro: eso dejaría sus entradas inaccesibles sin decirlo.")
    };

    /// <summary>
    /// El mejor disponible aquí: TPM vía systemd fuera de Windows; TPM (solo
    /// firmware server) en Windows; si no hay TPM, DPAPI en Windows o archivo
    /// en otros SO.
    /// </summary>
    public static IMasterKeyProtector BestAvailableProtector()
    {
        // When no TPM is found this falls back silently; the chosen level is then what the vault
        // records.
        if (!OperatingSystem.IsWindows())
        {
            var systemdTpm = Tpm2SystemdCredsProtector.TryCreate();
            if (systemdTpm is not null)
                return systemdTpm;
        }
        else
        {
            var tpm = WindowsCngTpmProtector.TryCreate(serverFirmwareOnly: true);
            if (tpm is not null)
                return tpm;
        }
        return CreateProtector(OperatingSystem.IsWindows());
    }

    public static IMasterKeyProtector CreateProtector(bool isWindows) =>
        isWindows
            ? new DpapiMasterKeyProtector()
            : new FileMasterKeyProtector();

    /// <summary>
    /// Resuelve la ruta a absoluta contra el directorio del ejecutable del agente
    /// (siempre conocido en runtime, a diferencia del cwd), salvo que ya esté
    /// completa.
    /// </summary>
    public static string ResolveVaultDirectory(string vaultDirectory) =>
        Path.GetFullPath(Path.IsPathFullyQualified(vaultDirectory)
            ? vaultDirectory
            : Path.Combine(AppContext.BaseDirectory, vaultDirectory));
}
