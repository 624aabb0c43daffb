// Stand-ins for the game's own classes: the local player, the grabber, the items and SemiFunc.
using Photon.Pun;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public bool Crouching;
    public float EnergyCurrent;
    public float EnergyStart = 100f;

    // The game's own frame has nothing here; the plug-in's Harmony postfix runs after it.
    private void FixedUpdate()
    {
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhysGrabber physGrabber;
    // Each game in the example has only its own local player.
    private bool isLocal = true;
}

public class PhysGrabber : MonoBehaviour
{
    private PhysGrabObject grabbedPhysGrabObject;

    // Grabs the object; null lets go.
    public void Grab(PhysGrabObject target)
    {
        grabbedPhysGrabObject = target;
    }
}

public class PhysGrabObject : MonoBehaviour
{
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife;
    public int batteryBars;

    // Adds at most up to 100 and returns what was added.
    public float ReceiveCharge(float amount)
    {
        float added = Mathf.Min(amount, 100f - batteryLife);
        batteryLife += added;
        return added;
    }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer()
    {
        return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    }
}
