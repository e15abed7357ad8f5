/*
 * On start, hides the map's top-band best score and star count and shows the player's total coin
 * count from BoardController.
 */
using TMPro;
using UnityEngine;

public class MapDisplayManager : MonoBehaviour
{
    public GameObject topBandMaximumScore;
    public GameObject topBandMaximumStarCount;
    public TextMeshPro topBandCoinCountText;

    void Start()
    {
        topBandMaximumScore.SetActive(false);
        topBandMaximumStarCount.SetActive(false);
        topBandCoinCountText.text = BoardController.instance.totalCoinCount.ToString();
    }
}
