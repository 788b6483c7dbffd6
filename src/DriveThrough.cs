using HarmonyLib;
using Mirror;
using UnityEngine;

/// <summary>
/// The burger-eating sequence, started by the host for every golfer. The host sends one message per golfer and the
/// machine that golfer plays on runs the eating animation and its effects locally.
/// </summary>
internal static class DriveThrough
{
    /// <summary>
    /// One roll is shared by every golfer in a serve.
    /// </summary>
    internal static bool LastVip { get; private set; }

    private struct Meal : NetworkMessage
    {
        public ulong Golfer;
        public int Order;
        public bool Vip;
    }

    internal static void Install()
    {
        // The writer and reader must keep the same field order. Both must be set on every machine
        // before a meal is sent or received.
        Mirror.Writer<Meal>.write = (NetworkWriter w, Meal m) => { w.WriteULong(m.Golfer); w.WriteInt(m.Order); w.WriteBool(m.Vip); };
        Mirror.Reader<Meal>.read = r => new() { Golfer = r.ReadULong(), Order = r.ReadInt(), Vip = r.ReadBool() };
    }

    internal static void Listen()
    {
        // The host already handled each meal directly in Serve, so here it ignores the copy to
        // avoid running it twice.
        NetworkClient.RegisterHandler<Meal>(m => { if (!NetworkServer.active) Receive(m); });
    }

    /// <summary>Host side: serves every golfer a meal and sends it to every other peer.</summary>
    internal static void Serve()
    {
        // Rolls 0 to 99 against the value read, so a value of 25 gives 25 chances in 100.
        LastVip = ChaosRules.Configured(ChaosKey.Burger) && Random.Range(0, 100) < Expansion.Read(ChaosEvent.DriveThrough, 2);
        // Wraps within 30 bits, so the order below stays positive. At most it reaches 0x7FFFFFFF.
        order = (order + 1) & 0x3FFFFFFF;
        foreach (var golfer in EventWorld.Players())
        {
            var meal = new Meal { Golfer = golfer.PlayerId.Guid, Order = 0x40000000 + order, Vip = LastVip };
            Receive(meal);
            foreach (var conn in CourseEffectNetwork.Peers)
                if (!ReferenceEquals(conn, NetworkServer.localConnection)) conn.Send(meal);
        }
    }

    private static int order;

    /// <summary>Every machine: records the item use, and starts the sequence when the meal is for this machine's own player.</summary>
    private static void Receive(Meal meal)
    {
        // Every machine records the use, even for other golfers' meals.
        var itemUse = new ItemUseId(meal.Golfer, meal.Order, ItemType.JumboBurger, false);
        ItemVariants.CopyUse(itemUse, meal.Vip);
        var watched = GameManager.LocalPlayerInfo;
        if (!EventWorld.Playing(watched) || watched.PlayerId.Guid != meal.Golfer) return;
        // Any sequence already running ends first.
        Clear();
        eater = watched;
        use = itemUse;
        // Starts at once if the player can start now. Otherwise later ticks retry.
        Tick();
    }

    private static PlayerInfo eater;
    private static ItemUseId use;
    private static bool started;
    private static bool bitten;
    private static bool grown;
    private static double start;

    /// <summary>Every frame: starts, advances and ends the local player's sequence.</summary>
    internal static void Tick()
    {
        if (eater == null) return;
        if (!FenviTec.ModActive || !EventWorld.Playing(eater) || eater != GameManager.LocalPlayerInfo) { Clear(); return; }
        var inventory = eater.Inventory;
        if (!started)
        {
            // The start stays pending while the player is hidden, respawning or drowning.
            if (!eater.Movement.IsVisible || eater.Movement.IsRespawningOrDrowning) return;
            if (eater.ActiveGolfCartSeat.golfCart != null) eater.ExitGolfCart(GolfCartExitType.PunchedOut);
            // The current use is cancelled before the eating use is set.
            CancelUse(inventory);
            started = true;
            start = Time.timeAsDouble;
            eater.SetEquippedItem(ItemType.JumboBurger);
            eater.AnimatorIo.SetEquippedItem(ItemType.JumboBurger);
            ShowMeal();
            SetUse(inventory, ItemUseType.EatJumboBurger);
        }
        var when = Time.timeAsDouble - start;
        var settings = GameManager.ItemSettings;
        // Each flag makes its step run once. Times count from the start.
        if (!bitten && when >= settings.JumboBurgerItemDisappearanceTime)
        {
            bitten = true;
            ShowMeal();
            EatFx(inventory);
        }
        if (!grown && when >= settings.JumboBurgerEffectStartTime)
        {
            grown = true;
            ItemVariants.ActivateEventBurger(eater, use);
        }
        if (when >= settings.JumboBurgerEatDuration) Clear();
    }

    /// <summary>The burger in hand before the bite and an empty hand after it.</summary>
    private static void ShowMeal()
    {
        eater.RightHandEquipmentSwitcher.SetEquipment(bitten ? EquipmentType.None : EquipmentType.EatInJumboBurger);
        eater.LeftHandEquipmentSwitcher.SetEquipment(EquipmentType.None);
    }

    /// <summary>Ends the sequence and restores the player's equipped item and hands.</summary>
    internal static void Clear()
    {
        var who = eater;
        // The eater is cleared before restoring, so the hand-update prefix lets the game's own
        // update run.
        eater = null;
        var running = started;
        grown = bitten = started = false;
        // A meal that never started has nothing to restore.
        if (!running || who == null || !who.isLocalPlayer || who.Inventory == null) return;
        var inventory = who.Inventory;
        if (inventory.CurrentItemUse == ItemUseType.EatJumboBurger) SetUse(inventory, ItemUseType.None);
        var hand = inventory.GetEffectivelyEquippedItem();
        who.SetEquippedItem(hand);
        who.AnimatorIo.SetEquippedItem(hand);
        UpdateHands(inventory);
    }

    private static readonly System.Action<PlayerInventory, ItemUseType> SetUse =
        AccessTools.MethodDelegate<System.Action<PlayerInventory, ItemUseType>>(AccessTools.Method(typeof(PlayerInventory), "SetCurrentItemUse"), null, true);
    private static readonly System.Action<PlayerInventory> UpdateHands =
        AccessTools.MethodDelegate<System.Action<PlayerInventory>>(AccessTools.Method(typeof(PlayerInventory), "LocalPlayerUpdateEquipmentSwitchers"), null, true);
    private static readonly System.Action<PlayerInventory> CancelUse =
        AccessTools.MethodDelegate<System.Action<PlayerInventory>>(AccessTools.Method(typeof(PlayerInventory), "CancelItemUse"), null, true);
    private static readonly System.Action<PlayerInventory> EatFx =
        AccessTools.MethodDelegate<System.Action<PlayerInventory>>(Expansion.LocalFunction(typeof(PlayerInventory), "EatJumboBurgerRoutine", "PlayJumboBurgerEatStartEffectsForAllClients"), null, true);

    /// <summary>The game's own hand update would swap the meshes out from under the sequence.</summary>
    [HarmonyPatch(typeof(PlayerInventory), "LocalPlayerUpdateEquipmentSwitchers")]
    private static class MealInHand
    {
        private static bool Prefix(PlayerInventory __instance)
        {
            // Other inventories, or no running sequence, keep the game's behaviour.
            if (!started || eater == null || __instance != eater.Inventory) return true;
            ShowMeal();
            return false;
        }
    }

    /// <summary>Keeps the upper body layer enabled while the eater's sequence runs.</summary>
    [HarmonyPatch]
    private static class EatingPose
    {
        private static System.Reflection.MethodBase TargetMethod() =>
            Expansion.LocalFunction(typeof(PlayerAnimatorIo), "LocalPlayerUpdateUpperBodyLayerEnabled", "ShouldUpperBodyLayerBeEnabled");
        private static void Postfix(PlayerAnimatorIo __instance, ref bool __result)
        {
            if (started && eater != null && eater.AnimatorIo == __instance) __result = true;
        }
    }
}
