// Stand-in for the game's leaderboards and achievements manager (a sign-in service, not rebuilt):
// nothing is sent anywhere. It records each call, so that a run can show what was posted.
using System.Collections.Generic;
using UnityEngine;

public class GameServicesManager : MonoBehaviour
{
    public static GameServicesManager instance;

    public readonly List<string> posted = new List<string>();

    void Awake()
    {
        instance = this;
    }

    public void UnlockAchievement(string achievementId)
    {
        posted.Add("achievement " + achievementId);
    }

    public void PostScoreToLeaderBoard(int score)
    {
        posted.Add("classic score " + score);
    }

    public void PostScoreToArcadeLeaderBoard(int score)
    {
        posted.Add("arcade score " + score);
    }

    public void PostStarCountToLeaderBoard(int starCount)
    {
        posted.Add("classic stars " + starCount);
    }

    public void PostStarCountToArcadeLeaderBoard(int starCount)
    {
        posted.Add("arcade stars " + starCount);
    }
}
