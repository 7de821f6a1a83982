/*
 * Serves one desktop action per process. Run(TextReader) reads a bounded request, ParseRequest
 * turns it into a DesktopActionRequest or a RequestInvalid refusal (exit 2), and Run(request,
 * seams) then takes a fresh read, checks PID, session start, account and game build with
 * ValidateIdentity, and only then invokes the action. For quest-claim, ResolveClaimPrototype takes
 * the row's prototype id from that same read, and RunClaimInProcess stages plan and hold files in
 * a temp directory before running the claim. Process environment variables are shared state, and
 * each one set here is restored in a finally.
 */
using System.Globalization;
using System.Text.Json;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

/// <summary>
/// The one-shot desktop action channel: the desktop face's
/// typed entry into the Engine's session seams.
///
/// One request arrives on standard input, one action runs, and the process ends.
/// The request names the action, the client process id, the session start instant
/// and the account; the seams then re-establish all three against a fresh external
/// read before any action runs, and the action runs only if every identity check
/// holds. A malformed request is a <c>CODE: reason</c> line on standard error with
/// exit code 2; identity refusals and results are written to the log.
/// </summary>
public static class DesktopActionCli
{
    /// <summary>The validated-state status the session manager also accepts.</summary>
    private const string ValidatedStatus = "candidate-state-validated";

    /// <summary>How much request text the helper reads.</summary>
    public const int MaxRequestChars = 65536;

    /// <summary>
    /// Parses the activation instant from an environment variable with the invariant culture and
    /// RoundtripKind, so an offset or Z in the text is kept; an unset variable or text that fails
    /// to parse yields null rather than throwing.
    /// </summary>
    internal static DateTimeOffset? ActivationStartedUtc
    {
        get
        {
            return DateTimeOffset.TryParse(
                Environment.GetEnvironmentVariable("ZENTATIA_ACTIVATED_UTC"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var value) ? value : null;
        }
    }

    /// <summary>The action names this helper writes (the manager spells its own copies; the
    /// two sides meet at the request's <c>action</c> member).</summary>
    public static class Actions
    {
        /// <summary>
        /// Each constant is the exact wire spelling, compared ordinally against the request's
        /// action member, so changing one changes what the request writer must send.
        /// </summary>
        public const string IronTwins = "iron-twins";
        public const string IronTwinsFinish = "iron-twins-finish";
        public const string MultibattleRewards = "multibattle-rewards";
        public const string ClassicArenaFarm = "classic-arena-farm";
        public const string CampaignDaily = "campaign-daily";
        public const string TavernUpgrade = "tavern-upgrade";
        public const string ArtifactUpgrade = "artifact-upgrade";
        public const string GearAscension = "gear-ascension";
        public const string GlyphApply = "glyph-apply";
        public const string WeeklyClanBoss = "weekly-clan-boss";
        public const string PostFightGearSell = "post-fight-gear-sell";
        public const string SummonChampions = "summon-champions";
        public const string MarketShards = "market-shards";
        public const string QuestClaim = "quest-claim";
        public const string QuestClaimAll = "quest-claim-all";
        public const string LoyaltyReward = "loyalty-reward";
        public const string CloseOffers = "close-offers";
        public const string ReturnBastion = "return-bastion";
        public const string ShopRewards = "shop-rewards";
        public const string PlaytimeRewards = "playtime-rewards";
        public const string GemMine = "gem-mine";
        public const string ClassicArenaWeekly = "classic-arena-weekly";
        public const string TagArenaWeekly = "tag-arena-weekly";
        public const string DoomTowerBlock = "doom-tower-block";
        public const string DoomTowerProgression = "doom-tower-progression";
        public const string DoomTowerReconcile = "doom-tower-reconcile";
        public const string DoomTowerSilver = "doom-tower-silver";
        public const string DoomTowerSecretRoom = "doom-tower-secret-room";
        public const string DemonLordFight = "demon-lord-fight";
        public const string DemonLordDaily = "demon-lord-daily";
        public const string TagArenaFarm = "tag-arena-farm";
        public const string LiveArenaMatch = "live-arena-match";
        public const string GrimForestDaily = "grim-forest-daily";
        public const string CursedCityDaily = "cursed-city-daily";
        public const string FactionWarsDaily = "faction-wars-daily";
        public const string DungeonReplay = "dungeon-replay";
        public const string ForgeCraft = "forge-craft";

        /// <summary>
        /// IsKnown and the error text in ParseRequest read this array, so a declared constant that
        /// is not listed here is refused as unknown; the listing order only sets the order the
        /// names appear in that error message.
        /// </summary>
        public static readonly string[] All =
        [
            IronTwins, IronTwinsFinish, MultibattleRewards, ClassicArenaFarm, CampaignDaily, TavernUpgrade,
            ArtifactUpgrade, GearAscension, GlyphApply, WeeklyClanBoss, PostFightGearSell, SummonChampions,
            MarketShards,
            QuestClaim, QuestClaimAll, CloseOffers, ReturnBastion, LoyaltyReward, ShopRewards, PlaytimeRewards, GemMine,
            ClassicArenaWeekly, TagArenaWeekly, DoomTowerBlock, DoomTowerProgression,
            DoomTowerReconcile, DoomTowerSilver, DoomTowerSecretRoom,
            DemonLordFight, DemonLordDaily, TagArenaFarm, LiveArenaMatch, GrimForestDaily, CursedCityDaily,
            FactionWarsDaily,
            DungeonReplay,
            ForgeCraft
        ];

        /// <summary>Known means supported by this helper, not merely reserved.</summary>
        public static bool IsKnown(string action) =>
            Array.Exists(All, known => StringComparer.Ordinal.Equals(known, action));
    }

    /// <summary>
    /// Refusal codes carried by ChannelException and written as the CODE: reason prefix; Run maps
    /// BuildUnadmitted and ProfileUnreadable to exit 3, while the other identity and claim refusals
    /// exit 1.
    /// </summary>
    public static class Codes
    {
        public const string RequestInvalid = "ACTION_REQUEST_INVALID";
        public const string ClientUnavailable = "ACTION_CLIENT_UNAVAILABLE";
        public const string ReadStateInvalid = "ACTION_READ_STATE_INVALID";
        public const string SessionMismatch = "ACTION_SESSION_MISMATCH";
        public const string AccountMismatch = "ACTION_ACCOUNT_MISMATCH";
        public const string ProfileUnreadable = "ACTION_PROFILE_UNREADABLE";
        public const string BuildUnadmitted = "ACTION_BUILD_UNADMITTED";
        public const string QuestNotFound = "ACTION_QUEST_NOT_FOUND";
        public const string ClaimUnavailable = "ACTION_CLAIM_UNAVAILABLE";
    }

    // -- serving: stdin request -> exit code ------------------------------------------

    public static int Run(TextReader stdin)
    {
        DesktopActionRequest request;
        try
        {
            // The session manager writes one request and closes its end, so a reader runs to
            // the close. The bound refuses an oversized request; no action can result from it.
            char[] text = new char[MaxRequestChars + 1];
            // ReadBlock keeps reading until the buffer is full or the input ends, and the buffer
            // holds one character more than the limit. A request of exactly 65536 characters reads
            // 65536 and is parsed; a longer one reads 65537, and ParseRequest refuses it by length
            // without the rest of the input being read.
            int read = stdin.ReadBlock(text, 0, text.Length);
            request = ParseRequest(new string(text, 0, read));
        }
        catch (ChannelException refusal)
        {
            // Only ChannelException is caught, which ParseRequest raises for every validation
            // refusal; it goes to standard error rather than the log because no request was
            // accepted.
            Console.Error.WriteLine(refusal.Code + ": " + refusal.Message);
            return 2;
        }
        // The production seams bind to the PID the request named; that PID is checked again
        // against the fresh read before anything runs.
        return Run(request, ProductionSeams(request.Pid));
    }

    // -- the flow seam (tests drive it with synthetic reads and action hooks) ---------

    public static int Run(DesktopActionRequest request, DesktopActionSeams seams, TextWriter? log = null)
    {
        // Tests pass their own writer; without one the log goes to standard output.
        log ??= Console.Out;
        log.WriteLine(
            $"desktop-action: '{request.Action}' requested on PID {request.Pid} " +
            $"for account {request.AccountId} (started {request.StartedUtc:O}).");
        // weekly-clan-boss passes ParseRequest with its approval and squads, but it is stopped
        // here before any read or attach and returns 3, the same code used for the channel control
        // outcomes.
        if (request.Action == Actions.WeeklyClanBoss)
        {
            log.WriteLine(
                "WEEKLY_CLAN_BOSS_DISABLED: Hydra and Chimera automation is disabled.");
            return 3;
        }

        // 1. Identity, established on a FRESH read. A timed-out or unusable read
        //    invokes nothing: re-establishing the session against evidence that no
        //    longer exists is not positive identification.
        ClientObservation freshRead;
        try
        {
            // The seam receives the request's PID; the production seam uses the PID that
            // ProductionSeams captured.
            freshRead = seams.FreshRead(request.Pid);
        }
        catch (Exception failure)
        {
            // Any exception from the read, not only IOException, ends the run with exit 1 before
            // identity is checked; ErrorMessages.Truncate shortens the message before it is
            // logged.
            log.WriteLine(
                $"{Codes.ClientUnavailable}: the fresh external read failed before any action " +
                $"({ErrorMessages.Truncate(failure.Message)}).");
            return 1;
        }

        try
        {
            // Returns normally only when every check holds and throws ChannelException for each
            // refusal, so reaching step 2 means the read matched the request.
            ValidateIdentity(request, freshRead);
        }
        catch (ChannelException refusal)
        {
            log.WriteLine(refusal.Code + ": " + refusal.Message);
            // Build and profile refusals concern the deployed action profile rather than this
            // client's identity, so they also emit a ChannelControlFailure outcome line and exit
            // 3; PID, state, session and account refusals exit 1 with only the coded line.
            if (refusal.Code is Codes.BuildUnadmitted or Codes.ProfileUnreadable)
            {
                log.WriteLine(DesktopActionOutcome.ChannelControlFailure(
                    request.Action, refusal.Code, refusal.Message));
                return 3;
            }
            return 1;
        }

        // 2. The claim's plan cannot be constructed without its row's own prototype
        //    id. When the read lacks that row, NO plan is handed on — and the read is
        //    never shipped in exchange for one (daemon ruling).
        int? claimPlanPrototypeId = null;
        // Only quest-claim resolves a prototype; for every other action the value stays null and
        // the invoke seam ignores it.
        if (request.Action == Actions.QuestClaim)
        {
            try
            {
                // QuestId is non-null here because ParseRequest refuses a quest-claim without
                // questId.
                claimPlanPrototypeId = ResolveClaimPrototype(freshRead, request.QuestId!.Value);
            }
            catch (ChannelException refusal)
            {
                log.WriteLine(refusal.Code + ": " + refusal.Message);
                return 1;
            }
            log.WriteLine(
                $"desktop-action: claim target quest {request.QuestId} reads prototype {claimPlanPrototypeId} " +
                "on the validated fresh read; the plan is constructed from it, never guessed.");
        }

        // 3. The action. A channel attach that failed before any gameplay command is
        //    reported as a channel control outcome, not as a dead helper.
        var attach = new EngineChannel.AttachAttempt(request.Pid) { RewardAccountId = request.AccountId };
        // The attach attempt is created before the action and disposed in the outer finally
        // whatever happens; after the invoke, its Opened, Failure and RewardGearCount are read to
        // classify the result.
        try
        {
            int exit;
            {
                try
                {
                    // Exceptions other than the recorded attach failure are not caught here; they
                    // leave Run after the gear reward line and the disposal have run.
                    exit = InvokeWithRequestEnvironment(request, claimPlanPrototypeId, seams);
                }
                catch (ChannelException attachFailure) when (!attach.Opened && ReferenceEquals(attach.Failure, attachFailure))
                {
                    // The filter catches only the very exception instance the attach attempt
                    // recorded as its failure while still unopened; it becomes exit 1 here and is
                    // then turned into 3 with advice below.
                    exit = 1;
                }
                finally
                {
                    // A recognized automatic reward persists even when later
                    // work in the same request stops.
                    if (attach.RewardGearCount > 0)
                    {
                        // Because this sits in the finally, the gear reward outcome is logged even
                        // when the invoke threw and its exception is still propagating.
                        log.WriteLine(DesktopActionOutcome.GearReward(
                            request.AccountId, attach.RewardGearCount));
                    }
                }
                // A nonzero exit with an unopened channel and a recorded failure means no gameplay
                // command went out, so the result is reported as a channel control failure with
                // exit 3 instead of the action's own code. Example: the action returns 1 after a
                // CHANNEL_NOT_FOUND failure, so the log gets the failure message plus the
                // wait-to-attach advice, and the run exits 3.
                if (exit != 0 && !attach.Opened && attach.Failure != null)
                {
                    // Maps the failure code to user advice. Codes not listed get the generic
                    // restart advice, and the codes in the empty group keep only the failure
                    // message.
                    string detail = attach.Failure.Code switch
                    {
                        "CHANNEL_NOT_FOUND" =>
                            "Wait for Ixlerix to attach. If this persists, launch Ixlerix with this Raid window open.",
                        "VERSION_MISMATCH" or "CHANNEL_FAULT" =>
                            "Restart this Raid window and launch Ixlerix with the current build so the helper and engine match.",
                        "CHANNEL_OWNER_SELF" =>
                            "Ixlerix restarts its action engine automatically. If this recurs, restart this Raid window.",
                        // Do not advertise reconnection while a killed endpoint listener
                        // still owns the only one-connection launch capability.
                        "CHANNEL_IN_USE" or "CHANNEL_OWNER_ACCESS_DENIED" or "CHANNEL_ATTACH_UNRESPONSIVE" or
                        "CHANNEL_OWNER_UNVERIFIED" or "CHANNEL_ATTACH_INCOMPLETE" or "CHANNEL_ACCESS_DENIED" => "",
                        _ => "If this persists, restart this Raid window and let Ixlerix reconnect."
                    };
                    // An empty detail drops the extra space; in both forms the sentence stating
                    // that no gameplay command was sent is appended.
                    string lifecycle = detail.Length == 0
                        ? attach.Failure.Message + " No gameplay command was sent."
                        : attach.Failure.Message + " " + detail + " No gameplay command was sent.";
                    // The same lifecycle text goes both to the coded log line and into the
                    // structured outcome line.
                    log.WriteLine(attach.Failure.Code + ": " + lifecycle);
                    log.WriteLine(DesktopActionOutcome.ChannelControlFailure(
                        request.Action, attach.Failure.Code, lifecycle));
                    exit = 3;
                }
            }
            // Logged for each run that reaches this point, including exit 3 after an attach
            // failure; runs that returned earlier or threw do not log it.
            log.WriteLine($"desktop-action: '{request.Action}' finished with exit code {exit}.");
            return exit;
        }
        finally
        {
            // Disposal runs after the return value is fixed, and also when an exception leaves the
            // invoke.
            attach?.Dispose();
        }
    }

    /// <summary>
    /// Environment variables are process-wide, so both prior values are captured before any change
    /// and written back in the finally; restoring a null prior value removes the variable again.
    /// </summary>
    private static int InvokeWithRequestEnvironment(
        DesktopActionRequest request, int? prototypeId, DesktopActionSeams seams)
    {
        // Read before the try so the finally always has the value to restore, even if setting a
        // variable throws.
        string? previousSession = Environment.GetEnvironmentVariable("ZENTATIA_SESSION");
        string? previousIronTwins = Environment.GetEnvironmentVariable("IXLERIX_IRON_TWINS_SUNDAY_KEYS");
        try
        {
            // The session variable is changed only when the request carried botSession; otherwise
            // the value already in the process stays visible to the action.
            if (request.BotSession != null)
            {
                Environment.SetEnvironmentVariable("ZENTATIA_SESSION", request.BotSession);
            }
            // Only iron-twins sets the Sunday-keys variable: 1 when sundayKeys was true, 0 when it
            // was false or absent.
            if (request.Action == Actions.IronTwins)
            {
                Environment.SetEnvironmentVariable(
                    "IXLERIX_IRON_TWINS_SUNDAY_KEYS",
                    request.SundayKeys == true ? "1" : "0");
            }
            // The seam runs with this request's values in place, and the finally restores them
            // whether it returns or throws.
            return seams.Invoke(request, prototypeId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENTATIA_SESSION", previousSession);
            Environment.SetEnvironmentVariable("IXLERIX_IRON_TWINS_SUNDAY_KEYS", previousIronTwins);
        }
    }

    /// <summary>
    /// The production seams: a fresh polled observation of the bound client, and the
    /// named in-process action seams, all run in this process on the validated PID.
    /// </summary>
    public static DesktopActionSeams ProductionSeams(int pid) => new(
        FreshRead: _ =>
        {
            // The FreshRead lambda discards its own argument and uses the pid captured by
            // ProductionSeams, asking ActionSources for that PID's source on each read.
            var source = ActionSources.For(pid);
            // ReadFresh polls this delegate, and its progress lines go to standard output through
            // Console.WriteLine.
            return ReadFresh(() =>
            {
                // Each poll attempt calls Serve once. A client that is gone, or an outcome with no
                // snapshot, raises IOException; if that leaves ReadFresh, Run reports it as a
                // failed fresh read.
                var outcome = source.Serve();
                if (outcome.Gone || outcome.Snapshot is null)
                {
                    throw new IOException($"the bound client is gone (PID {pid}).");
                }
                // Only the snapshot's State is returned; it is the observation that
                // ValidateIdentity checks.
                return outcome.Snapshot.State;
            }, Console.WriteLine);
        },
        Invoke: (request, prototypeId) => request.Action switch
        {
            Actions.IronTwins => IronTwinsCli.Run(
                request.Pid, request.AccountId,
                startSoloSession: false, sweepSoloStages: false,
                serveTickets: false, claimFreeWishes: false, purchaseBought: false,
                sundayKeys: true,
                squad: request.IronTwinsSquad),
            Actions.IronTwinsFinish or Actions.MultibattleRewards =>
                MultibattleRewardsCli.Run(request.Pid, request.AccountId),
            Actions.ClassicArenaFarm =>
                ClassicArenaCli.Run(
                    request.Pid,
                    request.AccountId,
                    request.ArenaPolicy,
                    request.ExcludedOpponentIds,
                    request.ArenaSquad),
            Actions.TagArenaFarm =>
                TagArenaCli.Run(
                    request.Pid,
                    request.AccountId,
                    request.TagArenaPolicy,
                    request.ArenaSquad),
            Actions.LiveArenaMatch =>
                LiveArenaCli.Run(request),
            Actions.CampaignDaily => CampaignQuestCli.Run(
                request.Pid, request.AccountId, simulate: false, log: Console.WriteLine,
                submit: true, heroIds: request.CampaignHeroIds,
                squad: request.BattleSquads?.Single()),
            Actions.TavernUpgrade => TavernUpgradeCli.Run(
                request.Pid, request.AccountId, simulate: false, log: Console.WriteLine),
            Actions.ArtifactUpgrade => ArtifactUpgradeCli.Run(
                request.Pid, request.AccountId, inspectOnly: false, outcome: Console.WriteLine,
                // Allowance is separate from action identity.
                accessory: request.AccessoryUpgrade
                    ? new ArtifactUpgrade.AccessoryApproval(
                        request.AccountId, request.QuestId!.Value,
                        FrameJson.MaxWireInteger)
                    : null),
            Actions.PostFightGearSell => PostFightGearCli.Run(
                request.Pid,
                request.AccountId,
                simulate: false,
                freshObservation: null,
                log: Console.WriteLine,
                sellRequested: true),
            Actions.SummonChampions => SummonChampionsCli.Standalone(
                request.Pid, request.AccountId, simulate: false, log: Console.WriteLine),
            Actions.MarketShards => MarketShardsCli.Run(
                request.Pid, request.AccountId, simulate: false,
                nowUtc: request.StartedUtc),
            Actions.LoyaltyReward =>
                LoyaltyRewardCli.Run(request.Pid, request.AccountId, simulate: false),
            Actions.ShopRewards =>
                ShopRewardsCli.Run(request.Pid, request.AccountId, simulate: false),
            Actions.PlaytimeRewards =>
                PlaytimeRewardsCli.Run(request.Pid, request.AccountId, simulate: false),
            Actions.GemMine =>
                GemMineCli.Run(request.Pid, request.AccountId, simulate: false, nowUtc: request.StartedUtc),
            Actions.ClassicArenaWeekly => ArenaWeeklyRewardsCli.Run(
                request.Pid, request.AccountId, mode: "classic", inspectOnly: false,
                expectedStartedUtc: request.StartedUtc),
            Actions.TagArenaWeekly => ArenaWeeklyRewardsCli.Run(
                request.Pid, request.AccountId, mode: "tag", inspectOnly: false,
                expectedStartedUtc: request.StartedUtc),
            Actions.CloseOffers =>
                CloseOffersCli.Run(request.Pid, request.AccountId, simulate: false),
            Actions.ReturnBastion => BastionRecoveryCli.Run(request),
            Actions.DoomTowerBlock =>
                DoomTowerBlockCli.Run(request.Pid, request.AccountId,
                    false, false, false, false, false, false,
                    request.BattleSquads?.Single()),
            Actions.DoomTowerProgression =>
                DoomTowerBlockCli.Run(request.Pid, request.AccountId,
                    false, false, false, true, true, false,
                    request.BattleSquads?.Single()),
            Actions.DoomTowerReconcile =>
                DoomTowerBlockCli.Run(request.Pid, request.AccountId,
                    false, false, false, false, false, true,
                    null),
            Actions.DoomTowerSilver =>
                DoomTowerBlockCli.Run(request.Pid, request.AccountId,
                    false, false, true, false, false, false,
                    request.BattleSquads?.Single()),
            Actions.DoomTowerSecretRoom =>
                DoomTowerRoomCli.Run(request.Pid, request.AccountId,
                    simulate: false, single: request.BattleSquads?.Single()),
            Actions.DemonLordFight =>
                DemonLordFightCli.Run(request),
            Actions.DemonLordDaily =>
                DemonLordDailyCli.Run(request),
            Actions.GrimForestDaily =>
                GrimForestDailyCli.RunDesktopAction(request),
            Actions.CursedCityDaily =>
                CursedCityDailyCli.Run(request),
            Actions.FactionWarsDaily =>
                FactionWarsCli.Run(request),
            Actions.DungeonReplay =>
                DungeonReplayCli.Run(request),
            Actions.ForgeCraft =>
                ForgeCraftCli.Run(request),
            Actions.GearAscension =>
                GearAscensionCli.Run(request),
            Actions.GlyphApply =>
                GlyphApplyCli.Run(request),
            Actions.QuestClaim => RunClaimInProcess(request,
                prototypeId ?? throw new InvalidOperationException(
                    "the quest-claim dispatch ran without the fresh read's prototype id")),
            Actions.QuestClaimAll =>
                QuestClaimAllCli.Standalone(request.Pid, request.AccountId, simulate: false, request.Sections),
            _ => throw new InvalidOperationException(
                $"unknown action '{request.Action}' reached the invoke seam")
        });

    // -- the request document (bounded, strict, duplicate-rejecting) ------------------

    /// <summary>Parses and validates one request document; throws
    /// <see cref="ChannelException"/> (<see cref="Codes.RequestInvalid"/>) otherwise.</summary>
    public static DesktopActionRequest ParseRequest(string json)
    {
        // The length bound is repeated here for callers that pass text directly instead of going
        // through Run(TextReader).
        if (json.Length > MaxRequestChars)
        {
            throw Refuse($"the request is {json.Length} characters, beyond the {MaxRequestChars} limit");
        }

        JsonDocument document;
        try
        {
            // JsonDocument.Parse with default options rejects comments and trailing commas; any
            // JsonException becomes a RequestInvalid refusal carrying a truncated message.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException malformed)
        {
            throw Refuse("the request is not valid JSON: " + ErrorMessages.Truncate(malformed.Message));
        }

        // The document's pooled memory is released when this block ends, so the request is built
        // inside it.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Refuse("the request is not a JSON object");
            }

            // Each member lands in a nullable local so the checks after the loop can tell absent
            // from present. accessoryUpgrade is a plain bool because true is the only value
            // accepted.
            long? version = null, pid = null, accountId = null;
            string? startedUtc = null, action = null, botSession = null;
            long? questId = null;
            bool? allowEnergyReward = null, allowRefillReward = null, sundayKeys = null;
            ClassicArenaPolicy? arenaPolicy = null;
            TagArenaPolicy? tagArenaPolicy = null;
            LiveArenaAction? liveArenaAction = null;
            long[]? excludedOpponentIds = null;
            string[]? sections = null;
            int[]? campaignHeroIds = null;
            IronTwinsSquadAssignment? ironTwinsSquad = null;
            ArenaSquadAssignment? arenaSquad = null;
            BattleSquadAssignment[]? battleSquads = null;
            bool accessoryUpgrade = false;
            GearAscensionApproval? gearAscension = null;
            GlyphPolicy? glyphPolicy = null;
            WeeklyClanBossApproval? weeklyClanBoss = null;
            // An ordinal set of member names seen so far. JsonDocument keeps duplicate names when
            // enumerating, so this set is where they are caught.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (JsonProperty member in root.EnumerateObject())
            {
                if (!seen.Add(member.Name))
                {
                    // Duplicate members are a known gate-language hazard: a second
                    // value must never silently replace the first (or vice versa).
                    throw Refuse($"duplicate member '{member.Name}'");
                }
                // Each member is validated as it is read, and an unknown name refuses the whole
                // request, so a misspelled member cannot be dropped silently. Rules that relate
                // members to each other wait until the loop ends, when every member is known.
                switch (member.Name)
                {
                    case "version":
                        // The version must be a JSON number that fits Int64 as a whole number and
                        // lies in 1..7; 1.5 or a string is refused.
                        if (member.Value.ValueKind != JsonValueKind.Number ||
                            !member.Value.TryGetInt64(out long versionValue) ||
                            versionValue is < 1 or > 7) throw Refuse("member 'version' must be the integer 1 through 7");
                        version = versionValue;
                        break;
                    case "pid":
                        // pid is capped at int.MaxValue because the request stores it as int, so
                        // the cast at construction cannot overflow.
                        pid = PositiveInteger("pid", member.Value, minimum: 1, maximum: int.MaxValue);
                        break;
                    case "startedUtc":
                        // The raw text is kept here and is parsed as an instant only after every
                        // structural check has passed.
                        startedUtc = BoundedString("startedUtc", member.Value);
                        break;
                    case "accountId":
                        // accountId is bounded by FrameJson.MaxWireInteger rather than by the full
                        // Int64 range.
                        accountId = PositiveInteger("accountId", member.Value, minimum: 1, maximum: FrameJson.MaxWireInteger);
                        break;
                    case "accessoryUpgrade":
                        // Only literal true is accepted; false or any other value is refused
                        // rather than treated as absent.
                        if (member.Value.ValueKind != JsonValueKind.True) throw Refuse("accessoryUpgrade must be true");
                        accessoryUpgrade = true;
                        break;
                    case "gearAscension":
                        gearAscension = ParseGearAscension(member.Value);
                        break;
                    case "glyphPolicy":
                        glyphPolicy = ParseGlyphPolicy(member.Value);
                        break;
                    case "weeklyClanBoss":
                        weeklyClanBoss = ParseWeeklyClanBoss(member.Value);
                        break;
                    case "action":
                        action = BoundedString("action", member.Value);
                        break;
                    case "arenaPolicy":
                        // Policy parse errors of these three exception types become
                        // RequestInvalid; other exception types from the policy parser leave
                        // ParseRequest unchanged.
                        try { arenaPolicy = ClassicArenaPolicy.Parse(member.Value); }
                        catch (Exception malformed) when (
                            malformed is FormatException or JsonException or
                            InvalidOperationException)
                        {
                            throw Refuse(malformed.Message);
                        }
                        break;
                    case "tagArenaPolicy":
                        try { tagArenaPolicy = TagArenaPolicy.Parse(member.Value); }
                        catch (Exception malformed) when (
                            malformed is FormatException or JsonException or
                            InvalidOperationException)
                        {
                            throw Refuse(malformed.Message);
                        }
                        break;
                    case "questId":
                        questId = PositiveInteger("questId", member.Value, minimum: 1, maximum: int.MaxValue);
                        break;
                    case "liveArenaAction":
                        // Only FormatException from the Live Arena parser is turned into a
                        // RequestInvalid refusal.
                        try { liveArenaAction = LiveArenaAction.Parse(member.Value); }
                        catch (FormatException malformed) { throw Refuse(malformed.Message); }
                        break;
                    case "allowEnergyReward":
                        allowEnergyReward = Boolean("allowEnergyReward", member.Value);
                        break;
                    case "allowRefillReward":
                        allowRefillReward = Boolean("allowRefillReward", member.Value);
                        break;
                    case "botSession":
                        botSession = BoundedString("botSession", member.Value);
                        break;
                    case "sundayKeys":
                        sundayKeys = Boolean("sundayKeys", member.Value);
                        break;
                    case "excludedOpponentIds":
                        excludedOpponentIds = ExcludedOpponentIds("excludedOpponentIds", member.Value);
                        break;
                    case "sections":
                        sections = QuestSections("sections", member.Value);
                        break;
                    case "campaignHeroIds":
                        campaignHeroIds = CampaignHeroIds(member.Value);
                        break;
                    case "ironTwinsSquad":
                        ironTwinsSquad = ReadIronTwinsSquad(member.Value);
                        break;
                    case "battleSquads":
                        battleSquads = ReadBattleSquads(member.Value);
                        break;
                    case "arenaSquad":
                        arenaSquad = ReadArenaSquad(member.Value);
                        break;
                    // Any member name outside the cases above refuses the request.
                    default:
                        throw Refuse($"unknown member '{member.Name}'");
                }
            }

            // These five members are mandatory for every version; questId and the reward flags are
            // checked per action below.
            if (new long?[] { version, pid, accountId }.Any(value => value is null) ||
                startedUtc is null || action is null)
            {
                throw Refuse("a required member is missing (version, pid, startedUtc, accountId, action)");
            }
            // The action must be a listed name, and the refusal text lists every known action in
            // quotes.
            if (!Actions.IsKnown(action))
            {
                throw Refuse($"member 'action' is not one of {string.Join(", ",
                    Actions.All.Select(known => "'" + known + "'"))}");
            }
            // Example: campaign-daily at version 2 must carry campaignHeroIds, and version 5 may
            // carry them alongside battleSquads. Version 1 with campaignHeroIds, any other action
            // with them, and version 2 without them are all refused.
            if ((version == 2 && campaignHeroIds == null) ||
                (campaignHeroIds != null && (version is not (2 or 5) || action != Actions.CampaignDaily)))
            {
                throw Refuse("version 2 and 'campaignHeroIds' are required together and only valid for campaign-daily");
            }
            // The != ties version 3 to the squad in both directions: version 3 without
            // ironTwinsSquad, or the squad under another version, is refused, and version 3 is
            // limited to iron-twins.
            if ((version == 3) != (ironTwinsSquad != null) || (version == 3 && action != Actions.IronTwins))
            {
                throw Refuse("version 3 and 'ironTwinsSquad' are required together and only valid for iron-twins");
            }
            // Version 4 is tied to arenaSquad the same way. It is limited to Classic and Tag Arena
            // farming and to a Live Arena request whose step is find-opponent, so a Live Arena
            // request with another step or no liveArenaAction cannot use version 4.
            if ((version == 4) != (arenaSquad != null) || (version == 4 &&
                action is not (Actions.ClassicArenaFarm or Actions.TagArenaFarm or Actions.LiveArenaMatch)) ||
                (version == 4 && action == Actions.LiveArenaMatch && liveArenaAction?.Step != "find-opponent"))
            {
                throw Refuse("version 4 and 'arenaSquad' are required together and only valid for Classic Arena, Tag Arena or Live Arena find-opponent");
            }
            // Version 5 is tied to battleSquads and limited to the staged combat actions listed;
            // weekly-clan-boss is among them even though Run stops it before any read.
            if ((version == 5) != (battleSquads != null) || (version == 5 &&
                action is not (Actions.FactionWarsDaily or Actions.DungeonReplay or Actions.CampaignDaily or
                Actions.DoomTowerBlock or Actions.DemonLordFight or Actions.DemonLordDaily or
                Actions.WeeklyClanBoss or Actions.DoomTowerProgression or Actions.DoomTowerSecretRoom or
                Actions.DoomTowerSilver or Actions.CursedCityDaily or Actions.GrimForestDaily)))
            {
                throw Refuse("version 5 and 'battleSquads' are required together and only valid for staged combat actions");
            }
            // Each squad must fit its action's region and preset bands. The member cap is 6 for a
            // Hydra weekly clan boss approval and 5 otherwise; ReadBattleSquads already allowed up
            // to 6, so a six-member squad parses and is refused here for any other action.
            if (battleSquads != null && Array.Exists(battleSquads, squad => !ValidBattleSquad(action, squad) ||
                squad.Members.Length >
                (action == Actions.WeeklyClanBoss && weeklyClanBoss?.Kind is ZentaTia.GameRead.WeeklyClanBossKind.Hydra ? 6 : 5)))
            {
                throw Refuse("battleSquads contains a region or preset outside this action");
            }
            if (arenaSquad is not null)
            {
                // Live Arena must choose tags or preset scope, while Classic and Tag Arena must
                // use active scope with no live tags.
                if (action == Actions.LiveArenaMatch &&
                    arenaSquad.LiveScope is not ("tags" or "preset"))
                {
                    throw Refuse("Live Arena arenaSquad requires liveScope 'tags' or 'preset'");
                }
                if (action != Actions.LiveArenaMatch &&
                    (arenaSquad.LiveScope != "active" || arenaSquad.LiveTags is { Length: > 0 }))
                {
                    throw Refuse("Classic and Tag Arena arenaSquad must use liveScope 'active' with no liveTags");
                }
                // The Arena has no separate squad tabs: three staged teams make the
                // active/class/element scope selectable instead.
                if (action == Actions.TagArenaFarm && arenaSquad.PresetId != 0)
                {
                    throw Refuse("Tag Arena needs three staged teams");
                }
                if (arenaSquad.TagPresetIds != null && action != Actions.TagArenaFarm)
                {
                    throw Refuse("tagPresetIds applies only to Tag Arena");
                }
                // Example: Classic Arena with no members and presetId 105 passes. Tag Arena with
                // no members passes only with tagPresetIds. Live Arena with no members is refused,
                // since tagPresetIds was already refused for it above.
                if (arenaSquad.Members.Length == 0 &&
                    (arenaSquad.TagPresetIds == null &&
                     (action != Actions.ClassicArenaFarm || arenaSquad.PresetId == 0)))
                {
                    throw Refuse("arenaSquad requires gear or battle presets");
                }
            }
            // Each policy member is required for its own action and refused for any other, which
            // is why the checks compare with != in both directions.
            if ((action == Actions.ClassicArenaFarm) != (arenaPolicy != null))
            {
                throw Refuse("arenaPolicy is required only for classic-arena-farm");
            }
            if ((action == Actions.TagArenaFarm) != (tagArenaPolicy != null))
            {
                throw Refuse("tagArenaPolicy is required only for tag-arena-farm");
            }
            if ((action == Actions.LiveArenaMatch) != (liveArenaAction != null))
            {
                throw Refuse("liveArenaAction is required only for live-arena-match");
            }
            // Each of these three members belongs to a single action; sending one with a different
            // action is refused rather than ignored.
            if (action != Actions.IronTwins && sundayKeys.HasValue)
            {
                throw Refuse("member 'sundayKeys' is only valid for iron-twins");
            }
            if (action != Actions.ClassicArenaFarm && excludedOpponentIds != null)
            {
                throw Refuse("member 'excludedOpponentIds' is only valid for classic-arena-farm");
            }
            if (action != Actions.QuestClaimAll && sections != null)
            {
                throw Refuse("member 'sections' is only valid for quest-claim-all");
            }
            bool claim = action == Actions.QuestClaim;
            // quest-claim needs questId and both explicit reward flags. A flag may be false, but
            // it cannot be omitted, because ClaimHoldJson treats an absent flag as not allowed.
            if (claim && (questId is null || allowEnergyReward is null || allowRefillReward is null))
            {
                throw Refuse("member 'questId', 'allowEnergyReward' and 'allowRefillReward' are all required for quest-claim");
            }
            // accessoryUpgrade counts only on artifact-upgrade, where it also needs questId; the
            // artifact-upgrade invoke arm reads QuestId.Value when it builds the accessory
            // approval.
            bool artifactAccessory = action == Actions.ArtifactUpgrade && accessoryUpgrade;
            if (accessoryUpgrade && (!artifactAccessory || questId == null))
            {
                throw Refuse("accessoryUpgrade requires artifact-upgrade with a questId");
            }
            bool gearAscensionAction = action == Actions.GearAscension;
            // Example: gear-ascension at version 1 must carry the gearAscension object, and at
            // version 7 it must omit it (automatic selection). Either form needs questId, and
            // version 7 or the object on any other action is refused.
            if ((version == 7 && !gearAscensionAction) ||
                (gearAscensionAction && (questId is null ||
                    ((version == 7) == (gearAscension != null)))) ||
                (!gearAscensionAction && gearAscension != null))
            {
                throw Refuse("gear-ascension requires a questId and either a v1 approval or v7 automatic selection");
            }
            bool glyphAction = action == Actions.GlyphApply;
            // glyphPolicy and glyph-apply imply each other, and glyph-apply also needs questId.
            if (glyphAction != (glyphPolicy != null) || (glyphAction && questId == null))
            {
                throw Refuse("glyph-apply requires glyphPolicy and a questId");
            }
            // Version 6 and these two features imply each other: an accessory artifact upgrade or
            // glyph-apply must be version 6, and version 6 is refused for anything else, including
            // a plain artifact-upgrade.
            if ((version == 6) != (artifactAccessory || glyphAction))
            {
                throw Refuse("version 6 is required for Advanced accessory upgrades and Glyph application");
            }
            bool weeklyBossAction = action == Actions.WeeklyClanBoss;
            // The weeklyClanBoss approval and the weekly-clan-boss action imply each other, and
            // the action also needs questId.
            if (weeklyBossAction != (weeklyClanBoss != null) || (weeklyBossAction && questId == null))
            {
                throw Refuse("weekly-clan-boss requires weeklyClanBoss and a questId");
            }
            // questId is accepted only for the five action forms checked above that use it; any
            // other action carrying it is refused.
            if (!claim && !artifactAccessory && !gearAscensionAction && !glyphAction && !weeklyBossAction &&
                questId != null)
            {
                throw Refuse("member 'questId' is only valid for quest-claim");
            }
            // The reward flags exist only for quest-claim, so they are refused on every other
            // action.
            if (!claim && (allowEnergyReward != null || allowRefillReward != null))
            {
                throw Refuse("members 'allowEnergyReward' and 'allowRefillReward' are only valid for quest-claim");
            }
            // Parsing the instant comes last. The Kind check keeps only results the parser marks
            // as UTC, and the value is later compared with the fresh read's start time.
            if (!DateTime.TryParse(
                    startedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out DateTime startedInstant) ||
                startedInstant.Kind != DateTimeKind.Utc)
            {
                throw Refuse("member 'startedUtc' is not a UTC ISO-8601 instant");
            }

            // pid and accountId are non-null by the required-member check, and questId fits int
            // because it was bounded to int.MaxValue. The raw startedUtc text is stored beside the
            // parsed instant.
            return new DesktopActionRequest(
                Pid: (int)pid!,
                startedUtc,
                StartedUtc: startedInstant,
                AccountId: accountId!.Value,
                Action: action,
                QuestId: questId is null ? null : (int)questId,
                AllowEnergyReward: allowEnergyReward,
                AllowRefillReward: allowRefillReward,
                ArenaPolicy: arenaPolicy,
                BotSession: botSession,
                SundayKeys: sundayKeys,
                TagArenaPolicy: tagArenaPolicy,
                ExcludedOpponentIds: excludedOpponentIds,
                Sections: sections,
                CampaignHeroIds: campaignHeroIds,
                LiveArenaAction: liveArenaAction,
                IronTwinsSquad: ironTwinsSquad,
                ArenaSquad: arenaSquad,
                AccessoryUpgrade: accessoryUpgrade,
                GearAscension: gearAscension,
                GlyphPolicy: glyphPolicy,
                WeeklyClanBoss: weeklyClanBoss,
                BattleSquads: battleSquads);
        }
    }

    /// <summary>
    /// Requires exactly two members, gearId and maxOrbs; the count check plus both lookups means no
    /// third member can slip in, and maxOrbs must be 1..1000.
    /// </summary>
    private static GearAscensionApproval ParseGearAscension(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) throw Refuse("gearAscension must be an object");
        JsonProperty[] members = node.EnumerateObject().ToArray();
        if (members.Length != 2 ||
            !node.TryGetProperty("gearId", out var id) ||
            !node.TryGetProperty("maxOrbs", out var cap))
        {
            throw Refuse("gearAscension requires exactly gearId and maxOrbs");
        }
        return new GearAscensionApproval(
            (int)PositiveInteger("gearId", id, 1, int.MaxValue),
            (int)PositiveInteger("maxOrbs", cap, 1, 1000));
    }

    /// <summary>
    /// Requires exactly materialIds (1..81 entries, each 7001..7089) and gearLevel (0..16).
    /// GlyphPolicy.Valid then applies its own rules, and a false result refuses the request.
    /// </summary>
    private static GlyphPolicy ParseGlyphPolicy(JsonElement node)
    {
        // The helper passes the bounded file wire to the Glyph parser unchanged.
        if (node.ValueKind != JsonValueKind.Object ||
            node.EnumerateObject().Count() != 2 ||
            !node.TryGetProperty("materialIds", out var materials) ||
            materials.ValueKind != JsonValueKind.Array ||
            materials.GetArrayLength() is < 1 or > 81 ||
            !node.TryGetProperty("gearLevel", out var level))
        {
            throw Refuse("glyphPolicy requires materialIds and a gearLevel");
        }
        var policy = new GlyphPolicy(
            (int)PositiveInteger("gearLevel", level, 0, 16),
            materials.EnumerateArray()
                .Select(row => (int)PositiveInteger("materialId", row, 7001, 7089))
                .ToArray());
        if (!policy.Valid)
        {
            throw Refuse("Glyph settings require an allowed gear level and unique stat-specific material IDs");
        }
        return policy;
    }

    /// <summary>
    /// Requires exactly four members. kind must be 2 or 3 and is cast straight to
    /// WeeklyClanBossKind, difficulty is 0..6, presetId is 1..15 and recover is a JSON boolean;
    /// approval.Valid then decides whether the difficulty fits that kind.
    /// </summary>
    private static WeeklyClanBossApproval ParseWeeklyClanBoss(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object ||
            node.EnumerateObject().Count() != 4 ||
            !node.TryGetProperty("kind", out var kind) ||
            !node.TryGetProperty("difficulty", out var difficulty) ||
            !node.TryGetProperty("presetId", out var preset) ||
            !node.TryGetProperty("recover", out var recover) ||
            recover.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Refuse("weeklyClanBoss requires exactly kind, difficulty, presetId and recover");
        }
        var approval = new WeeklyClanBossApproval(
            (ZentaTia.GameRead.WeeklyClanBossKind)(int)PositiveInteger("kind", kind, 2, 3),
            (int)PositiveInteger("difficulty", difficulty, 0, 6),
            (int)PositiveInteger("presetId", preset, 1, 15),
            recover.GetBoolean());
        if (!approval.Valid) throw Refuse("weeklyClanBoss difficulty is outside this boss's range");
        return approval;
    }

    /// <summary>
    /// Every parse refusal is built here, so each carries RequestInvalid and the same prefix;
    /// callers throw the returned exception.
    /// </summary>
    private static ChannelException Refuse(string reason) => new(
        Codes.RequestInvalid,
        $"the desktop action request is invalid: {reason}.");

    /// <summary>
    /// The lower bound is the caller's minimum, which several callers set to 0. The value must be a
    /// JSON number that fits Int64 as a whole number, and the range is inclusive: presetId 1516
    /// against 0..1515 is refused as outside.
    /// </summary>
    private static long PositiveInteger(string name, JsonElement value, long minimum, long maximum)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out long number))
        {
            throw Refuse($"member '{name}' is not a JSON integer");
        }
        if (number < minimum || number > maximum)
        {
            throw Refuse($"member '{name}' is outside {minimum}..{maximum}");
        }
        return number;
    }

    /// <summary>
    /// Exactly four IDs, each at least 1, kept in request order; CampaignQuest.IsOrderedTeam
    /// decides acceptance, and a false result is reported as duplicate IDs.
    /// </summary>
    private static int[] CampaignHeroIds(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 4)
        {
            throw Refuse("member 'campaignHeroIds' must contain four ordered hero IDs");
        }
        int[] heroIds = value.EnumerateArray()
            .Select(id => (int)PositiveInteger("campaignHeroIds", id, 1, int.MaxValue))
            .ToArray();
        if (!CampaignQuest.IsOrderedTeam(heroIds))
        {
            throw Refuse("member 'campaignHeroIds' contains duplicate hero IDs");
        }
        return heroIds;
    }

    /// <summary>
    /// Faction Wars takes regions 501..516 except 504, with preset 0 or 201..215. For dungeon
    /// replay, region 0 or a DungeonBattleReader replay region; a nonzero preset must be 1501..1515
    /// for regions 206..209, 1301..1315 for 216 and 217, and either band elsewhere. Doom Tower
    /// actions take region 0 with preset 0 or 401..415. The next group takes region 0 with preset
    /// 0..15, weekly clan boss region 0 and preset 0, and any other action is refused.
    /// </summary>
    private static bool ValidBattleSquad(string action, BattleSquadAssignment squad) => action switch
    {
        Actions.FactionWarsDaily => squad.RegionId is >= 501 and <= 516 && squad.RegionId != 504 &&
            squad.PresetId is 0 or >= 201 and <= 215,
        Actions.DungeonReplay => (squad.RegionId == 0 ||
            DungeonBattleReader.IsReplayRegion(squad.RegionId)) &&
            (squad.PresetId == 0 || squad.RegionId switch
            {
                >= 206 and <= 209 => squad.PresetId is >= 1501 and <= 1515,
                216 or 217 => squad.PresetId is >= 1301 and <= 1315,
                _ => squad.PresetId is >= 1501 and <= 1515 or >= 1301 and <= 1315
            }),
        // Normal DT needs no team.
        Actions.DoomTowerBlock or Actions.DoomTowerProgression or Actions.DoomTowerSecretRoom or
            Actions.DoomTowerSilver =>
            squad.RegionId == 0 && squad.PresetId is 0 or >= 401 and <= 415,
        Actions.CampaignDaily or Actions.DemonLordFight or Actions.DemonLordDaily or
            Actions.CursedCityDaily or Actions.GrimForestDaily =>
            squad.RegionId == 0 && squad.PresetId is >= 0 and <= 15,
        Actions.WeeklyClanBoss => squad.RegionId == 0 && squad.PresetId == 0,
        _ => false
    };

    /// <summary>
    /// Takes 1..15 entries, each an object with exactly regionId, presetId, members and
    /// unavailable. The ranges here are the widest any action allows, and ValidBattleSquad narrows
    /// them after parsing.
    /// </summary>
    private static BattleSquadAssignment[] ReadBattleSquads(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is < 1 or > 15)
        {
            throw Refuse("battleSquads requires one to fifteen region assignments");
        }
        var squads = new List<BattleSquadAssignment>();
        var regions = new HashSet<int>();
        foreach (var squad in value.EnumerateArray())
        {
            if (squad.ValueKind != JsonValueKind.Object ||
                squad.EnumerateObject().Count() != 4 ||
                !squad.TryGetProperty("regionId", out var region) ||
                !squad.TryGetProperty("presetId", out var preset) ||
                !squad.TryGetProperty("members", out var members) ||
                !squad.TryGetProperty("unavailable", out var unavailable) ||
                unavailable.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Refuse("each battle squad requires regionId, presetId, members and unavailable");
            }
            int regionId = (int)PositiveInteger("regionId", region, 0, 516);
            int presetId = (int)PositiveInteger("presetId", preset, 0, 1515);
            var squadMembers = ReadBattleSquadMembers(members, 6);
            // Regions must differ across entries, so region 0 appears at most once. A squad with
            // preset 0, no members and unavailable false is refused; the same squad with
            // unavailable true is accepted.
            if (!regions.Add(regionId) || presetId == 0 && squadMembers.Length == 0 && !unavailable.GetBoolean())
            {
                throw Refuse("battle squads require separate regions and a preset or gear assignment");
            }
            squads.Add(new BattleSquadAssignment(
                regionId, presetId, squadMembers,
                unavailable.GetBoolean()));
        }
        return squads.ToArray();
    }

    /// <summary>
    /// Requires exactly presetId and members. presetId must be 0 or 1101..1115, a zero preset needs
    /// at least one member, and members use ReadBattleSquadMembers with its default cap of five.
    /// </summary>
    private static IronTwinsSquadAssignment ReadIronTwinsSquad(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Refuse("ironTwinsSquad must be an object");
        }
        if (value.EnumerateObject().ToArray().Length != 2 ||
            !value.TryGetProperty("presetId", out var preset) ||
            !value.TryGetProperty("members", out var members) ||
            members.ValueKind != JsonValueKind.Array ||
            members.GetArrayLength() > 5)
        {
            throw Refuse("ironTwinsSquad requires a presetId and up to five members");
        }
        int presetId = (int)PositiveInteger("presetId", preset, 0, 1115);
        if ((presetId > 0 && presetId < 1101) ||
            (presetId == 0 && members.GetArrayLength() == 0))
        {
            throw Refuse("ironTwinsSquad requires an Iron Twins preset or a gear assignment");
        }
        return new IronTwinsSquadAssignment(
            presetId,
            ReadBattleSquadMembers(members));
    }

    /// <summary>
    /// Each member has exactly heroId and artifactIds. Hero IDs must differ within the squad, and
    /// each artifact list holds 0..9 positive IDs; the cap defaults to five, and ReadBattleSquads
    /// passes six.
    /// </summary>
    private static SquadGearMember[] ReadBattleSquadMembers(
        JsonElement members, int maxMembers = 5)
    {
        if (members.ValueKind != JsonValueKind.Array || members.GetArrayLength() > maxMembers)
        {
            throw Refuse($"a battle squad supports up to {maxMembers} members");
        }
        var squadMembers = new List<SquadGearMember>();
        var heroes = new HashSet<int>();
        foreach (var row in members.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object ||
                row.EnumerateObject().Count() != 2 ||
                !row.TryGetProperty("heroId", out var hero) ||
                !row.TryGetProperty("artifactIds", out var gear) ||
                gear.ValueKind != JsonValueKind.Array || gear.GetArrayLength() > 9)
            {
                throw Refuse("each battle squad member needs a heroId and up to nine artifactIds");
            }
            int heroId = (int)PositiveInteger("heroId", hero, 1, int.MaxValue);
            if (!heroes.Add(heroId)) throw Refuse("battle squad contains a duplicate heroId");
            int[] artifactIds = gear.EnumerateArray().Select(item =>
                (int)PositiveInteger("artifactId", item, 1, int.MaxValue)).ToArray();
            squadMembers.Add(new SquadGearMember(heroId, artifactIds));
        }
        return squadMembers.ToArray();
    }

    /// <summary>
    /// Requires four members, or five when tagPresetIds is present: members (up to 512), a
    /// liveScope string, presetId and liveTags (up to 64).
    /// </summary>
    private static ArenaSquadAssignment ReadArenaSquad(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Refuse("arenaSquad must be an object");
        }
        var properties = value.EnumerateObject().ToArray();
        bool tagPresets = value.TryGetProperty("tagPresetIds", out var tagPresetValue);
        if (properties.Length != (tagPresets ? 5 : 4) ||
            !value.TryGetProperty("members", out var members) ||
            members.ValueKind != JsonValueKind.Array || members.GetArrayLength() > 512 ||
            !value.TryGetProperty("liveScope", out var scope) ||
            scope.ValueKind != JsonValueKind.String ||
            !value.TryGetProperty("presetId", out var preset) ||
            !value.TryGetProperty("liveTags", out var liveTagsValue) ||
            liveTagsValue.ValueKind != JsonValueKind.Array || liveTagsValue.GetArrayLength() > 64)
        {
            throw Refuse("arenaSquad requires members, liveScope, presetId and liveTags");
        }
        // The value kind was checked as String above, so GetString returns text here.
        string liveScope = scope.GetString()!;
        if (liveScope is not ("active" or "tags" or "preset"))
        {
            throw Refuse("arenaSquad liveScope must be 'active', 'tags' or 'preset'");
        }
        // presetId 0 means no preset, and 1..100 is refused, so the accepted values are 0 and
        // 101..115.
        int presetId = (int)PositiveInteger("presetId", preset, 0, 115);
        if (presetId is > 0 and < 101)
        {
            throw Refuse("arenaSquad presetId must be 0 or an Arena preset in 101..115");
        }
        var liveTags = new List<int>();
        var seenTags = new HashSet<int>();
        // Tag IDs must be positive, fit int, and appear only once.
        foreach (var item in liveTagsValue.EnumerateArray())
        {
            int tagId = (int)PositiveInteger("liveTags", item, 1, int.MaxValue);
            if (!seenTags.Add(tagId))
            {
                throw Refuse("arenaSquad liveTags contains a duplicate tag");
            }
            liveTags.Add(tagId);
        }
        var squadMembers = new List<SquadGearMember>();
        var heroes = new HashSet<int>();
        // Unlike battle squad members, an Arena member needs one to nine artifact IDs, and those
        // IDs must be distinct within the member.
        foreach (var row in members.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object ||
                row.EnumerateObject().Count() != 2 ||
                !row.TryGetProperty("heroId", out var hero) ||
                !row.TryGetProperty("artifactIds", out var gear) ||
                gear.ValueKind != JsonValueKind.Array || gear.GetArrayLength() is < 1 or > 9)
            {
                throw Refuse("each Arena squad member needs a heroId and one to nine artifactIds");
            }
            int heroId = (int)PositiveInteger("heroId", hero, 1, int.MaxValue);
            if (!heroes.Add(heroId)) throw Refuse("arenaSquad contains a duplicate heroId");
            int[] artifactIds = gear.EnumerateArray().Select(item =>
                (int)PositiveInteger("artifactId", item, 1, int.MaxValue)).ToArray();
            if (artifactIds.Distinct().Count() != artifactIds.Length)
            {
                throw Refuse("arenaSquad member contains duplicate artifactIds");
            }
            squadMembers.Add(new SquadGearMember(heroId, artifactIds));
        }
        int[]? tagPresetIds = null;
        // When present, tagPresetIds must hold exactly three distinct IDs in 101..115, kept in
        // request order; ParseRequest then allows it only for Tag Arena.
        if (tagPresets)
        {
            if (tagPresetValue.ValueKind != JsonValueKind.Array || tagPresetValue.GetArrayLength() != 3)
            {
                throw Refuse("Tag Arena requires three ordered preset IDs");
            }
            tagPresetIds = tagPresetValue.EnumerateArray()
                .Select(item => (int)PositiveInteger("tagPresetId", item, 101, 115))
                .ToArray();
            if (tagPresetIds.Distinct().Count() != tagPresetIds.Length)
            {
                throw Refuse("Tag Arena preset IDs must be distinct");
            }
        }
        return new ArenaSquadAssignment(squadMembers.ToArray(), liveScope, presetId,
            liveTags.ToArray(), tagPresetIds);
    }

    /// <summary>
    /// Every entry must be a positive integer that fits Int64. The 64-entry cap and the duplicate
    /// check run after all entries are read, and an empty array is accepted.
    /// </summary>
    private static long[] ExcludedOpponentIds(string name, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw Refuse($"member '{name}' is not a JSON array");
        var identifiers = new List<long>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out long identifier) || identifier <= 0)
            {
                throw Refuse($"member '{name}' must contain positive JSON integers");
            }
            identifiers.Add(identifier);
        }
        if (identifiers.Count > 64) throw Refuse($"member '{name}' is outside 0..64 entries");
        if (identifiers.Count != identifiers.Distinct().Count())
        {
            throw Refuse($"member '{name}' contains duplicate opponent ids");
        }
        return identifiers.ToArray();
    }

    /// <summary>
    /// Each name must appear once and be listed in QuestClaimAll.Sections (ordinal), and one to
    /// four names are required.
    /// </summary>
    private static string[] QuestSections(string name, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw Refuse($"member '{name}' is not a JSON array");
        var found = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } section ||
                !QuestClaimAll.Sections.Contains(section, StringComparer.Ordinal))
            {
                throw Refuse($"member '{name}' must contain supported quest section names");
            }
            if (found.Contains(section, StringComparer.Ordinal)) throw Refuse($"member '{name}' contains duplicate quest sections");
            found.Add(section);
        }
        if (found.Count is < 1 or > 4) throw Refuse($"member '{name}' must contain 1..4 quest sections");
        // The result follows the order of QuestClaimAll.Sections, not the request's order: if that
        // list is A, B, C and the request sends C, A, the result is A, C.
        return QuestClaimAll.Sections.Where(found.Contains).ToArray();
    }

    private static bool Boolean(string name, JsonElement value)
    {
        // Only the JSON literals true and false pass; strings such as "true" and numbers are
        // refused.
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Refuse($"member '{name}' is not a JSON boolean");
        }
        return value.GetBoolean();
    }

    private static string BoundedString(string name, JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Refuse($"member '{name}' is not a JSON string");
        }
        // The length is counted by FrameJson.CountCodePoints and must be 1..128, so an empty
        // string is refused.
        int codePoints = FrameJson.CountCodePoints(value.GetString());
        if (codePoints is < 1 or > 128)
        {
            throw Refuse($"member '{name}' is not within 1..{128} code points");
        }
        return value.GetString()!;
    }

    // -- identity re-establishment (pure; tested) -------------------------------------

    /// <summary>
    /// Polls the raw read up to four times, 500 ms apart, for one fresh observation.
    /// </summary>
    internal static ClientObservation ReadFresh(
        Func<ClientObservation?> raw, Action<string>? log = null, Action<int>? delay = null)
        => SnapshotPoll.Read(raw, log, 4, 500, delay);

    /// <summary>
    /// Re-establishes the request's binding: the claimed <b>process id</b>, the
    /// session's <b>start instant</b> and the intended <b>account</b>, all on a
    /// FRESH validated read, and the admitted game build. A vanished PID, mismatched
    /// state and a restarted (different) session all refuse with nothing invoked.
    /// A PID is attachment context and never identity.
    /// </summary>
    public static void ValidateIdentity(DesktopActionRequest request, ClientObservation observed)
    {
        // The checks run in a fixed order and the first failure throws: PID, validated status,
        // start time present and equal, account present and equal, then the pinned build digest.
        // Example: a read from the same PID whose StartedUtc differs refuses as SessionMismatch,
        // because a restarted client carries a new start instant.
        if (observed.Pid != request.Pid)
        {
            throw new ChannelException(Codes.ClientUnavailable,
                $"the fresh external read is PID {observed.Pid}, not the request's PID {request.Pid}; " +
                "no action was invoked.");
        }
        // The status must equal the same literal the session manager accepts. The detail text is
        // appended only when present, and both are truncated.
        if (observed.Status != ValidatedStatus)
        {
            throw new ChannelException(Codes.ReadStateInvalid,
                $"the fresh external read is not a validated state read (status '{ErrorMessages.Truncate(observed.Status)}'" +
                $"{(observed.Detail is null ? "" : ": " + ErrorMessages.Truncate(observed.Detail))}); " +
                "no action was invoked.");
        }
        // The pattern both tests for a value and unwraps it, so a read with no start time is a
        // refusal rather than a pass.
        if (observed.StartedUtc is not DateTime observedSession)
        {
            throw new ChannelException(Codes.SessionMismatch,
                "the fresh external read carries no process start time, so the session cannot be positively " +
                "identified; no action was invoked.");
        }
        // DateTime equality compares ticks only and ignores Kind.
        if (observedSession != request.StartedUtc)
        {
            throw new ChannelException(Codes.SessionMismatch,
                $"the client process session changed (started {observedSession:O}, the request binds " +
                $"{request.StartedUtc:O}); a restarted client is a different session and no action was invoked.");
        }
        // Matches only when Account is non-null and carries an AccountId value; anything else is
        // an account refusal.
        if (observed.Account is not { AccountId: long observedAccount })
        {
            throw new ChannelException(Codes.AccountMismatch,
                "the fresh external read carries no account state, so the account identity cannot be verified; " +
                "no action was invoked.");
        }
        if (observedAccount != request.AccountId)
        {
            throw new ChannelException(Codes.AccountMismatch,
                $"the fresh external read reports account {observedAccount}, not the request's account " +
                $"{request.AccountId}; a PID is attachment context, not identity — no action was invoked.");
        }
        // An empty pinned digest is reported as ProfileUnreadable before any comparison, so it is
        // not mistaken for BuildUnadmitted; Run turns both into exit 3.
        if (ActionBuild.PinnedDigest.Length == 0)
        {
            throw new ChannelException(Codes.ProfileUnreadable,
                "The deployed Raid action profile is missing, unreadable or malformed.");
        }
        // Ordinal string equality, so a digest that differs only in letter case is refused.
        if (observed.GameAssemblySha256 != ActionBuild.PinnedDigest)
        {
            throw new ChannelException(Codes.BuildUnadmitted,
                "the game build is not admitted for desktop actions (the fresh read's " +
                "GameAssemblySha256 does not match the pinned action profile); " +
                "no action was invoked.");
        }
    }

    /// <summary>Resolves the claim's plan identity — the <b>prototypeId its own quest
    /// row</b> carries — from the fresh read. A read without that row is a read this
    /// action cannot validate: no prototype is guessed and no plan is constructed.</summary>
    public static int ResolveClaimPrototype(ClientObservation observed, int questId)
    {
        // A failed quests leg refuses before the row lookup, so QuestNotFound is reported only
        // when the quests read itself succeeded.
        if (observed.QuestsError is { } questsLegFailure)
        {
            throw new ChannelException(Codes.ReadStateInvalid,
                $"the fresh external read's quests leg failed ({ErrorMessages.Truncate(questsLegFailure)}); " +
                "the claim's quest row cannot be verified on this read. No plan was constructed.");
        }
        // The first row with a matching QuestId is used. A null quest list counts as no row, and
        // the message then reports 0 opened quests.
        var row = observed.Quests?.Quests.FirstOrDefault(quest => quest.QuestId == questId);
        if (row == null)
        {
            throw new ChannelException(Codes.QuestNotFound,
                $"quest {questId} is not among the {observed.Quests?.TotalCount ?? 0} opened quest states " +
                "this fresh external read carries; the claim plan cannot be constructed without the row's " +
                "own prototype id. No plan was constructed.");
        }
        // A row that is present but carries a prototype below 1 is refused the same way as a
        // missing row.
        if (row.PrototypeId < 1)
        {
            throw new ChannelException(Codes.QuestNotFound,
                $"quest {questId} reads prototype {row.PrototypeId}, which is not a valid plan identity; " +
                "no plan was constructed.");
        }
        return row.PrototypeId;
    }

    // -- the constructed claim plan (daemon-ratified shape) -----------

    /// <summary>The plan's Hold shape: this action only releases rewards when the
    /// request explicitly allowed both the energy and the refill category; otherwise
    /// reward claims are held.</summary>
    public static string ClaimHoldJson(bool? allowEnergyReward, bool? allowRefillReward)
    {
        // Both flags must be explicitly true to release rewards, and null counts as not allowed.
        // Example: (true, null) gives rewardClaimsHeld true with allowEnergyReward=true,
        // allowRefillReward=false in the reason.
        bool allowsAll = allowEnergyReward == true && allowRefillReward == true;
        string reason = allowsAll
            ? "the desktop action request explicitly allowed both the energy and the refill reward category."
            : "the request did not explicitly allow both reward categories " +
              $"(allowEnergyReward={Bool(allowEnergyReward)}, allowRefillReward={Bool(allowRefillReward)}).";
        // The reason strings contain no quote or backslash, and Bool writes bare JSON literals, so
        // the text is spliced into the JSON as is.
        return $"{{\"rewardClaimsHeld\":{Bool(!allowsAll)},\"reason\":\"{reason}\"}}";
    }

    /// <summary>Builds the claim plan JSON from the VALIDATED binding and its
    /// prototype, then passes it through the same parser the file path uses — the
    /// daemon-ratified discipline: never construct-and-trust, always route through
    /// the existing validating parser.</summary>
    public static string ClaimPlanJson(DesktopActionRequest request, int prototypeId)
    {
        // Every embedded value is an integer or the start instant in round-trip O format. QuestId
        // is non-null because ParseRequest requires it for quest-claim.
        string json = "{\"run\":\"desktop-action\",\"accountId\":" + request.AccountId + "," +
            "\"questId\":" + request.QuestId!.Value + ",\"prototypeId\":" + prototypeId + "," +
            "\"processId\":" + request.Pid + "," +
            "\"processStartedUtc\":\"" + request.StartedUtc.ToString("O", CultureInfo.InvariantCulture) + "\"}";
        // The parsed result is discarded; only whether Parse throws matters, and the returned text
        // is exactly what was parsed.
        QuestClaimPlanFile.Parse(json);   // throws if the construction ever drifts off-shape
        return json;
    }

    /// <summary>
    /// null prints as false, matching how ClaimHoldJson treats an absent flag.
    /// </summary>
    private static string Bool(bool? value) => value == true ? "true" : "false";

    /// <summary>
    /// Runs the reward claim in-process. The constructed plan and hold files live
    /// in the channel's own temp directory and are removed in a finally — nothing
    /// lands in the working directory, and no file the CALLER supplied is ever
    /// consumed (the disposable-inputs ledger rule).
    /// </summary>
    private static int RunClaimInProcess(DesktopActionRequest request, int prototypeId)
    {
        // A shared subdirectory of the user temp path. CreateDirectory does nothing when it
        // already exists, and GUID file names keep concurrent runs from colliding.
        string staging = Path.Combine(Path.GetTempPath(), "zentatia-desktop-actions");
        Directory.CreateDirectory(staging);
        string planPath = Path.Combine(staging, "claim-" + Guid.NewGuid().ToString("N") + ".json");
        string holdsPath = Path.Combine(staging, "holds-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            string plan;
            try
            {
                plan = ClaimPlanJson(request, prototypeId);   // the constructed plan must be a VALID plan
            }
            catch (ChannelException planShape)
            {
                // Only a ChannelException from plan construction is reported as ClaimUnavailable,
                // with exit 1, before any file is written; the finally's deletes then target paths
                // that were never created.
                Console.WriteLine(
                    $"{Codes.ClaimUnavailable}: the constructed claim plan is not a valid plan file " +
                    $"({planShape.Message}) — nothing was dispatched.");
                return 1;
            }
            // The plan is written first and the holds second, so both files exist before the claim
            // starts.
            File.WriteAllText(planPath, plan);
            File.WriteAllText(holdsPath, ClaimHoldJson(request.AllowEnergyReward, request.AllowRefillReward));
            Console.WriteLine(
                $"desktop-action: running --quest-claim for PID {request.Pid} " +
                $"(quest {request.QuestId}, prototype {prototypeId}; hold settings from this request's explicit allows).");
            const string envName = "ZENTATIA_QUEST_CLAIM_HOLDS";
            string? previous = Environment.GetEnvironmentVariable(envName);
            try
            {
                // The hold file reaches the claim through this variable rather than an argument,
                // and the prior value is put back whether the claim returns or throws.
                Environment.SetEnvironmentVariable(envName, holdsPath);
                // QuestClaimCli's exit code becomes this action's exit code.
                return QuestClaimCli.Run(request.Pid, planPath);
            }
            finally
            {
                Environment.SetEnvironmentVariable(envName, previous);
            }
        }
        finally
        {
            // Only IOException is swallowed during cleanup, so a leftover file does not change the
            // claim's result; other exceptions from Delete propagate.
            try { File.Delete(planPath); } catch (IOException) { }
            try { File.Delete(holdsPath); } catch (IOException) { }
        }
    }
}
