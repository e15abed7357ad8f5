/*
 * Sets up one quest-map level marker once, at Start, and only when levelNo is at or below
 * BoardController.instance.questLevel. It finds the marker's child UI pieces by tag, shows the
 * level number and passes levelNo to the child tap handler. It turns on the available indicator
 * and hides the current-level indicator on passed levels. It then switches on one star object per
 * star stored in questStarCounts.
 */
using UnityEngine;
using TMPro;

public class MapLevelDisplayManager : MonoBehaviour
{
    public int levelNo;

    // Use this for initialization
    void Start()
    {
        // Levels above questLevel skip all setup, so their children keep the state they were built
        // with.
        if (levelNo <= BoardController.instance.questLevel)
        {
            TextMeshPro levelText;
            MapLevelTapManager levelTapManager;
            GameObject[] levelStars;
            GameObject levelActiveIndicator;
            GameObject currentLevelIndicator;

            GetLevelUIReferences(out levelText, out levelTapManager, out levelStars, out levelActiveIndicator, out currentLevelIndicator);

            // set text for quest level number
            levelText.text = levelNo.ToString();

            // set level number for tap interaction
            levelTapManager.levelNo = levelNo;

            // set enable status for level available indicator
            if (levelActiveIndicator != null)
            {
                levelActiveIndicator.SetActive(true);
            }

            // hide current level indicator on already passed levels
            if (currentLevelIndicator != null && levelNo < BoardController.instance.questLevel)
            {
                currentLevelIndicator.SetActive(false);
            }

            // set active status for player-earned level stars
            if (BoardController.instance.questStarCounts[levelNo - 1] > 0)
            {
                for (int i = 0; i < BoardController.instance.questStarCounts[levelNo - 1]; i++)
                {
                    // Star slots with no matching tagged child stay null and are skipped.
                    if (levelStars[i] != null)
                    {
                        levelStars[i].SetActive(true);
                    }                   
                }
            }
        }
    }

    /// <summary>
    /// Indicator and star outputs start null and stay null when no child carries the matching tag.
    /// </summary>
    private void GetLevelUIReferences(out TextMeshPro levelText, out MapLevelTapManager levelTapManager, out GameObject[] levelStars, out GameObject levelActiveIndicator, out GameObject currentLevelIndicator)
    {
        levelStars = new GameObject[3];
        levelActiveIndicator = null;
        currentLevelIndicator = null;

        levelText = GetComponentInChildren<TextMeshPro>(true);
        levelTapManager = GetComponentInChildren<MapLevelTapManager>(true);
        
        // The true argument includes inactive children, so hidden indicators and stars are still
        // found; if two children share a tag, the last one visited wins.
        Transform[] childTransforms = GetComponentsInChildren<Transform>(true);

        for (int i = 0; i < childTransforms.Length; i++)
        {
            if (childTransforms[i].CompareTag("LevelActiveIndicator"))
            {
                levelActiveIndicator = childTransforms[i].gameObject;
            }
            else if (childTransforms[i].CompareTag("CurrentLevelIndicator"))
            {
                currentLevelIndicator = childTransforms[i].gameObject;
            }
            else if (childTransforms[i].CompareTag("Star1"))
            {
                levelStars[0] = childTransforms[i].gameObject;
            }
            else if (childTransforms[i].CompareTag("Star2"))
            {
                levelStars[1] = childTransforms[i].gameObject;
            }
            else if (childTransforms[i].CompareTag("Star3"))
            {
                levelStars[2] = childTransforms[i].gameObject;
            }
        }        
    }
}
