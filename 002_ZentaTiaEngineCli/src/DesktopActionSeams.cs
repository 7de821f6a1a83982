/*
 * Bundles two delegates: one returns a fresh client observation, another invokes desktop actions.
 */
using System.Buffers;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

public sealed record DesktopActionSeams(
    Func<int, ClientObservation> FreshRead,
    Func<DesktopActionRequest, int?, int> Invoke);
