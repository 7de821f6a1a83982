/*
 * Applies at most one Glyph material to one gear item per run, using a per-account JSON day file
 * that records the current UTC day's silver spent, the gear/material pairs already settled and any
 * outstanding submission. Run checks the environment and request, then builds a process-backed
 * client. Visit holds an exclusive lock file and first settles any outstanding submission through
 * Reconcile. Otherwise it filters stock, affordability and gear, quotes candidates through
 * FindTarget, saves the reservation before submitting, and then reconciles. Report prints one
 * status line and maps it to an exit code, and IClient lets Visit run with injected pause, delay
 * and output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ZentaTia.GameRead;

namespace ZentaTia.Engine.Cli;

internal static class GlyphApplyCli
{
    /// <summary>
    /// Returns blocked (3) when the glyph root, a non-empty session GUID in "D" format, a valid
    /// Glyph policy or a quest id is missing. The pause check is passed as a delegate so Visit
    /// re-evaluates it between steps rather than once.
    /// </summary>
    internal static int Run(DesktopActionRequest request)
    {
        try
        {
            var root = Environment.GetEnvironmentVariable("IXLERIX_GLYPH_ROOT");
            if (string.IsNullOrWhiteSpace(root)||
                !Guid.TryParseExact(Environment.GetEnvironmentVariable("ZENTATIA_SESSION"),"D",out var session)||
                session==Guid.Empty||request.GlyphPolicy is not {Valid:true}||request.QuestId is not {} questId)
                return Report(Console.Out,"blocked","Glyph application needs an active session and saved Glyph settings.");
            using var client=new Client(request.Pid,request.AccountId,request.StartedUtc);
            return Visit(client,root,request.GlyphPolicy,questId,
                ()=>ActionPause.Requested(request.AccountId),Thread.Sleep,Console.Out);
        }
        catch(Exception error) when(Unavailable(error))
        {
            return Report(Console.Out,"blocked",error.Message);
        }
    }

    /// <summary>
    /// Prints the raw quote receipt for one pair as JSON and returns 0; it touches no day file or
    /// lock and passes no expected start time to the client.
    /// </summary>
    internal static int InspectPair(int pid,long accountId,GlyphPair pair)
    {
        try
        {
            using var client=new Client(pid,accountId,null);
            Console.WriteLine(JsonSerializer.Serialize(
                client.Step(new GlyphStep("quote",accountId,pair)),ActivityJson.StrictCamelCase));
            return 0;
        }
        catch(Exception error)when(Unavailable(error))
        {
            return Report(Console.Out,"blocked",error.Message);
        }
    }

    internal static int Visit(IClient client,string root,GlyphPolicy policy,int questId,
        Func<bool> paused,Action<int> delay,TextWriter log)
    {
        if(paused()||!policy.Valid)return Report(log,"noop","Glyph application is paused or disabled.");
        Directory.CreateDirectory(root);
        var path=Path.Combine(root,client.AccountId+".glyphs.json");
        // FileShare.None makes a second concurrent run for the same account fail with IOException,
        // so two runs never read and rewrite the same day file together.
        using var guard=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Deadline is the tick count of the next UTC midnight; at 14:00 UTC it is the midnight ten
        // hours later, and ReadDay starts a fresh day when the saved deadline differs.
        var deadline=client.UtcNow.Date.AddDays(1).Ticks;var day=ReadDay(path,client.AccountId,deadline);
        // An outstanding submission is always settled first, with a single inspect, so each day
        // file holds at most one unresolved submission.
        if(day.Pending!=null)return Reconcile(client,path,day,delay,log,false);
        var quest=client.ReadQuest();
        // The quest must be unfinished, match the requested id and close at the same midnight as
        // the day file.
        if(quest is not {Complete:false}|| quest.Id!=questId||quest.Deadline.Ticks!=deadline)
            return Report(log,"noop","The selected Glyph quest is no longer open.");
        var stocked=client.Catalog().Where(material=>material is not null&&material.PermanentStock>0&&
            !material.HasTimeLimitedStock&&policy.MaterialIds.Contains(material.MaterialId))
            .ToDictionary(material=>material.MaterialId);
        // Materials keep the order of policy.MaterialIds, not catalog order, so FindTarget tries
        // them in the policy's order.
        var materials=policy.MaterialIds.Where(stocked.ContainsKey).Select(id=>stocked[id]).ToArray();
        if(materials.Length==0)return Report(log,"noop","No selected Glyph has available permanent stock.");
        // The balance is read once through the first material's wallet and then compared against
        // every material's Silver cost.
        var silver=client.Wallet(materials[0].MaterialId).Silver;
        var affordable=materials.Where(material=>material.Silver<=silver).ToArray();
        if(affordable.Length==0)return Report(log,"noop","No selected Glyph with stock is affordable at the current silver balance.");
        var gear=client.Gear(policy.GearLevel).Where(item=>item.Rank is 5 or 6).ToArray();
        // Gear order is randomized, so which eligible item is tried first varies between runs.
        Random.Shared.Shuffle(gear.AsSpan());
        var target=FindTarget(client,gear,affordable,day.Resolved.ToHashSet(),paused,log);
        if(target is null)return Report(log,"noop",paused()?"Glyph application paused before submission.":
            "No five- or six-star gear at the selected level has a matching unenchanted substat and affordable Glyph stock.");
        if(paused())return Report(log,"noop","Glyph application paused before submission.");
        var step=new GlyphStep("submit",client.AccountId,target.Value.Pair,
            new GlyphReservation(quest.Id,deadline,quest.Count,Guid.NewGuid(),target.Value.Quote));
        // The reservation is saved before Step, so a crash after submission leaves a record that
        // the next run reconciles instead of submitting again.
        var pending=day with{Pending=step};Save(path,pending);
        if(paused()){Save(path,day);return Report(log,"noop","Glyph application paused before submission.");}
        try
        {
            // Any state other than "submitted" keeps the reservation on disk and reports held
            // (exit 1).
            if(client.Step(step).State!="submitted")
                return Report(log,"held","The Glyph submission remains reserved while its outcome is unverified.");
        }
        catch(ChannelException error)when(error.Code=="NAV_PRECONDITION_UNMET")
        {
            // This refusal code means nothing was submitted, so the reservation is removed and the
            // pair stays eligible for later runs.
            Save(path,day);return Report(log,"noop","Raid refused the quote before submission. "+error.Message);
        }
        catch(Exception error)when(Unavailable(error))
        {
            // For other errors the outcome is unknown, so the reservation stays for a later
            // Reconcile.
            return Report(log,"held","Glyph submission awaits readback. "+error.Message);
        }
        return Reconcile(client,path,pending,delay,log,true);
    }

    /// <summary>
    /// Checks gear by material in nested order and returns the first pair whose live quote
    /// qualifies; a refused quote is logged and the search continues.
    /// </summary>
    private static (GlyphPair Pair,GlyphQuote Quote)? FindTarget(IClient client,
        IReadOnlyList<GlyphGear> gear,IReadOnlyList<GlyphCatalogEntry> materials,
        HashSet<GlyphPair> resolved,Func<bool> paused,TextWriter log)
    {
        foreach(var equipment in gear)foreach(var material in materials)
        {
            if(paused())return null;
            // A material may only go on gear of equal or higher rank.
            if(material.Rank>equipment.Rank)continue;
            if(!equipment.UnenchantedSubstats.Contains((material.StatId,material.Absolute)))continue;
            var pair=new GlyphPair(equipment.Id,material.MaterialId);
            if(resolved.Contains(pair))continue;
            try
            {
                var quote=client.Step(new GlyphStep("quote",client.AccountId,pair));
                // The quote must be "quoted" with an unused bonus, its revision must match the
                // gear as read, and GlyphApply.Affordable must accept it.
                if(quote is {State:"quoted",Quote.UnusedBonus:true}&&
                    quote.Quote.Revision==equipment.Revision&&GlyphApply.Affordable(quote.Quote,material))
                    return (pair,quote.Quote);
            }
            catch(ChannelException error)when(error.Code=="NAV_PRECONDITION_UNMET")
            {
                log.WriteLine($"Glyph quote refused for gear {pair.GearId} and material {pair.MaterialId}. {error.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// A missing file yields an empty day. A file that fails validation throws IOException, which
    /// Run reports as blocked.
    /// </summary>
    private static Day ReadDay(string path,long accountId,long deadline)
    {
        if(!File.Exists(path))return new(deadline,0,[],null);
        var day=JsonSerializer.Deserialize<Day>(File.ReadAllBytes(path),ActivityJson.StrictCamelCase);
        // Deadline must be positive and a whole number of days in ticks, i.e. a UTC midnight;
        // Resolved must hold distinct valid pairs; a Pending entry must be a valid submit for this
        // account, reserved for the same deadline, and not already resolved.
        if(day is not{Deadline:>0}|| day.Deadline%TimeSpan.TicksPerDay is not 0L||
            day.Spent is<0or>FrameJson.MaxWireInteger||day.Resolved is not {Length:>=0}||
            day.Resolved.Any(pair=>pair is not {Valid:true})||day.Resolved.Distinct().Count()!=day.Resolved.Length||
            day.Pending is not null&&(day.Pending is not {Valid:true,Step:"submit"}||day.Pending.AccountId!=accountId||
                day.Pending.Reservation?.Deadline!=day.Deadline||day.Resolved.Contains(day.Pending.Pair)))
            throw new IOException("The saved Glyph attempt history is invalid.");
        // A valid file from another day is replaced by an empty day, which also drops that day's
        // pending reservation.
        return day.Deadline==deadline?day:new(deadline,0,[],null);
    }

    /// <summary>
    /// With wait it inspects up to 20 times with 250 ms between tries (at most 19 delays, about
    /// 4.75 s); without wait it inspects once.
    /// </summary>
    private static int Reconcile(IClient client,string path,Day day,Action<int> delay,TextWriter log,bool wait)
    {
        var reservation=day.Pending!;
        try
        {
            for(var attempt=0;attempt<(wait?20:1);attempt++)
            {
                var receipt=client.Step(reservation with{Step="inspect"});
                // Terminal receipts are settled against a fresh quest and wallet read. "absent" or
                // "unknown" stop polling and leave the reservation held.
                if(receipt.State is "improved"or"unchanged"or"failed")
                {
                    var quest=client.ReadQuest();
                    var settlement=GlyphApply.Reconcile(reservation,receipt,quest,
                        client.Wallet(reservation.Pair.MaterialId));
                    if(settlement!=GlyphApply.Settlement.Pending)
                    {
                        var price=reservation.Reservation!.Quote.Price;
                        // Refused adds nothing, while Credited and Spent add the quoted price;
                        // Spent 1200 plus price 300 saves 1500.
                        var spent=settlement==GlyphApply.Settlement.Refused?0:price;
                        Save(path,day with{Spent=day.Spent+spent,
                            Resolved=[..day.Resolved,reservation.Pair],Pending=null});
                        return settlement switch
                        {
                            GlyphApply.Settlement.Credited=>Report(log,"credited",
                                $"Gear {reservation.Pair.GearId} received Glyph {reservation.Pair.MaterialId}; {price} silver spent; quest {quest.Count}/3."),
                            GlyphApply.Settlement.Spent=>Report(log,"spent",
                                $"One Glyph and {price} silver consumed; quest remains at {quest.Count}/3."),
                            _=>Report(log,"refused","The command failed and the Glyph, silver and quest are unchanged.")
                        };
                    }
                }
                else if(receipt.State is "absent"or"unknown")break;
                if(wait&&attempt<19)delay(250);
            }
        }
        catch(Exception error)when(Unavailable(error))
        {
            return Report(log,"held","Glyph readback is unavailable. "+error.Message);
        }
        return Report(log,"held","The saved Glyph attempt awaits the command result, exact debit and quest readback.");
    }

    private static void Save(string path,Day day)
    {
        // Writing a temp file and then moving it over the target means readers see either the old
        // or the new JSON, not a partial write.
        var temp=path+".tmp";File.WriteAllBytes(temp,JsonSerializer.SerializeToUtf8Bytes(day,ActivityJson.StrictCamelCase));
        File.Move(temp,path,true);
    }

    /// <summary>
    /// These exception types count as expected runtime failures and become blocked or held; any
    /// other exception propagates to the caller.
    /// </summary>
    private static bool Unavailable(Exception error)=>error is IOException or InvalidOperationException or
        UnauthorizedAccessException or ChannelException or JsonException or Win32Exception;
    private static int Report(TextWriter log,string state,string detail)
    {
        log.WriteLine("glyph-apply: status="+state+" "+detail);
        // blocked maps to 3, held to 1, and noop, credited, spent and refused to 0.
        return state switch{"blocked"=>3,"held"=>1,_=>0};
    }

    private sealed record Day(long Deadline,long Spent,GlyphPair[] Resolved,GlyphStep? Pending);

    internal interface IClient
    {
        long AccountId{get;}DateTime UtcNow{get;}GlyphApply.Quest? ReadQuest();IReadOnlyList<GlyphCatalogEntry> Catalog();
        IReadOnlyList<GlyphGear> Gear(int level);GlyphWallet Wallet(int materialId);GlyphReceipt Step(GlyphStep target);
    }

    /// <summary>
    /// Every read first confirms through SameProcess that the attached process is unchanged; Gear
    /// checks again after reading.
    /// </summary>
    private sealed class Client(int pid,long accountId,DateTime? expectedStart):PveActionClient(pid,accountId,expectedStart),IClient
    {
        public DateTime UtcNow=>DateTime.UtcNow;
        public GlyphApply.Quest? ReadQuest()
        {
            CheckProcess();
            var (layout,layoutError)=ArenaManifestLeg.TryLoad();
            if(layout is null)throw new IOException(layoutError??"The quest layout is unavailable.");
            var observed=UtcNow;
            var snapshot=new QuestsReader(Memory).Read(Slot,layout,Digest,false,false,false,AccountId,false,false,false);
            // If the UTC date changed during the read it returns null, which Visit treats as a
            // quest that is no longer open.
            return observed.Date==UtcNow.Date?GlyphApply.ReadQuest(snapshot,observed):null;
        }
        public IReadOnlyList<GlyphCatalogEntry> Catalog(){CheckProcess();
            return new GlyphCatalogReader(Memory).Read(Slot,GameBase,Digest,AccountId);}
        public IReadOnlyList<GlyphGear> Gear(int level)
        {CheckProcess();var gear=SquadGearReader.ReadGlyphGear(Memory,Slot,GameBase,Digest,AccountId,level);CheckProcess();return gear;}
        public GlyphWallet Wallet(int materialId){CheckProcess();
            return new GlyphCatalogReader(Memory).ReadWallet(Slot,Digest,AccountId,materialId);}
        public GlyphReceipt Step(GlyphStep target){CheckProcess();return Channel.GlyphApplyStep(target);}
        private void CheckProcess() {if(!SameProcess())throw new IOException("Raid process changed during Glyph verification.");}
    }
}
