/*
 * Registers a craftable companion entity and two behaviors, and implements its repair and revive,
 * light toggle, sit toggle and lockable storage. On the server, the entity counts down a repair
 * cooldown and claims ownership, through the ownership mod system, for the player whose uid is
 * stored in watched attributes. The commandable behavior keeps that uid as "guardOwnerUid", and
 * the container behavior reads it to decide who may lock or open the storage. Storage contents are
 * copied into the "harvestableInv" watched attribute on each server-side slot change and read back
 * on initialization, so they persist and reach clients.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using System;
using System.Linq;
using Vintagestory.GameContent;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;
using System.Text;

namespace CraftableCompanion
{
    public class CraftableCompanion : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            // These codes must equal the strings returned by each behavior's PropertyName and the
            // codes used in the entity's JSON definition.
            api.RegisterEntityBehaviorClass("craftablecompanioncommandable", typeof(EntityBehaviorCraftableCompanionCommandable));
            api.RegisterEntityBehaviorClass("craftablecompanionopenablecontainer", typeof(EntityBehaviorCraftableOpenableContainer));
            api.RegisterEntity("EntityCraftableCompanion", typeof(EntityCraftableCompanion));
        }
    }

    public class EntityCraftableCompanion : EntityGlowingAgent
    {
        /// <summary>
        /// Kept in WatchedAttributes so a toggle made on the server syncs to clients, where the
        /// light is rendered; it defaults to false.
        /// </summary>
        public bool lightEmitting
        {
            get => WatchedAttributes.GetBool("lightEmitting", false);
            set => WatchedAttributes.SetBool("lightEmitting", value);
        }

        /// <summary>
        /// Returning null switches the glow off; otherwise the base glowing agent's colour is used
        /// unchanged.
        /// </summary>
        public override byte[] LightHsv
        {
            get
            {
                if (!lightEmitting)
                {
                    return null;
                }
                return base.LightHsv;
            }
        }

        /// <summary>
        /// Seconds left before another repair or revive is accepted. OnInteract sets it, but only
        /// the server counts it down.
        /// </summary>
        private float repairCooldown = 0f;
        private const float repairCooldownDuration = 1f;
        
        /// <summary>
        /// Not persisted, so it is false again after a reload, and the tick then re-claims
        /// ownership.
        /// </summary>
        private bool ownershipAssigned = false;

        /// <summary>
        /// The steps run in order: count down the cooldown, release ownership on death, notice an
        /// owner cleared elsewhere, then try to claim.
        /// </summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            
            // Reset cooldown timer on the server
            if (Api.Side == EnumAppSide.Server && repairCooldown > 0)
            {
                // Example: with the 1 s duration and 0.05 s ticks, it reaches zero after about 20
                // ticks and is clamped there rather than going negative.
                repairCooldown -= dt;
                if (repairCooldown < 0f)
                {
                    repairCooldown = 0f;
                }
            }
            
            // ---------------------------------------------------------
            // SERVER-SIDE ONLY LOGIC BELOW
            // ---------------------------------------------------------
            ICoreServerAPI sapi = Api as ICoreServerAPI;
            // We still try to get the system, but handle it safely at runtime
            ModSystemEntityOwnership ownership = Api.ModLoader.GetModSystem<ModSystemEntityOwnership>(true);
            
            // Revoke ownership if companion is dead, so someone else can repair it quickly
            if (!Alive && ownershipAssigned && Api.Side == EnumAppSide.Server)
            {
                if (ownership != null)
                {
                    // Releasing a dead companion lets it be claimed again once it is revived.
                    ownership.RemoveOwnership(this);
                }
                ownershipAssigned = false;
            }
            
            // If our WatchedAttributes ownership got cleared (e.g. by the ownership system), reset our local flag
            if (Alive && ownershipAssigned && Api.Side == EnumAppSide.Server)
            {
                if (ownership != null)
                {
                    // An "ownedby" tree with an empty or absent "uid" means no owner is recorded,
                    // so the local flag is out of date.
                    ITreeAttribute treeAttr = WatchedAttributes.GetTreeAttribute("ownedby");
                    string uid = treeAttr != null ? treeAttr.GetString("uid") : null;
                    if (string.IsNullOrEmpty(uid))
                    {
                        // Ownership was revoked somewhere else, allow re-assignment
                        ownershipAssigned = false;
                    }
                }
            }
            
            // Try to assign ownership if not set
            if (!ownershipAssigned && Api.Side == EnumAppSide.Server && repairCooldown <= 0 && Alive)
            {
                // Only companions that have the commandable behavior are ever claimed.
                EntityBehaviorCraftableCompanionCommandable behavior = GetBehavior<EntityBehaviorCraftableCompanionCommandable>();
                if (behavior != null)
                {
                    // The owner uid is read from "guardOwnerUid" and falls back to
                    // "guardedPlayerUid" when that is empty.
                    string guardOwnerUid = behavior.entity.WatchedAttributes.GetString("guardOwnerUid", null);
                    if (string.IsNullOrEmpty(guardOwnerUid)) guardOwnerUid = behavior.entity.WatchedAttributes.GetString("guardedPlayerUid", null);
                    
                    if (!string.IsNullOrEmpty(guardOwnerUid))
                    {
                        // sapi is non-null here because the side is server. An offline owner gives
                        // a null entity, so the claim is retried on later ticks.
                        IServerPlayer ownerPlayer = sapi.World.PlayerByUid(guardOwnerUid) as IServerPlayer;
                        EntityAgent ownerAgent = ownerPlayer != null ? ownerPlayer.Entity : null;
                        
                        if (ownerAgent != null)
                        {
                            if (ownership != null)
                            {
                                // Force assignment
                                ownership.RemoveOwnership(this); // Clear any stale state
                                // Removing first means the claim always replaces any earlier owner
                                // instead of competing with it.
                                ownership.ClaimOwnership(this, ownerAgent);
                                ownershipAssigned = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A dead companion with a tool is revived and the call returns. An alive companion with a
        /// tool is healed. Sprint plus right-click toggles the light, and anything else goes to the
        /// base. A dead companion without a tool falls through to the light or base branches.
        /// </summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode)
        {
            if (!Alive)
            {
                // A tool is either the exact path "spear-generic-hacking" or any path containing
                // "wrench-"; the same test is repeated for healing below.
                if (!itemslot.Empty && itemslot.Itemstack != null && 
                   (itemslot.Itemstack.Collectible.Code.Path == "spear-generic-hacking" || itemslot.Itemstack.Collectible.Code.Path.Contains("wrench-")))
                {
                    // Check repair cooldown first
                    if (repairCooldown > 0f)
                    {
                        return; // Revive on cooldown, prevent interaction
                    }

                    // Revive the companion
                    Revive();
                    // Two sounds play together on revive, a crafting sound and the repair sound.
                    Api.World.PlaySoundAt(new AssetLocation("game:sounds/player/messycraft"), this, null, true, 32f, 1f);
                    Api.World.PlaySoundAt(new AssetLocation("craftablecompanion:sounds/automatonrepair"), this, null, true, 32f, 1f);

                    repairCooldown = repairCooldownDuration;
                    // The claim in OnGameTick also waits for repairCooldown to reach zero, so
                    // ownership returns about 1 s after a revive.
                    ownershipAssigned = false; // Trigger re-claiming of ownership upon revive
                    
                    return;
                }
            }

            if (!itemslot.Empty && itemslot.Itemstack != null && 
               (itemslot.Itemstack.Collectible.Code.Path == "spear-generic-hacking" || itemslot.Itemstack.Collectible.Code.Path.Contains("wrench-")) && Alive)
            {
                // Check cooldown first before doing anything
                if (repairCooldown > 0f)
                {
                    return; // Repair on cooldown, prevent interaction
                }

                // Set cooldown to 1 second when repairing a living companion
                repairCooldown = repairCooldownDuration;

                // Heal the companion
                DamageSource damage = new DamageSource
                {
                    Type = EnumDamageType.Heal
                };
                // Heal-type damage adds health instead of removing it; 300 is the amount applied
                // per use.
                ReceiveDamage(damage, 300f);

                // Play repair sound
                Api.World.PlaySoundAt(new AssetLocation("craftablecompanion:sounds/automatonrepair"), this, null, true, 32f, 1f);
            }
            else if (byEntity.Controls.Sprint && byEntity.Controls.RightMouseDown && !byEntity.Controls.Sneak)
            {
                // Toggle light emitting
                lightEmitting = !lightEmitting;
                // The light state is stored in a watched attribute, so the toggle syncs to
                // clients.
                Api.World.PlaySoundAt(new AssetLocation("craftablecompanion:sounds/lighttoggle"), this, null, true, 32f, 1f);
            }
            else
            {
                // The base handles all remaining interactions, and through it the behaviors'
                // OnInteract runs.
                base.OnInteract(byEntity, itemslot, hitPosition, mode);
            }
        }
    }

    public class EntityBehaviorCraftableCompanionCommandable : EntityBehaviorCommandable
    {
        public EntityBehaviorCraftableCompanionCommandable(Entity entity) : base(entity)
        {
        }

        /// <summary>
        /// Null when unset; the container behavior fills it the first time a padlock is used.
        /// </summary>
        public string GuardOwnerUid
        {
            get => entity.WatchedAttributes.GetString("guardOwnerUid", null);
            set => entity.WatchedAttributes.SetString("guardOwnerUid", value);
        }

        /// <summary>
        /// When an owner uid is set but that player is offline, this returns null rather than
        /// falling back to the base guarded entity.
        /// </summary>
        public Entity GetGuardedEntity()
        {
            if (!string.IsNullOrEmpty(GuardOwnerUid))
            {
                var player = entity.World.PlayerByUid(GuardOwnerUid);
                return player != null ? player.Entity : null;
            }
            return base.GetGuardedEntity();
        }

        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            // Sneak without sprint toggles sitting, while the entity uses sprint without sneak for
            // the light, so the modifier keys keep the two actions apart.
            if (byEntity.Controls.Sneak && byEntity.Controls.RightMouseDown && !byEntity.Controls.Sprint)
            {
                // Toggle sitting
                Sit = !Sit;
                // PreventDefault stops the default handling from also acting on this click.
                handled = EnumHandling.PreventDefault;
            }
        }

        /// <summary>
        /// Must match the code registered in Start.
        /// </summary>
        public override string PropertyName()
        {
            return "craftablecompanioncommandable";
        }
    }

    public class EntityBehaviorCraftableOpenableContainer : EntityBehavior
    {
        /// <summary>
        /// The dialog exists only on the client, at most one at a time, and is set back to null
        /// when it closes.
        /// </summary>
        protected InventoryGeneric inv;
        protected GuiDialogCreatureContents dlg;

        public bool IsLockedToOwner
        {
            get => entity.WatchedAttributes.GetBool("isLockedToOwner", false);
            set => entity.WatchedAttributes.SetBool("isLockedToOwner", value);
        }

        public EntityBehaviorCraftableOpenableContainer(Entity entity) : base(entity)
        {
        }

        /// <summary>
        /// The whole inventory is re-serialized on each slot change, not just the changed slot.
        /// </summary>
        private void Inv_SlotModified(int slotid)
        {
            TreeAttribute invTree = new TreeAttribute();
            inv.ToTreeAttributes(invTree);
            entity.WatchedAttributes["harvestableInv"] = invTree;
            // Marking the path dirty makes the replaced tree sync to clients.
            entity.WatchedAttributes.MarkPathDirty("harvestableInv");
        }

        public override void Initialize(EntityProperties properties, JsonObject typeAttributes)
        {
            // The slot count comes from "quantitySlots" (default 12), and the id includes the
            // entity id, so each companion has its own inventory.
            inv = new InventoryGeneric(typeAttributes["quantitySlots"].AsInt(12), "contents-" + entity.EntityId, entity.Api, null);
            TreeAttribute tree = entity.WatchedAttributes["harvestableInv"] as TreeAttribute;
            if (tree != null)
            {
                inv.FromTreeAttributes(tree);
            }
            inv.PutLocked = false;
            if (entity.World.Side == EnumAppSide.Server)
            {
                // Only the server writes the attribute; clients get the contents through the
                // watched-attribute sync.
                inv.SlotModified += Inv_SlotModified;
            }
            base.Initialize(properties, typeAttributes);
        }

        WorldInteraction[] interactions;
        /// <summary>
        /// Debounce for the owner's lock toggle and for the open sound; only the server counts it
        /// down, in OnGameTick.
        /// </summary>
        private float interactCooldown = 0f;
        private const float interactCooldownDuration = 1.5f;

        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            EntityPlayer player = byEntity as EntityPlayer;
            if (player == null) return;

            string playerUid = player.PlayerUID;
            EntityBehaviorCraftableCompanionCommandable commandable = entity.GetBehavior<EntityBehaviorCraftableCompanionCommandable>();
            // Null when the commandable behavior is absent or no owner is set.
            string ownerUid = commandable?.GuardOwnerUid;

            // Check if player right clicked with a padlock
            if (!itemslot.Empty && itemslot.Itemstack != null && itemslot.Itemstack.Collectible.Code.Path.Contains("padlock-"))
            {
                if (interactCooldown > 0f)
                {
                    return; // Interact cool down
                }

                // The first padlock use claims the companion for this player and locks it. This
                // branch plays no sound and sets no cooldown.
                if (string.IsNullOrEmpty(ownerUid))
                {
                    // No owner claimed yet - auto claim when locking
                    commandable.GuardOwnerUid = playerUid;
                    IsLockedToOwner = true;
                }
                else if (ownerUid == playerUid)
                {
                    // Owner toggles lock
                    IsLockedToOwner = !IsLockedToOwner;
                    entity.World.PlaySoundAt(new AssetLocation("craftablecompanion:sounds/locktoggle"), entity, null, true, 32f, 1f);
                    interactCooldown = interactCooldownDuration;
                }
                else
                {
                    // Non-owner tries to toggle lock
                    handled = EnumHandling.PreventDefault;
                }
                // A padlock interaction never goes on to open the storage.
                return;
            }

            // Player uses right click without padlock (and not sneaking) to access inventory
            bool clientCanInteract = byEntity.World.Side == EnumAppSide.Client && byEntity.Pos.SquareDistanceTo(entity.Pos) <= 5f;
            bool serverCanInteract = byEntity.World.Side == EnumAppSide.Server && byEntity.Pos.SquareDistanceTo(entity.Pos) <= 14f;
            
            if ((clientCanInteract || serverCanInteract) && byEntity.Controls.RightMouseDown && !byEntity.Controls.Sneak)
            {
                if (IsLockedToOwner)
                {
                    // A lock with no owner recorded does not stop anyone.
                    if (!string.IsNullOrEmpty(ownerUid) && ownerUid != playerUid)
                    {
                        (byEntity.World.Api as ICoreClientAPI)?.TriggerIngameError(this, "notowner", Lang.Get("This companion's storage is locked to its owner."));
                        // The client shows the error through the client API; on the server that
                        // cast is null, so only the interaction is blocked.
                        handled = EnumHandling.PreventDefault;
                        return;
                    }
                }

                // Get the player
                IPlayer servPlayer = entity.World.PlayerByUid(playerUid);
                // Both sides register the inventory as open for this player.
                servPlayer.InventoryManager.OpenInventory(inv);

                // Play storage sound on server or open inventory dialog on client
                if (entity.World.Side == EnumAppSide.Server)
                {
                    // Play storage sound with cooldown
                    if (interactCooldown <= 0f)
                    {
                        // The cooldown limits how often the open sound plays; the inventory still
                        // opens within the cooldown.
                        entity.World.PlaySoundAt(new AssetLocation("craftablecompanion:sounds/openstorage"), entity, null, true, 32f, 1f);
                        interactCooldown = interactCooldownDuration;
                    }
                }
                else
                {
                    // While a dialog is open, further clicks open no second one.
                    if (dlg == null)
                    {
                        dlg = new GuiDialogCreatureContents(inv, entity as EntityAgent, entity.Api as ICoreClientAPI, "Companion Storage", null);
                        // After the dialog opens, the packet from inv.Open is sent so the server
                        // opens the inventory as well.
                        if (dlg.TryOpen())
                        {
                            (entity.World.Api as ICoreClientAPI).Network.SendPacketClient(inv.Open(servPlayer));
                        }
                        else
                        {
                            // A dialog that did not open never closes, so it is released at once
                            dlg.Dispose();
                            // Clearing the reference lets the next click try again.
                            dlg = null;
                            return;
                        }

                        // Release the dialog once it has been closed
                        dlg.OnClosed += () =>
                        {
                            // Resetting dlg lets a later click create a new dialog.
                            dlg.Dispose();
                            dlg = null;
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same rule as OnInteract: allowed when unlocked, when no owner is set, or for
        /// the owner.
        /// </summary>
        private bool CanAccessStorage(string playerUid)
        {
            if (!IsLockedToOwner) return true;
            string ownerUid = entity.GetBehavior<EntityBehaviorCraftableCompanionCommandable>()?.GuardOwnerUid;
            return string.IsNullOrEmpty(ownerUid) || ownerUid == playerUid;
        }

        public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
        {
            // A blocked packet returns without setting handled, so other handlers may still
            // receive it.
            if (!CanAccessStorage(player.PlayerUID))
            {
                return;
            }

            // Ids below 1000 are inventory packets, passed to the inventory's network utility.
            if (packetid < 1000)
            {
                inv.InvNetworkUtil.HandleClientPacket(player, packetid, data);
                handled = EnumHandling.PreventSubsequent;
            }
            else if (packetid == 1012)
            {
                // Start access to storage
                player.InventoryManager.OpenInventory(inv);
            }
        }

        public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled)
        {
            // Cached under a world-wide key, so every entity using this behavior shares the same
            // array.
            interactions = ObjectCacheUtil.GetOrCreate(world.Api, "entityContainerInteractions", () =>
            {
                return new WorldInteraction[]
                {
                      new WorldInteraction()
                      {
                          // "Access Storage" is used as the action language code.
                          ActionLangCode = "Access Storage",
                          MouseButton = EnumMouseButton.Right
                      }
                };
            });

            return interactions;
        }

        public override void GetInfoText(StringBuilder infotext)
        {
            base.GetInfoText(infotext);

            if (IsLockedToOwner)
            {
                // The text shows the lock state synced through the watched attribute, so clients
                // display it correctly.
                infotext.AppendLine(Lang.Get("Internal Storage: Locked to owner"));
            }
            else
            {
                infotext.AppendLine(Lang.Get("Internal Storage: Unlocked"));
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            base.OnGameTick(deltaTime);
            
            // Reset interaction debounce cooldown timer on server side
            ICoreAPI api = entity.World.Api;
            if (api.Side == EnumAppSide.Server && interactCooldown > 0)
            {
                interactCooldown -= deltaTime;
                if (interactCooldown < 0f)
                {
                    interactCooldown = 0f;
                }
            }
            
            // Death always unlocks the storage, so any player can open a dead companion's storage.
            // The owner uid stays, so the owner can lock it again with a padlock.
            if (!entity.Alive && IsLockedToOwner)
            {
                IsLockedToOwner = false;
            }
        }

        public override string PropertyName()
        {
            // Must match the code registered in Start.
            return "craftablecompanionopenablecontainer";
        }
    }
}
