using System.Runtime.InteropServices;
using Agent.Crypto;
using ControlPlane.Core.Security;
using ControlPlane.Core.Contracts;

namespace Agent;

/// <summary>
/// Foto del host para el reporte de enrolamiento (D-02 ampliado / D-08, ADR-012):
/// qué sistema y arquitectura tiene el agente y qué tan resistente es su protección
/// de secretos en disco. Queda disponible para la UI de gestión y para los gates del
/// push de perfil ("aceptar segunda protección en riesgo", ADR-012 Decisión 5).
/// </summary>
public static class AgentHostProfile
{
    private const string OsReleasePath = "/etc/os-release";

    /// <summary>
    /// Perfil del host ACTUAL, sondeado SOLO. Lo único que viaja hacia la decisión del
    /// control plane son los booleanos de <see cref="AgentProfileRequirements"/> (ADR-024).
    /// </summary>
    public static AgentHostProfileDescriptor Describe()
        => Describe(vault: null);

    /// <summary>
    /// Perfil del host con la protección del vault cableada. Desde el WP8
    /// (ADR-024) también viaja el ANCLAJE público de la llave de credenciales
    /// (<see cref="AgentVaultAnchorDescriptor"/>): lo que el control plane necesita
    /// para cifrarle una remesa al agente, y lo que el agente reconcilia contra su
    /// propio vault en cada inscripción. Si hay un transporte a prueba, también
    /// viaja si sigue pendiente.
    /// </summary>
    public static AgentHostProfileDescriptor Describe(ISecretStore? vault, bool? transportTrialPending = null)
    {
        // The protection level is computed once and reused for both the descriptor field and the
        // capability probe, so the two cannot disagree.
        var vaultProtection = DescribeVaultProtection(vault);
        return AgentHostProfilePolicy.Normalise(new AgentHostProfileDescriptor(
            OperatingSystem: DescribeOperatingSystem(ReadOsRelease(), RuntimeInformation.OSDescription),
            VaultProtectionLevel: vaultProtection,
            VaultAnchor: ReadAnchor(vault),
            VaultProtectionCapable: VaultProtectionCapabilityProbe.Probe(vaultProtection),
            transportTrialPending));
    }

    private static string DescribeVaultProtection(ISecretStore? vault)
    {
        try
        {
            // Reading ProtectionLevel can throw for an unreadable vault, which is why the lookup
            // sits inside the try.
            return vault switch
            {
                OrbitVault orbit => orbit.ProtectionLevel,
                AesGcmFileSecretStore => "File",
                DpapiSecretStore => "Os",
                _ => "Unknown",
            };
        }
        // Informe de diagnóstico, no acción de seguridad: un vault ilegible no debe
        // bloquear el reporte de enrolamiento.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            || ex is System.Security.Cryptography.CryptographicException)
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// Anclaje del vault vía el puerto de privilegios <see cref="OrbitVault.ReadAnchor"/>
    /// (ADR-024): el perfil NO abre el vault ni sostiene el nivel de privilegio; pide el
    /// ancla al dueño del vault. Cualquier fallo de lectura devuelve <c>null</c> (sin
    /// anclaje: el control plane cae al vault único configurado). Los vaults que no encarnan
    /// el puerto (compatibilidad <see cref="AesGcmFileSecretStore"/>, desconocido) no tienen
    /// anclaje que exponer.
    /// </summary>
    private static AgentVaultAnchorDescriptor? ReadAnchor(ISecretStore? vault)
    {
        // Only OrbitVault exposes an anchor; any other store, or null, reports none.
        if (vault is not OrbitVault orbit) return null;
        try
        {
            return orbit.ReadAnchor();
        }
        // El anclaje es un diagnóstico del host, no un secreto operativo: un vault
        // ilegible no debe bloquear el reporte de enrolamiento (sin anclaje → el control
        // plane cae al vault único configurado), pero no se tragan TODAS las excepciones.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            || ex is System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public static string DescribeOperatingSystem(string? osReleaseContent, string fallback)
    {
        // Null or empty content, as on Windows or with a missing file, returns the runtime
        // description unchanged.
        if (string.IsNullOrEmpty(osReleaseContent)) return fallback;
        foreach (var rawLine in osReleaseContent.Split('\n'))
        {
            // Trim also strips the '\r' left by CRLF files after splitting on '\n'.
            var line = rawLine.Trim();
            if (!line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) continue;
            // All surrounding double quotes are removed: PRETTY_NAME="Example Linux 1.0" yields
            // Example Linux 1.0. Single quotes are kept.
            var value = line["PRETTY_NAME=".Length..].Trim().Trim('"');
            // An empty value does not end the search; the first non-empty PRETTY_NAME wins.
            if (value.Length > 0) return value;
        }
        return fallback;
    }

    // Sin /etc/os-release se degrada a la descripción genérica del runtime.
    private static string? ReadOsRelease()
    {
        // En Windows no existe ese path POSIX: evitar el File.Exists inútil.
        if (OperatingSystem.IsWindows()) return null;
        try
        {
            // If the file disappears between the existence check and the read, the resulting
            // FileNotFoundException is an IOException and is caught below.
            return File.Exists(OsReleasePath) ? File.ReadAllText(OsReleasePath) : null;
        }
        // Diagnóstico del host, no decisión de seguridad (mismo patrón que
        // DescribeVaultProtection): un os-release ilegible degrada a null y el perfil
        // cae a la descripción genérica del runtime.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
