/*
 * Builds a validated Mastery catalog from target memory: every node with its prerequisites and
 * scroll prices and, when a hero ID is given, that hero's opened nodes, reset count and scroll
 * wallet. Read checks the digest and the account, turns the static list into MasteryNode records,
 * checks that each parent exists, then optionally calls ReadHero. Scrolls and ListOfIds decode the
 * dictionary and list fields that both paths share. All reads share one SampleGuard, which is
 * verified once before returning, and every inconsistency throws IOException.
 */
using System.Buffers.Binary;

namespace ZentaTia.GameRead;
public sealed record MasteryNode(int Id, IReadOnlyList<int> ParentIds, IReadOnlyDictionary<int,int> Scrolls);
public sealed record HeroMasteryWallet(int HeroId,int HeroTypeId,int ResetCount,IReadOnlyList<int> OpenedNodes,IReadOnlyDictionary<int,int> Scrolls);
public sealed record MasteryCatalog(IReadOnlyList<MasteryNode> Nodes,HeroMasteryWallet Hero);

/// <summary>Typed Mastery traversal: preflight, catalog and optional hero.</summary>
public sealed class MasteryCatalogReader(IReadMemory memory)
{
 /// <summary>
 /// Only these two exact digests are admitted, and null is rejected.
 /// </summary>
 static bool Admitted(string? d)=>d is "cd6076585b86cb64b89bcabc00869e7c5f839e1cb470b5a9e60964cc350fa106" or
    "e1f001fff09b6b906e4ea21ab296c6dbb6d0e967a41df8bd098585a18091b1db";
 public MasteryCatalog Read(long slot,long gameBase,string? digest,long accountId,int? heroId)
 {
  // A null heroId means catalog only, while a zero or negative heroId is refused.
  if(!Admitted(digest)||(heroId!=null&&heroId<=0))throw new IOException("Mastery preflight requires an admitted target and build.");
  // The account is read through the same guard and must equal the caller's ID.
  var s=new SampleGuard(memory);var account=new AccountReader(s).Read(slot,false,digest);if(account.AccountId!=accountId)throw new IOException("The Mastery account changed.");
  var list=Walk.Typed(s,PveStageMemory.StaticData(s,gameBase,digest)+0xC0,"StaticMasteryData"); var(values,count)=Walk.ListOf(s,Walk.Typed(s,list+24,"List`1"),256); var nodes=new Dictionary<int,MasteryNode>();
  // A node is rejected if its ID is not positive, it has no scroll price or all its prices are
  // zero, it lists itself as a parent, or its ID repeats and TryAdd fails.
  for(int i=0;i<count;i++){long pointer=Walk.Typed(s,values+32+8*i,"MasteryType");var id=Walk.Int32(s,pointer+16);var scrolls=Scrolls(s,pointer+24);var parents=ListOfIds(s,pointer+32,16);if(id<=0||scrolls.Count==0||scrolls.Values.All(a=>a==0)||parents.Contains(id)||!nodes.TryAdd(id,new MasteryNode(id,parents,scrolls)))throw new IOException("The Mastery catalog contains an invalid node.");}
  // Parents are checked only after every node is loaded, so a parent may come later in the list.
  if(nodes.Count==0||nodes.Values.Any(n=>n.ParentIds.Any(p=>!nodes.ContainsKey(p))))throw new IOException("The Mastery prerequisite catalog is incomplete.");
  HeroMasteryWallet? hero=heroId is {} selected?ReadHero(s,slot,digest!,selected):null;if(hero!=null&&hero.OpenedNodes.Any(id=>!nodes.ContainsKey(id)))throw new IOException("The champion has a Mastery outside the current catalog.");
  // Nodes are returned sorted by ID, and without a hero ID the Hero value is null.
  s.Verify();return new(nodes.Values.OrderBy(n=>n.Id).ToArray(),hero!);
 }
 static HeroMasteryWallet ReadHero(IReadMemory sample,long slot,string digest,int heroId)
 {
  var identity=Walk.ResolveApp(sample,slot);var user=Walk.UserWrapper(sample,identity.Game,digest);var heroesWrapper=Walk.Typed(sample,user+40,"HeroesWrapper");var heroesData=Walk.Typed(sample,heroesWrapper+136,"UpdatableHeroData");
  if(!PveStageMemory.ObjectEntries(sample,heroesData+24,4096).TryGetValue(heroId,out var pointer))throw new IOException("The selected Mastery champion is unavailable.");
  var hero=Walk.TypedObject(sample,pointer,"Hero");var heroTypeId=Walk.Int32(sample,hero+28);if(Walk.Int32(sample,hero+24)!=heroId||heroTypeId<=0)throw new IOException("The selected Mastery champion identity changed.");
  // A zero pointer here yields a hero with zero resets, no opened nodes and an empty wallet.
  var state=Walk.Int64(sample,hero+104);if(state==0)return new(heroId,heroTypeId,0,[],new Dictionary<int,int>());
  state=Walk.TypedObject(sample,state,"HeroMasteryData");
  var reset=Walk.Int32(sample,state+40);if(reset<0)throw new IOException("Invalid Mastery reset count.");
  return new(heroId,heroTypeId,reset,ListOfIds(sample,state+32,64),Scrolls(sample,state+16));
 }
 /// <summary>
 /// Each entry takes 16 bytes; entries whose first int is negative are skipped, and otherwise the
 /// type sits at offset 8 and the amount at 12. Types must be 1 to 3, amounts must not be negative,
 /// and a repeated type throws.
 /// </summary>
 static IReadOnlyDictionary<int,int> Scrolls(IReadMemory sample,long field){var pointer=Walk.Int64(sample,field);var result=new SortedDictionary<int,int>();if(pointer==0)return result;var dictionary=Walk.TypedObject(sample,pointer,"Dictionary`2");var(entries,count)=SemanticWalk.DictionaryOf(sample,dictionary,8);var raw=SemanticWalk.EntryBytes(sample,entries,count,16);for(int i=0;i<raw.Length;i+=16)if(BitConverter.ToInt32(raw,i)>=0){var type=BitConverter.ToInt32(raw,i+8);var amount=BitConverter.ToInt32(raw,i+12);if(type is<1 or>3||amount<0||!result.TryAdd(type,amount))throw new IOException("The Mastery scroll wallet or price contains an invalid entry.");}return result;}
 /// <summary>
 /// IDs are 4-byte ints starting 32 bytes past values; each must be positive and unique, and a zero
 /// list pointer gives an empty list.
 /// </summary>
 static IReadOnlyList<int> ListOfIds(IReadMemory sample,long field,int capacity){var pointer=Walk.Int64(sample,field);if(pointer==0)return[];var(values,count)=Walk.ListOf(sample,Walk.TypedObject(sample,pointer,"List`1"),capacity);var result=new List<int>(count);var seen=new HashSet<int>();for(int i=0;i<count;i++){var id=Walk.Int32(sample,values+32+4*i);if(id<=0||!seen.Add(id))throw new IOException("The Mastery ID list contains an invalid or repeated node.");result.Add(id);}return result;}
}
