// Stand-in for the game: pooled HUD entries owned here (name tags, lock-on markers, info feed messages, hole progress bar entries) and HudManager.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class NameTagUi : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI tag;
    PlayerInfo playerInfo;
    bool nameTagIsPlayer;
    Transform target;

    public void Initialize(Transform target, PlayerInfo player, string text)
    {
        this.target = target;
        playerInfo = player;
        nameTagIsPlayer = player != null;
        if (tag == null) tag = new GameObject("Tag", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        tag.transform.SetParent(transform, false);
        tag.text = text;
    }

    void LateUpdate() => OnPostPostLateBUpdate();

    void OnPostPostLateBUpdate()
    {
        Camera camera = GameManager.Camera;
        if (target == null || camera == null) return;
        Vector3 screen = camera.WorldToScreenPoint(target.position + Vector3.up * 2.2f);
        transform.position = screen;
        if (tag != null) tag.enabled = screen.z > 0f;
    }
}

public class NameTagManager : SingletonBehaviour<NameTagManager>
{
    [SerializeField] NameTagUi nameTagPrefab;
    readonly List<NameTagUi> nameTags = new List<NameTagUi>();

    public static NameTagUi GetUnusedNameTag() => HasInstance ? Instance.GetUnusedNameTagInternal() : null;

    NameTagUi GetUnusedNameTagInternal()
    {
        foreach (NameTagUi nameTag in nameTags)
            if (nameTag != null && !nameTag.gameObject.activeSelf) { nameTag.gameObject.SetActive(true); return nameTag; }
        NameTagUi created = nameTagPrefab != null ? Instantiate(nameTagPrefab, transform, false) : new GameObject("Name tag").AddComponent<NameTagUi>();
        nameTags.Add(created);
        return created;
    }
}

public class LockOnTargetUi : MonoBehaviour
{
}

public class LockOnTargetUiManager : SingletonBehaviour<LockOnTargetUiManager>
{
    [SerializeField] LockOnTargetUi targetUiPrefab;
    readonly List<LockOnTargetUi> targetUis = new List<LockOnTargetUi>();

    public static LockOnTargetUi GetUnusedTarget() => HasInstance ? Instance.GetUnusedTargetUi() : null;

    LockOnTargetUi GetUnusedTargetUi()
    {
        foreach (LockOnTargetUi ui in targetUis)
            if (ui != null && !ui.gameObject.activeSelf) { ui.gameObject.SetActive(true); return ui; }
        LockOnTargetUi created = targetUiPrefab != null ? Instantiate(targetUiPrefab, transform, false) : new GameObject("Lock-on target").AddComponent<LockOnTargetUi>();
        targetUis.Add(created);
        return created;
    }
}

public class InfoFeedMessage : MonoBehaviour
{
    public string Text;
}

public class InfoFeed : SingletonBehaviour<InfoFeed>
{
    [SerializeField] InfoFeedMessage messagePrefab;
    readonly List<InfoFeedMessage> messages = new List<InfoFeedMessage>();

    public static void ShowMessage(string text)
    {
        if (HasInstance) Instance.GetUnusedMessage().Text = text;
    }

    InfoFeedMessage GetUnusedMessage()
    {
        foreach (InfoFeedMessage message in messages)
            if (message != null && !message.gameObject.activeSelf) { message.gameObject.SetActive(true); return message; }
        InfoFeedMessage created = messagePrefab != null ? Instantiate(messagePrefab, transform, false) : new GameObject("Info feed message").AddComponent<InfoFeedMessage>();
        messages.Add(created);
        return created;
    }
}

public class HoleProgressBarPlayerEntryUi : MonoBehaviour
{
    public PlayerInfo Player;
    public int Strokes;
}

public class HoleProgressBarUi : SingletonBehaviour<HoleProgressBarUi>
{
    [SerializeField] HoleProgressBarPlayerEntryUi playerEntryPrefab;
    readonly List<HoleProgressBarPlayerEntryUi> entries = new List<HoleProgressBarPlayerEntryUi>();

    public static void IncrementStrokes()
    {
        if (!HasInstance || GameManager.LocalPlayerInfo == null) return;
        foreach (HoleProgressBarPlayerEntryUi entry in Instance.entries)
            if (entry != null && entry.gameObject.activeSelf && entry.Player == GameManager.LocalPlayerInfo) { entry.Strokes++; return; }
        Instance.AddPlayerEntry(GameManager.LocalPlayerInfo).Strokes++;
    }

    public HoleProgressBarPlayerEntryUi AddPlayerEntry(PlayerInfo player)
    {
        HoleProgressBarPlayerEntryUi entry = GetUnusedPlayerEntry();
        entry.Player = player;
        entry.Strokes = 0;
        return entry;

        HoleProgressBarPlayerEntryUi GetUnusedPlayerEntry()
        {
            foreach (HoleProgressBarPlayerEntryUi existing in entries)
                if (existing != null && !existing.gameObject.activeSelf) { existing.gameObject.SetActive(true); return existing; }
            HoleProgressBarPlayerEntryUi created = playerEntryPrefab != null ? Instantiate(playerEntryPrefab, transform, false)
                : new GameObject("Player entry").AddComponent<HoleProgressBarPlayerEntryUi>();
            entries.Add(created);
            return created;
        }
    }
}

public class HudManager : SingletonBehaviour<HudManager>
{
}
