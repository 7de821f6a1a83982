using System;
using System.Collections.Generic;
using System.Linq;
using ZentaTia.GameRead;
using EngineChannel = ZentaTia.Engine.EngineChannel;

namespace ZentaTia.Engine;

/// <summary>
/// The engine's action gate, observed from the bot: the engine publishes which capabilities are enabled
/// (machine code + human cause) and the bot surfaces this derived state without ever stopping the engine.
///
/// A capability flaps (<c>ACTION_GATE_FLAP</c>) when it toggles 3 times within <see cref="ActionGateMonitor.FlapWindowSeconds"/>.
/// One capability being disabled is routine operation, not an error, so a steady gate never reports a flap;
/// only observed instability does.
/// </summary>
public sealed record ActionGateStatus(
    // False when the engine/channel could not be queried (client closed, older client, timeout):
    // readiness is then unknown, distinct from "no capability is gated".
    bool Reported,
    // Machine-readable reason when not Reported (ACTION_GATE_UNAVAILABLE).
    string Code,
    string Message,
    IReadOnlyList<ActionGateCapability> Capabilities,
    // Flaps observed in this sample.
    IReadOnlyList<ActionGateFlap> Flaps)
{
    /// <summary>An unknown gate state (no channel, older client, read failure): deliberately unlike a
    /// reported empty <see cref="Capabilities"/>, which means "nothing is gated".</summary>
    public static ActionGateStatus Unavailable(string code, string message) =>
        new(
            Reported: false,
            Code: code,
            Message: message,
            Capabilities: Array.Empty<ActionGateCapability>(),
            Flaps: Array.Empty<ActionGateFlap>());
}

/// <summary>
/// Turns the engine's action-gate report into the operator-facing reading and flap detection.
/// One instance per bot process: each <see cref="Observe"/> call is one sample, history kept per
/// capability (a transition is a flip observed between two samples).
/// </summary>
public sealed class ActionGateMonitor
{
    /// <summary>The window a flap is counted in: 3 toggles within it.</summary>
    public const int FlapWindowSeconds = 60;

    /// <summary>
    /// Transition counts at or above this value report a flap. For example, enabled, disabled,
    /// enabled, disabled within 50 s is three transitions.
    /// </summary>
    public const int FlapThreshold = 3;

    private static readonly TimeSpan Window = TimeSpan.FromSeconds(FlapWindowSeconds);

    /// <summary>
    /// Ordinal keys keep names differing only by case in separate histories.
    /// </summary>
    private readonly Dictionary<string, CapabilityHistory> _histories = new(StringComparer.Ordinal);

    public ActionGateStatus Observe(
        IReadOnlyList<global::ZentaTia.Engine.EngineChannel.ActionGateEntry> report,
        DateTime nowUtc)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var capabilities = new List<ActionGateCapability>(report.Count);

        foreach (var entry in report)
        {
            // A name listed twice in one report is compared against its own earlier entry, so a
            // conflicting pair records a toggle within a single sample.
            seen.Add(entry.Capability);
            var history = History(entry.Capability);
            // A capability re-appearing after it was removed counts as a toggle, as does a flip of its
            // enabled state between two samples.
            if (history.Removed || history.LastEnabled is { } last && last != entry.Enabled)
                history.Transitions.Add(nowUtc);
            // On a first sighting LastEnabled was still null, so that sample only sets the
            // baseline and adds no transition.
            history.LastEnabled = entry.Enabled;
            history.Removed = false;
            capabilities.Add(
                new ActionGateCapability(
                    entry.Capability,
                    entry.Enabled,
                    entry.Enabled ? null : new ActionGateCause(entry.CauseCode, entry.CauseMessage)));
        }

        // A previously observed capability that disappeared from the report counts as a toggle; it is then
        // marked removed until it is observed again.
        foreach (var (name, history) in _histories)
        {
            // The !Removed check records a disappearance once; later samples that still lack the
            // name add no further transitions.
            if (!seen.Contains(name) && !history.Removed && history.LastEnabled is not null)
            {
                history.Transitions.Add(nowUtc);
                history.LastEnabled = null;
                history.Removed = true;
            }
        }

        var flaps = new List<ActionGateFlap>();
        // Transitions strictly older than the cutoff are dropped. A sample at t=100 s keeps one at
        // t=40 s and drops one at t=39 s.
        var cutoff = nowUtc - Window;
        // Ordinal sorting makes flap order deterministic. Histories are never deleted, so removed
        // capabilities keep being pruned here.
        foreach (var name in _histories.Keys.OrderBy(name => name, StringComparer.Ordinal))
        {
            var history = _histories[name];
            history.Transitions.RemoveAll(instant => instant < cutoff);
            if (history.Transitions.Count >= FlapThreshold)
                flaps.Add(
                    new ActionGateFlap(
                        name,
                        history.Transitions.Count,
                        FlapWindowSeconds,
                        "ACTION_GATE_FLAP",
                        ActionGateMessages.Flap(name, history.Transitions.Count, FlapWindowSeconds)));
        }

        return new ActionGateStatus(
            Reported: true,
            Code: null,
            Message: null,
            Capabilities: capabilities,
            Flaps: flaps);
    }

    private CapabilityHistory History(string capability)
    {
        if (!_histories.TryGetValue(capability, out var history))
        {
            history = new CapabilityHistory();
            _histories[capability] = history;
        }

        return history;
    }

    private sealed class CapabilityHistory
    {
        /// <summary>
        /// Null means the capability is currently removed.
        /// </summary>
        public bool? LastEnabled;

        /// <summary>Set by a disappearance: the next observation counts as a toggle.</summary>
        public bool Removed;

        /// <summary>
        /// Appended in sample order; only instants within the window survive pruning.
        /// </summary>
        public readonly List<DateTime> Transitions = new();
    }
}

/// <summary>
/// Supplies the bot's Ixlerix process's gate state: opens <see cref="EngineChannel"/> once for the
/// process's lifetime and samples the engine-published action-gate report on each call. Flap history
/// lives with this instance, so a new bot process starts from zero history.
///
/// An open/probe failure refuses further sampling and every later sample returns the same
/// <see cref="ActionGateStatus.Unavailable"/> reading; on a full channel close (client gone) the
/// channel is discarded so the next sample re-opens against a relaunched client - flap history survives,
/// only the channel is re-established.
/// </summary>
public sealed class ClientActionGateSource(int pid, TimeSpan? readyTimeout = null) : IDisposable
{
    private readonly int pid = pid;
    private readonly TimeSpan? readyTimeout = readyTimeout;
    private readonly ActionGateMonitor monitor = new();
    private EngineChannel? channel;
    private ActionGateStatus? refused;

    /// <summary>The owned long-lived channel once opened, so other readers can share it instead of
    /// opening a session of their own. Null until the first sample opened it, and after a close
    /// discards it.</summary>
    public EngineChannel? OwnedChannel => channel;

    public ActionGateStatus Sample(DateTime nowUtc)
    {
        // Once refused, the open is never retried; the same stored reading is returned for this
        // instance's lifetime.
        if (refused is { } plainUnavailable)
            return plainUnavailable;
        try
        {
            // The channel is opened lazily on the first sample.
            channel ??= EngineChannel.Open(pid, readyTimeout);
            // The filtered catches below must precede the unfiltered ChannelException catch, which
            // would otherwise take these codes.
            return monitor.Observe(channel.ActionGateState(), nowUtc);
        }
        catch (ChannelException closed) when (closed.Code == "CHANNEL_NOT_FOUND")
        {
            // Client closed: the process may be relaunched, so drop the channel rather than the bot's
            // whole gate identity (flap history is preserved across the re-open).
            channel = null;
            // Refused is not set, so the next sample attempts a fresh open.
            return Unavailable(closed);
        }
        catch (ChannelException unreported)
            // METADATA_UNAVAILABLE may be transient, so it is re-sampleable. Every OTHER channel failure
            // on an open channel is the channel failing: permanent for this process.
            when (unreported.Code == "METADATA_UNAVAILABLE")
        {
            // The channel is kept, and the next sample reads from it again.
            return Unavailable(unreported);
        }
        catch (ChannelException failure)
        {
            return Refuse(failure);
        }
        catch (Exception failure)
            // A failed open leaves no channel; refuse rather than retry the connect on every sample.
        {
            return Refuse(failure);
        }
    }

    /// <summary>
    /// For channel failures the truncated code precedes the exception message.
    /// </summary>
    private ActionGateStatus Unavailable(Exception failure) =>
        ActionGateStatus.Unavailable(
            "ACTION_GATE_UNAVAILABLE",
            ActionGateMessages.Unavailable(
                pid,
                failure is ChannelException channelFailure
                    ? $"{ErrorMessages.Truncate(channelFailure.Code)}: {channelFailure.Message}"
                    : failure.Message));

    private ActionGateStatus Refuse(Exception failure)
    {
        // A failed open/probe leaves the channel dead: release it rather than wait for process exit.
        channel?.Dispose();
        channel = null;
        refused = Unavailable(failure);
        return refused;
    }

    /// <summary>
    /// Only the channel is released; a refused source stays refused.
    /// </summary>
    public void Dispose()
    {
        channel?.Dispose();
        channel = null;
    }
}
