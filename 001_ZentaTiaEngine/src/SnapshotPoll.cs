namespace ZentaTia.Engine;

using ZentaTia.GameRead;

/// <summary>Bounded re-poll of a read that failed TRANSIENTLY: a scene
/// transition mid-read (state-read-failed) or a singleton not yet
/// resolved this early in the run (layout-unavailable). Apply an SDK
/// command to the returned observation if you need the FRESH snapshot,
/// never the one from before the retry.</summary>
public static class SnapshotPoll
{
  /// <summary>
  /// Exact, case-sensitive match. Any other status, including null, ends the polling.
  /// </summary>
  internal static bool IsTransient(ClientObservation observation) =>
    observation.Status is "state-read-failed" or "layout-unavailable";

  /// <summary><paramref name="read"/> is invoked once up front, then
  /// re-polled while the result IsTransient, up to <paramref name="attempts"/>
  /// extra attempts. Out of retries the LAST observation is returned
  /// even if still transient, so the caller's defer/repair branch
  /// reports exactly what happened. <paramref name="delay"/> is
  /// injectable (real Thread.Sleep by default) so a test can prove the
  /// loop polls with NO wall time spent.</summary>
  public static ClientObservation Read(
    Func<ClientObservation> read, Action<string>? log = null,
    int attempts = 4, int delayMilliseconds = 500,
    Action<int>? delay = null)
  {
    delay ??= Thread.Sleep;
    var obs = read();
    // The increment clause re-reads after each delay. That gives at most retries + 1 reads and
    // retries delays: 5 reads and 2 seconds asleep by default. Zero or negative retries means a
    // single read.
    for (var attempt = 0;
      IsTransient(obs) && attempt < attempts;
      obs = read(), attempt++)
    {
      log?.Invoke(
        $"Snapshot read failed transiently ({obs.Status}: "
        + $"{obs.Detail ?? "no detail"}); re-polling "
        + $"{attempt + 1}/{attempts}.");
      delay(delayMilliseconds);
    }
    return obs;
  }

  public static ClientObservation Read(Func<ClientObservation> read, int readRetries, int retryDelayMilliseconds) => Read(read, null, readRetries, retryDelayMilliseconds);
}
