// Stand-in for the game's own types that the plug-in finds by name and hooks, not the game:
// the fields the plug-in reads and the methods it hooks, each hooked one marked NoInlining so
// that Harmony's postfixes always run. Global namespace, as the game has them.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public string enemyName;

    // The stand-in has no prefabs: an enemy takes its GameObject's name as its internal name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => enemyName = enemyName ?? name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class EnemyHunter : MonoBehaviour
{
    public Sound soundShoot = new Sound();
    public Sound soundShootGlobal = new Sound();
    public Photon.Pun.PhotonView photonView;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC() { }
}

public class EnemyBombThrowerHead : MonoBehaviour
{
    public Sound soundLaugh = new Sound();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

// An enemy's melee behaviour, in its children: an attack-named sound beside a non-attack one.
public class EnemyMelee : MonoBehaviour
{
    public Sound soundAttack = new Sound();
    public Sound soundHurt = new Sound();
}

public class Sound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(Vector3 position) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing) { }
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
}

public static class SemiFunc
{
    // The stand-in camera is the local player's and looks along +z: a point is on screen when it
    // lies ahead of the local player.
    public static bool OnScreen(Vector3 position, float paddingWidth, float paddingHeight)
    {
        var local = Object.FindObjectsOfType(typeof(PlayerAvatar)).Cast<PlayerAvatar>().FirstOrDefault(p => p.isLocal);
        return local != null && position.z > local.transform.position.z;
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
    }

    // The network's clock in milliseconds, the same on every client; the host sets it as the
    // server would, and 0 stands for no connection.
    public static class PhotonNetwork
    {
        public static int ServerTimestamp { get; set; }
    }
}
