/*
 * Drives the game through the scene helpers that GameTest sets up: each test starts a mode or a
 * quest, lays out gems with SetBoard (usually NoMatch5, Spare5 or Spare6 changed by With and Put),
 * then taps, hammers or answers a popup, and checks the board's fields, the menu's currentPopup
 * and what PlayerPrefs holds. SetBoard needs a board, so it comes after StartGame or PlayQuest;
 * the map test shows that gemsOnBoard is still null while no quest has started. Restart builds a
 * new scene over the same PlayerPrefs folder, so a test can check what a new run keeps.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

/// <summary>
/// One test for each job that the game offers, played through the scene as the example plays it.
/// </summary>
public class JobTests : GameTest
{
    [Fact]
    public void ClassicTapFusesTheGroupIntoTheTappedGemOneColourUp()
    {
        scene.StartGame(GameMode.Classic);
        // Only the bottom row changes: 11145 puts colour 1 at x 0 to 2 on y 0. That is a group of
        // three, because the row above, 34512, has none of that colour.
        SetBoard(With(NoMatch5, 4, "11145"));
        GemManager tapped = board.gemsOnBoard[1, 0];

        scene.Tap(1, 0);

        Assert.Same(tapped, board.gemsOnBoard[1, 0]);
        Assert.Equal(2, tapped.gemColor);
        // The tapped gem stays and becomes colour 2. The other two gems go and the gems above them
        // drop, so x 0 gets the 3 and x 2 gets the 5 from the row 34512.
        Assert.Equal(3, board.gemsOnBoard[0, 0].gemColor);
        Assert.Equal(5, board.gemsOnBoard[2, 0].gemColor);
        Assert.Equal(0, Count(g => g == null || g.isMoving));
        Assert.Equal(2, board.score);
    }

    [Fact]
    public void GroupOfStarsIsCollectedIntoTheStarCount()
    {
        scene.StartGame(GameMode.Classic);
        SetBoard(With(NoMatch5, 4, "66645"));
        // The place holders are given an unusual scale so the last assert can show that collecting
        // stars leaves that scale as it was.
        Transform[] placeHolders = board.gridManagers2D.Cast<GridManager>().Select(c => c.gemPlaceHolder.transform).ToArray();
        foreach (Transform placeHolder in placeHolders)
        {
            placeHolder.localScale = new Vector3(0.8f, 0.8f, 1);
        }

        scene.Tap(0, 0);

        // Colour 6 counts as a star: the group of three raises starCount to 3, and none of that
        // colour is left on the board.
        Assert.Equal(3, board.starCount);
        Assert.Equal("3", board.starCountText.text);
        Assert.Equal(0, Count(g => g.gemColor == 6));
        Assert.All(placeHolders, t => Assert.Equal(new Vector3(0.8f, 0.8f, 1), t.localScale));
    }

    [Fact]
    public void ClassicWithoutMatchOffersShuffleThenEndsWithCoinsAndRecords()
    {
        scene.StartGame(GameMode.Classic);
        board.score = 1234;
        // The first board without a group brings the Shuffle offer rather than the end of the
        // game, and no coins are paid yet.
        LeaveNoGroup();

        Assert.Equal("Shuffle", scene.menu.currentPopup);
        Assert.Equal(0, board.totalCoinCount);

        scene.menu.TakeShuffle();
        scene.Settle();

        Assert.True(board.gameInProgress);
        Assert.True(board.ThereIsMatch());

        // A second board without a group, after the shuffle, ends the game: 49 coins are paid and
        // saved, and the score of 1234 becomes the best score.
        LeaveNoGroup();

        Assert.False(board.gameInProgress);
        Assert.Equal("GameOver", scene.menu.currentPopup);
        Assert.Equal(49, board.totalCoinCount);
        Assert.Equal(1234, board.maximumScore);
        Assert.Equal(49, PlayerPrefs.GetInt("totalCoinCount"));
    }

    [Fact]
    public void ArcadePouchPaysAtTheBottomBombTurnsNeighboursToStoneOrIsDefused()
    {
        scene.StartGame(GameMode.Arcade);
        // The bottom row 111451 gives a group at x 0 to 2. Put sets the pouch at (0, 1), right
        // above that group, so the pouch falls to the bottom row when the group goes.
        SetBoard(Put(With(Spare6, 5, "111451"), 0, 1, 'C'));
        GameObject[] coins = board.gridManagers2D[0, 0].coins;
        // The coins get spread positions so the later loop can show that the pouch payout leaves
        // them where they were.
        for (int i = 0; i < coins.Length; i++)
        {
            coins[i].transform.localPosition = new Vector3(0.1f * i, 0, 0);
        }

        scene.Tap(1, 0);

        Assert.Equal(50, board.totalCoinCount);
        Assert.Equal(0, Count(g => g.gemType == GemType.coinPouch));
        for (int i = 0; i < coins.Length; i++)
        {
            Assert.Equal(0.1f * i, coins[i].transform.localPosition.x, 0.001f);
        }

        // SetBoard rewrites every cell of the 6 by 6 board, so nothing from the pouch round is
        // left. The bomb at (3, 3) gets a count of 1. After the tap on the top row's group, the
        // test expects the bomb gone and its eight neighbours, all of them on the board, turned to
        // stone.
        SetBoard(Put(With(Spare6, 0, "111454"), 3, 3, 'B'));
        board.gemsOnBoard[3, 3].bombCounter = 1;
        scene.Tap(1, 5);

        Assert.Equal(8, Count(g => g.gemType == GemType.stone));
        Assert.Equal(0, Count(g => g.gemType == GemType.bomb));

        // The bomb at (4, 1), with a count of 10, sits above the group 111 at x 3 to 5. The test
        // expects it gone after the tap, with no stone made and thereIsBomb cleared.
        SetBoard(Put(With(Spare6, 5, "123111"), 4, 1, 'B'));
        board.gemsOnBoard[4, 1].bombCounter = 10;
        scene.Tap(3, 0);

        Assert.Equal(0, Count(g => g.gemType == GemType.bomb || g.gemType == GemType.stone));
        Assert.False(board.thereIsBomb);
    }

    [Fact]
    public void QuestWonAddsLeftMovesLightsStarsAdvancesTheLevelAndKeepsTheBestStars()
    {
        PlayQuest(1);
        SetBoard(With(NoMatch5, 4, "11111"));
        GridManager[] cells = board.gridManagers2D.Cast<GridManager>().ToArray();
        foreach (GridManager cell in cells)
        {
            cell.questItemPlaceHolder.transform.localPosition = new Vector3(0, 0.3f, 0);
        }

        scene.Tap(2, 0);

        Assert.All(cells, c => Assert.Equal(Vector3.zero, c.gemPlaceHolder.transform.localPosition));

        // Six blues score 9, then the 9 moves left add 150 / 10 each.
        Assert.Equal(9 + 9 * 15, board.score);
        Assert.Equal(0, board.moveCount);
        Assert.All(board.questStars, star => Assert.True(star.activeSelf));
        Assert.Equal("QuestCompleted", scene.menu.currentPopup);
        Assert.Equal(2, board.questLevel);
        // Level 1's three stars are stored in the first slot of the comma list kept under
        // questStarCounts.
        Assert.Equal(3, board.questStarCounts[0]);
        Assert.Equal("3,0,0,0", PlayerPrefs.GetString("questStarCounts"));
        Assert.Empty(board.moveCounter.transform.Cast<Transform>());

        Restart();
        PlayQuest(1);
        // The replay starts with a single move. The stored 3 stars for level 1 are still expected
        // afterwards, so the best result is kept.
        board.moveCount = 1;
        SetBoard(With(NoMatch5, 4, "11111"));
        scene.Tap(2, 0);

        Assert.Equal("QuestCompleted", scene.menu.currentPopup);
        Assert.Equal("3,0,0,0", PlayerPrefs.GetString("questStarCounts"));
    }

    [Fact]
    public void QuestOutOfMovesOffersMovesThatCanBeBoughtOrDeclined()
    {
        PlayQuest(1);
        // Only one move is left, and the bottom row has a group of three 3s, so the tap uses the
        // last move and the GetMoves offer comes up.
        board.moveCount = 1;
        SetBoard(With(NoMatch5, 4, "33345"));
        scene.Tap(1, 0);

        Assert.Equal("GetMoves", scene.menu.currentPopup);

        // Buying from 600 coins leaves 100, so the moves cost 500, and afterwards the counter
        // reads 5. The board has no group before the purchase, and the asserts expect a match
        // after it.
        board.totalCoinCount = 600;
        SetBoard(NoMatch5);
        scene.menu.BuyExtraMoves();
        scene.Settle();

        Assert.True(board.ThereIsMatch());
        Assert.True(board.gameInProgress);
        Assert.Equal("5", board.moveCountText.text);
        Assert.Equal(100, board.totalCoinCount);

        board.moveCount = 1;
        SetBoard(With(NoMatch5, 4, "33345"));
        scene.Tap(1, 0);
        // Declining the offer ends the quest without moving on: questLevel stays at 1 and no popup
        // is open.
        scene.menu.ClosePopup();
        scene.Settle();

        Assert.False(board.gameInProgress);
        Assert.Equal("", scene.menu.currentPopup);
        Assert.Equal(1, board.questLevel);
    }

    [Fact]
    public void HammerCollectsTheGemUnderItForItsPriceWhichDoublesAndCountsAStar()
    {
        scene.StartGame(GameMode.Classic);
        board.totalCoinCount = 1000;
        SetBoard(Spare5);
        // The gem above the hammered cell is expected to drop into that cell.
        GemManager above = board.gemsOnBoard[2, 3];

        scene.Hammer(2, 2);

        Assert.Same(above, board.gemsOnBoard[2, 2]);
        // The first hit costs 250 (1000 - 250 = 750), after which the price doubles to 500.
        Assert.Equal(750, board.totalCoinCount);
        Assert.Equal(500, board.hammerPrice);
        Assert.Equal(0, board.starCount);

        SetBoard(Put(Spare5, 0, 0, '6'));
        scene.Hammer(0, 0);

        // Hitting a colour 6 gem counts as a star. The doubled price of 500 takes the coins from
        // 750 to 250.
        Assert.Equal(1, board.starCount);
        Assert.Equal(250, board.totalCoinCount);

        scene.HammerTap();

        Assert.Equal("HammerTutorial", scene.menu.currentPopup);
    }

    [Fact]
    public void TutorialPausesTheFirstClassicGameOnce()
    {
        // Removing the flag that GameTest sets makes this the player's first run. Restart builds
        // the scene again so that it reads the change.
        PlayerPrefs.DeleteKey("tutorialCompleted");
        Restart();
        scene.StartGame(GameMode.Classic);

        Assert.Equal("Tutorial", scene.menu.currentPopup);
        Assert.True(scene.menu.gameIsPaused);
        Assert.False(scene.hammer.hammerCollider.enabled);

        scene.menu.ClosePopup();

        Assert.False(scene.menu.gameIsPaused);
        Assert.True(scene.hammer.hammerCollider.enabled);

        // Once the tutorial has been closed, a new run over the same PlayerPrefs no longer shows
        // it.
        Restart();
        scene.StartGame(GameMode.Classic);

        Assert.Equal("", scene.menu.currentPopup);
    }

    [Fact]
    public void PausedGameAndPlayerInfoSurviveARestartButAFinishedGameIsNotResumed()
    {
        scene.StartGame(GameMode.Classic);
        board.score = 120;
        board.starCount = 4;
        board.hammerPrice = 500;
        board.totalCoinCount = 300;
        board.maximumScore = 900;
        board.questLevel = 3;
        int[] colours = board.gemsOnBoard.Cast<GemManager>().Select(g => g.gemColor).ToArray();
        // The pause message goes to every script, and the asserts after Restart expect both the
        // player's info and the game in progress to have been kept through it.
        EngineLoop.SendMessageToAll("OnApplicationPause", true);

        Restart();

        Assert.Equal(300, board.totalCoinCount);
        Assert.Equal(900, board.maximumScore);
        Assert.Equal(3, board.questLevel);

        scene.StartGame(GameMode.Classic);

        // The resumed game has the same colour in each cell and the score, stars and hammer price
        // from before the pause.
        Assert.Equal(colours, board.gemsOnBoard.Cast<GemManager>().Select(g => g.gemColor));
        Assert.Equal(new[] { 120, 4, 500 }, new[] { board.score, board.starCount, board.hammerPrice });

        scene.ads.rewardedAdReady = false;
        // This time the game is over before the pause, so the next Classic start is expected to
        // begin again from a score of 0.
        LeaveNoGroup();
        EngineLoop.SendMessageToAll("OnApplicationPause", true);
        Restart();
        scene.StartGame(GameMode.Classic);

        Assert.Equal(0, board.score);
    }

    [Fact]
    public void HomeScreenLocksArcadeAndQuestUntilTheTutorialAndShowsBestStars()
    {
        PlayerPrefs.DeleteKey("tutorialCompleted");
        Restart();

        // Until the tutorial is done, Arcade and Quest stay locked and no best Classic score is
        // shown.
        Assert.True(scene.homeDisplay.lockArcade.activeSelf);
        Assert.True(scene.homeDisplay.lockQuest.activeSelf);
        Assert.False(scene.homeDisplay.bestClassicScore.activeSelf);

        PlayerPrefs.SetInt("tutorialCompleted", 1);
        PlayerPrefs.SetInt("maximumStarCount", 12);
        PlayerPrefs.SetInt("maximumArcadeStarCount", 7);
        Restart();

        Assert.False(scene.homeDisplay.lockArcade.activeSelf);
        Assert.False(scene.homeDisplay.lockQuest.activeSelf);
        Assert.Equal("12", scene.homeDisplay.bestClassicScoreText.text);
        Assert.Equal("7", scene.homeDisplay.bestArcadeScoreText.text);
    }

    [Fact]
    public void QuestMapShowsUnlockedLevelsStartsThemAndScrollsWithinBounds()
    {
        // Level 2 is unlocked and level 1 has two stars. Level 1 then shows its number and two
        // active children tagged Star, while level 3 shows no label.
        PlayerPrefs.SetInt("questLevel", 2);
        PlayerPrefs.SetString("questStarCounts", "2,0,0,0");
        Restart();
        scene.OpenMap();

        Transform[] level1 = scene.mapLevels[0].GetComponentsInChildren<Transform>(true);
        Assert.Equal("1", scene.mapLevels[0].GetComponentInChildren<TMPro.TextMeshPro>(true).text);
        Assert.Equal(2, level1.Count(t => t.tag.StartsWith("Star") && t.gameObject.activeSelf));
        Assert.Equal("", scene.mapLevels[2].GetComponentInChildren<TMPro.TextMeshPro>(true).text);

        // Level 3 is still locked, so tapping it keeps the map open and builds no board.
        scene.TapLevel(3);

        Assert.True(board.questsMap.activeSelf);
        Assert.Null(board.gemsOnBoard);

        Transform map = scene.mapLevels[0].transform.parent;
        scene.Swipe(500);

        Assert.Equal(-1.8f, map.position.y, 0.01f);

        scene.Swipe(-300);

        Assert.InRange(map.position.y, -35f, -3.4f);

        scene.TapLevel(2);

        Assert.False(board.questsMap.activeSelf);
        Assert.Equal(2, board.currentQuest);
    }

    [Fact]
    public void StorePurchaseIsUnpaidUnlessApprovedThenPaysCoinsOrRemovesAds()
    {
        scene.store.BuySmallCoinPack();

        Assert.Equal("Failure", scene.menu.currentPopup);
        Assert.Equal(0, board.totalCoinCount);

        scene.menu.ClosePopup();
        StandInStore.approvePurchases = true;
        scene.store.BuySmallCoinPack();

        Assert.Equal("Success", scene.menu.currentPopup);
        Assert.Equal(5000, board.totalCoinCount);

        scene.store.BuyNoAds();

        Assert.False(board.showAds);
        Assert.Equal(0, PlayerPrefs.GetInt("showAds"));
    }

    [Fact]
    public void DoubleCoinsAddsTheEarnedCoinsOnceMore()
    {
        scene.StartGame(GameMode.Classic);
        board.score = 1000;
        // Closing the Shuffle offer ends the game, which pays the coins for a score of 1000.
        // DoubleCoins then adds the earned amount again, so 80 is expected in the total, in
        // PlayerPrefs and on screen.
        LeaveNoGroup();
        scene.menu.ClosePopup();
        scene.Settle();

        Assert.Equal("GameOver", scene.menu.currentPopup);

        board.DoubleCoins();
        scene.Settle();

        Assert.Equal(80, board.totalCoinCount);
        Assert.Equal(80, PlayerPrefs.GetInt("totalCoinCount"));
        Assert.Equal("80", board.coinAmountText.text);
    }

    [Fact]
    public void SoundSettingOffMutesGemsAndGridCells()
    {
        // The setting is turned off before the game starts, so every gem and grid cell is built
        // with its audio source muted.
        scene.sound.soundFXOn = false;
        scene.StartGame(GameMode.Classic);

        Assert.All(board.gemsOnBoard.Cast<GemManager>(), g => Assert.True(g.efxSource.mute));
        Assert.All(board.gridManagers2D.Cast<GridManager>(), c => Assert.True(c.fxSource.mute));
    }

    [Fact]
    public void GameServicesGetHighScoresAndTheFiveStarAchievement()
    {
        scene.ads.rewardedAdReady = false;
        scene.StartGame(GameMode.Classic);
        // Five stars in the bottom row earn the five-star achievement. The board without a group
        // then ends the game, which posts the classic score and star count.
        SetBoard(With(NoMatch5, 4, "66666"));
        scene.Tap(0, 0);

        Assert.Contains("achievement ACHIEVEMENT_ID_COLLECT_5_STARS", scene.services.posted);

        LeaveNoGroup();

        Assert.Contains("classic score 37", scene.services.posted);
        Assert.Contains("classic stars 5", scene.services.posted);
    }
}
