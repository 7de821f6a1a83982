/*
 * Provides a per-run session that turns game-client snapshots and process memory into daily
 * observations, and sends actions over an engine channel that is opened on first use.
 * AdmittedSnapshot gates every read: it fetches a snapshot and checks it against the configured
 * account and the pinned process start. On its first full success it pins the start time, module
 * base, assembly digest and anchor root that later memory reads rely on. ReadObservation merges
 * several memory readers into one DailyObservation, rechecks process creation time and account id
 * around the optional legs, and turns read failures into an unadmitted observation instead of
 * throwing. The submit methods check cancellation, send one channel action and map success or
 * ChannelException through a decision function.
 */
using System.Text.Json;


using ZentaTia.GameRead;



namespace ZentaTia.Engine.Cli;



internal static partial class GrimForestDailyCli

{
    private sealed partial class ChannelSession

    {

        /// <summary>
        /// Each snapshot-based read in this session passes through here, so a process restart or
        /// account switch surfaces as an IOException before any memory is touched.
        /// </summary>
        public ClientObservation AdmittedSnapshot(bool retry = true)

        {

            // With retry, ServedSnapshot is handed to SnapshotPoll.Read as the snapshot source.
            // Without retry, exactly one served snapshot is taken.
            ClientObservation snapshot = retry

                ? SnapshotPoll.Read(this.ServedSnapshot, null, 4, 500, null)

                : this.ServedSnapshot();

            // Once this.started is pinned it takes precedence over the snapshot's own start time,
            // so every later snapshot is admitted against the first process generation. Before
            // pinning, a snapshot with no start time cannot be admitted at all.
            DateTime startedUtc = this.started ?? snapshot.StartedUtc

                ?? throw new IOException(

                    "GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the snapshot has no process start time.");

            // Admit signals admission by returning null. Any non-null string is used verbatim as
            // the exception message, so it should already carry its own code prefix.
            string refusal = GrimForestDailyCli.Admit(snapshot, this.run.args.AccountId, startedUtc);

            if (refusal != null)

                throw new IOException(refusal);

            // A root of 0 means the session is not yet pinned. The block repeats on each call
            // until every check below passes and a nonzero anchor is stored.
            if (this.root == 0L)

            {

                // started is written before the resolution checks. If one of them throws, the
                // start time stays pinned but root stays 0, so the next call retries the remaining
                // steps.
                this.started = snapshot.StartedUtc.Value;

                ClientResolutionState resolution = this.source.Resolution(this.started.Value)

                    ?? throw new IOException(

                        "GRIM_FOREST_ANCHOR_UNAVAILABLE: the read session has no validated AppModel root.");

                // The resolution must describe the configured pid and the exact start time just
                // pinned. Otherwise the anchor could point into a different process lifetime.
                if (resolution.Pid != this.run.args.Pid || resolution.ProcessStartedUtc != this.started.Value)

                    throw new IOException(

                        "GRIM_FOREST_PROCESS_CHANGED: the resolution state belongs to another process generation.");

                // The seeded cache is later shared by ReadViewLegs and every ClassLocator built in
                // ReadObservation.
                GrimForestDailyCli.SeedMetadataCache(this.metadataCache, resolution.Metadata);

                // The module name is matched case-insensitively, and the first match supplies the
                // base address passed to GrimForestReader.
                ModuleInfo module = snapshot.Modules.FirstOrDefault(

                        m => m.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))

                    ?? throw new IOException(

                        "GRIM_FOREST_GAME_MODULE_MISSING: GameAssembly.dll is not in the snapshot.");

                this.gameBase = module.Base;

                this.digest = snapshot.GameAssemblySha256;

                // root is assigned last, so it turns nonzero only after the pid, start-time and
                // module checks have all passed.
                this.root = resolution.AnchorSlot;

            }

            return snapshot;

        }



        /// <summary>
        /// Throws unless Serve returns a snapshot that has a state, so callers never receive null.
        /// </summary>
        public ClientObservation ServedSnapshot()

        {

            return this.source.Serve().Snapshot?.State

                ?? throw new IOException(

                    "GRIM_FOREST_SNAPSHOT_UNAVAILABLE: the client has no fresh snapshot.");

        }



        /// <summary>
        /// Returns an observation with admitted=false and a coded message instead of throwing, for
        /// read errors, channel errors and Win32 errors alike. Other exceptions still propagate.
        /// </summary>
        public GrimForestDailyCli.DailyObservation ReadObservation(bool retrySnapshot = true)

        {

            ClientObservation snapshot;

            long ?startFileTime;



            try

            {

                snapshot = this.AdmittedSnapshot(retrySnapshot);

                // started is non-null here because AdmittedSnapshot either found it pinned or
                // pinned it. The value is converted to FILETIME to compare with the process
                // creation time.
                startFileTime = this.started.Value.ToFileTimeUtc();

                using ProcessMemory memory = new ProcessMemory(this.run.args.Pid);

                // Checking creation time before the reads, and again after the view legs, makes
                // sure both reads came from the same process lifetime.
                if (memory.CreationTimeFileTime() != startFileTime.Value)

                    throw new IOException(

                        "GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");



                var sampleRead = new GrimForestReader(memory)

                    .Read(this.root, this.gameBase, this.digest);

                AccountState account = new AccountReader(memory)

                    .Read(this.root, gameAssemblyDigest: this.digest);

                // The model read and the account reader walk the same root separately. Differing
                // ids mean the account changed between the two reads.
                if (account.AccountId != sampleRead.AccountId)

                    throw new IOException(

                        $"GRIM_FOREST_ACCOUNT_READ_TORN: model account {sampleRead.AccountId}, account reader {account.AccountId}.");

                if (sampleRead.AccountId != this.run.args.AccountId)

                    throw new IOException(

                        $"GRIM_FOREST_ACCOUNT_CHANGED: expected account {this.run.args.AccountId}, observed {sampleRead.AccountId}.");



                GrimForestDailyCli.ViewLegs viewLegs = GrimForestDailyCli.ReadViewLegs(

                    memory, this.metadataCache, this.digest);

                if (memory.CreationTimeFileTime() != startFileTime.Value)

                    throw new IOException(

                        "GRIM_FOREST_PROCESS_CHANGED: the process lifetime changed during the read.");

                // Preference order: the chest popup's own context list, then snapshot views whose
                // Visibility is 1, then an empty list, so later Any calls never see null.
                IReadOnlyList<string> visibleContextClasses = viewLegs.ChestPopup?.VisibleContexts

                    ?? snapshot.Views?.Where(v => v.Visibility == 1)

                        .Select(v => v.ContextClass).ToArray()

                    ?? Array.Empty<string>();

                // Navigation is read only for unattended runs. A read failure becomes an
                // unavailable leg that carries the error message.
                GrimForestNavigationObservation navigation = null;

                if (this.run.args.Unattended)

                {

                    try

                    {

                        navigation = new GrimForestNavigationReader(

                                memory, new ClassLocator(memory, this.metadataCache))

                            .Read(this.digest);

                    }

                    catch (Exception error) when (GrimForestDailyCli.IsReadError(error))

                    {

                        navigation = GrimForestNavigationReader.LegUnavailable(error.Message);

                    }

                }

                // The |= latches the flag, so after one trait overlay is seen, cards are read on
                // every later observation in this session.
                this.readTraitCards |= visibleContextClasses.Any(GrimForestDailyCli.IsTraitOverlay);

                GrimForestCardObservation cards = null;

                if (this.readTraitCards)

                {

                    try

                    {

                        cards = new GrimForestCardReader(memory, new ClassLocator(memory, this.metadataCache))

                            .Read(this.root, this.digest);

                        // After reading cards, the account and creation time are re-read. The
                        // IOException thrown on a mismatch reaches the catch below only if
                        // IsReadError accepts it.
                        if (new AccountReader(memory).Read(this.root, gameAssemblyDigest: this.digest).AccountId

                                != sampleRead.AccountId || memory.CreationTimeFileTime() != startFileTime.Value)

                            throw new IOException(

                                "GRIM_FOREST_CARDS_COHERENCE_UNPROVEN: account or session changed.");

                    }

                    catch (Exception error) when (GrimForestDailyCli.IsReadError(error))

                    {

                        cards = GrimForestCardReader.LegUnavailable(error.Message);

                    }

                }

                // The active difficulty comes from the map view's single difficulty. Failing that,
                // it uses the team dialog's difficulty, but only when Available is exactly true;
                // otherwise it is null.
                int ?mapDifficulty = GrimForestDailyCli.ResolveSingleMapDifficulty(viewLegs.MapView);

                int ?activeDiff = mapDifficulty ?? (viewLegs.TeamDialog?.Available == true
                        ? viewLegs.TeamDialog.DifficultyId : (int?)null);



                // Run only when the vendor HUD is on, or when a vendor popup is visible.

                // A transient failure degrades to an unread leg, never a crash.

                GrimForestVendorObservation vendor = null;

                // vendorUnread holds the failure message. A null vendor with a null vendorUnread
                // means the vendor leg was not attempted.
                string vendorUnread = null;

                if (visibleContextClasses.Any(context => context == "FoggyForestHUDContext"

                        || GrimForestDailyCli.ClassifyChoiceContext(context)

                            == GrimForestPopupFamily.Vendor))

                {

                    try

                    {

                        vendor = new GrimForestVendorReader(

                                memory, new ClassLocator(memory, this.metadataCache))

                            .Read(digest: this.digest);

                        if (memory.CreationTimeFileTime() != startFileTime.Value

                            || new AccountReader(memory).Read(

                                this.root, gameAssemblyDigest: this.digest).AccountId != sampleRead.AccountId)

                            throw new IOException(

                                "GRIM_FOREST_VENDOR_COHERENCE_UNPROVEN: account or session changed.");

                    }

                    catch (Exception error) when (GrimForestDailyCli.IsReadError(error))

                    {

                        vendor = null;

                        vendorUnread = error.Message;

                    }

                }



                GrimForestObservedGates gates = GrimForestDailyCli.DeriveGates(

                    sampleRead, account, viewLegs.MapView, activeDiff);

                // Only difficulties 1 and 2 have a redraw resource. SingleOrDefault requires at
                // most one balance with that type. An amount of 3 yields 3, while null or
                // 3,000,000,000 (above int.MaxValue) yields null.
                int ?redrawResource = activeDiff is >= 1 and <= 2

                        ? account.ResourceBalances.SingleOrDefault(r => r.ResourceTypeId

                            == GrimForestDrawCli.RedrawResourceId(activeDiff.Value))?.Amount switch

                        {

                            long n when n <= int.MaxValue => (int)n, _ => (int?)null

                        }

                        : (int?)null;

                // Only the four listed resource ids with non-null amounts go into the dictionary.
                // ToDictionary requires those ids to be unique. Quests are passed only when the
                // snapshot reports no quest error.
                return new GrimForestDailyCli.DailyObservation(

                    sampleRead.AccountId, startFileTime.Value, true, null, sampleRead,

                    viewLegs.MapView, viewLegs.MapViewCause,

                    viewLegs.ChestPopup, viewLegs.ChestPopupCause,

                    viewLegs.TeamDialog, viewLegs.TeamDialogCause,

                    viewLegs.RollOverlay, viewLegs.RollOverlayCause,

                    viewLegs.Squad, viewLegs.SquadCause,

                    viewLegs.ResultDialog, viewLegs.ResultDialogCause,

                    visibleContextClasses, gates, redrawResource, cards,

                    vendor, vendorUnread,

                    account.ResourceBalances

                        .Where(r => r.Amount != null && (r.ResourceTypeId is

                            10101 or 10102 or 10201 or 10202))

                        .ToDictionary(r => r.ResourceTypeId, r => r.Amount.Value),

                    navigation, account.Level,

                    GrimForestDailyCli.ReadAdvancedEnergyQuest(snapshot),

                    snapshot.QuestsError == null ? snapshot.Quests?.Quests : null);

            }

            catch (Exception error) when (GrimForestDailyCli.IsReadError(error)

                || error is ChannelException or System.ComponentModel.Win32Exception)

            {

                // The message is kept unchanged when it already has a code prefix. Otherwise it is
                // prefixed with whatever ExtractCode returns, with
                // GRIM_FOREST_SNAPSHOT_UNAVAILABLE as its fallback argument.
                string code = GrimForestDailyCli.ExtractCode(error.Message, "GRIM_FOREST_SNAPSHOT_UNAVAILABLE");

                // The start file time is 0 when no snapshot was ever admitted. All legs are null,
                // visible contexts are empty and the gates are empty.
                return new GrimForestDailyCli.DailyObservation(

                    this.run.args.AccountId, this.started == null ? 0L : this.started.Value.ToFileTimeUtc(),

                    false, GrimForestDailyCli.HasCodePrefix(error.Message) ? error.Message : code + ": " + error.Message,

                    null, null, null, null, null, null, null, null, null, null, null, null, null,

                    Array.Empty<string>(), new GrimForestObservedGates(null, null), null,

                    null, null, null, null, null, null, null, null);

            }

        }



        public EngineChannel Channel()

        {

            // The channel is opened once for the configured pid and reused by every submit method,
            // OpenChannel and QuestStep.
            return this.channel ??= EngineChannel.Open(this.run.args.Pid);

        }



        /// <summary>Throw when entry is paused or cancelled, then refresh the snapshot.</summary>

        public void GuardAndRefresh()

        {

            // The refreshed snapshot is discarded. The call exists to throw if admission fails and
            // to pin the session on first use.
            if (this.run.cancelled || ActionPause.Requested(this.run.args.AccountId))

                throw new ChannelException(

                    "NAV_PRECONDITION_UNMET", "Grim Forest entry is paused or cancelled.", false);

            this.AdmittedSnapshot(retry: true);

        }



        /// <summary>Send an action, remember a channel failure against it, and map the outcome.</summary>

        public T Submit<T>(string action, Action send, Func<ChannelException, T> decision)

        {

            // The failure is cleared before every send, so SubmitFailure reports only a failure of the most
            // recent action dispatched through this method.
            this.submitFailure = null;

            // If send throws anything other than ChannelException, it escapes Submit, decision is
            // not called and submitFailure stays null.
            try { send(); }

            catch (ChannelException failure)

            {

                this.submitFailure = (action, failure);

                return decision(failure);

            }

            return decision(null);

        }



        public GrimForestDailyCli.DailyObservation Observe()

        {

            return this.ReadObservation();

        }



        public GrimForestChestClose.Submit SubmitChestClose(GrimForestChestClose.Observation sample)

        {

            if (this.run.cancelled) return GrimForestChestClose.Submit.Refused;

            // Closing needs an int reward type. A missing prize count is sent as 0.
            if (sample.RewardType is not int reward) return GrimForestChestClose.Submit.Refused;

            int prizes = sample.PrizeCount ?? 0;

            return this.Submit(

                "chest-close",

                () => this.Channel().CloseFoggyForestChest(

                    this.run.args.AccountId, reward, prizes, sample.DistortedEnergy),

                GrimForestChestCli.Decision);

        }



        public GrimForestFootprint.Submit SubmitFootprint(GrimForestFootprint.Observation sample, GrimForestFootprint.Request req)

        {

            if (this.run.cancelled)

                return GrimForestFootprint.Submit.Refused;

            // This path does not go through Submit, so a footprint failure never appears in SubmitFailure.
            // footprintDiagnostic records the outcome instead.
            try

            {

                // DistortedEnergy must be non-null here; otherwise .Value throws an
                // InvalidOperationException, which the ChannelException handler below does not
                // catch.
                this.Channel().DispatchFoggyForestFootprint(

                    req.AccountId, req.DifficultyId, req.SlotId,

                    sample.DistortedEnergy.Value, sample.RotationRevision);

                this.footprintDiagnostic = GrimForestFootprintCli.ClassifySubmit(null);

                return GrimForestFootprintCli.Decision(null);

            }

            catch (ChannelException failure)

            {

                this.footprintDiagnostic = GrimForestFootprintCli.ClassifySubmit(failure);

                return GrimForestFootprintCli.Decision(failure);

            }

        }



        public GrimForestDrawLoop.Submit SubmitDraw(GrimForestDrawLoop.Observation sample, GrimForestDrawLoop.Request req)

        {

            // A draw is refused only on cancellation; pause requests are not checked here.
            if (this.run.cancelled) return GrimForestDrawLoop.Submit.Refused;

            return this.Submit(

                "draw",

                () => this.Channel().DispatchFoggyForestDraw(req.AccountId, req.DifficultyId, req.SlotId, sample.RotationRevision),

                GrimForestDrawCli.Decision);

        }



        public GrimForestTeamLoop.Submit SubmitTeam(GrimForestTeamLoop.Observation sample, GrimForestTeamLoop.Request req)

        {

            if (this.run.cancelled)

                return GrimForestTeamLoop.Submit.Refused;

            return this.Submit("team", () =>

            {

                // With a squad configured, gear preparation runs inside the send delegate. Its
                // ChannelExceptions are therefore recorded and decided as a "team" failure.
                if (this.run.squad is not null)

                {

                    // A null, zero or negative stage id fails the send before any gear work.
                    if (sample.StageId is null or <= 0)

                        throw new ChannelException(

                            "NAV_PRECONDITION_UNMET",

                            "The Grim Forest loadout needs a verified stage.", false);

                    // PreparePveTeam returns a delegate that is invoked immediately. Only the
                    // draw-mismatch failure is swallowed; any other failure aborts the team
                    // dispatch.
                    try

                    {

                        // A draw mismatch falls back to the normal champion pick priority.

                        ArenaSquadGear.PreparePveTeam(

                            this.run.args.Pid, this.run.args.AccountId, "grim-forest",

                            sample.StageId!.Value, this.run.squad!,

                            this.Channel(), this.ReadSnapshot, this.GuardAndRefresh, this.run.log.WriteLine)();

                    }

                    catch (ChannelException failure) when (

                        failure.Code == "NAV_PRECONDITION_UNMET"

                        && failure.Message.Contains(

                            "SQUAD_GEAR_GRIM_DRAW_MISMATCH:", StringComparison.Ordinal))

                    {

                        this.run.log.WriteLine(failure.Message + " Using the normal champion pick priority.");

                    }

                    // The refresh after gear preparation re-admits the snapshot and checks pause
                    // or cancel again before the team is dispatched.
                    this.GuardAndRefresh();

                }

                this.Channel().DispatchFoggyForestTeam(

                    req.AccountId, req.DifficultyId, req.SlotId, sample.RotationRevision,

                    req.ChampionPickPriority);

            }, GrimForestTeamCli.Decision);

        }



        public ZentaTia.GameRead.ClientObservation ReadSnapshot()

        {

            // Exposed as a method so it can be passed as a snapshot delegate to squad gear
            // preparation.
            return this.AdmittedSnapshot();

        }



        public GrimForestDailyCli.OpenTeamSubmit SubmitOpenTeam(GrimForestDailyCli.DailyObservation sample, GrimForestDailyCli.OpenTeamRequest req)

        {

            if (this.run.cancelled) return GrimForestDailyCli.OpenTeamSubmit.Refused;

            return this.Submit(

                GrimForestDailyCli.OpenTeamAction,

                () => this.Channel().DispatchFoggyForestOpenTeam(

                    req.AccountId, req.DifficultyId, req.SlotId, req.MapElementType, req.RotationRevision),

                GrimForestDailyCli.OpenTeamDecision);

        }



        /// <summary>
        /// Returns the shared cached channel, so disposing it affects every later submit in this
        /// session.
        /// </summary>
        public System.IDisposable OpenChannel()

        {

            return this.Channel();

        }



        public GrimForestFootprintCli.SubmitReceiptDiagnostic FootprintDiagnostic()

        {

            return this.footprintDiagnostic;

        }



        public GrimForestDailyCli.CollectibleResult ExecuteCollectible(GrimForestDailyCli.DailyObservation sample, GrimForestDailyCli.CollectibleRequest req)

        {

            // The collectible tile logic gets delegates for observing, for the channel and for
            // cancellation, rather than the session itself.
            return GrimForestDailyCli.ExecuteCollectibleTile(

                this.ObserveCollectible, this.Channel, this.run.cancelledCheck, sample, req);

        }



        public GrimForestDailyCli.DailyObservation ObserveCollectible()

        {

            return this.ReadObservation();

        }



        public GrimForestDailyCli.FinishDismissSubmit SubmitFinishDismiss(

            GrimForestDailyCli.DailyObservation sample, GrimForestDailyCli.FinishDismissRequest req)

        {

            if (this.run.cancelled)

                return GrimForestDailyCli.FinishDismissSubmit.Refused;

            return this.Submit(

                GrimForestDailyCli.FinishDismissAction,

                () => this.Channel().DismissFoggyForestFinish(

                    req.AccountId, req.BattleSetupId, req.ResultType, req.RotationRevision),

                GrimForestDailyCli.FinishDismissDecision);

        }



        public GrimForestTraitCards.Submission SubmitTraitCard(GrimForestTraitCards.Observation sample, int? cardId)

        {

            // Unlike most submits, trait cards are also refused while an action pause is requested
            // for the account.
            if (this.run.cancelled || ActionPause.Requested(this.run.args.AccountId))

                return GrimForestTraitCards.Submission.Refused;

            // Every outcome maps to Dispatched, even a channel error. The error itself is still
            // kept for SubmitFailure("trait-card").
            return this.Submit(

                "trait-card",

                () => this.Channel().DispatchGrimForestTraitCard(sample, cardId),

                _ => GrimForestTraitCards.Submission.Dispatched);

        }



        public GrimForestVendor.Submission SubmitVendor(GrimForestVendor.Sample sample, int step,

            GrimForestVendorOffer offer)

        {

            if (this.run.cancelled)

                return GrimForestVendor.Submission.Refused;

            // The action name depends on the step, so SubmitFailure must be queried with the same
            // step-derived name. A null offer or price sends zeros for every offer field.
            return this.Submit(

                GrimForestDailyCli.VendorSubmitAction(step),

                () => this.Channel().DispatchGrimForestVendor(

                    sample.AccountId, sample.Rotation, sample.DifficultyId, step,

                    offer?.ItemId ?? 0, offer?.Price?.CurrencyId ?? 0,

                    offer?.Price?.Amount ?? 0, offer?.PurchaseCount ?? 0),

                e => GrimForestDailyCli.OpenTeamDecision(e) switch

                {

                    GrimForestDailyCli.OpenTeamSubmit.Dispatched => GrimForestVendor.Submission.Dispatched,

                    GrimForestDailyCli.OpenTeamSubmit.Refused => GrimForestVendor.Submission.Refused,

                    _ => GrimForestVendor.Submission.Unknown,

                });

        }



        public GrimForestDailyCli.NavigationResult SubmitNavigation(GrimForestDailyCli.DailyObservation sample, string operation)

        {

            if (this.run.cancelled || ActionPause.Requested(this.run.args.AccountId))

                return new GrimForestDailyCli.NavigationResult(

                    GrimForestDailyCli.OpenTeamSubmit.Refused, null);

            // Navigation also bypasses Submit and does not update the stored submit failure.
            return GrimForestDailyCli.SubmitNavigationCommand(

                () => this.Channel().NavigateFoggyForest(sample.AccountId, operation));

        }



        public ChannelException SubmitFailure(string action)

        {

            // A stored failure is returned only when its action name matches. A failure from a
            // different action reads as null.
            return this.submitFailure is { } failed && failed.Item1 == action ? failed.Item2 : null;

        }



        /// <summary>
        /// Refreshing before, during (as the guard passed in) and after closing popups means a
        /// pause, cancel or process change stops the sequence at any point.
        /// </summary>
        public void ClearBastionEntryOffers()

        {

            this.GuardAndRefresh();

            this.Channel().CloseOfferPopups(this.GuardAndRefresh, this.run.log.WriteLine);

            this.GuardAndRefresh();

        }



        public GrimForestDailyCli.DailyObservation ObserveNavigation()

        {

            // Navigation observations skip snapshot retry, so a missing snapshot immediately
            // yields an unadmitted observation.
            return this.ReadObservation(retrySnapshot: false);

        }



        public void ConfirmRewardGear()

        {

            // Runs only if a channel is already open; it never opens one.
            this.channel?.ConfirmRewardGear(this.run.args.AccountId);

        }



        public ResourceSpendQuest.Progress ReadAdvancedEnergyQuest()

        {

            return GrimForestDailyCli.ReadAdvancedEnergyQuest(this.AdmittedSnapshot());

        }



        public string QuestStep(AreaQuestClaim.Target target, string step)

        {

            // The bound factory admits a snapshot before returning the channel, so each quest step
            // gets the same admission checks as the other reads.
            EngineChannel sender = AreaQuestClaim.Bind(() =>

            {

                this.AdmittedSnapshot();

                return this.Channel();

            });

            return target.Step(sender, step);

        }

    }

}
