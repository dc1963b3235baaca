// Stand-in for the game's cruiser (VehicleController): a transform with solid colliders and the
// magnet flag.
using UnityEngine;
using Unity.Netcode;

public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
    public Collider[] Colliders => GetComponentsInChildren<Collider>();
}
