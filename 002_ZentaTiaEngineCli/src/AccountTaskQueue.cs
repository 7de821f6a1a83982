namespace ZentaTia.Engine.Cli;

/// <summary>
/// One account's deferred background tasks, keyed so a task queued again on every inspection
/// stays one entry. Runs one task at a time, in queue order, on the caller's thread.
/// </summary>
public sealed class AccountTaskQueue
{
    private readonly List<(string Key, Action Task, int Pass)> _entries = new();
    private int _pass;

    /// <summary>Queues <paramref name="task"/> under <paramref name="key"/>; a key already queued keeps
    /// its place and takes the newer task.</summary>
    public void Enqueue(string key, Action task)
    {
        int index = _entries.FindIndex(entry => entry.Key == key);
        if (index >= 0)
            _entries[index] = (key, task, _pass);
        else
            _entries.Add((key, task, _pass));
    }

    /// <summary>
    /// Runs the first queued task that <paramref name="isOwnedTask"/> admits (every task when null).
    /// A task is stale once a run pass has gone by since it was queued; with
    /// <paramref name="allowStaleState"/> false only tasks queued since the last pass may run.
    /// Returns whether a task ran. A task that throws is dropped and the exception propagates.
    /// </summary>
    public bool RunNext(bool allowStaleState = true, Func<string, bool>? isOwnedTask = null)
    {
        int pass = _pass++;
        int index = _entries.FindIndex(entry =>
            (allowStaleState || entry.Pass == pass) && (isOwnedTask is null || isOwnedTask(entry.Key)));
        if (index < 0)
            return false;
        Action task = _entries[index].Task;
        _entries.RemoveAt(index);
        task();
        return true;
    }
}
