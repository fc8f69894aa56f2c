/*
 * Makes each trash piece drift upward with gravity off, starting from a single upward impulse the
 * server applies at spawn. On the server, it knocks back any player it hits with a push based on
 * its own speed before the collision.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(NetworkObject))]
public class Trash : NetworkBehaviour
{
    [Header("Trash")]
    [SerializeField] private TrashType trashType;

    [Header("Movement")]
    [SerializeField] private float upwardForce = 2f;

    [Header("Knockback")]
    [SerializeField] private float knockbackMultiplier = 2f;
    [SerializeField] private float maxKnockbackForce = 20f;
    private Rigidbody rb;
    private Vector3 lastVelocity;

    public TrashType Type => trashType;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
    }

    public override void OnNetworkSpawn()
    {
        if (!IsServer)
            return;

        rb.useGravity = false;

        rb.AddForce(Vector3.up * upwardForce, ForceMode.Impulse);
    }

    private void FixedUpdate()
    {
        lastVelocity = rb.linearVelocity; // the velocity before a collision rebounds it
    }
    /// <summary>
    /// Force is speed times knockbackMultiplier, capped at maxKnockbackForce. At a speed of 6, the
    /// force is 12. At a speed of 15, it is 30, capped to 20. Hits slower than 0.1 are ignored.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (!IsServer)
            return;

        PlayerMovement player = collision.collider.GetComponentInParent<PlayerMovement>();

        if (player == null)
            return;

        Vector3 hitVelocity = lastVelocity;

        if (hitVelocity.sqrMagnitude < 0.01f)
            return;

        float force = Mathf.Min(
            hitVelocity.magnitude * knockbackMultiplier,
            maxKnockbackForce
        );

        player.ApplyKnockbackRpc(hitVelocity.normalized * force);
    }
}
