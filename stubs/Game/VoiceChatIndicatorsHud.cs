// Stand-in for the game: VoiceChatIndicatorsHud and VoiceChatIndicatorHud (one indicator per talking player).
using System.Collections.Generic;
using UnityEngine;

public class VoiceChatIndicatorHud : MonoBehaviour
{
}

public class VoiceChatIndicatorsHud : MonoBehaviour
{
    private VoiceChatIndicatorHud template;
    private readonly List<VoiceChatIndicatorHud> instances = new List<VoiceChatIndicatorHud>();

    private void EnsureCapacity(int count)
    {
        while (instances.Count < count)
            instances.Add(template != null ? Instantiate(template, transform, false) : new GameObject("Voice").AddComponent<VoiceChatIndicatorHud>());
    }
}
