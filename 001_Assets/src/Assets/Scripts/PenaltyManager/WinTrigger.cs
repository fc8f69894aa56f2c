/*
 * Detects the locally owned player entering this trigger and asks the server for a win. The server
 * rechecks that the sender owns that player object and that the player overlaps a trigger collider
 * here before calling PenaltyManager.Instance.Win().
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class WinTrigger : NetworkBehaviour
{
    void OnTriggerEnter(Collider other)
    {
        if (!IsSpawned)
            return;

        PlayerMovement pm = other.GetComponentInParent<PlayerMovement>();

        // Each client reports only its own player, so other players' copies entering the trigger
        // send nothing.
        if (pm == null || !pm.IsOwner)
            return;

        NetworkObject playerNetworkObject = pm.GetComponent<NetworkObject>();

        if (playerNetworkObject == null || !playerNetworkObject.IsSpawned)
            return;

        WinServerRpc(playerNetworkObject);
    }

    [ServerRpc(RequireOwnership = false)]
    private void WinServerRpc(NetworkObjectReference playerReference,
        ServerRpcParams rpcParams = default)
    {
        if (!playerReference.TryGet(out NetworkObject playerObject))
            return;

        // Make sure this NetworkObject is really the sender's player.
        if (playerObject.OwnerClientId != rpcParams.Receive.SenderClientId)
            return;

        // The player must actually be in the goal zone as the server sees it.
        if (playerObject.GetComponent<PlayerMovement>() == null || !IsInsideZone(playerObject))
            return;

        if (PenaltyManager.Instance != null)
        {
            PenaltyManager.Instance.Win();
        }
    }

    private bool IsInsideZone(NetworkObject playerObject)
    {
        Collider[] zoneColliders = GetComponentsInChildren<Collider>();
        Collider[] playerColliders = playerObject.GetComponentsInChildren<Collider>();

        foreach (Collider zone in zoneColliders)
        {
            // Only trigger colliders count as the goal zone; solid child colliders are skipped.
            if (!zone.isTrigger) continue;

            foreach (Collider playerCollider in playerColliders)
            {
                // Compares world-space axis-aligned boxes rather than exact shapes; any one
                // overlapping pair is enough.
                if (playerCollider.bounds.Intersects(zone.bounds))
                    return true;
            }
        }

        return false;
    }
}
