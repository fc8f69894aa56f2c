/*
 * Lets the owning client pick up, throw and submit networked items, with the server deciding what
 * the player holds. Update reads input only on the owner and starts a coroutine that sets
 * isPickingUp, sends a ServerRpc, then clears the flag after animationDelay. Each RPC checks the
 * server-written heldItem and distance, plays the "Take" or "Drop" trigger, and for throw and
 * submit waits animationDelay again before acting and clearing heldItem. SetNearbyBox and
 * RemoveNearbyBox choose the box a held item is submitted to. Input actions are enabled on owner
 * spawn and disabled on owner despawn.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Handles item pickup and throwing for a player.
/// </summary>
public class PlayerItemHandler : NetworkBehaviour
{
    [Header("References")]
    [SerializeField] private Transform hand;
    [SerializeField] private Camera playerCamera;
    [SerializeField] private GameObject interactPrompt;

    [Header("Animation")]
    [SerializeField] private Unity.Netcode.Components.NetworkAnimator networkAnimator;
    [SerializeField] private float animationDelay = 0.2f;

    [Header("Settings")]
    [SerializeField] private float pickupDistance = 2f;
    [SerializeField] private float throwForce = 15f;
    [SerializeField] private LayerMask pickupMask = ~0;

    [Header("Input")]
    [SerializeField] private InputActionReference pickupAction;
    [SerializeField] private InputActionReference throwAction;

    /// <summary>
    /// Only the server writes this, and every client can read it. A default reference means empty
    /// hands, because TryGet fails on it, so the owner uses the same check to choose between
    /// pickup, throw and submit.
    /// </summary>
    private NetworkVariable<NetworkObjectReference> heldItem = new NetworkVariable<NetworkObjectReference>(
        default,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// The box that a held item is submitted to when the pickup key is pressed. It is only set on
    /// the owner's instance.
    /// </summary>
    private TrashBox nearbyBox;
    /// <summary>
    /// A local busy flag shared by the pickup, throw and submit coroutines. While it is set, any
    /// new request is ignored until that request's animationDelay has passed.
    /// </summary>
    private bool isPickingUp;

    /// <summary>Gets the player's hand transform.</summary>
    public Transform Hand => hand;

    /// <inheritdoc/>
    public override void OnNetworkSpawn()
    {
        // Non-owner copies hide the prompt and never enable input, so only the owning client's
        // instance reacts to keys.
        if (!IsOwner)
        {
            if (interactPrompt != null)
            {
                interactPrompt.SetActive(false);
            }

            return;
        }

        pickupAction.action.Enable();
        throwAction.action.Enable();

        if (interactPrompt != null)
        {
            interactPrompt.SetActive(false);
        }
    }

    private void Update()
    {
        if (!IsOwner || PauseMenu.IsPaused)
        {
            return;
        }

        if (pickupAction.action.WasPressedThisFrame())
        {
            // The pickup key also submits when a box is in range and an item is held. Otherwise it
            // falls through to TryPickup, which returns at once if something is already held.
            if (nearbyBox != null && heldItem.Value.TryGet(out _))
            {
                TrySubmit();
            }
            else
            {
                TryPickup();
            }
        }

        if (throwAction.action.WasPressedThisFrame())
        {
            TryThrow();
        }
    }

    /// <summary>
    /// Sets the nearby trash box for submit interaction.
    /// </summary>
    /// <param name="box">The trash box.</param>
    public void SetNearbyBox(TrashBox box)
    {
        if (!IsOwner)
        {
            return;
        }

        nearbyBox = box;

        if (interactPrompt != null)
        {
            interactPrompt.SetActive(true);
        }
    }

    /// <summary>
    /// Removes the nearby trash box.
    /// </summary>
    /// <param name="box">The trash box leaving range.</param>
    public void RemoveNearbyBox(TrashBox box)
    {
        // The box must match the current one, so leaving a box that was already replaced by a
        // newer SetNearbyBox call keeps the newer box and its prompt.
        if (!IsOwner || nearbyBox != box)
        {
            return;
        }

        nearbyBox = null;

        if (interactPrompt != null)
        {
            interactPrompt.SetActive(false);
        }
    }

    private void TryPickup()
    {
        if (isPickingUp || heldItem.Value.TryGet(out _))
        {
            return;
        }

        // The ray starts at the camera and follows the view direction, up to pickupDistance. It
        // only hits layers in pickupMask, which defaults to all layers.
        if (!Physics.Raycast(playerCamera.transform.position, playerCamera.transform.forward, out RaycastHit hit, pickupDistance, pickupMask))
        {
            return;
        }

        // Searching from the hit collider up through its parents still finds the item when a child
        // collider was hit.
        TakeableObject takeable = hit.collider.GetComponentInParent<TakeableObject>();
        if (takeable == null)
        {
            return;
        }

        NetworkObject itemObject = takeable.GetComponent<NetworkObject>();
        StartCoroutine(PickupCoroutine(itemObject));
    }

    private System.Collections.IEnumerator PickupCoroutine(NetworkObject itemObject)
    {
        isPickingUp = true;

        if (networkAnimator != null)
        {
            networkAnimator.SetTrigger("Take");
        }

        yield return new WaitForSeconds(animationDelay);

        // The item may have been despawned during the delay. A null itemObject, where the item had
        // no NetworkObject, is also caught here.
        if (itemObject != null && itemObject.IsSpawned)
        {
            PickupServerRpc(new NetworkObjectReference(itemObject));
        }

        isPickingUp = false;
    }

    [ServerRpc]
    private void PickupServerRpc(NetworkObjectReference itemReference)
    {
        if (heldItem.Value.TryGet(out _))
        {
            return;
        }

        if (!itemReference.TryGet(out NetworkObject itemObject))
        {
            return;
        }

        // The server measures from the player's root position rather than the camera, with 0.5
        // slack. With pickupDistance of 2, for example, an item up to 2.5 away is accepted.
        if (Vector3.Distance(transform.position, itemObject.transform.position) > pickupDistance + 0.5f)
        {
            return;
        }

        TakeableObject takeable = itemObject.GetComponent<TakeableObject>();
        if (takeable == null || takeable.IsHeld)
        {
            return;
        }

        // Pickup can still refuse the item, so heldItem is set only if the item reports itself
        // held afterwards.
        takeable.Pickup(NetworkObject);

        if (takeable.IsHeld)
        {
            heldItem.Value = itemObject;
        }
    }

    private void TryThrow()
    {
        if (isPickingUp || !heldItem.Value.TryGet(out _))
        {
            return;
        }

        StartCoroutine(ThrowCoroutine());
    }

    private System.Collections.IEnumerator ThrowCoroutine()
    {
        isPickingUp = true;

        // Capture throw position NOW, before animation
        Vector3 throwPosition = hand.position;
        // The server normalizes this again, so this line only fixes the length of what is sent.
        Vector3 direction = playerCamera.transform.forward.normalized;

        // Tell server where to throw from
        ThrowServerRpc(throwPosition, direction);

        // Wait for animation
        yield return new WaitForSeconds(animationDelay);

        isPickingUp = false;
    }

    [ServerRpc]
    private void ThrowServerRpc(Vector3 throwPosition, Vector3 direction)
    {
        if (!heldItem.Value.TryGet(out NetworkObject itemObject))
        {
            return;
        }

        TakeableObject takeable = itemObject.GetComponent<TakeableObject>();
        if (takeable == null || !takeable.IsHeld)
        {
            return;
        }

        // A near-zero vector, with a length below about 0.03, has no usable direction and would
        // give a meaningless throw.
        if (direction.sqrMagnitude < 0.001f)
        {
            return;
        }

        direction.Normalize();

        // Trigger animation
        if (networkAnimator != null)
        {
            networkAnimator.SetTrigger("Drop");
        }

        // Delay the actual throw for animation
        StartCoroutine(ThrowAfterAnimation(takeable, itemObject, throwPosition, direction));
    }

    private System.Collections.IEnumerator ThrowAfterAnimation(
        TakeableObject takeable, NetworkObject itemObject, Vector3 throwPosition, Vector3 direction)
    {
        // The item may have been despawned or released while the animation played, so its state is
        // checked again before it is thrown.
        yield return new WaitForSeconds(animationDelay);

        if (itemObject == null || !itemObject.IsSpawned)
        {
            yield break;
        }

        if (!takeable.IsHeld)
        {
            yield break;
        }

        // Use captured throw position instead of current hand position
        takeable.Throw(throwPosition, direction, throwForce);
        // heldItem is cleared only after Throw runs. If the checks above fail, the server record
        // stays as it was.
        heldItem.Value = default;
    }

    private void TrySubmit()
    {
        if (isPickingUp || !heldItem.Value.TryGet(out _))
        {
            return;
        }

        if (nearbyBox == null)
        {
            return;
        }

        StartCoroutine(SubmitCoroutine(nearbyBox));
    }

    private System.Collections.IEnumerator SubmitCoroutine(TrashBox box)
    {
        isPickingUp = true;

        if (box != null && box.IsSpawned)
        {
            // If the box is gone, no RPC is sent, but the busy flag still blocks input for the
            // full delay.
            SubmitServerRpc(new NetworkObjectReference(box.NetworkObject));
        }

        // Wait for animation
        yield return new WaitForSeconds(animationDelay);

        isPickingUp = false;
    }

    [ServerRpc]
    private void SubmitServerRpc(NetworkObjectReference boxReference)
    {
        if (!heldItem.Value.TryGet(out NetworkObject itemObject))
        {
            return;
        }

        if (!boxReference.TryGet(out NetworkObject boxObject))
        {
            return;
        }

        TrashBox box = boxObject.GetComponent<TrashBox>();
        if (box == null)
        {
            return;
        }

        // The box range is a fixed 3 from the player's root and does not depend on pickupDistance.
        if (Vector3.Distance(transform.position, box.transform.position) > 3f)
        {
            return;
        }

        TakeableObject takeable = itemObject.GetComponent<TakeableObject>();
        if (takeable == null || !takeable.IsHeld)
        {
            return;
        }

        // Trigger animation
        if (networkAnimator != null)
        {
            networkAnimator.SetTrigger("Drop");
        }

        // Delay the actual submit for animation
        StartCoroutine(SubmitAfterAnimation(itemObject, takeable, box));
    }

    private System.Collections.IEnumerator SubmitAfterAnimation(
        NetworkObject itemObject, TakeableObject takeable, TrashBox box)
    {
        yield return new WaitForSeconds(animationDelay);

        if (itemObject == null || !itemObject.IsSpawned)
        {
            yield break;
        }

        if (!takeable.IsHeld || box == null || !box.IsSpawned)
        {
            yield break;
        }

        // The item is dropped from heldItem and despawned, with the destroy argument true, only
        // when ProcessItem accepts it. On false the item stays in hand.
        if (box.ProcessItem(itemObject))
        {
            heldItem.Value = default;
            itemObject.Despawn(true);
        }
    }

    /// <inheritdoc/>
    public override void OnNetworkDespawn()
    {
        // Non-owners never enabled these actions, so they have nothing to disable.
        if (!IsOwner)
        {
            return;
        }

        pickupAction.action.Disable();
        throwAction.action.Disable();
    }
}
