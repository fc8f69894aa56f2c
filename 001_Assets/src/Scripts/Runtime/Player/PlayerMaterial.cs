using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Assigns player-specific materials on all renderers based on ownership.
/// Client 0 (host) gets first material, Client 1 gets second material.
/// </summary>
public class PlayerMaterial : NetworkBehaviour
{
    [Header("Materials")]
    [SerializeField] private Material firstPlayerMaterial;
    [SerializeField] private Material secondPlayerMaterial;

    [Header("Renderers")]
    [SerializeField] private Renderer[] playerRenderers;

    /// <inheritdoc/>
    public override void OnNetworkSpawn()
    {
        // OwnerClientId 0 = Host, OwnerClientId 1 = Client
        Material materialToApply = OwnerClientId == 0 ? firstPlayerMaterial : secondPlayerMaterial;

        foreach (Renderer renderer in playerRenderers)
        {
            if (renderer != null)
            {
                // This runs on every peer, so all see the same colours. sharedMaterial avoids
                // creating a material instance per renderer.
                renderer.sharedMaterial = materialToApply;
            }
        }
    }
}
