/*
 * Reads Mastery quest and champion state from a running game process and drives at most one
 * approved Mastery node unlock per quest day. MasteryAdvancedRead prints the quest rows and
 * catalog as JSON. MasteryUnlockCli.InspectNode prints a quote. Visit quotes, saves a reservation,
 * submits and reconciles through IClient. A per-account JSON state file records the submitted step
 * and whether it was resolved, so a later call on the same quest day reads back instead of
 * resubmitting; Report turns each outcome into a log line and an exit code.
 */
using System.Text.Json;
using ZentaTia.Engine;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class MasteryAdvancedRead
{
    /// <summary>
    /// Returns 0 after printing one JSON object with objectives and catalog; the listed read,
    /// access and argument failures print to standard error and return 1, and any other exception
    /// propagates.
    /// </summary>
    internal static int Inspect(int pid, long accountId, int? heroId = null)
    {
        try
        {
            using var client = new Client(pid, accountId);
            var (quests, catalog) = client.Read(heroId);
            Console.WriteLine(JsonSerializer.Serialize(
                new { objectives = quests, catalog }, ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidOperationException or ArgumentException)
        {
            Console.Error.WriteLine("MASTERY_INSPECT_UNAVAILABLE: " + ex.Message);
            return 1;
        }
    }

    private sealed class Client(int pid, long accountId) : PveActionClient(pid, accountId)
    {
        internal (QuestStateObservation[] Quests, MasteryCatalog Masteries) Read(int? heroId)
        {
            // A missing layout is fatal; the loader's error text is used when it gives one.
            var (layout, layoutError) = ArenaManifestLeg.TryLoad();
            if (layout is null) throw new IOException(layoutError ?? "The quest layout is unavailable.");
            // Taken before both reads and checked again afterwards, so output never mixes two UTC
            // days.
            var day = DateTime.UtcNow.Date;
            var quests = new QuestsReader(Memory).Read(
                Slot, layout, Digest, readFactionWarsConditions: false,
                readDungeonConditions: false, readDemonLordConditions: false, accountId: AccountId);
            var masteries = new MasteryCatalogReader(Memory).Read(
                Slot, GameBase, Digest, AccountId, heroId);
            // Rejects a partial quest list, a UTC midnight passed during the reads, or a changed
            // process instead of returning inconsistent data.
            if (quests.TotalCount != quests.Quests.Count || day != DateTime.UtcNow.Date || !SameProcess())
                throw new IOException("Mastery preflight lost the account, process or UTC day.");
            // Keeps rows with these category and prototype ids, then only those due at the next
            // UTC midnight; a read at 18:00 UTC keeps rows due at the following 00:00.
            var rows = quests.Quests
                .Where(static row => row.CategoryId == 16 && row.PrototypeId == 5366000)
                .Select(QuestStateObservation.FromReader)
                .Where(row => row.TimeDeadlineUtc == day.AddDays(1))
                .ToArray();
            return (rows, masteries);
        }
    }
}

internal static class MasteryUnlockCli
{
    /// <summary>
    /// Sends only a quote step, never a submission, and prints the reply; failures in the client,
    /// channel or serialisation report blocked and return 3.
    /// </summary>
    internal static int InspectNode(int pid, long accountId, MasteryApproval approval)
    {
        try
        {
            using var client = new Client(pid, accountId);
            Console.WriteLine(JsonSerializer.Serialize(
                client.Step(new MasteryStep("quote", accountId, approval, null)),
                ActivityJson.StrictCamelCase));
            return 0;
        }
        catch (Exception error) when (Unavailable(error))
        {
            return Report(Console.Out, "blocked", error.Message);
        }
    }

    /// <summary>Visits the one approved node, durably reserving the matching submission before
    /// spending a scroll; exact raw settlement alone credits the attempt.</summary>
    internal static int Visit(
        IClient client, string root, MasteryApproval approval, int questId,
        Func<bool> paused, Action<int> delay, TextWriter log, bool readbackOnly = false)
    {
        if (paused() || !approval.Valid)
            return Report(log, "noop", "Mastery unlock is paused or disabled.");
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, $"{client.AccountId}.mastery.json");
        // Opened with FileShare.None and held until Visit returns, so a concurrent Visit for the
        // same account and root throws IOException instead of racing on the state file.
        using var gate = new FileStream(path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // Ticks of the next UTC midnight; this deadline identifies the current quest day for
        // quests and reservations alike.
        var today = client.UtcNow.Date.AddDays(1).Ticks;
        if (File.Exists(path))
        {
            var saved = JsonSerializer.Deserialize<Day>(File.ReadAllBytes(path), ActivityJson.StrictCamelCase);
            // A file that is not an approved submit step for this account, or is dated after the
            // current quest day, throws IOException, which Visit does not catch.
            if (saved?.Target?.Valid is not true || saved.Target.Step != "submit" ||
                saved.Target.Reservation is not { } reserved || saved.Target.AccountId != client.AccountId ||
                reserved.Deadline > today)
                throw new IOException("The saved Mastery attempt history is invalid.");
            // A reservation for today gets one readback instead of a new submission. Earlier days,
            // and readback-only calls for another quest, fall through.
            if (reserved.Deadline == today && !(readbackOnly && reserved.QuestId != questId))
                return saved.Resolved ? Report(log, "noop", "Today's approved Mastery attempt is resolved.")
                    : Reconcile(client, path, saved, delay, log, wait: false);
        }
        if (readbackOnly)
            return Report(log, "noop", "There is no saved Mastery attempt for this quest day.");
        var quest = client.ReadQuest();
        // The quest must be incomplete, the one the caller named, and due at the same midnight.
        if (quest is null || quest.Complete || quest.Id != questId || quest.Deadline.Ticks != today)
            return Report(log, "noop", "The selected Mastery quest is no longer open.");
        var catalog = client.Catalog(approval.HeroId);
        // The champion must be present, the node unopened for it and listed in the catalog.
        if (catalog.Hero is not { } hero || hero.OpenedNodes.Contains(approval.NodeId) ||
            !catalog.Nodes.Any(node => node.Id == approval.NodeId))
            return Report(log, "noop", "The selected champion or unopened node is unavailable.");
        var request = new MasteryStep("quote", client.AccountId, approval, null);
        MasteryReply reply;
        // Only a precondition refusal is a no-op here; other channel failures propagate.
        try { reply = client.Step(request); }
        catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
        { return Report(log, "noop", "Raid refused the Mastery prerequisites. " + error.Message); }
        // The reply must echo this exact request, and Approve must seal a submit step from this
        // quote, quest and catalog; otherwise nothing is written.
        if (reply.Target != request || reply.State != "quoted" ||
            MasteryUnlock.Approve(client.AccountId, approval, quest, catalog, reply.Quote) is not { } sealed_)
            return Report(log, "noop", "The approved node cannot settle the current Mastery quest at the quoted price.");
        if (paused())
            return Report(log, "noop", "Mastery unlock paused before submission.");
        // Saved before sending, so a crash or lost reply after the server call still leaves a
        // record that later calls reconcile rather than resubmit.
        var pending = new Day(sealed_, false);
        Save(path, pending);
        // Nothing was sent yet, so the reservation is removed.
        if (paused())
        {
            File.Delete(path);
            return Report(log, "noop", "Mastery unlock paused before submission.");
        }
        try
        {
            // Only a precondition refusal deletes the reservation; an odd reply or other failure
            // keeps it and reports held (exit 1).
            var result = client.Step(sealed_);
            if (result is not { State: "submitted" } || result.Target != sealed_)
                return Report(log, "held", "The Mastery submission is reserved while its outcome is unverified.");
        }
        catch (ChannelException error) when (error.Code == "NAV_PRECONDITION_UNMET")
        { File.Delete(path); return Report(log, "noop", "Raid refused the Mastery before submission. " + error.Message); }
        catch (Exception error) when (Unavailable(error))
        { return Report(log, "held", "Mastery submission awaits readback. " + error.Message); }
        return Reconcile(client, path, pending, delay, log, wait: true);
    }

    /// <summary>
    /// Marks the day resolved only when fresh quest and champion reads prove a credit or a full
    /// rollback; every other path returns held and leaves the file unresolved.
    /// </summary>
    private static int Reconcile(
        IClient client, string path, Day day, Action<int> delay, TextWriter log, bool wait)
    {
        var sealed_ = day.Target;
        var reservation = sealed_.Reservation!;
        // Identical to the sealed step except for Step.
        var read = sealed_ with { Step = "inspect" };
        try
        {
            // With wait, up to 60 reads with 59 delays of 250 ms between them, about 14.75 s;
            // without wait, one read.
            for (var attempt = 0; attempt < (wait ? 60 : 1); attempt++)
            {
                var reply = client.Step(read);
                // A reply for another step or quote ends the loop as held, as do absent and
                // unknown states.
                if (reply.Target != read || reply.Quote != reservation.Quote)
                    break;
                if (reply.State is "absent" or "unknown")
                    break;
                // A final state counts only after re-reading quest and champion; Settled decides
                // whether the unlock was credited.
                if (reply.State is "succeeded" or "failed")
                {
                    var quest = client.ReadQuest();
                    var hero = client.Catalog(sealed_.Approval.HeroId).Hero;
                    if (MasteryUnlock.Settled(sealed_, reply, hero, quest))
                    {
                        Save(path, day with { Resolved = true });
                        return Report(log, "credited",
                            $"Champion {sealed_.Approval.HeroId} unlocked node {sealed_.Approval.NodeId}; quest {quest!.Count}/{quest.Required}.");
                    }
                    // A failure counts as refused only if champion, opened nodes, scrolls and
                    // quest progress equal the reserved quote exactly; any difference keeps
                    // polling.
                    if (reply.State == "failed" && hero is not null &&
                        hero.HeroId == sealed_.Approval.HeroId &&
                        hero.HeroTypeId == reservation.Quote.HeroTypeId &&
                        hero.ResetCount == reservation.Quote.ResetCount &&
                        MasteryUnlockQuote.EncodeNodes(hero.OpenedNodes) == reservation.Quote.Opened &&
                        MasteryScrolls.From(hero.Scrolls) == reservation.Quote.Scrolls &&
                        quest is { Complete: false } &&
                        quest.Id == reservation.QuestId &&
                        quest.Deadline.Ticks == reservation.Deadline &&
                        quest.Kind == reservation.Kind &&
                        quest.Count == reservation.Before &&
                        quest.Required == reservation.Required)
                    {
                        Save(path, day with { Resolved = true });
                        return Report(log, "refused", "Raid rejected the unlock and rolled back the node, scrolls and quest.");
                    }
                }
                if (wait && attempt < 59) delay(250);
            }
        }
        catch (Exception error) when (Unavailable(error))
        { return Report(log, "held", "Mastery readback is unavailable. " + error.Message); }
        return Report(log, "held", "The saved Mastery attempt awaits a server result, the exact node and scrolls, and quest readback.");
    }

    /// <summary>
    /// Writes a sibling .tmp file and moves it over the target, so the state file is swapped for a
    /// fully written copy, not rewritten in place.
    /// </summary>
    private static void Save(string path, Day day)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(day, ActivityJson.StrictCamelCase));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Exception types treated as an unavailable process, channel or state file; other exceptions
    /// propagate.
    /// </summary>
    private static bool Unavailable(Exception error) =>
        error is IOException or InvalidOperationException or UnauthorizedAccessException
            or ChannelException or JsonException or System.ComponentModel.Win32Exception;

    private static int Report(TextWriter log, string state, string detail)
    {
        log.WriteLine("mastery-unlock: status=" + state + " " + detail);
        // Exit codes: blocked 3, held 1, and 0 for noop, credited, refused or any other state.
        return state switch { "blocked" => 3, "held" => 1, _ => 0 };
    }

    /// <summary>
    /// Persisted state: the sealed submit step with its reservation, and whether its outcome is
    /// settled.
    /// </summary>
    private sealed record Day(MasteryStep? Target, bool Resolved);

    /// <summary>
    /// Visit and Reconcile reach the game only through this interface, so another implementation
    /// can supply time, quest, catalog and steps.
    /// </summary>
    internal interface IClient
    {
        long AccountId { get; }
        DateTime UtcNow { get; }
        MasteryUnlock.Quest? ReadQuest();
        MasteryCatalog Catalog(int heroId);
        MasteryReply Step(MasteryStep target);
    }

    private sealed class Client(int pid, long accountId, DateTime? expectedStart = null)
        : PveActionClient(pid, accountId, expectedStart), IClient
    {
        public DateTime UtcNow => DateTime.UtcNow;

        public MasteryUnlock.Quest? ReadQuest()
        {
            var (layout, layoutError) = ArenaManifestLeg.TryLoad();
            if (layout is null) throw new IOException(layoutError ?? "The quest layout is unavailable.");
            // Yields null when UTC midnight passes during the read or the process changed, which
            // Visit reports as a closed quest.
            var read = UtcNow;
            var quests = new QuestsReader(Memory).Read(
                Slot, layout, Digest, readFactionWarsConditions: false,
                readDungeonConditions: false, readDemonLordConditions: false, accountId: AccountId);
            return UtcNow.Date != read.Date || !SameProcess()
                ? null : MasteryUnlock.ReadQuest(quests, read);
        }

        public MasteryCatalog Catalog(int heroId)
        {
            var catalog = new MasteryCatalogReader(Memory).Read(
                Slot, GameBase, Digest, AccountId, heroId);
            if (!SameProcess()) throw new IOException("Raid process changed during Mastery verification.");
            return catalog;
        }

        public MasteryReply Step(MasteryStep target)
        {
            // Checked before sending, so no step goes to a process other than the one that was
            // read.
            if (!SameProcess()) throw new IOException("Raid process changed during Mastery verification.");
            return Channel.MasteryUnlockStep(target);
        }
    }
}
