/*
 * Server-side sorting gate for players and trash that pass through a trigger. Each player who
 * enters gets one penalty and a downward push, and is not penalised again until they leave. Each
 * spawned trash item is judged once by its type. The allowed type earns money, the special type
 * costs a penalty and removes the wall, and any other type adds a penalty on every second such
 * item. Every judged item is despawned. Money and penalties go through the MoneyManager and
 * PenaltyManager singletons.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
public class LaserWall : NetworkBehaviour
{
    [Header("Money")]
    [SerializeField]
    private int moneyPerCorrectTrash = 10;

    [Header("Player")]
    [SerializeField]
    private float playerKnockbackForce = 30f;

    [Header("Trash")]
    [SerializeField]
    private TrashType allowedTrashType;

    [SerializeField]
    private TrashType specialTrashType;

    /// <summary>
    /// Counts wrong non-special items since the last penalty; it is reset to 0 when it reaches 2.
    /// </summary>
    private int ordinaryWrongItems;
    private bool isDestroyed;

    /// <summary>
    /// Network ids of trash already judged, so an item that stays in the trigger over several
    /// physics steps is scored once.
    /// </summary>
    private readonly HashSet<ulong> processedItems =
        new HashSet<ulong>();

    /// <summary>
    /// Ids of players inside the trigger who have already been penalised. OnTriggerExit removes
    /// them, so a later entry is penalised again.
    /// </summary>
    private readonly HashSet<ulong> processedPlayers =
        new HashSet<ulong>();

    private void OnTriggerStay(
        Collider other)
    {
        if (!IsServer || isDestroyed)
            return;

        PlayerMovement player =
            other.GetComponentInParent<PlayerMovement>();

        // The player check returns early, so a collider under both a player and a trash parent
        // counts only as a player.
        if (player != null)
        {
            HandlePlayer(player);
            return;
        }

        Trash trash =
            other.GetComponentInParent<Trash>();

        if (trash != null)
        {
            HandleTrash(trash);
        }
    }

    private void OnTriggerExit(
        Collider other)
    {
        PlayerMovement player =
            other.GetComponentInParent<PlayerMovement>();

        if (player == null)
            return;

        NetworkObject networkObject =
            player.GetComponent<NetworkObject>();

        if (networkObject != null)
            processedPlayers.Remove(networkObject.NetworkObjectId);
    }

    private void HandlePlayer(
        PlayerMovement player)
    {
        NetworkObject networkObject =
            player.GetComponent<NetworkObject>();

        if (networkObject == null)
            return;

        ulong id =
            networkObject.NetworkObjectId;

        if (!processedPlayers.Add(id))
            return;

        AddPenalty();

        player.ApplyKnockbackRpc(
            Vector3.down * playerKnockbackForce);
    }

    private void HandleTrash(
        Trash trash)
    {
        NetworkObject networkObject =
            trash.GetComponent<NetworkObject>();

        if (networkObject == null)
            return;

        if (!networkObject.IsSpawned)
            return;

        ulong id =
            networkObject.NetworkObjectId;

        if (!processedItems.Add(id))
            return;

        Debug.Log(

            "LaserWall: предмет " +
            
            networkObject.name +

            ", " +

            "тип: " +
            trash.Type +

            ", разрешённый: " +
            allowedTrashType +

            ", " +

            "особый: " +
            specialTrashType

        );

        // The special check runs before the allowed one, so if both fields hold the same type, the
        // item counts as special.
        if (trash.Type == specialTrashType)
        {
            AddPenalty();
            networkObject.Despawn();
            DestroyWall();
            return;
        }

        if (trash.Type == allowedTrashType)
        {
            if (MoneyManager.Instance != null)
            {
                MoneyManager.Instance.AddMoney(
                    moneyPerCorrectTrash);
            }
            else
            {
                Debug.LogError(
                    "LaserWall: " +
                    "MoneyManager.Instance " +
                    "не найден!");
            }

            networkObject.Despawn();
            return;
        }

        // Example: the first wrong item raises the count to 1 with no penalty. The second raises
        // it to 2, adds one penalty and resets the count to 0.
        ordinaryWrongItems++;

        if (ordinaryWrongItems >= 2)
        {
            AddPenalty();
            ordinaryWrongItems = 0;
        }

        networkObject.Despawn();
    }

    private void AddPenalty()
    {
        if (PenaltyManager.Instance != null)
        {
            PenaltyManager.Instance.AddPenalty();
            return;
        }

        Debug.LogError(
            "LaserWall: " +
            "PenaltyManager.Instance " +
            "не найден!");
    }

    private void DestroyWall()
    {
        if (isDestroyed)
            return;

        isDestroyed = true;

        // Colliders are disabled before despawning so no further trigger callbacks reach this
        // wall; isDestroyed also makes OnTriggerStay return early.
        Collider[] colliders =
            GetComponents<Collider>();

        foreach (Collider collider in colliders)
        {
            collider.enabled = false;
        }

        // Despawn(false) ends the network object without destroying the GameObject, which the next
        // line then destroys.
        NetworkObject.Despawn(false);

        Destroy(gameObject);
    }
}
