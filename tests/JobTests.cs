/*
 * Checks the companion mod one behaviour per test: storage opening and its reach, sound cooldowns,
 * the client and server paths, padlock locking, wrench repair and revive, the light, sitting,
 * ownership and guarding, keeping contents, packet filtering, interaction help and info text. Each
 * test builds a fresh Side, a server or client world with the mod started, a companion spawned and
 * players p1 and p2 present. It drives the companion with Use, Tick and Kill. It then reads
 * health, watched attributes, opened inventories, counted sounds, sent packets or open dialogs.
 */
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using Xunit;

namespace CraftableCompanion.Tests;

/// <summary>One test a job of ../shared/JOBS.md, then the rules it rests on.</summary>
public class JobTests
{
    const string Wrench = "wrench-iron", HackingSpear = "spear-generic-hacking", Padlock = "padlock-iron";
    /// <summary>
    /// Sound codes are compared as domain:path strings, the form AssetLocation.ToString gives for
    /// the recorded sounds.
    /// </summary>
    const string RepairSound = "craftablecompanion:sounds/automatonrepair", OpenSound = "craftablecompanion:sounds/openstorage",
        LockSound = "craftablecompanion:sounds/locktoggle";

    static float Health(Side side) => side.Companion.GetBehavior<EntityBehaviorHealth>().Health;

    [Fact]
    public void Start_RegistersTheCompanionAndItsBehaviours()
    {
        Side side = Side.Server();

        Assert.NotNull(side.Commandable);
        Assert.NotNull(side.Storage);
        side.Use(side.P1);
        InventoryGeneric inv = side.P1.InventoryManager.OpenedInventories.Single();
        // A plain use opens the storage. The id joins contents- with the entity id, so two
        // companions never share an inventory id.
        Assert.Equal(12, inv.Count);
        Assert.Equal("contents-" + side.Companion.EntityId, inv.InventoryID);
    }

    [Fact]
    public void Light_SprintRightClickTogglesIt_AndItIsKeptInTheWatchedAttributes()
    {
        Side side = Side.Server();
        Assert.Null(side.Companion.LightHsv);

        side.Use(side.P1, sprint: true);
        // Sprint plus use switches the light on with the values 8, 2, 14 and plays the toggle
        // sound once.
        Assert.Equal(new byte[] { 8, 2, 14 }, side.Companion.LightHsv);
        Assert.Equal(1, side.Played("craftablecompanion:sounds/lighttoggle"));
        // Spawning again from the same watched attributes proves that the light state lives in
        // those attributes, not in a field of the first entity.
        Entity again = side.Api.World.SpawnEntity(Side.TypeFile, side.Companion.WatchedAttributes);
        Assert.Equal(new byte[] { 8, 2, 14 }, again.LightHsv);

        side.Use(side.P1, sprint: true);
        Assert.Null(side.Companion.LightHsv);
    }

    [Fact]
    public void Repair_WrenchHealsBy300UpToMax_NotAgainWithinOneSecond()
    {
        Side side = Side.Server();
        // 290 damage from full leaves 10; the wrench then adds 300, capped at the maximum, which
        // gives 300.
        side.Companion.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 290f);

        side.Use(side.P1, Wrench);
        Assert.Equal(300f, Health(side));
        Assert.Equal(1, side.Played(RepairSound));

        side.Companion.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 290f);
        // Neither this use, at 0 s after the first repair, nor the one after 0.5 s heals, so
        // health stays at 10; only after a full second of ticks does the wrench heal again to 300.
        side.Use(side.P1, Wrench);
        side.Tick(0.5f);
        side.Use(side.P1, Wrench);
        Assert.Equal(10f, Health(side));

        side.Tick(0.5f);
        side.Use(side.P1, Wrench);
        Assert.Equal(300f, Health(side));
    }

    [Fact]
    public void Revive_WrenchRevivesTheDead_OwnerClaimedAgainAfterOneSecond()
    {
        Side side = Side.Server();
        // The owner uid is set before the kill so that, once revived, there is an owner to claim
        // again.
        side.Commandable.GuardOwnerUid = "p1";
        side.Kill();

        // Here a hacking spear does the revive, giving 300 health, a messycraft sound and the
        // repair sound.
        side.Use(side.P1, HackingSpear);
        Assert.True(side.Companion.Alive);
        Assert.Equal(300f, Health(side));
        Assert.Equal(1, side.Played("game:sounds/player/messycraft"));
        Assert.Equal(1, side.Played(RepairSound));

        // Ownership is still absent after 0.5 s and back after 1 s, so the reclaim waits a whole
        // second from the revive.
        side.Tick(0.5f);
        Assert.Null(side.Owner);
        side.Tick(0.5f);
        Assert.Equal("p1", side.Owner);
    }

    [Fact]
    public void Ownership_TickClaimsTheOnlineOwner_RemovedOnDeath_ClaimedAgainWhenCleared()
    {
        Side side = Side.Server();
        side.Commandable.GuardOwnerUid = "p1";
        side.Tick(0.1f);
        Assert.Equal("p1", side.Owner);

        // Ownership removed by hand comes back on the next tick, because the guard owner is still
        // online.
        side.Api.ModLoader.GetModSystem<ModSystemEntityOwnership>().RemoveOwnership(side.Companion);
        side.Tick(0.1f);
        Assert.Equal("p1", side.Owner);

        side.Kill();
        // After death, the tick removes ownership instead of claiming it.
        side.Tick(0.1f);
        Assert.Null(side.Owner);
    }

    [Fact]
    public void Ownership_GuardedPlayerOnlyWithoutOwnerUid_OfflineOwnerWaitsUntilOnline()
    {
        Side side = Side.Server();
        side.Companion.WatchedAttributes.SetString("guardedPlayerUid", "p2");
        // With no guard owner uid set, the guarded player uid p2 is the one claimed.
        side.Tick(0.1f);
        Assert.Equal("p2", side.Owner);

        Side other = Side.Server();
        other.Companion.WatchedAttributes.SetString("guardedPlayerUid", "p2");
        // A guard owner uid of p3 overrides guardedPlayerUid p2, and while no player p3 exists
        // nothing is claimed; adding p3 lets the next tick claim it.
        other.Commandable.GuardOwnerUid = "p3";
        other.Tick(0.1f);
        Assert.Null(other.Owner);

        other.Api.World.AddPlayer("p3");
        other.Tick(0.1f);
        Assert.Equal("p3", other.Owner);
    }

    [Fact]
    public void Sit_SneakRightClickTogglesSitting_AndDoesNotOpenStorage()
    {
        Side side = Side.Server();

        // Sneak plus use toggles sitting and stops the storage from opening.
        side.Use(side.P1, sneak: true);
        Assert.True(side.Commandable.Sit);
        Assert.Empty(side.P1.InventoryManager.OpenedInventories);

        side.Use(side.P1, sneak: true);
        Assert.False(side.Commandable.Sit);
    }

    [Fact]
    public void GuardedEntity_IsTheOnlineOwner_NullWhenOffline_ElseTheBases()
    {
        Side side = Side.Server();
        side.Companion.WatchedAttributes.SetString("guardedPlayerUid", "p2");
        Assert.Same(side.P2.Entity, side.Commandable.GetGuardedEntity());

        side.Commandable.GuardOwnerUid = "p1";
        // The guard owner uid takes precedence over guardedPlayerUid; an owner uid whose player is
        // offline gives null instead of falling back to p2.
        Assert.Same(side.P1.Entity, side.Commandable.GetGuardedEntity());

        side.Commandable.GuardOwnerUid = "p3";
        Assert.Null(side.Commandable.GetGuardedEntity());
    }

    [Fact]
    public void OpenStorage_Server_OpensWithSound_NotAgainWithinCooldown()
    {
        Side side = Side.Server();

        side.Use(side.P1);
        // Both uses open the inventory, so the list holds two entries, but the open sound plays
        // only once; after a 1.5 s tick it plays again.
        side.Use(side.P1);
        Assert.Equal(2, side.P1.InventoryManager.OpenedInventories.Count);
        Assert.Equal(1, side.Played(OpenSound));

        side.Tick(1.5f);
        side.Use(side.P1);
        Assert.Equal(2, side.Played(OpenSound));
    }

    [Fact]
    public void OpenStorage_Client_OpensDialogAndSendsPacketOncePerOpening()
    {
        Side side = Side.Client();
        ClientCoreApi capi = (ClientCoreApi)side.Api;

        side.Use(side.P1);
        InventoryGeneric inv = side.P1.InventoryManager.OpenedInventories.Single();
        // On the client a use opens a dialog and sends one open packet naming the inventory and
        // the player.
        Assert.Equal(new InventoryOpenPacket(inv.InventoryID, "p1"), capi.Network.SentPackets.Single());

        // While the dialog is open a second use sends nothing; once the dialog closes, the next
        // use sends a second packet and leaves exactly one dialog open.
        side.Use(side.P1);
        Assert.Single(capi.Network.SentPackets);

        capi.OpenDialogs.Single().TryClose();
        side.Use(side.P1);
        Assert.Equal(2, capi.Network.SentPackets.Count);
        Assert.Single(capi.OpenDialogs);
    }

    [Fact]
    public void OpenStorage_OutOfReach_OpensNothing()
    {
        Side client = Side.Client();
        // Companion and player both start at the origin, so the reach check uses squared
        // distances: 2.3 gives 5.29 and is refused on the client; on the server 3.7 (13.69) opens
        // and 3.8 (14.44) does not.
        client.P1.Entity.Pos.Z = 2.3;
        client.Use(client.P1);
        Assert.Empty(client.P1.InventoryManager.OpenedInventories);
        Assert.Empty(((ClientCoreApi)client.Api).OpenDialogs);

        Side server = Side.Server();
        server.P1.Entity.Pos.Z = 3.7;
        server.Use(server.P1);
        Assert.Single(server.P1.InventoryManager.OpenedInventories);
        server.P1.Entity.Pos.Z = 3.8;
        server.Use(server.P1);
        Assert.Single(server.P1.InventoryManager.OpenedInventories);
    }

    [Fact]
    public void KeepContents_SlotChangeIsWatched_AndRestoredWhenCreatedAgain()
    {
        Side side = Side.Server();
        side.Use(side.P1);
        // Slot 3 of the opened inventory is changed, and marking it dirty puts harvestableInv on
        // the watched paths to be synced.
        ItemSlot slot = side.P1.InventoryManager.OpenedInventories.Single()[3];
        slot.Itemstack = new ItemStack("flint", 5);
        slot.MarkDirty();
        Assert.Contains("harvestableInv", side.Companion.WatchedAttributes.DirtyPaths);

        Entity again = side.Api.World.SpawnEntity(Side.TypeFile, side.Companion.WatchedAttributes);
        // Packet 1012 from p2 opens the new entity's inventory, which shows that slot 3 was
        // restored as 5 game:flint, with the default domain added.
        again.OnReceivedClientPacket(side.P2, 1012, null);
        ItemStack kept = side.P2.InventoryManager.OpenedInventories.Single()[3].Itemstack;
        Assert.Equal("game:flint", kept.Collectible.Code.ToString());
        Assert.Equal(5, kept.StackSize);
    }

    [Fact]
    public void Padlock_ClaimsUnownedAndLocks_OwnerTogglesWithCooldown_OthersChangeNothing()
    {
        Side side = Side.Server();
        // The first padlock use by p1 claims the unowned companion and locks it.
        side.Use(side.P1, Padlock);
        Assert.Equal("p1", side.Commandable.GuardOwnerUid);
        Assert.True(side.Storage.IsLockedToOwner);

        side.Use(side.P1, Padlock);
        // The second use unlocks it, and the third, within the cooldown, changes nothing, so one
        // lock sound is counted in all.
        side.Use(side.P1, Padlock);
        Assert.False(side.Storage.IsLockedToOwner);
        Assert.Equal(1, side.Played(LockSound));

        side.Tick(1.5f);
        // After the cooldown, p2's padlock changes neither the lock nor the owner, while p1's
        // locks it again.
        side.Use(side.P2, Padlock);
        Assert.False(side.Storage.IsLockedToOwner);
        Assert.Equal("p1", side.Commandable.GuardOwnerUid);
        side.Use(side.P1, Padlock);
        Assert.True(side.Storage.IsLockedToOwner);
    }

    [Fact]
    public void Lock_Client_RefusesNonOwnerWithError_OpensForOwner()
    {
        Side side = Side.Client();
        ClientCoreApi capi = (ClientCoreApi)side.Api;
        side.Use(side.P1, Padlock);

        // On the client a non-owner gets the locked error text and no inventory, while the owner
        // still opens it.
        side.Use(side.P2);
        Assert.Equal("This companion's storage is locked to its owner.", capi.IngameErrors.Single());
        Assert.Empty(side.P2.InventoryManager.OpenedInventories);

        side.Use(side.P1);
        Assert.Single(side.P1.InventoryManager.OpenedInventories);
    }

    [Fact]
    public void Lock_ServerPackets_DroppedForNonOwner_InventoryBelow1000_OpenOn1012_OthersIgnored()
    {
        Side side = Side.Server();
        side.Use(side.P1, Padlock);

        // Owner packet 1012 opens the inventory, and the inventory is kept to check what reaches
        // its network handler.
        side.Companion.OnReceivedClientPacket(side.P1, 1012, null);
        InventoryGeneric inv = side.P1.InventoryManager.OpenedInventories.Single();

        // From non-owner p2, both a slot packet (7) and an open packet (1012) are dropped.
        side.Companion.OnReceivedClientPacket(side.P2, 7, new byte[] { 1 });
        side.Companion.OnReceivedClientPacket(side.P2, 1012, null);
        Assert.Empty(inv.InvNetworkUtil.Received);
        Assert.Empty(side.P2.InventoryManager.OpenedInventories);

        // From the owner, packet 7, below 1000, is passed to the inventory's handler; 1013 is
        // ignored and opens nothing more.
        side.Companion.OnReceivedClientPacket(side.P1, 7, new byte[] { 1 });
        side.Companion.OnReceivedClientPacket(side.P1, 1013, null);
        Assert.Equal(("p1", 7), inv.InvNetworkUtil.Received.Select(r => (r.PlayerUid, r.PacketId)).Single());
        Assert.Single(side.P1.InventoryManager.OpenedInventories);
    }

    [Fact]
    public void InteractionHelp_OffersAccessStorageOnRightMouse()
    {
        Side side = Side.Client();

        // The companion offers exactly one interaction help entry, Access Storage on the right
        // mouse button.
        WorldInteraction help = side.Companion.GetInteractionHelp(side.Api.World, new EntitySelection(), side.P1).Single();

        Assert.Equal("Access Storage", help.ActionLangCode);
        Assert.Equal(EnumMouseButton.Right, help.MouseButton);
    }

    [Fact]
    public void InfoText_TellsTheLock()
    {
        Side side = Side.Client();
        // Trim removes the line breaks that the info text builder adds around the storage line.
        Assert.Equal("Internal Storage: Unlocked", side.Companion.GetInfoText().Trim());

        side.Use(side.P1, Padlock);
        Assert.Equal("Internal Storage: Locked to owner", side.Companion.GetInfoText().Trim());
    }

    [Fact]
    public void DeadCompanion_IsUnlockedOnItsNextTick()
    {
        Side side = Side.Server();
        side.Use(side.P1, Padlock);

        // A locked companion that is killed becomes unlocked on its next tick.
        side.Kill();
        side.Tick(0.1f);

        Assert.False(side.Storage.IsLockedToOwner);
    }
}
