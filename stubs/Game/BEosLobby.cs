// Stand-in for the game: BEosLobby, BEosLobbyManager and BEosAttribute (the game's wrapper of an Epic Online Services lobby and its attributes).
using System.Collections.Generic;
using Epic.OnlineServices.Lobby;

public struct BEosAttribute
{
    public string Key;
    public object Value;
    public LobbyAttributeVisibility Visibility;

    public BEosAttribute(string key, bool value, LobbyAttributeVisibility visibility) { Key = key; Value = value; Visibility = visibility; }
    public BEosAttribute(string key, string value, LobbyAttributeVisibility visibility) { Key = key; Value = value; Visibility = visibility; }
}

public class BEosLobby
{
    public string Id;
    public string OwnerUserId;
    public string CurrentUserId;
    public readonly Dictionary<string, BEosAttribute> Attributes = new Dictionary<string, BEosAttribute>();

    public bool IsValid() => !string.IsNullOrEmpty(Id);
    public bool IsCurrentUserOwner() => IsValid() && OwnerUserId == CurrentUserId;
    public void SetLobbyAttribute(BEosAttribute attribute) => Attributes[attribute.Key] = attribute;
}

public static class BEosLobbyManager
{
    public static BEosLobby CurrentLobby { get; set; } = new BEosLobby();
}
