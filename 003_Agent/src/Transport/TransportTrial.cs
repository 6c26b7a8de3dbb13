using System.Text.Json;
using System.Text.Json.Serialization;
using Agent.Crypto;
using Agent.Enrollment;

namespace Agent.Transport;

/// <summary>Un transporte a prueba (ADR-020): se confirma si aguanta, o se vuelve al anterior.</summary>
public interface ITransportTrial
{
    /// <summary>Hay un transporte a prueba: el respaldo del anterior sigue en disco.</summary>
    bool IsPending { get; }

    /// <summary>Se lanza cuando una confirmación retiró de verdad el respaldo.</summary>
    event Action? Committed;

    void Commit();

    void Rollback();
}

/// <summary>Qué hizo la recuperación del arranque con la configuración de runtime.</summary>
public enum RuntimeConfigurationRecovery
{
    /// <summary>La configuración se puede cargar: no se tocó nada.</summary>
    Readable,

    /// <summary>No se puede cargar y no hay respaldo que restaurar.</summary>
    NoBackup,

    /// <summary>No se podía cargar y se restauró el respaldo <c>.previous</c>.</summary>
    Restored,

    /// <summary>Ni la configuración ni su respaldo se pueden cargar; el respaldo se conserva.</summary>
    BackupUnusable,
}

/// <summary>
/// La prueba de transporte sobre el archivo de configuración de runtime: el último estado bueno
/// queda al lado como <c>&lt;archivo&gt;.previous</c> mientras el nuevo no se confirme.
/// </summary>
public sealed class TransportTrial(string runtimeConfigurationPath) : ITransportTrial
{
    /// <summary>One gate for every instance: the handler and the worker each hold their own.</summary>
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string BackupPath { get; } = runtimeConfigurationPath + ".previous";

    public bool IsPending => File.Exists(BackupPath);

    public event Action? Committed;

    /// <summary>
    /// Escribe la configuración con el transporte nuevo. El archivo actual pasa a respaldo solo si
    /// no hay ya una prueba en curso (el respaldo es el último estado bueno, no la prueba anterior)
    /// y si el host lo puede cargar.
    /// </summary>
    public void Begin(AgentOptions next)
    {
        ArgumentNullException.ThrowIfNull(next);
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, AgentOptions> { [AgentOptions.SectionName] = next }, Json);
        lock (Gate)
        {
            if (!IsPending && AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(runtimeConfigurationPath))
            {
                OrbitVault.WriteAtomically(BackupPath, File.ReadAllBytes(runtimeConfigurationPath));
            }

            OrbitVault.WriteAtomically(runtimeConfigurationPath, content);
        }
    }

    /// <summary>Retira el respaldo; sin prueba en curso no hace nada ni avisa.</summary>
    public void Commit()
    {
        lock (Gate)
        {
            if (!IsPending)
            {
                return;
            }

            File.Delete(BackupPath);
        }

        Committed?.Invoke();
    }

    /// <summary>Devuelve el respaldo a su sitio; el próximo episodio lee el transporte anterior.</summary>
    public void Rollback()
    {
        lock (Gate)
        {
            if (IsPending)
            {
                File.Move(BackupPath, runtimeConfigurationPath, overwrite: true);
            }
        }
    }

    /// <summary>Al arrancar: si la configuración no se puede cargar y el respaldo sí, se restaura.</summary>
    public RuntimeConfigurationRecovery RestoreLastKnownGoodIfUnreadable()
    {
        lock (Gate)
        {
            if (AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(runtimeConfigurationPath))
            {
                return RuntimeConfigurationRecovery.Readable;
            }

            if (!IsPending)
            {
                return RuntimeConfigurationRecovery.NoBackup;
            }

            if (!AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(BackupPath))
            {
                return RuntimeConfigurationRecovery.BackupUnusable;
            }

            File.Move(BackupPath, runtimeConfigurationPath, overwrite: true);
            return RuntimeConfigurationRecovery.Restored;
        }
    }
}
