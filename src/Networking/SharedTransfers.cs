/*
 * Routes linked-storage chest transfers and item use through one of two chest backends chosen at
 * runtime. Every backend type and member is reached by reflection, and resolved types are cached
 * by name. Move and Use check the request, pass Ready, dispatch to the backend and raise the
 * shared waiting flag. The Observe coroutine then polls HasPendingWork each frame and clears
 * waiting once no slots are blocked and no packages remain. Two Harmony patches let a drop-outside
 * act on a linked source chest and return consumables the player can no longer use.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection; using BepInEx.Logging; using HarmonyLib; using UnityEngine;
namespace ChestLink.Networking;
internal static class SharedTransfers {
 /// <summary>
 /// Types caches backend types by full name. waiting stays true from dispatch until Observe sees
 /// the backend settle. nextBlockedLog is the realtime before which blocked-chest warnings are
 /// suppressed.
 /// </summary>
 static readonly Dictionary<string,Type> Types=new(); static bool waiting; static float nextBlockedLog;
 internal static string Backend=>Compatibility.MultiUserChestCompat.Installed ? "MultiUserChest" : "ChestLink.SharedChests";
 /// <summary>
 /// Builds a one-line status for warnings; slot blocks are listed as key:value pairs, and only for
 /// the built-in backend.
 /// </summary>
 internal static string DiagnosticState(){var p=Player.m_localPlayer; string pkg=Compatibility.MultiUserChestCompat.Installed?"external-MUC":SharedChests.PackageHandler.PendingSummary(); string blocks=""; if(!Compatibility.MultiUserChestCompat.Installed&&p!=null){var b=SharedChests.InventoryBlock.Get(p.GetInventory()); blocks=$" consumeBlocked={b.BlockConsume} allBlocked={b.BlockAllSlots} slots=[{string.Join(",",b.BlockedSlots.Select(x=>x.Key+":"+x.Value))}]";} return $"backend={Backend} waiting={waiting} bulkBusy={ChestLinkTransactions.IsLocalSortBusy} playerBlocked={p!=null&&Blocked(p.GetInventory())} pending=[{pkg}]{blocks}";}
 /// <summary>
 /// True while a dispatch is in flight or the local player's inventory has blocked slots or
 /// outstanding packages.
 /// </summary>
 internal static bool Busy=>waiting||HasPendingWork(Player.m_localPlayer!=null?new[]{Player.m_localPlayer.GetInventory()}:new Inventory[0]);

 /// <summary>
 /// Resolves a name under the active backend namespace, e.g. InventoryBlock becomes
 /// MultiUserChest.InventoryBlock when that mod is installed. The throw fires before the
 /// assignment, so a failed lookup is never cached and is retried on every call.
 /// </summary>
 static Type BackendType(string name){var full=$"{Backend}.{name}"; return Types.TryGetValue(full,out var t)?t:Types[full]=AccessTools.TypeByName(full)??throw new InvalidOperationException("Unsupported chest backend: "+full);}
 /// <summary>
 /// Picks the one static, non-generic method with this name that takes exactly args.Length
 /// parameters. Single throws if none or several match, so overloads of equal arity can't be called
 /// this way.
 /// </summary>
 internal static object Call(string type,string method,params object[] args)=>BackendType(type).GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static).Single(x=>x.Name==method&&!x.IsGenericMethod&&x.GetParameters().Length==args.Length).Invoke(null,args);
 static object New(string type,params object[] args)=>Activator.CreateInstance(BackendType(type),args);
 static object Block(Inventory inv)=>Call("InventoryBlock","Get",inv);
 static bool Blocked(Inventory inv)=>(bool)BackendType("InventoryBlock").GetMethod("IsAnySlotBlocked").Invoke(Block(inv),null);
 internal static bool HasPendingWork(IEnumerable<Inventory> inventories)
 {
  // An installed but incompatible MultiUserChest reports work as pending forever, which keeps Busy
  // true and Observe looping.
  if(Compatibility.MultiUserChestCompat.Installed && !Compatibility.MultiUserChestCompat.Compatible) return true;
  foreach(var inv in inventories.Where(x=>x!=null))
  {
   if(Blocked(inv)) return true;
   // args[1] receives the out value of the reflected TryGetValue: the preview packages recorded
   // for this inventory.
   var changes=BackendType("InventoryPreview").GetField("PackageChanges").GetValue(null); var args=new object[]{inv,null};
   if((bool)changes.GetType().GetMethod("TryGetValue").Invoke(changes,args) && args[1] is IEnumerable items)
   {
    var packages=(System.Collections.IDictionary)BackendType("PackageHandler").GetField("Packages",BindingFlags.Static|BindingFlags.NonPublic).GetValue(null);
    // A preview entry counts as pending only while its RequestID is still in the handler's package
    // table.
    foreach(var p in items) { int id=(int)p.GetType().GetProperty("RequestID").GetValue(p); if(packages.Contains(id)) return true; }
   }
  }
  return false;
 }
 static bool Ready(Container chest)
 {
  if(!ChestLinkTransactions.EnsureSession()) { Show("Connecting to storage…"); return false; }
  if(chest==null||chest.m_nview==null||!chest.m_nview.IsValid()||!chest.m_nview.HasOwner()) return false;
  if(Compatibility.MultiUserChestCompat.Installed && !Compatibility.MultiUserChestCompat.Compatible) { Show("Incompatible MultiUserChest version."); return false; }
  // An in-flight dispatch, a local sort, a transaction lock on the chest, or pending backend work
  // on either inventory refuses the request.
  if(waiting||ChestLinkTransactions.IsLocalSortBusy||ChestLinkTransactions.TryGetBlockingLock(chest,out _)||HasPendingWork(new[]{chest.GetInventory(),Player.m_localPlayer.GetInventory()}))
  {
   // Logs at most once per five seconds of real time, so a held click doesn't flood the log.
   if(Time.realtimeSinceStartup>=nextBlockedLog){nextBlockedLog=Time.realtimeSinceStartup+5f;ChestLinkTransactions.TryGetBlockingLock(chest,out var blockingLock);ChestLinkPlugin.Log.LogWarning(string.Format("[Shared] blocked chest={0} owner={1} lock={2} {3}",chest.m_nview.GetZDO().m_uid,chest.m_nview.GetZDO().GetOwner(),blockingLock?.TransactionId??"none",DiagnosticState()));}
   Show("Finishing previous action…"); return false;
  }
  // Access and a fresh chest-state refresh are checked last, after the cheaper busy tests.
  return chest.CheckAccess(Player.m_localPlayer.GetPlayerID())&&ChestLink.SharedChests.ChestState.Refresh(chest,"linked-request");
 }

 internal static bool Move(Container chest,Inventory source,Inventory target,ItemDrop.ItemData item,int amount,Vector2i to)
 {
  if(Player.m_localPlayer==null||item==null||item.m_shared.m_questItem||amount<=0||!source.ContainsItem(item)||!Ready(chest))return false;
  var player=Player.m_localPlayer.GetInventory(); var storage=chest.GetInventory();
  // Allows only player to chest, chest to player, and chest to chest; any other pairing is
  // rejected.
  if((source!=player||target!=storage)&&(source!=storage||target!=player)&&(source!=storage||target!=storage))return false;
  // Checked again because Ready refreshes chest state. The amount is then clamped: asking for 50
  // from a stack of 20 moves 20.
  if(!source.ContainsItem(item)){Show("Items changed. Try again.");return false;} amount=Math.Min(amount,item.m_stack);
  var destination=to.x>=0&&to.y>=0?target.GetItemAt(to.x,to.y):null;
  // A different item in the target slot is accepted only when the whole stack moves, making it a
  // swap; a partial move onto a different item fails.
  if(destination!=null&&(destination.m_shared.m_questItem||(ChestLink.Storage.NetworkInventoryCommit.Identity(destination)!=ChestLink.Storage.NetworkInventoryCommit.Identity(item)&&amount!=item.m_stack)))return false;
  // Items leaving the player, and a player item about to be swapped out, are unequipped first.
  if(source==player) { Player.m_localPlayer.RemoveEquipAction(item);Player.m_localPlayer.UnequipItem(item,false); }
  if(target==player&&destination!=null) { Player.m_localPlayer.RemoveEquipAction(destination);Player.m_localPlayer.UnequipItem(destination,false); }
  try {
   // waiting is raised before dispatch so a second click sees Busy. Chest-internal moves register
   // a preview package before the RPC is sent, which lets HasPendingWork track the request.
   waiting=true; if(source==storage&&target==storage) { var r=New("RequestMove",item,to,amount,storage);Call("InventoryPreview","AddPackage",r);Call("Patches.GamePatches","InvokeRPC",chest.m_nview,Rpc("ItemMoveRPC"),r); }
   else if(source==player) Call("ContainerHandler","AddItemToChest",chest,item,player,to,Player.m_localPlayer.GetZDOID(),amount);
   else Call("ContainerHandler","RemoveItemFromChest",chest,item,player,to,Player.m_localPlayer.GetZDOID(),amount,destination!=null&&ChestLink.Storage.NetworkInventoryCommit.Identity(destination)!=ChestLink.Storage.NetworkInventoryCommit.Identity(item)?destination:null);
   // Observe clears waiting once the backend settles; the catch below clears it directly when
   // dispatch throws.
   ChestLinkPlugin.Instance.StartCoroutine(Observe(chest,player)); return true;
  } catch(Exception e) { waiting=false;ChestLinkPlugin.Log.LogError("[Shared] dispatch failed: "+e);Show("Transfer interrupted. Storage temporarily locked.");return false; }
 }
 /// <summary>
 /// RPC names are read as constant field values from the backend's patch class.
 /// </summary>
 static string Rpc(string name)=>(string)BackendType("Patches.ContainerPatch").GetField(name).GetRawConstantValue();
 internal static bool Use(Container chest,ItemDrop.ItemData item)
 {
  var p=Player.m_localPlayer; if(p==null||item==null||!Ready(chest))return false;
  // Equipable items move as a whole stack into the player inventory with no target slot, then are
  // equipped once the transfer settles.
  if(item.IsEquipable()){
   if(!p.GetInventory().CanAddItem(item,item.m_stack)){Show("Make room in your inventory first.");return false;}
   string id=ChestLink.Storage.NetworkInventoryCommit.Identity(item); if(!Move(chest,chest.GetInventory(),p.GetInventory(),item,item.m_stack,new Vector2i(-1,-1)))return false;
   ChestLinkPlugin.Instance.StartCoroutine(EquipAfter(p,id));return true;
  }
  if(!p.CanConsumeItem(item,false))return false;
  waiting=true; try { var req=New("RequestConsume",item);
   // With MultiUserChest, consumption is blocked on the player inventory until the response
   // arrives. MucConsumeReturnPatch or the catch below clears it.
   if(Compatibility.MultiUserChestCompat.Installed)BackendType("InventoryBlock").GetProperty("BlockConsume").SetValue(Block(p.GetInventory()),true);
   Call("Patches.GamePatches","InvokeRPC",chest.m_nview,Rpc("ItemConsumeRPC"),req);ChestLinkPlugin.Instance.StartCoroutine(Observe(chest,p.GetInventory()));return true;
  } catch(Exception e){waiting=false;if(Compatibility.MultiUserChestCompat.Installed)BackendType("InventoryBlock").GetProperty("BlockConsume").SetValue(Block(p.GetInventory()),false);ChestLinkPlugin.Log.LogError("[Shared] use dispatch failed: "+e);return false;}
 }
 static IEnumerator Observe(Container chest,Inventory player)
 {
  // Keeps the ZNet instance so polling stops if the session changes. The first warning comes after
  // 10 seconds, then one every 30.
  var session=ZNet.instance; float started=Time.realtimeSinceStartup; bool warned=false; float nextWarning=started+10f;
  // Waits one frame before the first check.
  yield return null;
  while(ZNet.instance==session&&Player.m_localPlayer!=null&&HasPendingWork(new[]{player,chest!=null?chest.GetInventory():null}))
  {
   if(Time.realtimeSinceStartup>=nextWarning)
   {
    nextWarning=Time.realtimeSinceStartup+30f; if(!warned){warned=true;Show("Waiting for chest…");}
    ChestLinkPlugin.Log.LogWarning(string.Format("[Shared] pending seconds={0:0} chest={1} ownerNow={2} {3}",Time.realtimeSinceStartup-started,chest?.m_nview?.GetZDO()?.m_uid,chest?.m_nview?.GetZDO()?.GetOwner(),DiagnosticState()));
   }
   yield return null;
  }
  // Runs however the loop ended, including a session change or loss of the player, so waiting is
  // always cleared.
  waiting=false;if(Settings.DebugLogging.Value)ChestLinkPlugin.Log.LogInfo($"[Shared] backend={Backend} elapsed={(Time.realtimeSinceStartup-started)*1000f:0}ms");UI.LinkedStoragePanel.RefreshAfterTransaction();
 }
 /// <summary>
 /// Waits until waiting clears and gives up if the local player changed. It then equips the first
 /// unequipped item with the stored identity, which may be an identical item the player already
 /// had.
 /// </summary>
 static IEnumerator EquipAfter(Player actor,string identity){
  while(waiting&&actor==Player.m_localPlayer)yield return null; if(actor!=Player.m_localPlayer)yield break;
  var received=actor.GetInventory().GetAllItems().FirstOrDefault(x=>!actor.IsItemEquiped(x)&&ChestLink.Storage.NetworkInventoryCommit.Identity(x)==identity); if(received!=null)actor.UseItem(actor.GetInventory(),received,true);
 }
 internal static void ReturnUnused(ItemDrop.ItemData item){
  if(item==null||Player.m_localPlayer==null)return;
  // Returns a single unit as a copy; if the inventory can't take it, the backend drops it instead.
  var copy=item.Clone();copy.m_stack=1; if(!Player.m_localPlayer.GetInventory().AddItem(copy))Call("InventoryHandler","DropItem",copy,1);
  Show("Couldn’t use item. Returned to inventory or dropped nearby.");
 }
 static void Show(string message){Player.m_localPlayer?.Message(MessageHud.MessageType.Center,message);}
}
[HarmonyPatch(typeof(InventoryGui),nameof(InventoryGui.OnDropOutside))]
static class LinkedDropSourcePatch {
 [HarmonyPriority(Priority.First)]
 static bool Prefix(InventoryGui __instance,out Container __state){
  // Saves the open container in __state; drags from inventories that aren't linked sources leave
  // the original behaviour untouched.
  __state=__instance.m_currentContainer; var source=ChestLink.Storage.StorageSessionManager.Current?.Sources?.FirstOrDefault(x=>x.Inventory==__instance.m_dragInventory); if(source==null)return true;
  // Cancels the drop while the source chest is locked, or when the built-in backend runs in
  // multiplayer and this client doesn't own the chest.
  if(ChestLinkTransactions.TryGetBlockingLock(source.Container,out _)||(!Compatibility.MultiUserChestCompat.Installed&&Compatibility.MultiUserChestCompat.IsMultiplayerSession()&&!Compatibility.MultiUserChestCompat.IsLocalOwner(source.Container)))return false;
  // Pointing m_currentContainer at the source chest makes the game's drop logic treat it as the
  // opened container.
  __instance.m_currentContainer=source.Container;return true; }
 /// <summary>
 /// Harmony runs postfixes even when a prefix skips the original, so the saved container is
 /// restored in every case.
 /// </summary>
 [HarmonyPriority(Priority.Last)]
 static void Postfix(InventoryGui __instance,Container __state)=>__instance.m_currentContainer=__state;
}
[HarmonyPatch]
static class MucConsumeReturnPatch {
 /// <summary>
 /// The patch is applied only with a compatible MultiUserChest, the case in which Use sets
 /// BlockConsume.
 /// </summary>
 static bool Prepare()=>Compatibility.MultiUserChestCompat.Installed && Compatibility.MultiUserChestCompat.Compatible;
 static MethodBase TargetMethod()=>AccessTools.TypeByName("MultiUserChest.InventoryHandler")?.GetMethods().Single(x=>x.Name=="RPC_RequestItemConsumeResponse"&&x.GetParameters().Length==1);
 /// <summary>
 /// Reads the item from the response; if it is null, there is no player, or the player can still
 /// consume it, the original handler proceeds.
 /// </summary>
 static bool Prefix(object __0){var item=(ItemDrop.ItemData)__0.GetType().GetField("item").GetValue(__0); if(item==null||Player.m_localPlayer==null||Player.m_localPlayer.CanConsumeItem(item,false))return true;
  // Otherwise clears the consume block set by Use, returns one unit of the item, and skips the
  // original handler.
  var block=SharedTransfers.Call("InventoryBlock","Get",Player.m_localPlayer.GetInventory()); block.GetType().GetProperty("BlockConsume").SetValue(block,false);SharedTransfers.ReturnUnused(item);return false;}
}
