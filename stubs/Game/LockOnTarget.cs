// Stand-in for the game: LockOnTarget, the component that marks an entity as a lock-on target.
using UnityEngine;

public class LockOnTarget : MonoBehaviour
{
}
