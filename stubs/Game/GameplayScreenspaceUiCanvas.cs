// Stand-in for the game: GameplayScreenspaceUiCanvas, the canvas that holds the in-play HUD.
using UnityEngine;

public class GameplayScreenspaceUiCanvas : SingletonBehaviour<GameplayScreenspaceUiCanvas>
{
    public static Canvas Canvas => HasInstance ? Instance.GetComponent<Canvas>() : null;
}
