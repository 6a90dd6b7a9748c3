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
        Assert.Equal(12, inv.Count);
        Assert.Equal("contents-" + side.Companion.EntityId, inv.InventoryID);
    }
}
