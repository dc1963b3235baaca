// Stand-in for the game's cruiser (VehicleController): a transform whose solid child colliders
// give its bounds, and the flag set while the ship's magnet holds it.
using UnityEngine;
using Unity.Netcode;

public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
}
