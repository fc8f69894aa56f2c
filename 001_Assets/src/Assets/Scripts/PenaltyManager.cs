/*
 * Tracks the shared penalty count and decides how a round ends. The count lives in a
 * server-written network variable. Every peer shows it by enabling that many penalty images and
 * plays a sound on each change. The server ends the game on the eighth penalty, on Win, or when
 * roundDuration seconds have passed since spawn. Each ending sends a client RPC that shuts down
 * networking and loads the matching scene, and the gameOver flag makes the first ending the only
 * one.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(NetworkObject))]
public class PenaltyManager : NetworkBehaviour
{
    [Header("UI")]
    [SerializeField]
    private Image[] penaltyImages;
    
    [Header("Penalty Sound")]
    [SerializeField]
    private AudioSource penaltyAudioSource;

    [SerializeField]
    private AudioClip penaltySound;

    [Header("Game Over")]
    [SerializeField]
    private string loseSceneName = "LoseScene";

    [SerializeField]
    private string winSceneName = "WIN";

    [Header("Timer")]
    [SerializeField]
    private float roundDuration = 1800f;

    [SerializeField]
    private string noWinSceneName = "NoWin";

    private readonly NetworkVariable<int> penaltyCount =
        new NetworkVariable<int>(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server game time at spawn, which Update uses to measure the round; it is set only on the
    /// server.
    /// </summary>
    private double roundStartTime;

    private bool gameOver;

    public static PenaltyManager Instance
    {
        get;
        private set;
    }

    private void Awake()
    {
        // Set in Awake rather than on spawn, and cleared only in OnNetworkDespawn.
        Instance = this;
    }

    public override void OnNetworkSpawn()
    {
        penaltyCount.OnValueChanged +=
            OnPenaltyChanged;

        UpdateUI(penaltyCount.Value);

        if (IsServer)
        {
            roundStartTime = Time.timeAsDouble;
        }
    }

    private void Update()
    {
        if (!IsServer)
            return;

        if (gameOver)
            return;

        // Example: with the default 1800 seconds, the no-win scene loads once 30 minutes of game
        // time have passed on the server.
        if (
            Time.timeAsDouble -
            roundStartTime >=
            roundDuration)
        {
            EndGame(
                noWinSceneName);
        }
    }

    public void AddPenalty()
    {
        if (!IsServer)
            return;

        if (gameOver)
            return;

        penaltyCount.Value++;

        // The eighth penalty loads the lose scene; later calls return early on gameOver.
        if (penaltyCount.Value >= 8)
        {
            EndGame(loseSceneName);
        }
    }

    public void Win()
    {
        if (!IsServer)
            return;

        if (gameOver)
            return;

        EndGame(winSceneName);
    }

    private void EndGame(
        string sceneName)
    {
        if (gameOver)
            return;

        gameOver = true;

        // Client RPCs also run on the host, so the host shuts down and loads the scene as well.
        LoadSceneClientRpc(sceneName);
    }

    private void OnPenaltyChanged(
        int oldValue,
        int newValue)
    {
        UpdateUI(newValue);
        if (penaltyAudioSource != null &&
    penaltySound != null)
        {
            penaltyAudioSource.PlayOneShot(
                penaltySound);
        }
    }

    private void UpdateUI(int count)
    {
        if (penaltyImages == null)
            return;

        for (
            int i = 0;
            i < penaltyImages.Length;
            i++)
        {
            if (penaltyImages[i] != null)
            {
                // Example: with a count of 3 and five images, images 0 to 2 are enabled and images
                // 3 and 4 are hidden.
                penaltyImages[i].enabled =
                    i < count;
            }
        }
    }

    [ClientRpc]
    private void LoadSceneClientRpc(
        string sceneName)
    {
        if (NetworkManager.Singleton != null &&
            NetworkManager.Singleton
                .IsListening)
        {
            NetworkManager.Singleton
                .Shutdown();
        }

        SceneManager.LoadScene(
            sceneName);
    }

    public override void OnNetworkDespawn()
    {
        penaltyCount.OnValueChanged -=
            OnPenaltyChanged;

        if (Instance == this)
            Instance = null;
    }
}
