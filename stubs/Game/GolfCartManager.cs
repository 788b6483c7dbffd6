// Stand-in for the game: GolfCartManager, the server's register of live golf carts and its cart limit.
using System.Collections.Generic;

public class GolfCartManager : SingletonBehaviour<GolfCartManager>
{
    [UnityEngine.SerializeField] int maxGolfCartCount = 8;
    readonly Dictionary<GolfCartInfo, int> golfCartIndices = new Dictionary<GolfCartInfo, int>();
    int nextIndex;

    public int GolfCartCount => golfCartIndices.Count;
    public bool CanSpawnGolfCart => golfCartIndices.Count < maxGolfCartCount;

    public void ServerRegister(GolfCartInfo cart)
    {
        if (cart != null && !golfCartIndices.ContainsKey(cart)) golfCartIndices.Add(cart, nextIndex++);
    }

    public void ServerDeregister(GolfCartInfo cart)
    {
        if (cart != null) golfCartIndices.Remove(cart);
    }
}
