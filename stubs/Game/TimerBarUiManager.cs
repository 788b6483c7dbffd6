// Stand-in for the game: TimerBarUiManager and TimerBarUi (pooled timer bars).
using System.Collections.Generic;
using UnityEngine;

public class TimerBarUi : MonoBehaviour
{
    public float Duration;
}

public class TimerBarUiManager : SingletonBehaviour<TimerBarUiManager>
{
    private TimerBarUi timerPrefab;
    private readonly List<TimerBarUi> timers = new List<TimerBarUi>();

    private TimerBarUi GetUnusedTimerInternal()
    {
        foreach (TimerBarUi timer in timers)
            if (timer != null && !timer.gameObject.activeSelf) { timer.gameObject.SetActive(true); return timer; }
        TimerBarUi created = timerPrefab != null ? Instantiate(timerPrefab, transform, false) : new GameObject("Timer").AddComponent<TimerBarUi>();
        timers.Add(created);
        return created;
    }
}
