// The loader's and the game's part: loads the plug-in as BepInEx does and starts a hosted match in the stand-ins
// (network manager, host server and local client, the course singletons, the rules object, the local player with a
// ball, and a golf cart). Tests may reuse it by referencing this project.
using Mirror;
using UnityEngine;

public static class HostedMatch
{
    public sealed class Handles
    {
        public FenviTec Plugin;
        public MatchSetupRules Rules;
        public PlayerInfo Player;
        public GolfBall Ball;
        public GolfCartInfo Cart;
    }

    // Loads the plug-in as BepInEx does: a GameObject with the FenviTec component, whose Awake applies every patch.
    public static FenviTec LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<FenviTec>();

    public static Handles Start(FenviTec plugin)
    {
        var h = new Handles { Plugin = plugin };

        // The course scene: ground, the game's singletons and the prefabs its settings point at.
        var ground = new GameObject("Terrain");
        ground.AddComponent<Terrain>().terrainData = new TerrainData();
        ground.AddComponent<TerrainCollider>();
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        new GameObject("GolfCartManager").AddComponent<GolfCartManager>();
        new GameObject("TerrainManager").AddComponent<TerrainManager>();
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameManager.GolfSettings.BallPrefab = BallPrefab(prefabs.transform);
        GameManager.GolfCartSettings.Prefab = CartPrefab(prefabs.transform);
        var course = new GameObject("CourseManager").AddComponent<CourseManager>();
        var wind = new GameObject("WindManager").AddComponent<WindManager>();
        var chat = new GameObject("TextChatManager").AddComponent<TextChatManager>();
        h.Rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();

        // Host start, then the scene's network objects are spawned and the setup menu builds its rows.
        MirrorHost.StartHost();
        NetworkServer.Spawn(h.Rules.gameObject);
        NetworkServer.Spawn(course.gameObject);
        NetworkServer.Spawn(wind.gameObject);
        NetworkServer.Spawn(chat.gameObject);
        // The setup menu builds its rows; as in Unity, an exception in the game's call is logged, not thrown.
        try { h.Rules.Initialize(); } catch (System.Exception e) { Debug.LogException(e); }

        // The local player, added as the host connection's player, and its ball on the tee.
        h.Player = Golfer("Player", Vector3.zero, 1);
        var player = h.Player.gameObject;
        player.AddComponent<PlayerCosmetics>();
        player.AddComponent<PlayerInput>();
        player.AddComponent<LevelBoundsTracker>();
        player.AddComponent<LockOnTarget>();
        // The model: animator, effects, cosmetics (with a head) and a switcher in each hand.
        var model = Child(player.transform, "Model");
        model.gameObject.AddComponent<PlayerAnimatorIo>();
        model.gameObject.AddComponent<PlayerVfx>();
        model.gameObject.AddComponent<PlayerCosmeticsSwitcher>();
        Child(model, "Head").gameObject.AddComponent<SkinnedMeshRenderer>();
        h.Player.LeftHandEquipmentSwitcher = Child(h.Player.BonesParent, "Left Hand").gameObject.AddComponent<EquipmentSwitcher>();
        h.Player.RightHandEquipmentSwitcher = Child(h.Player.BonesParent, "Right Hand").gameObject.AddComponent<EquipmentSwitcher>();
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, player);
        BNetworkManager.singleton.ServerSetPlayerGuid(NetworkServer.localConnection, 1);
        CourseManager.ServerAddPlayer(h.Player);
        h.Player.AsGolfer.ServerSpawnBall(new Vector3(0f, 0.05f, 0.6f), Quaternion.identity);
        h.Ball = h.Player.AsGolfer.OwnBall;

        // A golf cart next to the tee, spawned from the prefab as the game does.
        // It is parked kinematic: the stand-in physics has no contact solver to hold it up on its wheels.
        h.Cart = Object.Instantiate(GameManager.GolfCartSettings.Prefab, new Vector3(4f, 0f, 0f), Quaternion.identity);
        h.Cart.AsEntity.Rigidbody.isKinematic = true;
        NetworkServer.Spawn(h.Cart.gameObject);
        return h;
    }

    // A golfer's body: the components every player object has, in order; the caller adds the rest and its connection.
    public static PlayerInfo Golfer(string name, Vector3 at, ulong guid, bool gravity = true)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        var body = go.AddComponent<Rigidbody>();
        if (!gravity) body.useGravity = false;
        var player = go.AddComponent<PlayerInfo>();
        go.AddComponent<Entity>();
        go.AddComponent<PlayerMovement>();
        go.AddComponent<PlayerGolfer>();
        go.AddComponent<PlayerInventory>();
        go.AddComponent<PlayerId>().Networkguid = guid;
        go.AddComponent<Hittable>();
        go.AddComponent<PlayerSpectator>();
        return player;
    }

    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    static GameObject BallPrefab(Transform holder)
    {
        var go = Child(holder, "Golf Ball").gameObject;
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>().radius = 0.05f;
        go.AddComponent<Entity>();
        go.AddComponent<BPredictedRigidbody>();
        go.AddComponent<Hittable>();
        go.AddComponent<LevelBoundsTracker>();
        go.AddComponent<GolfBall>();
        return go;
    }

    static GolfCartInfo CartPrefab(Transform holder)
    {
        var go = Child(holder, "Golf Cart").gameObject;
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>().mass = 400f;
        var body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.75f, 0f);
        body.size = new Vector3(1.5f, 1.2f, 2.5f);
        foreach (Vector3 corner in new[] { new Vector3(-0.6f, 0.3f, 0.9f), new Vector3(0.6f, 0.3f, 0.9f), new Vector3(-0.6f, 0.3f, -0.9f), new Vector3(0.6f, 0.3f, -0.9f) })
        {
            Transform wheel = Child(go.transform, "Wheel");
            wheel.localPosition = corner;
            wheel.gameObject.AddComponent<WheelCollider>().radius = 0.3f;
        }
        go.AddComponent<Entity>();
        go.AddComponent<BPredictedRigidbody>();
        go.AddComponent<Hittable>();
        go.AddComponent<LevelBoundsTracker>();
        go.AddComponent<LockOnTarget>();
        go.AddComponent<GolfCartMovement>();
        return go.AddComponent<GolfCartInfo>();
    }
}
