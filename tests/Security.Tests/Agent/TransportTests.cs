/*
 * Covers how the agent picks and changes its transport: validating transport options, the
 * SetTransport handler, TransportTrial's backup, commit and rollback on the runtime config file,
 * startup recovery from that backup, and AgentTunnelSupervisor deciding when a trial is confirmed
 * or abandoned. Each test instance writes a runtime config into its own temporary directory,
 * removed in Dispose. The supervisor tests run it against a fake clock and a FakeTrial that counts
 * commits and rollbacks. Outcomes are read back from the file or from those counts.
 */
using Agent;
using Agent.Enrollment;
using Agent.Handlers;
using Agent.Transport;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Security.Tests;

public sealed class TransportTests : IDisposable
{
    /// <summary>
    /// A 64-character hex value used as a well-formed pin in the policy cases.
    /// </summary>
    private const string Pin = "6D2A4C0B7F1E93A85C0D4E2F1B3A7C9D8E0F1A2B3C4D5E6F708192A3B4C5D6E7";
    private readonly string directory = Directory.CreateTempSubdirectory("transport-").FullName;
    private readonly Guid agentId = Guid.NewGuid();

    private string RuntimePath => Path.Combine(directory, AgentRuntimeConfigurationWriter.FileName);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Writes a DirectMtls config unless a relay target is passed.
    /// </summary>
    private Task WriteRuntimeAsync(AgentRelayTarget? relay = null) => AgentRuntimeConfigurationWriter.WriteAsync(
        RuntimePath, agentId, new Uri("https://gateway.example.com/agents"), directory, false, relay, CancellationToken.None);

    /// <summary>
    /// A new options object on each access, pointing at the same agent and directory.
    /// </summary>
    private AgentOptions Options => new() { AgentId = agentId.ToString(), VaultDirectory = directory };

    /// <summary>
    /// The rows show that the mode name is matched case-sensitively, the relay pin is optional, an
    /// http relay URL is refused and a colon-separated pin is malformed.
    /// </summary>
    [Theory]
    [InlineData("DirectMtls", null, null, null)]
    [InlineData("OrbitRelay", "https://relay.example.com/orbit", Pin, null)]
    [InlineData("OrbitRelay", "https://relay.example.com/orbit", null, null)]
    [InlineData("directmtls", null, null, "TRANSPORT_MODE_UNKNOWN")]
    [InlineData("DirectMtls", "https://relay.example.com/orbit", null, "TRANSPORT_RELAY_UNEXPECTED")]
    [InlineData("OrbitRelay", null, null, "TRANSPORT_RELAY_MISSING")]
    [InlineData("OrbitRelay", "http://relay.example.com/orbit", null, "TRANSPORT_RELAY_URL_INVALID")]
    [InlineData("OrbitRelay", "https://relay.example.com/orbit", "AB:CD", "TRANSPORT_RELAY_PIN_INVALID")]
    public void TransportPolicyReportsTheFirstProblem(string mode, string? relayUrl, string? pin, string? code)
    {
        AgentTransportOptions transport = new()
        {
            Mode = mode,
            OrbitRelay = relayUrl is null ? null : new OrbitRelayTransportOptions { RelayUrl = relayUrl, TlsPinSha256 = pin },
        };

        // FirstProblem returns null for valid options, so a null code means the transport is
        // accepted.
        Assert.Equal(code, AgentTransportPolicy.FirstProblem(transport)?.Code);
    }

    [Fact]
    public async Task SetTransportRefusesWhatThePolicyRejectsAndLeavesTheFile()
    {
        await WriteRuntimeAsync();
        string before = await File.ReadAllTextAsync(RuntimePath);
        SetTransportHandler handler = new(
            Options, new AgentRuntimeConfigurationLocation(RuntimePath), () => { }, NullLogger<SetTransportHandler>.Instance);

        // OrbitRelay with no relay URL fails validation before anything is written.
        AgentCommandResult result = await handler.HandleAsync(new SetTransportCommand("OrbitRelay", null, null), CancellationToken.None);

        Assert.Equal((false, "TRANSPORT_RELAY_MISSING"), (result.Success, result.Message));
        Assert.Equal(before, await File.ReadAllTextAsync(RuntimePath));
        // A refused change starts no trial.
        Assert.False(new TransportTrial(RuntimePath).IsPending);
    }

    [Fact]
    public async Task TrialCommitsOnceAndRollsBackToTheLastGoodFile()
    {
        await WriteRuntimeAsync();
        string good = await File.ReadAllTextAsync(RuntimePath);
        TransportTrial trial = new(RuntimePath);
        int committed = 0;
        trial.Committed += () => committed++;
        AgentTransportOptions relay = new()
        {
            Mode = "OrbitRelay",
            OrbitRelay = new OrbitRelayTransportOptions { RelayUrl = "https://relay.example.com/orbit" },
        };

        // A second change during the trial keeps the last good file as the backup.
        trial.Begin(Options.WithTransport(relay));
        trial.Begin(Options.WithTransport(relay));
        // Rollback restores the file from before the first Begin, not the one written by the first
        // Begin.
        trial.Rollback();
        Assert.Equal(good, await File.ReadAllTextAsync(RuntimePath));
        Assert.False(trial.IsPending);

        trial.Begin(Options.WithTransport(relay));
        trial.Commit();
        // The second Commit has no pending trial, so Committed fires only once.
        trial.Commit();
        Assert.Equal(1, committed);
        Assert.False(trial.IsPending);
        // After the commit the file keeps the relay transport.
        Assert.Equal("OrbitRelay", AgentRuntimeConfigurationReader.ReadTransport(RuntimePath).Mode);
    }

    [Theory]
    [InlineData(true, null, RuntimeConfigurationRecovery.Readable)]
    [InlineData(false, null, RuntimeConfigurationRecovery.NoBackup)]
    [InlineData(false, true, RuntimeConfigurationRecovery.Restored)]
    [InlineData(false, false, RuntimeConfigurationRecovery.BackupUnusable)]
    public async Task StartupRecoveryRestoresOnlyAUsableBackup(bool mainReadable, bool? backupReadable, RuntimeConfigurationRecovery expected)
    {
        await WriteRuntimeAsync();
        string good = await File.ReadAllTextAsync(RuntimePath);
        TransportTrial trial = new(RuntimePath);
        // A null backupReadable writes no backup file at all.
        if (backupReadable is { } usable)
        {
            // An unusable backup is truncated JSON.
            await File.WriteAllTextAsync(trial.BackupPath, usable ? good : "{ \"Agent\": ");
        }

        if (!mainReadable)
        {
            await File.WriteAllTextAsync(RuntimePath, "{ not json");
        }

        Assert.Equal(expected, trial.RestoreLastKnownGoodIfUnreadable());
        // The host can load the main file only if it was readable to begin with or was restored
        // from the backup.
        Assert.Equal(mainReadable || expected == RuntimeConfigurationRecovery.Restored, AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(RuntimePath));
        // Only an unusable backup leaves the trial pending.
        Assert.Equal(expected == RuntimeConfigurationRecovery.BackupUnusable, trial.IsPending);
    }

    /// <summary>
    /// Each episode lasts the given seconds on a fake clock (negative: it faults after that long);
    /// the confirmation timer fires only when the running episode lasts the minimum.
    /// </summary>
    private static async Task<(int Commits, int Rollbacks)> SuperviseTrialAsync(params int[] episodeSeconds)
    {
        FakeTrial trial = new() { IsPending = true };
        // Starts at the Unix epoch and moves only when an episode runs or a delay is taken on the
        // stop token.
        DateTimeOffset now = DateTimeOffset.UnixEpoch;
        TimeSpan running = TimeSpan.Zero;
        int episode = 0;
        using CancellationTokenSource stop = new();
        AgentTunnelSupervisor supervisor = new(
            _ =>
            {
                // Past the scripted episodes, cancelling stop and returning a cancelled task ends
                // RunAsync.
                if (episode == episodeSeconds.Length)
                {
                    stop.Cancel();
                    return Task.FromCanceled<AgentEpisodeOutcome>(stop.Token);
                }

                int seconds = episodeSeconds[episode++];
                // The length of the current episode, which the confirmation timer compares with
                // its span.
                running = TimeSpan.FromSeconds(Math.Abs(seconds));
                now += running;
                // Negative seconds fault with an IOException; otherwise the episode ends normally.
                return seconds < 0
                    ? Task.FromException<AgentEpisodeOutcome>(new IOException("relay dropped"))
                    : Task.FromResult(AgentEpisodeOutcome.Ended);
            },
            (span, token) =>
            {
                // A delay taken with the stop token itself completes at once and moves the fake
                // clock forward by its length.
                if (token == stop.Token)
                {
                    now += span;
                    return Task.CompletedTask;
                }

                // The confirmation timer, running beside the episode.
                return running >= span ? Task.CompletedTask : Task.Delay(Timeout.Infinite, token);
            },
            () => now,
            NullLogger.Instance,
            trial);

        // The 10-second limit fails the test instead of hanging if the supervisor never finishes.
        await supervisor.RunAsync(stop.Token).WaitAsync(TimeSpan.FromSeconds(10));
        return (trial.Commits, trial.Rollbacks);
    }

    /// <summary>
    /// From the rows: a 45-second episode confirms whether it ends or faults, and a 5-second one
    /// does not. Two 1-second faults leave the trial pending, while five of them roll it back. Two
    /// 20-second faults roll it back before the following 45-second episode could confirm it.
    /// </summary>
    [Theory]
    [InlineData(new[] { 45 }, 1, 0)]
    [InlineData(new[] { -45 }, 1, 0)]
    [InlineData(new[] { 5 }, 0, 0)]
    [InlineData(new[] { -20, -20, 45 }, 0, 1)]
    [InlineData(new[] { -1, -1 }, 0, 0)]
    [InlineData(new[] { -1, -1, -1, -1, -1 }, 0, 1)]
    public async Task SupervisorConfirmsAStableTrialAndRollsBackAnUnstableOne(int[] episodes, int commits, int rollbacks)
    {
        Assert.Equal((commits, rollbacks), await SuperviseTrialAsync(episodes));
    }

    /// <summary>
    /// Commit and Rollback act only while pending and clear it, so at most one of them counts per
    /// pending trial.
    /// </summary>
    private sealed class FakeTrial : ITransportTrial
    {
        public bool IsPending { get; set; }

        public int Commits { get; private set; }

        public int Rollbacks { get; private set; }

        public event Action? Committed;

        public void Commit()
        {
            if (IsPending)
            {
                (Commits, IsPending) = (Commits + 1, false);
                // Raised only when a pending trial is actually committed.
                Committed?.Invoke();
            }
        }

        public void Rollback()
        {
            if (IsPending)
            {
                (Rollbacks, IsPending) = (Rollbacks + 1, false);
            }
        }
    }
}
