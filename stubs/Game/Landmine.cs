// Stand-in for the game: Landmine (arming, proximity warning, explosion) and MineVfx (its warning light and armed beep).
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using Unity.Collections;
using UnityEngine;

public class Landmine : NetworkBehaviour
{
    static Collider[] overlappingColliderBuffer = new Collider[64];
    static HashSet<Hittable> processedHittableBuffer = new HashSet<Hittable>();
    static readonly Collider[] detectionBuffer = new Collider[64];

    ItemUseId itemUseId;
    PlayerInventory owner;
    LandmineArmType armType;
    [SyncVar] LandmineArmState armingState;
    [SerializeField] MineVfx vfx;
    [SerializeField] float armDelay = 1f;
    bool exploded;
    bool armScheduled;

    public LandmineArmState ArmingState => armingState;

    public void ServerInitialize(LandmineArmType armType, ItemUseId itemUseId = default, PlayerInventory owner = null)
    {
        this.armType = armType;
        this.itemUseId = itemUseId;
        this.owner = owner;
        armingState = LandmineArmState.Unarmed;
    }

    void OnCollisionEnter(Collision collision)
    {
        if (isServer && armingState == LandmineArmState.Unarmed && !armScheduled) ServerArmDelayed(armDelay, owner);
    }

    void ServerArmDelayed(float delay, PlayerInventory armer)
    {
        armScheduled = true;
        if (armer != null) owner = armer;
        StartCoroutine(ArmAfter(delay));
    }

    IEnumerator ArmAfter(float delay)
    {
        yield return new WaitForSeconds(delay);
        armingState = LandmineArmState.Armed;
    }

    void Update() => OnBUpdate();

    void OnBUpdate()
    {
        if (!isServer || exploded || armingState != LandmineArmState.Armed) return;
        ItemSettings settings = GameManager.ItemSettings;
        Vector3 center = transform.TransformPoint(settings.LandmineLocalCenter);
        int count = Physics.OverlapSphereNonAlloc(center, Mathf.Max(settings.LandmineWarningRange, settings.LandmineCollisionRange),
            detectionBuffer, GameManager.LayerSettings.LandmineDetectableMask, QueryTriggerInteraction.Ignore);
        NativeArray<int> ids = new NativeArray<int>(count, Allocator.Temp);
        for (int i = 0; i < count; i++) { ids[i] = detectionBuffer[i].GetInstanceID(); detectionBuffer[i] = null; }
        ProcessCollidersInWarningRange(new NativeSlice<int>(ids).SliceConvert<ColliderHit>());
        ids.Dispose();
    }

    void LateUpdate() => OnLateBUpdate();

    void OnLateBUpdate()
    {
        if (vfx != null) vfx.SetArmed(armingState == LandmineArmState.Armed);
    }

    void ProcessCollidersInWarningRange(NativeSlice<ColliderHit> detectedColliderBuffer)
    {
        ItemSettings settings = GameManager.ItemSettings;
        Vector3 center = transform.TransformPoint(settings.LandmineLocalCenter);
        bool warning = false;
        float closest = float.MaxValue;
        for (int i = 0; i < detectedColliderBuffer.Length; i++)
        {
            Collider collider = detectedColliderBuffer[i].collider;
            if (collider == null || collider.transform.IsChildOf(transform)) continue;
            float distanceSquared = (collider.ClosestPoint(center) - center).sqrMagnitude;
            if (distanceSquared <= settings.LandmineDetectionRangeSquared)
            {
                ServerExplode();
                return;
            }
            float distance = Mathf.Sqrt(distanceSquared);
            closest = Mathf.Min(closest, distance);
            warning = true; // the query reaches only as far as the warning range
        }
        if (vfx != null) vfx.UpdateWarningState(warning, closest);
    }

    void ServerExplodeDelayed(float delay)
    {
        if (!exploded) StartCoroutine(ExplodeAfter(delay));
    }

    IEnumerator ExplodeAfter(float delay)
    {
        yield return new WaitForSeconds(delay);
        ServerExplode();
    }

    void ServerExplode()
    {
        if (exploded) return;
        exploded = true;
        ItemSettings settings = GameManager.ItemSettings;
        Vector3 position = transform.TransformPoint(settings.LandmineLocalCenter);
        float range = settings.LandmineExplosionRange;
        int count = Physics.OverlapSphereNonAlloc(position, range, overlappingColliderBuffer,
            GameManager.LayerSettings.LandmineDetectableMask, QueryTriggerInteraction.Ignore);
        processedHittableBuffer.Clear();
        for (int i = 0; i < count; i++)
        {
            Collider collider = overlappingColliderBuffer[i];
            Hittable hittable = collider != null ? collider.GetComponentInParent<Hittable>() : null;
            if (hittable == null || hittable.transform.IsChildOf(transform) || !processedHittableBuffer.Add(hittable)) continue;
            if (hittable.TryGetComponent(out Landmine other)) { other.ServerExplodeDelayed(0.15f); continue; }
            Vector3 direction = hittable.transform.position - position;
            hittable.HitWithItem(ItemType.Landmine, itemUseId, hittable.transform.InverseTransformPoint(collider.ClosestPoint(position)),
                direction.normalized, hittable.transform.InverseTransformPoint(position), direction.magnitude, owner,
                ProjectileReflectionData.NotReflected, false, true, NetworkTime.time, i);
        }
        OnExploded();
        if (NetworkServer.active && netId != 0) NetworkServer.Destroy(gameObject);
        else Destroy(gameObject);
    }

    void OnExploded()
    {
        if (!VfxPersistentData.TryGetPooledVfx(VfxType.MineExplosion, out PoolableParticleSystem effect))
            effect = new GameObject("Landmine explosion").AddComponent<PoolableParticleSystem>();
        effect.transform.position = transform.position;
        effect.Play(true);
    }
}

public class MineVfx : MonoBehaviour
{
    [SerializeField] EventReference armedBlinkEvent;
    [SerializeField] float blinkInterval = 1f;
    [SerializeField] Light warningLight;
    bool armed;
    bool warning;
    float warningDistance;
    float nextBlink;

    public void SetArmed(bool value) => armed = value;

    public void UpdateWarningState(bool isWarning, float distance)
    {
        warning = isWarning;
        warningDistance = distance;
        if (warningLight != null) warningLight.enabled = isWarning;
    }

    void Update()
    {
        if (!armed || Time.time < nextBlink) return;
        nextBlink = Time.time + (warning ? blinkInterval * 0.25f : blinkInterval);
        PlayArmedBlink();
    }

    void PlayArmedBlink()
    {
        EventInstance sound = RuntimeManager.CreateInstance(armedBlinkEvent);
        RuntimeManager.AttachInstanceToGameObject(sound, gameObject, false);
        sound.start();
        sound.release();
    }
}
