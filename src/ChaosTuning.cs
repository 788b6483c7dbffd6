/*
 * Scales game tuning values at runtime and reroutes a few player checks through local helpers.
 * Install fills a table that maps settings getter names to a rule key and exponent. It then scans
 * the game module with Mono.Cecil for methods that reference those getters or certain PlayerInfo
 * members, and patches each such method with the Rewrite transpiler. The patched code calls Apply
 * or ApplyFull after each mapped getter to multiply the loaded value. The table must be filled
 * before the scan, because Matches and Rewrite both read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using HarmonyLib;
using UnityEngine;

internal static class ChaosTuning
{
    /// <summary>
    /// Pairs a rule key with the power its configured value is raised to before it multiplies a
    /// stock setting.
    /// </summary>
    private struct Factor
    {
        internal ChaosKey Key;
        internal float Exponent;

        internal Factor(ChaosKey key, float exponent)
        {
            Key = key;
            Exponent = exponent;
        }
    }

    /// <summary>
    /// Maps "Owner::get_Name" to an index into factors, and several names can share one index.
    /// Dictionary.Add throws on a duplicate key, so each getter may be mapped only once per run.
    /// </summary>
    private static readonly Dictionary<string, int> indices = new Dictionary<string, int>();
    private static readonly List<Factor> factors = new List<Factor>();

    /// <summary>
    /// Adds one factor and registers each space-separated name under it. For example,
    /// Map(MineForce, "ItemHittableSettings", "A B") maps both "ItemHittableSettings::get_A" and
    /// "ItemHittableSettings::get_B" to the same index. That index is read before Add, so it equals
    /// the new entry's position.
    /// </summary>
    private static void Map(ChaosKey key, string owner, string names, float exponent = 1f)
    {
        int index = factors.Count;
        factors.Add(new Factor(key, exponent));
        foreach (string name in names.Split(' '))
            indices.Add(owner + "::get_" + name, index);
    }

    internal static void Install(Harmony harmony)
    {
        Map(ChaosKey.SwitcherooRange, nameof(ItemSettings), nameof(ItemSettings.SwitcherooMaxAimingDistance));
        // A squared distance uses exponent 2, so factor 1.5 multiplies it by 2.25 and the compared
        // distance grows by 1.5 like the plain range.
        Map(ChaosKey.SwitcherooRange, nameof(ItemSettings), nameof(ItemSettings.SwitcherooLockOnMaxDistanceSquared), 2f);
        Map(ChaosKey.DriverPower, nameof(SwingHittableSettings), nameof(SwingHittableSettings.MinPowerRocketDriverPuttHitSpeed)
            + " " + nameof(SwingHittableSettings.MaxPowerRocketDriverPuttHitSpeed)
            + " " + nameof(SwingHittableSettings.MinPowerRocketDriverSwingHitSpeed)
            + " " + nameof(SwingHittableSettings.MaxPowerRocketDriverSwingHitSpeed));
        Map(ChaosKey.DriverPlayer, nameof(ItemSettings), nameof(ItemSettings.RocketDriverBaseSwingMissDiveSpeed)
            + " " + nameof(ItemSettings.RocketDriverFullSwingMissDiveSpeed)
            + " " + nameof(ItemSettings.RocketDriverSwingMissMinUpwardsSpeed));
        Map(ChaosKey.MineRadius, nameof(ItemSettings), nameof(ItemSettings.LandmineExplosionRange));
        Map(ChaosKey.MineRadius, "ItemHittableSettings", "LandmineMinKnockbackDistance LandmineMaxKnockbackDistance");
        Map(ChaosKey.MineForce, "ItemHittableSettings", "LandmineMinKnockbackSpeed LandmineMaxKnockbackSpeed LandmineMinMinUpwardsKnockbackSpeed LandmineMaxMinUpwardsKnockbackSpeed");
        Map(ChaosKey.HornRange, nameof(ItemSettings), nameof(ItemSettings.AirhornRange));
        Map(ChaosKey.MagnetDuration, nameof(ItemSettings), nameof(ItemSettings.ElectromagnetShieldDuration));
        Map(ChaosKey.MagnetPush, "ItemHittableSettings", "ElectromagnetShieldExplosionMinKnockbackSpeed ElectromagnetShieldExplosionMaxKnockbackSpeed ElectromagnetShieldExplosionMinMinUpwardsKnockbackSpeed ElectromagnetShieldExplosionMaxMinUpwardsKnockbackSpeed");
        Map(ChaosKey.PelletForce, "ItemHittableSettings", "DuelingPistolMinKnockbackSpeed DuelingPistolMaxKnockbackSpeed");
        // With exponent 0.5, a setting of 4 multiplies each of these speeds by 2.
        Map(ChaosKey.BootHeight, nameof(ItemSettings), "SpringBootsJumpUpwardsSpeed SpringBootsJumpPeakLingerStartSpeed SpringBootsJumpPeakLingerEndSpeed", 0.5f);
        Map(ChaosKey.BootForward, nameof(ItemSettings), "SpringBootsJumpHorizontalSpeed SpringBootsJumpMovementSpeed");
        Map(ChaosKey.CoffeeDuration, nameof(ItemSettings), nameof(ItemSettings.CoffeeEffectDuration));
        Map(ChaosKey.Inaccuracy, nameof(ItemSettings), nameof(ItemSettings.ElephantGunMaxInaccuracyAngle));
        Map(ChaosKey.ElephantForce, "ItemHittableSettings", "ElephantGunMinKnockbackSpeed ElephantGunMaxKnockbackSpeed");
        Map(ChaosKey.ElephantRecoil, nameof(ItemSettings), nameof(ItemSettings.ElephantGunShotDiveSpeed) + " " + nameof(ItemSettings.ElephantGunShotDiveMinUpwardsSpeed));
        Map(ChaosKey.RocketRadius, nameof(ItemSettings), nameof(ItemSettings.RocketExplosionRange));
        // A negative exponent divides the drag. Apply raises the setting to at least 1, so a
        // setting of 2 gives drag × 0.25, while 0.5 becomes 1 and leaves drag unchanged.
        Map(ChaosKey.DriverPower, nameof(GolfBallSettings), nameof(GolfBallSettings.RocketDriverSwingLinearAirDragFactor), -2f);
        Map(ChaosKey.FreezeRadius, nameof(ItemSettings), nameof(ItemSettings.FreezeBombExplosionRange));
        Map(ChaosKey.FreezeDuration, nameof(ItemSettings), nameof(ItemSettings.FreezeBombFreezeDuration));
        Map(ChaosKey.FlashRange, nameof(ItemSettings), nameof(ItemSettings.FlashCameraMaxRange));
        Map(ChaosKey.FlashDuration, nameof(ItemSettings), nameof(ItemSettings.FlashCameraFullBlindnessDuration) + " " + nameof(ItemSettings.FlashCameraBlindnessFadeOutDuration));
        Map(ChaosKey.StormDuration, nameof(ItemSettings), nameof(ItemSettings.ThunderstormDuration));
        Map(ChaosKey.StormSize, nameof(ItemSettings), nameof(ItemSettings.ThunderstormRadius));
        Map(ChaosKey.StormSize, nameof(ItemSettings), nameof(ItemSettings.ThunderstormRadiusSquared), 2f);
        Map(ChaosKey.ChargeTime, nameof(ItemSettings), nameof(ItemSettings.RailgunChargeDuration));
        Map(ChaosKey.BeamWidth, nameof(ItemSettings), nameof(ItemSettings.RailgunShotRadius) + " " + nameof(ItemSettings.RailgunShotBlockableRadius));
        Map(ChaosKey.GiantSize, nameof(ItemSettings), nameof(ItemSettings.JumboBurgerGiantFormScale));
        Map(ChaosKey.GiantSpeed, nameof(ItemSettings), nameof(ItemSettings.JumboBurgerGiantFormSpeedBoostFactor));
        Map(ChaosKey.GiantDuration, nameof(ItemSettings), nameof(ItemSettings.JumboBurgerGiantFormDuration));
        Map(ChaosKey.GiantDamage, nameof(ItemSettings), nameof(ItemSettings.JumboBurgerGiantFormFailedKnockoutTimeReduction)
            + " " + nameof(ItemSettings.JumboBurgerGiantFormSuccessfulKnockoutTimeReduction));

        // Reads the game assembly file with Cecil to find call sites. The metadata token then
        // resolves each Cecil method to the runtime MethodBase in the same module.
        Module module = typeof(ItemSettings).Assembly.ManifestModule;
        HarmonyMethod rewrite = new HarmonyMethod(typeof(ChaosTuning), nameof(Rewrite));
        using (ModuleDefinition definition = ModuleDefinition.ReadModule(module.FullyQualifiedName))
        {
            // Methods declared on the two settings types themselves are never scanned or patched.
            foreach (TypeDefinition type in definition.GetTypes())
                if (type.Name != nameof(ItemSettings) && type.Name != "ItemHittableSettings")
                    foreach (MethodDefinition method in type.Methods)
                        if (method.HasBody && method.Body.Instructions.Any(i => i.Operand is MethodReference r && Matches(r.DeclaringType.Name, r.Name, type.FullName, method.Name)))
                        {
                            // Each method whose body references at least one matching member is
                            // patched once and then handed to ItemVariants.ScopeTuning.
                            MethodBase original = module.ResolveMethod(method.MetadataToken.ToInt32());
                            harmony.Patch(original, transpiler: rewrite);
                            ItemVariants.ScopeTuning(harmony, original);
                        }
        }
    }

    /// <summary>
    /// True for callers whose name starts with PlayerInventory and whose method or type name
    /// contains one of the three item checks.
    /// </summary>
    private static bool GiantRestriction(string owner, string method)
    {
        return owner.StartsWith(nameof(PlayerInventory), StringComparison.Ordinal)
            && (method.Contains("CanSelectItem")
            || method.Contains("CanUseEquippedItem")
            || method.Contains("EquipmentForceHidden")
            || owner.Contains("EquipmentForceHidden"));
    }

    /// <summary>
    /// Decides whether a referenced member is a rewrite target for this caller. Mapped getters
    /// match from any caller. The smoke cancel matches only from PlayerInventory types or two named
    /// PlayerInfo methods. The giant-form getter matches only where GiantRestriction holds.
    /// </summary>
    private static bool Matches(string type, string name, string caller, string method)
    {
        if (indices.ContainsKey(type + "::" + name))
            return true;
        if (type == nameof(PlayerInfo) && name == nameof(PlayerInfo.LocalPlayerCancelSmokeBombInvisibility))
            return caller.StartsWith(nameof(PlayerInventory), StringComparison.Ordinal)
                || caller == nameof(PlayerInfo) && (method == "LocalPlayerActivateJumboBurgerGiantForm"
                || method == "UserCode_RpcInformOfFlashCameraHit__Single");
        return type == nameof(PlayerInfo) && name == "get_IsInJumboBurgerGiantForm"
            && GiantRestriction(caller, method);
    }

    /// <summary>
    /// Harmony transpiler that yields every instruction, some redirected, and appends scaling code
    /// after mapped getter calls. A getter leaves a float on the stack. The appended index load and
    /// static call consume that float and the index and leave the scaled float, so the surrounding
    /// code sees the same stack shape.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        foreach (var instruction in instructions)
        {
            // In the railgun reticle charge method, each div becomes ChargeRatio, which takes the
            // same two floats. A zero duration then yields 1 instead of a division by zero.
            if (instruction.opcode == OpCodes.Div
                && __originalMethod.Name.Contains("GetNormalizedCharge")
                && __originalMethod.Name.Contains("RailgunReticle"))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ChaosTuning), nameof(ChargeRatio));
            }
            // Anything that is not a call or callvirt to a MethodInfo passes through untouched.
            if (!(instruction.operand is MethodInfo method)
                || instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
            {
                yield return instruction;
                continue;
            }

            // The instance method takes only the PlayerInfo, so a static
            // RevealOnAction(PlayerInfo) call leaves the stack unchanged. The same holds for the
            // getter redirected below.
            if (method.DeclaringType == typeof(PlayerInfo)
                && method.Name == nameof(PlayerInfo.LocalPlayerCancelSmokeBombInvisibility)
                && Matches(nameof(PlayerInfo), method.Name, __originalMethod.DeclaringType.FullName, __originalMethod.Name))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ChaosTuning), nameof(RevealOnAction));
            }
            if (method.DeclaringType == typeof(PlayerInfo)
                && method.Name == "get_IsInJumboBurgerGiantForm"
                && GiantRestriction(__originalMethod.DeclaringType.FullName, __originalMethod.Name))
            {
                instruction.opcode = OpCodes.Call;
                // The helper is chosen from the caller's name. A caller that matches only through
                // EquipmentForceHidden gets HideGiantEquipment.
                instruction.operand = AccessTools.Method(typeof(ChaosTuning), __originalMethod.Name.Contains("CanSelectItem")
                    ? nameof(BlockGiantSelection)
                    : __originalMethod.Name.Contains("CanUseEquippedItem")
                    ? nameof(BlockGiantEquippedItem)
                    : nameof(HideGiantEquipment));
            }
            // The original or redirected call is emitted first, so any inserted code operates on
            // its result.
            yield return instruction;

            int index;
            // Keys use the declaring type's short name, as Map built them. Calls already
            // redirected to ChaosTuning find no key here.
            if (!indices.TryGetValue(method.DeclaringType.Name + "::" + method.Name, out index))
                continue;

            ChaosKey key = factors[index].Key;
            // Giant speed skips Apply. The value and the patched method's first argument go to
            // ChaosGameplay.BurgerSpeed instead.
            if (key == ChaosKey.GiantSpeed)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(ChaosGameplay), nameof(ChaosGameplay.BurgerSpeed));
                continue;
            }
            yield return new CodeInstruction(OpCodes.Ldc_I4, index);
            // These cases use ApplyFull, which keeps stock values when HostOnly is set. A radius
            // read inside ServerExplode and a storm duration read inside a ServerUpdate method use
            // Apply in every mode.
            bool stockWhenHostOnly = key == ChaosKey.FlashRange || key == ChaosKey.FlashDuration
                || ((key == ChaosKey.FreezeRadius || key == ChaosKey.RocketRadius || key == ChaosKey.MineRadius)
                    && __originalMethod.Name != nameof(Rocket.ServerExplode))
                || (key == ChaosKey.StormDuration && !__originalMethod.Name.Contains("ServerUpdate"));
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ChaosTuning), stockWhenHostOnly ? nameof(ApplyFull) : nameof(Apply)));
            // Inside the flash blindness routine type, the scaled duration is further passed to
            // EnhancedPickups.FlashTime with argument 0 and a flag: 1 for the fade-out getter, 0
            // for full blindness.
            if (key == ChaosKey.FlashDuration && __originalMethod.DeclaringType.Name.Contains("g__FlashCameraBlindnessRoutine"))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(method.Name.Contains("FadeOut")
                    ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                yield return CodeInstruction.Call(typeof(EnhancedPickups), nameof(EnhancedPickups.FlashTime));
            }
            // In Rocket.ServerExplode, the scaled radius is passed on with the rocket to
            // HotPotato.Radius.
            if (key == ChaosKey.RocketRadius && __originalMethod.DeclaringType == typeof(Rocket)
                && __originalMethod.Name == nameof(Rocket.ServerExplode))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(HotPotato), nameof(HotPotato.Radius));
            }
        }
    }

    /// <summary>
    /// Leaves the stock value whenever the rules are host-only, and otherwise scales it like Apply.
    /// </summary>
    private static float ApplyFull(float value, int index)
    {
        return ChaosRules.HostOnly ? value : Apply(value, index);
    }

    /// <summary>
    /// Returns the value unchanged while the key is off. Otherwise it returns value ×
    /// setting^exponent: for value 10, setting 3 and exponent 2 this gives 90. Pow is skipped when
    /// the exponent is 1.
    /// </summary>
    private static float Apply(float value, int index)
    {
        Factor factor = factors[index];
        if (!ChaosRules.On(factor.Key))
            return value;

        float setting = ChaosRules.Value(factor.Key);
        if (factor.Exponent < 0f)
            setting = Mathf.Max(1f, setting);
        return value * (factor.Exponent == 1f ? setting : Mathf.Pow(setting, factor.Exponent));
    }

    /// <summary>
    /// Replaces elapsed / duration. For example, ChargeRatio(0.5, 0) returns 1 rather than
    /// infinity.
    /// </summary>
    private static float ChargeRatio(float elapsed, float duration)
    {
        return duration > 0f ? elapsed / duration : 1f;
    }

    /// <summary>
    /// Cancels invisibility only when the smoke bomb use has no Smoke variant or the rules are
    /// host-only. Otherwise the redirected action leaves the player invisible.
    /// </summary>
    private static void RevealOnAction(PlayerInfo player)
    {
        if (!ItemVariants.ForUse(ChaosKey.Smoke, player.SmokeBombItemUseId) || ChaosRules.HostOnly)
            player.LocalPlayerCancelSmokeBombInvisibility();
    }

    /// <summary>
    /// Blocks use in giant form unless the giant-form use carries the GiantItems variant with a
    /// nonzero value.
    /// </summary>
    private static bool BlockGiant(PlayerInfo player)
    {
        return player.IsInJumboBurgerGiantForm && (!ItemVariants.ForUse(ChaosKey.GiantItems,
            player.JumboBurgerGiantFormItemUseId) || ChaosRules.Value(ChaosKey.GiantItems) == 0f);
    }

    /// <summary>
    /// Blocks selection in giant form unless the Burger rule is configured.
    /// </summary>
    internal static bool BlockGiantSelection(PlayerInfo player)
    {
        return player.IsInJumboBurgerGiantForm && !ChaosRules.Configured(ChaosKey.Burger);
    }

    /// <summary>
    /// Outside giant form nothing is blocked. Mallet and rocket follow the selection rule, and
    /// other items follow BlockGiant.
    /// </summary>
    internal static bool BlockGiantItem(PlayerInfo player, ItemType item)
    {
        if (!player.IsInJumboBurgerGiantForm)
            return false;
        if (item == ItemType.GiantMallet || item == ItemType.Rocket)
            return BlockGiantSelection(player);
        return BlockGiant(player);
    }

    private static bool BlockGiantEquippedItem(PlayerInfo player)
    {
        return player.IsInJumboBurgerGiantForm && BlockGiantItem(player, player.Inventory.GetEffectivelyEquippedItem(true));
    }

    /// <summary>
    /// In giant form, clubs and the item type Piper are always hidden. Other equipped items are
    /// hidden exactly when BlockGiantItem blocks them.
    /// </summary>
    private static bool HideGiantEquipment(PlayerInfo player)
    {
        if (!player.IsInJumboBurgerGiantForm)
            return false;
        switch (player.Inventory.GetEffectivelyEquippedItem(true))
        {
            case ItemType.Clubs:
            case ItemType.Piper:
                return true;
        }
        return BlockGiantItem(player, player.Inventory.GetEffectivelyEquippedItem(true));
    }
}
