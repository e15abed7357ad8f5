using UnityEngine;

/// <summary>
/// Keeps the game mode being played and whether the tutorials have been seen.
/// </summary>
public class GameController : MonoBehaviour
{
    public static GameController instance = null;

    public GameMode gameMode;
    public bool firstGame;
    public bool tutorialCompleted;
    public bool tutorialArcadeCompleted;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(gameObject);
        }

        // Until player info has been saved once, this is the first game: it shows no banner and
        // seeds PlayerPrefs.
        firstGame = !PlayerPrefs.HasKey("totalCoinCount");
    }

    /// <summary>
    /// The main camera's view in world units: height 2 x orthographicSize, width height x aspect.
    /// </summary>
    public static Vector2 GetWorldSize()
    {
        float height = 2f * Camera.main.orthographicSize;

        return new Vector2(height * Camera.main.aspect, height);
    }
}
