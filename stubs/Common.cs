// Plain stand-in for the game's modding API: the game that loads the mod is not on these machines.
// Written from the mod's callers. A side (CoreApi) starts mods, creates entities from type files
// and records what the game would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server, Client }
public enum EnumHandling { PassThrough, PreventDefault, PreventSubsequent }
public enum EnumInteractMode { Attack, Interact }
public enum EnumDamageType { BluntAttack, Heal }

public class DamageSource
{
    public EnumDamageType Type { get; set; }
}

public abstract class ModSystem
{
    public virtual void Start(ICoreAPI api) { }
}

public class ModLoader
{
    public List<ModSystem> Systems { get; } = new() { new ModSystemEntityOwnership() };
    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => Systems.OfType<T>().FirstOrDefault();
}

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    GameWorld World { get; }
    ModLoader ModLoader { get; }
    Dictionary<string, object> ObjectCache { get; }
    void RegisterEntity(string className, Type entity);
    void RegisterEntityBehaviorClass(string code, Type behavior);
}

/// <summary>Host: one side of a game, with its own world.</summary>
public abstract class CoreApi : ICoreAPI
{
    internal readonly Dictionary<string, Type> EntityClasses = new(), BehaviorClasses = new();

    protected CoreApi()
    {
        World = new GameWorld(this);
        RegisterEntityBehaviorClass("health", typeof(EntityBehaviorHealth));
    }

    public abstract EnumAppSide Side { get; }
    public GameWorld World { get; }
    public ModLoader ModLoader { get; } = new();
    public Dictionary<string, object> ObjectCache { get; } = new();
    public void RegisterEntity(string className, Type entity) => EntityClasses[className] = entity;
    public void RegisterEntityBehaviorClass(string code, Type behavior) => BehaviorClasses[code] = behavior;

    /// <summary>Loads a mod as the game does: its ModSystem is created, listed and started.</summary>
    public void StartMod<T>() where T : ModSystem, new()
    {
        T mod = new T();
        ModLoader.Systems.Add(mod);
        mod.Start(this);
    }
}

public class GameWorld : IClientWorldAccessor
{
    readonly CoreApi api;
    readonly Dictionary<string, Player> players = new();
    long lastEntityId;

    public GameWorld(CoreApi api) { this.api = api; }

    public EnumAppSide Side => api.Side;
    public ICoreAPI Api => api;
    public List<string> SoundsPlayed { get; } = new();
    public IPlayer PlayerByUid(string playerUid) => playerUid != null && players.TryGetValue(playerUid, out Player player) ? player : null;
    /// <summary>
    /// Only the sound's location is recorded. Nothing is played, and the entity, player, pitch,
    /// range and volume are ignored.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer, bool randomizePitch, float range, float volume)
        => SoundsPlayed.Add(location.ToString());

    /// <summary>A player joins, standing at 0,0,0.</summary>
    public Player AddPlayer(string playerUid)
        => players[playerUid] = new Player(playerUid, new EntityPlayer { PlayerUID = playerUid, Api = api });

    /// <summary>Creates an entity from its type file, with saved watched attributes if it is loaded again.</summary>
    public Entity SpawnEntity(string typeFile, TreeAttribute savedWatchedAttributes = null)
    {
        JObject type = JObject.Parse(File.ReadAllText(typeFile));
        Entity entity = (Entity)Activator.CreateInstance(api.EntityClasses[(string)type["class"]]);
        entity.EntityId = ++lastEntityId;
        entity.Api = api;
        entity.Properties = new EntityProperties { Attributes = new JsonObject(type["attributes"]) };
        foreach (var pair in savedWatchedAttributes?.Values ?? new Dictionary<string, object>())
        {
            entity.WatchedAttributes[pair.Key] = pair.Value;
        }
        foreach (JToken json in type[Side == EnumAppSide.Server ? "server" : "client"]?["behaviors"] ?? new JArray())
        {
            EntityBehavior behavior = (EntityBehavior)Activator.CreateInstance(api.BehaviorClasses[(string)json["code"]], entity);
            entity.Behaviors.Add(behavior);
            behavior.Initialize(entity.Properties, new JsonObject(json));
        }
        return entity;
    }
}

public interface IPlayer
{
    string PlayerUID { get; }
    EntityPlayer Entity { get; }
    PlayerInventoryManager InventoryManager { get; }
}

public class Player : IServerPlayer, IClientPlayer
{
    public Player(string playerUid, EntityPlayer entity) { PlayerUID = playerUid; Entity = entity; }

    public string PlayerUID { get; }
    public EntityPlayer Entity { get; }
    public PlayerInventoryManager InventoryManager { get; } = new();
}

public class PlayerInventoryManager
{
    public List<InventoryGeneric> OpenedInventories { get; } = new();
    public void OpenInventory(InventoryGeneric inventory) => OpenedInventories.Add(inventory);
}

public class AssetLocation
{
    public AssetLocation(string domainAndPath)
    {
        int colon = domainAndPath.IndexOf(':');
        Domain = colon < 0 ? "game" : domainAndPath[..colon];
        Path = domainAndPath[(colon + 1)..];
    }

    public string Domain { get; }
    public string Path { get; }
    public override string ToString() => Domain + ":" + Path;
}

public class CollectibleObject
{
    public AssetLocation Code { get; set; }
}

public class ItemStack
{
    public ItemStack(string code, int stackSize = 1)
    {
        Collectible = new CollectibleObject { Code = new AssetLocation(code) };
        StackSize = stackSize;
    }

    public CollectibleObject Collectible { get; }
    public int StackSize { get; set; }
}

public class ItemSlot
{
    readonly InventoryGeneric inventory;

    public ItemSlot(InventoryGeneric inventory) { this.inventory = inventory; }

    public ItemStack Itemstack { get; set; }
    public bool Empty => Itemstack == null;
    public void MarkDirty() => inventory?.OnItemSlotModified(this);
}

public record InventoryOpenPacket(string InventoryId, string PlayerUid);

public class InventoryNetworkUtil
{
    public List<(string PlayerUid, int PacketId, byte[] Data)> Received { get; } = new();
    /// <summary>
    /// Packets are only recorded with the player's uid, while the game's InventoryNetworkUtil acts
    /// on them, for example by moving items between slots.
    /// </summary>
    public void HandleClientPacket(IPlayer player, int packetId, byte[] data) => Received.Add((player.PlayerUID, packetId, data));
}

public class InventoryGeneric
{
    readonly ItemSlot[] slots;

    /// <summary>
    /// The api and onNewSlot arguments are ignored and every slot is a plain ItemSlot, whereas the
    /// game's InventoryGeneric builds its slots with onNewSlot when one is given.
    /// </summary>
    public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot)
    {
        InventoryID = invId;
        slots = Enumerable.Range(0, quantitySlots).Select(_ => new ItemSlot(this)).ToArray();
    }

    public string InventoryID { get; }
    public int Count => slots.Length;
    public ItemSlot this[int slotId] => slots[slotId];
    public bool PutLocked { get; set; }
    public InventoryNetworkUtil InvNetworkUtil { get; } = new();
    public event Action<int> SlotModified;

    internal void OnItemSlotModified(ItemSlot slot) => SlotModified?.Invoke(Array.IndexOf(slots, slot));

    /// <summary>
    /// Open only builds a packet here and does not record the player as having the inventory open,
    /// as the game's inventories do.
    /// </summary>
    public object Open(IPlayer player) => new InventoryOpenPacket(InventoryID, player.PlayerUID);

    /// <summary>
    /// Each slot is saved as a code*size string under a slotN key, so a stack's own attributes are
    /// lost, unlike the game, which saves whole item stacks.
    /// </summary>
    public void ToTreeAttributes(ITreeAttribute tree)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            tree.SetString("slot" + i, slots[i].Empty ? null : slots[i].Itemstack.Collectible.Code + "*" + slots[i].Itemstack.StackSize);
        }
    }

    public void FromTreeAttributes(ITreeAttribute tree)
    {
        for (int i = 0; i < slots.Length; i++)
        {
            string[] stack = tree.GetString("slot" + i)?.Split('*');
            slots[i].Itemstack = stack == null ? null : new ItemStack(stack[0], int.Parse(stack[1]));
        }
    }
}
