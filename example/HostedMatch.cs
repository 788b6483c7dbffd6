// The loader's and the game's part: loads the plug-in as BepInEx does and starts a hosted match in the stand-ins
// (network manager, host server and local client, the course singletons, the item catalogue and prefabs, effect pools,
// the HUD, the rules object, the local player with a ball, and a golf cart). Tests may reuse it by referencing this project.
using System.Reflection;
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

        // The course scene: ground around the tee (the 1 km terrain centred on it), the game's singletons, the main
        // camera, and the prefabs its settings point at.
        var ground = new GameObject("Terrain");
        ground.transform.position = new Vector3(-500f, 0f, -500f);
        ground.AddComponent<Terrain>().terrainData = new TerrainData();
        ground.AddComponent<TerrainCollider>();
        // The course's level bounds: the terrain's extent.
        var level = new GameObject("BoundsManager").AddComponent<BoundsManager>();
        Vector3 extent = ground.GetComponent<Terrain>().terrainData.size;
        level.levelBounds = new Bounds(ground.transform.position + extent * 0.5f, extent);
        level.hasLevelBounds = true;
        new GameObject("GameManager").AddComponent<GameManager>();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        camera.transform.SetPositionAndRotation(new Vector3(0f, 2f, -4f), Quaternion.Euler(15f, 0f, 0f));
        GameManager.Camera = camera;
        // The camera rig: the orbit module, which follows the local golfer (below), and the module controller with the camera.
        var orbit = new GameObject("Orbit Camera Module").AddComponent<OrbitCameraModule>();
        Serialized(new GameObject("CameraModuleController").AddComponent<CameraModuleController>(), "camera", camera);
        CameraModuleController.SetCurrentModule(orbit);
        new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        new GameObject("GolfCartManager").AddComponent<GolfCartManager>();
        new GameObject("TerrainManager").AddComponent<TerrainManager>();
        new GameObject("OrbitalLaserManager").AddComponent<OrbitalLaserManager>();
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        // The thunderstorm manager and its lightning strike prefab.
        var strike = Child(prefabs.transform, "Lightning Strike").gameObject;
        strike.AddComponent<NetworkIdentity>();
        Serialized(new GameObject("ThunderstormManager").AddComponent<ThunderstormManager>(), "lightningStrikePrefab", strike.AddComponent<ThunderstormLightningStrike>());
        GameManager.GolfSettings.BallPrefab = BallPrefab(prefabs.transform);
        GameManager.GolfCartSettings.Prefab = CartPrefab(prefabs.transform);
        var rocket = Projectile<Rocket>(prefabs.transform, "Rocket");
        rocket.gameObject.AddComponent<CapsuleCollider>().radius = 0.1f;
        GameManager.ItemSettings.RocketPrefab = rocket;
        GameManager.ItemSettings.FireballProjectilePrefab = Projectile<Fireball>(prefabs.transform, "Fireball");
        GameManager.ItemSettings.FreezeBombBombPrefab = Projectile<FreezeBomb>(prefabs.transform, "Freeze Bomb");
        Items();
        // Effect pools and their network player; the HUD: the gameplay canvas with the hole progress bar and name tags.
        var vfx = new GameObject("VfxPersistentData").AddComponent<VfxPersistentData>();
        Serialized(vfx, "thunderstormSpiritPrefab", Child(prefabs.transform, "Thunderstorm Spirit").gameObject.AddComponent<ThunderstormSpiritVfx>());
        var effects = new GameObject("VfxManager").AddComponent<VfxManager>();
        var hud = new GameObject("GameplayScreenspaceUiCanvas");
        hud.AddComponent<Canvas>();
        hud.AddComponent<GameplayScreenspaceUiCanvas>();
        Serialized(UiChild(hud.transform, "Hole Progress Bar").AddComponent<HoleProgressBarUi>(), "playerEntryPrefab",
            UiChild(prefabs.transform, "Player Entry").AddComponent<HoleProgressBarPlayerEntryUi>());
        Serialized(UiChild(hud.transform, "Name Tags").AddComponent<NameTagManager>(), "nameTagPrefab",
            UiChild(prefabs.transform, "Name Tag").AddComponent<NameTagUi>());
        // The HUD's text pop-ups with their prefab, and the swing preview line.
        Serialized(UiChild(hud.transform, "Text Popups").AddComponent<TextPopupManager>(), "popupPrefab",
            UiChild(prefabs.transform, "Text Popup").AddComponent<TextPopupUi>());
        new GameObject("Swing Trajectory Preview", typeof(LineRenderer)).AddComponent<SwingTrajectoryPreview>();
        var course = new GameObject("CourseManager").AddComponent<CourseManager>();
        var wind = new GameObject("WindManager").AddComponent<WindManager>();
        var chat = new GameObject("TextChatManager").AddComponent<TextChatManager>();
        // The course's main hole down the course from the tee, with the fairway painted from the tee to it (level layer 1),
        // and its persistent data (inventories kept from hole to hole).
        var hole = Hole(new Vector3(0f, 0f, 60f));
        TerrainManager.Instance.regions.Add(new TerrainManager.LayerRegion { bounds = new Bounds(new Vector3(0f, 0f, 30f), new Vector3(20f, 10f, 60f)), levelLayerIndex = 1 });
        new GameObject("ServerPersistentCourseData").AddComponent<ServerPersistentCourseData>();
        h.Rules = new GameObject("MatchSetupRules").AddComponent<MatchSetupRules>();
        // The setup menu's controller navigation sits above its rules list.
        h.Rules.gameObject.AddComponent<GridNavigationGroup>();

        // Host start, then the scene's network objects are spawned and the setup menu builds its rows.
        MirrorHost.StartHost();
        NetworkServer.Spawn(h.Rules.gameObject);
        NetworkServer.Spawn(course.gameObject);
        NetworkServer.Spawn(wind.gameObject);
        NetworkServer.Spawn(chat.gameObject);
        NetworkServer.Spawn(effects.gameObject);
        NetworkServer.Spawn(hole.gameObject);
        // The setup menu builds its rows; as in Unity, an exception in the game's call is logged, not thrown.
        try { h.Rules.Initialize(); } catch (System.Exception e) { Debug.LogException(e); }

        // The local player, added as the host connection's player, and its ball on the tee.
        h.Player = Golfer("Player", Vector3.zero, 1);
        var player = h.Player.gameObject;
        player.AddComponent<PlayerCosmetics>();
        player.AddComponent<PlayerInput>();
        player.AddComponent<LevelBoundsTracker>();
        player.AddComponent<LockOnTarget>();
        // The model: animator, effects and cosmetics (with a head).
        var model = Child(player.transform, "Model");
        model.gameObject.AddComponent<PlayerAnimatorIo>();
        model.gameObject.AddComponent<PlayerVfx>();
        model.gameObject.AddComponent<PlayerCosmeticsSwitcher>();
        Child(model, "Head").gameObject.AddComponent<SkinnedMeshRenderer>();
        NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, player);
        BNetworkManager.singleton.ServerSetPlayerGuid(NetworkServer.localConnection, 1);
        CourseManager.ServerAddPlayer(h.Player);
        h.Player.AsGolfer.ServerSpawnBall(new Vector3(0f, 0.05f, 0.6f), Quaternion.identity);
        h.Ball = h.Player.AsGolfer.OwnBall;
        orbit.SetSubject(h.Player.transform);

        // A golf cart next to the tee, spawned from the prefab as the game does.
        // It is parked kinematic: the stand-in physics has no contact solver to hold it up on its wheels.
        h.Cart = Object.Instantiate(GameManager.GolfCartSettings.Prefab, new Vector3(4f, 0f, 0f), Quaternion.identity);
        h.Cart.AsEntity.Rigidbody.isKinematic = true;
        NetworkServer.Spawn(h.Cart.gameObject);
        return h;
    }

    // A golfer's body: the components every player object has, in order, and a switcher in each hand at hand height;
    // the caller adds the rest and its connection.
    public static PlayerInfo Golfer(string name, Vector3 at, ulong guid, bool gravity = true)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        go.layer = 8; // the players' layer (GameLayerSettings.PlayersMask)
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
        player.LeftHandEquipmentSwitcher = Hand(player, "Left Hand", -0.3f);
        player.RightHandEquipmentSwitcher = Hand(player, "Right Hand", 0.3f);
        // The right hand's equipment: the golf club and the held landmine; with nothing equipped it shows the club.
        Club(player.RightHandEquipmentSwitcher.transform);
        MineArt(Held(player.RightHandEquipmentSwitcher.transform, EquipmentType.Landmine));
        player.SetEquippedItem(ItemType.None);
        // The railgun's shot effect, with its beam.
        var rail = Child(go.transform, "Railgun Shoot Vfx").gameObject.AddComponent<RailgunShootVfx>();
        Serialized(rail, "beams", new[] { Child(rail.transform, "Beam").gameObject.AddComponent<ParticleSystem>() });
        return player;
    }

    static EquipmentSwitcher Hand(PlayerInfo player, string name, float side)
    {
        Transform hand = Child(player.BonesParent, name);
        hand.localPosition = new Vector3(side, 1.1f, 0.35f);
        return hand.gameObject.AddComponent<EquipmentSwitcher>();
    }

    // A piece of equipment in a hand, built inactive so that its type is set before it wakes (when the hand's switcher
    // first shows it), as a prefab's serialized field is.
    static Transform Held(Transform hand, EquipmentType type)
    {
        var go = Child(hand, type.ToString()).gameObject;
        go.SetActive(false);
        go.AddComponent<Equipment>().Type = type;
        return go.transform;
    }

    // The golf club: a slim shaft from the hand down to its head at the ball where the golfer addresses it (the tee spot).
    static void Club(Transform hand)
    {
        Transform club = Held(hand, EquipmentType.GOLF_CLUB);
        Vector3 shaft = new Vector3(0f, 0.05f, 0.6f) - hand.localPosition;
        club.localRotation = Quaternion.FromToRotation(Vector3.down, shaft);
        Model(club, PrimitiveType.Cylinder, new Vector3(0.03f, shaft.magnitude / 2f, 0.03f)).localPosition = Vector3.down * (shaft.magnitude / 2f);
    }

    // The game's item catalogue: each item a golfer can pick up and carry (Coffee to Dome Bomb) and the random item,
    // one use each, its prefab a physical item with a body that can be hit (a landmine's is also a mine).
    public static void Items()
    {
        var holder = new GameObject("Item Prefabs").transform;
        holder.gameObject.SetActive(false);
        var types = new System.Collections.Generic.List<ItemType> { ItemType.RandomItem };
        for (ItemType type = ItemType.Coffee; type <= ItemType.DomeBomb; type++) types.Add(type);
        foreach (ItemType type in types)
        {
            var data = ScriptableObject.CreateInstance<ItemData>();
            data.Type = type;
            data.Prefab = Child(holder, type.ToString()).gameObject;
            data.Prefab.AddComponent<NetworkIdentity>();
            data.Prefab.AddComponent<Rigidbody>().useGravity = false;
            data.Prefab.AddComponent<Entity>();
            data.Prefab.AddComponent<Hittable>();
            if (type == ItemType.Landmine) Mine(data.Prefab);
            data.Prefab.AddComponent<PhysicalItem>().ItemType = type;
            GameManager.AllItems.items.Add(data);
        }
    }

    // The mine: its art and its vfx, the warning light and the armed beep.
    static void Mine(GameObject go)
    {
        MineArt(go.transform);
        var vfx = Child(go.transform, "Vfx").gameObject.AddComponent<MineVfx>();
        var light = vfx.gameObject.AddComponent<Light>();
        light.enabled = false;
        Serialized(vfx, "warningLight", light);
        Serialized(go.AddComponent<Landmine>(), "vfx", vfx);
    }

    // A mine's art (the placed mine's and the held one's): a flat cylinder, its material faded near the camera as the game's is.
    static void MineArt(Transform parent)
    {
        var art = Model(parent, PrimitiveType.Cylinder, new Vector3(0.3f, 0.03f, 0.3f)).GetComponent<Renderer>();
        art.sharedMaterial = new Material(art.sharedMaterial);
        art.sharedMaterial.EnableKeyword("_CAMERAFADE_ON");
    }

    // Blank art: a primitive's mesh of that size, with no collider of its own.
    static Transform Model(Transform parent, PrimitiveType shape, Vector3 size)
    {
        Transform model = GameObject.CreatePrimitive(shape).transform;
        Object.Destroy(model.GetComponent<Collider>());
        model.name = "Model";
        model.SetParent(parent, false);
        model.localScale = size;
        return model;
    }

    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    static GameObject UiChild(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        return child;
    }

    // A serialized private field, set as the scene file sets it when it loads.
    static void Serialized(Object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

    static GameObject BallPrefab(Transform holder)
    {
        var go = Child(holder, "Golf Ball").gameObject;
        // The model: a sphere mesh as wide as the ball.
        Model(go.transform, PrimitiveType.Sphere, Vector3.one * 0.1f);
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
        go.layer = 11; // the carts' layer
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
        // The point that targeting (lock-on, the flash camera) aims at, above the seats.
        Transform target = Child(go.transform, "Target Point");
        target.localPosition = new Vector3(0f, 1f, 0f);
        go.AddComponent<Entity>().TargetReticlePosition = target;
        go.AddComponent<BPredictedRigidbody>();
        go.AddComponent<Hittable>();
        go.AddComponent<LevelBoundsTracker>();
        go.AddComponent<LockOnTarget>();
        go.AddComponent<GolfCartMovement>();
        return go.AddComponent<GolfCartInfo>();
    }

    // A golf hole: the ground round its cup (4 m across, so it covers the cup's opening wherever the cup sits in its cell),
    // the cup's opening cut in the terrain's hole map (the cell under the cup), the flag with its collider, and the green's
    // trigger over the green painted round the cup (level layer 2).
    static GolfHole Hole(Vector3 at)
    {
        var go = new GameObject("Golf Hole");
        go.transform.position = at;
        go.AddComponent<NetworkIdentity>();
        var ground = go.AddComponent<BoxCollider>();
        ground.size = new Vector3(4f, 0.2f, 4f);
        Terrain terrain = TerrainManager.GetTerrainAtPoint(at);
        Vector3 cell = (at - terrain.transform.position) * terrain.terrainData.holesResolution;
        terrain.terrainData.SetHoles((int)(cell.x / terrain.terrainData.size.x), (int)(cell.z / terrain.terrainData.size.z), new bool[1, 1]);
        Transform flag = Child(go.transform, "Flag");
        var pole = flag.gameObject.AddComponent<CapsuleCollider>();
        pole.radius = 0.05f;
        pole.height = 2.5f;
        pole.center = new Vector3(0f, 1.25f, 0f);
        var green = Child(go.transform, "Green").gameObject.AddComponent<BoxCollider>();
        green.isTrigger = true;
        green.size = new Vector3(20f, 2f, 20f);
        green.gameObject.AddComponent<GolfHoleGreenTrigger>();
        TerrainManager.Instance.regions.Add(new TerrainManager.LayerRegion { bounds = green.bounds, levelLayerIndex = 2 });
        var hole = go.AddComponent<GolfHole>();
        Serialized(hole, "flag", flag);
        Serialized(hole, "flagCollider", pole);
        Serialized(hole, "groundCollider", ground);
        return hole;
    }

    // A projectile the items fire (the rocket, with a slim collider, and the igniter's fireball): a gravity-free body.
    static T Projectile<T>(Transform holder, string name) where T : Component
    {
        var go = Child(holder, name).gameObject;
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<Entity>();
        return go.AddComponent<T>();
    }
}
