/*
 * Copies player progress between the BoardController and GameController singletons and PlayerPrefs
 * keys, and stores one in-progress board as JSON under the key savedGame. Both singletons have to
 * exist before any method here runs. Integer lists are written as comma-joined strings, which
 * GetList parses back. LoadSavedGame only fills board fields, and BoardController builds the board
 * from them afterwards. ClearGameData removes the stored game so that nothing can be loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the player's info and the Classic or Arcade game in progress in PlayerPrefs.
/// </summary>
public static class SaveLoadManager
{
    /// <summary>
    /// JsonUtility writes only public or serialized fields of a [Serializable] class, so a field
    /// added here has to follow that rule to be saved.
    /// </summary>
    [Serializable]
    private class SavedGame
    {
        public GameMode gameMode;
        public int score;
        public int starCount;
        public int hammerPrice;
        public List<Gem> gems = new List<Gem>();
    }

    public static void SetPlayerInfo()
    {
        BoardController board = BoardController.instance;

        PlayerPrefs.SetInt("totalCoinCount", board.totalCoinCount);
        PlayerPrefs.SetInt("maximumScore", board.maximumScore);
        PlayerPrefs.SetInt("maximumArcadeScore", board.maximumArcadeScore);
        PlayerPrefs.SetInt("maximumStarCount", board.maximumStarCount);
        PlayerPrefs.SetInt("maximumArcadeStarCount", board.maximumArcadeStarCount);
        PlayerPrefs.SetInt("questLevel", board.questLevel);
        // The list [3, 2, 0] is stored as "3,2,0". An empty list is stored as "", which GetList
        // treats as never saved.
        PlayerPrefs.SetString("questStarCounts", string.Join(",", board.questStarCounts));
        PlayerPrefs.SetString("maximumQuestScores", string.Join(",", board.maximumQuestScores));
        PlayerPrefs.SetInt("showAds", board.showAds ? 1 : 0);
        PlayerPrefs.SetInt("tutorialCompleted", GameController.instance.tutorialCompleted ? 1 : 0);
        PlayerPrefs.SetInt("tutorialArcadeCompleted", GameController.instance.tutorialArcadeCompleted ? 1 : 0);
        PlayerPrefs.Save();

        // The firstGame flag is cleared by the first save of player info.
        GameController.instance.firstGame = false;
    }

    /// <summary>
    /// Values that were never saved keep what they have; the quest level starts at 1.
    /// </summary>
    public static void GetPlayerInfo()
    {
        BoardController board = BoardController.instance;

        board.totalCoinCount = PlayerPrefs.GetInt("totalCoinCount", board.totalCoinCount);
        board.maximumScore = PlayerPrefs.GetInt("maximumScore", board.maximumScore);
        board.maximumArcadeScore = PlayerPrefs.GetInt("maximumArcadeScore", board.maximumArcadeScore);
        board.maximumStarCount = PlayerPrefs.GetInt("maximumStarCount", board.maximumStarCount);
        board.maximumArcadeStarCount = PlayerPrefs.GetInt("maximumArcadeStarCount", board.maximumArcadeStarCount);
        // Unlike the other values, a missing quest level falls back to 1 and not to the board's
        // current value.
        board.questLevel = PlayerPrefs.GetInt("questLevel", 1);
        board.questStarCounts = GetList("questStarCounts", board.questStarCounts);
        board.maximumQuestScores = GetList("maximumQuestScores", board.maximumQuestScores);
        board.showAds = GetBool("showAds", board.showAds);
        GameController.instance.tutorialCompleted = GetBool("tutorialCompleted", GameController.instance.tutorialCompleted);
        GameController.instance.tutorialArcadeCompleted = GetBool("tutorialArcadeCompleted", GameController.instance.tutorialArcadeCompleted);
    }

    /// <summary>
    /// Stores the Classic or Arcade game in progress. A finished game, or a quest, is not stored.
    /// </summary>
    public static void SaveGame()
    {
        BoardController board = BoardController.instance;

        // Returning early leaves any earlier stored game in place.
        if (!board.gameInProgress || GameController.instance.gameMode == GameMode.Quest)
        {
            return;
        }

        SavedGame savedGame = new SavedGame();
        savedGame.gameMode = GameController.instance.gameMode;
        savedGame.score = board.score;
        savedGame.starCount = board.starCount;
        savedGame.hammerPrice = board.hammerPrice;

        // Cells are added column by column. On a board 6 wide and 8 high, cell (2, 3) is entry
        // 2*8+3 = 19. Each entry also keeps its own coordinates. Every cell of gemsOnBoard must
        // hold a GemManager, or this loop throws.
        for (int x = 0; x < board.gridWidth; x++)
        {
            for (int y = 0; y < board.gridHeigth; y++)
            {
                GemManager gemManager = board.gemsOnBoard[x, y];

                Gem gem = new Gem();
                gem.xCoord = x;
                gem.yCoord = y;
                gem.gemType = gemManager.gemType;
                gem.gemColor = gemManager.gemColor;
                gem.bombCounter = gemManager.bombCounter;
                gem.coinPouchCounter = gemManager.coinPouchCounter;

                savedGame.gems.Add(gem);
            }
        }

        // There is a single slot for both modes, so saving an Arcade game replaces a stored
        // Classic game.
        PlayerPrefs.SetString("savedGame", JsonUtility.ToJson(savedGame));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// True only when a game of the current mode is stored; BoardController then loads it from
    /// savedGems, score, starCount and hammerPrice.
    /// </summary>
    public static bool LoadSavedGame()
    {
        if (GameController.instance.gameMode == GameMode.Quest || !PlayerPrefs.HasKey("savedGame"))
        {
            return false;
        }

        SavedGame savedGame = JsonUtility.FromJson<SavedGame>(PlayerPrefs.GetString("savedGame"));

        // A stored game of the other mode is left stored, and nothing on the board changes.
        if (savedGame.gameMode != GameController.instance.gameMode)
        {
            return false;
        }

        BoardController board = BoardController.instance;

        // The board gets the deserialized list itself, not a copy.
        board.savedGems = savedGame.gems;
        board.score = savedGame.score;
        board.starCount = savedGame.starCount;
        board.hammerPrice = savedGame.hammerPrice;

        return true;
    }

    public static void ClearGameData()
    {
        PlayerPrefs.DeleteKey("savedGame");
        PlayerPrefs.Save();
    }

    private static bool GetBool(string key, bool defaultValue)
    {
        // Any stored value above 0 reads as true.
        return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) > 0;
    }

    private static List<int> GetList(string key, List<int> defaultValue)
    {
        // When the key is missing or its string is empty, the caller's own list comes back
        // unchanged.
        if (!PlayerPrefs.HasKey(key) || PlayerPrefs.GetString(key).Length == 0)
        {
            return defaultValue;
        }

        List<int> list = new List<int>();

        foreach (string value in PlayerPrefs.GetString(key).Split(','))
        {
            // An entry that is not a whole number throws a FormatException that nothing here
            // catches.
            list.Add(int.Parse(value));
        }

        return list;
    }
}
