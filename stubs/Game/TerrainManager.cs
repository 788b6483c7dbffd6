// Stand-in for the game: terrain layers (TerrainLayer, TerrainLayerSettings, TerrainSettings), TerrainManager lookups and TerrainAddition.
using System.Collections.Generic;
using UnityEngine;

public enum TerrainLayer
{
    Rough = 0,
    Fairway,
    SeamlessFairway,
    Green,
    SecretGreen,
    SeamlessGreen,
    Purple,
    Sand,
    SecretSand,
    ICE,
}

public class TerrainLayerSettings
{
    public float StaticFriction = 0.6f;
    public float DynamicFriction = 0.6f;
    public float Bounciness = 0.3f;
    public float BallLinearDamping = 0.5f;
    public float PlayerLinearDamping = 0f;
}

public class TerrainSettings : ScriptableObject
{
    public Dictionary<TerrainLayer, TerrainLayerSettings> LayerSettings = new Dictionary<TerrainLayer, TerrainLayerSettings>
    {
        { TerrainLayer.Rough, new TerrainLayerSettings { BallLinearDamping = 1.5f } },
        { TerrainLayer.Fairway, new TerrainLayerSettings { BallLinearDamping = 0.6f } },
        { TerrainLayer.Green, new TerrainLayerSettings { BallLinearDamping = 0.4f, Bounciness = 0.1f } },
        { TerrainLayer.Sand, new TerrainLayerSettings { BallLinearDamping = 4f, Bounciness = 0f } },
        { TerrainLayer.ICE, new TerrainLayerSettings { StaticFriction = 0.02f, DynamicFriction = 0.02f, BallLinearDamping = 0.05f, PlayerLinearDamping = 0f } },
    };
}

public class TerrainManager : SingletonBehaviour<TerrainManager>
{
    public struct LayerRegion
    {
        public Bounds bounds;
        public int levelLayerIndex;
    }

    private TerrainSettings settings;
    public TerrainLayer[] levelLayers = { TerrainLayer.Rough, TerrainLayer.Fairway, TerrainLayer.Green, TerrainLayer.Sand };
    public List<LayerRegion> regions = new List<LayerRegion>();

    public static TerrainSettings Settings
    {
        get
        {
            if (!HasInstance) return null;
            if (Instance.settings == null) Instance.settings = ScriptableObject.CreateInstance<TerrainSettings>();
            return Instance.settings;
        }
    }

    public static Terrain GetTerrainAtPoint(Vector3 point)
    {
        foreach (Terrain terrain in Object.FindObjectsByType<Terrain>(FindObjectsSortMode.None))
        {
            if (terrain.terrainData == null) continue;
            Vector3 local = point - terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            if (local.x >= 0f && local.z >= 0f && local.x <= size.x && local.z <= size.z) return terrain;
        }
        return null;
    }

    public static int GetDominantLevelLayerIndexAtPoint(Vector3 point)
    {
        if (!HasInstance) return 0;
        foreach (LayerRegion region in Instance.regions)
        {
            Bounds b = region.bounds;
            if (point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z) return region.levelLayerIndex;
        }
        return 0;
    }

    public static TerrainLayer GetDominantGlobalLayerAtPoint(Vector3 point)
    {
        int index = GetDominantLevelLayerIndexAtPoint(point);
        return HasInstance && index >= 0 && index < Instance.levelLayers.Length ? Instance.levelLayers[index] : TerrainLayer.Rough;
    }

    public static TerrainLayerSettings GetLevelLayerSettings(int levelLayerIndex)
    {
        TerrainLayer layer = HasInstance && levelLayerIndex >= 0 && levelLayerIndex < Instance.levelLayers.Length ? Instance.levelLayers[levelLayerIndex] : TerrainLayer.Rough;
        return GetLayerSettings(layer);
    }

    public static TerrainLayerSettings GetLayerSettings(TerrainLayer layer)
    {
        TerrainSettings s = Settings;
        if (s != null && s.LayerSettings.TryGetValue(layer, out TerrainLayerSettings found)) return found;
        return s != null && s.LayerSettings.TryGetValue(TerrainLayer.Rough, out found) ? found : new TerrainLayerSettings();
    }
}

public class TerrainAddition : MonoBehaviour
{
    public TerrainLayer TerrainLayer;
    public TerrainLayer wallTerrainLayer = TerrainLayer.Rough;

    // Surfaces steeper than 45 degrees count as wall.
    public TerrainLayer GetEffectiveTerrainLayer(Vector3 normal) => normal.y >= 0.7071f ? TerrainLayer : wallTerrainLayer;
}
