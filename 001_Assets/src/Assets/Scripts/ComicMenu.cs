/*
 * Starts the network session chosen earlier in the connection menu when the player continues past
 * the comic. ContinueGame reads the static choice from ConnectionMenu and checks that a
 * NetworkManager with a UnityTransport exists. It then calls StartHost or StartClient, both using
 * the same port. A successful start clears the pending choice. On the host, LoadGame runs once the
 * server is up and moves every peer into the Game scene through the network scene manager.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

public class ComicMenu : MonoBehaviour
{
    private const ushort Port = 7777;

    private bool isStarting;

    public void ContinueGame()
    {
        // Repeat presses are ignored while a start is in progress; the flag is reset only when a
        // start call fails.
        if (isStarting)
            return;

        if (!ConnectionMenu.HasPendingConnection)
        {
            Debug.LogError("Не выбран режим подключения!");
            return;
        }

        NetworkManager manager = NetworkManager.Singleton;

        if (manager == null)
        {
            Debug.LogError("NetworkManager не найден!");
            return;
        }

        UnityTransport transport =
            manager.GetComponent<UnityTransport>();

        if (transport == null)
        {
            Debug.LogError("UnityTransport не найден!");
            return;
        }

        isStarting = true;

        if (ConnectionMenu.IsHost)
            StartHost(manager, transport);
        else
            StartClient(manager, transport);
    }

    private void StartHost(
        NetworkManager manager,
        UnityTransport transport)
    {
        transport.SetConnectionData(
            "127.0.0.1",
            Port,
            "0.0.0.0");

        // Removing before adding leaves exactly one LoadGame subscription, even after an earlier
        // failed start.
        manager.OnServerStarted -= LoadGame;
        manager.OnServerStarted += LoadGame;

        bool started = manager.StartHost();

        if (!started)
        {
            manager.OnServerStarted -= LoadGame;

            isStarting = false;

            Debug.LogError("Не удалось запустить Host!");

            return;
        }

        ConnectionMenu.ClearPendingConnection();
    }

    private void StartClient(
        NetworkManager manager,
        UnityTransport transport)
    {
        transport.SetConnectionData(
            ConnectionMenu.TargetIP,
            Port);

        bool started = manager.StartClient();

        if (!started)
        {
            isStarting = false;

            Debug.LogError("Не удалось запустить Client!");

            return;
        }

        ConnectionMenu.ClearPendingConnection();
    }

    private void LoadGame()
    {
        NetworkManager manager = NetworkManager.Singleton;

        manager.OnServerStarted -= LoadGame;

        manager.SceneManager.LoadScene(
            "Game",
            UnityEngine.SceneManagement.LoadSceneMode.Single);
    }
}
