/*
 * Server-only trigger that pushes any touching player straight down with a fixed force through the
 * player's knockback RPC. On clients the trigger does nothing.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class LaserBlock : NetworkBehaviour
{
    [SerializeField]
    private float playerKnockbackForce = 30f;

    private void OnTriggerEnter(
        Collider other)
    {
        if (!IsServer)
            return;

        PlayerMovement player =
            other.GetComponentInParent<PlayerMovement>();

        if (player == null)
            return;

        player.ApplyKnockbackRpc(
            Vector3.down * playerKnockbackForce);
    }
}
