using Microsoft.Extensions.Logging;

namespace Agent.Crypto;

/// <summary>
/// Closes the vault's file permissions on this host and reports every path it could not close,
/// together with the command that closes it from an elevated console.
/// </summary>
public static class VaultFileGuard
{
    /// <summary>The remedy an operator runs from an elevated console: SYSTEM and Administrators full control, LOCAL SERVICE modify, inheritance reset beneath.</summary>
    private static string ClosingCommandFor(string vault) =>
        $"icacls \"{vault}\" /inheritance:r /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\" " +
        $"\"*S-1-5-19:(OI)(CI)M\"   y despues   icacls \"{vault}\\*\" /reset /T";

    /// <param name="vaultDirectory">The configured vault directory.</param>
    /// <param name="logger">Receives every path the sweep could not close.</param>
    /// <param name="clock">Timestamps the audit record of a failed sweep.</param>
    public static void CloseAndReport(string vaultDirectory, ILogger logger, Func<DateTimeOffset> clock)
        => CloseAndReport(vaultDirectory, logger, clock, CloseWhatItCan);

    /// <summary>
    /// Runs the sweep and logs what it left open. A diagnostic of the host, never a precondition:
    /// every failure is logged and the caller continues.
    /// </summary>
    /// <param name="vaultDirectory">The configured vault directory.</param>
    /// <param name="logger">Receives every path the sweep could not close.</param>
    /// <param name="clock">Timestamps the audit record of a failed sweep.</param>
    /// <param name="sweep">Closes what it can under the resolved directory and returns the paths it could not.</param>
    public static void CloseAndReport(
        string vaultDirectory,
        ILogger logger,
        Func<DateTimeOffset> clock,
        Func<string, IReadOnlyList<string>> sweep)
    {
        try
        {
            // Resolving the directory inside the outer try means a bad configured path is logged,
            // not thrown.
            var vault = AgentSecretStoreFactory.ResolveVaultDirectory(vaultDirectory);

            IReadOnlyList<string> open;
            try
            {
                // This inner try exists so a failed sweep can still print the remedy for the
                // resolved path. A failed sweep writes no audit record.
                open = sweep(vault);
            }
            catch (Exception exception)
            {
                logger.LogError(
                    exception,
                    "El barrido de permisos del vault de este host no se pudo completar, asi que sus permisos no se pudieron establecer: de esas rutas no se sabe ni si estan cerradas. La causa tipica es que esta cuenta no puede listar el directorio donde vive la llave maestra, y entonces se cierra desde una consola elevada con: {Remedy}",
                    ClosingCommandFor(vault));
                return;
            }

            // Nothing left open means no log entry and no audit record.
            if (open.Count == 0) return;

            logger.LogError(
                "El vault de este host tiene {Count} ruta(s) que este proceso NO pudo dejar cerradas: {Paths}. No tiene derechos sobre el DACL de esas rutas —WRITE_DAC para reescribirlo, o READ_CONTROL para siquiera leerlo—; sobre un vault sellado por el SO, una ruta que quede legible basta para que cualquier cuenta local desenvuelva la llave maestra. Se cierra desde una consola elevada con: {Remedy}",
                open.Count,
                string.Join(", ", open),
                ClosingCommandFor(vault));

            try
            {
                // The audit entry is written after the error log, so the permission report is
                // already out even if appending fails.
                new VaultAuditLog(vault, clock).Append("harden", string.Empty, "error");
            }
            catch (Exception exception)
            {
                logger.LogError(
                    exception,
                    "El vault de este host quedo delatado pero su auditoria no pudo anotarlo: {Vault}. El hallazgo vive solo en este archivo de log, que se rota, y no llega al ancla del control plane.",
                    vault);
            }
        }
        catch (Exception exception)
        {
            // Every failure ends here, logged. The method never throws to its caller.
            logger.LogError(
                exception,
                "El barrido de permisos del vault configurado como {VaultDirectory} no se pudo completar. El servicio arranca igual: esto es un diagnostico del host, no una precondicion del canal.",
                vaultDirectory);
        }
    }

    /// <summary>
    /// Restricts the vault directory and each file directly in it. Windows only; elsewhere, and
    /// for a vault that does not exist yet, nothing is left open.
    /// </summary>
    /// <param name="vaultDirectory">The configured vault directory.</param>
    /// <returns>The full paths that could not be restricted.</returns>
    public static IReadOnlyList<string> CloseWhatItCan(string vaultDirectory)
    {
        // Elsewhere the vault relies on the owner-only creation modes set by VaultAuditLog.
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();

        var directory = new DirectoryInfo(AgentSecretStoreFactory.ResolveVaultDirectory(vaultDirectory));
        // A missing vault is not created here, so nothing is reported open.
        if (!directory.Exists) return Array.Empty<string>();

        var open = new List<string>();
        if (VaultFileSecurity.Restrict(directory) == VaultRestriction.CouldNotRestrict)
        {
            open.Add(directory.FullName);
        }

        // GetFiles without options lists only files directly in the directory. Subdirectories and
        // their contents are not swept.
        foreach (var file in directory.GetFiles())
        {
            if (VaultFileSecurity.Restrict(file) == VaultRestriction.CouldNotRestrict)
            {
                open.Add(file.FullName);
            }
        }

        return open;
    }
}
