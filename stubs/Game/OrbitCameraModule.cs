// Stand-in for the game: OrbitCameraModule, the third-person camera that orbits its subject with collision padding.
using UnityEngine;

public class OrbitCameraModule : MonoBehaviour
{
    [SerializeField] AnimationCurve subjectYOffsetPitchCurve = AnimationCurve.Linear(-90f, 1.5f, 90f, 1.5f);
    [SerializeField] Vector3 cameraSpaceTrackingOffset = new Vector3(0.5f, 0f, 0f);
    [SerializeField] float referenceFieldOfView = 60f;
    float targetDistanceRaw = 5f;
    float pitch = 15f;
    float yaw;
    Transform subject;
    Bounds subjectLocalBounds;

    public Transform Subject => subject;

    public void SetSubject(Transform value) => subject = value;

    public void SetSubjectLocalBounds(Bounds bounds) => subjectLocalBounds = bounds;

    public float GetFovCorrectedDistance(float distance)
    {
        Camera camera = GameManager.Camera;
        if (camera == null) return distance;
        return distance * Mathf.Tan(referenceFieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
    }

    public Vector3 GetCurrentTargetTrackedPoint()
    {
        if (subject == null) return transform.position;
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        float height = subjectYOffsetPitchCurve.Evaluate(pitch);
        Vector3 offset = cameraSpaceTrackingOffset;
        return subject.position + Vector3.up * height + rotation * offset;
    }

    float PhysicsCorrectTargetDistance(Vector3 trackedPoint, Quaternion rotation, float distance)
    {
        Vector3 back = rotation * Vector3.back;
        if (Physics.SphereCast(trackedPoint, 0.3f, back, out RaycastHit hit, distance, GameManager.LayerSettings.PlayerOcclusionMask, QueryTriggerInteraction.Ignore))
            return Mathf.Max(0f, hit.distance - 0.3f);
        return distance;
    }

    Vector3 PhysicsCorrectViewPlaneOffset(Vector3 trackedPoint, Vector3 offset)
    {
        float length = offset.magnitude;
        if (length <= 0f) return offset;
        if (Physics.SphereCast(trackedPoint, 0.3f, offset / length, out RaycastHit hit, length, GameManager.LayerSettings.PlayerOcclusionMask, QueryTriggerInteraction.Ignore))
            return offset / length * Mathf.Max(0f, hit.distance - 0.3f);
        return offset;
    }

    // Poses the module; the module controller moves the camera to it.
    void LateUpdate()
    {
        if (subject == null) return;
        Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
        Vector3 tracked = GetCurrentTargetTrackedPoint();
        Vector3 viewOffset = PhysicsCorrectViewPlaneOffset(tracked, Vector3.zero);
        float distance = PhysicsCorrectTargetDistance(tracked + viewOffset, rotation, GetFovCorrectedDistance(targetDistanceRaw));
        transform.SetPositionAndRotation(tracked + viewOffset + rotation * Vector3.back * distance, rotation);
    }
}
