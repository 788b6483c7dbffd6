// Stand-in for the game: thunderstorm item (Thunderstorm cloud, ThunderstormLightningStrike, ThunderstormManager).
using Mirror;
using UnityEngine;

public class ThunderstormManager : SingletonBehaviour<ThunderstormManager>
{
    private ThunderstormLightningStrike lightningStrikePrefab;
}

public class Thunderstorm : NetworkBehaviour
{
    private ItemUseId itemUseId;
    private PlayerInventory owner;
    private double endTimestamp;
    private double nextStrikeTimestamp;

    public void ServerInitialize(PlayerInventory owner, ItemUseId itemUseId)
    {
        this.owner = owner;
        this.itemUseId = itemUseId;
        endTimestamp = Time.timeAsDouble + GameManager.ItemSettings.ThunderstormDuration;
    }

    private void Update() => OnBUpdate();

    private void OnBUpdate()
    {
        if (!isServer) return;
        if (Time.timeAsDouble >= endTimestamp) { NetworkServer.Destroy(gameObject); return; }
        if (Time.timeAsDouble >= nextStrikeTimestamp) { nextStrikeTimestamp = Time.timeAsDouble + 1d; LightningStrike(); }

        void LightningStrike()
        {
            float radius = GameManager.ItemSettings.ThunderstormRadius;
            Vector2 offset = Random.insideUnitCircle * radius;
            ThunderstormLightningStrike.ServerSpawn(transform.position + new Vector3(offset.x, 0f, offset.y), this, owner, itemUseId);
        }
    }
}

public class ThunderstormLightningStrike : NetworkBehaviour
{
    private Thunderstorm thunderstorm;
    private PlayerInventory owner;
    private ItemUseId itemUseId;
    [SyncVar] private LightningStrikeState currentState;
    private bool struck;

    /// <summary>
    /// This setter only assigns the field, while Mirror's weaved SyncVar setter also marks it dirty
    /// so that clients receive the new value.
    /// </summary>
    public LightningStrikeState NetworkcurrentState { get => currentState; set => currentState = value; }

    public static void ServerSpawn(Vector3 point, Thunderstorm storm, PlayerInventory owner, ItemUseId itemUseId)
    {
        ThunderstormLightningStrike strike = new GameObject("Lightning Strike").AddComponent<ThunderstormLightningStrike>();
        strike.transform.position = point;
        strike.ServerInitialize(storm, owner, itemUseId);
        NetworkServer.Spawn(strike.gameObject);
    }

    public void ServerInitialize(Thunderstorm thunderstorm, PlayerInventory owner, ItemUseId itemUseId)
    {
        this.thunderstorm = thunderstorm;
        this.owner = owner;
        this.itemUseId = itemUseId;
    }

    private void Update() => OnBUpdate();

    private void OnBUpdate()
    {
        if (!isServer || struck) return;
        struck = true;
        Strike();

        void Strike()
        {
            NetworkcurrentState = LightningStrikeState.ImpactVfx;
            VfxManager.ServerPlayPooledVfxForAllClients(VfxType.ThunderstormLightningStrike, transform.position, Quaternion.identity, Vector3.one);
            float radius = GameManager.ItemSettings.ThunderstormLightningStrikeHitRadius;
            foreach (Collider collider in Physics.OverlapSphere(transform.position, radius, -1, QueryTriggerInteraction.Ignore))
            {
                Hittable hittable = collider.GetComponentInParent<Hittable>();
                if (hittable != null) ProjectileHits.Hit(hittable, ItemType.Thunderstorm, itemUseId, transform.position, owner);
            }
        }
    }
}
