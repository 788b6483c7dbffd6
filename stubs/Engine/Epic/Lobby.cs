// Stand-in for Epic Online Services (Epic.OnlineServices.Lobby): the lobby attribute visibility the plug-in passes.
namespace Epic.OnlineServices.Lobby
{
    public enum LobbyAttributeVisibility { Public = 0, Private = 1 }
}
