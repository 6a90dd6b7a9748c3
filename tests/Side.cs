/*
 * Builds a test fixture for one game side: a server or client API with the mod started, players p1
 * and p2 added and the companion spawned from its asset file. Tests drive the companion through
 * Use, Tick and Kill and read results back through the behavior shortcuts, Owner and the Played
 * sound count.
 */
using System;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace CraftableCompanion.Tests;

/// <summary>One side of the game with the mod started, players p1 and p2 joined and the companion spawned.</summary>
sealed class Side
{
    /// <summary>
    /// Resolved against the test binary's directory, so the asset must be copied to the output
    /// folder.
    /// </summary>
    public static readonly string TypeFile = Path.Combine(AppContext.BaseDirectory, "assets", "craftablecompanion", "entities", "companion.json");

    public readonly CoreApi Api;
    public readonly EntityCraftableCompanion Companion;
    public readonly Player P1, P2;

    Side(CoreApi api)
    {
        Api = api;
        api.StartMod<CraftableCompanion>();
        P1 = api.World.AddPlayer("p1");
        P2 = api.World.AddPlayer("p2");
        Companion = (EntityCraftableCompanion)api.World.SpawnEntity(TypeFile);
    }

    public static Side Server() => new Side(new ServerCoreApi());
    public static Side Client() => new Side(new ClientCoreApi());

    public EntityBehaviorCraftableCompanionCommandable Commandable => Companion.GetBehavior<EntityBehaviorCraftableCompanionCommandable>();
    public EntityBehaviorCraftableOpenableContainer Storage => Companion.GetBehavior<EntityBehaviorCraftableOpenableContainer>();
    /// <summary>
    /// Null when the companion has no "ownedby" tree.
    /// </summary>
    public string Owner => Companion.WatchedAttributes.GetTreeAttribute("ownedby")?.GetString("uid");
    /// <summary>
    /// Counts every playback, so a sound played twice returns 2.
    /// </summary>
    public int Played(string sound) => Api.World.SoundsPlayed.Count(played => played == sound);

    /// <summary>The player right-clicks the companion with the item in hand (none when null).</summary>
    public void Use(Player player, string item = null, bool sprint = false, bool sneak = false)
    {
        player.Entity.Controls.Sprint = sprint;
        player.Entity.Controls.Sneak = sneak;
        // The controls are set before OnInteract so the companion reads this sprint, sneak and
        // right-click state during the interaction.
        player.Entity.Controls.RightMouseDown = true;
        // A null item gives a slot with no stack, so the player interacts empty-handed.
        Companion.OnInteract(player.Entity, new ItemSlot(null) { Itemstack = item == null ? null : new ItemStack(item) }, new Vec3d(), EnumInteractMode.Interact);
    }

    public void Tick(float dt) => Companion.OnGameTick(dt);

    public void Kill() => Companion.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 1000f);
}
