// Stand-in for the game: TextChatManager (chat messages over the network), TextChatUi (the chat log), PlayerNameManager, PauseMenu.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class TextChatManager : SingletonNetworkBehaviour<TextChatManager>
{
    public static void SendChatMessage(string message)
    {
        if (!HasInstance || string.IsNullOrWhiteSpace(message)) return;
        Instance.CmdSendMessage(message, GameManager.LocalPlayerInfo);
    }

    /// <summary>
    /// Unlike Mirror's weaved command and client RPC, which travel to the server and then to each
    /// client, these stub calls run the bodies directly in the same process.
    /// </summary>
    public void CmdSendMessage(string message, PlayerInfo sender) => UserCode_CmdSendMessage__String__PlayerInfo(message, sender);

    protected void UserCode_CmdSendMessage__String__PlayerInfo(string message, PlayerInfo sender) => RpcDisplayMessage(message, sender);

    public void RpcDisplayMessage(string message, PlayerInfo sender) => UserCode_RpcDisplayMessage__String__PlayerInfo(message, sender);

    protected void UserCode_RpcDisplayMessage__String__PlayerInfo(string message, PlayerInfo sender)
    {
        string name = sender != null && sender.PlayerId != null ? sender.PlayerId.PlayerName : null;
        TextChatUi.ShowMessage(string.IsNullOrEmpty(name) ? message : name + ": " + message);
    }
}

public class TextChatUi : MonoBehaviour
{
    public static readonly List<string> Messages = new List<string>();

    public static void ShowMessage(string message)
    {
        Messages.Add(message);
        Debug.Log("[Chat] " + message);
    }
}

public static class PlayerNameManager
{
    public struct Name
    {
        public string rawName;
    }

    public static Name GetPlayerName(ulong playerGuid, out bool unresolved)
    {
        unresolved = !GameManager.TryFindPlayerByGuid(playerGuid, out PlayerInfo player) || player.PlayerId == null;
        return new Name { rawName = unresolved ? string.Empty : player.PlayerId.PlayerName };
    }
}

public class PauseMenu : MonoBehaviour
{
    public static bool IsPaused { get; set; }
}
