// Does the game's part on the stand-in of stubs/ and uses the companion as a player would. Each line
// printed is what the companion's own code computed.
using System;
using System.IO;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

// Starts the mod on a server-side API, adds one player, and spawns a companion from the type file
// next to the program. It then runs a fixed script of item uses, damage and ticks against the
// companion. After each step, Print reports the owner, the lock, health, life, the light, the
// sounds played since the previous print, and the player's opened-inventory count.
ServerCoreApi api = new ServerCoreApi();
api.StartMod<CraftableCompanion.CraftableCompanion>();
Player player = api.World.AddPlayer("player1");
var companion = (CraftableCompanion.EntityCraftableCompanion)api.World.SpawnEntity(
    Path.Combine(AppContext.BaseDirectory, "assets", "craftablecompanion", "entities", "companion.json"));
var storage = companion.GetBehavior<CraftableCompanion.EntityBehaviorCraftableOpenableContainer>();
var health = companion.GetBehavior<EntityBehaviorHealth>();

// Right mouse is always held, and sprint is set on every call, so a sprint use never carries over
// into the next use.
void Use(string item = null, bool sprint = false)
{
    player.Entity.Controls.Sprint = sprint;
    player.Entity.Controls.RightMouseDown = true;
    companion.OnInteract(player.Entity, new ItemSlot(null) { Itemstack = item == null ? null : new ItemStack(item) }, new Vec3d(), EnumInteractMode.Interact);
}

// Index of the first sound not yet printed, so each Print lists only the sounds of its own step.
int soundsShown = 0;
void Print(string step)
{
    Console.WriteLine($"{step}: owner={companion.WatchedAttributes.GetTreeAttribute("ownedby")?.GetString("uid") ?? "none"}, " +
        $"locked={storage.IsLockedToOwner}, health={health.Health}, alive={companion.Alive}, light={(companion.LightHsv == null ? "off" : string.Join(",", companion.LightHsv))}, " +
        $"sounds played=[{string.Join(", ", api.World.SoundsPlayed.GetRange(soundsShown, api.World.SoundsPlayed.Count - soundsShown))}], " +
        $"inventories opened={player.InventoryManager.OpenedInventories.Count}");
    soundsShown = api.World.SoundsPlayed.Count;
}

Print("spawned");
Use("padlock-iron");
companion.OnGameTick(0.1f);
Print("padlock used, one tick");
Use("padlock-iron");
companion.OnGameTick(1.5f);
Use();
InventoryGeneric inv = player.InventoryManager.OpenedInventories[0];
inv[0].Itemstack = new ItemStack("flint", 3);
// MarkDirty raises the slot change, which the companion saves into the harvestableInv watched
// attribute that the next line checks.
inv[0].MarkDirty();
Print($"unlocked, then opened {inv.InventoryID}, 3 flint put in slot 0, saved: {companion.WatchedAttributes["harvestableInv"] != null}");
companion.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 200f);
Print("damaged by 200");
// The wrench heals by up to 300, capped at the maximum, so the 100 left after the 200 damage goes
// back to full.
Use("wrench-iron");
Print("repaired with a wrench");
// 1000 takes health to 0 and kills the companion; the tests show that the next tick then drops
// ownership and the lock.
companion.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 1000f);
companion.OnGameTick(1f);
Print("killed, one tick");
Use("wrench-iron");
companion.OnGameTick(1f);
Print("revived, ticked 1 s");
Use(sprint: true);
Print("light toggled");
