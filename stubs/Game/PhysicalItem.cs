// Stand-in for the game: PhysicalItem (an item lying in the world that a player can pick up) and PhysicsManager (collision ignore bookkeeping and contact settings).
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Localization;

public class PhysicalItem : NetworkBehaviour
{
    [SyncVar] private ItemType itemType;
    [SyncVar] private int remainingUses;
    private Entity asEntity;
    private Landmine asLandmine;
    private PlayerInventory dropper;

    public ItemType ItemType { get => itemType; set => itemType = value; }
    public int RemainingUses { get => remainingUses; private set => remainingUses = value; }
    public Entity AsEntity => asEntity != null ? asEntity : (asEntity = GetComponent<Entity>());
    public Landmine AsLandmine => asLandmine != null ? asLandmine : (asLandmine = GetComponent<Landmine>());
    public bool IsLandmine => AsLandmine != null;
    public LocalizedString InteractString => new LocalizedString("Items", itemType.ToString());

    private void Awake()
    {
        if (AsEntity != null) AsEntity.WillBeDestroyed += OnWillBeDestroyed;
    }

    public void ServerInitialize(int remainingUses, PlayerInventory dropper)
    {
        RemainingUses = remainingUses;
        this.dropper = dropper;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (remainingUses <= 0 && GameManager.AllItems.TryGetItemData(itemType, out ItemData data)) RemainingUses = data.MaxUses;
    }

    public override void OnStopServer() => base.OnStopServer();

    private void OnWillBeDestroyed() { }

    public void CmdGiveToPlayer(PlayerInventory inventory) => UserCode_CmdGiveToPlayer__PlayerInventory__NetworkConnectionToClient(inventory, inventory != null ? inventory.connectionToClient : null);

    protected void UserCode_CmdGiveToPlayer__PlayerInventory__NetworkConnectionToClient(PlayerInventory inventory, NetworkConnectionToClient sender)
    {
        if (inventory == null || AsEntity == null || AsEntity.IsDestroyed) return;
        if (inventory.ServerTryAddItem(itemType, remainingUses)) AsEntity.DestroyEntity();
    }
}

public class PhysicsManager : SingletonBehaviour<PhysicsManager>
{
    private readonly HashSet<(Entity, Entity)> persistentlyIgnored = new HashSet<(Entity, Entity)>();
    private readonly HashSet<int> ballColliderIds = new HashSet<int>();

    public static void IgnoreCollisionsBetween(Entity a, Entity b, bool persistent)
    {
        if (a == null || b == null) return;
        foreach (Collider ca in a.GetComponentsInChildren<Collider>(true))
            foreach (Collider cb in b.GetComponentsInChildren<Collider>(true)) Physics.IgnoreCollision(ca, cb, true);
        if (persistent && HasInstance) Instance.persistentlyIgnored.Add(Key(a, b));
    }

    public static void UnignoreCollisionsBetween(Entity a, Entity b)
    {
        if (a == null || b == null) return;
        foreach (Collider ca in a.GetComponentsInChildren<Collider>(true))
            foreach (Collider cb in b.GetComponentsInChildren<Collider>(true)) Physics.IgnoreCollision(ca, cb, false);
        if (HasInstance) Instance.persistentlyIgnored.Remove(Key(a, b));
    }

    private static (Entity, Entity) Key(Entity a, Entity b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

    private bool AreEntitiesPersistentlyIgnoringCollisionsInternal(Entity a, Entity b) => persistentlyIgnored.Contains(Key(a, b));

    public static void RegisterBallColliderId(int id) { if (HasInstance) Instance.ballColliderIds.Add(id); }

    public static void DeregisterBallColliderId(int id) { if (HasInstance) Instance.ballColliderIds.Remove(id); }

    private void ModifyContactsInternal(Unity.Collections.NativeArray<ModifiableContactPair> pairs)
    {
        for (int i = 0; i < pairs.Length; i++)
        {
            ModifiableContactPair pair = pairs[i];
            if (!ballColliderIds.Contains(pair.bodyInstanceID) && !ballColliderIds.Contains(pair.otherBodyInstanceID)) continue;
            ApplyCollisionSettings(pair, TerrainManager.GetLayerSettings(TerrainLayer.Rough));
        }

        static void ApplyCollisionSettings(ModifiableContactPair pair, TerrainLayerSettings settings)
        {
            for (int i = 0; i < pair.contactCount; i++)
            {
                pair.SetStaticFriction(i, settings.StaticFriction);
                pair.SetDynamicFriction(i, settings.DynamicFriction);
            }
        }
    }
}
