using System.IO;
using Agent;
using Agent.Challenges;
using Agent.Crypto;
using Agent.Diagnostics;
using Agent.Discovery;
using Agent.Enrollment;
using Agent.Handlers;
using Agent.Hypervisors;
using Agent.Security;
using Agent.Transport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;
using ControlPlane.Core.Contracts;

// Setting the console encoding throws IOException when there is no output handle, which is the
// case under the Windows service host.
try
{
    Console.OutputEncoding = System.Text.Encoding.UTF8;
}
catch (IOException)
{
    // La consola del servicio Windows NO tiene handle de salida: fijar la codificación
    // es cosmético y no debe tumbar el arranque.
}

// Auto-descripción estática del paquete (re-encabezado del WP11): una invocación
// explícita que recorre el catálogo SIN leer el JSON de configuración, generar
// CSR ni conectar a ningún hub ni endpoint.
if (args is ["--describe-package"])
{
    Console.WriteLine(AgentPluginCatalog.Describe());
    return;
}

// One-shot commands run before any configuration is loaded or validated, so an enrollment run does
// not need an Agent section that would already pass validation.
if (await AgentCommandLine.TryRunAsync(args, CancellationToken.None))
{
    return; // se resolvió como comando one-shot (inscripción) sin arrancar el worker
}

// The same runtime configuration path feeds the recovery check, the JSON source and the
// SetTransportHandler registration, so all three see one file.
var commandLine = AgentHostCommandOptions.Parse(args);

// Salvaguarda del camino lateral (ADR-012, re-encabezado del WP12): un paquete de
// perfil pudo cambiar el transporte y reiniciar el servicio; si ese bundle estaba
// roto, el agente arrancaría sordo para siempre. Se recupera el último estado
// bueno (.previous) y se arranca igual: mejor un transporte que quedó atrás que
// un agente incomunicable.
switch (new TransportTrial(commandLine.RuntimeConfigurationPath).RestoreLastKnownGoodIfUnreadable())
{
    // Recovery runs before the host builder reads configuration, so the JSON loaded below is
    // already the restored copy; any other outcome prints nothing.
    case RuntimeConfigurationRecovery.Restored:
        Console.Error.WriteLine(
            $"El {commandLine.RuntimeConfigurationPath} no se podía leer: se restauró el último estado bueno.");
        break;
    // In this case nothing is replaced, and startup is expected to stop later when the options
    // fail validation.
    case RuntimeConfigurationRecovery.BackupUnusable:
        Console.Error.WriteLine(
            $"Ni el {commandLine.RuntimeConfigurationPath} ni su respaldo .previous se pueden leer: el respaldo se conserva sin tocar y el arranque va a fallar.");
        break;
}

// Sin contentRoot explícito sería la working directory (la del servicio es el
// system32 de Windows) y ahí nunca se encontraría el bundle.appsettings.json.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = Array.Empty<string>(),
    ContentRootPath = AppContext.BaseDirectory,
});

// appsettings externo (param del .ps1 de instalación): en el servicio el cwd NO es el directorio
// del agente (system32), así que NUNCA se resuelve por ruta relativa — se instala apuntando al
// archivo. CreateApplicationBuilder ya cargó los defaults "appsettings.json"/"appsettings.{env}.json"
// (relativos, quedan de relleno si existen); este archivo explícito los sobrescribe. Sin él, queda
// en blanco y aplica lo anterior (comportamiento de siempre).
builder.Configuration.AddJsonFile(commandLine.RuntimeConfigurationPath, optional: true, reloadOnChange: false);

// Registrar el Host como servicio del SO: Windows Service (Service Control
// Manager) en Windows y systemd en Linux -> arranque automatico y reinicio
// ante falla. En consola (desarrollo) sigue corriendo como proceso normal.
builder.Services.AddWindowsService(options => options.ServiceName = "CLMAgent");
// Both registrations stay unconditional; each only takes effect when the process actually runs
// under its own service manager.
builder.Services.AddSystemd();

// A missing section binds to null and falls back to defaults, whose empty AgentId then fails
// validation instead of running half-configured.
var agentOptions = builder.Configuration.GetSection(AgentOptions.SectionName).Get<AgentOptions>() ?? new AgentOptions();
// This throws before Build, so a bad configuration stops startup instead of starting a worker.
AgentOptionsValidator.Validate(agentOptions);

// Salvo bajo systemd, se agrega un archivo de log junto al estado del agente
// (al lado del directorio del vault).
if (!SystemdHelpers.IsSystemdService())
{
    // The options must be bound before this point because the log location is derived from the
    // configured vault directory.
    builder.Logging.AddAgentFileLog(AgentFileLogOptions.BesideState(agentOptions.VaultDirectory));
}

// El vault (llaves cifradas en reposo) lo provee Agent.Crypto; el agente NO debe
// importar Microsoft.AspNetCore.DataProtection directamente.
builder.Services.AddSingleton(agentOptions);
// The factory delays creating the vault until the first resolution, after validation has passed.
builder.Services.AddSingleton<ISecretStore>(_ => AgentSecretStoreFactory.Create(agentOptions.VaultDirectory));
builder.Services.AddSingleton<AgentIdentityStore>();
builder.Services.AddSingleton<AgentCredentialKeyStore>();
builder.Services.AddSingleton<AgentRuntimeSecurityContext>();
builder.Services.AddSingleton<AgentCredentialEnvelopeProcessor>();

// Registro único de plugins (estándar plugin-RMM): cada uno declara sus handlers y
// reporteros en Agent.AgentPluginCatalog; acá solo se listan los que el perfil del
// agente instala (ADR-024).
builder.Services.AddSelectedAgentPlugins();

builder.Services.AddSingleton<GenerateCsrHandler>();
builder.Services.AddSingleton<DeployCertificateHandler>();
builder.Services.AddSingleton<StoreTargetConnectionHandler>();
builder.Services.AddSingleton<IEndpointScanner, TlsEndpointScanner>();
builder.Services.AddSingleton<ScanEndpointsHandler>();
builder.Services.AddSingleton<TestTargetConnectionHandler>();

// Handlers de infraestructura por red: cada uno contra el cliente real de su plataforma
// (VMware vSphere, Hyper-V, Citrix Xen).
builder.Services.AddSingleton<IHypervisorClient, VmwareVsphereClient>();
// All three clients stay registered; resolving IEnumerable<IHypervisorClient> yields every one,
// while a single resolution gets only the last one registered.
builder.Services.AddSingleton<IHypervisorClient, HyperVClient>();
builder.Services.AddSingleton<IHypervisorClient, CitrixXenClient>();
builder.Services.AddSingleton<EnumerateVmsHandler>();
builder.Services.AddSingleton<IHttpChallengeWriter, HttpChallengeWriter>();
builder.Services.AddSingleton<PublishHttpChallengeHandler>();

// Recepción del paquete de perfil (ADR-012, WP12): el staging es un árbol hermano
// del directorio del vault ("reprofile-staging").
builder.Services.AddSingleton<IReprofilePackageSource>(_ => new HttpReprofilePackageSource(new HttpClient()));
builder.Services.AddSingleton(_ =>
{
    // The staging tree is a sibling of the vault: a vault at /opt/agent/vault stages into
    // /opt/agent/reprofile-staging. The base directory is used only when the vault path has no
    // parent, such as a root path.
    var agentRoot = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(agentOptions.VaultDirectory))) ?? AppContext.BaseDirectory;
    return new ReprofileStagingOptions(Path.Combine(agentRoot, "reprofile-staging"));
});
builder.Services.AddSingleton<ReprofilePackageStager>();
builder.Services.AddSingleton<ReprofilePackageHandler>();

// Handler built-in del dispatcher (no es plugin de inventario): acá vive porque
// necesita DOS cosas que el resto de la plataforma no conoce — la RUTA del
// bundle.appsettings.json del host y la señal de fin del *enlace*
// (AgentEpisodeEndSignal.Request).
builder.Services.AddSingleton(new AgentRuntimeConfigurationLocation(commandLine.RuntimeConfigurationPath));
// A single instance is shared so that the Request passed to SetTransportHandler signals the same
// object other consumers resolve.
builder.Services.AddSingleton<AgentEpisodeEndSignal>();
// A factory is used because the handler takes the signal's Request member rather than the signal
// itself.
builder.Services.AddSingleton<SetTransportHandler>(sp => new SetTransportHandler(
    sp.GetRequiredService<AgentOptions>(),
    sp.GetRequiredService<AgentRuntimeConfigurationLocation>(),
    sp.GetRequiredService<AgentEpisodeEndSignal>().Request,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SetTransportHandler>>()));

// CommandDispatcher resuelve los handlers registrados (IAgentCommandHandler). La
// instalación de plugins es SELECTIVA (ADR-024): solo registran sus handlers los
// plugins que el perfil del host actual instala (ver AgentPluginRegistration).
builder.Services.AddSingleton<IAgentCommandHandler, CommandDispatcher>();

builder.Services.AddHostedService<AgentWorker>();

builder.Build().Run();
