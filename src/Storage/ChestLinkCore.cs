/*
 * Tracks nearby containers and moves items between inventories, either through the game's own
 * inventory methods or, inside a commit scope, by editing each inventory's private item list
 * directly. StorageSource takes a one-time snapshot of a container's size, fill and ownership.
 * InventoryTransaction swaps two slots and restores cloned backups if the post-swap checks fail.
 * NetworkInventoryCommit sets a single static Current scope that records references and clones
 * when it is built. StorageTransfer takes its raw-list path only while Current is set, and the
 * scope's Validate, Accept and Dispose then confirm the move or roll it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChestLink.Storage {
/// <summary>
/// Values are read once in the constructor, so counts and ownership go stale if the container
/// changes afterward.
/// </summary>
internal sealed class StorageSource {
internal Container Container { get; }
internal Inventory Inventory { get; }
internal float Distance { get; }
internal bool IsAnchor { get; }
internal int Width { get; }
internal int Height { get; }
internal int SlotCount { get; }
internal int OccupiedSlots { get; }
internal string StableId { get; }
internal bool LocalOwner { get; }
/// <summary>
/// StableId uses the network object's uid when the view is valid and falls back to the Unity
/// instance id otherwise; a null inventory gives zero width, height and slots.
/// </summary>
internal StorageSource(Container container, float distance, bool isAnchor) { Container=container; Inventory=container.GetInventory(); Distance=distance; IsAnchor=isAnchor; Width=Inventory?.GetWidth()??0; Height=Inventory?.GetHeight()??0; SlotCount=Width*Height; OccupiedSlots=Inventory?.GetAllItems()?.Count??0; var zn=container.GetComponent<ZNetView>(); LocalOwner=zn!=null && zn.IsValid() && zn.IsOwner(); var zdo=zn!=null && zn.IsValid()?zn.GetZDO():null; StableId=zdo!=null?zdo.m_uid.ToString():container.GetInstanceID().ToString(); }
/// <summary>
/// Strips the "(Clone)" suffix that Unity adds to instantiated objects.
/// </summary>
internal string DisplayName { get { if (Container==null) return "<destroyed>"; return (Container.name ?? "Container").Replace("(Clone)", "").Trim(); } }
}

/// <summary>
/// Edits the inventory's backing list through reflection so a swap can bypass the game's own
/// placement rules.
/// </summary>
internal static class InventoryTransaction {
static readonly FieldInfo InventoryItemsField=AccessTools.Field(typeof(Inventory), "m_inventory");
/// <summary>
/// Prefers the two-bool Changed overload and keeps the parameterless one as a fallback for
/// MarkInventoryChanged.
/// </summary>
static readonly MethodInfo ChangedBoolBoolMethod=AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed), new[]{typeof(bool),typeof(bool)});
static readonly MethodInfo ChangedNoArgsMethod=typeof(Inventory).GetMethod(nameof(Inventory.Changed), BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic, null, Type.EmptyTypes, null);
sealed class Backup { internal Inventory Inventory; internal List<ItemDrop.ItemData> Items; }

/// <summary>
/// Folds the count plus each item's position, stack, quality, variant, durability and prefab or
/// shared name into a 31-multiplier hash inside unchecked, so overflow wraps instead of throwing; a
/// null inventory gives 0 and a null list gives 17.
/// </summary>
internal static int CaptureInventoryFingerprint(Inventory inventory) {
    unchecked {
        if (inventory==null) return 0; int h=17; var items=inventory.GetAllItems(); if (items==null) return h;
        h=h*31+items.Count;
        foreach(var item in items) { if(item==null){h*=31;continue;} h=h*31+item.m_gridPos.x; h=h*31+item.m_gridPos.y; h=h*31+item.m_stack; h=h*31+item.m_quality; h=h*31+item.m_variant; h=h*31+item.m_durability.GetHashCode(); string name=item.m_dropPrefab!=null?item.m_dropPrefab.name:(item.m_shared!=null?item.m_shared.m_name:""); h=h*31+(name!=null?name.GetHashCode():0); }
        return h;
    }
}
internal static bool InventoryFingerprintMatches(Inventory inventory, int fingerprint) { return CaptureInventoryFingerprint(inventory)==fingerprint; }

/// <summary>
/// Each slot must still hold the expected item before anything changes, which catches edits made
/// between choosing and committing the swap.
/// </summary>
internal static bool TrySwap(Inventory sourceInventory, ItemDrop.ItemData sourceItem, Vector2i sourcePosition, Inventory targetInventory, ItemDrop.ItemData targetItem, Vector2i targetPosition, out string reason) {
        reason=""; if (sourceInventory==null || targetInventory==null || sourceItem==null || targetItem==null) { reason="missing inventory/item"; return false; }
        if (sourceInventory==targetInventory && sourcePosition==targetPosition) { reason="source and target are the same slot"; return false; }
        if (sourceInventory.GetItemAt(sourcePosition.x,sourcePosition.y)!=sourceItem) { reason="source slot changed before commit"; return false; }
        if (targetInventory.GetItemAt(targetPosition.x,targetPosition.y)!=targetItem) { reason="target slot changed before commit"; return false; }
        // Backups are cloned before any change, and the stack total taken here is what the
        // post-swap check must match.
        var backups=CreateBackups(sourceInventory,targetInventory); var beforeAmount=CountAmount(backups);
        try {
            // For a swap inside one inventory, both names point to the same list, so removing and
            // re-adding is skipped and only grid positions are exchanged.
            var sourceItems=GetLiveItems(sourceInventory); var targetItems=(sourceInventory==targetInventory)?sourceItems:GetLiveItems(targetInventory);
            if(!sourceItems.Contains(sourceItem)||!targetItems.Contains(targetItem)){reason="live inventory references changed before commit";return false;}
            // Across inventories each item moves to the other list with swapped positions; if
            // either Remove fails, the backups are restored at once.
            if (sourceInventory==targetInventory) { sourceItem.m_gridPos=targetPosition; targetItem.m_gridPos=sourcePosition; MarkInventoryChanged(sourceInventory); }
            else { if(!sourceItems.Remove(sourceItem)||!targetItems.Remove(targetItem)){reason="could not reserve both item references";RestoreBackups(backups);return false;} sourceItem.m_gridPos=targetPosition; targetItem.m_gridPos=sourcePosition; targetItems.Add(sourceItem); sourceItems.Add(targetItem); MarkInventoryChanged(sourceInventory); MarkInventoryChanged(targetInventory); }
            // Reads the slots back through GetItemAt to confirm that each item now sits where the
            // other was.
            bool ok=sourceInventory==targetInventory?(sourceInventory.GetItemAt(targetPosition.x,targetPosition.y)==sourceItem && sourceInventory.GetItemAt(sourcePosition.x,sourcePosition.y)==targetItem):(targetInventory.GetItemAt(targetPosition.x,targetPosition.y)==sourceItem && sourceInventory.GetItemAt(sourcePosition.x,sourcePosition.y)==targetItem);
            if(!ok) throw new InvalidOperationException("post-commit slot validation failed");
            // Every item counts at least 1 even with stack 0, so for example stacks 5 and 0 sum to
            // 6 both before and after.
            var afterAmount=CountAmount(sourceInventory,targetInventory); if(afterAmount!=beforeAmount) throw new InvalidOperationException($"amount invariant failed ({beforeAmount} -> {afterAmount})");
            return true;
        } catch(Exception ex){ reason=ex.GetType().Name+": "+ex.Message; try{RestoreBackups(backups);}catch(Exception rex){ChestLinkPlugin.Log.LogError("CRITICAL: swap rollback failed: " + rex);} return false; }
    }

/// <summary>
/// Backs up the second inventory only when it is a different object, so a same-inventory swap is
/// not restored twice.
/// </summary>
static List<Backup> CreateBackups(Inventory a,Inventory b){ var list=new List<Backup>(); list.Add(CreateBackup(a)); if(b!=a)list.Add(CreateBackup(b)); return list; }
static Backup CreateBackup(Inventory inventory){ var clones=new List<ItemDrop.ItemData>(); foreach(var item in GetLiveItems(inventory)) if(item!=null) clones.Add(item.Clone()); return new Backup{Inventory=inventory,Items=clones}; }
/// <summary>
/// Restore replaces list contents with fresh clones of the backups rather than the original
/// references, then marks every inventory changed once all lists are rebuilt.
/// </summary>
static void RestoreBackups(List<Backup>backups){ foreach(var b in backups){var live=GetLiveItems(b.Inventory); live.Clear(); foreach(var item in b.Items)live.Add(item.Clone());} foreach(var b in backups)MarkInventoryChanged(b.Inventory); }
/// <summary>
/// Falls back to GetAllItems when the reflected field is missing or has another type, and throws
/// instead of returning null.
/// </summary>
static List<ItemDrop.ItemData>GetLiveItems(Inventory inventory){ if(inventory==null)throw new ArgumentNullException(nameof(inventory)); if(InventoryItemsField!=null&&InventoryItemsField.GetValue(inventory) is List<ItemDrop.ItemData>live)return live; var items=inventory.GetAllItems(); if(items==null)throw new InvalidOperationException("Inventory item list could not be resolved."); return items; }
static void MarkInventoryChanged(Inventory inventory){ if(inventory==null)return; if(ChangedBoolBoolMethod!=null)ChangedBoolBoolMethod.Invoke(inventory,new object[]{true,false}); else if(ChangedNoArgsMethod!=null)ChangedNoArgsMethod.Invoke(inventory,null); else throw new MissingMethodException("Inventory.Changed could not be resolved."); }
static int CountAmount(List<Backup>backups){int n=0;foreach(var b in backups)foreach(var i in b.Items)if(i!=null)n+=Mathf.Max(1,i.m_stack);return n;}
static int CountAmount(Inventory a,Inventory b){int n=CountAmount(a);if(b!=a)n+=CountAmount(b);return n;}
static int CountAmount(Inventory inventory){int n=0;foreach(var i in GetLiveItems(inventory))if(i!=null)n+=Mathf.Max(1,i.m_stack);return n;}
}

/// <summary>
/// Only one scope can exist at a time through Current; build it with a using block so Dispose
/// always clears Current and, unless Accept was called, rolls back.
/// </summary>
internal sealed class NetworkInventoryCommit:IDisposable {
	internal static NetworkInventoryCommit Current{get;private set;}
	internal static bool Active=>Current!=null;
	static readonly FieldInfo ItemsField=AccessTools.Field(typeof(Inventory),"m_inventory");
	sealed class Backup{internal Inventory Inventory;internal List<ItemDrop.ItemData>References;internal List<ItemDrop.ItemData>Copies;}
	readonly List<Backup>backups=new List<Backup>();
	/// <summary>
	/// Per-identity stack totals recorded at construction, which Validate compares against.
	/// </summary>
	readonly Dictionary<string,long>before;
	bool accepted;readonly string transactionId;
	/// <summary>
	/// Distinct stops one inventory from being backed up twice; References keep the live objects
	/// and Copies keep their original stack, position and equipped state.
	/// </summary>
	internal NetworkInventoryCommit(IEnumerable<Inventory>inventories,string txId="local-test"){ if(Current!=null)throw new InvalidOperationException("Nested inventory commit");transactionId=txId; foreach(var inv in inventories.Distinct()){ if(inv==null)throw new InvalidOperationException("Missing commit inventory"); var refs=new List<ItemDrop.ItemData>(Items(inv)); backups.Add(new Backup{Inventory=inv,References=refs,Copies=refs.Select(x=>x.Clone()).ToList()}); }
		before=Totals(backups.Select(x=>x.Inventory)); Current=this;}
	internal static List<ItemDrop.ItemData>Items(Inventory inventory)=>(List<ItemDrop.ItemData>)ItemsField.GetValue(inventory);
	internal bool Contains(Inventory inventory)=>backups.Any(x=>x.Inventory==inventory);
	/// <summary>
	/// Rejects null items, missing shared data, stacks outside 1..max(1, maxStackSize), positions
	/// outside the grid, and two items on one cell.
	/// </summary>
	internal void Validate(string operation){ foreach(var backup in backups){ var seen=new HashSet<Vector2i>(); foreach(var item in Items(backup.Inventory)) { if(item==null||item.m_shared==null||item.m_stack<=0||item.m_stack>Math.Max(1,item.m_shared.m_maxStackSize)||item.m_gridPos.x<0||item.m_gridPos.y<0||item.m_gridPos.x>=backup.Inventory.GetWidth()||item.m_gridPos.y>=backup.Inventory.GetHeight()||!seen.Add(item.m_gridPos))throw new InvalidOperationException("Illegal inventory result"); } }
		// Conservation needs the same identity keys with equal sums, so turning one item into
		// another fails even when totals match.
		var after=Totals(backups.Select(x=>x.Inventory)); if(before.Count!=after.Count||before.Any(x=>!after.TryGetValue(x.Key,out var v)||v!=x.Value))throw new InvalidOperationException("Player + chest item conservation failed");
		ChestLinkPlugin.Log.LogInfo($"[TX] CONSERVATION tx={transactionId} op={operation} beforeTotal={before.Values.Sum()} afterTotal={after.Values.Sum()} match=True");}
	internal void Accept(){accepted=true;}
	/// <summary>
	/// Rollback re-adds only the original references with their copied fields, so clones placed
	/// during the scope are dropped. Notifications run after Current is cleared, so Notify does not
	/// suppress them.
	/// </summary>
	public void Dispose(){ if(!accepted)foreach(var b in backups){var live=Items(b.Inventory);live.Clear();for(int i=0;i<b.References.Count;i++){var item=b.References[i];var copy=b.Copies[i];item.m_stack=copy.m_stack;item.m_gridPos=copy.m_gridPos;item.m_equipped=copy.m_equipped;live.Add(item);}} Current=null; foreach(var b in backups){try{b.Inventory.Changed(false,false);}catch(Exception ex){ChestLinkPlugin.Log.LogError("Inventory notification failed: "+ex);}} }
	internal static byte[] Serialize(Inventory inventory){var p=new ZPackage();inventory.Save(p);return p.GetArray();}
	internal static string Hash(byte[]bytes){using(var sha=System.Security.Cryptography.SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(bytes));}
	/// <summary>
	/// Resets stack, position and equipped on a clone and hashes its saved form in a 1x1 inventory,
	/// so two stacks of the same item differing only in those fields share one key.
	/// </summary>
	internal static string Identity(ItemDrop.ItemData item){var clone=item.Clone();clone.m_stack=1;clone.m_gridPos=Vector2i.zero;clone.m_equipped=false;var inv=new Inventory("ChestLink identity",null,1,1);Items(inv).Add(clone);return Hash(Serialize(inv));}
	internal static bool SameSnapshot(ItemDrop.ItemData a,ItemDrop.ItemData b)=>a!=null&&b!=null&&a.m_stack==b.m_stack&&a.m_gridPos==b.m_gridPos&&Identity(a)==Identity(b);
	/// <summary>
	/// A null or non-positive stack throws, and sums are checked so a long overflow throws instead
	/// of wrapping.
	/// </summary>
	internal static Dictionary<string,long>Totals(IEnumerable<Inventory>inventories){var totals=new Dictionary<string,long>(StringComparer.Ordinal);foreach(var inv in inventories.Distinct())foreach(var item in Items(inv)){if(item==null||item.m_stack<=0)throw new InvalidOperationException("Invalid source stack");var k=Identity(item);totals.TryGetValue(k,out var v);totals[k]=checked(v+item.m_stack);}return totals;}
	/// <summary>
	/// Inventories inside the active scope are skipped and are notified when the scope is disposed.
	/// </summary>
	internal static void Notify(Inventory inventory){if(Current!=null&&Current.Contains(inventory))return;inventory.Changed(false,false);}
}

internal static class StorageTransfer {
	/// <summary>
	/// Stacking needs both the game's same-type test and equal serialized identity, so items that
	/// differ in any saved field besides stack, position and equipped state stay separate.
	/// </summary>
	static bool CanStack(ItemDrop.ItemData a,ItemDrop.ItemData b)=>a.IsSameType(b)&&NetworkInventoryCommit.Identity(a)==NetworkInventoryCommit.Identity(b);
	/// <summary>
	/// Both inventories must belong to the active scope and the item must still be in the source.
	/// </summary>
	static void Require(Inventory source,Inventory target,ItemDrop.ItemData item){if(!(NetworkInventoryCommit.Current!=null&&NetworkInventoryCommit.Current.Contains(source)&&NetworkInventoryCommit.Current.Contains(target)&&item!=null)||!source.ContainsItem(item))throw new InvalidOperationException("Transfer escaped its reserved inventories or used a stale item");}
	/// <summary>
	/// When the target slot holds an unstackable item, only a full-stack move is allowed, and it
	/// becomes a swap. Otherwise moved = min(amount, free space): stack 30 onto 40 of max 50 moves
	/// 10, leaving 50 and 20. An empty slot receives an unequipped clone, and the source item is
	/// removed once it reaches zero.
	/// </summary>
	internal static bool Move(Inventory target,Inventory source,ItemDrop.ItemData item,int amount,int x,int y){if(!NetworkInventoryCommit.Active)return target.MoveItemToThis(source,item,amount,x,y);Require(source,target,item);if(!(amount>0&&amount<=item.m_stack&&x>=0&&y>=0&&x<target.GetWidth()&&y<target.GetHeight()))return false;var other=target.GetItemAt(x,y);if(other==item)return true;if(source!=target&&(item.m_shared.m_questItem||(other!=null&&other.m_shared.m_questItem)))return false;var sourceItems=NetworkInventoryCommit.Items(source);var targetItems=NetworkInventoryCommit.Items(target);if(other!=null&&!CanStack(item,other)){if(amount!=item.m_stack)return false;var p=item.m_gridPos;if(source!=target){sourceItems.Remove(item);targetItems.Remove(other);sourceItems.Add(other);targetItems.Add(item);}item.m_gridPos=new Vector2i(x,y);other.m_gridPos=p;return true;}var moved=Math.Min(amount,other==null?item.m_shared.m_maxStackSize:other.m_shared.m_maxStackSize-other.m_stack);if(moved<=0)return false;if(other==null){var placed=item.Clone();placed.m_stack=moved;placed.m_gridPos=new Vector2i(x,y);placed.m_equipped=false;targetItems.Add(placed);}else other.m_stack+=moved;item.m_stack-=moved;if(item.m_stack==0)sourceItems.Remove(item);return true;}
	/// <summary>
	/// First tops up matching partial stacks in the target, then fills empty cells row by row until
	/// the item leaves the source; quest items and same-inventory calls do nothing.
	/// </summary>
	internal static void Move(Inventory target,Inventory source,ItemDrop.ItemData item){if(!NetworkInventoryCommit.Active){target.MoveItemToThis(source,item);return;}Require(source,target,item);if(source==target||item.m_shared.m_questItem)return;foreach(var other in new List<ItemDrop.ItemData>(NetworkInventoryCommit.Items(target))){if(!source.ContainsItem(item))return;if(CanStack(item,other)&&other.m_stack<other.m_shared.m_maxStackSize)Move(target,source,item,item.m_stack,other.m_gridPos.x,other.m_gridPos.y);}for(int y=0;y<target.GetHeight()&&source.ContainsItem(item);y++)for(int x=0;x<target.GetWidth()&&source.ContainsItem(item);x++)if(target.GetItemAt(x,y)==null)Move(target,source,item,item.m_stack,x,y);}
	/// <summary>
	/// Iterates over a copy because each Move removes emptied items from the source list.
	/// </summary>
	internal static void MoveAll(Inventory target,Inventory source){if(!NetworkInventoryCommit.Active){target.MoveAll(source);return;}foreach(var item in new List<ItemDrop.ItemData>(NetworkInventoryCommit.Items(source)))Move(target,source,item);}
	/// <summary>
	/// Only merges into matching stacks already in the target and never uses empty cells.
	/// </summary>
	internal static void StackAll(Inventory target,Inventory source){if(!NetworkInventoryCommit.Active){target.StackAll(source,false);return;}foreach(var item in new List<ItemDrop.ItemData>(NetworkInventoryCommit.Items(source)))foreach(var partner in new List<ItemDrop.ItemData>(NetworkInventoryCommit.Items(target))){if(source.ContainsItem(item)&&CanStack(item,partner))Move(target,source,item,item.m_stack,partner.m_gridPos.x,partner.m_gridPos.y);}}
}
}
