/*
 * Main-menu button handler that closes the application through Application.Quit.
 */
using UnityEngine;

public class MainMenu : MonoBehaviour
{
    public void QuitGame()
    {
        Application.Quit();
    }
}
