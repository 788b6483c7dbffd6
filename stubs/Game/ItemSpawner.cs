// Stand-in for the game: ItemSpawner (an item box that refills and hands items to golfers), its visuals and spawn settings.
using Mirror;
using UnityEngine;

public class ItemSpawner : NetworkBehaviour
{
    [SerializeField] ItemSpawnerVisuals visuals;
    [SerializeField] SphereCollider pickUpCollider;
    [SerializeField] ItemSpawnerSettings settings;
    [SerializeField] float respawnTime = 10f;
    [SyncVar] bool hasItemBox;
    double itemTakenTimestamp;

    public bool NetworkhasItemBox
    {
        get => hasItemBox;
        set => hasItemBox = value;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (settings == null) settings = ScriptableObject.CreateInstance<ItemSpawnerSettings>();
        NetworkhasItemBox = true;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        NetworkhasItemBox = false;
    }

    void OnDestroy()
    {
        hasItemBox = false;
    }

    void Update() => OnBUpdate();

    void OnBUpdate()
    {
        if (visuals != null) visuals.gameObject.SetActive(hasItemBox);
        if (!isServer) return;
        if (!hasItemBox)
        {
            if (NetworkTime.time - itemTakenTimestamp >= respawnTime) NetworkhasItemBox = true;
            return;
        }
        ServerTryGiveOutItem();

        void ServerTryGiveOutItem()
        {
            if (pickUpCollider == null || !pickUpCollider.enabled) return;
            Vector3 center = pickUpCollider.transform.TransformPoint(pickUpCollider.center);
            Vector3 scale = pickUpCollider.transform.lossyScale;
            float radius = pickUpCollider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            foreach (Collider collider in Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Ignore))
            {
                PlayerInventory inventory = collider.GetComponentInParent<PlayerInventory>();
                if (inventory != null && TryGiveItemToPlayer(inventory)) return;
            }
        }

        bool TryGiveItemToPlayer(PlayerInventory inventory)
        {
            if (!hasItemBox || !inventory.HasSpaceForItem(out int index)) return false;
            ItemType item = settings.GetRandomItemFor(inventory.PlayerInfo);
            if (item == ItemType.None) return false;
            int uses = GameManager.AllItems != null && GameManager.AllItems.TryGetItemData(item, out ItemData data) ? data.MaxUses : 1;
            if (!inventory.ServerTryAddItem(item, uses)) return false;
            NetworkhasItemBox = false;
            itemTakenTimestamp = NetworkTime.time;
            return true;
        }
    }
}

public class ItemSpawnerVisuals : MonoBehaviour
{
    [SerializeField] ItemSpawnerVisualType type;
    [SerializeField] Vector3 effectSourceLocalPosition = new Vector3(0f, 0.5f, 0f);

    public Vector3 EffectSourcePosition => transform.TransformPoint(effectSourceLocalPosition);
}

public class ItemSpawnerSettings : ScriptableObject
{
    public ItemPool[] ItemPools = new ItemPool[0];

    public ItemType GetRandomItemFor(PlayerInfo player)
    {
        ItemPool pool = GetItemPoolFor(player);
        if (pool == null) return ItemType.None;
        int index = System.Array.IndexOf(ItemPools, pool);
        float total = 0f;
        foreach (ItemPool.ItemSpawnChance chance in pool.SpawnChances) total += Mathf.Max(0f, MatchSetupRules.GetSpawnChanceWeight(index, chance));
        float pick = Random.value * total;
        foreach (ItemPool.ItemSpawnChance chance in pool.SpawnChances)
        {
            float weight = Mathf.Max(0f, MatchSetupRules.GetSpawnChanceWeight(index, chance));
            if (weight <= 0f) continue;
            if (pick < weight) return chance.item;
            pick -= weight;
        }
        return ItemType.None;
    }

    ItemPool GetItemPoolFor(PlayerInfo player)
    {
        foreach (ItemPool pool in ItemPools) if (pool != null && pool.SpawnChances.Count > 0) return pool;
        return null;
    }
}
