// Stand-in for the game's own classes (not rebuilt): the three methods that the plugin patches,
// with empty bodies, since the plugin's postfixes are the work. NoInlining keeps a caller compiled
// before the patches went in from inlining the empty body past them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class RoundManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class StartOfRound : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { }
}

public class HUDManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats() { }
}
