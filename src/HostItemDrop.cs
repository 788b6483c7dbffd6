using System.Collections.Generic;
using Mirror;
using UnityEngine;

// Host-side item drops: visible physical items spawned on clear, level ground near a player.
internal static class HostItemDrop
{
    static readonly ItemType[] Types = (ItemType[])System.Enum.GetValues(typeof(ItemType));

    internal static void InFrontOf(PlayerInfo player)
    {
        if (player == null || !CourseManager.HasInstance || player.AsSpectator.IsSpectating) return;
        var origin = player.transform.position;
        var ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // Looking straight up or down projects forward to near zero, so world forward is used
        // instead.
        if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
        var right = Vector3.Cross(Vector3.up, ahead);
        // Every distinct item with a prefab, then the coffee parcel when it is enabled.
        var choices = new List<ItemData>();
        foreach (var type in Types) {
            if (type != ItemType.None && GameManager.AllItems.TryGetItemData(type, out var data) && data.Prefab != null)
                choices.Add(data);
        }
        bool coffee = CoffeeSurprise.Enabled;
        var slots = new Vector3[choices.Count + (coffee ? 1 : 0)];
        if (slots.Length == 0) return;
        // Each existing item is marked by its solid colliders' bounds, triggers excluded.
        var occupied = new List<Bounds>();
        foreach (var existing in Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None)) {
            // Every item occupies at least a 0.4 m box, even when it has no solid collider.
            var occupant = new Bounds(existing.transform.position, Vector3.one * 0.4f);
            foreach (var collider in existing.GetComponentsInChildren<Collider>()) {
                if (!collider.enabled || collider.isTrigger) continue;
                occupant.Encapsulate(collider.bounds);
            }
            occupied.Add(occupant);
        }
        // A reserved grid, so two items can neither overlap nor spawn inside an earlier one.  Clearance
        // spans the whole drop and every existing object; grid cells rise to the ground.
        const int columns = 5;
        // Rings run outwards to r = 12. Each offset tries the right side before the left, in 1.65
        // m steps starting 3.5 m ahead. The first grid that fits takes every drop. If none fits,
        // nothing spawns.
        for (int r = 0; r <= 12; r++)
        for (int dx = r; dx >= 0; dx--) {
            int dy = r - dx;
            var centre = origin + ahead * (3.5f + dx * 1.65f);
            if (TryGrid(centre + right * (dy * 1.65f), ahead, right, occupied, slots)
                || (dy != 0 && TryGrid(centre - right * (dy * 1.65f), ahead, right, occupied, slots, columns))) {
                for (int i = 0; i < choices.Count; i++) Place(choices[i], slots[i], ahead);
                if (coffee) CoffeeSurprise.Spawn(slots[choices.Count], Vector3.zero, null, ParcelKind.Coffee, 1f);
                return;
            }
        }
    }

    // `count` distinct items chosen at random, or fewer when there are not that many registered.
    internal static List<ItemData> Different(int count)
    {
        var all = new List<ItemData>();
        foreach (var type in Types) {
            if (type != ItemType.None && GameManager.AllItems.TryGetItemData(type, out var data) && data.Prefab != null)
                all.Add(data);
        }
        count = System.Math.Min(count, all.Count);
        // This is a partial Fisher–Yates shuffle. The first `count` entries end up as a uniform
        // pick of distinct items.
        for (int i = 0; i < count; i++) {
            int j = Random.Range(i, all.Count);
            var swap = all[j]; all[j] = all[i]; all[i] = swap;
        }
        all.RemoveRange(count, all.Count - count);
        return all;
    }

    // Feast: a configured number (four by default) of distinct fresh items laid out ahead of the player.
    internal static void Feast(PlayerInfo player)
    {
        var items = Different(EventCatalog.All[(int)ChaosEvent.Feast].Read(2));
        var ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, ahead);
        var slots = new Vector3[items.Count];
        var occupied = new List<Bounds>();
        foreach (var existing in Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None))
            occupied.Add(new Bounds(existing.transform.position, Vector3.one));
        for (int r = 0; r <= 5; r++)
        for (int dx = -r; dx <= r; dx++) {
            // The offsets form a diamond: the sideways offset grows while the forward offset
            // shrinks within each ring.
            var centre = player.transform.position + ahead * (2.5f + (r - System.Math.Abs(dx)) * 1.65f) + right * (dx * 1.65f);
            // The column count is the ceiling of the square root, so 2 items give 2 columns and 5
            // give 3. With no items the grid succeeds at once and nothing spawns.
            if (TryGrid(centre, ahead, right, occupied, slots, Mathf.CeilToInt(Mathf.Sqrt(items.Count)))) {
                for (int i = 0; i < items.Count; i++) {
                    var data = items[i];
                    SpawnFresh(data, player, slots[i], Quaternion.LookRotation(ahead) * data.DroppedLocalRotation, Vector3.zero);
                }
                return;
            }
        }
    }

    static bool TryGrid(Vector3 centre, Vector3 forward, Vector3 right,
        List<Bounds> occupied, Vector3[] points, int columns = 5)
    {
        for (int i = 0; i < points.Length; i++) {
            // Rows step forward by 1.65 m and columns are centred on the line. With 5 columns the
            // sideways offsets are −2 to +2 steps. The probe starts 2 m up, and its 6 m ray
            // reaches 4 m below.
            var tried = centre + forward * (1.65f * (i / columns)) + right * (1.65f * ((i % columns) - (columns - 1) * .5f)) + Vector3.up * 2;
            if (!Physics.Raycast(tried, Vector3.down, out var hit, 6, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore)
                || hit.normal.y < .65f || hit.collider.GetComponentInParent<PhysicalItem>() != null)
                return false;
            points[i] = hit.point + Vector3.up * .5f;
            // A grid that cannot clear what already lies on the floor is abandoned, not squeezed in.
            foreach (var occupant in occupied)
                if (occupant.SqrDistance(points[i]) < 0.7225f) return false;
            // The slot sits 0.5 m above the floor, so a 0.35 m sphere only hits something
            // overhanging or beside it.
            if (Physics.CheckSphere(points[i], 0.35f, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore))
                return false;
        }
        return true;
    }

    internal static void RandomBehind(PlayerInfo player)
    {
        // Only during a running course.
        if (!CourseManager.HasInstance) return;
        ItemData chosen = null; int seen = 0;
        foreach (var type in Types) {
            if (type == ItemType.None || !GameManager.AllItems.TryGetItemData(type, out var data) || data.Prefab == null) continue;
            // Reservoir sampling keeps each item with an equal 1/n chance without building a list.
            if (Random.Range(0, ++seen) == 0) chosen = data;
        }
        if (chosen == null) return;
        var forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        var hip = player.transform.position;
        float spawnBehind = 2.4f;
        if (Physics.Raycast(hip + Vector3.up, -forward, out var wall, 2.4f, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore))
            spawnBehind = Mathf.Max(0, wall.distance - 0.4f);
        var point = hip - forward * spawnBehind;
        // The parcel wins with 1/(n+1). Each item then also ends at 1/(n+1), for example 1/5 each
        // with 4 items.
        if (CoffeeSurprise.Enabled && Random.Range(0, seen + 1) == 0) {
            // The coffee parcel takes an equal share alongside the items.
            CoffeeSurprise.Spawn(Ground(point), Vector3.zero, null, ParcelKind.Coffee, 1f);
            return;
        }
        Place(chosen, Ground(point), forward);
    }

    // A pistol held at float height in front of the player, spawned as a strong variant.
    internal static void PistolInFrontOf(PlayerInfo player)
    {
        if (!GameManager.AllItems.TryGetItemData(ItemType.Pistol, out var pistol) || pistol.Prefab == null) return;
        const float drop = 1.5f, radius = 0.22f, floatHigh = 0.65f;
        var forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        var floatPoint = player.transform.position + Vector3.up * floatHigh;
        var mask = GameManager.LayerSettings.PlayerGroundableMask;
        var cast = Physics.SphereCast(floatPoint, radius, forward, out var wall, drop, mask, QueryTriggerInteraction.Ignore)
            ? Mathf.Max(0, wall.distance - 0.05f) : drop;
        // Step back towards the player until ground that is level enough lies below; otherwise keep the float point.
        for (; cast > 0; cast -= 0.3f) {
            var at = floatPoint + forward * cast;
            // This accepts ground up to about 57° (normal y 0.55) within 2.5 m below the float
            // point.
            if (Physics.Raycast(at, Vector3.down, out var floor, 2.5f, mask, QueryTriggerInteraction.Ignore) && floor.normal.y >= .55f) {
                ItemVariants.Carry<PhysicalItem>(true, () => Spawn(pistol, floor.point + Vector3.up * .45f,
                    Quaternion.LookRotation(forward) * pistol.DroppedLocalRotation, Vector3.zero));
                return;
            }
        }
        ItemVariants.Carry<PhysicalItem>(true, () => Spawn(pistol, floatPoint,
                Quaternion.LookRotation(forward) * pistol.DroppedLocalRotation, Vector3.zero));
    }

    // The point snapped to the ground below it, if any, then raised half a metre.
    internal static Vector3 Ground(Vector3 point)
    {
        // With no ground between 2 m above and 4 m below, the point keeps its own height.
        if (Physics.Raycast(point + Vector3.up * 2, Vector3.down, out var floor, 6, GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore))
            point.y = floor.point.y;
        return point + Vector3.up * .5f;
    }

    static void Place(ItemData item, Vector3 point, Vector3 forward)
    {
        Spawn(item, point, Quaternion.LookRotation(forward) * item.DroppedLocalRotation, Vector3.zero);
    }

    // A fresh physical item gets the ordinary per-spawn variant roll (ItemVariants) and its use count.
    internal static PhysicalItem SpawnFresh(ItemData item, PlayerInfo recipient,
        Vector3 point, Quaternion rotation, Vector3 velocity)
    {
        bool strong = ItemVariants.Roll(item.Type, recipient);
        return ItemVariants.Carry<PhysicalItem>(strong, () => Spawn(item, point, rotation, velocity,
            allowLobby: false, uses: ItemVariants.NewUses(item, strong)));
    }

    // `uses` overrides the item's default use count.
    internal static PhysicalItem Spawn(ItemData item, Vector3 point, Quaternion rotation,
        Vector3 velocity, bool networkSpawn = true, bool allowLobby = false, int? uses = null)
    {
        // During a course the coffee parcel's item spawner is used; otherwise a plain server spawn.
        if (CourseManager.HasInstance)
            return CoffeeSurprise.SpawnItem(CourseManager.Instance, item.Type, uses ?? item.MaxUses, point, rotation, velocity, Vector3.zero, null, ItemUseId.Invalid, networkSpawn);

        // Outside a course, spawning needs an active server and either allowLobby or practice
        // mode. During a course, allowLobby is ignored.
        if (!allowLobby && !ChaosEvents.Practice || !NetworkServer.active) return null;

        var clone = Object.Instantiate(item.Prefab, point, rotation);
        // A prefab without a PhysicalItem is destroyed rather than left as a bare object.
        if (!clone.TryGetComponent<PhysicalItem>(out var physical)) {
            Object.Destroy(clone);
            return null;
        }
        physical.ServerInitialize(uses ?? item.MaxUses, null);
        physical.AsEntity.Rigidbody.linearVelocity = velocity;
        // Without a network spawn the item exists only on the server.
        if (networkSpawn)
            NetworkServer.Spawn(clone);
        return physical;
    }
}
