// Plain stand-in for the game's own classes that the mod builds on: the game that loads the mod is
// not on these machines. Written from the mod's callers.
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent;

/// <summary>The game's "health" behaviour: a Heal damage source adds up to the maximum, other damage kills at zero.</summary>
public class EntityBehaviorHealth : EntityBehavior
{
    public EntityBehaviorHealth(Entity entity) : base(entity) { }

    public float Health { get; set; }
    public float MaxHealth { get; set; }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        MaxHealth = attributes["maxhealth"].AsInt(20);
        Health = attributes["currenthealth"].AsInt((int)MaxHealth);
    }

    public void OnEntityReceiveDamage(DamageSource damageSource, float damage)
    {
        if (damageSource.Type == EnumDamageType.Heal)
        {
            Health = Math.Min(MaxHealth, Health + damage);
        }
        else if ((Health = Math.Max(0, Health - damage)) == 0)
        {
            entity.Alive = false;
        }
    }

    public override string PropertyName() => "health";
}

/// <summary>An agent that emits the light configured in its type's attributes.</summary>
public class EntityGlowingAgent : EntityAgent
{
    public override byte[] LightHsv => Properties.Attributes["lightHsv"].AsArray()?.Select(value => (byte)value.AsInt()).ToArray();
}

public class EntityBehaviorCommandable : EntityBehavior
{
    public EntityBehaviorCommandable(Entity entity) : base(entity) { }

    public bool Sit { get; set; }

    public Entity GetGuardedEntity() => entity.World.PlayerByUid(entity.WatchedAttributes.GetString("guardedPlayerUid"))?.Entity;

    public override string PropertyName() => "commandable";
}

public class ModSystemEntityOwnership : ModSystem
{
    public void ClaimOwnership(Entity toEntity, EntityAgent byAgent)
    {
        TreeAttribute ownedBy = new TreeAttribute();
        ownedBy.SetString("uid", (byAgent as EntityPlayer)?.PlayerUID);
        toEntity.WatchedAttributes["ownedby"] = ownedBy;
    }

    public void RemoveOwnership(Entity fromEntity) => fromEntity.WatchedAttributes.RemoveAttribute("ownedby");
}

public class GuiDialogCreatureContents
{
    readonly ClientCoreApi capi;

    public GuiDialogCreatureContents(InventoryGeneric inv, EntityAgent owningEntity, ICoreClientAPI capi, string code, string title)
    {
        this.capi = (ClientCoreApi)capi;
    }

    public bool IsOpened { get; private set; }
    public event Action OnClosed;

    public bool TryOpen()
    {
        if (IsOpened) return false;
        IsOpened = true;
        capi.OpenDialogs.Add(this);
        return true;
    }

    public bool TryClose()
    {
        if (!IsOpened) return false;
        IsOpened = false;
        capi.OpenDialogs.Remove(this);
        OnClosed?.Invoke();
        return true;
    }

    public void Dispose() => capi.OpenDialogs.Remove(this);
}
