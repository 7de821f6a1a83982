/*
 * Runs at most one guarded daily gear-ascension attempt against a live Raid process. Run and
 * InspectItem check the session and build a Client, and Visit drives the attempt through IClient.
 * Visit locks a per-account file, resumes a saved attempt for today's deadline or picks a target
 * with FindTarget, saves the attempt, then dispatches Step. Reconcile reads item, quest and
 * balance back until GearAscension.Settled accepts them. The saved JSON is written before
 * dispatch, so a run that dies after sending resumes reconciling rather than sending again.
 */
using System.ComponentModel;
using System.Text.Json;
using ZentaTia.GameRead;
namespace ZentaTia.Engine.Cli;
internal static class GearAscensionCli {
 internal static int Run(DesktopActionRequest request){try{
  // Blocked (exit 3) unless the root variable is set, ZENTATIA_SESSION parses as a non-empty
  // "D"-format GUID, and the request carries a quest id.
  string? root=Environment.GetEnvironmentVariable("IXLERIX_GEAR_ASCENSION_ROOT");if(string.IsNullOrWhiteSpace(root)||!Guid.TryParseExact(Environment.GetEnvironmentVariable("ZENTATIA_SESSION"),"D",out var session)||session==Guid.Empty||request.QuestId is not int questId)return Report(Console.Out,"blocked","Gear ascension needs an active session and quest.");
  // Pause checks read the account's ActionPause flag and waits use Thread.Sleep, so Visit can take
  // other delegates in their place.
  using var client=new Client(request);return Visit(client,root,request.GearAscension,questId,()=>ActionPause.Requested(request.AccountId),Thread.Sleep,Console.Out);
 }catch(Exception fault)when(Unavailable(fault)){return Report(Console.Out,"blocked",fault.Message);}}
 /// <summary>
 /// Binds a request to the start time from a fresh snapshot, then prints one readback for gearId as
 /// camelCase JSON, using the same account-and-gear-only step that FindTarget and Reconcile send.
 /// </summary>
 internal static int InspectItem(int pid,long accountId,int gearId){try{DateTime started=SnapshotPoll.Read(()=>ActionSources.For(pid).Serve().Snapshot?.State??throw new IOException("Raid is unavailable."),null).StartedUtc??throw new IOException("The Raid process is unavailable.");using var client=new Client(new(pid,started.ToString("O"),started,accountId,"gear-ascension",null,null,null,null,null,null,null,null,null,null,null,null,null,false,null,null,null,null));Console.WriteLine(JsonSerializer.Serialize(client.Step(new(accountId,gearId,null,null,null)),ActivityJson.StrictCamelCase));return 0;}catch(Exception fault)when(Unavailable(fault)){return Report(Console.Out,"blocked",fault.Message);}}
 internal static int Visit(IClient client,string root,GearAscensionApproval? approval,int questId,Func<bool> paused,Action<int> delay,TextWriter log){
  if(paused()||approval?.Valid==false)return Report(log,"noop","Gear ascension is paused or disabled.");
  // FileShare.None makes a second run for the same account fail to open the lock, and Run reports
  // that IOException as blocked.
  Directory.CreateDirectory(root);var path=Path.Combine(root,$"{client.AccountId}.ascension.json");using var gate=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // The deadline is the next UTC midnight: at 13:00 UTC it is 00:00 the next day. A saved attempt
  // whose account, quote or before-snapshot disagrees with its target throws instead of being
  // overwritten.
  long deadline=client.UtcNow.Date.AddDays(1).Ticks;if(File.Exists(path)){var saved=JsonSerializer.Deserialize<Attempt>(File.ReadAllBytes(path),ActivityJson.StrictCamelCase);if(saved?.Target.Valid!=true||saved.Target.AccountId!=client.AccountId||saved.Target.Quote is null||saved.Before.GearId!=saved.Target.GearId||saved.Before.Quote!=saved.Target.Quote)throw new IOException("The saved gear ascension attempt is invalid.");
   // With today's deadline a saved attempt is never resubmitted: it either reports confirmed or
   // gets one reconcile without waiting. An older attempt falls through and is later replaced.
   if(saved.Target.Deadline==deadline)return saved.Confirmed?Report(log,"noop","Today's gear ascension is confirmed."):Reconcile(client,path,saved,delay,log,false);}
  // The quest must still be open, uncounted, the selected id, and due at the same deadline.
  GearAscension.Quest? quest=client.ReadQuest();if(quest==null||quest.Complete||quest.Count!=0||quest.QuestId!=questId||quest.Deadline.Ticks!=deadline)return Report(log,"noop","The selected daily gear ascension quest is no longer open.");
  // The message tells a pause apart from an empty search and from an approved gear that failed its
  // checks.
  var target=FindTarget(client,approval,quest,paused);if(target==null)return Report(log,"noop",paused()?"Gear ascension paused before submission.":approval==null?"No affordable +16 gear with zero ascension stars is available.":"The approved gear or its next price is unavailable within the saved limit.");
  var (request,before)=target.Value;if(paused())return Report(log,"noop","Gear ascension paused before submission.");
  // The attempt is saved before dispatch. If a pause arrives after saving, the file is removed
  // because nothing was sent.
  var attempt=new Attempt(request,before,false);Save(path,attempt);if(paused()){File.Delete(path);return Report(log,"noop","Gear ascension paused before submission.");}
  // A precondition refusal means Raid took nothing, so the record goes. Other failures keep it,
  // because the step may have landed, and a later run reconciles.
  try{client.Step(request);}catch(ChannelException fault)when(fault.Code=="NAV_PRECONDITION_UNMET"){File.Delete(path);return Report(log,"noop","Raid refused the quote before submission. "+fault.Message);}catch(Exception fault)when(Unavailable(fault)){return Report(log,"held","Gear ascension dispatch awaits readback. "+fault.Message);}
  return Reconcile(client,path,attempt,delay,log,true);
 }
 private static (GearAscensionStep Target,GearAscensionReadback Before)? FindTarget(IClient client,GearAscensionApproval? approval,GearAscension.Quest quest,Func<bool> paused){var catalog=client.Catalog();
  // With an approval, only that gear is read and checked.
  if(approval!=null){var readback=client.Step(new(client.AccountId,approval.GearId,null,null,null));var approved=GearAscension.Approve(client.AccountId,approval,quest,readback,catalog);return approved==null?null:(approved,readback);}
  // Keeps prices for the step to ascension level 1 that are affordable and cost exactly one
  // resource, keyed by accessory flag and rank. ToDictionary throws on a duplicate key.
  var prices=catalog.Prices.Where(price=>price is{ToLevel:1,Affordable:true,Price.Count:1}).ToDictionary(price=>(price.Accessory,price.Rank),price=>price.Price.Values.Single());
  if(prices.Count==0)return null;
  // Kind 7 or above selects the accessory price. Items are tried cheapest first, then by id, so at
  // equal prices id 12 comes before id 40.
  foreach(var item in client.Gear().Where(item=>item.Level==16&&item.AscensionLevel==0&&item.Rank>=catalog.MinimumRank&&prices.ContainsKey((item.Kind>=7,item.Rank))).OrderBy(item=>prices[(item.Kind>=7,item.Rank)]).ThenBy(item=>item.Id)){
   if(paused())return null;
   // A gear that Raid refuses to read is skipped rather than ending the search.
   GearAscensionReadback readback;try{readback=client.Step(new(client.AccountId,item.Id,null,null,null));}catch(ChannelException fault)when(fault.Code=="NAV_PRECONDITION_UNMET"){continue;}
   // The live readback must match the listed revision, kind and rank and show zero ascension, or
   // the item has changed since listing.
   if(readback.Revision!=item.Revision||readback.Level!=0||readback.Kind!=item.Kind||readback.Rank!=item.Rank)continue;
   var found=new GearAscensionApproval(item.Id,prices[(item.Kind>=7,item.Rank)]);
   var request=GearAscension.Approve(client.AccountId,found,quest,readback,catalog);if(request!=null)return(request,readback);
  }
  return null;
 }
 private static int Reconcile(IClient client,string path,Attempt attempt,Action<int> delay,TextWriter log,bool wait){try{
  // With wait it reads up to 16 times, 250 ms apart, so about 3.75 s in all. Otherwise it reads
  // once. Confirmation is saved so later runs report noop.
  for(int attempts=0;attempts<(wait?16:1);attempts++){var saved=attempt.Target;var readback=client.Step(new(saved.AccountId,saved.GearId,null,null,null));var quest=client.ReadQuest();var balance=client.Balance(saved.Quote!.ResourceId);if(GearAscension.Settled(saved,attempt.Before,readback,quest,balance)){Save(path,attempt with{Confirmed=true});return Report(log,"complete",$"Gear {readback.GearId} reached ascension level {readback.Level}; "+$"resource {saved.Quote.ResourceId} spent {saved.Quote.Units}; quest {saved.QuestId} 1/1.");}
   if(wait&&attempts<15)delay(250);
  }
 }catch(Exception fault)when(Unavailable(fault)){return Report(log,"held","Gear ascension readback is unavailable. "+fault.Message);}
 // Held means the attempt file stays and the next run tries again.
 return Report(log,"held","The saved attempt awaits exact item, resource and quest readback.");}
 /// <summary>
 /// Writing to a .tmp file and then moving it over the target means the attempt file is only ever
 /// replaced whole.
 /// </summary>
 private static void Save(string path,Attempt attempt){var temporary=path+".tmp";File.WriteAllBytes(temporary,JsonSerializer.SerializeToUtf8Bytes(attempt,ActivityJson.StrictCamelCase));File.Move(temporary,path,true);}private sealed record Attempt(GearAscensionStep Target,GearAscensionReadback Before,bool Confirmed);
 /// <summary>
 /// These exception types are treated as a session or readback being unavailable and reported. Any
 /// other exception propagates.
 /// </summary>
 private static bool Unavailable(Exception error)=>error is IOException or InvalidOperationException or UnauthorizedAccessException or ChannelException or JsonException or Win32Exception;
 /// <summary>
 /// Exit codes are 3 for blocked, 1 for held, and 0 for noop or complete.
 /// </summary>
 private static int Report(TextWriter log,string status,string message){log.WriteLine("gear-ascension: status="+status+" "+message);return status=="blocked"?3:status=="held"?1:0;}
 internal interface IClient{long AccountId{get;}DateTime UtcNow{get;}GearAscension.Quest? ReadQuest();GearAscensionCatalog Catalog();IReadOnlyList<GearAscensionCandidate> Gear();long? Balance(int resourceId);GearAscensionReadback Step(GearAscensionStep request);}
 /// <summary>
 /// The Client reads game memory at the anchor and module base fixed at construction. Its channel
 /// opens on first use.
 /// </summary>
 private sealed class Client:IClient,IDisposable{private readonly DesktopActionRequest request;private readonly ProcessMemory memory;private readonly long anchor,gameBase;private readonly LayoutManifest layout;private EngineChannel? channel;
  public long AccountId=>request.AccountId;public DateTime UtcNow=>DateTime.UtcNow;
  /// <summary>
  /// The constructor throws unless the snapshot is validated and its start time, account, pinned
  /// build digest and resolved pid all match the request.
  /// </summary>
  public Client(DesktopActionRequest request){this.request=request;var source=ActionSources.For(request.Pid);var observed=SnapshotPoll.Read(()=>source.Serve().Snapshot?.State??throw new IOException("Raid is unavailable."),null);if(observed.Status!="candidate-state-validated"||observed.StartedUtc!=request.StartedUtc||observed.Account?.AccountId!=request.AccountId||observed.GameAssemblySha256!=ActionBuild.PinnedDigest||source.Resolution(request.StartedUtc) is not {} resolved||resolved.Pid!=request.Pid)throw new IOException("Gear ascension requires the bound Raid session, account and build.");
   var(loaded,layoutReason)=ArenaManifestLeg.TryLoad();if(loaded==null)throw new IOException(layoutReason??"The quest layout is unavailable.");layout=loaded;anchor=resolved.AnchorSlot;gameBase=observed.Modules.Single(module=>module.Name.Equals("GameAssembly.dll",StringComparison.OrdinalIgnoreCase)).Base;memory=new ProcessMemory(request.Pid);}
  /// <summary>
  /// A changed creation time means the pid now belongs to another process.
  /// </summary>
  private void CheckProcess(){if(memory.CreationTimeFileTime()!=request.StartedUtc.ToFileTimeUtc())throw new IOException("Raid process changed.");}
  /// <summary>
  /// Returns null if the UTC date rolled over during the read, so a quest is never judged against
  /// the wrong day.
  /// </summary>
  public GearAscension.Quest? ReadQuest(){CheckProcess();var before=UtcNow;var snapshot=new QuestsReader(memory).Read(anchor,layout,ActionBuild.PinnedDigest,false,false,false,AccountId,false,false,true);return before.Date!=UtcNow.Date?null:GearAscension.ReadQuest(snapshot,before);}
  public GearAscensionCatalog Catalog(){CheckProcess();return new GearAscensionReader(memory).Read(anchor,gameBase,ActionBuild.PinnedDigest,AccountId);}
  /// <summary>
  /// Checking both before and after the read rejects a list read across a process change.
  /// </summary>
  public IReadOnlyList<GearAscensionCandidate> Gear(){CheckProcess();var read=SquadGearReader.ReadAscensionGear(memory,anchor,gameBase,ActionBuild.PinnedDigest,AccountId);CheckProcess();return read;}
  /// <summary>
  /// Returns null when the account has no row for the resource.
  /// </summary>
  public long? Balance(int resourceId){CheckProcess();var account=new AccountReader(memory).Read(anchor,true,ActionBuild.PinnedDigest);return account.AccountId!=AccountId?throw new IOException("Raid account changed."):account.ResourceBalances.SingleOrDefault(row=>row.ResourceTypeId==resourceId)?.Amount;}
  /// <summary>
  /// The channel is opened once, reused by every later step, and released in Dispose.
  /// </summary>
  public GearAscensionReadback Step(GearAscensionStep request){CheckProcess();return(channel??=EngineChannel.Open(this.request.Pid))!.GearAscensionStep(request);}
  public void Dispose(){channel?.Dispose();memory.Dispose();}
 }
}
