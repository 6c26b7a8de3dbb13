using Microsoft.Extensions.Logging;
using Orbit.Transport.Channels;

namespace Agent.Transport;

/// <summary>
/// Mantiene el túnel del agente vivo: cuando el gateway lo cierra — cambia el
/// relevo (ADR-020), cae el agente que lo abrió, o se reinicia el gateway — el
/// agente reabre en su sitio, en vez de quedarse para siempre sin enlace saliente.
/// Un transporte a prueba se confirma si aguanta arriba y se vuelve al anterior si
/// no llega a estabilizarse.
/// </summary>
public sealed class AgentTunnelSupervisor
{
    private readonly System.Func<CancellationToken, System.Threading.Tasks.Task<AgentEpisodeOutcome>> runEpisode;
    private readonly System.Func<TimeSpan, CancellationToken, System.Threading.Tasks.Task> delay;
    private readonly System.Func<DateTimeOffset> clock;
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    private readonly ITransportTrial trial;

    /// <summary>Episodios caídos seguidos con los que un transporte a prueba se da por fallido
    /// y se vuelve al anterior.</summary>
    private const int RollbackAfterUnstableEpisodes = 2;

    /// <summary>Lo que un transporte tiene que aguantar en pie para confirmarse, y lo que un
    /// episodio tiene que aguantar para contar como estable (ADR-020). Un solo reloj
    /// para las dos cosas: ambas preguntan si la conexión es de verdad o un reintento
    /// colgado.</summary>
    public static readonly TimeSpan MinimumStableEpisode = RelayReconnectSchedule.MinimumStableConnection;

    public AgentTunnelSupervisor(
        System.Func<CancellationToken, System.Threading.Tasks.Task<AgentEpisodeOutcome>> runEpisode,
        System.Func<TimeSpan, CancellationToken, System.Threading.Tasks.Task> delay,
        System.Func<DateTimeOffset> clock,
        Microsoft.Extensions.Logging.ILogger logger,
        ITransportTrial trial)
    {
        this.runEpisode = runEpisode;
        this.delay = delay;
        this.clock = clock;
        this.logger = logger;
        this.trial = trial ?? throw new System.ArgumentNullException(nameof(trial));
    }

    public async System.Threading.Tasks.Task RunAsync(CancellationToken cancellationToken)
    {
        // Feeds the reconnect delay; reset only by an episode that was both long enough and not
        // faulted.
        int consecutiveFailures = 0;
        // El más reciente; una reconfiguración mientras dura la prueba lo remplaza y cuenta
        // desde la mano nueva (ADR-020).
        (DateTimeOffset Since, int Attempts, bool Confirmed)? trialWindow = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            DateTimeOffset startedAt = this.clock();
            AgentEpisodeOutcome outcome = AgentEpisodeOutcome.Ended;
            bool faulted = false;
            System.Threading.Tasks.Task<AgentEpisodeOutcome> episode;

            // La ventana de prueba se abre o se limpia ANTES de lanzar el episodio, según quede
            // o no un transporte a prueba.
            if (this.trial.IsPending)
            {
                // Kept if already open, so the window measures from the first episode that ran the
                // trial transport, not from each retry.
                trialWindow ??= (startedAt, 0, false);
            }
            else
            {
                trialWindow = null;
            }

            try
            {
                // runEpisode may throw synchronously before returning a task; that is wrapped so
                // both paths go through the same await.
                episode = this.runEpisode(cancellationToken);
            }
            catch (System.Exception exception)
            {
                // Un episodio que no entra espera igual que uno que cae: nunca sale de este
                // bucle un servicio a medio desenrollar.
                episode = System.Threading.Tasks.Task.FromException<AgentEpisodeOutcome>(exception);
            }

            // Se cancela al salir del episodio, pase lo que pase, y se espera al temporizador
            // de confirmación antes de seguir.
            using var episodeEnded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Solo un transporte a prueba que no esté pendiente de volver atrás arranca el
            // temporizador que lo confirma si el episodio aguanta arriba.
            System.Threading.Tasks.Task confirming = trialWindow.HasValue && !trialWindow.Value.Confirmed
                ? this.ConfirmWhenStableAsync(episodeEnded.Token)
                : System.Threading.Tasks.Task.CompletedTask;

            try
            {
                try
                {
                    // El fin ordenado no es una cancelación del pedido completo: es el episodio que se
                    // cierra, y el servicio abre el siguiente (ADR-020).
                    outcome = await episode;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancelación legítima del agente: no se loguea como fallo del túnel.
                    break;
                }
                catch (System.Exception exception)
                {
                    // Una caída del relevo se sobrelleva: se reintenta, y el reintento
                    // negocia uno nuevo con el gateway. Morir aquí dejaría al agente
                    // desenrolado hasta que un operador lo revisara.
                    this.logger.LogWarning(exception, "El túnel del Satellite cayó; se reintentará");
                    faulted = true;
                }
            }
            finally
            {
                // Cancel before awaiting the timer so that it always finishes promptly;
                // ConfirmWhenStableAsync never throws, so the finally cannot mask the episode's
                // result.
                episodeEnded.Cancel();
                await confirming;
            }

            // Measured from the start of this episode, so a long wait before an exception can
            // still count as stable yet faulted.
            bool wasStableEpisode = this.clock() - startedAt >= AgentTunnelSupervisor.MinimumStableEpisode;
            // Example: three short or faulted episodes in a row give DelayFor(3); one stable,
            // clean episode resets it to DelayFor(0).
            consecutiveFailures = wasStableEpisode && !faulted ? 0 : consecutiveFailures + 1;

            // Lo que el control plane cerró a propósito (ADR-020) no es una caída del transporte:
            // la ventana de prueba vuelve a contar desde ahora, con la configuración nueva.
            if (outcome == AgentEpisodeOutcome.ClosedByOrder)
            {
                // The window restarts with Attempts 0, discarding failures recorded against the
                // previous configuration.
                trialWindow = (this.clock(), 0, false);
            }
            // Un cierre del kill-switch solo cuenta si el episodio llegó a aguantar arriba el
            // tiempo mínimo.
            else if (outcome != AgentEpisodeOutcome.ClosedByKillSwitch || wasStableEpisode)
            {
                // A rollback that failed earlier is retried first; until it succeeds, neither
                // stability nor further attempts are considered.
                if (trialWindow?.Confirmed == true)
                {
                    // Quedó pendiente volver al transporte anterior: se reintenta.
                    this.RollBackFromTrial();
                }
                else if (wasStableEpisode)
                {
                    // Aguantó arriba: se confirma el transporte a prueba.
                    this.CommitTrial(theEpisodeIsStillOpen: false);
                }
                else if (trialWindow is { } failing)
                {
                    // Un episodio caído cuenta contra el transporte a prueba.
                    failing = failing with { Attempts = failing.Attempts + 1 };
                    trialWindow = failing;
                    // El plazo del fallback cuenta desde que el transporte se probó por
                    // vez primera, no desde la última vuelta — esperar dos vueltas cortas
                    // estaría siempre cumplido y volvería de golpe.
                    if (failing.Attempts >= RollbackAfterUnstableEpisodes
                        && this.clock() - failing.Since >= AgentTunnelSupervisor.MinimumStableEpisode)
                    {
                        this.logger.LogError(
                            "El transporte nuevo no estabilizó en {Intentos} intentos ni en {Segundos:n0} s: se vuelve al anterior.",
                            failing.Attempts,
                            (this.clock() - failing.Since).TotalSeconds);
                        if (!this.RollBackFromTrial())
                        {
                            // No se pudo volver atrás: queda marcado para reintentarlo en la
                            // próxima vuelta.
                            trialWindow = failing with { Confirmed = true };
                        }
                    }
                }
            }

            // Checked after the bookkeeping so that an episode ended by shutdown still records its
            // commit or rollback.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // Espera según el calendario de reconexión del Orbit, que crece con los fallos
                // seguidos.
                await this.delay(RelayReconnectSchedule.DelayFor(consecutiveFailures), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Confirma el transporte a prueba si el episodio aguanta arriba el tiempo
    /// mínimo; nunca lanza.</summary>
    private async System.Threading.Tasks.Task ConfirmWhenStableAsync(CancellationToken episodeEnded)
    {
        // El que confirma no debe poder tumbar el bucle desde el que se lanza sin mirar:
        // una excepción escaparía de la continuación y dejaría al supervisor fuera de su
        // `await`, sin que lo relanzara nadie.
        try
        {
            await this.ConfirmWhenStableCoreAsync(episodeEnded);
        }
        catch (System.Exception exception)
        {
            // Best-effort de verdad, también hasta el fondo: un logger que justo ahora falla
            // tampoco puede subir a levantar el bucle desde esta continuación.
            try
            {
                this.logger.LogError(
                    exception,
                    "Falló el temporizador que confirma el transporte a prueba. El bucle del túnel sigue en pie, que es lo que importa; " +
                    "el respaldo queda como esté y lo vuelven a juzgar la puerta de este mismo episodio, cuando termine, y el episodio que venga después.");
            }
            catch (System.Exception)
            {
            }
        }
    }

    private async System.Threading.Tasks.Task ConfirmWhenStableCoreAsync(CancellationToken episodeEnded)
    {
        // El fin del episodio llega por la cancelación de esta espera: un cierre da
        // `OperationCanceledException` y libera esta continuación, y el finally del
        // supervisor la espera.
        try
        {
            // Runs at the same time as the episode; ending the episode before the minimum cancels
            // this and skips the commit.
            await this.delay(MinimumStableEpisode, episodeEnded);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        this.logger.LogInformation(
            "El transporte nuevo lleva {Segundos:n0} s en pie: se confirma sin esperar a que el episodio termine.",
            MinimumStableEpisode.TotalSeconds);
        int failedAttempts = 0;
        // Si el respaldo no se deja borrar, se reintenta mientras el episodio siga abierto.
        while (!this.CommitTrial(theEpisodeIsStillOpen: true, alreadyReported: failedAttempts > 0))
        {
            failedAttempts++;

            // Entre intentos, el mismo calendario de reconexión del Orbit.
            try
            {
                // Example: the first retry waits DelayFor(1) and the second DelayFor(2), until
                // commit succeeds or the episode ends.
                await this.delay(RelayReconnectSchedule.DelayFor(failedAttempts), episodeEnded);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Borra el respaldo; devuelve si quedó confirmado.</summary>
    private bool CommitTrial(bool theEpisodeIsStillOpen, bool alreadyReported = false)
    {
        try
        {
            // May run from both the timer and the end-of-episode path; both paths only treat an
            // exception as failure.
            this.trial.Commit();
            return true;
        }
        catch (System.Exception exception)
        {
            // No fatal: el bucle sigue y el trial queda pendiente. `alreadyReported` baja a
            // Debug los reintentos del bucle de confirmación, para no repetir el mismo Error
            // en cada vuelta.
            if (alreadyReported)
            {
                this.logger.LogDebug(
                    exception,
                    "El respaldo del transporte a prueba sigue sin poder borrarse; se vuelve a intentar mientras este episodio siga abierto.");
            }
            else if (theEpisodeIsStillOpen)
            {
                this.logger.LogError(
                    exception,
                    "Falló la confirmación del transporte a prueba. El bucle del túnel sigue en pie, que es lo que importa; " +
                    "si el respaldo quedó sin borrar, el trial sigue pendiente y se vuelve a intentar mientras este episodio siga abierto.");
            }
            else
            {
                this.logger.LogError(
                    exception,
                    "Falló la confirmación del transporte a prueba al cerrarse el episodio. El bucle del túnel sigue en pie, que es lo que importa; " +
                    "si el respaldo quedó sin borrar, el trial sigue pendiente y lo vuelve a intentar el episodio que venga después.");
            }

            return false;
        }
    }

    /// <summary>Salta al transporte anterior; devuelve si lo logró.</summary>
    private bool RollBackFromTrial()
    {
        try
        {
            // On success IsPending is expected to become false, so the next iteration clears the
            // trial window.
            this.trial.Rollback();
            return true;
        }
        catch (System.Exception exception)
        {
            this.logger.LogError(
                exception,
                "No se pudo volver al transporte anterior. El " +
                "bucle del túnel sigue en pie, que es lo que importa; el respaldo sigue " +
                "en disco y el trial pendiente, así que el próximo episodio vuelve a " +
                "intentarlo — y hasta que lo consiga, este transporte no se confirma " +
                "por más que aguante.");

            return false;
        }
    }
}
