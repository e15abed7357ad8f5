/*
 * Sets up the home screen from saved PlayerPrefs values when it starts. It reads the tutorial flag
 * and locks the arcade and quest modes until that flag is set. It also shows the best classic and
 * arcade star counts, but only when the saved count is above zero.
 */
using TMPro;
using UnityEngine;

public class HomeDisplayController : MonoBehaviour
{
    public GameObject bestClassicScore;
    public GameObject bestArcadeScore;
    public TextMeshPro bestClassicScoreText;
    public TextMeshPro bestArcadeScoreText;
    public GameObject lockArcade;
    public GameObject lockQuest;

    public BoxCollider2D arcadeButtonCollider;
    public BoxCollider2D questButtonCollider;

    void Start()
    {
        // When the key is missing, GameController keeps whatever tutorialCompleted value it
        // already holds.
        if (PlayerPrefs.HasKey("tutorialCompleted"))
        {
            // Any stored value above zero counts as completed; zero or negative counts as not
            // completed.
            if (PlayerPrefs.GetInt("tutorialCompleted") > 0)
            {
                GameController.instance.tutorialCompleted = true;
            }
            else
            {
                GameController.instance.tutorialCompleted = false;
            }
        }

        if (!GameController.instance.tutorialCompleted)
        {
            // The locks are only ever switched on here, never off, so their starting state in the
            // scene decides what shows after the tutorial.
            lockArcade.SetActive(true);
            lockQuest.SetActive(true);
        }

        if (PlayerPrefs.HasKey("maximumStarCount"))
        {
            // A saved count of zero leaves the best-score display in its scene state.
            if (PlayerPrefs.GetInt("maximumStarCount") > 0)
            {
                bestClassicScore.SetActive(true);
                bestClassicScoreText.text = PlayerPrefs.GetInt("maximumStarCount").ToString();
            }
        }

        if (PlayerPrefs.HasKey("maximumArcadeStarCount"))
        {
            if(PlayerPrefs.GetInt("maximumArcadeStarCount") > 0)
            {
                bestArcadeScore.SetActive(true);
                bestArcadeScoreText.text = PlayerPrefs.GetInt("maximumArcadeStarCount").ToString();
            }
        }
    }
}
