/*
 * Stores the player's host-or-join choice in static properties that outlive the load of the Comic
 * scene. ComicMenu reads them there and clears the pending flag once a connection starts.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

public class ConnectionMenu : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField ipInput;

    public static bool IsHost
    {
        get;
        private set;
    }

    public static string TargetIP
    {
        get;
        private set;
    }

    public static bool HasPendingConnection
    {
        get;
        private set;
    }

    public void CreateHost()
    {
        IsHost = true;
        TargetIP = null;
        HasPendingConnection = true;

        SceneManager.LoadScene("Comic");
    }

    public void JoinGame()
    {
        // The address is trimmed so stray spaces are not passed to the transport. An empty result
        // logs an error and keeps the current scene.
        string ip = ipInput.text.Trim();

        if (string.IsNullOrWhiteSpace(ip))
        {
            Debug.LogError(
                "Введите IP-адрес хоста!");

            return;
        }

        IsHost = false;
        TargetIP = ip;
        HasPendingConnection = true;

        SceneManager.LoadScene("Comic");
    }

    public static void ClearPendingConnection()
    {
        HasPendingConnection = false;
        TargetIP = null;
    }
}
