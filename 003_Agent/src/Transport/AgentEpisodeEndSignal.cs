namespace Agent.Transport;

/// <summary>
/// La señal con la que se le pide al episodio en curso que acabe, por ejemplo cuando el
/// control plane publica otro transporte (ADR-020). Cada episodio arma su propia espera:
/// una petición hecha cuando el episodio anterior ya terminó no arrastra al siguiente.
/// </summary>
public sealed class AgentEpisodeEndSignal
{
    /// <summary>
    /// Replaced atomically on each Arm; Request only ever completes whichever source is current at
    /// that moment.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource pending = Fresh();

    /// <summary>Arma el episodio que está a punto de empezar y vuelve con la espera que
    /// completará su primera petición. La espera del episodio anterior queda completada.</summary>
    public System.Threading.Tasks.Task Arm()
    {
        System.Threading.Tasks.TaskCompletionSource mine = Fresh();
        // Exchange and complete the previous source, so anything still waiting on an older episode
        // is released and no request can land on a stale episode.
        System.Threading.Interlocked.Exchange(ref pending, mine).TrySetResult();
        return mine.Task;
    }

    /// <summary>Pide terminar el episodio en curso.</summary>
    public void Request()
    {
        // A request made before any Arm, or repeated, only completes the current source once;
        // TrySetResult ignores duplicates.
        System.Threading.Volatile.Read(ref pending).TrySetResult();
    }

    /// <summary>RunContinuationsAsynchronously: completar la espera no ejecuta el episodio
    /// dentro del llamador.</summary>
    private static System.Threading.Tasks.TaskCompletionSource Fresh() =>
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
}
