/*
 * Returns to the main menu after the game ends. Any running session is shut down and the
 * NetworkManager object is destroyed before the menu scene loads.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

public class FinalMenu : MonoBehaviour
{
    [SerializeField]
    private string mainMenuSceneName = "MainMenu";

    public void ReturnToMainMenu()
    {
        if (NetworkManager.Singleton != null)
        {
            if (NetworkManager.Singleton.IsListening)
            {
                NetworkManager.Singleton.Shutdown();
            }

            Destroy(
                NetworkManager.Singleton.gameObject);
        }

        SceneManager.LoadScene(mainMenuSceneName);
    }
}
