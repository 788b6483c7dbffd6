// Stand-in for the game: GolfCartInfo (a cart's seats and passengers, honk and engine sounds, burning, bounds loss and team look).
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

public class GolfCartInfo : NetworkBehaviour
{
    public const int SeatCount = 4;
    static readonly int FadeOriginId = Shader.PropertyToID("_FadeOrigin");

    readonly SyncList<PlayerInfo> passengers = new SyncList<PlayerInfo>();
    readonly Dictionary<PlayerInfo, int> passengerIndices = new Dictionary<PlayerInfo, int>();
    [SerializeField] EventReference engineSound, honkSound, specialHonkSound, doorSound, burningSound, waterSplashSound, lavaSplashSound, explosionSound, outOfBoundsExplosionSound;
    [SerializeField] Material fadeMaterial;
    [SerializeField] Renderer[] teamColorRenderers = new Renderer[0];
    EventInstance engineSoundInstance;
    EventInstance honkSoundInstance;
    EventInstance specialHonkSoundInstance;
    bool isBurning;
    Entity asEntity;
    GolfCartMovement movement;
    PlayerInfo drivingSeatReservation;

    public Entity AsEntity { get { if (asEntity == null) asEntity = GetComponent<Entity>(); return asEntity; } }
    public GolfCartMovement Movement { get { if (movement == null) movement = GetComponent<GolfCartMovement>(); return movement; } }
    public bool IsBurning => isBurning;
    public IReadOnlyList<PlayerInfo> Passengers => passengers;

    /// <summary>
    /// This setter only sets the field and runs the burning hook locally, so the state reaches no
    /// client in this stub, unlike a Mirror SyncVar, which the server replicates.
    /// </summary>
    public bool NetworkisBurning
    {
        get => isBurning;
        set { bool old = isBurning; isBurning = value; if (old != value) OnIsBurningChanged(old, value); }
    }

    void Awake()
    {
        for (int i = 0; i < SeatCount; i++) passengers.Add(null);
        passengers.Callback += (operation, index, oldItem, newItem) => OnPassengersChanged();
    }

    public override void OnStartServer() { if (GolfCartManager.HasInstance) GolfCartManager.Instance.ServerRegister(this); }

    public override void OnStopServer() { if (GolfCartManager.HasInstance) GolfCartManager.Instance.ServerDeregister(this); }

    public override void OnStartClient()
    {
        engineSoundInstance = RuntimeManager.CreateInstance(engineSound);
        RuntimeManager.AttachInstanceToGameObject(engineSoundInstance, gameObject);
        ApplyTeamVisuals();
    }

    public override void OnStopClient()
    {
        engineSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        engineSoundInstance.release();
        honkSoundInstance.release();
        specialHonkSoundInstance.release();
    }

    public bool TryGetDriver(out PlayerInfo driver)
    {
        driver = passengers.Count > 0 ? passengers[0] : null;
        return driver != null;
    }

    public Bounds GetOrbitCameraSubjectLocalBounds()
    {
        Bounds bounds = new Bounds(Vector3.up * 0.75f, new Vector3(1.5f, 1.5f, 2.5f));
        return bounds;
    }

    public bool ServerTryAssignPassengerToSeat(PlayerInfo passenger)
    {
        if (passenger == null || AsEntity == null || AsEntity.IsDestroyed) return false;
        int seat = passengerIndices.TryGetValue(passenger, out int current) ? current : -1;
        int free = -1;
        for (int i = 0; i < passengers.Count; i++) if (passengers[i] == null && i != seat) { free = i; break; }
        if (free < 0) return false;
        GolfCartSeat previous = seat >= 0 ? new GolfCartSeat(this, seat) : default;
        if (seat >= 0) passengers[seat] = null;
        passengers[free] = passenger;
        passengerIndices[passenger] = free;
        passenger.SetActiveGolfCartSeat(new GolfCartSeat(this, free));
        if (free == 0) ServerSetMovementSyncDirectionForAllClients(SyncDirection.ClientToServer);
        return true;
    }

    public void OnServerPassengerLeftSeat(PlayerInfo passenger)
    {
        if (passenger == null || !passengerIndices.TryGetValue(passenger, out int seat)) return;
        passengerIndices.Remove(passenger);
        passengers[seat] = null;
        if (seat == 0) ServerSetMovementSyncDirectionForAllClients(SyncDirection.ServerToClient);
    }

    void OnPassengersChanged()
    {
        bool driven = TryGetDriver(out _);
        if (driven && !engineSoundInstance.isValid())
        {
            engineSoundInstance = RuntimeManager.CreateInstance(engineSound);
            engineSoundInstance.start();
        }
        if (!doorSound.IsNull) RuntimeManager.PlayOneShotAttached(doorSound, gameObject);
    }

    void ServerSetMovementSyncDirectionForAllClients(SyncDirection direction)
    {
        if (Movement != null) Movement.syncDirection = direction;
        syncDirection = direction;
    }

    public void ServerReserveDrivingSeat(PlayerInfo player, Vector3 position, Quaternion rotation)
    {
        drivingSeatReservation = player;
        ApplyDrivingSeatReservationReceivedData(position, rotation);
        RpcInformDrivingSeatReservationReceived(player, position, rotation);
    }

    void ApplyDrivingSeatReservationReceivedData(Vector3 position, Quaternion rotation)
    {
        Rigidbody body = AsEntity.Rigidbody;
        if (body == null) return;
        body.position = position;
        body.rotation = rotation;
        transform.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// This is a plain call in this stub, so the server's call sends nothing to clients and,
    /// because of the isServer check, does nothing at all there; the player argument is ignored. A
    /// Mirror ClientRpc would run on each client.
    /// </summary>
    void RpcInformDrivingSeatReservationReceived(PlayerInfo player, Vector3 position, Quaternion rotation)
    {
        if (!isServer) ApplyDrivingSeatReservationReceivedData(position, rotation);
    }

    void Update() => OnUpdate();

    void OnUpdate()
    {
        if (fadeMaterial != null)
        {
            Vector3 origin = transform.position + Vector3.up;
            fadeMaterial.SetVector(FadeOriginId, new Vector4(origin.x, origin.y, origin.z, 1f));
        }
        if (engineSoundInstance.isValid()) engineSoundInstance.set3DAttributes(transform.position.To3DAttributes());
        if (isServer) ServerUpdateOutOfBounds();

        void ServerUpdateOutOfBounds()
        {
            if (AsEntity == null || AsEntity.IsDestroyed || AsEntity.Rigidbody == null) return;
            Unity.Mathematics.float3 position = AsEntity.Rigidbody.worldCenterOfMass;
            var hazards = BoundsManager.SecondaryOutOfBoundsHazardInstances;
            float height = MainOutOfBoundsHazard.HasInstance ? MainOutOfBoundsHazard.Height : float.NegativeInfinity;
            OutOfBoundsHazard type = MainOutOfBoundsHazard.HasInstance ? MainOutOfBoundsHazard.Type : default;
            if (BoundsJobHelper.IsInOutOfBoundsHazard(ref position, ref hazards, height, type, out _, out _, out _).IsInOutOfBoundsHazard())
                ServerDisappearOutOfBounds(EliminationReason.GolfCartOutOfBounds);
        }
    }

    internal void ServerDisappearOutOfBounds(EliminationReason reason)
    {
        for (int i = 0; i < passengers.Count; i++)
            if (passengers[i] != null) passengers[i].ExitGolfCart(GolfCartExitType.Default);
        PlayWaterSplashInternal();
        AsEntity.DestroyEntity();
    }

    /// <summary>
    /// This is a plain call in this stub, so it runs on the caller's instance with a null sender by
    /// default; a Mirror Command would be sent from the client to the server.
    /// </summary>
    public void CmdPlayHonkForAllClients(NetworkConnectionToClient sender = null) => UserCode_CmdPlayHonkForAllClients__NetworkConnectionToClient(sender);

    protected void UserCode_CmdPlayHonkForAllClients__NetworkConnectionToClient(NetworkConnectionToClient sender)
    {
        PlayHonkInternal();
        RpcPlayHonk(sender);
    }

    /// <summary>
    /// This is a plain call in this stub, so the server's call sends nothing to clients and does
    /// nothing itself because of the isServer check, and excludedConnection is ignored; a Mirror
    /// ClientRpc would run on each client.
    /// </summary>
    void RpcPlayHonk(NetworkConnectionToClient excludedConnection)
    {
        if (NetworkClient.active && !isServer) PlayHonkInternal();
    }

    void PlayHonkInternal()
    {
        honkSoundInstance = RuntimeManager.CreateInstance(honkSound);
        honkSoundInstance.set3DAttributes(transform.position.To3DAttributes());
        honkSoundInstance.start();
    }

    void StartPlayingSpecialHonkInternal()
    {
        specialHonkSoundInstance = RuntimeManager.CreateInstance(specialHonkSound);
        specialHonkSoundInstance.set3DAttributes(transform.position.To3DAttributes());
        specialHonkSoundInstance.start();
    }

    public void ServerSetIsBurning(bool burning) => NetworkisBurning = burning;

    void OnIsBurningChanged(bool wasBurning, bool burning)
    {
        if (!burning) return;
        EventInstance fire = RuntimeManager.CreateInstance(burningSound);
        fire.start();
        fire.release();
        RuntimeManager.PlayOneShot(burningSound, transform.position);
    }

    public void OnExplodedFromBurning()
    {
        RuntimeManager.PlayOneShot(explosionSound, transform.position);
        NetworkisBurning = false;
    }

    void PlayWaterSplashInternal() => RuntimeManager.PlayOneShot(waterSplashSound, transform.position);

    void PlayLavaSplashInternal() => RuntimeManager.PlayOneShot(lavaSplashSound, transform.position);

    void PlayOutOfBoundsEliminationExplosionInternal() => RuntimeManager.PlayOneShotAttached(outOfBoundsExplosionSound, gameObject);

    void ApplyTeamVisuals()
    {
        Color color = Color.white;
        foreach (Renderer renderer in teamColorRenderers) if (renderer != null && renderer.material != null) renderer.material.color = color;
        if (!doorSound.IsNull) RuntimeManager.PlayOneShot(doorSound, transform.position);
    }
}
