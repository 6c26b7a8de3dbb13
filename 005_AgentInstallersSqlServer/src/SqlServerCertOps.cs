/*
 * Performs the Windows operations behind binding a certificate to SQL Server. ImportPfx puts a
 * certificate and its persisted key in the local machine personal store and returns its SHA-1
 * thumbprint. The registry methods keep that thumbprint under the instance's SuperSocketNetLib
 * key, and TryGrantPrivateKeyRead uses it to find the key file. RestartServiceAsync stops and
 * starts the service by polling its status. GetServedThumbprintAsync reads the certificate back
 * over TLS as a SHA-256 hex digest, a different form from the store thumbprint.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Agent.Installers.SqlServer;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SqlServerCertOps : ISqlServerCertOps
{
    private const string SqlServerRoot = @"SOFTWARE\Microsoft\Microsoft SQL Server";
    /// <summary>
    /// Upper bound for each wait in WaitForStatusAsync, so a restart can take up to twice this:
    /// once waiting for Stopped and once for Running.
    /// </summary>
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromMinutes(2);

    public string ImportPfx(byte[] pfxBytes, string password)
    {
        // MachineKeySet with PersistKeySet stores the key in a machine key container that outlives
        // this object, so the store entry keeps a usable private key after disposal.
        using var cert = new X509Certificate2(pfxBytes, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        // Uppercase hex SHA-1 thumbprint, which the caller lowercases before writing the registry.
        return cert.Thumbprint;
    }

    public string? ReadCertificateThumbprint(string instanceRegistryKey)
    {
        EnsureWindows();
        var path = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        using var k = Registry.LocalMachine.OpenSubKey(path, writable: false);
        var v = k?.GetValue("Certificate") as string;
        // A missing key, a missing or non-string value, or a blank string all map to null, meaning
        // no certificate is configured.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    public void WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex)
    {
        EnsureWindows();
        var path = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        // Creates the key path when it does not exist yet, and throws only if neither call returns
        // a key.
        using var k = Registry.LocalMachine.OpenSubKey(path, writable: true)
                      ?? Registry.LocalMachine.CreateSubKey(path, writable: true)
                      ?? throw new InvalidOperationException("No se pudo abrir la clave de registro SQL: " + path);
        k.SetValue("Certificate", thumbprintLowerHex, RegistryValueKind.String);
    }

    // Concede lectura de la clave privada importada a la cuenta del servicio (NT Service\<ServiceName>
    // con su cuenta virtual); false si no se pudo.
    public bool TryGrantPrivateKeyRead(string storeThumbprint, string serviceName)
    {
        EnsureWindows();
        var account = ResolveServiceAccount(serviceName);
        if (string.IsNullOrWhiteSpace(account)) return false;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly false finds the certificate even when its chain does not validate on this
            // machine.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, storeThumbprint, validOnly: false);
            if (found.Count == 0) return false;
            using AsymmetricAlgorithm? key = (AsymmetricAlgorithm?)found[0].GetRSAPrivateKey() ?? found[0].GetECDsaPrivateKey();
            var crypto = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Crypto");
            // The key file location depends on the provider: CNG keys sit under Crypto\Keys by
            // unique name and CSP RSA keys under Crypto\RSA\MachineKeys. A null key (no private
            // key) or another key type reaches the discard arm, and the catch turns it into false.
            var keyFile = new FileInfo(key switch
            {
                RSACng rsa => Path.Combine(crypto, "Keys", rsa.Key.UniqueName!),
                ECDsaCng ec => Path.Combine(crypto, "Keys", ec.Key.UniqueName!),
                RSACryptoServiceProvider csp => Path.Combine(crypto, "RSA", "MachineKeys", csp.CspKeyContainerInfo.UniqueKeyContainerName),
                _ => throw new CryptographicException("Clave privada no localizable."),
            });
            var acl = keyFile.GetAccessControl();
            // Adds an allow rule for read access for the account without removing existing
            // entries.
            acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(account), FileSystemRights.Read, AccessControlType.Allow));
            keyFile.SetAccessControl(acl);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or IdentityNotMappedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the service's ObjectName value, its logon account. The result is null when the service
    /// key or the value is absent, which makes the grant return false.
    /// </summary>
    private static string? ResolveServiceAccount(string serviceName)
    {
        using var svc = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", writable: false);
        return svc?.GetValue("ObjectName") as string;
    }

    public async Task RestartServiceAsync(string serviceName, CancellationToken ct)
    {
        EnsureWindows();
        using var sc = new ServiceController(serviceName);
        // Si está corriendo, parar; en stop-pending no se pide otro stop. En ambos casos esperar
        // a Stopped antes del start.
        if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
            sc.Stop();
        await WaitForStatusAsync(sc, ServiceControllerStatus.Stopped, ct);
        // Start is issued only after Stopped has been observed; a timeout or cancellation in the
        // wait throws and skips it.
        sc.Start();
        await WaitForStatusAsync(sc, ServiceControllerStatus.Running, ct);
    }

    private static async Task WaitForStatusAsync(ServiceController sc, ServiceControllerStatus target, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + StatusTimeout;
        while (true)
        {
            // Refresh is needed because ServiceController caches Status; without it the loop would
            // keep seeing the first value.
            sc.Refresh();
            if (sc.Status == target) return;
            if (DateTime.UtcNow >= deadline)
                throw new System.TimeoutException($"El servicio {sc.ServiceName} no llegó a {target} en {StatusTimeout.TotalMinutes} min.");
            // Polls every 500 ms; cancellation throws from the delay instead of returning.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // The validation callback accepts any certificate so the handshake completes and the
        // presented certificate can be read whatever its chain or name.
        await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        // Hashes the DER bytes with SHA-256 and returns 64 uppercase hex characters, or null if
        // the server presented no certificate.
        return ssl.RemoteCertificate is { } cert ? Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())) : null;
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La gestión de certificados de SQL Server requiere un agente Windows.");
    }
}
