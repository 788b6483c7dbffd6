// Stand-in for the game: pooled effects (VfxType, PoolableParticleSystem, VfxPersistentData pool, VfxManager network playback) and small effect components.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public enum VfxType
{
    None = 0,
    Explosion,
    RocketExplodeBlast,
    MineExplosion,
    CarExplosion,
    CarExplosionSmall,
    CarBarrelExplosion,
    CoinExplosions,
    Firework,
    Bloom,
    CherryBloomStuffy,
    SingleshotHit,
    GravityGolfBallShield,
    LaserImpactEffect,
    ThunderstormLightningStrike,
    ElectromagnetShield,
    ElectromagnetShieldHit,
    FreezeBombExplosion,
    SwingHit,
}

public class PoolableParticleSystem : MonoBehaviour
{
    private ParticleSystem particles;
    private bool autoReturn;
    public event Action ParticlesPlayed;
    public event Action ReturnedToPool;

    public ParticleSystem Particles => particles != null ? particles : (particles = GetComponentInChildren<ParticleSystem>(true));

    public void Play(bool autoReturn)
    {
        this.autoReturn = autoReturn;
        gameObject.SetActive(true);
        if (Particles != null) Particles.Play(true);
        ParticlesPlayed?.Invoke();
    }

    public void Stop(ParticleSystemStopBehavior behavior)
    {
        if (Particles != null) Particles.Stop(true, behavior);
    }

    private void Update()
    {
        if (autoReturn && (Particles == null || !Particles.IsAlive(true))) ReturnToPool();
    }

    public void ReturnToPool()
    {
        autoReturn = false;
        if (Particles != null) Particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ReturnedToPool?.Invoke();
        gameObject.SetActive(false);
    }
}

public class ThunderstormSpiritVfx : MonoBehaviour
{
}

public class VfxPersistentData : SingletonBehaviour<VfxPersistentData>
{
    private ThunderstormSpiritVfx thunderstormSpiritPrefab;
    private readonly Dictionary<VfxType, List<PoolableParticleSystem>> pools = new Dictionary<VfxType, List<PoolableParticleSystem>>();
    private readonly List<ThunderstormSpiritVfx> spirits = new List<ThunderstormSpiritVfx>();

    public static bool TryGetPooledVfx(VfxType type, out PoolableParticleSystem vfx)
    {
        vfx = HasInstance && type != VfxType.None ? Instance.GetPooledVfxInternal(type) : null;
        return vfx != null;
    }

    private PoolableParticleSystem GetPooledVfxInternal(VfxType type)
    {
        if (!pools.TryGetValue(type, out List<PoolableParticleSystem> pool)) pools[type] = pool = new List<PoolableParticleSystem>();
        foreach (PoolableParticleSystem vfx in pool)
            if (vfx != null && !vfx.gameObject.activeSelf) return vfx;
        GameObject go = new GameObject(type.ToString());
        go.AddComponent<ParticleSystem>();
        PoolableParticleSystem created = go.AddComponent<PoolableParticleSystem>();
        go.SetActive(false);
        pool.Add(created);
        return created;
    }

    public static ThunderstormSpiritVfx GetUnusedThunderstormSpirit() => HasInstance ? Instance.GetUnusedThunderstormSpiritInternal() : null;

    private ThunderstormSpiritVfx GetUnusedThunderstormSpiritInternal()
    {
        foreach (ThunderstormSpiritVfx spirit in spirits)
            if (spirit != null && !spirit.gameObject.activeSelf) { spirit.gameObject.SetActive(true); return spirit; }
        ThunderstormSpiritVfx created = thunderstormSpiritPrefab != null ? Instantiate(thunderstormSpiritPrefab)
            : new GameObject("Thunderstorm Spirit").AddComponent<ThunderstormSpiritVfx>();
        spirits.Add(created);
        return created;
    }
}

public class VfxManager : SingletonNetworkBehaviour<VfxManager>
{
    public struct GunShotHitVfxData
    {
        public Hittable hitHittable;
        public Vector3 localHitPoint;
        public Vector3 worldHitPoint;

        public Vector3 GetHitPoint() => hitHittable != null ? hitHittable.transform.TransformPoint(localHitPoint) : worldHitPoint;
    }

    public static void ServerPlayPooledVfxForAllClients(VfxType type, Vector3 position, Quaternion rotation, Vector3 scale, uint parentNetId = 0, bool excludeLocalClient = false)
    {
        if (!NetworkServer.active || !HasInstance) return;
        Instance.RpcPlayPooledVfx(type, position, rotation, scale, parentNetId, excludeLocalClient);
    }

    /// <summary>
    /// Called directly, this runs only in the calling process, whereas a Mirror client RPC is sent
    /// to each client.
    /// </summary>
    public void RpcPlayPooledVfx(VfxType type, Vector3 position, Quaternion rotation, Vector3 scale, uint parentNetId, bool excludeLocalClient)
    {
        if (excludeLocalClient && NetworkServer.active) return;
        PlayPooledVfxLocalOnly(type, position, rotation, scale);
    }

    public static PoolableParticleSystem PlayPooledVfxLocalOnly(VfxType type, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        if (!VfxPersistentData.TryGetPooledVfx(type, out PoolableParticleSystem vfx)) return null;
        vfx.transform.SetPositionAndRotation(position, rotation);
        vfx.transform.localScale = scale;
        vfx.Play(true);
        return vfx;
    }

    public static void PlayDuelingPistolMiss(PlayerInventory shooter, Vector3 direction)
    {
        if (HasInstance) Instance.PlayDuelingPistolMissInternal(shooter, direction);
    }

    public static void PlayDuelingPistolHit(PlayerInventory shooter, GunShotHitVfxData hit)
    {
        if (HasInstance) Instance.PlayDuelingPistolHitInternal(shooter, hit);
    }

    private void PlayDuelingPistolMissInternal(PlayerInventory shooter, Vector3 direction)
    {
        if (shooter == null) return;
        Vector3 origin = shooter.GetDuelingPistolBarrelEndPosition();
        PlayPooledVfxLocalOnly(VfxType.SingleshotHit, origin, Quaternion.LookRotation(direction), Vector3.one);
    }

    private void PlayDuelingPistolHitInternal(PlayerInventory shooter, GunShotHitVfxData hit)
    {
        if (shooter == null) return;
        Vector3 origin = shooter.GetDuelingPistolBarrelEndPosition();
        Vector3 direction = hit.GetHitPoint() - origin;
        PlayPooledVfxLocalOnly(VfxType.SingleshotHit, hit.GetHitPoint(), direction.sqrMagnitude > 0f ? Quaternion.LookRotation(direction) : Quaternion.identity, Vector3.one);
    }
}

public class RailgunAimVfx : MonoBehaviour
{
    private LineRenderer line;

    public void SetPoints(Vector3 start, Vector3 end)
    {
        if (line == null) line = GetComponent<LineRenderer>() ?? gameObject.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.SetPosition(0, start);
        line.SetPosition(1, end);
    }
}

public class RailgunShootVfx : MonoBehaviour
{
    private ParticleSystem[] beams = new ParticleSystem[0];

    public void SetPoints(Vector3 start, Vector3 end)
    {
        transform.position = start;
        Vector3 direction = end - start;
        if (direction.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(direction);
        foreach (ParticleSystem beam in beams)
        {
            Vector3 scale = beam.transform.localScale;
            beam.transform.localScale = new Vector3(scale.x, scale.y, direction.magnitude);
        }
    }
}

public class ProjectileTrail : MonoBehaviour
{
}

public class PuttingTrail : MonoBehaviour
{
}
