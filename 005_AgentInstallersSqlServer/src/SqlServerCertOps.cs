using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Agent.Installers.SqlServer;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SqlServerCertOps : ISqlServerCertOps
{
    /// <summary>
    /// Instance keys go under this root, and the full path ends in MSSQLServer\SuperSocketNetLib.
    /// </summary>
    private const string SqlServerRoot = @"SOFTWARE\Microsoft\Microsoft SQL Server";

    public string ImportPfx(byte[] pfxBytes, string password)
    {
        // MachineKeySet with PersistKeySet keeps the private key in the machine key store after
        // this object is disposed.
        using var cert = new X509Certificate2(pfxBytes, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        // The caller lower-cases this thumbprint before writing it to the registry.
        return cert.Thumbprint;
    }

    public string? ReadCertificateThumbprint(string instanceRegistryKey)
    {
        EnsureWindows();
        var path = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        using var k = Registry.LocalMachine.OpenSubKey(path, writable: false);
        var v = k?.GetValue("Certificate") as string;
        // A missing key, a missing value and a blank value all read as no certificate configured.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    public void WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex)
    {
        EnsureWindows();
        var path = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        // Creates the key when it is absent, and throws only if neither open nor create returns a
        // key.
        using var k = Registry.LocalMachine.OpenSubKey(path, writable: true)
                      ?? Registry.LocalMachine.CreateSubKey(path, writable: true)
                      ?? throw new InvalidOperationException("No se pudo abrir la clave de registro SQL: " + path);
        k.SetValue("Certificate", thumbprintLowerHex, RegistryValueKind.String);
    }

    // Resuelve la cuenta del servicio; el permiso sobre la clave privada no se concede aún,
    // por lo que siempre devuelve false.
    public bool TryGrantPrivateKeyRead(string storeThumbprint, string serviceName)
    {
        EnsureWindows();
        ResolveServiceAccount(serviceName);
        return false;
    }

    private static string? ResolveServiceAccount(string serviceName)
    {
        using var svc = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", writable: false);
        return svc?.GetValue("ObjectName") as string;
    }

    public async Task RestartServiceAsync(string serviceName, CancellationToken ct)
    {
        EnsureWindows();
        using var sc = new ServiceController(serviceName);
        // Si está corriendo, parar y esperar; si está stopped/stop-pending, ir al start.
        if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
        {
            sc.Stop();
            await WaitForStatusAsync(sc, ServiceControllerStatus.Stopped, ct);
        }
        sc.Start();
        // Returns once the service reports Running, without checking that TLS is already being
        // served.
        await WaitForStatusAsync(sc, ServiceControllerStatus.Running, ct);
    }

    private static async Task WaitForStatusAsync(ServiceController sc, ServiceControllerStatus target, CancellationToken ct)
    {
        // Polls every 500 ms with no time limit of its own, so only cancelling ct ends the wait if
        // the target state never arrives.
        while (true)
        {
            sc.Refresh();
            if (sc.Status == target) return;
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        // This is SHA-256 over the DER bytes as 64 uppercase hex characters, which differs from
        // the store thumbprint kept in the registry.
        return ssl.RemoteCertificate is { } cert ? Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())) : null;
    }

    private static void EnsureWindows()
    {
        // Makes registry and service calls on other platforms fail with
        // PlatformNotSupportedException.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La gestión de certificados de SQL Server requiere un agente Windows.");
    }
}
