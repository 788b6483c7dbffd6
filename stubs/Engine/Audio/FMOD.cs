// Stand-in for FMOD (core and Studio) and FMODUnity: handles that hold values and play nothing.
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT { OK = 0, ERR_INVALID_HANDLE = 30 }
    public enum DSP_TYPE { LIMITER = 21 }
    public enum CHANNELCONTROL_DSP_INDEX { HEAD = -1 }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position, velocity, forward, up;
    }

    public struct VECTOR { public float x, y, z; }

    internal sealed class DspState { internal DSP_TYPE type; internal readonly Dictionary<int, float> parameters = new Dictionary<int, float>(); internal bool released; }
    internal sealed class GroupState { internal float pitch = 1f; internal readonly List<DspState> dsps = new List<DspState>(); }

    public struct DSP
    {
        internal DspState handle;
        public bool hasHandle() => handle != null;
        public void clearHandle() => handle = null;
        public RESULT setParameterFloat(int index, float value) { if (!Live) return RESULT.ERR_INVALID_HANDLE; handle.parameters[index] = value; return RESULT.OK; }
        public RESULT getParameterFloat(int index, out float value) { value = 0f; if (!Live) return RESULT.ERR_INVALID_HANDLE; handle.parameters.TryGetValue(index, out value); return RESULT.OK; }
        public RESULT release() { if (!Live) return RESULT.ERR_INVALID_HANDLE; handle.released = true; return RESULT.OK; }
        bool Live => handle != null && !handle.released;
    }

    public struct ChannelGroup
    {
        internal GroupState handle;
        public bool hasHandle() => handle != null;
        public void clearHandle() => handle = null;
        public RESULT getPitch(out float pitch) { pitch = handle?.pitch ?? 0f; return handle == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK; }
        public RESULT setPitch(float pitch) { if (handle == null) return RESULT.ERR_INVALID_HANDLE; handle.pitch = pitch; return RESULT.OK; }
        public RESULT addDSP(CHANNELCONTROL_DSP_INDEX index, DSP dsp)
        {
            if (handle == null || dsp.handle == null || dsp.handle.released) return RESULT.ERR_INVALID_HANDLE;
            // The index argument is ignored: the DSP always goes to position 0, which FMOD does
            // only for HEAD, and adding one that is already in the group moves it there.
            handle.dsps.Remove(dsp.handle); handle.dsps.Insert(0, dsp.handle); return RESULT.OK;
        }
        public RESULT removeDSP(DSP dsp) { if (handle == null || dsp.handle == null) return RESULT.ERR_INVALID_HANDLE; handle.dsps.Remove(dsp.handle); return RESULT.OK; }
    }

    public struct System
    {
        internal static readonly GroupState master = new GroupState();
        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup) { channelgroup = new ChannelGroup { handle = master }; return RESULT.OK; }
        public RESULT createDSPByType(DSP_TYPE type, out DSP dsp) { dsp = new DSP { handle = new DspState { type = type } }; return RESULT.OK; }
    }
}

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE { PLAYING = 0, SUSTAINING = 1, STOPPED = 2, STARTING = 3, STOPPING = 4 }
    public enum STOP_MODE { ALLOWFADEOUT = 0, IMMEDIATE = 1 }
    public enum EVENT_PROPERTY { MINIMUM_DISTANCE = 5, MAXIMUM_DISTANCE = 6 }

    internal sealed class DescriptionState { internal string path; internal float min = 1f, max = 20f; }

    internal sealed class InstanceState
    {
        internal DescriptionState description;
        internal PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        internal bool released;
        internal float pitch = 1f, volume = 1f;
        internal ATTRIBUTES_3D attributes;
        internal GameObject attachedTo;
        internal readonly Dictionary<EVENT_PROPERTY, float> properties = new Dictionary<EVENT_PROPERTY, float>();
    }

    public struct EventDescription
    {
        internal DescriptionState handle;
        public bool isValid() => handle != null;
        public RESULT getMinMaxDistance(out float min, out float max)
        {
            min = handle?.min ?? 0f; max = handle?.max ?? 0f;
            return handle == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }
    }

    // Nothing plays: a started instance stays PLAYING until stopped; a released one becomes invalid once stopped.
    public struct EventInstance
    {
        internal InstanceState handle;
        public bool isValid() => handle != null && !(handle.released && handle.state == PLAYBACK_STATE.STOPPED);
        public bool hasHandle() => handle != null;
        public void clearHandle() => handle = null;
        public RESULT getDescription(out EventDescription description)
        {
            description = isValid() ? new EventDescription { handle = handle.description } : default;
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
        RESULT Do(global::System.Action<InstanceState> action) { if (!isValid()) return RESULT.ERR_INVALID_HANDLE; action(handle); return RESULT.OK; }
        /// <summary>
        /// The state becomes PLAYING at once, whereas FMOD Studio reports STARTING until its next
        /// update has run the queued start.
        /// </summary>
        public RESULT start() => Do(s => s.state = PLAYBACK_STATE.PLAYING);
        /// <summary>
        /// The mode is ignored and the state goes straight to STOPPED; in FMOD Studio, ALLOWFADEOUT
        /// passes through STOPPING while any fade-out plays.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => Do(s => s.state = PLAYBACK_STATE.STOPPED);
        public RESULT release() => Do(s => s.released = true);
        public RESULT getPlaybackState(out PLAYBACK_STATE state) { state = isValid() ? handle.state : PLAYBACK_STATE.STOPPED; return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setPitch(float pitch) => Do(s => s.pitch = pitch);
        public RESULT getPitch(out float pitch) { pitch = isValid() ? handle.pitch : 0f; return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setVolume(float volume) => Do(s => s.volume = volume);
        public RESULT getVolume(out float volume) { volume = isValid() ? handle.volume : 0f; return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => Do(s => s.attributes = attributes);
        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes) { attributes = isValid() ? handle.attributes : default; return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setProperty(EVENT_PROPERTY index, float value) => Do(s => s.properties[index] = value);
        public RESULT getProperty(EVENT_PROPERTY index, out float value)
        {
            value = -1f;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            if (handle.properties.TryGetValue(index, out float v)) value = v;
            return RESULT.OK;
        }
    }

    internal sealed class BusState { internal string path; internal bool locked; internal readonly ChannelGroup group = new ChannelGroup { handle = new GroupState() }; }

    public struct Bus
    {
        internal BusState handle;
        public bool isValid() => handle != null;
        public bool hasHandle() => handle != null;
        public void clearHandle() => handle = null;
        public RESULT lockChannelGroup() { if (handle == null) return RESULT.ERR_INVALID_HANDLE; handle.locked = true; return RESULT.OK; }
        public RESULT unlockChannelGroup() { if (handle == null) return RESULT.ERR_INVALID_HANDLE; handle.locked = false; return RESULT.OK; }
        // The channel group exists only while the bus is locked (or something plays on it, which never happens here).
        public RESULT getChannelGroup(out ChannelGroup group) { group = handle != null && handle.locked ? handle.group : default; return group.hasHandle() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    public struct System
    {
        internal static readonly Dictionary<string, BusState> buses = new Dictionary<string, BusState>();
        /// <summary>
        /// Any path yields a bus, created on first request and shared after that; FMOD Studio
        /// returns an error for a path that names no bus in the loaded banks.
        /// </summary>
        public RESULT getBus(string path, out Bus bus)
        {
            if (!buses.TryGetValue(path, out var state)) buses[path] = state = new BusState { path = path };
            bus = new Bus { handle = state }; return RESULT.OK;
        }
        public RESULT flushCommands() => RESULT.OK;
    }
}

namespace FMODUnity
{
    using FMOD;
    using FMOD.Studio;

    public struct EventReference
    {
        public global::System.Guid Guid;
        public string Path;
        public bool IsNull => Guid == global::System.Guid.Empty && string.IsNullOrEmpty(Path);
        public override string ToString() => Path ?? Guid.ToString();
    }

    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos) => new ATTRIBUTES_3D
        {
            position = new VECTOR { x = pos.x, y = pos.y, z = pos.z },
            forward = new VECTOR { z = 1f },
            up = new VECTOR { y = 1f }
        };
    }

    public static class RuntimeManager
    {
        static readonly Dictionary<string, DescriptionState> descriptions = new Dictionary<string, DescriptionState>();
        public static bool IsInitialized => true;
        public static FMOD.System CoreSystem => default;
        public static FMOD.Studio.System StudioSystem => default;

        /// <summary>
        /// Any reference, even a null one, yields an instance whose description keeps the default
        /// distances 1 and 20; FMODUnity throws EventNotFoundException when the event is not found.
        /// </summary>
        public static EventInstance CreateInstance(EventReference eventReference)
        {
            string key = eventReference.ToString();
            if (!descriptions.TryGetValue(key, out var description)) descriptions[key] = description = new DescriptionState { path = key };
            return new EventInstance { handle = new InstanceState { description = description } };
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default)
        {
            EventInstance instance = CreateInstance(eventReference);
            instance.set3DAttributes(position.To3DAttributes());
            instance.start(); instance.release();
        }

        public static void PlayOneShotAttached(EventReference eventReference, GameObject gameObject)
        {
            EventInstance instance = CreateInstance(eventReference);
            AttachInstanceToGameObject(instance, gameObject);
            instance.start(); instance.release();
        }

        /// <summary>
        /// The position is copied once and nonRigidbodyVelocity is ignored; FMODUnity keeps the
        /// instance's 3D attributes following the object on every update.
        /// </summary>
        public static void AttachInstanceToGameObject(EventInstance instance, GameObject gameObject, bool nonRigidbodyVelocity = false)
        {
            if (!instance.isValid() || gameObject == null) return;
            instance.handle.attachedTo = gameObject;
            instance.set3DAttributes(gameObject.transform.position.To3DAttributes());
        }
    }
}
