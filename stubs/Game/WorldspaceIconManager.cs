// Stand-in for the game: WorldspaceIconManager and WorldspaceIconUi (pooled worldspace icons).
using System.Collections.Generic;
using UnityEngine;

public class WorldspaceIconUi : MonoBehaviour
{
}

public class WorldspaceIconManager : SingletonBehaviour<WorldspaceIconManager>
{
    private WorldspaceIconUi worldspaceIconPrefab;
    private readonly List<WorldspaceIconUi> icons = new List<WorldspaceIconUi>();

    private WorldspaceIconUi GetUnusedIconInternal()
    {
        foreach (WorldspaceIconUi icon in icons)
            if (icon != null && !icon.gameObject.activeSelf) { icon.gameObject.SetActive(true); return icon; }
        WorldspaceIconUi created = worldspaceIconPrefab != null ? Instantiate(worldspaceIconPrefab, transform, false) : new GameObject("Icon").AddComponent<WorldspaceIconUi>();
        icons.Add(created);
        return created;
    }
}
