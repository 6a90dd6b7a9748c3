// Plain stand-in for the game's entities: the game that loads the mod is not on these machines.
// Written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common.Entities;

public class EntityProperties
{
    public JsonObject Attributes { get; set; }
}

public class EntitySelection { }

public abstract class Entity
{
    public ICoreAPI Api { get; set; }
    public GameWorld World => Api.World;
    public long EntityId { get; set; }
    public bool Alive { get; set; } = true;
    public Vec3d Pos { get; } = new();
    public EntityProperties Properties { get; set; }
    public SyncedTreeAttribute WatchedAttributes { get; } = new();
    public List<EntityBehavior> Behaviors { get; } = new();

    public T GetBehavior<T>() where T : EntityBehavior => Behaviors.OfType<T>().FirstOrDefault();

    public virtual byte[] LightHsv => null;

    public virtual void OnGameTick(float dt)
    {
        foreach (EntityBehavior behavior in Behaviors) behavior.OnGameTick(dt);
    }

    public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
    {
        EnumHandling handled = EnumHandling.PassThrough;
        foreach (EntityBehavior behavior in Behaviors)
        {
            behavior.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
            if (handled == EnumHandling.PreventSubsequent) break;
        }
    }

    public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
    {
        EnumHandling handled = EnumHandling.PassThrough;
        foreach (EntityBehavior behavior in Behaviors)
        {
            behavior.OnReceivedClientPacket(player, packetid, data, ref handled);
            if (handled == EnumHandling.PreventSubsequent) break;
        }
    }

    public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
    {
        if (!Alive) return false;
        GetBehavior<EntityBehaviorHealth>()?.OnEntityReceiveDamage(damageSource, damage);
        return true;
    }

    /// <summary>
    /// In this stub, Revive sets health straight to the maximum and tells no behaviour. The game's
    /// Entity.Revive also calls each behaviour's OnEntityRevive.
    /// </summary>
    public virtual void Revive()
    {
        Alive = true;
        EntityBehaviorHealth health = GetBehavior<EntityBehaviorHealth>();
        if (health != null) health.Health = health.MaxHealth;
    }

    public virtual string GetInfoText()
    {
        StringBuilder infotext = new StringBuilder();
        foreach (EntityBehavior behavior in Behaviors) behavior.GetInfoText(infotext);
        return infotext.ToString();
    }

    public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player)
    {
        return Behaviors.SelectMany(behavior =>
        {
            EnumHandling handled = EnumHandling.PassThrough;
            return behavior.GetInteractionHelp(world, es, player, ref handled) ?? Array.Empty<WorldInteraction>();
        }).ToArray();
    }
}

public class EntityControls
{
    public bool Sprint { get; set; }
    public bool Sneak { get; set; }
    public bool RightMouseDown { get; set; }
}

public class EntityAgent : Entity
{
    public EntityControls Controls { get; } = new();
}

public class EntityPlayer : EntityAgent
{
    public string PlayerUID { get; set; }
}

public abstract class EntityBehavior
{
    public Entity entity;

    public EntityBehavior(Entity entity) { this.entity = entity; }

    public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
    public virtual void OnGameTick(float deltaTime) { }
    public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
    public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
    public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled) => null;
    public virtual void GetInfoText(StringBuilder infotext) { }
    public abstract string PropertyName();
}
