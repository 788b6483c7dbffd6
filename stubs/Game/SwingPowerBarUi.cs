// Stand-in for the game: swing HUD (SwingPowerBarUi with its shake, SwingPitchUi, SpeedBoostWheelUi).
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SwingPowerBarUi : SingletonBehaviour<SwingPowerBarUi>
{
    private Image powerFill;
    private Image overchargeFill;
    private RectTransform powerLevel;
    private TextMeshProUGUI powerLabel;
    private bool isShaking;

    protected override void Awake()
    {
        base.Awake();
        GameObject Child(string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            return go;
        }
        if (powerFill == null) powerFill = Child("Power Fill").AddComponent<Image>();
        if (overchargeFill == null) overchargeFill = Child("Overcharge Fill").AddComponent<Image>();
        if (powerLevel == null) powerLevel = (RectTransform)Child("Power Level").transform;
        if (powerLabel == null) powerLabel = Child("Power Label").AddComponent<TextMeshProUGUI>();
    }

    private void Update()
    {
        PlayerGolfer golfer = GameManager.LocalPlayerAsGolfer;
        float power = golfer != null ? golfer.SwingNormalizedPower : 0f;
        powerFill.transform.localScale = new Vector3(Mathf.Min(power, 1f), 1f, 1f);
        overchargeFill.transform.localScale = new Vector3(Mathf.Max(power - 1f, 0f), 1f, 1f);
        powerLabel.text = Mathf.RoundToInt(power * 100f) + "%";
        bool overcharged = power > 1f;
        if (overcharged && !isShaking) isShaking = true;
        else if (!overcharged && isShaking) StopShake();
    }

    private void StopShake()
    {
        isShaking = false;
        transform.DORotate(Vector3.zero, 0.1f, RotateMode.Fast);
    }
}

public class SwingPitchUi : SingletonBehaviour<SwingPitchUi>
{
}

public class SpeedBoostWheelUi : MonoBehaviour
{
}
