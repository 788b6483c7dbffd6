// Stand-in for Unity's render pipeline API (UnityEngine.Rendering, URP, RenderGraph): plain holders that draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public bool bindMS, useMipMap, autoGenerateMips;
        public RenderTextureDescriptor(int width, int height) : this() { this.width = width; this.height = height; msaaSamples = 1; autoGenerateMips = true; }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        // Called by whoever "renders" a camera (nothing does by itself here).
        internal static void BeginCameraRendering(Camera camera) => beginCameraRendering?.Invoke(default, camera);
    }

    public abstract class RenderPipeline
    {
        /// <summary>
        /// Accepts any request type for any non-null camera, whereas Unity's pipelines only accept
        /// the request types they handle.
        /// </summary>
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => camera != null;
        // Renders nothing; the camera's begin-rendering callbacks still run.
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) => RenderPipelineManager.BeginCameraRendering(camera);
    }

    public sealed class CommandBuffer
    {
        public string name { get; set; }
        public void Clear() { }
    }

    public static class CommandBufferPool
    {
        public static CommandBuffer Get(string name) => new CommandBuffer { name = name };
        /// <summary>
        /// Get always makes a new buffer and Release only clears it; nothing is pooled or reused,
        /// unlike Unity's pool.
        /// </summary>
        public static void Release(CommandBuffer buffer) => buffer.Clear();
    }

    public sealed class RTHandle
    {
        public string name { get; internal set; }
        public RenderTextureDescriptor descriptor { get; internal set; }
        public bool released { get; private set; }
        public void Release() => released = true;
    }

    public static class Blitter
    {
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, float mipLevel = 0f, bool bilinear = false) { }
    }

    public class VolumeParameter<T>
    {
        public bool overrideState;
        public T value;
        public VolumeParameter(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        /// <summary>
        /// min and max are only stored; value is never clamped to them, while Unity's
        /// ClampedFloatParameter clamps what it is given.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            // The overrides argument is ignored: parameters keep their own overrideState, whereas
            // in Unity passing true marks every parameter of the new component as overridden.
            T component = ScriptableObject.CreateInstance<T>();
            components.Add(component); return component;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
        internal int id;
    }

    public sealed class RenderGraph
    {
        int next;
        internal readonly List<string> passes = new List<string>();
        internal TextureHandle CreateTexture() => new TextureHandle { id = ++next };
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static class RenderGraphUtils
    {
        public enum BlitFilterMode { ClampNearest = 0, ClampBilinear = 1 }
        // Records the pass by name; nothing is drawn.
        public static void AddBlitPass(RenderGraph graph, TextureHandle source, TextureHandle destination, Vector2 scale, Vector2 offset,
            int sourceSlice = 0, int destinationSlice = 0, int numSlices = -1, int sourceMip = 0, int destinationMip = 0, int numMips = 1,
            BlitFilterMode filterMode = BlitFilterMode.ClampBilinear, string passName = "Blit Pass Utility") => graph.passes.Add(passName);
    }
}

namespace UnityEngine.Rendering
{
    using UnityEngine.Rendering.RenderGraphModule;

    public class ContextItem { }

    public sealed class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();
        /// <summary>
        /// A missing item is created on Get here, while Unity's ContextContainer.Get throws for a
        /// type that was not created before.
        /// </summary>
        public T Get<T>() where T : ContextItem, new() { if (!items.TryGetValue(typeof(T), out var i)) items[typeof(T)] = i = new T(); return (T)i; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    using UnityEngine.Rendering.RenderGraphModule;

    public enum RenderPassEvent { BeforeRenderingPostProcessing = 550 }
    [Flags] public enum ScriptableRenderPassInput { None = 0, Color = 4 }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        public bool requiresIntermediateTexture { get; set; }
        internal ScriptableRenderPassInput input;
        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
        [Obsolete("URP compatibility mode")]
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }
    }

    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> queue = new List<ScriptableRenderPass>();
        public RTHandle cameraColorTargetHandle { get; internal set; } = new RTHandle { name = "_CameraColorAttachment" };
        public void EnqueuePass(ScriptableRenderPass pass) => queue.Add(pass);
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public static TextureHandle CreateRenderGraphTexture(RenderGraph renderGraph, RenderTextureDescriptor desc, string name, bool clear,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Clamp) => renderGraph.CreateTexture();
    }

    public struct CameraData
    {
        public ScriptableRenderer renderer;
        public RenderTextureDescriptor cameraTargetDescriptor;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public sealed class UniversalResourceData : ContextItem
    {
        public bool isActiveTargetBackBuffer { get; set; }
        public TextureHandle activeColorTexture { get; set; }
    }

    public sealed class UniversalCameraData : ContextItem
    {
        public RenderTextureDescriptor cameraTargetDescriptor;
    }

    public static class RenderingUtils
    {
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, ref RenderTextureDescriptor descriptor, FilterMode filterMode = FilterMode.Point,
            TextureWrapMode wrapMode = TextureWrapMode.Repeat, int anisoLevel = 1, float mipMapBias = 0f, string name = "")
        {
            // Only a missing or released handle or a changed width or height reallocates; Unity
            // also compares the other descriptor fields and sampler settings, and filterMode,
            // wrapMode and the remaining arguments are ignored here.
            if (handle != null && !handle.released && handle.descriptor.width == descriptor.width && handle.descriptor.height == descriptor.height) return false;
            handle = new RTHandle { name = name, descriptor = descriptor };
            return true;
        }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public ScriptableRenderer scriptableRenderer { get; set; } = new UniversalRenderer();
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class UniversalRenderPipeline
    {
        public class SingleCameraRequest { public RenderTexture destination; }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }
}
