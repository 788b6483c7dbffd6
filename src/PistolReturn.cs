/*
 * A server-side watcher returns a pistol after a qualifying pistol knockout. OnKnockout attaches
 * or enables the component when another player's pistol bullet or critical hit knocks the victim
 * out under the configured rule. LateUpdate then waits through the knockout and drops a pistol in
 * front of the victim once it ends. A non-qualifying knockout disables any existing watcher.
 */
using Mirror;
using UnityEngine;

internal sealed class PistolReturn : MonoBehaviour
{
    private PlayerMovement movement;
    private bool sawKnockout;
    private float reportTime;

    private static bool RuleEnabled => ChaosRules.Configured(ChaosKey.Pistol) && ChaosRules.Value(ChaosKey.ReturnPistol) > 0f;

    internal static void OnKnockout(PlayerMovement victim, PlayerInfo shooter, KnockoutType cause, ItemUseId use)
    {
        if (!NetworkServer.active) return;

        victim.TryGetComponent(out PistolReturn watch);
        bool fresh = (cause == KnockoutType.Bullet || cause == KnockoutType.PistolCriticalHit)
            && use.IsValid() && use.itemType == ItemType.Pistol
            && shooter != null && shooter != victim.PlayerInfo
            && RuleEnabled && ItemVariants.FromUse(use);
        if (!fresh)
        {
            if (watch != null) watch.enabled = false;
            return;
        }

        if (watch == null) watch = victim.gameObject.AddComponent<PistolReturn>();
        watch.movement = victim;
        // The report may come before or after the victim's knockout state is set, so the current
        // state is taken as the starting point.
        watch.sawKnockout = victim.IsKnockedOutOrRecovering;
        watch.reportTime = Time.unscaledTime;
        watch.enabled = true;
    }

    private void LateUpdate()
    {
        var info = movement.PlayerInfo;
        // Any of these conditions ends the watch with no drop.
        if (!NetworkServer.active || info == null || info.AsSpectator.IsSpectating || movement.IsRespawningOrDrowning || !SingletonNetworkBehaviour<CourseManager>.HasInstance || !RuleEnabled)
        {
            enabled = false;
            return;
        }

        if (movement.IsKnockedOutOrRecovering) { sawKnockout = true; return; }

        // If no knockout state is seen within 3 unscaled seconds of the report, the watch ends
        // without a drop.
        if (!sawKnockout && Time.unscaledTime - reportTime < 3f) return;

        enabled = false;
        if (sawKnockout) HostItemDrop.PistolInFrontOf(info);
    }
}
