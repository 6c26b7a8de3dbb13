namespace Orbit.Transport.Channels;

/// <summary>
/// Calendario de reconexión del canal Orbit: espera creciente con los fallos seguidos, con techo,
/// y el tiempo que una conexión tiene que aguantar arriba para contar como estable (ADR-020).
/// </summary>
public static class RelayReconnectSchedule
{
    /// <summary>Una conexión que aguanta esto arriba ya no es un reintento colgado.</summary>
    public static readonly TimeSpan MinimumStableConnection = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan First = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(60);

    /// <summary>0 fallos espera 1 s, luego 2, 4, 8... hasta 60 s como máximo.</summary>
    public static TimeSpan DelayFor(int consecutiveFailures)
    {
        // The exponent is clamped so that a long outage can neither overflow nor go below one
        // second.
        int exponent = Math.Clamp(consecutiveFailures, 0, 6);
        TimeSpan delay = First * (1 << exponent);
        return delay < Ceiling ? delay : Ceiling;
    }
}
