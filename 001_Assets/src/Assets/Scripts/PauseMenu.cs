/*
 * Local pause overlay and exit path for an in-game scene. Escape toggles between Pause, which
 * shows the panel and frees the cursor, and Resume, which hides the panel and locks the cursor
 * again. The static IsPaused flag exposes this state to other scripts. ReturnToMainMenu sets
 * isLeaving, which blocks any further pausing or resuming. A coroutine then shuts down the network
 * session, waits until it stops listening and loads the first scene in the build list.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Unity.Netcode;

public class PauseMenu : MonoBehaviour
{
    [Header("UI")]
    [SerializeField]
    private GameObject pausePanel;

    private bool isLeaving;

    public static bool IsPaused
    {
        get;
        private set;
    }

    private void Awake()
    {
        // Reset on load because the static flag outlives the previous scene's instance.
        IsPaused = false;

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }
    }

    private void Update()
    {
        if (isLeaving)
            return;

        if (Keyboard.current == null)
            return;

        if (Keyboard.current.escapeKey
            .wasPressedThisFrame)
        {
            if (IsPaused)
            {
                Resume();
            }
            else
            {
                Pause();
            }
        }
    }

    public void Pause()
    {
        if (isLeaving)
            return;

        if (IsPaused)
            return;

        IsPaused = true;

        if (pausePanel != null)
        {
            pausePanel.SetActive(true);
        }

        Cursor.lockState =
            CursorLockMode.None;

        Cursor.visible = true;
    }

    public void Resume()
    {
        if (!IsPaused)
            return;

        if (isLeaving)
            return;

        IsPaused = false;

        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        Cursor.lockState =
            CursorLockMode.Locked;

        Cursor.visible = false;
    }

    public void ReturnToMainMenu()
    {
        if (isLeaving)
            return;

        // isLeaving is set before the coroutine starts, so a second call or an Escape press during
        // shutdown does nothing.
        isLeaving = true;
        IsPaused = false;

        StartCoroutine(LeaveGame());
    }

    private IEnumerator LeaveGame()
    {
        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }

        Cursor.lockState =
            CursorLockMode.None;

        Cursor.visible = true;

        NetworkManager networkManager =
            NetworkManager.Singleton;

        if (networkManager != null &&
            networkManager.IsListening)
        {
            networkManager.Shutdown();
        }

        // Shutdown can finish over later frames, so the scene load waits until the manager stops
        // listening, checking once per frame.
        while (networkManager != null &&
            networkManager.IsListening)
        {
            yield return null;
        }

        SceneManager.LoadScene(0);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    private void OnDestroy()
    {
        // Cleared on destroy so a paused state does not carry into the next scene.
        IsPaused = false;
    }
}
