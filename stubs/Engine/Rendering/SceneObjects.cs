// Stand-in for UnityEngine Camera (with a real projection), Light and ParticleSystem (values held, nothing drawn or simulated).
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        float? fixedAspect;
        /// <summary>
        /// Once assigned, the aspect stays fixed and no longer follows the pixel size, whereas
        /// Unity returns a camera to the pixel-based ratio through ResetAspect.
        /// </summary>
        public float aspect { get => fixedAspect ?? (float)pixelWidth / Mathf.Max(1, pixelHeight); set => fixedAspect = value; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Screen pixels from the bottom-left, z = distance along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x, y;
            if (orthographic) { x = local.x / (orthographicSize * aspect); y = local.y / orthographicSize; }
            else
            {
                float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
                x = local.x * f / (aspect * z); y = local.y * f / z;
            }
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class ParticleSystem : Component
    {
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal float simulationSpeed = 1f, startSizeMultiplier = 1f, startSizeXMultiplier = 1f, startSizeYMultiplier = 1f, startSizeZMultiplier = 1f;
        internal bool startSize3D;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.isPlaying = true; }
        /// <summary>
        /// The stop behaviour is ignored and every system stops at once, so IsAlive turns false
        /// immediately; in Unity, StopEmitting lets live particles finish and IsAlive stays true
        /// until they die, and only StopEmittingAndClear removes them at once.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Systems(withChildren)) p.isPlaying = false; }
        // Nothing is simulated, so a system is alive exactly while it plays.
        public bool IsAlive(bool withChildren = true) { foreach (var p in Systems(withChildren)) if (p.isPlaying) return true; return false; }
        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public float startSizeMultiplier { get => s.startSizeMultiplier; set => s.startSizeMultiplier = value; }
            public float startSizeXMultiplier { get => s.startSizeXMultiplier; set => s.startSizeXMultiplier = value; }
            public float startSizeYMultiplier { get => s.startSizeYMultiplier; set => s.startSizeYMultiplier = value; }
            public float startSizeZMultiplier { get => s.startSizeZMultiplier; set => s.startSizeZMultiplier = value; }
        }
    }
}
