/*
 * Checks that an enhanced elephant gun added to an inventory reports AmmoMin to AmmoMax rounds as
 * both its remaining and its maximum uses. Both bounds are 4, so exactly 4 is expected, while
 * chance 0 keeps the item data's MaxUses. A -1 in a row stands for gun.MaxUses.
 */
using UnityEngine;
using Xunit;

public class ItemTests
{
    [Theory]
    [InlineData(100f, 4, 4)]
    [InlineData(0f, -1, -1)]
    public void EnhancedElephantGunsGetTheConfiguredRounds(float chance, int rounds, int shownMax)
    {
        T2Match.Start();
        Plugin.Set(ChaosKey.StrongChance, chance);
        Plugin.Set(ChaosKey.AmmoMin, 4f);
        Plugin.Set(ChaosKey.AmmoMax, 4f);
        var inventory = Golfers.Local(Vector3.zero).GetComponent<PlayerInventory>();
        EngineLoop.Step();
        // The match item data is loaded only after a frame has run, so TryGetItemData below can
        // find the gun.
        HostedMatch.Items();
        Assert.True(GameManager.AllItems.TryGetItemData(ItemType.ElephantGun, out ItemData gun));

        Assert.True(inventory.ServerTryAddItem(ItemType.ElephantGun, gun.MaxUses));

        int slot = System.Linq.Enumerable.ToList(inventory.Slots).FindIndex(s => s.itemType == ItemType.ElephantGun);
        inventory.GetUsesForSlot(slot, out int remaining, out int max);
        // When rounds is -1 the expectation falls back to the stock MaxUses.
        Assert.Equal(rounds < 0 ? gun.MaxUses : rounds, remaining);
        Assert.Equal(shownMax < 0 ? gun.MaxUses : shownMax, max);
    }
}
