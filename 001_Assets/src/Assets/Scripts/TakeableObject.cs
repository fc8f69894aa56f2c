/*
 * Makes a trash item something a player can carry and throw, with the server holding all
 * authority. Pickup and Throw run only on the server and change two server-written network
 * variables: whether the item is held, and by whom. Every peer reacts through change callbacks.
 * When held, the item disables its colliders and moves its visual root under the holder's hand,
 * found through PlayerItemHandler.Hand. When released, it returns the visual to itself and briefly
 * ignores collisions with the last holder so the throw clears the thrower.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(Trash))]
public class TakeableObject : NetworkBehaviour
{
    [Header("Visual")]
    [SerializeField] private Transform visualRoot;
    [SerializeField] private Vector3 heldLocalPosition;
    [SerializeField] private Vector3 heldLocalRotation;

    private NetworkVariable<bool> isHeld = new NetworkVariable<bool>(
        false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    /// <summary>
    /// Keeps the last holder after a throw, which IgnoreHolderCollision relies on when the item is
    /// released.
    /// </summary>
    private NetworkVariable<NetworkObjectReference> holderReference = new NetworkVariable<NetworkObjectReference>(
        default,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );

    private Rigidbody rb;
    /// <summary>
    /// Includes colliders on children. Entries are null-checked later in case any are destroyed.
    /// </summary>
    private Collider[] colliders;
    /// <summary>
    /// Saved local pose of visualRoot, restored whenever the item is not held or is despawned.
    /// </summary>
    private Vector3 originalVisualPosition;
    private Quaternion originalVisualRotation;
    private Vector3 originalVisualScale;

    public bool IsHeld => isHeld.Value;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        colliders = GetComponentsInChildren<Collider>();

        if (visualRoot != null)
        {
            originalVisualPosition = visualRoot.localPosition;
            originalVisualRotation = visualRoot.localRotation;
            originalVisualScale = visualRoot.localScale;
        }
    }

    public override void OnNetworkSpawn()
    {
        isHeld.OnValueChanged += OnHeldChanged;
        holderReference.OnValueChanged += OnHolderChanged;

        // Applies the current state immediately, so late joiners see an item that is already held.
        // When the item is not held and no holder is set, IgnoreHolderCollision finds no holder
        // and returns.
        ApplyHeldState(isHeld.Value);
    }

    /// <summary>
    /// The call is ignored when not on the server, when the item is already held, or when there is
    /// no visual to attach. The holder is set before the flag, and both change callbacks call
    /// UpdateVisualParent, so whichever update arrives last places the visual.
    /// </summary>
    public void Pickup(NetworkObject holder)
    {
        if (!IsServer || IsHeld || visualRoot == null)
            return;

        holderReference.Value = holder;
        isHeld.Value = true;
    }

    public void Throw(Vector3 position, Vector3 direction, float force)
    {
        if (!IsServer || !IsHeld)
            return;

        // Directions shorter than about 0.03 cannot be normalized reliably, so the throw is
        // refused and the item stays held.
        if (direction.sqrMagnitude < 0.001f)
            return;

        direction.Normalize();

        // Placing the item 0.8 units along the throw direction moves it away from the thrower
        // before it becomes solid again.
        rb.position = position + direction * 0.8f;

        isHeld.Value = false;

        // The body is made dynamic and its velocity reset right here, so the impulse acts on a
        // body at rest.
        rb.isKinematic = false;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        rb.AddForce(direction * force, ForceMode.Impulse);
        rb.WakeUp();
    }

    private void OnHeldChanged(bool oldValue, bool newValue)
    {
        ApplyHeldState(newValue);
    }

    private void OnHolderChanged(NetworkObjectReference oldValue, NetworkObjectReference newValue)
    {
        UpdateVisualParent();
    }

    private void ApplyHeldState(bool held)
    {
        // Only the server changes the body's physics, while every peer toggles the colliders and
        // the visual.
        if (IsServer)
        {
            rb.isKinematic = held;

            if (held)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        foreach (Collider col in colliders)
        {
            if (col != null)
                col.enabled = !held;
        }

        UpdateVisualParent();

        if (!held)
        {
            IgnoreHolderCollision();
        }
    }

    /// <summary>
    /// When held, the visual is attached to the hand at heldLocalPosition and heldLocalRotation, at
    /// one tenth scale. If the holder reference, its PlayerItemHandler or its hand cannot be
    /// resolved, the visual stays where it is. When not held, the visual goes back under this
    /// object with its saved pose.
    /// </summary>
    private void UpdateVisualParent()
    {
        if (visualRoot == null)
            return;

        if (isHeld.Value)
        {
            if (!holderReference.Value.TryGet(out NetworkObject holderObject))
                return;

            PlayerItemHandler handler = holderObject.GetComponent<PlayerItemHandler>();

            if (handler == null || handler.Hand == null)
                return;

            Transform hand = handler.Hand;

            if (visualRoot.parent != hand)
                visualRoot.SetParent(hand, false);

            visualRoot.localPosition = heldLocalPosition;
            visualRoot.localRotation = Quaternion.Euler(heldLocalRotation);
            visualRoot.localScale = Vector3.one * 0.1f;
        }
        else
        {
            if (visualRoot.parent != transform)
                visualRoot.SetParent(transform, false);

            visualRoot.localPosition = originalVisualPosition;
            visualRoot.localRotation = originalVisualRotation;
            visualRoot.localScale = originalVisualScale;
        }
    }

    /// <summary>
    /// Ignores every pairing of this item's colliders with the holder's colliders, then restores
    /// them after 0.3 seconds, so the item does not collide with the thrower right after release.
    /// </summary>
    private void IgnoreHolderCollision()
    {
        if (!holderReference.Value.TryGet(out NetworkObject holderObject))
            return;

        Collider[] holderColliders = holderObject.GetComponentsInChildren<Collider>();

        foreach (Collider trashCollider in colliders)
        {
            if (trashCollider == null)
                continue;

            foreach (Collider holderCollider in holderColliders)
            {
                if (holderCollider == null)
                    continue;

                Physics.IgnoreCollision(trashCollider, holderCollider, true);
            }
        }

        StartCoroutine(RestoreHolderCollision(holderColliders));
    }

    private System.Collections.IEnumerator RestoreHolderCollision(Collider[] holderColliders)
    {
        yield return new WaitForSeconds(0.3f);

        foreach (Collider trashCollider in colliders)
        {
            if (trashCollider == null)
                continue;

            foreach (Collider holderCollider in holderColliders)
            {
                if (holderCollider == null)
                    continue;

                Physics.IgnoreCollision(trashCollider, holderCollider, false);
            }
        }
    }

    /// <summary>
    /// Reparents the visual back to this object so it is not left under a player's hand, and
    /// removes the callbacks added in OnNetworkSpawn.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (visualRoot != null)
        {
            visualRoot.SetParent(transform, false);
            visualRoot.localPosition = originalVisualPosition;
            visualRoot.localRotation = originalVisualRotation;
            visualRoot.localScale = originalVisualScale;
        }

        isHeld.OnValueChanged -= OnHeldChanged;
        holderReference.OnValueChanged -= OnHolderChanged;
    }
}
