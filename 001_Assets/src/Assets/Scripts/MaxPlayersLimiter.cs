/*
 * Limits a session to two connections by hooking the NetworkManager's connection approval
 * callback. A request is approved, with a player object, only while fewer than two clients are
 * connected, and it is answered immediately rather than left pending.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkManager))]
public class MaxPlayersLimiter : MonoBehaviour
{
    private const int MaxPlayers = 2;

    private NetworkManager manager;

    private void Awake()
    {
        manager = GetComponent<NetworkManager>();

        manager.ConnectionApprovalCallback +=
            ApprovalCheck;
    }

    private void ApprovalCheck(
        NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response)
    {
        int playersCount =
            manager.ConnectedClientsIds.Count;

        // Example: with one connected client the count is 1 and the request is approved; with two
        // connected, it is refused.
        response.Approved =
            playersCount < MaxPlayers;

        response.CreatePlayerObject =
            response.Approved;

        response.Pending = false;
        Debug.Log(
    response.Approved
    ? "Игрок допущен."
    : "Сервер заполнен.");
    }


    private void OnDestroy()
    {
        if (manager != null)
        {
            manager.ConnectionApprovalCallback -=
                ApprovalCheck;
        }
    }
}
