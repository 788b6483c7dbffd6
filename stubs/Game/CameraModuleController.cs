// Stand-in for the game: CameraModuleController (the active camera module drives the gameplay camera) and GameplayCameraManager (extra orbit distance, e.g. for a giant golfer).
using UnityEngine;

public class CameraModuleController : SingletonBehaviour<CameraModuleController>
{
    [SerializeField] Camera camera;
    MonoBehaviour currentModule;

    public static MonoBehaviour CurrentModule => HasInstance ? Instance.currentModule : null;

    public static void SetCurrentModule(MonoBehaviour module) { if (HasInstance) Instance.currentModule = module; }

    public static bool TryGetOrbitModule(out OrbitCameraModule orbit)
    {
        orbit = CurrentModule as OrbitCameraModule;
        return orbit != null;
    }

    void LateUpdate() => UpdateCamera();

    void UpdateCamera()
    {
        if (camera == null) camera = GameManager.Camera;
        if (camera == null || currentModule == null) return;
        camera.transform.SetPositionAndRotation(currentModule.transform.position, currentModule.transform.rotation);
    }
}

public class GameplayCameraManager : SingletonBehaviour<GameplayCameraManager>
{
    [SerializeField] float jumboBurgerGiantFormCameraDistanceAddition = 4f;

    public float CameraDistanceAddition { get; private set; }

    void LateUpdate()
    {
        if (CameraModuleController.TryGetOrbitModule(out OrbitCameraModule orbit)) UpdateCameraDistanceAddition(orbit);
    }

    void UpdateCameraDistanceAddition(OrbitCameraModule orbit)
    {
        float addition = 0f;
        PlayerInfo player = orbit.Subject != null ? orbit.Subject.GetComponentInParent<PlayerInfo>() : null;
        if (player != null && player.IsInJumboBurgerGiantForm) addition += jumboBurgerGiantFormCameraDistanceAddition;
        CameraDistanceAddition = addition;
    }
}
