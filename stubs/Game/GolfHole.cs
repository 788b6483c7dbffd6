// Stand-in for the game: GolfHole (a cup with its flag, ground and green trigger), GolfHoleGreenTrigger and GolfHoleManager (the course's holes).
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class GolfHoleGreenTrigger : MonoBehaviour
{
    public Collider Trigger => GetComponent<Collider>();
}

public class GolfHole : NetworkBehaviour
{
    [SerializeField] Transform flag;
    [SerializeField] Collider groundCollider;
    [SerializeField] Collider flagCollider;
    [SerializeField] bool isMainHole = true;
    GolfHoleGreenTrigger greenTrigger;

    public Collider GroundCollider => groundCollider;
    public Collider FlagCollider => flagCollider;
    public Transform Flag => flag;

    void Start()
    {
        greenTrigger = GetComponentInChildren<GolfHoleGreenTrigger>(true);
        GolfHoleManager.Register(this, isMainHole);
    }

    void OnDestroy() => GolfHoleManager.Deregister(this);

    public bool IsPointInGreenTrigger(Vector3 point)
    {
        if (greenTrigger == null) greenTrigger = GetComponentInChildren<GolfHoleGreenTrigger>(true);
        Collider trigger = greenTrigger != null ? greenTrigger.Trigger : null;
        return trigger != null && trigger.bounds.Contains(point);
    }

    public void ServerInformFellIn(Entity entity)
    {
        if (entity == null || !entity.IsGolfBall) return;
        entity.AsGolfBall.ServerInformEnteredHole(this);
        CourseManager.ServerInformBallEnteredHole(entity.AsGolfBall, this);
    }

    void OnTriggerEnter(Collider other)
    {
        if (!isServer) return;
        Entity entity = other.GetComponentInParent<Entity>();
        if (entity != null && entity.IsGolfBall) ServerInformFellIn(entity);
    }
}

public static class GolfHoleManager
{
    static readonly List<GolfHole> holes = new List<GolfHole>();
    static readonly List<Collider> flagColliders = new List<Collider>();

    public static GolfHole MainHole { get; private set; }
    public static IReadOnlyList<GolfHole> Holes => holes;
    public static List<Collider> AllHoleFlagColliders => flagColliders;

    public static void Register(GolfHole hole, bool main)
    {
        if (hole == null || holes.Contains(hole)) return;
        holes.Add(hole);
        if (hole.FlagCollider != null) flagColliders.Add(hole.FlagCollider);
        if (main) MainHole = hole;
    }

    public static void Deregister(GolfHole hole)
    {
        holes.Remove(hole);
        if (hole != null && hole.FlagCollider != null) flagColliders.Remove(hole.FlagCollider);
        if (MainHole == hole) MainHole = null;
    }
}
